// Stand-in for the SqlSugar ORM (not served here): its process-wide Snowflake ID source.
namespace SqlSugar;

/// <summary>
/// Positive IDs that grow with time: milliseconds since 2010 in the high bits, then a 12-bit
/// sequence within the same millisecond.
/// </summary>
public sealed class SnowFlakeSingle
{
    private static readonly DateTime Epoch = new(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly Lock _lock = new();
    private long _lastMs;
    private long _sequence;

    public static SnowFlakeSingle Instance { get; } = new();

    public long NextId()
    {
        lock (_lock)
        {
            var ms = Math.Max((long)(DateTime.UtcNow - Epoch).TotalMilliseconds, _lastMs);
            if (ms > _lastMs)
            {
                _sequence = 0;
            }
            else if (++_sequence > 4095)
            {
                // The sequence of this millisecond is used up, so the next millisecond is taken.
                ms++;
                _sequence = 0;
            }

            _lastMs = ms;
            return ms << 22 | _sequence;
        }
    }
}
