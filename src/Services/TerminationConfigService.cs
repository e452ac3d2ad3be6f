/*
 * Stores the termination configuration and two sets of named profiles, termination and cleanup, as
 * indented JSON. The configuration lives in one combined file at ConfigPath. The profiles live as
 * two files in an active storage folder, created on first access and, in the default folder,
 * seeded from the lists carried in the combined file. Loads run data through sanitizers that trim,
 * deduplicate, sort and assign prefixed stable IDs, and a profile file is rewritten when its
 * sanitized form differs. Save methods read the current document, replace one part and sanitize
 * again on write; imports validate before writing.
 */
using System.Text.Json;
using System.IO;
using ADTermPro.Models;

namespace ADTermPro.Services;

public static class TerminationConfigService
{
    /// <summary>
    /// Group name that NormalizeManagedGroups strips from any entry list and, in ClearAllExcept
    /// mode only, puts back at the front, so that list always keeps it as an exception.
    /// </summary>
    public const string DomainUsersGroupName = "Domain Users";
    /// <summary>
    /// Profile name that GetCanonicalTerminationProfileId maps to
    /// TerminationProfileService.DefaultBuiltInProfileId, whichever list the profile sits in. It is
    /// also the initial DefaultProfileName of the document types, before sanitizing turns that
    /// value into an ID.
    /// </summary>
    public const string DefaultBuiltInProfileName = "Disable and Move";
    /// <summary>
    /// Name of the cleanup profile that is seeded when a cleanup profile set would otherwise be
    /// empty. It is also the name GetCanonicalCleanupProfileId maps to
    /// CleanupProfileService.DefaultBuiltInProfileId.
    /// </summary>
    public const string DefaultBuiltInCleanupProfileName = "Default Cleanup";
    /// <summary>
    /// Second canonical termination profile name; a profile with this name, trimmed and ignoring
    /// case, always receives TerminationProfileService.DeleteImmediatelyBuiltInProfileId.
    /// </summary>
    private const string DeleteImmediatelyProfileName = "Delete Immediately";

    /// <summary>
    /// Evaluated on every access rather than stored, so a later SwitchActiveProfileStorageFolder
    /// takes effect for all following loads, saves, imports and exports.
    /// </summary>
    public static string ActiveProfileStorageFolder => ProfileStorageLocationService.GetActiveFolder();

    /// <summary>
    /// Does not throw for read or parse problems: any failure yields
    /// TerminationConfig.CreateDefault() and the error text is dropped. Use TryLoad when the caller
    /// must report the error.
    /// </summary>
    public static TerminationConfig Load()
    {
        if (!TryLoad(out var config, out _))
        {
            return TerminationConfig.CreateDefault();
        }

        return config;
    }

    /// <summary>
    /// Returns false with the exception message for any failure, including malformed JSON in the
    /// combined file, while still handing back a default config so callers can proceed.
    /// </summary>
    public static bool TryLoad(out TerminationConfig config, out string? error)
    {
        try
        {
            config = LoadDocument().Config;
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            config = TerminationConfig.CreateDefault();
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads the whole combined document first so its stored profile lists survive, swaps in the
    /// sanitized config and writes everything back. Unlike Load, a malformed existing file makes
    /// this throw.
    /// </summary>
    public static void Save(TerminationConfig config)
    {
        var document = LoadDocument();
        document.Config = Sanitize(config);
        SaveDocument(document);
    }

    /// <summary>
    /// Returns the stored value, which after sanitizing is a profile ID rather than a display name.
    /// </summary>
    public static string LoadDefaultProfileName() => LoadTerminationProfilesDocument().DefaultProfileName;

    /// <summary>
    /// Accepts either a profile ID or a profile name (trimmed, ignoring case) and stores the
    /// matching ID; an unknown or null value falls back as NormalizeDefaultProfileName describes.
    /// </summary>
    public static void SaveDefaultProfileName(string? profileName)
    {
        var document = LoadTerminationProfilesDocument();
        document.DefaultProfileName = NormalizeDefaultProfileName(profileName, document.BuiltInProfileOverrides, document.CustomProfiles);
        SaveTerminationProfilesDocument(document);
    }

    public static string LoadDefaultCleanupProfileName() => LoadCleanupProfilesDocument().DefaultProfileName;

    /// <summary>
    /// Cleanup counterpart of SaveDefaultProfileName. An unmatched value becomes
    /// CleanupProfileService.DefaultBuiltInProfileId, with no reserved-ID step in between.
    /// </summary>
    public static void SaveDefaultCleanupProfileName(string? profileName)
    {
        var document = LoadCleanupProfilesDocument();
        document.DefaultProfileName = NormalizeDefaultCleanupProfileName(profileName, document.BuiltInProfileOverrides, document.CustomProfiles);
        SaveCleanupProfilesDocument(document);
    }

    /// <summary>
    /// The loaded document is already sanitized. Here each profile is passed through
    /// SanitizeProfile again and blank names are dropped. IsBuiltIn is forced to false so the flag
    /// reflects which list the profile came from.
    /// </summary>
    public static List<TerminationProfile> LoadCustomProfiles()
    {
        return LoadTerminationProfilesDocument().CustomProfiles
            .Select(TerminationProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .Select(profile =>
            {
                profile.IsBuiltIn = false;
                return profile;
            })
            .ToList();
    }

    /// <summary>
    /// Same shape as LoadCustomProfiles, applied to the built-in override list, with IsBuiltIn
    /// forced to true.
    /// </summary>
    public static List<TerminationProfile> LoadBuiltInProfileOverrides()
    {
        return LoadTerminationProfilesDocument().BuiltInProfileOverrides
            .Select(TerminationProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .Select(profile =>
            {
                profile.IsBuiltIn = true;
                return profile;
            })
            .ToList();
    }

    /// <summary>
    /// Cleanup-profile counterparts of the two termination loaders above; they read the cleanup
    /// profile file in the active folder.
    /// </summary>
    public static List<CleanupProfile> LoadCleanupCustomProfiles()
    {
        return LoadCleanupProfilesDocument().CustomProfiles
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .Select(profile =>
            {
                profile.IsBuiltIn = false;
                return profile;
            })
            .ToList();
    }

    public static List<CleanupProfile> LoadCleanupBuiltInProfileOverrides()
    {
        return LoadCleanupProfilesDocument().BuiltInProfileOverrides
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .Select(profile =>
            {
                profile.IsBuiltIn = true;
                return profile;
            })
            .ToList();
    }

    /// <summary>
    /// Replaces the whole custom list with the given one. Profiles whose IsBuiltIn is true are
    /// dropped here, so callers must clear the flag on custom profiles. A null sequence stores an
    /// empty list, and the built-in overrides already in the file are kept.
    /// </summary>
    public static void SaveCustomProfiles(IEnumerable<TerminationProfile> customProfiles)
    {
        var document = LoadTerminationProfilesDocument();
        document.CustomProfiles = (customProfiles ?? [])
            .Select(TerminationProfileMapper.SanitizeProfile)
            .Where(profile => !profile.IsBuiltIn)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Re-resolved because the current default may point at a custom profile that was just
        // removed; in that case it falls back as NormalizeDefaultProfileName describes. The save
        // normalizes it once more, after IDs are assigned.
        document.DefaultProfileName = NormalizeDefaultProfileName(document.DefaultProfileName, document.BuiltInProfileOverrides, document.CustomProfiles);
        SaveTerminationProfilesDocument(document);
    }

    /// <summary>
    /// Replaces only the built-in override list and keeps only entries with IsBuiltIn true. The
    /// default profile is re-resolved inside the save's sanitizing step rather than here.
    /// </summary>
    public static void SaveBuiltInProfileOverrides(IEnumerable<TerminationProfile> builtInProfiles)
    {
        var document = LoadTerminationProfilesDocument();
        document.BuiltInProfileOverrides = (builtInProfiles ?? [])
            .Select(TerminationProfileMapper.SanitizeProfile)
            .Where(profile => profile.IsBuiltIn)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        SaveTerminationProfilesDocument(document);
    }

    /// <summary>
    /// Cleanup version of SaveCustomProfiles, with the same IsBuiltIn filter and the same
    /// re-resolution of the default.
    /// </summary>
    public static void SaveCleanupCustomProfiles(IEnumerable<CleanupProfile> cleanupProfiles)
    {
        var document = LoadCleanupProfilesDocument();
        document.CustomProfiles = (cleanupProfiles ?? [])
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => !profile.IsBuiltIn)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        document.DefaultProfileName = NormalizeDefaultCleanupProfileName(document.DefaultProfileName, document.BuiltInProfileOverrides, document.CustomProfiles);
        SaveCleanupProfilesDocument(document);
    }

    /// <summary>
    /// Cleanup version of SaveBuiltInProfileOverrides. If this list and the custom list both end up
    /// empty, the save seeds a Default Cleanup profile built from
    /// TerminationConfig.CreateDefault().
    /// </summary>
    public static void SaveCleanupBuiltInProfileOverrides(IEnumerable<CleanupProfile> cleanupProfiles)
    {
        var document = LoadCleanupProfilesDocument();
        document.BuiltInProfileOverrides = (cleanupProfiles ?? [])
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => profile.IsBuiltIn)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        SaveCleanupProfilesDocument(document);
    }

    /// <summary>
    /// Creates any missing profile files in the target folder before making it active, so a folder
    /// becomes active only once both files exist there. If initialization throws, the active folder
    /// stays as it was.
    /// </summary>
    public static void SwitchActiveProfileStorageFolder(string? folder)
    {
        var normalized = ProfileStorageLocationService.NormalizeFolderOrDefault(folder);
        EnsureProfileStoreInitialized(normalized);
        ProfileStorageLocationService.SetActiveFolder(normalized);
    }

    /// <summary>
    /// Goes through the same switch path, so the default folder gets the same initialization step
    /// before it becomes active.
    /// </summary>
    public static void ResetActiveProfileStorageFolder()
    {
        SwitchActiveProfileStorageFolder(ProfileStorageLocationService.DefaultFolder);
    }

    /// <summary>
    /// Copies the two active profile files byte for byte into the destination, overwriting files of
    /// the same name there. The store is initialized first so both source files exist, and the
    /// destination folder is created if needed. A blank destination throws from RequireFolder;
    /// unlike ImportProfiles, errors are thrown rather than returned.
    /// </summary>
    public static void ExportProfiles(string? destinationFolder)
    {
        var normalized = RequireFolder(destinationFolder);
        EnsureProfileStoreInitialized();
        Directory.CreateDirectory(normalized);

        File.Copy(
            ProfileStorageLocationService.GetTerminationProfilesPath(ActiveProfileStorageFolder),
            ProfileStorageLocationService.GetTerminationProfilesPath(normalized),
            overwrite: true);
        File.Copy(
            ProfileStorageLocationService.GetCleanupProfilesPath(ActiveProfileStorageFolder),
            ProfileStorageLocationService.GetCleanupProfilesPath(normalized),
            overwrite: true);
    }

    /// <summary>
    /// Reads and validates both files before writing either, so a bad cleanup file leaves the
    /// active termination profiles untouched. Any exception, including a blank folder rejected by
    /// RequireFolder, becomes a failed result instead of propagating.
    /// </summary>
    public static ProfileImportResult ImportProfiles(string? sourceFolder)
    {
        try
        {
            var normalized = RequireFolder(sourceFolder);
            var terminationPath = ProfileStorageLocationService.GetTerminationProfilesPath(normalized);
            var cleanupPath = ProfileStorageLocationService.GetCleanupProfilesPath(normalized);

            // Each file must exist and be readable before any validation starts; a missing file
            // and an unreadable one return different messages.
            if (!TryReadProfileFile(terminationPath, "termination profile file", out var terminationJson, out var failure))
            {
                return failure;
            }

            if (!TryReadProfileFile(cleanupPath, "cleanup profile file", out var cleanupJson, out failure))
            {
                return failure;
            }

            // Validation returns a result instead of throwing, and a failed result is passed
            // straight back to the caller.
            var terminationValidation = ValidateTerminationProfilesImport(terminationJson);
            if (!terminationValidation.IsSuccess)
            {
                return terminationValidation;
            }

            var cleanupValidation = ValidateCleanupProfilesImport(cleanupJson);
            if (!cleanupValidation.IsSuccess)
            {
                return cleanupValidation;
            }

            EnsureProfileStoreInitialized();
            var targetFolder = ActiveProfileStorageFolder;
            Directory.CreateDirectory(targetFolder);
            // The raw imported JSON is written as-is. The next LoadTerminationProfilesDocument or
            // LoadCleanupProfilesDocument sanitizes it and rewrites the file if the sanitized form
            // differs.
            File.WriteAllText(ProfileStorageLocationService.GetTerminationProfilesPath(targetFolder), terminationJson);
            File.WriteAllText(ProfileStorageLocationService.GetCleanupProfilesPath(targetFolder), cleanupJson);

            return new ProfileImportResult(true, "Profiles imported", "Profiles imported.");
        }
        catch (Exception ex)
        {
            return new ProfileImportResult(false, "Import failed", $"Import failed. {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the sanitized termination document, not a copy of the file on disk; loading it may
    /// itself rewrite the active file first. The parent directory is created when the path has one.
    /// </summary>
    public static void ExportTerminationProfilesToFile(string? destinationPath)
    {
        var normalizedPath = RequireFilePath(destinationPath);
        var directory = Path.GetDirectoryName(normalizedPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(LoadTerminationProfilesDocument(), SerializerOptions);
        File.WriteAllText(normalizedPath, json);
    }

    /// <summary>
    /// Replaces the active termination profile file with the imported one but keeps the active
    /// default profile. The save then re-resolves that default against the imported lists and the
    /// reserved IDs.
    /// </summary>
    public static ProfileImportResult ImportTerminationProfilesFromFile(string? sourcePath)
    {
        try
        {
            var normalizedPath = RequireFilePath(sourcePath);
            if (!TryReadProfileFile(normalizedPath, "termination profile file", out var json, out var failure))
            {
                return failure;
            }

            var validation = ValidateTerminationProfilesImport(json);
            if (!validation.IsSuccess)
            {
                return validation;
            }

            // Deserialized again because the validator returns only a result, not the parsed
            // document.
            var terminationDocument = JsonSerializer.Deserialize<TerminationProfilesDocument>(json, SerializerOptions);
            if (terminationDocument is null)
            {
                return new ProfileImportResult(false, "Import failed", "Unsupported schema. The termination profile file could not be parsed.");
            }

            // Read before the save so the imported file's own DefaultProfileName is ignored. If
            // the active default matches none of the imported profiles, it falls back as
            // NormalizeDefaultProfileName describes.
            var activeDefault = LoadDefaultProfileName();
            terminationDocument.DefaultProfileName = activeDefault;
            SaveTerminationProfilesDocument(terminationDocument);

            return new ProfileImportResult(true, "Termination Profiles Imported", "Termination profiles imported.");
        }
        catch (Exception ex)
        {
            return new ProfileImportResult(false, "Import failed", $"Import failed. {ex.Message}");
        }
    }

    /// <summary>
    /// Cleanup counterpart of ExportTerminationProfilesToFile; it writes the sanitized cleanup
    /// document.
    /// </summary>
    public static void ExportCleanupProfilesToFile(string? destinationPath)
    {
        var normalizedPath = RequireFilePath(destinationPath);
        var directory = Path.GetDirectoryName(normalizedPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(LoadCleanupProfilesDocument(), SerializerOptions);
        File.WriteAllText(normalizedPath, json);
    }

    /// <summary>
    /// Same flow as ImportTerminationProfilesFromFile, except the imported file's own
    /// DefaultProfileName is kept, subject to normalization during the save.
    /// </summary>
    public static ProfileImportResult ImportCleanupProfilesFromFile(string? sourcePath)
    {
        try
        {
            var normalizedPath = RequireFilePath(sourcePath);
            if (!TryReadProfileFile(normalizedPath, "cleanup profile file", out var json, out var failure))
            {
                return failure;
            }

            var validation = ValidateCleanupProfilesImport(json);
            if (!validation.IsSuccess)
            {
                return validation;
            }

            var cleanupDocument = JsonSerializer.Deserialize<CleanupProfilesDocument>(json, SerializerOptions);
            if (cleanupDocument is null)
            {
                return new ProfileImportResult(false, "Import failed", "Unsupported schema. The cleanup profile file could not be parsed.");
            }

            SaveCleanupProfilesDocument(cleanupDocument);

            return new ProfileImportResult(true, "Cleanup Profiles Imported", "Cleanup profiles imported.");
        }
        catch (Exception ex)
        {
            return new ProfileImportResult(false, "Import failed", $"Import failed. {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the stored form of a config. A null config becomes the default, and strings are
    /// trimmed with null turned into empty. A negative CleanupThresholdDays becomes 0 (-5 gives 0,
    /// 30 stays 30). Entry lists drop blanks and keep the first spelling of case-insensitive
    /// duplicates, and enum values outside their defined members reset to the fixed fallbacks
    /// below.
    /// </summary>
    private static TerminationConfig Sanitize(TerminationConfig? config)
    {
        var safe = config?.Clone() ?? TerminationConfig.CreateDefault();

        safe.DisabledOu = safe.DisabledOu?.Trim() ?? string.Empty;
        safe.CleanupOu = safe.CleanupOu?.Trim() ?? string.Empty;
        safe.DescriptionTemplate = safe.DescriptionTemplate?.Trim() ?? string.Empty;
        safe.ReplacementJobTitle = safe.ReplacementJobTitle?.Trim() ?? string.Empty;
        safe.CleanupThresholdDays = Math.Max(0, safe.CleanupThresholdDays);
        safe.ManagedGroupEntries = safe.ManagedGroupEntries
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Select(entry => entry.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        safe.ManagedAttributeEntries = safe.ManagedAttributeEntries
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Select(entry => entry.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Enum.IsDefined catches numeric values read from JSON that match no member, such as 99;
        // each such field is reset to the member assigned in its branch.
        if (!Enum.IsDefined(safe.ExecutionMode))
        {
            safe.ExecutionMode = ExecutionMode.DryRun;
        }

        if (!Enum.IsDefined(safe.DefaultTerminationMode))
        {
            safe.DefaultTerminationMode = TerminationMode.DisableAndMove;
        }

        if (!Enum.IsDefined(safe.GroupHandlingMode))
        {
            safe.GroupHandlingMode = GroupHandlingMode.ClearNone;
        }

        if (!Enum.IsDefined(safe.AttributeHandlingMode))
        {
            safe.AttributeHandlingMode = AttributeHandlingMode.ClearNone;
        }

        // Runs before the two normalizations so the entries that migration adds or removes still
        // pass through the mode-specific trimming, deduplication and catalog filtering. For
        // example, ClearNone with the legacy flag set ends as ClearOnly, and manager is kept only
        // if the catalog accepts it.
        MigrateLegacyManagerClearing(safe);

        safe.ManagedGroupEntries = NormalizeManagedGroups(safe.GroupHandlingMode, safe.ManagedGroupEntries);
        safe.ManagedAttributeEntries = NormalizeManagedAttributes(safe.AttributeHandlingMode, safe.ManagedAttributeEntries);

        return safe;
    }

    /// <summary>
    /// Modes other than ClearAllExcept and ClearOnly return an empty list, discarding stored
    /// entries. Domain Users is removed from the cleaned list and, for ClearAllExcept only,
    /// reinserted at index 0. The All check after removal holds for every input, so ClearAllExcept
    /// lists always start with it and ClearOnly lists never contain it. Example: ClearAllExcept
    /// with [' Sales ', 'domain users', 'sales'] gives ['Domain Users', 'Sales']; ClearOnly gives
    /// ['Sales']. Entry order is otherwise preserved.
    /// </summary>
    public static List<string> NormalizeManagedGroups(GroupHandlingMode mode, IEnumerable<string> entries)
    {
        if (mode is not (GroupHandlingMode.ClearAllExcept or GroupHandlingMode.ClearOnly))
        {
            return [];
        }

        var normalized = entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Select(entry => entry.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(entry => !string.Equals(entry, DomainUsersGroupName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (mode == GroupHandlingMode.ClearAllExcept && normalized.All(entry => !string.Equals(entry, DomainUsersGroupName, StringComparison.OrdinalIgnoreCase)))
        {
            normalized.Insert(0, DomainUsersGroupName);
        }

        return normalized;
    }

    /// <summary>
    /// Uses the same mode gate as NormalizeManagedGroups. Entries are trimmed, filtered through
    /// TerminationManagedAttributeCatalog.IsSelectableManagedAttribute, deduplicated keeping the
    /// first spelling and, unlike groups, sorted case-insensitively.
    /// </summary>
    public static List<string> NormalizeManagedAttributes(AttributeHandlingMode mode, IEnumerable<string> entries)
    {
        if (mode is not (AttributeHandlingMode.ClearAllExcept or AttributeHandlingMode.ClearOnly))
        {
            return [];
        }

        return entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry))
            .Select(entry => entry.Trim())
            .Where(TerminationManagedAttributeCatalog.IsSelectableManagedAttribute)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(entry => entry, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Converts the ClearManagerOnTermination flag into attribute-handling settings and clears the
    /// flag, so saving the result does not migrate again. ClearNone becomes ClearOnly with manager
    /// appended to any entries already stored. ClearOnly just appends manager, and a duplicate is
    /// removed later by NormalizeManagedAttributes. ClearAllExcept removes manager from the
    /// exception list so it gets cleared. Any other mode value only loses the flag.
    /// </summary>
    private static void MigrateLegacyManagerClearing(TerminationConfig safe)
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
                safe.ManagedAttributeEntries = [.. safe.ManagedAttributeEntries, "manager"];
                break;
            case AttributeHandlingMode.ClearOnly:
                safe.ManagedAttributeEntries = [.. safe.ManagedAttributeEntries, "manager"];
                break;
            case AttributeHandlingMode.ClearAllExcept:
                safe.ManagedAttributeEntries = safe.ManagedAttributeEntries
                    .Where(entry => !string.Equals(entry?.Trim(), "manager", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                break;
        }
    }

    /// <summary>
    /// Reads the combined file, and a missing or whitespace-only file gives a default document. A
    /// JSON object with a Config property (exact case) is read as the combined shape; anything else
    /// is read as a bare TerminationConfig and wrapped with empty profile lists. Malformed JSON
    /// throws from JsonDocument.Parse. The JSON literal null takes the bare path and ends as a
    /// default config after Sanitize.
    /// </summary>
    private static TerminationConfigDocument LoadDocument()
    {
        if (!File.Exists(ConfigPath))
        {
            return new TerminationConfigDocument();
        }

        var rawJson = File.ReadAllText(ConfigPath);
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return new TerminationConfigDocument();
        }

        // using disposes the buffers JsonDocument rents. The document serves only the shape check,
        // while the actual read goes through JsonSerializer.
        using var document = JsonDocument.Parse(rawJson);
        if (document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("Config", out _))
        {
            return SanitizeDocument(JsonSerializer.Deserialize<TerminationConfigDocument>(rawJson, SerializerOptions));
        }

        var legacyConfig = JsonSerializer.Deserialize<TerminationConfig>(rawJson, SerializerOptions);
        return new TerminationConfigDocument
        {
            Config = Sanitize(legacyConfig),
            CustomProfiles = [],
            DefaultProfileName = DefaultBuiltInProfileName
        };
    }

    /// <summary>
    /// Sanitizes again at write time so whatever a caller changed is stored in normalized form. The
    /// app directories are ensured before the file is written.
    /// </summary>
    private static void SaveDocument(TerminationConfigDocument document)
    {
        RuntimeDataPaths.EnsureAppDirectories();
        var sanitized = SanitizeDocument(document);
        var json = JsonSerializer.Serialize(sanitized, SerializerOptions);
        File.WriteAllText(ConfigPath, json);
    }

    /// <summary>
    /// Normalizes the combined document. Both cleanup lists are sanitized, stripped of blank names,
    /// deduplicated by name keeping the first (ignoring case), flagged and sorted. When both
    /// cleanup lists are empty, a Default Cleanup built-in is seeded from the config just
    /// sanitized. Termination lists get the same treatment inline. No profile IDs are assigned
    /// here, unlike the per-file sanitizers.
    /// </summary>
    private static TerminationConfigDocument SanitizeDocument(TerminationConfigDocument? document)
    {
        var config = Sanitize(document?.Config);

        var builtInCleanupProfiles = (document?.CleanupBuiltInProfileOverrides ?? [])
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .DistinctBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(profile =>
            {
                profile.IsBuiltIn = true;
                return profile;
            })
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var customCleanupProfiles = (document?.CleanupCustomProfiles ?? [])
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .DistinctBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(profile =>
            {
                profile.IsBuiltIn = false;
                return profile;
            })
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (builtInCleanupProfiles.Count == 0 && customCleanupProfiles.Count == 0)
        {
            builtInCleanupProfiles.Add(CleanupProfileMapper.CreateFromConfig(DefaultBuiltInCleanupProfileName, config, isBuiltIn: true));
        }

        return new TerminationConfigDocument
        {
            Config = config,
            DefaultProfileName = NormalizeDefaultProfileName(document?.DefaultProfileName, document?.BuiltInProfileOverrides, document?.CustomProfiles),
            DefaultCleanupProfileName = NormalizeDefaultCleanupProfileName(document?.DefaultCleanupProfileName, builtInCleanupProfiles, customCleanupProfiles),
            BuiltInProfileOverrides = (document?.BuiltInProfileOverrides ?? [])
                .Select(TerminationProfileMapper.SanitizeProfile)
                .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
                .DistinctBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
                .Select(profile =>
                {
                    profile.IsBuiltIn = true;
                    return profile;
                })
                .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            CustomProfiles = (document?.CustomProfiles ?? [])
                .Select(TerminationProfileMapper.SanitizeProfile)
                .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
                .DistinctBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
                .Select(profile =>
                {
                    profile.IsBuiltIn = false;
                    return profile;
                })
                .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            CleanupBuiltInProfileOverrides = builtInCleanupProfiles,
            CleanupCustomProfiles = customCleanupProfiles
        };
    }

    /// <summary>
    /// Loading has side effects: it creates missing profile files in the folder. If sanitizing
    /// changes the document in any way that shows in its serialized form, the cleaned version is
    /// written back. Blank files read as defaults, malformed JSON throws JsonException to the
    /// caller, and a null folder means the active folder.
    /// </summary>
    private static TerminationProfilesDocument LoadTerminationProfilesDocument(string? folder = null)
    {
        var normalizedFolder = ProfileStorageLocationService.NormalizeFolderOrDefault(folder ?? ActiveProfileStorageFolder);
        EnsureProfileStoreInitialized(normalizedFolder);
        var rawJson = File.ReadAllText(ProfileStorageLocationService.GetTerminationProfilesPath(normalizedFolder));
        var source = string.IsNullOrWhiteSpace(rawJson)
            ? new TerminationProfilesDocument()
            : JsonSerializer.Deserialize<TerminationProfilesDocument>(rawJson, SerializerOptions);
        var safeDocument = SanitizeTerminationProfilesDocument(source);
        if (ShouldRewriteTerminationProfilesDocument(source, safeDocument))
        {
            SaveTerminationProfilesDocument(safeDocument, normalizedFolder);
        }

        return safeDocument;
    }

    /// <summary>
    /// Every write through here passes through sanitizing, so saved files hold trimmed,
    /// deduplicated, sorted profiles with assigned IDs and a default resolved to an ID. The folder
    /// is created if it is missing.
    /// </summary>
    private static void SaveTerminationProfilesDocument(TerminationProfilesDocument document, string? folder = null)
    {
        var normalizedFolder = ProfileStorageLocationService.NormalizeFolderOrDefault(folder ?? ActiveProfileStorageFolder);
        Directory.CreateDirectory(normalizedFolder);
        var json = JsonSerializer.Serialize(SanitizeTerminationProfilesDocument(document), SerializerOptions);
        File.WriteAllText(ProfileStorageLocationService.GetTerminationProfilesPath(normalizedFolder), json);
    }

    /// <summary>
    /// Cleanup twin of LoadTerminationProfilesDocument, with the same initialize, sanitize and
    /// rewrite-on-difference steps.
    /// </summary>
    private static CleanupProfilesDocument LoadCleanupProfilesDocument(string? folder = null)
    {
        var normalizedFolder = ProfileStorageLocationService.NormalizeFolderOrDefault(folder ?? ActiveProfileStorageFolder);
        EnsureProfileStoreInitialized(normalizedFolder);
        var rawJson = File.ReadAllText(ProfileStorageLocationService.GetCleanupProfilesPath(normalizedFolder));
        var source = string.IsNullOrWhiteSpace(rawJson)
            ? new CleanupProfilesDocument()
            : JsonSerializer.Deserialize<CleanupProfilesDocument>(rawJson, SerializerOptions);
        var safeDocument = SanitizeCleanupProfilesDocument(source);
        if (ShouldRewriteCleanupProfilesDocument(source, safeDocument))
        {
            SaveCleanupProfilesDocument(safeDocument, normalizedFolder);
        }

        return safeDocument;
    }

    private static void SaveCleanupProfilesDocument(CleanupProfilesDocument document, string? folder = null)
    {
        var normalizedFolder = ProfileStorageLocationService.NormalizeFolderOrDefault(folder ?? ActiveProfileStorageFolder);
        Directory.CreateDirectory(normalizedFolder);
        var json = JsonSerializer.Serialize(SanitizeCleanupProfilesDocument(document), SerializerOptions);
        File.WriteAllText(ProfileStorageLocationService.GetCleanupProfilesPath(normalizedFolder), json);
    }

    /// <summary>
    /// Order matters here. Profiles are deduplicated by name before sorting, so the first
    /// occurrence in file order wins. IDs are assigned after sorting, so new IDs follow
    /// alphabetical name order. Deduplication and ID uniqueness apply within each list, not across
    /// the built-in and custom lists. The default is resolved last, against lists that already
    /// carry their final IDs.
    /// </summary>
    private static TerminationProfilesDocument SanitizeTerminationProfilesDocument(TerminationProfilesDocument? document)
    {
        var builtInProfiles = AssignTerminationProfileIds((document?.BuiltInProfileOverrides ?? [])
            .Select(TerminationProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .DistinctBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(profile =>
            {
                profile.IsBuiltIn = true;
                return profile;
            })
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList(), isBuiltInCollection: true);

        var customProfiles = AssignTerminationProfileIds((document?.CustomProfiles ?? [])
            .Select(TerminationProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .DistinctBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(profile =>
            {
                profile.IsBuiltIn = false;
                return profile;
            })
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList(), isBuiltInCollection: false);

        return new TerminationProfilesDocument
        {
            DefaultProfileName = NormalizeDefaultProfileName(document?.DefaultProfileName, builtInProfiles, customProfiles),
            BuiltInProfileOverrides = builtInProfiles,
            CustomProfiles = customProfiles
        };
    }

    /// <summary>
    /// Same pipeline as SanitizeTerminationProfilesDocument, but with C-prefixed IDs. When both
    /// lists end up empty, a Default Cleanup built-in is created from
    /// TerminationConfig.CreateDefault() rather than the stored config, so a sanitized cleanup
    /// document always has at least one profile.
    /// </summary>
    private static CleanupProfilesDocument SanitizeCleanupProfilesDocument(CleanupProfilesDocument? document)
    {
        var builtInCleanupProfiles = AssignCleanupProfileIds((document?.BuiltInProfileOverrides ?? [])
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .DistinctBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(profile =>
            {
                profile.IsBuiltIn = true;
                return profile;
            })
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList(), isBuiltInCollection: true);

        var customCleanupProfiles = AssignCleanupProfileIds((document?.CustomProfiles ?? [])
            .Select(CleanupProfileMapper.SanitizeProfile)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.ProfileName))
            .DistinctBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .Select(profile =>
            {
                profile.IsBuiltIn = false;
                return profile;
            })
            .OrderBy(profile => profile.ProfileName, StringComparer.OrdinalIgnoreCase)
            .ToList(), isBuiltInCollection: false);

        if (builtInCleanupProfiles.Count == 0 && customCleanupProfiles.Count == 0)
        {
            builtInCleanupProfiles.Add(CleanupProfileMapper.CreateFromConfig(
                DefaultBuiltInCleanupProfileName,
                TerminationConfig.CreateDefault(),
                isBuiltIn: true));
        }

        return new CleanupProfilesDocument
        {
            DefaultProfileName = NormalizeDefaultCleanupProfileName(document?.DefaultProfileName, builtInCleanupProfiles, customCleanupProfiles),
            BuiltInProfileOverrides = builtInCleanupProfiles,
            CustomProfiles = customCleanupProfiles
        };
    }

    /// <summary>
    /// Creates only the profile files that are missing and leaves an existing file alone. In the
    /// default folder, missing files are seeded from the combined file via LoadDocument, which
    /// gives an empty document when that file is absent and throws if it is malformed. Any other
    /// folder gets empty documents; saving turns these into a termination file with empty lists and
    /// a cleanup file holding the seeded Default Cleanup profile.
    /// </summary>
    private static void EnsureProfileStoreInitialized(string? folder = null)
    {
        var targetFolder = ProfileStorageLocationService.NormalizeFolderOrDefault(folder ?? ActiveProfileStorageFolder);
        Directory.CreateDirectory(targetFolder);

        var terminationPath = ProfileStorageLocationService.GetTerminationProfilesPath(targetFolder);
        var cleanupPath = ProfileStorageLocationService.GetCleanupProfilesPath(targetFolder);
        if (File.Exists(terminationPath) && File.Exists(cleanupPath))
        {
            return;
        }

        if (ProfileStorageLocationService.IsDefaultFolder(targetFolder))
        {
            var legacyDocument = LoadDocument();
            if (!File.Exists(terminationPath))
            {
                SaveTerminationProfilesDocument(CreateTerminationProfilesDocumentFromLegacy(legacyDocument), targetFolder);
            }

            if (!File.Exists(cleanupPath))
            {
                SaveCleanupProfilesDocument(CreateCleanupProfilesDocumentFromLegacy(legacyDocument), targetFolder);
            }

            return;
        }

        if (!File.Exists(terminationPath))
        {
            SaveTerminationProfilesDocument(new TerminationProfilesDocument(), targetFolder);
        }

        if (!File.Exists(cleanupPath))
        {
            SaveCleanupProfilesDocument(new CleanupProfilesDocument(), targetFolder);
        }
    }

    /// <summary>
    /// The combined file's default may be a display name; SanitizeTerminationProfilesDocument
    /// resolves it to an ID and assigns IDs to the carried-over profiles.
    /// </summary>
    private static TerminationProfilesDocument CreateTerminationProfilesDocumentFromLegacy(TerminationConfigDocument legacyDocument)
    {
        return SanitizeTerminationProfilesDocument(new TerminationProfilesDocument
        {
            DefaultProfileName = legacyDocument.DefaultProfileName,
            BuiltInProfileOverrides = legacyDocument.BuiltInProfileOverrides
                .Select(TerminationProfileMapper.SanitizeProfile)
                .ToList(),
            CustomProfiles = legacyDocument.CustomProfiles
                .Select(TerminationProfileMapper.SanitizeProfile)
                .ToList()
        });
    }

    /// <summary>
    /// Carries over the cleanup default and lists. If the combined document has no cleanup
    /// profiles, because the file is missing or holds a bare config, the sanitizer seeds Default
    /// Cleanup from the default config rather than the stored one.
    /// </summary>
    private static CleanupProfilesDocument CreateCleanupProfilesDocumentFromLegacy(TerminationConfigDocument legacyDocument)
    {
        return SanitizeCleanupProfilesDocument(new CleanupProfilesDocument
        {
            DefaultProfileName = legacyDocument.DefaultCleanupProfileName,
            BuiltInProfileOverrides = legacyDocument.CleanupBuiltInProfileOverrides
                .Select(CleanupProfileMapper.SanitizeProfile)
                .ToList(),
            CustomProfiles = legacyDocument.CleanupCustomProfiles
                .Select(CleanupProfileMapper.SanitizeProfile)
                .ToList()
        });
    }

    /// <summary>
    /// Trims the input and rejects null or blank with InvalidOperationException. A relative path is
    /// resolved against the process's current directory via Path.GetFullPath.
    /// </summary>
    private static string RequireFolder(string? folder)
    {
        var normalized = folder?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidOperationException("A profile folder path is required.");
        }

        return Path.GetFullPath(normalized);
    }

    /// <summary>
    /// Same rules as RequireFolder, but with a file-specific message.
    /// </summary>
    private static string RequireFilePath(string? path)
    {
        var normalized = path?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidOperationException("A profile file path is required.");
        }

        return Path.GetFullPath(normalized);
    }

    /// <summary>
    /// Searches the built-in profiles first, then the custom ones, for a profile whose ID or name
    /// equals the trimmed value, ignoring case. The first match's ID is returned, so a built-in
    /// wins over a custom profile matching the same value. With no match, the result is
    /// CleanupProfileService.DefaultBuiltInProfileId.
    /// </summary>
    private static string NormalizeDefaultCleanupProfileName(
        string? profileName,
        IEnumerable<CleanupProfile>? builtInProfiles,
        IEnumerable<CleanupProfile>? customProfiles)
    {
        var normalized = profileName?.Trim() ?? string.Empty;
        var match = (builtInProfiles ?? []).Concat(customProfiles ?? [])
            .FirstOrDefault(profile =>
                string.Equals(profile.ProfileId, normalized, StringComparison.OrdinalIgnoreCase)
                || string.Equals(profile.ProfileName, normalized, StringComparison.OrdinalIgnoreCase));

        return match?.ProfileId ?? CleanupProfileService.DefaultBuiltInProfileId;
    }

    /// <summary>
    /// On success, json holds the file text and failure is left at default, with IsSuccess false
    /// and null strings, so callers read failure only when this returns false. A missing file and a
    /// read error produce different messages, each naming fileLabel.
    /// </summary>
    private static bool TryReadProfileFile(string path, string fileLabel, out string json, out ProfileImportResult failure)
    {
        json = string.Empty;
        failure = default;

        if (!File.Exists(path))
        {
            failure = new ProfileImportResult(false, "Import failed", $"Invalid profile file. The selected folder is missing the required {fileLabel}.");
            return false;
        }

        try
        {
            json = File.ReadAllText(path);
            return true;
        }
        catch (Exception ex)
        {
            failure = new ProfileImportResult(false, "Import failed", $"Invalid profile file. The {fileLabel} could not be read. {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Checks run in layers, each with its own message: blank text, then the JSON literal null,
    /// then the structural rules in ValidateTerminationProfilesDocument. JsonException covers
    /// malformed JSON and values of the wrong type; NotSupportedException covers types the
    /// serializer cannot handle. Other exceptions are not caught here and reach the caller's
    /// catch-all.
    /// </summary>
    private static ProfileImportResult ValidateTerminationProfilesImport(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ProfileImportResult(false, "Import failed", "Invalid profile file. The termination profile file is empty.");
        }

        try
        {
            var document = JsonSerializer.Deserialize<TerminationProfilesDocument>(json, SerializerOptions);
            if (document is null)
            {
                return new ProfileImportResult(false, "Import failed", "Unsupported schema. The termination profile file could not be parsed.");
            }

            return ValidateTerminationProfilesDocument(document);
        }
        catch (JsonException ex)
        {
            return new ProfileImportResult(false, "Import failed", $"Invalid profile file. The termination profile file contains malformed or unsupported JSON. {ex.Message}");
        }
        catch (NotSupportedException ex)
        {
            return new ProfileImportResult(false, "Import failed", $"Unsupported schema. The termination profile file could not be parsed. {ex.Message}");
        }
    }

    /// <summary>
    /// Cleanup counterpart, with the same layers of checks and matching messages.
    /// </summary>
    private static ProfileImportResult ValidateCleanupProfilesImport(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ProfileImportResult(false, "Import failed", "Invalid profile file. The cleanup profile file is empty.");
        }

        try
        {
            var document = JsonSerializer.Deserialize<CleanupProfilesDocument>(json, SerializerOptions);
            if (document is null)
            {
                return new ProfileImportResult(false, "Import failed", "Unsupported schema. The cleanup profile file could not be parsed.");
            }

            return ValidateCleanupProfilesDocument(document);
        }
        catch (JsonException ex)
        {
            return new ProfileImportResult(false, "Import failed", $"Invalid profile file. The cleanup profile file contains malformed or unsupported JSON. {ex.Message}");
        }
        catch (NotSupportedException ex)
        {
            return new ProfileImportResult(false, "Import failed", $"Unsupported schema. The cleanup profile file could not be parsed. {ex.Message}");
        }
    }

    /// <summary>
    /// Stricter than sanitizing: a null entry or blank name fails instead of being dropped, and a
    /// name repeated across both lists, trimmed and ignoring case, fails instead of keeping the
    /// first. Example: 'Contractors' in the built-in list and ' contractors' in the custom list
    /// reports 'Contractors', the first spelling seen.
    /// </summary>
    private static ProfileImportResult ValidateTerminationProfilesDocument(TerminationProfilesDocument document)
    {
        var builtInProfiles = document.BuiltInProfileOverrides ?? [];
        var customProfiles = document.CustomProfiles ?? [];

        if (HasInvalidTerminationProfileNames(builtInProfiles) || HasInvalidTerminationProfileNames(customProfiles))
        {
            return new ProfileImportResult(false, "Import failed", "Invalid profile file. Every termination profile must include a valid profile name.");
        }

        var duplicateName = builtInProfiles.Concat(customProfiles)
            .Select(profile => profile?.ProfileName?.Trim() ?? string.Empty)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;

        if (!string.IsNullOrWhiteSpace(duplicateName))
        {
            return new ProfileImportResult(false, "Import failed", $"Invalid profile file. Duplicate termination profile name detected: {duplicateName}");
        }

        // The sanitized result is not kept. An exception thrown while sanitizing propagates, so
        // the import stops before anything is written.
        SanitizeTerminationProfilesDocument(document);
        return new ProfileImportResult(true, string.Empty, string.Empty);
    }

    private static ProfileImportResult ValidateCleanupProfilesDocument(CleanupProfilesDocument document)
    {
        var builtInProfiles = document.BuiltInProfileOverrides ?? [];
        var customProfiles = document.CustomProfiles ?? [];

        if (HasInvalidCleanupProfileNames(builtInProfiles) || HasInvalidCleanupProfileNames(customProfiles))
        {
            return new ProfileImportResult(false, "Import failed", "Invalid profile file. Every cleanup profile must include a valid profile name.");
        }

        var duplicateName = builtInProfiles.Concat(customProfiles)
            .Select(profile => profile?.ProfileName?.Trim() ?? string.Empty)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key;

        if (!string.IsNullOrWhiteSpace(duplicateName))
        {
            return new ProfileImportResult(false, "Import failed", $"Invalid profile file. Duplicate cleanup profile name detected: {duplicateName}");
        }

        SanitizeCleanupProfilesDocument(document);
        return new ProfileImportResult(true, string.Empty, string.Empty);
    }

    /// <summary>
    /// A null profile counts as invalid through the null-conditional chain, and so does a name that
    /// is empty or whitespace.
    /// </summary>
    private static bool HasInvalidTerminationProfileNames(IEnumerable<TerminationProfile> profiles)
    {
        return profiles.Any(profile => string.IsNullOrWhiteSpace(profile?.ProfileName?.Trim()));
    }

    private static bool HasInvalidCleanupProfileNames(IEnumerable<CleanupProfile> profiles)
    {
        return profiles.Any(profile => string.IsNullOrWhiteSpace(profile?.ProfileName?.Trim()));
    }

    /// <summary>
    /// Resolves a stored default to a profile ID in three steps. First, it takes the first built-in
    /// or custom profile whose ID or name equals the trimmed value, ignoring case. Otherwise it
    /// takes a reserved built-in ID equal to the value, in its canonical spelling, so a built-in
    /// default stays valid even when no override of it is stored. Otherwise it returns
    /// TerminationProfileService.DefaultBuiltInProfileId.
    /// </summary>
    private static string NormalizeDefaultProfileName(
        string? profileName,
        IEnumerable<TerminationProfile>? builtInProfiles,
        IEnumerable<TerminationProfile>? customProfiles)
    {
        var normalized = profileName?.Trim() ?? string.Empty;
        var match = (builtInProfiles ?? []).Concat(customProfiles ?? [])
            .FirstOrDefault(profile =>
                string.Equals(profile.ProfileId, normalized, StringComparison.OrdinalIgnoreCase)
                || string.Equals(profile.ProfileName, normalized, StringComparison.OrdinalIgnoreCase));

        return match?.ProfileId ?? ReservedTerminationProfileIds.FirstOrDefault(id => string.Equals(id, normalized, StringComparison.OrdinalIgnoreCase)) ?? TerminationProfileService.DefaultBuiltInProfileId;
    }

    /// <summary>
    /// Compares serializations, not the file text, so formatting differences alone do not trigger a
    /// rewrite, while any change sanitizing makes, such as a new ID, a new order or a dropped
    /// duplicate, does. Properties the document types lack are dropped on deserialization, so they
    /// vanish from the file only when a rewrite happens for another reason.
    /// </summary>
    private static bool ShouldRewriteTerminationProfilesDocument(TerminationProfilesDocument? source, TerminationProfilesDocument safeDocument)
    {
        var sourceJson = JsonSerializer.Serialize(source ?? new TerminationProfilesDocument(), SerializerOptions);
        var safeJson = JsonSerializer.Serialize(safeDocument, SerializerOptions);
        return !string.Equals(sourceJson, safeJson, StringComparison.Ordinal);
    }

    private static bool ShouldRewriteCleanupProfilesDocument(CleanupProfilesDocument? source, CleanupProfilesDocument safeDocument)
    {
        var sourceJson = JsonSerializer.Serialize(source ?? new CleanupProfilesDocument(), SerializerOptions);
        var safeJson = JsonSerializer.Serialize(safeDocument, SerializerOptions);
        return !string.Equals(sourceJson, safeJson, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gives each profile a stable ID within one list. Profiles named like a built-in get that
    /// built-in's fixed ID, whatever list they are in. Others keep their existing ID after
    /// NormalizeStableId if it is valid and unused; otherwise they get a new one from a counter
    /// that starts one above the highest P number among reserved and existing IDs. Example, with no
    /// reserved ID above P-007: A has 'p-7', B has 'P-007', C has none. The counter starts at 8, so
    /// A keeps P-007, B gets P-008 and C gets P-009.
    /// </summary>
    private static List<TerminationProfile> AssignTerminationProfileIds(List<TerminationProfile> profiles, bool isBuiltInCollection)
    {
        // Seeded with the reserved IDs, so a profile that is not canonical never keeps or receives
        // one of them.
        var usedIds = new HashSet<string>(ReservedTerminationProfileIds, StringComparer.OrdinalIgnoreCase);
        var nextNumber = GetMaxNumericSuffix(usedIds.Concat(profiles.Select(profile => profile.ProfileId)), "P") + 1;

        foreach (var profile in profiles)
        {
            profile.IsBuiltIn = isBuiltInCollection;
            var canonicalId = GetCanonicalTerminationProfileId(profile.ProfileName);
            if (!string.IsNullOrWhiteSpace(canonicalId))
            {
                profile.ProfileId = canonicalId;
                usedIds.Add(canonicalId);
                continue;
            }

            var normalizedId = NormalizeStableId(profile.ProfileId, "P");
            if (string.IsNullOrWhiteSpace(normalizedId) || usedIds.Contains(normalizedId))
            {
                normalizedId = AllocateNextStableId("P", usedIds, ref nextNumber);
            }

            profile.ProfileId = normalizedId;
            usedIds.Add(normalizedId);
        }

        return profiles;
    }

    /// <summary>
    /// Cleanup version with C-prefixed IDs, where only the Default Cleanup name maps to a fixed ID.
    /// </summary>
    private static List<CleanupProfile> AssignCleanupProfileIds(List<CleanupProfile> profiles, bool isBuiltInCollection)
    {
        var usedIds = new HashSet<string>(ReservedCleanupProfileIds, StringComparer.OrdinalIgnoreCase);
        var nextNumber = GetMaxNumericSuffix(usedIds.Concat(profiles.Select(profile => profile.ProfileId)), "C") + 1;

        foreach (var profile in profiles)
        {
            profile.IsBuiltIn = isBuiltInCollection;
            var canonicalId = GetCanonicalCleanupProfileId(profile.ProfileName);
            if (!string.IsNullOrWhiteSpace(canonicalId))
            {
                profile.ProfileId = canonicalId;
                usedIds.Add(canonicalId);
                continue;
            }

            var normalizedId = NormalizeStableId(profile.ProfileId, "C");
            if (string.IsNullOrWhiteSpace(normalizedId) || usedIds.Contains(normalizedId))
            {
                normalizedId = AllocateNextStableId("C", usedIds, ref nextNumber);
            }

            profile.ProfileId = normalizedId;
            usedIds.Add(normalizedId);
        }

        return profiles;
    }

    /// <summary>
    /// Matches the trimmed name ignoring case. An empty result means the name is not a built-in
    /// name, and the caller falls through to stored or allocated IDs.
    /// </summary>
    private static string GetCanonicalTerminationProfileId(string? profileName)
    {
        var normalized = profileName?.Trim() ?? string.Empty;
        if (string.Equals(normalized, DeleteImmediatelyProfileName, StringComparison.OrdinalIgnoreCase))
        {
            return TerminationProfileService.DeleteImmediatelyBuiltInProfileId;
        }

        if (string.Equals(normalized, DefaultBuiltInProfileName, StringComparison.OrdinalIgnoreCase))
        {
            return TerminationProfileService.DefaultBuiltInProfileId;
        }

        return string.Empty;
    }

    private static string GetCanonicalCleanupProfileId(string? profileName)
    {
        var normalized = profileName?.Trim() ?? string.Empty;
        return string.Equals(normalized, DefaultBuiltInCleanupProfileName, StringComparison.OrdinalIgnoreCase)
            ? CleanupProfileService.DefaultBuiltInProfileId
            : string.Empty;
    }

    /// <summary>
    /// Returns the ID in the canonical form PREFIX-NNN, or empty when the text after the prefix and
    /// dash is not a positive integer. The value is trimmed and upper-cased first, and numbers are
    /// padded to at least three digits. Examples with prefix P: ' p-7 ' gives P-007, 'P-0012' gives
    /// P-012 and 'P-1234' stays P-1234, while 'P-0', 'P--5' and 'P-x' give empty.
    /// </summary>
    private static string NormalizeStableId(string? value, string prefix)
    {
        var normalized = value?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!normalized.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // Digits beyond the int range fail TryParse, so such IDs are treated as invalid and get a
        // fresh ID.
        if (!int.TryParse(normalized[(prefix.Length + 1)..], out var number) || number <= 0)
        {
            return string.Empty;
        }

        return $"{prefix}-{number:000}";
    }

    /// <summary>
    /// Only IDs that normalize for this prefix count. With none, DefaultIfEmpty makes the result 0,
    /// so allocation starts at 001. int.Parse cannot fail here because NormalizeStableId already
    /// parsed the same digits.
    /// </summary>
    private static int GetMaxNumericSuffix(IEnumerable<string> ids, string prefix)
    {
        return ids.Select(id => NormalizeStableId(id, prefix))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => int.Parse(id[(prefix.Length + 1)..]))
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>
    /// Advances nextNumber past every candidate it tries, so repeated calls continue from where the
    /// last one stopped. It does not add the result to usedIds; the caller does that.
    /// </summary>
    private static string AllocateNextStableId(string prefix, ISet<string> usedIds, ref int nextNumber)
    {
        string candidate;
        do
        {
            candidate = $"{prefix}-{nextNumber:000}";
            nextNumber++;
        } while (usedIds.Contains(candidate));

        return candidate;
    }

    /// <summary>
    /// Output is indented, and property names stay as declared. Reading matches them
    /// case-sensitively, so hand-edited files must use the exact casing.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Seed the used-ID sets so kept or allocated IDs never collide with the built-in IDs; they
    /// also serve as the second fallback step in NormalizeDefaultProfileName.
    /// </summary>
    private static readonly string[] ReservedTerminationProfileIds = [TerminationProfileService.DeleteImmediatelyBuiltInProfileId, TerminationProfileService.DefaultBuiltInProfileId];
    private static readonly string[] ReservedCleanupProfileIds = [CleanupProfileService.DefaultBuiltInProfileId];
    /// <summary>
    /// The combined file, holding the configuration plus the profile lists that
    /// EnsureProfileStoreInitialized copies into the default folder when its profile files are
    /// missing.
    /// </summary>
    private static readonly string ConfigPath = RuntimeDataPaths.File("termination-config.json");

    /// <summary>
    /// Shape of the combined file. SaveDocument writes all seven members, so any profile lists read
    /// from it are carried along on every config save.
    /// </summary>
    private sealed class TerminationConfigDocument
    {
        public TerminationConfig Config { get; set; } = TerminationConfig.CreateDefault();
        public string DefaultProfileName { get; set; } = DefaultBuiltInProfileName;
        public string DefaultCleanupProfileName { get; set; } = DefaultBuiltInCleanupProfileName;
        public List<TerminationProfile> BuiltInProfileOverrides { get; set; } = [];
        public List<TerminationProfile> CustomProfiles { get; set; } = [];
        public List<CleanupProfile> CleanupBuiltInProfileOverrides { get; set; } = [];
        public List<CleanupProfile> CleanupCustomProfiles { get; set; } = [];
    }

    /// <summary>
    /// Shape of the termination profile file. DefaultProfileName starts as a display name but holds
    /// a profile ID once sanitized.
    /// </summary>
    private sealed class TerminationProfilesDocument
    {
        public string DefaultProfileName { get; set; } = DefaultBuiltInProfileName;
        public List<TerminationProfile> BuiltInProfileOverrides { get; set; } = [];
        public List<TerminationProfile> CustomProfiles { get; set; } = [];
    }

    /// <summary>
    /// Shape of the cleanup profile file; its DefaultProfileName likewise starts as a name and
    /// becomes an ID once sanitized.
    /// </summary>
    private sealed class CleanupProfilesDocument
    {
        public string DefaultProfileName { get; set; } = DefaultBuiltInCleanupProfileName;
        public List<CleanupProfile> BuiltInProfileOverrides { get; set; } = [];
        public List<CleanupProfile> CustomProfiles { get; set; } = [];
    }

    /// <summary>
    /// Outcome of an import. The validation helpers return a success value with empty Title and
    /// Message, and the import methods replace it with their own success text.
    /// </summary>
    public readonly record struct ProfileImportResult(bool IsSuccess, string Title, string Message);
}
