/*
 * Lists the kinds of Authorization header a request can carry: none, basic credentials or a bearer
 * token.
 */
namespace Dradelor.CloudPAT.Utils.Helpers
{
    public enum AuthorizationHeaderType
    {
        None,
        BasicCredentials,
        BearerToken
    }
}
