/*
 * Splits a start-to-end span into consecutive windows of a fixed number of months or days. Each
 * window ends where the next one begins, and the last window is clipped to the end. It also
 * converts between DateTime values and milliseconds since the Unix epoch.
 */
namespace ELVIREN.Scrapers.AllDataOnline.Utils;

public static class DateTimeUtils
{
    /// <summary>
    /// Returns nothing when start is not before end or when the increment is zero or negative,
    /// because the first window is then empty. For example, 2020-01-15 to 2021-03-01 by 12 gives
    /// [2020-01-15, 2021-01-15) and [2021-01-15, 2021-03-01). AddMonths clamps the day, so monthly
    /// steps from Jan 31 go to Feb 28 and then Mar 28.
    /// </summary>
    public static IEnumerable<DateTimeRange> GetRangeByMonth(DateTime startDate, DateTime endDate,
        int incrementByMonth = 12)
    {
        var sdate = startDate;
        var edate = sdate.AddMonths(incrementByMonth);
        if (edate > endDate)
        {
            edate = endDate;
        }

        while (sdate < edate)
        {
            yield return new DateTimeRange(sdate, edate);

            sdate = edate;
            edate = sdate.AddMonths(incrementByMonth);
            if (edate > endDate)
            {
                edate = endDate;
            }
        }
    }

    /// <summary>
    /// Has the same windowing and month clamping as the DateTime overload, applied to dates without
    /// a time part.
    /// </summary>
    public static IEnumerable<DateOnlyRange> GetRangeByMonth(DateOnly startDate, DateOnly endDate,
        int incrementByMonth = 12)
    {
        var sdate = startDate;
        var edate = sdate.AddMonths(incrementByMonth);
        if (edate > endDate)
        {
            edate = endDate;
        }

        while (sdate < edate)
        {
            yield return new DateOnlyRange(sdate, edate);

            sdate = edate;
            edate = sdate.AddMonths(incrementByMonth);
            if (edate > endDate)
            {
                edate = endDate;
            }
        }
    }

    /// <summary>
    /// Has the same shape stepped by days; for example, the 1st to the 4th with increment 2 gives
    /// [1st, 3rd) and [3rd, 4th).
    /// </summary>
    public static IEnumerable<DateTimeRange> GetRangeByDay(DateTime startDate, DateTime endDate, int increment = 1)
    {
        var sdate = startDate;
        var edate = sdate.AddDays(increment);
        if (edate > endDate)
        {
            edate = endDate;
        }

        while (sdate < edate)
        {
            yield return new DateTimeRange(sdate, edate);

            sdate = edate;
            edate = sdate.AddDays(increment);
            if (edate > endDate)
            {
                edate = endDate;
            }
        }
    }

    /// <summary>
    /// Is the DateOnly form of the day windows, with identical clipping and the same empty result
    /// for a non-positive increment.
    /// </summary>
    public static IEnumerable<DateOnlyRange> GetRangeByDay(DateOnly startDate, DateOnly endDate, int increment = 1)
    {
        var sdate = startDate;
        var edate = sdate.AddDays(increment);
        if (edate > endDate)
        {
            edate = endDate;
        }

        while (sdate < edate)
        {
            yield return new DateOnlyRange(sdate, edate);

            sdate = edate;
            edate = sdate.AddDays(increment);
            if (edate > endDate)
            {
                edate = endDate;
            }
        }
    }

    /// <summary>
    /// The Unix epoch, marked UTC, which both conversions below count from.
    /// </summary>
    private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// DateTime subtraction ignores Kind, so Local and Unspecified values are measured as if they
    /// were UTC; the result can include fractional milliseconds.
    /// </summary>
    public static double? ToMillisTimestamp(DateTime? value)
    {
        if (value == null)
        {
            return null;
        }

        return (value.Value - _epoch).TotalMilliseconds;
    }

    /// <summary>
    /// The result carries Utc kind because it is built from the UTC epoch; null maps to null.
    /// </summary>
    public static DateTime? FromMillisTimestamp(double? timestamp)
    {
        if (timestamp == null)
        {
            return null;
        }

        return _epoch.AddMilliseconds(timestamp.Value);
    }
}
