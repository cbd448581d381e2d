/*
 * Deserialized from the admin service's JSON reply when fetching an organization's latest version;
 * properties missing from the reply keep their defaults.
 */
namespace CruiseControlMigrationUI.Utils;

public class Version
{
    public Guid VersionId { get; set; }
    public int ApplicationId { get; set; }
    public string VersionNumber { get; set; }
    public string Description { get; set; }
    public DateTime PublishDate { get; set; }
    public string SharefileCloudApiUrl { get; set; }
    public string SharefileCloudWebUrl { get; set; }
    public int VersionStatusId { get; set; }
    public int VersionTargetId { get; set; }
}
