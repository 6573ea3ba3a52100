namespace ZenveVan.WinUI.Platform;

/// <summary>Картинки, которые поставляются с программой (Assets рядом с exe).</summary>
public static class DesktopAssets
{
    /// <summary>Баннер «Качественные работы» (светлая тема; тёмная — QualityWork_Dark.png рядом).</summary>
    public static string QualityWork => Path.Combine(AppContext.BaseDirectory, "Assets", "Reference", "QualityWork_Light.png");
}
