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
    internal interface IShellLinkW
    {
        /// <summary>
        /// Every StringBuilder passed to an Out buffer parameter must have a Capacity of at least
        /// the count passed with it, because native code writes up to that many characters into it.
        /// </summary>
        void GetPath([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder buffer, int pcch, nint pshl, uint dwFlags);
        void GetIDList(out nint ppidl);
        void SetIDList(nint pidl);
        void GetDescription([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder pszName, int cch);
        void SetDescription([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pszName);
        void GetWorkingDirectory([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder pszDir, int cch);
        void SetWorkingDirectory([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pszDir);
        void GetArguments([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder pszArgs, int cch);
        void SetArguments([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pszArgs);
        void GetHotkey(out ushort pwHotkey);
        void SetHotkey(ushort wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder pwzIconPath, int pcchIconPath, out int piIcon);
        void SetIconLocation([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pwzIconPath, int iIcon);
        void SetRelativePath([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pwzPath, uint dwReserved);
        /// <summary>
        /// nint keeps the pointer at native width in both 32-bit and 64-bit processes.
        /// </summary>
        void Resolve(nint hwnd, uint fFlags);
        void SetPath([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pszFile);
    }
    
    
    /// <summary>
    /// Declaration order fixes the vtable slots here as well, so GetClassID must stay first.
    /// </summary>
    [global::System.Runtime.InteropServices.ComImport]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [global::System.Runtime.InteropServices.Guid("0000010b-0000-0000-C000-000000000046")]
    internal interface IPersistFile
    {
        void GetClassID(out global::System.Guid pClassID);
        void IsDirty();
        void Load([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pszFile, uint dwMode);
        /// <summary>
        /// UnmanagedType.Bool marshals fRemember as a 4-byte Win32 BOOL.
        /// </summary>
        void Save([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string? pszFile, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Bool)] bool fRemember);
        void SaveCompleted([global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszCurFile);
        void GetCurFile([global::System.Runtime.InteropServices.Out] [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPWStr)] global::System.Text.StringBuilder ppszFileName);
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
