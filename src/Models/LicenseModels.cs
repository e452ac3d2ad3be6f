/*
 * Shapes for licensing. A runtime status holds the state (InvalidLicense by default), its source,
 * a message and diagnostics for shared and local license paths. A signed license file pairs a
 * payload with a signature string. A trial state records the first run, a machine id and a
 * version.
 */
namespace ADTermPro.Models;

public sealed class RuntimeLicenseStatus
{
    public LicenseRuntimeState State { get; init; } = LicenseRuntimeState.InvalidLicense;
    public LicenseSourceKind Source { get; set; }
    public string Message { get; set; } = string.Empty;
    public LicensePayload? License { get; init; }
    public TrialState? Trial { get; init; }
    public int? TrialDaysRemaining { get; init; }
    public string ResolvedLicensePath { get; set; } = string.Empty;
    public string ConfiguredSharedLicensePath { get; set; } = string.Empty;
    public bool IsSharedLicensePathReachable { get; set; }
    public string SharedLicensePathStatus { get; set; } = string.Empty;
    public bool FellBackToLocalLicense { get; set; }

    /// <summary>
    /// Only Licensed and TrialActive allow protected actions, so a status left at its default
    /// InvalidLicense denies them.
    /// </summary>
    public bool AllowsProtectedActions => State is LicenseRuntimeState.Licensed or LicenseRuntimeState.TrialActive;
}

public sealed class LicensePayload
{
    public string LicenseId { get; init; } = string.Empty;
    public string LicensedTo { get; init; } = string.Empty;
    public string LicenseType { get; init; } = string.Empty;
    public List<string> Products { get; init; } = new();
    public DateTimeOffset IssuedUtc { get; init; }
    public DateTimeOffset? ExpiresUtc { get; init; }
}

public sealed class SignedLicenseFile
{
    public LicensePayload? Payload { get; init; }
    public string Signature { get; init; } = string.Empty;
}

public sealed class TrialState
{
    public DateTimeOffset FirstRunUtc { get; init; }
    public string MachineId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
