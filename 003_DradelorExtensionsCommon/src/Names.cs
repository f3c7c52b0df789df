/*
 * Holds a constant application name string for shared use.
 */
namespace Dradelor.Extensions.Common
{
    public class Names
    {
        public const string DashboardApplicationName = "Dradelor";
    }
}
