/*
 * Holds the paging and text-search fields shared by query models. The defaults, PageIndex 1 and
 * PageSize 10, select the first ten results.
 */
using System.Collections.Generic;

namespace GALREVAN.Framework.Common
{
    public class PaginationModel
    {
        /// <summary>
        /// 1-based.
        /// </summary>
        public int PageIndex { get; set; } = 1;

        public int PageSize { get; set; } = 10;

        public List<string> ListTextSearch { get; set; }

        public string FullTextSearch { get; set; }
    }
}
