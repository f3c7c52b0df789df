/*
 * Deserialized shape of one page from a paged Calendly call: the items, the paging counters, and
 * an error object that is non-null when the call failed.
 */
using System.Collections.Generic;

namespace Dradelor.CloudPAT.Utils.Calendly.Models
{
    public class PaginatedResponse<CollectionType>
    {
        public List<CollectionType> collection { get; set; }
        public Pagination pagination { get; set; }
        public Error error { get; set; }

        public bool IsValid()
        {
            return error == null;
        }

        public bool HasMorePages()
        {
            // With current_page 2 and total_pages 3 this is true. At 3 of 3, or on an error, it is
            // false and ends the paging loop.
            return IsValid() && pagination.current_page < pagination.total_pages;
        }
    }

    public class Pagination
    {
        public int current_page { get; set; }
        public int? next_page { get; set; }
        public int? prev_page { get; set; }
        public int total_count { get; set; }
        public int total_pages { get; set; }
    }
}
