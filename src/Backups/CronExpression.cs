using System;
using System.Collections.Generic;
using System.Linq;

namespace DbTools.Backups;

/// <summary>
/// Minimal 5-field cron expression evaluator. Supports the standard
/// minute hour dom month dow syntax with `*`, ranges (`a-b`), steps (`*/n`
/// or `a-b/n`) and comma-separated lists. Day-of-week runs from `0`
/// (Sunday) to `6`.
/// </summary>
public sealed class CronExpression
{
    private readonly CronField _minute;
    private readonly CronField _hour;
    private readonly CronField _dayOfMonth;
    private readonly CronField _month;
    private readonly CronField _dayOfWeek;

    private CronExpression(CronField m, CronField h, CronField dom, CronField mon, CronField dow)
    {
        _minute = m;
        _hour = h;
        _dayOfMonth = dom;
        _month = mon;
        _dayOfWeek = dow;
    }

    /// <summary>Parse a 5-field cron string; throws on malformed input.</summary>
    public static CronExpression Parse(string expr)
    {
        if (string.IsNullOrWhiteSpace(expr))
            throw new ArgumentException("Cron expression is empty.");
        // Runs of spaces or tabs between fields count as one separator.
        var parts = expr.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 5)
            throw new ArgumentException(
                $"Cron must have 5 fields (minute hour dom month dow). Got {parts.Length}.");
        // Day-of-week allows only 0 to 6, so `7` is out of range rather than another name for
        // Sunday.
        return new CronExpression(
            CronField.Parse(parts[0], 0, 59, "minute"),
            CronField.Parse(parts[1], 0, 23, "hour"),
            CronField.Parse(parts[2], 1, 31, "day-of-month"),
            CronField.Parse(parts[3], 1, 12, "month"),
            CronField.Parse(parts[4], 0, 6, "day-of-week"));
    }

    /// <summary>
    /// Returns the next UTC minute strictly after <paramref name="utc"/> that
    /// matches the expression, or null if none exists within 366 days (a safety
    /// cap for expressions that never match, like `0 0 30 2 *`).
    /// </summary>
    public DateTime? NextAfter(DateTime utc)
    {
        // Drop seconds; bump to the next minute boundary so the iterator never
        // returns the same minute twice in a row.
        var t = new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc)
            .AddMinutes(1);
        // A span of 366 days covers a full leap year. In the worst case the loop checks about
        // 527,040 minutes before returning null.
        var cap = t.AddDays(366);
        while (t < cap)
        {
            // All five fields must match, so when both day-of-month and day-of-week are
            // restricted, a minute qualifies only if it satisfies both.
            if (_month.Matches(t.Month)
                && _dayOfMonth.Matches(t.Day)
                && _dayOfWeek.Matches((int)t.DayOfWeek)
                && _hour.Matches(t.Hour)
                && _minute.Matches(t.Minute))
                return t;
            t = t.AddMinutes(1);
        }
        return null;
    }

    /// <summary>One field, decoded into the set of allowed values.</summary>
    private sealed class CronField
    {
        private readonly int[] _allowed;
        private CronField(int[] allowed) { _allowed = allowed; }

        /// <summary>
        /// This is a linear scan, which is cheap because a field holds at most 60 values.
        /// </summary>
        public bool Matches(int v) => Array.IndexOf(_allowed, v) >= 0;

        /// <summary>
        /// Decode a single field token. Each token may be a comma-separated
        /// list of items; each item is either `*`, `N`, `N-M`, or any of those
        /// followed by `/step`.
        /// </summary>
        public static CronField Parse(string token, int min, int max, string fieldName)
        {
            // Using a set means overlapping list items, such as `1-5,3`, are stored only once.
            var set = new SortedSet<int>();
            foreach (var rawItem in token.Split(','))
            {
                int step = 1;
                var stepParts = rawItem.Split('/');
                var body = stepParts[0];
                if (stepParts.Length == 2)
                {
                    // A step of zero or less is rejected because the loop below would never
                    // advance.
                    if (!int.TryParse(stepParts[1], out step) || step <= 0)
                        throw new ArgumentException($"Invalid step '{stepParts[1]}' in {fieldName} field.");
                }

                int from;
                int to;
                // `*` expands to the field's full range before any step is applied.
                if (body == "*")
                {
                    from = min;
                    to = max;
                }
                else
                {
                    var rangeParts = body.Split('-');
                    if (rangeParts.Length == 1)
                    {
                        if (!int.TryParse(rangeParts[0], out from))
                            throw new ArgumentException($"Invalid value '{rangeParts[0]}' in {fieldName} field.");
                        to = from;
                    }
                    else if (rangeParts.Length == 2)
                    {
                        if (!int.TryParse(rangeParts[0], out from) || !int.TryParse(rangeParts[1], out to))
                            throw new ArgumentException($"Invalid range '{body}' in {fieldName} field.");
                    }
                    else
                    {
                        throw new ArgumentException($"Invalid range '{body}' in {fieldName} field.");
                    }
                }
                // Ranges cannot wrap around the end of the field, so `22-2` is rejected rather
                // than read as late night into early morning.
                if (from < min || to > max || from > to)
                    throw new ArgumentException(
                        $"Value out of range ({min}-{max}) in {fieldName} field: '{rawItem}'.");
                for (var v = from; v <= to; v += step) set.Add(v);
            }
            if (set.Count == 0)
                throw new ArgumentException($"No matching values in {fieldName} field.");
            return new CronField(set.ToArray());
        }
    }
}
