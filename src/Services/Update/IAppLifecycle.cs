namespace GartaTro.UI.Services.Update;

/// <summary>
/// Uygulama yaşam döngüsü arayüzü.
/// Hotfix/EXE güncellemesi öncesi mutex serbest bırakma ve
/// uygulama kapatma işlemlerini soyutlar.
/// </summary>
public interface IAppLifecycle
{
    /// <summary>
    /// Single-instance mutex'ini serbest bırakır.
    /// Hotfix sonrası uygulama yeniden başlarken yeni instance'ın çalışabilmesi için gereklidir.
    /// </summary>
    void ReleaseMutex();
    
    /// <summary>
    /// Güncelleme sonrası uygulamayı güvenli bir şekilde kapatır.
    /// EXE güncellemesi için kullanılır.
    /// </summary>
    void ShutdownForUpdate();
}
