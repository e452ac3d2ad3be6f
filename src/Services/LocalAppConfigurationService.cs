using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ADTermPro.Models;
using System.Linq;

namespace ADTermPro.Services
{

    //Provides methods to load, save, and manage the application's local configuration, including domain profiles. The LocalAppConfigurationService class is responsible for reading from and writing to a local configuration file, ensuring that the application can persist and retrieve its settings across sessions.
    public sealed class LocalAppConfigurationService
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        //Asynchronously loads the application configuration from the local configuration file. If the configuration file does not exist or is empty, it returns a new instance of AppConfiguration with default values. The method also ensures that the DomainProfiles list is initialized to prevent null reference exceptions when accessing configuration data.
        public async Task<AppConfiguration> LoadAsync(CancellationToken ct = default)
        {
            // A missing file yields defaults without logging. Read errors other than JsonException
            // propagate to the caller.
            var configPath = RuntimeDataPaths.File("config.json");
            if (!File.Exists(configPath))
            {
                return new AppConfiguration();
            }

            try
            {
                var json = await File.ReadAllTextAsync(configPath, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return new AppConfiguration();
                }

                // A file containing the JSON literal null deserializes to null, so it falls back
                // to defaults too. Profiles are then forced non-null, which GetActiveProfile
                // relies on when it reads Count.
                var config = JsonSerializer.Deserialize<AppConfiguration>(json, JsonOptions) ?? new AppConfiguration();
                config.DomainProfiles ??= new List<DomainProfile>();
                return config;
            }
            catch (JsonException ex)
            {
                // Malformed JSON is recorded and replaced by defaults in memory. The file is left
                // on disk until the next SaveAsync overwrites it.
                ConfigurationRecoveryNotice.RecordCorruptConfig(configPath, ex);
                return new AppConfiguration();
            }
        }

        //Asynchronously saves the provided application configuration to the local configuration file. If the DomainProfiles list is null, it initializes it to an empty list to prevent serialization issues. The method ensures that the application's local data directories are created before writing the configuration file, and it serializes the configuration to JSON format for storage.
        public async Task SaveAsync(AppConfiguration configuration, CancellationToken ct = default)
        {
            // The directories must exist before the write, or WriteAllTextAsync throws for a
            // missing folder.
            RuntimeDataPaths.EnsureAppDirectories();
            var configPath = RuntimeDataPaths.File("config.json");
            // This mutates the caller's object, not a copy, so it also sees a non-null list
            // afterwards.
            configuration.DomainProfiles ??= new List<DomainProfile>();
            var json = JsonSerializer.Serialize(configuration, JsonOptions);
            await File.WriteAllTextAsync(configPath, json, ct).ConfigureAwait(false);
        }

        //Retrieves the currently active domain profile from the provided application configuration. If there are no domain profiles, it returns null. If the ActiveDomainProfileId is not set, it defaults to the first domain profile in the list; if it does not match any profile, it returns null.
        public DomainProfile? GetActiveProfile(AppConfiguration configuration)
        {
            if (configuration.DomainProfiles.Count == 0)
            {
                return null;
            }

            // The id is trimmed and compared case-insensitively. For example, " ABC " selects a
            // profile with Id "abc".
            var activeId = configuration.ActiveDomainProfileId?.Trim();
            if (string.IsNullOrWhiteSpace(activeId))
            {
                // A blank id falls back to the first profile. An id that matches no profile
                // returns null rather than the first one.
                return configuration.DomainProfiles[0];
            }

            return configuration.DomainProfiles
                .FirstOrDefault(profile => string.Equals(profile.Id, activeId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
