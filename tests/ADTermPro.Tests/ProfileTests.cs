/*
 * Tests saving, defaulting, exporting and importing termination profiles, the sanitising done by
 * TerminationProfileMapper, and cleanup profile editing through CleanupProfilesViewModel. Profiles
 * and default names go through static services, so each test builds on stored state. The cleanup
 * profile tests delete the profiles they create.
 */
using ADTermPro.Models;
using ADTermPro.Services;
using ADTermPro.ViewModels;

namespace ADTermPro.Tests;

public sealed class ProfileTests
{
    [Fact]
    public void TerminationProfiles_SaveSetDefault_ExportAndImportBack()
    {
        var builtIns = TerminationProfileService.LoadBuiltInProfiles();
        Assert.Contains(builtIns, profile => profile is { ProfileId: "P-002", ProfileName: "Disable and Move", TerminationMode: TerminationMode.DisableAndMove });
        Assert.Contains(builtIns, profile => profile is { ProfileId: "P-001", ProfileName: "Delete Immediately", TerminationMode: TerminationMode.DeleteImmediately });

        var config = TerminationConfig.CreateDefault();
        // The padded OU checks that saving trims it.
        config.DisabledOu = " OU=Disabled,DC=example,DC=test ";
        config.GroupHandlingMode = GroupHandlingMode.ClearAll;
        TerminationProfileService.SaveProfile(TerminationProfileMapper.CreateFromConfig("Leavers", config));
        TerminationProfileService.SaveDefaultProfileName("Delete Immediately");
        Assert.Equal("Delete Immediately", TerminationProfileService.LoadDefaultProfileName());
        // The default is set in lower case; loading returns the stored casing, Leavers.
        TerminationProfileService.SaveDefaultProfileName("leavers");

        Assert.True(TerminationProfileService.TryGetProfile("Leavers", out var saved));
        Assert.Equal("OU=Disabled,DC=example,DC=test", saved.DisabledUsersOu);
        Assert.Equal("Leavers", TerminationProfileService.LoadDefaultProfileName());
        // Saving another profile leaves the default as it was.
        TerminationProfileService.SaveProfile(TerminationProfileMapper.CreateFromConfig("Archive", config));
        Assert.Equal("Leavers", TerminationProfileService.LoadDefaultProfileName());

        var exportPath = Path.Combine(TestEnvironment.NewFolder(), "termination.json");
        TerminationConfigService.ExportTerminationProfilesToFile(exportPath);
        // Wiping the custom profiles proves that the import below restores Leavers from the
        // exported file.
        TerminationProfileService.SaveCustomProfiles([]);
        Assert.False(TerminationProfileService.TryGetProfile("Leavers", out _));

        Assert.True(TerminationConfigService.ImportTerminationProfilesFromFile(exportPath).IsSuccess);
        Assert.True(TerminationProfileService.TryGetProfile("Leavers", out var imported));
        Assert.Equal(GroupHandlingMode.ClearAll, imported.GroupHandlingMode);
        // A missing import file gives a failed result rather than throwing.
        Assert.False(TerminationConfigService.ImportTerminationProfilesFromFile(Path.Combine(TestEnvironment.Root, "missing.json")).IsSuccess);
    }

    [Fact]
    public void TerminationProfileMapper_MigratesLegacyManagerClearingAndKeepsDomainUsers()
    {
        // A legacy profile with manager clearing on, a group duplicated with different case and
        // spacing, and an unrelated managed attribute.
        var profile = TerminationProfileMapper.SanitizeProfile(new TerminationProfile
        {
            ProfileName = " Legacy ",
            ClearManagerOnTermination = true,
            GroupHandlingMode = GroupHandlingMode.ClearAllExcept,
            ManagedGroups = ["Staff", " staff "],
            ManagedAttributes = ["description"]
        });

        Assert.Equal("Legacy", profile.ProfileName);
        // The legacy flag is turned off and becomes ClearOnly attribute handling whose only entry
        // is manager; description is dropped.
        Assert.False(profile.ClearManagerOnTermination);
        Assert.Equal(AttributeHandlingMode.ClearOnly, profile.AttributeHandlingMode);
        Assert.Equal(["manager"], profile.ManagedAttributes);
        // "Staff" and " staff " merge into one entry, and Domain Users is added at the front of
        // the except list.
        Assert.Equal(["Domain Users", "Staff"], profile.ManagedGroups);

        var config = TerminationProfileMapper.ApplyToConfig(TerminationConfig.CreateDefault(), profile);
        Assert.Equal(["manager"], config.ManagedAttributeEntries);
        Assert.Equal(profile.ManagedGroups, config.ManagedGroupEntries);
    }

    [Fact]
    public void CleanupProfiles_CreateSaveSetDefaultAndDelete_ThroughTheViewModel()
    {
        var viewModel = new CleanupProfilesViewModel();
        Assert.Contains(viewModel.ProfileOptions, option => option.Profile.ProfileName == CleanupProfileService.DefaultBuiltInProfileName);

        viewModel.CleanupOu = "OU=Old,DC=example,DC=test";
        // Creating a profile resets the form, which clears the OU typed before it.
        Assert.True(viewModel.CreateNewProfile("Quarterly"));
        Assert.Equal(string.Empty, viewModel.CleanupOu);
        viewModel.CleanupOu = "OU=Expired,DC=example,DC=test";
        // A negative threshold makes the form invalid; 90 makes it valid again, so saving
        // succeeds.
        viewModel.CleanupThresholdDaysText = "-1";
        Assert.False(viewModel.IsValid);
        viewModel.CleanupThresholdDaysText = "90";
        Assert.True(viewModel.SaveSelectedProfile());
        viewModel.SetSelectedProfileAsDefault();

        Assert.True(CleanupProfileService.TryGetProfile("Quarterly", out var saved));
        Assert.Equal(90, saved.CleanupThresholdDays);
        Assert.Equal("Quarterly", CleanupProfileService.LoadDefaultProfileName());
        // Saving an unrelated profile does not move the default.
        CleanupProfileService.SaveProfile(new CleanupProfile { ProfileName = "Annual" });
        Assert.Equal("Quarterly", CleanupProfileService.LoadDefaultProfileName());
        var config = CleanupProfileMapper.ApplyToConfig(TerminationConfig.CreateDefault(), saved);
        Assert.Equal("OU=Expired,DC=example,DC=test", config.CleanupOu);

        // Deleting the default profile sets the default back to the built-in one.
        viewModel.DeleteSelectedProfile();
        Assert.False(CleanupProfileService.TryGetProfile("Quarterly", out _));
        Assert.Equal(CleanupProfileService.DefaultBuiltInProfileName, CleanupProfileService.LoadDefaultProfileName());
    }

    [Fact]
    public void CleanupProfiles_UnsavedEditsStayPendingUntilSavedOrDiscarded()
    {
        var viewModel = new CleanupProfilesViewModel();
        Assert.True(viewModel.CreateNewProfile("Monthly"));
        viewModel.CleanupOu = "OU=Expired,DC=example,DC=test";
        Assert.True(viewModel.SaveSelectedProfile());
        try
        {
            // These edits, including the default and the startup flag, stay pending and mark the
            // view model dirty.
            viewModel.CleanupThresholdDaysText = "45";
            viewModel.CleanupOnStartup = true;
            viewModel.SetSelectedProfileAsDefault();
            Assert.True(viewModel.IsDirty);
            Assert.True(viewModel.CanSaveCleanupOnStartup);

            // Discarding restores the saved values: threshold 30, which the profile got when it
            // was created, and startup off.
            viewModel.DiscardChanges();
            Assert.False(viewModel.IsDirty);
            Assert.Equal("30", viewModel.CleanupThresholdDaysText);
            Assert.False(viewModel.CleanupOnStartup);

            viewModel.CleanupOnStartup = true;
            // Saving with the startup flag writes it to the stored TerminationConfig and leaves
            // Monthly as the default.
            Assert.True(viewModel.SaveSelectedProfile());
            Assert.True(TerminationConfigService.Load().CleanupOnStartup);
            Assert.Equal("Monthly", CleanupProfileService.LoadDefaultProfileName());
        }
        finally
        {
            // Resets the config and removes Monthly so later tests start from the defaults.
            TerminationConfigService.Save(TerminationConfig.CreateDefault());
            viewModel.DeleteSelectedProfile();
        }
    }
}
