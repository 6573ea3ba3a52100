namespace ZENVEVAN.Core.Models;

/// <summary>Одноразовый код для обмена после Yandex OAuth с браузера на десктоп.</summary>
public class DesktopAuthExchangeCode
{
    public string Code { get; set; } = string.Empty;

    public string PayloadProtected { get; set; } = string.Empty;

    public DateTime ExpiresUtc { get; set; }

    public DateTime CreatedUtc { get; set; }

    /// <summary>
    /// Null until the code is consumed; a non-null value marks it used.
    /// </summary>
    public DateTime? ConsumedUtc { get; set; }

    public string? CreatedIpHash { get; set; }
}
