using System.Collections.Generic;

namespace IXSALIA.Utils
{
    /// <summary>
    /// Helpers for lists.
    /// </summary>
    public static class ListUtils
    {
        /// <summary>
        /// Appends the items to the list.
        /// </summary>
        public static void AddRange<T>(IList<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                list.Add(item);
            }
        }
    }
}
