/*
 * Mutable settings: domain profiles, the active profile id, a shared license path, and an LDAP
 * flag that defaults to true.
 */
namespace ADTermPro.Models;

public sealed class AppConfiguration
{
    public string ActiveDomainProfileId { get; set; }
    public List<DomainProfile> DomainProfiles { get; set; } = new();
    public string SharedLicensePath { get; set; } = string.Empty;
    public bool UseLdapImplementation { get; set; } = true;
}
