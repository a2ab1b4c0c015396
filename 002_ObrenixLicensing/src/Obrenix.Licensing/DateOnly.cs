#if NETFRAMEWORK

using System;
using System.Globalization;

namespace Obrenix.Licensing
{
    public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
    {
        private readonly int _day;

        private DateOnly(int dayNumber) => _day = dayNumber;

        public DateOnly(int year, int month, int day)
            : this((int)(new DateTime(year, month, day).Ticks / TimeSpan.TicksPerDay)) { }

        public int DayNumber => _day;

        public int Year => ToDateTime().Year;
        public int Month => ToDateTime().Month;
        public int Day => ToDateTime().Day;

        public static DateOnly FromDayNumber(int dayNumber) => new DateOnly(dayNumber);

        public static DateOnly FromDateTime(DateTime dt) =>
            new DateOnly((int)(dt.Ticks / TimeSpan.TicksPerDay));

        public DateTime ToDateTime() =>
            new DateTime(_day * TimeSpan.TicksPerDay, DateTimeKind.Unspecified);

        public DateOnly AddDays(int days) => new DateOnly(_day + days);

        public int CompareTo(DateOnly other) => _day.CompareTo(other._day);
        public bool Equals(DateOnly other) => _day == other._day;
        public override bool Equals(object? obj) => obj is DateOnly d && Equals(d);
        public override int GetHashCode() => _day;

        public static bool operator ==(DateOnly a, DateOnly b) => a._day == b._day;
        public static bool operator !=(DateOnly a, DateOnly b) => a._day != b._day;
        public static bool operator <(DateOnly a, DateOnly b) => a._day < b._day;
        public static bool operator >(DateOnly a, DateOnly b) => a._day > b._day;
        public static bool operator <=(DateOnly a, DateOnly b) => a._day <= b._day;
        public static bool operator >=(DateOnly a, DateOnly b) => a._day >= b._day;

        public override string ToString() => ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public string ToString(string? format, IFormatProvider? provider)
        {
            var dt = ToDateTime();
            return dt.ToString(string.IsNullOrEmpty(format) ? "yyyy-MM-dd" : format,
                               provider ?? CultureInfo.InvariantCulture);
        }
    }
}

#endif
