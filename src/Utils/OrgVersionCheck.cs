/*
 * Sent as JSON when asking for an organization's latest application version.
 */
namespace CruiseControlMigrationUI.Utils;

public class OrgVersionCheck
{
    public int ApplicationId { get; set; }
    public string OrganizationName { get; set; }
}
