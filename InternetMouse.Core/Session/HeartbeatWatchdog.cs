namespace InternetMouse.Core.Session;

/// <summary>
/// Runs its action once when no heartbeat has come within the timeout since Start or the last
/// RecordHeartbeat.
/// </summary>
public sealed class HeartbeatWatchdog : IDisposable
{
    private readonly Timer _timer;
    private int _timeoutMs = Timeout.Infinite;

    public HeartbeatWatchdog(Action onTimeout)
    {
        _timer = new Timer(_ => onTimeout());
    }

    public void Start(int timeoutMs)
    {
        _timeoutMs = timeoutMs;
        _timer.Change(timeoutMs, Timeout.Infinite);
    }

    public void RecordHeartbeat()
    {
        if (_timeoutMs != Timeout.Infinite)
            _timer.Change(_timeoutMs, Timeout.Infinite);
    }

    public void Stop()
    {
        _timeoutMs = Timeout.Infinite;
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
    }

    public void Dispose() => _timer.Dispose();
}
