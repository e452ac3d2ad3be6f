/*
 * Builds the list of cleanup profiles by combining hard-coded built-in profiles with saved data
 * from TerminationConfigService, and writes edits back to that store. A built-in profile is
 * rebuilt from its canonical definition on each load, and only the cleanup OU and threshold days
 * are taken from a saved override whose name matches. Custom profiles are stored as a separate
 * list, with duplicate names removed. Lookups match a profile's id or name, ignoring case. The
 * default profile is saved by id and read back through the same lookup.
 */
using ADTermPro.Models;

namespace ADTermPro.Services;

public static class CleanupProfileService
{
    public const string DefaultBuiltInProfileName = "Default Cleanup";
    public const string DefaultBuiltInProfileId = "C-001";

    /// <summary>
    /// Built-ins come first in the merged list, so a lookup that takes the first match picks a
    /// built-in over a custom profile with the same name or id.
    /// </summary>
    public static IReadOnlyList<CleanupProfile> LoadProfiles()
    {
        var builtIn = LoadBuiltInProfiles();
        var custom = TerminationConfigService.LoadCleanupCustomProfiles();
        var merged = new List<CleanupProfile>();
        merged.AddRange(builtIn.Select(profile => profile.Clone()));
        merged.AddRange(custom.Select(profile => profile.Clone()));
        return merged;
    }

    /// <summary>
    /// Each canonical profile is paired with a saved override by name, ignoring case. Overrides
    /// whose names match no canonical profile are ignored here, so a stray saved entry cannot add a
    /// new built-in.
    /// </summary>
    public static IReadOnlyList<CleanupProfile> LoadBuiltInProfiles()
    {
        var builtInProfiles = CreateBaseBuiltInProfiles();
        var overrides = TerminationConfigService.LoadCleanupBuiltInProfileOverrides();
        return builtInProfiles.Select(profile =>
        {
            var savedOverride = overrides.FirstOrDefault(overrideProfile =>
                string.Equals(overrideProfile.ProfileName, profile.ProfileName, StringComparison.OrdinalIgnoreCase));
            if (savedOverride == null)
            {
                return profile.Clone();
            }

            return MergeBuiltInOverride(profile, savedOverride);
        }).ToList();
    }

    public static IReadOnlyList<CleanupProfile> LoadCustomProfiles()
    {
        return TerminationConfigService.LoadCleanupCustomProfiles()
            .Select(profile => profile.Clone())
            .ToList();
    }

    /// <summary>
    /// Both the id and the name are tried, so a value saved as either "C-001" or "default cleanup"
    /// finds the built-in profile. Loading happens on every call, so the result reflects the
    /// current saved state.
    /// </summary>
    public static bool TryGetProfile(string? profileName, out CleanupProfile profile)
    {
        // Trimming means a stored value such as " C-001 " still matches.
        var lookup = profileName?.Trim() ?? string.Empty;
        profile = LoadProfiles().FirstOrDefault(candidate =>
            string.Equals(candidate.ProfileId, lookup, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate.ProfileName, lookup, StringComparison.OrdinalIgnoreCase)) ?? new CleanupProfile();
        // Success means the found profile has a non-blank name, not just that the fallback object
        // was used.
        return !string.IsNullOrWhiteSpace(profile.ProfileName);
    }

    /// <summary>
    /// Built-in profiles and blank names are dropped, and names are de-duplicated ignoring case
    /// with the first one kept. For example, "Alpha" then "alpha" keeps only "Alpha". The result is
    /// sorted by name before saving.
    /// </summary>
    public static void SaveCustomProfiles(IEnumerable<CleanupProfile> profiles)
    {
        var sanitized = (profiles ?? Enumerable.Empty<CleanupProfile>())
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => !profile.IsBuiltIn)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .GroupBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        TerminationConfigService.SaveCleanupCustomProfiles(sanitized);
    }

    /// <summary>
    /// A profile flagged as built-in goes to the override list, and any other profile goes to the
    /// custom list. Each replaces a saved entry with the same name.
    /// </summary>
    public static void SaveProfile(CleanupProfile profile)
    {
        var safeProfile = CleanupProfileMapper.SanitizeProfile(profile);
        if (string.IsNullOrWhiteSpace(safeProfile.ProfileName))
        {
            return;
        }

        // The override keeps the whole sanitized profile, but a load only reads its OU and
        // threshold days back.
        if (safeProfile.IsBuiltIn)
        {
            var overrides = TerminationConfigService.LoadCleanupBuiltInProfileOverrides()
                .Where(existing => !string.Equals(existing.ProfileName, safeProfile.ProfileName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            overrides.Add(safeProfile);
            TerminationConfigService.SaveCleanupBuiltInProfileOverrides(overrides);
            return;
        }

        // Old entries with the same name are removed before the new one is added. Without this,
        // the de-duplication in SaveCustomProfiles would keep the older entry, because it comes
        // first.
        var customProfiles = TerminationConfigService.LoadCleanupCustomProfiles()
            .Where(existing => !string.Equals(existing.ProfileName, safeProfile.ProfileName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        customProfiles.Add(safeProfile);
        SaveCustomProfiles(customProfiles);
    }

    /// <summary>
    /// The stored value is passed through TryGetProfile, so a saved id is turned back into the
    /// profile's current name. A missing or unknown value returns "Default Cleanup".
    /// </summary>
    public static string LoadDefaultProfileName()
    {
        return TryGetProfile(TerminationConfigService.LoadDefaultCleanupProfileName(), out var profile)
            ? profile.ProfileName
            : DefaultBuiltInProfileName;
    }

    public static void SaveDefaultProfileName(string? profileName)
    {
        if (TryGetProfile(profileName, out var profile))
        {
            // The id is stored instead of the name, so renaming a profile does not break the saved
            // default.
            TerminationConfigService.SaveDefaultCleanupProfileName(profile.ProfileId);
            return;
        }

        TerminationConfigService.SaveDefaultCleanupProfileName(DefaultBuiltInProfileId);
    }

    /// <summary>
    /// The copy has no id and is never built-in, so SaveProfile sends it to the custom list.
    /// </summary>
    public static CleanupProfile CloneProfile(CleanupProfile sourceProfile, string? newProfileName = null)
    {
        var clone = CleanupProfileMapper.SanitizeProfile(sourceProfile);
        clone.ProfileId = string.Empty;
        clone.IsBuiltIn = false;
        // A blank new name adds " Copy" to the source name, so "Default Cleanup" becomes "Default
        // Cleanup Copy". An empty source name trims down to "Copy".
        clone.ProfileName = string.IsNullOrWhiteSpace(newProfileName) ? $"{clone.ProfileName} Copy".Trim() : newProfileName.Trim();
        return clone;
    }

    private static IReadOnlyList<CleanupProfile> CreateBaseBuiltInProfiles()
    {
        return
        [
            CreateCanonicalBuiltInProfile(DefaultBuiltInProfileId, DefaultBuiltInProfileName)
        ];
    }

    private static CleanupProfile CreateCanonicalBuiltInProfile(string profileId, string profileName)
    {
        return CleanupProfileMapper.SanitizeProfile(new CleanupProfile
        {
            ProfileId = profileId,
            ProfileName = profileName,
            IsBuiltIn = true
        });
    }

    /// <summary>
    /// The id and built-in flag always come from the canonical profile, so a saved override cannot
    /// change which built-in it belongs to.
    /// </summary>
    private static CleanupProfile MergeBuiltInOverride(CleanupProfile canonicalProfile, CleanupProfile savedOverride)
    {
        var merged = canonicalProfile.Clone();
        var sanitizedOverride = CleanupProfileMapper.SanitizeProfile(savedOverride);

        // Built-in profiles keep their canonical definition; only the
        // cleanup OU and threshold days may be overridden.
        merged.CleanupOu = sanitizedOverride.CleanupOu;
        merged.CleanupThresholdDays = sanitizedOverride.CleanupThresholdDays;
        merged.ProfileId = canonicalProfile.ProfileId;
        merged.IsBuiltIn = true;
        return merged;
    }
}
