namespace ZENVEVAN.Core.Options;

public class YandexOAuthClientOptions
{
    /// <summary>
    /// Defaults put the listener on the local loopback host, port 7890.
    /// </summary>
    public int LoopbackPort { get; set; } = 7890;

    public string LoopbackPath { get; set; } = "/signin-yandex";

    public string LoopbackHost { get; set; } = "127.0.0.1";
}
