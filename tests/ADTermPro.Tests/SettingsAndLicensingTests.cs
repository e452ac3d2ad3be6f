/*
 * Checks that saved configuration, profile storage folders and offline licensing behave as
 * expected, using the user-data folder that TestEnvironment redirects. The services are mostly
 * static and share files on disk, so each test undoes what it changes: the storage test resets the
 * active folder at the end, and the trial test restores the trial file in a finally block. The
 * domain-profile test saves and then reloads. The storage test moves profiles between folders
 * through export and import. The licensing tests drive the service into the trial-expired and
 * invalid-license states.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.Tests;

public sealed class SettingsAndLicensingTests
{
    [Fact]
    public async Task DomainProfile_IsSavedAndReloadedAsTheActiveOne()
    {
        var service = new LocalAppConfigurationService();
        var profile = new DomainProfile
        {
            DisplayName = "Corp",
            DirectoryConnectionOptions = new DirectoryConnectionOptions { DomainFqdn = "dc1.corp.test", BaseDn = "DC=corp,DC=test", UseLdaps = false, Port = 389 }
        };
        var configuration = await service.LoadAsync();
        // The unrelated profile comes first, so GetActiveProfile must pick by
        // ActiveDomainProfileId and not by position in the list.
        configuration.DomainProfiles = [new DomainProfile { DisplayName = "Other" }, profile];
        configuration.ActiveDomainProfileId = profile.Id;
        await service.SaveAsync(configuration);

        // Loading again reads the saved data, so the assertions check what was saved rather than
        // the object held in memory.
        var active = service.GetActiveProfile(await service.LoadAsync());

        Assert.Equal(profile.Id, active?.Id);
        Assert.Equal("dc1.corp.test", active?.DirectoryConnectionOptions?.DomainFqdn);
        // UseLdaps is false here, which checks that a false flag is kept through a save and load
        // rather than only a true one.
        Assert.False(active?.DirectoryConnectionOptions?.UseLdaps);
    }

    [Fact]
    public void ProfileStorageFolder_CanBeSwitchedAndReset()
    {
        var shared = TestEnvironment.NewFolder();

        // The folder starts empty; switching to it is expected to create the termination profiles
        // file, as the next assertions check.
        TerminationConfigService.SwitchActiveProfileStorageFolder(shared);

        Assert.True(ProfileStorageLocationService.PathsEqual(shared, ProfileStorageLocationService.GetActiveFolder()));
        Assert.True(File.Exists(Path.Combine(shared, ProfileStorageLocationService.TerminationProfilesFileName)));
        TerminationProfileService.SaveProfile(TerminationProfileMapper.CreateFromConfig("Shared Leavers", TerminationConfig.CreateDefault()));
        CleanupProfileService.SaveProfile(new CleanupProfile { ProfileName = "Shared Cleanup", CleanupThresholdDays = 60 });
        Assert.Contains("Shared Leavers", File.ReadAllText(ProfileStorageLocationService.GetTerminationProfilesPath(shared)));
        Assert.Contains("Shared Cleanup", File.ReadAllText(ProfileStorageLocationService.GetCleanupProfilesPath(shared)));
        Assert.Contains(TerminationProfileService.LoadProfiles(), profile => profile.ProfileName == "Shared Leavers");
        Assert.Contains(CleanupProfileService.LoadProfiles(), profile => profile.ProfileName == "Shared Cleanup");

        var exported = TestEnvironment.NewFolder();
        TerminationConfigService.ExportProfiles(exported);
        // Both profile lists are emptied, so the Contains checks after the import can only pass if
        // the import restored the profiles.
        TerminationProfileService.SaveCustomProfiles([]);
        CleanupProfileService.SaveCustomProfiles([]);
        Assert.True(TerminationConfigService.ImportProfiles(exported).IsSuccess);
        Assert.Contains(TerminationProfileService.LoadProfiles(), profile => profile.ProfileName == "Shared Leavers");
        Assert.Contains(CleanupProfileService.LoadProfiles(), profile => profile.ProfileName == "Shared Cleanup");

        // After the reset, the profiles saved in the shared folder must no longer be listed, which
        // shows that loading follows the active folder.
        TerminationConfigService.ResetActiveProfileStorageFolder();
        Assert.True(ProfileStorageLocationService.IsDefaultFolder(ProfileStorageLocationService.GetActiveFolder()));
        Assert.DoesNotContain(TerminationProfileService.LoadProfiles(), profile => profile.ProfileName == "Shared Leavers");
        Assert.DoesNotContain(CleanupProfileService.LoadProfiles(), profile => profile.ProfileName == "Shared Cleanup");
    }

    [Fact]
    public async Task Trial_IsActiveOnAFreshMachineAndExpiresAfterThirtyDays()
    {
        var licensing = new OfflineLicensingService();
        var status = await licensing.RefreshAsync();
        Assert.Equal(LicenseRuntimeState.TrialActive, status.State);
        Assert.True(status.AllowsProtectedActions);
        // A fresh machine here means the redirected data folder, which has no trial state yet, so
        // any value from 1 to 30 days is accepted.
        Assert.InRange(status.TrialDaysRemaining!.Value, 1, 30);

        var trialFile = LicensingDataPaths.TrialStateFile;
        // The original trial file is kept so the finally block can restore it; later tests would
        // otherwise start with an expired trial.
        var original = File.ReadAllText(trialFile);
        try
        {
            var expired = JsonNode.Parse(original)!;
            // Setting the first run to exactly 30 days ago, in round-trip "O" format, must already
            // count as expired, so day 30 is outside the trial.
            expired["FirstRunUtc"] = DateTimeOffset.UtcNow.AddDays(-30).ToString("O");
            File.WriteAllText(trialFile, expired.ToJsonString());

            status = await licensing.RefreshAsync();

            Assert.Equal(LicenseRuntimeState.TrialExpired, status.State);
            Assert.False(status.AllowsProtectedActions);
        }
        finally
        {
            File.WriteAllText(trialFile, original);
        }
    }

    [Fact]
    public async Task LicenseFile_WithASignatureThatDoesNotVerify_IsRefused()
    {
        var path = Path.Combine(TestEnvironment.NewFolder(), "license.json");
        // The signature is a block of 256 bytes that was not produced by signing the payload, so
        // verification is expected to reject it.
        File.WriteAllText(path, JsonSerializer.Serialize(new SignedLicenseFile
        {
            Payload = new LicensePayload { LicenseId = "L-1", LicensedTo = "Example", LicenseType = "Site", Products = ["ADTermPro"], IssuedUtc = DateTimeOffset.UtcNow },
            Signature = Convert.ToBase64String(new byte[256])
        }));

        // The file is evaluated directly by path, without RefreshAsync or any install step.
        var status = await new OfflineLicensingService().EvaluateLicenseFileAsync(path);

        Assert.Equal(LicenseRuntimeState.InvalidLicense, status.State);
        Assert.Equal("License signature validation failed.", status.Message);
        Assert.False(status.AllowsProtectedActions);
    }
}
