using System.Collections.Generic;

namespace GALREVAN.Framework.Common
{
    public class Pagination<T>
    {
        public List<T> Items { get; set; }

        /// <summary>
        /// The count of all matches, not only of those on the page.
        /// </summary>
        public long TotalCount { get; set; }
    }
}
