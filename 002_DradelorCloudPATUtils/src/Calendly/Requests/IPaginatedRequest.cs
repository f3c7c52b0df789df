/*
 * Contract used by CalendlyApi.GetPaginatedRequest: a fixed endpoint plus a query string per page
 * number.
 */
namespace Dradelor.CloudPAT.Utils.Calendly.Requests
{
    interface IPaginatedRequest
    {
        string GetEndpoint();
        string GetRequestData(int pageNumber);
    }
}
