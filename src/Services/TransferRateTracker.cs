using System.Diagnostics;

namespace GallaVan.Services;

/// <summary>Transfer speed over the samples of the last few seconds, and the time left at that speed.</summary>
public sealed class TransferRateTracker
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(5);
    private readonly Queue<(long Timestamp, long Bytes)> _samples = new();

    public double BytesPerSecond { get; private set; }

    public void Reset()
    {
        _samples.Clear();
        BytesPerSecond = 0;
    }

    /// <summary><paramref name="bytesDone"/> is the running total of the transfer, not a delta.</summary>
    public void Report(long bytesDone)
    {
        var now = Stopwatch.GetTimestamp();
        _samples.Enqueue((now, bytesDone));
        while (_samples.Count > 1 && Stopwatch.GetElapsedTime(_samples.Peek().Timestamp, now) > Window)
            _samples.Dequeue();

        var (start, startBytes) = _samples.Peek();
        var seconds = Stopwatch.GetElapsedTime(start, now).TotalSeconds;
        BytesPerSecond = seconds > 0 ? Math.Max(0, bytesDone - startBytes) / seconds : 0;
    }

    /// <summary>Null while the speed is unknown or zero.</summary>
    public double? EtaSeconds(long bytesRemaining)
        => BytesPerSecond > 0 ? Math.Max(0, bytesRemaining) / BytesPerSecond : null;
}
