/*
 * Shared base for paged requests that keeps the base URL and page size. Subclasses append their
 * path to GetEndpoint and prepend filters to GetRequestData.
 */
namespace Dradelor.CloudPAT.Utils.Calendly.Requests
{
    public abstract class PaginatedRequest : IPaginatedRequest
    {
        private readonly string baseUrl;
        private readonly int pageSize;

        public PaginatedRequest(string baseUrl, int pageSize)
        {
            this.baseUrl = baseUrl;
            this.pageSize = pageSize;
        }

        public virtual string GetEndpoint()
        {
            return baseUrl;
        }

        public virtual string GetRequestData(int pageNumber)
        {
            // Page size 20 and page 3 give page_size=20&page_number=3; no leading ? is added,
            // because GetPaginatedRequest adds it.
            return $"page_size={pageSize}&page_number={pageNumber}";
        }
    }
}
