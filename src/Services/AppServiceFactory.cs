/*
 * Holds the process-wide service instances the app uses, and swaps them when the directory
 * connection is rebuilt. Every directory-facing service starts as an Unavailable placeholder;
 * ReinitializeDirectoryAsync reloads configuration, resolves the domain profile (falling back to
 * the computer's own domain), rebuilds the connection manager, and installs LDAP-backed services
 * only when a connection succeeds with LDAP enabled. A shared preload cache survives reconnects to
 * the same endpoint and feeds background warmups that start after each successful connect.
 * Licensing is refreshed at startup, with a single deferred background refresh when the licensing
 * service reports a pending shared-license check. CleanupProfileMapper normalizes cleanup profiles
 * and copies their OU and threshold into termination configs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;

namespace ADTermPro.Services;

public static class AppServiceFactory
{
    /// <summary>
    /// Set only while ReinitializeDirectoryAsync runs and cleared in its finally block, so it is
    /// exposed to callers through IsDirectoryConnectionChecking.
    /// </summary>
    private static bool _isDirectoryConnectionChecking;
    /// <summary>
    /// Guards against starting a second deferred shared-license refresh while one is still running
    /// in the background.
    /// </summary>
    private static bool _isDeferredSharedLicenseRefreshRunning;
    /// <summary>
    /// Owns cancellation for the most recent validated-field warmup; each new warmup cancels the
    /// previous one through this source.
    /// </summary>
    private static CancellationTokenSource? _validatedFieldWarmupCts;
    /// <summary>
    /// Endpoint key of the current PreloadCache; it starts empty, which matches the key built when
    /// LDAP is disabled or no options exist.
    /// </summary>
    private static string _preloadCacheConnectionKey = string.Empty;

    public static LocalAppConfigurationService AppConfigurationService { get; } = new();

    public static OfflineLicensingService LicensingService { get; } = new();

    /// <summary>
    /// Replaced with a new cache only when the connection key changes, so reconnecting to the same
    /// endpoint keeps cached directory data.
    /// </summary>
    public static DirectoryPreloadCache PreloadCache { get; private set; } = new();

    public static ITerminationExecutionService TerminationExecutionService { get; private set; } =
        new UnavailableTerminationExecutionService();

    public static ICleanupExecutionService CleanupExecutionService { get; private set; } =
        new UnavailableCleanupExecutionService();

    public static IReadOnlyDirectoryUserSearchService DirectoryUserSearchService { get; private set; } =
        new UnavailableReadOnlyDirectoryUserSearchService();

    public static IReadOnlyDirectoryOuService DirectoryOuService { get; private set; } =
        new UnavailableReadOnlyDirectoryOuService();

    public static IReadOnlyDirectoryGroupLookupService DirectoryGroupLookupService { get; private set; } =
        new UnavailableReadOnlyDirectoryGroupLookupService();

    public static IReadOnlyDirectoryAttributeLookupService DirectoryAttributeLookupService { get; private set; } =
        new UnavailableReadOnlyDirectoryAttributeLookupService();

    /// <summary>
    /// Replaced on every reinitialization; the static constructor supplies a first instance with no
    /// LDAP context so the derived properties below never see null.
    /// </summary>
    public static DirectoryConnectionManager DirectoryConnectionManager { get; private set; }

    public static DomainProfile? ActiveDomainProfile { get; private set; }

    public static RuntimeLicenseStatus EffectiveLicenseStatus => LicensingService.Current;

    public static bool IsDirectoryOnline => DirectoryConnectionManager.Current.IsConnected;

    public static DirectorySecurityMode CurrentDirectorySecurityMode => DirectoryConnectionManager.Current.SecurityMode;

    /// <summary>
    /// Any mode other than Disconnected counts as read access, while write access below requires
    /// the full LDAPS mode.
    /// </summary>
    public static bool HasReadOnlyDirectoryAccess => CurrentDirectorySecurityMode != DirectorySecurityMode.Disconnected;

    public static bool HasLdapsWriteAccess => CurrentDirectorySecurityMode == DirectorySecurityMode.LdapsFullAccess;

    public static bool IsDirectoryConnectionChecking => _isDirectoryConnectionChecking;

    /// <summary>
    /// Raised at the end of every reinitialization, including failed or cancelled ones, because it
    /// is invoked from the finally block.
    /// </summary>
    public static event Action? DirectoryServicesReinitialized;

    public static event Action? LicensingStateChanged;

    static AppServiceFactory()
    {
        DirectoryConnectionManager = new DirectoryConnectionManager(AppConfigurationService, null);
    }

    public static async Task InitializeAsync(CancellationToken ct = default)
    {
        // Licensing comes first, so LicensingStateChanged fires before the directory is touched.
        await RefreshLicensingAsync(ct).ConfigureAwait(false);
        var config = await AppConfigurationService.LoadAsync(ct).ConfigureAwait(false);
        ActiveDomainProfile = ResolveActiveProfileWithRuntimeDefaults(config);
        await TryAutoEnableLdapOnFirstRunAsync(config, ActiveDomainProfile, ct).ConfigureAwait(false);
        await ReinitializeDirectoryAsync(ct).ConfigureAwait(false);
    }

    public static async Task<DirectoryConnectionState> ReinitializeDirectoryAsync(
        CancellationToken ct = default)
    {
        _isDirectoryConnectionChecking = true;

        try
        {
            var config = await AppConfigurationService.LoadAsync(ct).ConfigureAwait(false);
            ActiveDomainProfile = ResolveActiveProfileWithRuntimeDefaults(config);
            // The auto-enable step can set UseLdapImplementation on this same config object, and
            // the checks below read that flag, so a first run with discovered settings goes
            // straight to LDAP services.
            await TryAutoEnableLdapOnFirstRunAsync(config, ActiveDomainProfile, ct).ConfigureAwait(false);
            RefreshPreloadCacheForConnection(config);
            // A context is built whenever the profile has options, even with LDAP disabled;
            // without options the manager gets null.
            var ldapCtx = ActiveDomainProfile?.DirectoryConnectionOptions is {} opts
                ? new LdapDirectoryContext(opts)
                : null;
            DirectoryConnectionManager = new DirectoryConnectionManager(AppConfigurationService, ldapCtx);
            var state = await DirectoryConnectionManager.TryConnectAsync(ct).ConfigureAwait(false);

            // Every service is reset to its placeholder before the connected check, so a reconnect
            // that fails or has LDAP disabled never keeps services bound to the previous
            // connection.
            DirectoryUserSearchService = new UnavailableReadOnlyDirectoryUserSearchService();
            DirectoryOuService = new UnavailableReadOnlyDirectoryOuService();
            DirectoryGroupLookupService = new UnavailableReadOnlyDirectoryGroupLookupService();
            DirectoryAttributeLookupService = new UnavailableReadOnlyDirectoryAttributeLookupService();
            TerminationExecutionService = new UnavailableTerminationExecutionService();
            CleanupExecutionService = new UnavailableCleanupExecutionService();

            if (state.IsConnected && ActiveDomainProfile?.DirectoryConnectionOptions is { } dsOpts && config.UseLdapImplementation)
            {
                var dirCtx = new LdapDirectoryContext(dsOpts);
                DirectoryUserSearchService = new LdapReadOnlyDirectoryUserSearchService(dirCtx, PreloadCache);
                var ouService = new LdapReadOnlyDirectoryOuService(dirCtx, PreloadCache);
                DirectoryOuService = ouService;
                DirectoryGroupLookupService = new LdapReadOnlyDirectoryGroupLookupService(dirCtx, PreloadCache);
                DirectoryAttributeLookupService = new LdapReadOnlyDirectoryAttributeLookupService(dirCtx, PreloadCache);

                // Both warmups run in the background and do not delay the return of the connection
                // state.
                StartOuCacheWarmup(ouService);
                StartValidatedFieldWarmup();
            }

            // Termination and cleanup services get their own context, separate from the one shared
            // by the read-only lookup services.
            if (state.IsConnected && ActiveDomainProfile?.DirectoryConnectionOptions is { } termOpts && config.UseLdapImplementation)
            {
                var termCtx = new LdapDirectoryContext(termOpts);
                TerminationExecutionService = new LdapTerminationExecutionService(termCtx);
                CleanupExecutionService = new LdapCleanupExecutionService(termCtx);
            }

            return state;
        }
        finally
        {
            // Runs even when loading or connecting throws, so the checking flag cannot stay stuck
            // at true.
            _isDirectoryConnectionChecking = false;
            DirectoryServicesReinitialized?.Invoke();
        }
    }

    private static void RefreshPreloadCacheForConnection(AppConfiguration config)
    {
        var cacheKey = BuildPreloadCacheConnectionKey(config, ActiveDomainProfile);
        // Keys compare case-insensitively, so a change only in the casing of the host or base DN
        // keeps the existing cache.
        if (string.Equals(_preloadCacheConnectionKey, cacheKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        PreloadCache = new DirectoryPreloadCache();
        _preloadCacheConnectionKey = cacheKey;
    }

    private static string BuildPreloadCacheConnectionKey(AppConfiguration config, DomainProfile? profile)
    {
        if (!config.UseLdapImplementation || profile?.DirectoryConnectionOptions is not { } options)
        {
            return string.Empty;
        }

        // Example key: "dc1.corp.example|DC=corp,DC=example|ldaps|636". Host, base DN, protocol or
        // port changing produces a new key and therefore a fresh cache.
        return string.Join('|',
            options.DomainFqdn?.Trim() ?? string.Empty,
            options.BaseDn?.Trim() ?? string.Empty,
            options.UseLdaps ? "ldaps" : "ldap",
            options.Port.ToString());
    }

    private static void StartOuCacheWarmup(LdapReadOnlyDirectoryOuService ouService)
    {
        // Skips the preload when the retained cache already holds the OU tree from an earlier
        // connection to the same endpoint.
        if (PreloadCache.IsOuCacheReady)
        {
            return;
        }

        // Runs with CancellationToken.None, so a later reinitialization does not stop this
        // preload.
        _ = Task.Run(async () =>
        {
            try
            {
                await ouService.PreloadSubtreeAsync(CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Background warmup failures are non-fatal.
            }
        });
    }

    private static void StartValidatedFieldWarmup()
    {
        // Cancelling the previous source stops an older warmup at its next cancellation check.
        _validatedFieldWarmupCts?.Cancel();
        _validatedFieldWarmupCts?.Dispose();
        _validatedFieldWarmupCts = new CancellationTokenSource();
        var token = _validatedFieldWarmupCts.Token;

        // The token is also passed to Task.Run, so a warmup cancelled before it starts never runs
        // its body.
        _ = Task.Run(async () =>
        {
            try
            {
                await WarmValidatedFieldCachesAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A newer connection generation superseded this warmup.
            }
            catch (Exception ex)
            {
                StartupTrace.Write($"Validated field warmup failed: {ex.Message}");
            }
        }, token);
    }

    /// <summary>
    /// The static lookup services are read again on each iteration and the search results are
    /// discarded; the calls are made only for their effect on those services.
    /// </summary>
    private static async Task WarmValidatedFieldCachesAsync(CancellationToken ct)
    {
        foreach (var term in GetConfiguredGroupLookupTerms())
        {
            ct.ThrowIfCancellationRequested();
            await DirectoryGroupLookupService
                .SearchGroupsAsync(term, ct)
                .ConfigureAwait(false);
        }

        foreach (var term in GetConfiguredAttributeLookupTerms())
        {
            ct.ThrowIfCancellationRequested();
            await DirectoryAttributeLookupService
                .SearchAttributesAsync(term, ct)
                .ConfigureAwait(false);
        }
    }

    private static IReadOnlyList<string> GetConfiguredGroupLookupTerms()
    {
        // Whatever was added before a load failure is kept; for example, if the profiles fail to
        // load, the config's managed group entries still get warmed.
        var values = new List<string>();
        try
        {
            var terminationConfig = TerminationConfigService.Load();
            values.AddRange(terminationConfig.ManagedGroupEntries);
            values.AddRange(TerminationProfileService.LoadProfiles()
                .SelectMany(profile => profile.ManagedGroups));
        }
        catch (Exception ex)
        {
            StartupTrace.Write($"Validated group warmup skipped: {ex.Message}");
        }

        // Distinguished names are reduced to their first RDN value, blanks are dropped, duplicates
        // are removed ignoring case, and at most the first 25 terms in this order are kept.
        return values
            .Select(GetDirectoryLookupTerm)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(25)
            .ToList();
    }

    private static IReadOnlyList<string> GetConfiguredAttributeLookupTerms()
    {
        var values = new List<string>();
        try
        {
            var terminationConfig = TerminationConfigService.Load();
            values.AddRange(terminationConfig.ManagedAttributeEntries);
            values.AddRange(TerminationProfileService.LoadProfiles()
                .SelectMany(profile => profile.ManagedAttributes));
        }
        catch (Exception ex)
        {
            StartupTrace.Write($"Validated attribute warmup skipped: {ex.Message}");
        }

        // Catalog attribute names are appended outside the try, so they are warmed even when
        // configuration loading fails, but they come after configured entries and so fall first to
        // the 25-term cap.
        values.AddRange(TerminationManagedAttributeCatalog.Definitions
            .Select(definition => definition.AttributeName));

        return values
            .Select(value => value?.Trim() ?? string.Empty)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(25)
            .ToList();
    }

    private static string GetDirectoryLookupTerm(string value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Plain names without '=' are searched as they stand.
        if (!text.Contains('=', StringComparison.Ordinal))
        {
            return text;
        }

        // Example: "CN=Sales Team,OU=Groups,DC=corp" gives first RDN "CN=Sales Team" and the term
        // "Sales Team". For "CN=" nothing follows the '=', so the whole trimmed text is returned.
        var firstRdn = text.Split(',', 2, StringSplitOptions.TrimEntries)[0];
        var equalsIndex = firstRdn.IndexOf('=', StringComparison.Ordinal);
        return equalsIndex >= 0 && equalsIndex + 1 < firstRdn.Length
            ? firstRdn[(equalsIndex + 1)..].Trim()
            : text;
    }

    public static async Task<RuntimeLicenseStatus> RefreshLicensingAsync(CancellationToken ct = default)
    {
        var config = await AppConfigurationService.LoadAsync(ct).ConfigureAwait(false);
        var status = await LicensingService.RefreshAsync(config.SharedLicensePath, ct).ConfigureAwait(false);
        LicensingStateChanged?.Invoke();
        // Runs after the event so listeners first see the result of the normal refresh, then a
        // second update if the deferred refresh completes.
        StartDeferredSharedLicenseRefreshIfNeeded();
        return status;
    }

    private static void StartDeferredSharedLicenseRefreshIfNeeded()
    {
        if (!LicensingService.HasPendingSharedLicenseRefresh)
        {
            return;
        }

        if (_isDeferredSharedLicenseRefreshRunning)
        {
            return;
        }

        _isDeferredSharedLicenseRefreshRunning = true;
        // Listeners of LicensingStateChanged are called on a thread-pool thread from this task,
        // unlike the call in RefreshLicensingAsync, which runs on the caller's continuation.
        _ = Task.Run(async () =>
        {
            try
            {
                StartupTrace.Write("Licensing deferred shared refresh begin");
                var config = await AppConfigurationService.LoadAsync(CancellationToken.None).ConfigureAwait(false);
                await LicensingService.RefreshWithoutSharedLicenseTimeoutAsync(config.SharedLicensePath, CancellationToken.None)
                    .ConfigureAwait(false);
                LicensingStateChanged?.Invoke();
                StartupTrace.Write("Licensing deferred shared refresh complete");
            }
            catch (Exception ex)
            {
                StartupTrace.Write($"Licensing deferred shared refresh failed: {ex.Message}");
            }
            finally
            {
                // Cleared on success and failure alike, so a later refresh can start another
                // deferred run.
                _isDeferredSharedLicenseRefreshRunning = false;
            }
        });
    }

    /// <summary>
    /// Works synchronously and ignores the token; the Task return only fits the awaited call sites.
    /// It changes only the config object passed in, and nothing here writes it back.
    /// </summary>
    private static Task TryAutoEnableLdapOnFirstRunAsync(
        AppConfiguration? config,
        DomainProfile? resolvedProfile,
        CancellationToken _)
    {
        if (config is null || resolvedProfile is null)
        {
            return Task.CompletedTask;
        }

        // An already enabled LDAP setting or explicit FQDN and base DN in the active profile leave
        // the configuration untouched; only a profile resolved without both of those leads to
        // enabling LDAP.
        if (config.UseLdapImplementation)
        {
            return Task.CompletedTask;
        }

        if (HasExplicitDirectorySettings(config))
        {
            return Task.CompletedTask;
        }

        config.UseLdapImplementation = true;
        config.DomainProfiles ??= [];
        // Profile Ids compare case-insensitively, so a configured profile with the same Id is not
        // duplicated.
        if (!config.DomainProfiles.Any(profile => string.Equals(profile.Id, resolvedProfile.Id, StringComparison.OrdinalIgnoreCase)))
        {
            config.DomainProfiles.Add(resolvedProfile);
        }

        // An existing active profile id is kept; the resolved profile becomes active only when
        // none is set.
        if (string.IsNullOrWhiteSpace(config.ActiveDomainProfileId))
        {
            config.ActiveDomainProfileId = resolvedProfile.Id;
        }

        return Task.CompletedTask;
    }

    private static bool HasExplicitDirectorySettings(AppConfiguration config)
    {
        var options = AppConfigurationService.GetActiveProfile(config)?.DirectoryConnectionOptions;
        return !string.IsNullOrWhiteSpace(options?.DomainFqdn) &&
               !string.IsNullOrWhiteSpace(options?.BaseDn);
    }

    private static DomainProfile? ResolveActiveProfileWithRuntimeDefaults(AppConfiguration? config)
    {
        var profile = AppConfigurationService.GetActiveProfile(config);
        var options = profile?.DirectoryConnectionOptions;
        // A profile with both FQDN and base DN is returned untouched, so explicit settings always
        // win over discovery.
        if (!string.IsNullOrWhiteSpace(options?.DomainFqdn) &&
            !string.IsNullOrWhiteSpace(options?.BaseDn))
        {
            return profile;
        }

        try
        {
            // Throws when the computer is not joined to a domain; the catch logs it and falls back
            // to the configured profile, which may be null.
            var domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
            var domainNameFromOs = domain.Name?.Trim() ?? string.Empty;
            // The PDC role owner is preferred as the connection host; any discoverable domain
            // controller is the fallback, and without a host name the configured profile is
            // returned.
            var discoveredDomainControllerFqdn = domain.PdcRoleOwner?.Name?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(discoveredDomainControllerFqdn))
            {
                discoveredDomainControllerFqdn = domain.FindDomainController()?.Name?.Trim() ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(domainNameFromOs) || string.IsNullOrWhiteSpace(discoveredDomainControllerFqdn))
            {
                return profile;
            }

            var discoveredBaseDn = BuildBaseDn(domainNameFromOs);
            var resolvedProfile = new DomainProfile
            {
                Id = profile?.Id ?? "runtime-auto-domain",
                DisplayName = profile?.DisplayName ?? "Runtime Auto Domain"
            };
            // Only these five settings are carried into the new options. Defaults: LDAPS on, port
            // 636 with LDAPS or 389 without when no positive port is set, and a 10-second timeout.
            // Example: UseLdaps false with Port 0 gives port 389.
            resolvedProfile.DirectoryConnectionOptions = new DirectoryConnectionOptions
            {
                DomainFqdn = discoveredDomainControllerFqdn,
                BaseDn = string.IsNullOrWhiteSpace(options?.BaseDn) ? discoveredBaseDn : options.BaseDn.Trim(),
                UseLdaps = options?.UseLdaps ?? true,
                Port = options?.Port > 0 ? options.Port : (options?.UseLdaps ?? true ? 636 : 389),
                ConnectTimeoutSeconds = options?.ConnectTimeoutSeconds > 0 ? options.ConnectTimeoutSeconds : 10
            };

            return resolvedProfile;
        }
        catch (Exception ex)
        {
            StartupTrace.Write($"Auto domain discovery: failed {ex.Message}");
        }

        return profile;
    }

    private static string BuildBaseDn(string domainName)
    {
        // Example: "corp.example.com" becomes "DC=corp,DC=example,DC=com"; empty labels from
        // doubled or trailing dots are dropped.
        var parts = domainName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }

        return string.Join(",", parts.Select(part => $"DC={part}"));
    }

}

/// <summary>
/// Maps between cleanup profiles and termination configs, passing every profile through
/// SanitizeProfile so stored values stay trimmed and non-negative.
/// </summary>
public static class CleanupProfileMapper
{
    public static TerminationConfig ApplyToConfig(TerminationConfig? config, CleanupProfile? profile)
    {
        // The config is cloned or created, and only the cleanup OU and threshold are overwritten;
        // with a null profile they come from a fresh sanitized CleanupProfile.
        var updated = config?.Clone() ?? TerminationConfig.CreateDefault();
        var sanitizedProfile = SanitizeProfile(profile);
        updated.CleanupOu = sanitizedProfile.CleanupOu;
        updated.CleanupThresholdDays = sanitizedProfile.CleanupThresholdDays;
        return updated;
    }

    public static CleanupProfile CreateFromConfig(string profileName, TerminationConfig? config, bool isBuiltIn = false)
    {
        var configuration = config?.Clone() ?? TerminationConfig.CreateDefault();
        // ProfileId is not set here, so the result carries whatever a new CleanupProfile holds for
        // it, trimmed and upper-cased.
        return SanitizeProfile(new CleanupProfile
        {
            ProfileName = profileName,
            IsBuiltIn = isBuiltIn,
            CleanupOu = configuration.CleanupOu,
            CleanupThresholdDays = configuration.CleanupThresholdDays,
        });
    }

    public static CleanupProfile SanitizeProfile(CleanupProfile? profile)
    {
        // Changes are made on the Clone() result or a new instance rather than on the argument.
        var sanitized = profile?.Clone() ?? new CleanupProfile();
        // Ids are normalized to trimmed upper case, e.g. " ab1 " becomes "AB1", and a null becomes
        // an empty string.
        sanitized.ProfileId = sanitized.ProfileId?.Trim().ToUpperInvariant() ?? string.Empty;
        sanitized.ProfileName = sanitized.ProfileName?.Trim() ?? string.Empty;
        sanitized.CleanupOu = sanitized.CleanupOu?.Trim() ?? string.Empty;
        // Negative thresholds are clamped, e.g. -5 becomes 0; zero and positive values pass
        // through unchanged.
        sanitized.CleanupThresholdDays = Math.Max(0, sanitized.CleanupThresholdDays);
        return sanitized;
    }
}
