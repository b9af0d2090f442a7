// Stand-in for Abp.ZeroCore's UserOrganizationUnit entity (package not served): the module uses
// only nameof(UserOrganizationUnit.IsDeleted), so only the properties of the table are declared.
namespace Abp.Authorization.Users
{
    public class UserOrganizationUnit
    {
        public long Id { get; set; }
        public int? TenantId { get; set; }
        public long UserId { get; set; }
        public long OrganizationUnitId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
