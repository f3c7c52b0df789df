// Stand-in for the dashboard product's integration interface (an outside product's assembly, to be
// had nowhere): the signed-in user that the dashboard code is handed.
namespace PreciseQ.Dashboard.Integration
{
    public interface IDashboardUser
    {
        int Id { get; }
        int OrganizationId { get; }
        string Role { get; }
        bool IsInRole(string[] roles);
    }
}
