using System.Text.RegularExpressions;

namespace BelroRix.Core.Dns;

// Filters the dnsproxy "live servers: N" health-check line so it doesn't crowd
// real events out of the log. Only a repeat of the SAME count is dropped; a
// changed count still gets logged (that's a real event).
public sealed class ProxyLineClassifier
{
    private static readonly Regex LiveServersRegex = new(@"live servers:\s*(\d+)", RegexOptions.Compiled);
    private int? _lastLiveCount;

    public bool IsRoutineRepeat(string line)
    {
        // A line without the pattern, or with a count too large for int, is never treated as
        // routine and does not touch the stored count.
        var m = LiveServersRegex.Match(line);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var count))
            return false;

        // The first count seen is never a repeat because the stored value starts as null.
        var repeat = _lastLiveCount == count;
        _lastLiveCount = count;
        return repeat;
    }
}
