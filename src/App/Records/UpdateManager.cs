namespace App.Records
{
    /// <summary>
    /// Unlike Action, this lets the callback overwrite the caller's variable through the final ref
    /// parameter.
    /// </summary>
    internal delegate void RefArgCallback<TFirst, TSecond, TThird, TRef>(TFirst first, TSecond second, TThird third, ref TRef value);
}

namespace ComInterop
{
    /// <summary>
    /// ComImport with InterfaceIsIUnknown binds each method to a vtable slot by declaration order.
    /// Members must never be reordered, removed or inserted; only their names may change.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.InteropServices.Guid("000214F9-0000-0000-C000-000000000046")]
    internal interface IComStringAccessor
    {
        /// <summary>
        /// Every StringBuilder passed to an Out buffer parameter must have a Capacity of at least
        /// the count passed with it, because native code writes up to that many characters into it.
        /// </summary>
        void ReadPathBuffer([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder buffer, int pcch, nint pshl, uint dwFlags);
        void GetHandle(out nint handle);
        void SetHandle(nint handle);
        void ReadText([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder buffer, int pcch);
        void SetText([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? text);
        void ReadDescription([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder pwzArgs, int pcchArgs);
        void SetDescription([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pwzArgs);
        void ReadWorkingDirectory([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder pwzWorkingDir, int pcchWorkingDir);
        void SetWorkingDirectory([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pwzWorkingDir);
        void GetShowCommand(out ushort value);
        void SetShowCommand(ushort value);
        void GetHotkey(out int value);
        void SetHotkey(int value);
        void ReadIconLocation([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder pwzIconPath, int pcchIconPath, out int piIcon);
        void SetIconLocation([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pwzIconPath, int iIcon);
        void SetRelativePath([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pwzPath, uint dwReserved);
        /// <summary>
        /// nint keeps the pointer at native width in both 32-bit and 64-bit processes.
        /// </summary>
        void SetIdList(nint pPidl, uint flags);
        void SetTarget([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pwzAppID);
    }
    
    
    /// <summary>
    /// Declaration order fixes the vtable slots here as well, so GetClassId must stay first.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.InteropServices.Guid("0000010b-0000-0000-C000-000000000046")]
    internal interface IComFileStore
    {
        void GetClassId(out global::System.Guid pClassID);
        void Reset();
        void OpenFile([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pszFile, uint dwMode);
        /// <summary>
        /// UnmanagedType.Bool marshals fRemember as a 4-byte Win32 BOOL.
        /// </summary>
        void SaveFile([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pszFile, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Bool)] bool fRemember);
        void LoadFromPath([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszCurFile);
        void GetCurrentFile([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder ppszFileName);
    }

    /// <summary>
    /// The shell-link coclass; ShortcutHelper creates it and reaches it through the two interfaces above.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }
}
