/*
 * Turns a period filter string into a PeriodEnum. Missing, "0", non-numeric or undefined values
 * fall back to AllTime.
 */
using System;

namespace Dradelor.Extensions.Common.Dashboard
{
    public class PeriodHelper
    {
        public const PeriodEnum DefaultPeriod = PeriodEnum.AllTime;

        public static PeriodEnum ParsePeriodFilterValue(string periodFilterValue)
        {
            if (string.IsNullOrEmpty(periodFilterValue) || periodFilterValue == "0")
            {
                return PeriodEnum.AllTime;
            }

            int periodFilter;
            if (!int.TryParse(periodFilterValue, out periodFilter))
            {
                return PeriodEnum.AllTime;
            }

            // "2003" yields _3Month, while "2002" is not a defined value and yields AllTime.
            if (!Enum.IsDefined(typeof(PeriodEnum), periodFilter))
            {
                return PeriodEnum.AllTime;
            }

            return (PeriodEnum) periodFilter;
        }
    }
}
