/*
 * Holds the two role names grouped together as office roles.
 */
namespace Dradelor.Extensions.Common.Dashboard
{
    public static class OfficeHelper
    {
        public static string[] AllOfficeRoles = new string[] { "administrator", "customer service" };
    }
}
