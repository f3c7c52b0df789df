/*
 * Holds the role name string constant "administrator" for shared use.
 */
namespace Dradelor.Extensions.Common
{
    public class Roles
    {
        public const string administrator = "administrator";
    }
}
