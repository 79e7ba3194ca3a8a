using InternetMouse.Protocol;

namespace InternetMouse.Core.Session;

public sealed class EventCoalescer
{
    public const int DefaultWindowMs = 8;
    public const int MaxQueueSize = 256;

    private readonly int _windowMs;
    private readonly Queue<ProtocolMessage> _queue = new();
    private readonly object _lock = new();
    private short _accumulatedDx;
    private short _accumulatedDy;
    private long _moveSequence;
    private long _moveTimestamp;
    private Timer? _flushTimer;

    public event Action<ProtocolMessage>? MessageReady;

    public EventCoalescer(int windowMs = DefaultWindowMs) => _windowMs = windowMs;

    public void Enqueue(ProtocolMessage message)
    {
        lock (_lock)
        {
            if (_queue.Count >= MaxQueueSize) DropOldMoves();
            if (message is MouseMoveMessage move)
            {
                _accumulatedDx = (short)Math.Clamp(_accumulatedDx + move.Dx, short.MinValue, short.MaxValue);
                _accumulatedDy = (short)Math.Clamp(_accumulatedDy + move.Dy, short.MinValue, short.MaxValue);
                _moveSequence = move.SequenceNumber;
                _moveTimestamp = move.TimestampMs;
                ScheduleFlush();
            }
            else
            {
                FlushAccumulatedMove();
                _queue.Enqueue(message);
                DequeueReady();
            }
        }
    }

    public void Flush() { lock (_lock) { FlushAccumulatedMove(); DequeueReady(); } }

    private void ScheduleFlush()
    {
        if (_flushTimer is not null) return; // a pending flush stands, so steady moves still go out each window
        _flushTimer = new Timer(_ => { lock (_lock) { _flushTimer?.Dispose(); _flushTimer = null; FlushAccumulatedMove(); DequeueReady(); } },
            null, _windowMs, Timeout.Infinite);
    }

    private void FlushAccumulatedMove()
    {
        if (_accumulatedDx == 0 && _accumulatedDy == 0) return;
        var move = new MouseMoveMessage(_moveSequence, _moveTimestamp, _accumulatedDx, _accumulatedDy);
        _queue.Enqueue(move);
        _accumulatedDx = 0;
        _accumulatedDy = 0;
    }

    private void DropOldMoves()
    {
        var keep = _queue.Where(m => m is not MouseMoveMessage).ToList();
        _queue.Clear();
        foreach (var m in keep) _queue.Enqueue(m);
    }

    private void DequeueReady()
    {
        while (_queue.Count > 0 && MessageReady is { } ready) ready(_queue.Dequeue());
    }
}
