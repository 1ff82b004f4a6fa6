/*
 * A record fixes one culture and one time zone, and every instance method formats against that
 * pair. Current captures both once, so a whole refresh formats consistently. TimestampUtc is
 * static and ignores both, so manifests keep one invariant form.
 */
using System.Globalization;

namespace Tidy.Presentation.Formatting;

/// <summary>
/// Culture- and timezone-aware display formatting for one manual refresh.
/// </summary>
public sealed record ValueFormat(CultureInfo Culture, TimeZoneInfo TimeZone)
{
    /// <summary>
    /// Current culture and the time provider's local timezone.
    /// </summary>
    public static ValueFormat Current(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        return new ValueFormat(CultureInfo.CurrentCulture, time.LocalTimeZone);
    }

    /// <summary>
    /// Human-readable binary size with the exact number retained for detail.
    /// </summary>
    public string Size(long bytes)
    {
        // Example in en-US: 1536 gives "1,536 bytes (1.5 KB)", while 1023 gives just "1,023
        // bytes".
        var exact = bytes == 1 ? "1 byte" :
            string.Create(Culture, $"{bytes:N0} bytes");
        return bytes < 1024 ? exact : exact + " (" + ShortSize(bytes) + ")";
    }

    /// <summary>
    /// Concise size for compact rows where the exact value is shown elsewhere.
    /// </summary>
    public string ShortSize(long bytes)
    {
        if (bytes < 1024)
        {
            // Negative values also land in this branch, so -5 gives "-5 bytes".
            return bytes == 1 ? "1 byte" : string.Create(Culture, $"{bytes:N0} bytes");
        }

        string[] units = ["KB", "MB", "GB", "TB", "PB", "EB"];
        double value = bytes;
        var unit = -1;
        // Unit starts at -1, so the first division selects KB. Dividing stops once the value is
        // below 1024 or EB is reached, and long.MaxValue ends in EB.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Values below 10 keep one decimal and larger ones are rounded to whole numbers: 1536
        // gives "1.5 KB", and 15360 gives "15 KB".
        var format = value < 10 ? "0.0" : "0";
        return string.Create(Culture,
            $"{value.ToString(format, Culture)} {units[unit]}");
    }

    /// <summary>
    /// Human local timestamp with its absolute offset. Invariant names such as
    /// Etc/UTC would be unfamiliar, so the explicit Coordinated Universal Time
    /// abbreviation and offset are always shown.
    /// </summary>
    public string Timestamp(DateTimeOffset value)
    {
        // The value is converted into the configured zone, so the offset shown can differ from the
        // offset of the input.
        var local = TimeZoneInfo.ConvertTime(value, TimeZone);
        var date = local.ToString("d MMM yyyy HH:mm:ss", Culture);
        // A zero offset shows a plain "UTC". Otherwise the sign is added by hand, because the hh
        // format has none: +05:30 gives "UTC+05:30". Invariant culture keeps the separator fixed.
        var offset = local.Offset == TimeSpan.Zero ? "UTC" :
            string.Create(CultureInfo.InvariantCulture,
                $"UTC{(local.Offset < TimeSpan.Zero ? "-" : "+")}{local.Offset:hh\\:mm}");
        return date + " (" + offset + ")";
    }

    /// <summary>
    /// Compact date for rows and diagnostic exports.
    /// </summary>
    public string ShortTimestamp(DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, TimeZone)
            .ToString("d MMM yyyy HH:mm", Culture);

    /// <summary>
    /// Singular and plural item wording, including locale-specific grouping.
    /// </summary>
    public string Count(long value, string singular, string plural) =>
        value == 1 ? "1 " + singular : Number(value) + " " + plural;

    /// <summary>
    /// Stable documented timestamp format for manifests.
    /// </summary>
    public static string TimestampUtc(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Short local elapsed-time summary.
    /// </summary>
    public string Duration(TimeSpan value)
    {
        // Negative spans are clamped to zero, giving "0.0 s".
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        // Below 10 s the result shows one decimal, such as "9.5 s". From 10 to 59 s it shows
        // truncated whole seconds. From one minute it shows whole minutes and two-digit seconds,
        // so 125 s gives "2 min 05 s", and 90 minutes stays "90 min 00 s".
        if (value.TotalSeconds < 10)
        {
            return string.Create(Culture,
                $"{value.TotalSeconds.ToString("0.0", Culture)} s");
        }
        if (value.TotalMinutes < 1)
        {
            return string.Create(Culture, $"{(int)value.TotalSeconds} s");
        }
        return string.Create(Culture, $"{(int)value.TotalMinutes} min {value.Seconds:00} s");
    }

    /// <summary>
    /// Culture-formatted non-negative count.
    /// </summary>
    public string Number(long value) => value.ToString("N0", Culture);
}
