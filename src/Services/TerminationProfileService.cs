/*
 * Turns termination profiles into termination configs and back, and loads and saves profiles
 * through TerminationConfigService. Profiles that are mapped or saved go through SanitizeProfile,
 * which clones, trims text, resets undefined enum values, folds ClearManagerOnTermination into
 * attribute handling and normalizes the group and attribute lists. Built-in profiles are rebuilt
 * from code on each load, and a saved override matched by name supplies only their settings.
 * Custom profiles are stored as one name-sorted list with a single entry per name, and loaded
 * profiles are handed out as clones.
 */
using System.Text.Json;
using ADTermPro.Models;

namespace ADTermPro.Services;

public static class TerminationProfileMapper
{
    /// <summary>
    /// Works on a clone of config, or on defaults when config is null, and copies every profile
    /// setting onto it. The profile is sanitized first, so a profile with ClearManagerOnTermination
    /// true and ClearNone attributes yields a config with that flag false, AttributeHandlingMode
    /// ClearOnly and "manager" among ManagedAttributeEntries.
    /// </summary>
    public static TerminationConfig ApplyToConfig(TerminationConfig config, TerminationProfile profile)
    {
        var safeConfig = config?.Clone() ?? TerminationConfig.CreateDefault();
        var safeProfile = SanitizeProfile(profile);

        safeConfig.DefaultTerminationMode = safeProfile.TerminationMode;
        safeConfig.DisabledOu = safeProfile.DisabledUsersOu;
        safeConfig.EnableDescriptionUpdate = safeProfile.EnableDescriptionUpdate;
        safeConfig.DescriptionTemplate = safeProfile.DescriptionTemplate;
        safeConfig.EnableJobTitleUpdate = safeProfile.EnableJobTitleUpdate;
        safeConfig.ReplacementJobTitle = safeProfile.ReplacementJobTitle;
        safeConfig.ClearManagerOnTermination = safeProfile.ClearManagerOnTermination;
        safeConfig.MakeAccountEligibleForCleanup = safeProfile.MakeAccountEligibleForCleanup;
        safeConfig.GroupHandlingMode = safeProfile.GroupHandlingMode;
        // ToList gives the config its own list, so adding to one list later leaves the other
        // unchanged.
        safeConfig.ManagedGroupEntries = safeProfile.ManagedGroups.ToList();
        safeConfig.AttributeHandlingMode = safeProfile.AttributeHandlingMode;
        safeConfig.ManagedAttributeEntries = safeProfile.ManagedAttributes.ToList();
        return safeConfig;
    }

    /// <summary>
    /// No ProfileId is taken from config, and the built profile is sanitized, so the manager flag
    /// is migrated here too.
    /// </summary>
    public static TerminationProfile CreateFromConfig(string profileName, TerminationConfig config, bool isBuiltIn = false)
    {
        var safeConfig = config?.Clone() ?? TerminationConfig.CreateDefault();
        return SanitizeProfile(new TerminationProfile
        {
            ProfileName = profileName,
            IsBuiltIn = isBuiltIn,
            TerminationMode = safeConfig.DefaultTerminationMode,
            DisabledUsersOu = safeConfig.DisabledOu,
            EnableDescriptionUpdate = safeConfig.EnableDescriptionUpdate,
            DescriptionTemplate = safeConfig.DescriptionTemplate,
            EnableJobTitleUpdate = safeConfig.EnableJobTitleUpdate,
            ReplacementJobTitle = safeConfig.ReplacementJobTitle,
            ClearManagerOnTermination = safeConfig.ClearManagerOnTermination,
            MakeAccountEligibleForCleanup = safeConfig.MakeAccountEligibleForCleanup,
            GroupHandlingMode = safeConfig.GroupHandlingMode,
            ManagedGroups = safeConfig.ManagedGroupEntries.ToList(),
            AttributeHandlingMode = safeConfig.AttributeHandlingMode,
            ManagedAttributes = safeConfig.ManagedAttributeEntries.ToList()
        });
    }

    public static TerminationProfile SanitizeProfile(TerminationProfile profile)
    {
        // Works on a clone of profile; a null profile yields a new one.
        var safe = profile?.Clone() ?? new TerminationProfile();
        // IDs are upper-cased so "p-002" matches DefaultBuiltInProfileId; text fields become
        // trimmed, non-null strings.
        safe.ProfileId = safe.ProfileId?.Trim().ToUpperInvariant() ?? string.Empty;
        safe.ProfileName = safe.ProfileName?.Trim() ?? string.Empty;
        safe.DisabledUsersOu = safe.DisabledUsersOu?.Trim() ?? string.Empty;
        safe.DescriptionTemplate = safe.DescriptionTemplate?.Trim() ?? string.Empty;
        safe.ReplacementJobTitle = safe.ReplacementJobTitle?.Trim() ?? string.Empty;
        // Enum.IsDefined catches numbers outside the enum, such as a stored value of 99, and swaps
        // in a fixed fallback.
        if (!Enum.IsDefined<TerminationMode>(safe.TerminationMode))
        {
            safe.TerminationMode = TerminationMode.DisableAndMove;
        }

        if (!Enum.IsDefined<GroupHandlingMode>(safe.GroupHandlingMode))
        {
            safe.GroupHandlingMode = GroupHandlingMode.ClearNone;
        }

        if (!Enum.IsDefined<AttributeHandlingMode>(safe.AttributeHandlingMode))
        {
            safe.AttributeHandlingMode = AttributeHandlingMode.ClearNone;
        }

        // Migration runs after the enum checks so its switch sees a defined mode, and before
        // normalization so the "manager" entry it adds is normalized with the rest.
        MigrateLegacyManagerClearing(safe);
        safe.ManagedGroups = TerminationConfigService.NormalizeManagedGroups(safe.GroupHandlingMode, safe.ManagedGroups);
        safe.ManagedAttributes = TerminationConfigService.NormalizeManagedAttributes(safe.AttributeHandlingMode, safe.ManagedAttributes);
        return safe;
    }

    /// <summary>
    /// Turns a true ClearManagerOnTermination into attribute handling and leaves the flag false.
    /// ClearNone with no entries becomes ClearOnly with ["manager"]; ClearOnly appends "manager"
    /// whether or not it is already listed; ClearAllExcept drops "manager" from its exception list
    /// so it gets cleared. For any other mode only the flag is reset.
    /// </summary>
    private static void MigrateLegacyManagerClearing(TerminationProfile safe)
    {
        if (!safe.ClearManagerOnTermination)
        {
            return;
        }

        safe.ClearManagerOnTermination = false;
        switch (safe.AttributeHandlingMode)
        {
            case AttributeHandlingMode.ClearNone:
                safe.AttributeHandlingMode = AttributeHandlingMode.ClearOnly;
                safe.ManagedAttributes = [.. safe.ManagedAttributes, "manager"];
                break;
            case AttributeHandlingMode.ClearOnly:
                safe.ManagedAttributes = [.. safe.ManagedAttributes, "manager"];
                break;
            case AttributeHandlingMode.ClearAllExcept:
                // Matching trims and ignores case, so " Manager " is removed too; null entries are
                // kept.
                safe.ManagedAttributes = safe.ManagedAttributes
                    .Where(entry => !string.Equals(entry?.Trim(), "manager", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                break;
        }
    }
}

public static class TerminationProfileService
{
    public const string DefaultBuiltInProfileName = "Disable and Move";
    public const string DeleteImmediatelyBuiltInProfileName = "Delete Immediately";
    public const string DeleteImmediatelyBuiltInProfileId = "P-001";
    public const string DefaultBuiltInProfileId = "P-002";

    /// <summary>
    /// Built-ins come first and nothing is deduplicated, so a custom profile named like a built-in
    /// appears twice and a lookup by that name finds the built-in.
    /// </summary>
    public static IReadOnlyList<TerminationProfile> LoadProfiles()
    {
        var builtInProfiles = LoadBuiltInProfiles();
        var customProfiles = TerminationConfigService.LoadCustomProfiles();

        var merged = new List<TerminationProfile>();
        merged.AddRange(builtInProfiles.Select(profile => profile.Clone()));
        merged.AddRange(customProfiles.Select(profile => profile.Clone()));
        return merged.AsReadOnly();
    }

    public static IReadOnlyList<TerminationProfile> LoadBuiltInProfiles()
    {
        var defaults = CreateBaseBuiltInProfiles();
        var builtInOverrides = TerminationConfigService.LoadBuiltInProfileOverrides();
        return defaults
            .Select(profile =>
            {
                // An override applies when its name equals the canonical name ignoring case; the
                // first such override wins.
                var builtInOverride = builtInOverrides.FirstOrDefault(overrideProfile =>
                    string.Equals(overrideProfile.ProfileName, profile.ProfileName, StringComparison.OrdinalIgnoreCase));
                return builtInOverride is null
                    ? profile.Clone()
                    : MergeBuiltInOverride(profile, builtInOverride);
            })
            .ToList();
    }

    public static IReadOnlyList<TerminationProfile> LoadCustomProfiles()
    {
        return TerminationConfigService.LoadCustomProfiles()
            .Select(profile => profile.Clone())
            .ToList();
    }

    /// <summary>
    /// Checks each candidate in load order on ProfileId or ProfileName ignoring case, so "P-001"
    /// and "delete immediately" find the same built-in. The out value is never null: a miss gives a
    /// new TerminationProfile, and success is judged by a non-blank ProfileName.
    /// </summary>
    public static bool TryGetProfile(string profileName, out TerminationProfile profile)
    {
        var lookup = profileName?.Trim() ?? string.Empty;
        profile = LoadProfiles().FirstOrDefault(candidate =>
            string.Equals(candidate.ProfileId, lookup, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate.ProfileName, lookup, StringComparison.OrdinalIgnoreCase)) ?? new TerminationProfile();
        return !string.IsNullOrWhiteSpace(profile.ProfileName);
    }

    /// <summary>
    /// Rewrites the whole custom store: entries are sanitized, which trims names, built-ins and
    /// nameless entries are dropped, the first of each name is kept ignoring case, and the rest are
    /// sorted. For example "Beta", " alpha", "ALPHA" saves as "alpha", "Beta".
    /// </summary>
    public static void SaveCustomProfiles(IEnumerable<TerminationProfile> profiles)
    {
        var normalized = (profiles ?? [])
            .Select(TerminationProfileMapper.SanitizeProfile)
            .Where(profile => !profile.IsBuiltIn)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .GroupBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        TerminationConfigService.SaveCustomProfiles(normalized);
    }

    /// <summary>
    /// Replaces any stored entry with the same name, ignoring case, or adds a new one. Built-in
    /// profiles go to the override store, where LoadBuiltInProfiles applies them only if the name
    /// matches a canonical built-in; nameless profiles are not saved.
    /// </summary>
    public static void SaveProfile(TerminationProfile profile)
    {
        var safeProfile = TerminationProfileMapper.SanitizeProfile(profile);
        if (string.IsNullOrWhiteSpace(safeProfile.ProfileName))
        {
            return;
        }

        if (safeProfile.IsBuiltIn)
        {
            var builtInOverrides = TerminationConfigService.LoadBuiltInProfileOverrides()
                .Where(existing => !string.Equals(existing.ProfileName, safeProfile.ProfileName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            builtInOverrides.Add(safeProfile);
            TerminationConfigService.SaveBuiltInProfileOverrides(builtInOverrides);
            return;
        }

        var customProfiles = TerminationConfigService.LoadCustomProfiles()
            .Where(existing => !string.Equals(existing.ProfileName, safeProfile.ProfileName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        customProfiles.Add(safeProfile);
        SaveCustomProfiles(customProfiles);
    }

    public static string LoadDefaultProfileName()
    {
        // The stored value may be an ID or a name since TryGetProfile accepts both; a value that
        // matches nothing falls back to the "Disable and Move" name.
        return TryGetProfile(TerminationConfigService.LoadDefaultProfileName(), out var profile)
            ? profile.ProfileName
            : DefaultBuiltInProfileName;
    }

    public static void SaveDefaultProfileName(string profileName)
    {
        // Stores the matched profile's ID rather than its name; a name that matches nothing stores
        // P-002.
        if (TryGetProfile(profileName, out var profile))
        {
            TerminationConfigService.SaveDefaultProfileName(profile.ProfileId);
        }
        else
        {
            TerminationConfigService.SaveDefaultProfileName(DefaultBuiltInProfileId);
        }
    }

    /// <summary>
    /// Produces an editable custom copy: a blank ID and IsBuiltIn false make SaveProfile treat it
    /// as custom. Without a new name, "Disable and Move" becomes "Disable and Move Copy", and a
    /// blank source name becomes "Copy" after the trim.
    /// </summary>
    public static TerminationProfile CloneProfile(TerminationProfile sourceProfile, string newProfileName = null)
    {
        var clone = TerminationProfileMapper.SanitizeProfile(sourceProfile);
        clone.ProfileId = string.Empty;
        clone.IsBuiltIn = false;
        clone.ProfileName = string.IsNullOrWhiteSpace(newProfileName)
            ? $"{clone.ProfileName} Copy".Trim()
            : newProfileName.Trim();
        return clone;
    }

    private static IReadOnlyList<TerminationProfile> CreateBaseBuiltInProfiles()
    {
        return
        [
            CreateCanonicalBuiltInProfile(DefaultBuiltInProfileId, DefaultBuiltInProfileName, TerminationMode.DisableAndMove),
            CreateCanonicalBuiltInProfile(DeleteImmediatelyBuiltInProfileId, DeleteImmediatelyBuiltInProfileName, TerminationMode.DeleteImmediately)
        ];
    }

    /// <summary>
    /// Only identity and mode are set; every other setting starts from TerminationProfile's
    /// defaults and is then sanitized.
    /// </summary>
    private static TerminationProfile CreateCanonicalBuiltInProfile(string profileId, string profileName, TerminationMode terminationMode)
    {
        return TerminationProfileMapper.SanitizeProfile(new TerminationProfile
        {
            ProfileId = profileId,
            ProfileName = profileName,
            IsBuiltIn = true,
            TerminationMode = terminationMode
        });
    }

    /// <summary>
    /// Settings come from the sanitized override while identity stays canonical: the name is never
    /// copied, and ID and IsBuiltIn are forced back, so a saved override cannot rename or
    /// re-identify a built-in.
    /// </summary>
    private static TerminationProfile MergeBuiltInOverride(TerminationProfile canonicalProfile, TerminationProfile savedOverride)
    {
        var merged = canonicalProfile.Clone();
        var safeOverride = TerminationProfileMapper.SanitizeProfile(savedOverride);
        merged.TerminationMode = safeOverride.TerminationMode;
        merged.DisabledUsersOu = safeOverride.DisabledUsersOu;
        merged.EnableDescriptionUpdate = safeOverride.EnableDescriptionUpdate;
        merged.DescriptionTemplate = safeOverride.DescriptionTemplate;
        merged.EnableJobTitleUpdate = safeOverride.EnableJobTitleUpdate;
        merged.ReplacementJobTitle = safeOverride.ReplacementJobTitle;
        merged.ClearManagerOnTermination = safeOverride.ClearManagerOnTermination;
        merged.MakeAccountEligibleForCleanup = safeOverride.MakeAccountEligibleForCleanup;
        merged.GroupHandlingMode = safeOverride.GroupHandlingMode;
        merged.ManagedGroups = safeOverride.ManagedGroups.ToList();
        merged.AttributeHandlingMode = safeOverride.AttributeHandlingMode;
        merged.ManagedAttributes = safeOverride.ManagedAttributes.ToList();
        merged.ProfileId = canonicalProfile.ProfileId;
        merged.IsBuiltIn = true;
        return merged;
    }
}
