/*
 * Holds enums for the runtime license state and for the kind of source a license came from.
 */
using System.Security.Cryptography;

namespace ADTermPro.Models
{
    public enum LicenseRuntimeState
    {
        Licensed,
        TrialActive,
        TrialExpired,
        LicenseExpired,
        InvalidLicense,
        ProductNotLicensed
    }

    public enum LicenseSourceKind
    {
        Unknown,
        SharedNetworkLicense,
        LocalMachineLicense,
        Trial
    }
}
