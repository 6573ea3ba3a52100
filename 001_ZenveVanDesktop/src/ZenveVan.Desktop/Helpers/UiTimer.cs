namespace ZenveVan.Desktop.Helpers;

/// <summary>
/// Background tick timer that marshals its <see cref="Tick"/> to the UI thread via <see cref="UiThread"/>.
/// </summary>
public sealed class UiTimer : IDisposable
{
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

    private Timer? _timer;

    public event EventHandler? Tick;

    public void Start()
    {
        // Restarting disposes any previous timer, so only one ever ticks.
        Stop();
        // Interval is read here, so later changes need another Start. Ticks are posted, not
        // awaited.
        _timer = new Timer(_ => UiThread.BeginInvoke(() => Tick?.Invoke(this, EventArgs.Empty)), null, Interval, Interval);
    }

    public void Stop()
    {
        // A tick already handed to UiThread may still run after Stop.
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();
}
