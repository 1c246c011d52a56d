/*
 * Reports whether a sequence is non-null and holds at least one element. Null or empty input gives
 * false.
 */
using System.Collections.Generic;
using System.Linq;

namespace One
{
    public static class DataListChecker
    {
        public static bool CheckForExistingData<T>(IEnumerable<T> list)
        {
            if (list == null || !list.Any())
            {
                return false;
            }
            return true;
        }
    }
}
