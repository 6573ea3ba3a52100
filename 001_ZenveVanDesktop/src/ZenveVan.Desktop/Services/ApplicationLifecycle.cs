namespace ZenveVan.Desktop.Services;

/// <summary>
/// Состояние жизненного цикла приложения.
/// </summary>
public static class ApplicationLifecycle
{
    /// <summary>
    /// Истина, когда окружение (среда выполнения) начинает процесс завершения работы, не инициированный пользователем.
    /// </summary>
    public static bool IsShuttingDown { get; set; }
}
