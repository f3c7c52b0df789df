/*
 * Reads an optional positive integer filter id, returning null for empty, "0", non-numeric or
 * non-positive text.
 */
namespace Dradelor.Extensions.Common.Dashboard
{
    public class FilterValueHelper
    {
        public static int? ParseFilterValue(string filterValue)
        {
            if (string.IsNullOrEmpty(filterValue) || filterValue == "0")
            {
                return null;
            }

            int filterInt;
            if (!int.TryParse(filterValue, out filterInt))
            {
                return null;
            }

            // Catches "-5" and "00", which parse but aren't positive.
            if (filterInt <= 0)
            {
                return null;
            }

            return filterInt;
        }
    }
}
