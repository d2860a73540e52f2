namespace ForeverScout.Core;

/// <summary>
/// Keeps a failure that repeats from filling a log file.
///
/// The rule: <b>do not log per-attempt failures, wherever they happen</b>.
/// Recovery being automatic does not relax that - a list that never drains
/// or a status that needs a person becomes one line, not one per attempt.
///
/// The signature is type + top frame, not the message, because the message
/// carries the file name and the HTTP status and so differs on every attempt
/// - which would make the key useless.
///
/// Time only: the caller passes the clock, so the throttle behaves the same
/// under test as in production.
/// </summary>
public sealed class ErrorThrottle(TimeSpan window)
{
    // One tuple, not two dictionaries, so the timestamp and the suppression
    // count for a signature can never drift apart.
    private readonly Dictionary<string, (DateTime Reported, int Suppressed)> _seen = new(StringComparer.Ordinal);

    /// <summary>
    /// <paramref name="suppressed"/> is how many reports this signature
    /// swallowed since the last one that made it through.
    /// </summary>
    public bool ShouldReport(string signature, DateTime now, out int suppressed)
    {
        // Returning the swallowed count lets the next report that DOES go
        // through say "and N more happened", so suppression hides volume but
        // never hides that the problem persists.
        if (_seen.TryGetValue(signature, out var last) && now - last.Reported < window)
        {
            // The window runs from the last report that went through, not from the latest attempt;
            // a failure that keeps repeating is still reported once every window.
            _seen[signature] = (last.Reported, last.Suppressed + 1);
            suppressed = 0;
            return false;
        }
        // Bounded in practice: signatures are type+frame, so there are a
        // handful of them, not one per message.
        if (_seen.Count > 100) _seen.Clear();
        // On a first sighting TryGetValue leaves last as its default, so suppressed is 0.
        suppressed = last.Suppressed;
        _seen[signature] = (now, 0);
        return true;
    }
}
