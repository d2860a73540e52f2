using System.Text.Json;

namespace ForeverScout.Core;

/// <summary>The contributor overview: the figures kept from the server's answer and the lines shown for them.</summary>
public static class Overview
{
    /// <summary>The largest count the add-on's receipt holds (nine digits).</summary>
    private const int Max = 999_999_999;

    /// <summary>A count fit for the receipt: never below zero, at most nine digits.</summary>
    public static int Clamp(int n) => Math.Clamp(n, 0, Max);

    /// <summary>
    /// Keeps the pending points and finds and the picture counts of the answer. Points, rank and
    /// the totals are stored by the caller. A field that is missing or not a number reads as unknown.
    /// </summary>
    public static void Apply(Settings s, MeResult me)
    {
        s.PendingPoints = Count(me.PendingPoints);
        s.PendingFinds = Count(me.PendingFinds);
        var media = me.Media is { ValueKind: JsonValueKind.Object } m ? m : (JsonElement?)null;
        s.MediaPublished = Count(media, "published");
        s.MediaPending = Count(media, "pending");
        s.MediaRejected = Count(media, "rejected");
    }

    private static int? Count(JsonElement? e) =>
        e is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? Clamp(n) : null;

    private static int? Count(JsonElement? obj, string name) =>
        obj is { } o && o.TryGetProperty(name, out var v) ? Count(v) : null;

    /// <summary>The picture counts: published, waiting and rejected, an unknown count as 0.</summary>
    public static string PicturesLine(Settings s) =>
        Strings.F("pics.line", s.MediaPublished ?? 0, s.MediaPending ?? 0, s.MediaRejected ?? 0);

    /// <summary>Points still waiting for confirmation and their finds; null when nothing waits.</summary>
    public static string? PendingLine(Settings s)
    {
        var points = s.PendingPoints ?? 0;
        var finds = s.PendingFinds ?? 0;
        return points <= 0 && finds <= 0 ? null : Strings.F("pending.line", points, finds);
    }
}
