namespace InternetMouse.Protocol;

/// <summary>
/// Replay protection: rejects duplicate sequence numbers and old timestamps.
/// </summary>
public sealed class ReplayWindow
{
    /// <summary>
    /// A sequence at or below the highest accepted minus 64 is rejected; with highest 100, 36 is
    /// rejected and 37 may still pass.
    /// </summary>
    public const int DefaultWindowSize = 64;
    public const long TimestampToleranceMs = 30_000; // 30 seconds

    private long _lastAcceptedSequence = -1;
    private readonly HashSet<long> _recentSequences = new();
    private readonly Queue<long> _sequenceQueue = new();

    /// <summary>
    /// Validates a message against the replay window.
    /// Returns true if the message should be accepted.
    /// </summary>
    public bool Validate(long sequenceNumber, long timestampMs)
    {
        // Check timestamp: reject messages too far in the past or future
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Allows 30 seconds of clock difference either way between sender and receiver, so both
        // clocks must be roughly in sync.
        if (Math.Abs(nowMs - timestampMs) > TimestampToleranceMs)
            return false;

        // Check sequence: reject if too old
        if (sequenceNumber <= _lastAcceptedSequence - DefaultWindowSize)
            return false;

        // Check for duplicate
        if (_recentSequences.Contains(sequenceNumber))
            return false;

        // Accept: add to tracking
        _recentSequences.Add(sequenceNumber);
        _sequenceQueue.Enqueue(sequenceNumber);

        // Evict old entries
        while (_sequenceQueue.Count > DefaultWindowSize)
        {
            // Evicts in arrival order, not by value, so the set always holds the last 64 accepted
            // sequence numbers.
            var evicted = _sequenceQueue.Dequeue();
            _recentSequences.Remove(evicted);
        }

        // Keeps the highest sequence seen, so out-of-order messages within the window are accepted
        // without moving the lower bound back.
        if (sequenceNumber > _lastAcceptedSequence)
            _lastAcceptedSequence = sequenceNumber;

        return true;
    }

    /// <summary>
    /// Clears all state so sequence numbers can restart from zero, for instance on a new session.
    /// </summary>
    public void Reset()
    {
        _lastAcceptedSequence = -1;
        _recentSequences.Clear();
        _sequenceQueue.Clear();
    }
}
