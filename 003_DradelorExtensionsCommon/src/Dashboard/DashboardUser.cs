/*
 * Holds a dashboard user's id, organization and single role, and checks that role against a list
 * of roles.
 */
using System.Linq;
using PreciseQ.Dashboard.Integration;

namespace Dradelor.Extensions.Common.Dashboard
{
    public class DashboardUser : IDashboardUser
    {
        public DashboardUser(int id, int organizationId, string role)
        {
            Id = id;
            OrganizationId = organizationId;
            Role = role;
        }

        public bool IsInRole(string[] roles)
        {
            // A null array matches every user, while an empty array matches none. The comparison
            // is exact and case-sensitive.
            return roles != null ? roles.Any(x => x == Role) : true;
        }

        public int Id { get; }

        public int OrganizationId { get; }

        public string Role { get; }
    }
}
