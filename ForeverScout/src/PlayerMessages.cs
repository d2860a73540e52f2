using ForeverScout.Core;
using System.Globalization;
using System.Text.Json;

namespace ForeverScout;

/// <summary>
/// A message from the server to the scout, shown once. MeResult.Message is
/// <c>{"id": 7, "text": "..."}</c> (the id as a number or a string holding one), optionally with
/// <c>"sv"</c> and <c>"en"</c> texts that win over "text" in their language; ids grow, and
/// Settings.MessageSeen holds the newest one shown.
/// </summary>
internal static class PlayerMessages
{
    /// <summary>The message's text the first time it is seen, else null. Marks it seen; the caller saves.</summary>
    public static string? Take(Settings s, MeResult me)
    {
        if (me.Message is not { ValueKind: JsonValueKind.Object } m) return null;
        // The id is a whole number; JsonElement.ToString gives a number's text and a string's value.
        if (!m.TryGetProperty("id", out var idValue)
            || !long.TryParse(idValue.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return null;
        if (s.MessageSeen is { } seen && id <= seen) return null;
        var text = Text(m, Strings.IsSv ? "sv" : "en") ?? Text(m, "text");
        if (text is null) return null;
        s.MessageSeen = id;
        return text;
    }

    static string? Text(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } t ? t : null;
}
