using System.Globalization;

namespace System;

/// <summary>
/// A calendar date without a time of day: the members of .NET's DateOnly that the sources call,
/// for net48, which lacks the type.
/// </summary>
public readonly struct DateOnly(int dayNumber) : IComparable<DateOnly>, IEquatable<DateOnly>
{
    public DateOnly(int year, int month, int day) : this((int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay)) { }

    /// <summary>Days since 0001-01-01.</summary>
    public int DayNumber { get; } = dayNumber;

    private DateTime ToDateTime() => new(DayNumber * TimeSpan.TicksPerDay);

    public DateOnly AddDays(int days) => new(DayNumber + days);

    public static DateOnly FromDateTime(DateTime dt) => new((int)(dt.Ticks / TimeSpan.TicksPerDay));

    public string ToString(string format, IFormatProvider? provider) => ToDateTime().ToString(format, provider);

    public override string ToString() => ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static bool TryParse(string? s, IFormatProvider? provider, out DateOnly result) =>
        Accept(DateTime.TryParse(s, provider, DateTimeStyles.None, out var dt), dt, out result);

    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result) =>
        Accept(DateTime.TryParseExact(s, format, provider, style, out var dt), dt, out result);

    // A text that carries a time of day is not a date.
    static bool Accept(bool parsed, DateTime dt, out DateOnly result)
    {
        result = FromDateTime(dt);
        return parsed && dt.TimeOfDay == TimeSpan.Zero;
    }

    public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);
    public bool Equals(DateOnly other) => DayNumber == other.DayNumber;
    public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
    public override int GetHashCode() => DayNumber;

    public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;
}
