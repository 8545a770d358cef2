using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace StorePlugin
{
    /// <summary>
    /// Lets us assemble the results for pagination.
    /// </summary>
    public partial class PagedRecords<T>
    {

        /// <summary>
        /// Gets or sets the total number of items available.
        /// </summary>
        public int TotalCount { get; set; }

        /// <summary>
        /// Gets the total number of pages based on the total count.
        /// </summary>
        public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 0;

        /// <summary>
        /// Gets or sets the number of the current page (zero-based).
        /// </summary>
        public int PageIndex { get; set; }

        /// <summary>
        /// Gets or sets the number of items per page.
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// Gets whether there's a next page to navigate to.
        /// </summary>
        public bool HasNextPage => PageIndex < TotalPages - 1;

        /// <summary>
        /// Gets whether there's a previous page to navigate to.
        /// </summary>
        public bool HasPreviousPage => PageIndex > 0;

		/// <summary>
		/// Gets or sets the collection of entries.
		/// </summary>
		public IEnumerable<T> Records { get; set; }

		/// <summary>
		/// Shared zero-page result returned for null, empty or out-of-range requests.
		/// </summary>
		public static PagedRecords<T> Empty { get; } = new PagedRecords<T>(0, 0, 0, []);

		public PagedRecords(int totalCount, int pageIndex, int pageSize, IEnumerable<T> records)
		{
			TotalCount = totalCount;
			PageIndex = pageIndex;
			PageSize = pageSize;
			Records = records;
		}


		/// <summary>
		/// Wraps the whole sequence as one page whose size equals its count. The sequence is
		/// enumerated by Any and Count and stored as given, so a deferred query runs again on each
		/// enumeration.
		/// </summary>
		public static PagedRecords<T> From(IEnumerable<T> records)
		{
			if(records == null || !records.Any())
			{
				return Empty;
			}

			return new PagedRecords<T>(records.Count(), 0, records.Count(), records);
		}

		public static PagedRecords<T> From(IEnumerable<T> records, int pageSize, int pageNumber)
        {
            // Bad sizes, negative page numbers and empty input all collapse to Empty rather than
            // throwing.
            if (records == null || !records.Any() || pageSize <= 0 || pageNumber < 0)
            {
                return Empty;
            }

            var totalCount = records.Count();
			var totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

            // Requesting a page past the last one also yields Empty, with TotalCount 0 rather than
            // the real total.
            if (pageNumber >= totalPages)
            {
                return Empty;
            }

            // PageNumber is zero-based. With 120 records and pageSize 50, page 2 skips 100 and
            // takes the last 20.
            var pagedRecords = records.Skip(pageNumber * pageSize).Take(pageSize);
            return new PagedRecords<T>(totalCount, pageNumber, pageSize, pagedRecords);
        }

		}
}
