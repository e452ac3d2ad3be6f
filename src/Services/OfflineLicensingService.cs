/*
 * Decides the runtime license state by trying, in order, a configured shared license file, the
 * installed local license file, and finally a trial tracked on this machine. Both public refresh
 * methods funnel into one core routine that stores the outcome in Current and passes it to a
 * deduplicating activity logger. License files are JSON carrying a payload and a Base64 RSA
 * signature, which is checked against the embedded public key over a canonical re-serialization of
 * the payload. Trial state is kept in both a file and a registry key. Reads reject entries bound
 * to another machine id, and the earliest first-run time found is written back to both stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ADTermPro.Models;

namespace ADTermPro.Services;

/// <summary>
/// Instance state is only Current, HasPendingSharedLicenseRefresh and the last logged decision key;
/// every helper below is static.
/// </summary>
public sealed class OfflineLicensingService
{
    /// <summary>
    /// Upper bound that RefreshAsync places on the shared-path check. If it elapses, evaluation
    /// moves on to local licensing and HasPendingSharedLicenseRefresh is set; the timeout trace
    /// message also quotes this value.
    /// </summary>
    private static readonly TimeSpan SharedLicenseStartupTimeout = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// A license is entitled when any of its normalized products matches one of these ids, compared
    /// case-insensitively.
    /// </summary>
    private static readonly string[] CurrentProductIds = ["ADTermPro", "FullSuite"];
    /// <summary>
    /// Indented output applies to the trial state files. Signature checks do not use these options
    /// and build their own compact bytes in SerializeCanonicalPayload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// The count includes the first-run day, so the trial's last valid day is the first-run date
    /// plus 29.
    /// </summary>
    internal const int TrialLengthDays = 30;
    /// <summary>
    /// Written into new or migrated trial state, and substituted wherever a stored version is
    /// blank.
    /// </summary>
    private const string TrialStateVersion = "1";
    /// <summary>
    /// Public key used by VerifySignature; ImportPublicKey accepts either this PKCS#1 header or the
    /// SubjectPublicKeyInfo header.
    /// </summary>
    private const string PublicKeyPem =
        """
        -----BEGIN RSA PUBLIC KEY-----
        MIICCgKCAgEAtJnsQnJ7ThvS5wk+5Xj4+cM3jhsTAHEFLiUtZfDGlciGBZgbl8AA
        Qi6V0hQPUnBcGHJJkzw8eIZlNTLRTraKVVsleeeGiXnWWfS3O5XZH3vWb5CBsm+Z
        z6uISRiHOcKbQfpx6y0dvKkEPEDTCcxzqi8eLAd8M9hroDYHzYFNFZmda08p0hOc
        rGC8oz2jvVqFOV258xYGUxXxG504mExrZ7hPO3peSh/BQahDuAjyza8NWhgIMDIY
        wkdl/O4/dqxc1NzD9po+7i6VMFz6mgoDm3u0tpEbjM74Qov06nuBNZLcHadPlf69
        rlM+u3PM913zb42ik2HPjpxMKlmAbvPSVNhB9hN31cVUDIwR2YtSbdov8msPEQPS
        MGlg0tOaIgpq2wW2xwRfgAUXnU93uCFxEniG7Qqxw0r7z3K7N07kadP1xk41T+n4
        0cxFxafQVSv2iEML7WCapJtzbZ5pXTSdP1G1o/tQ2JlkUc6uoKyvs/Br3Sgjpp04
        FYHA7O2Mhd++DzbKW9cRab5KpMIsxlyQHyZq6YddnDY207FYKbU+U3ZIYpvDw1gV
        KiarontoM57jz4qHel4dtnvV1aJ60KOa7Flrrqpqd0JaYqMhmajMDyY6qlJNylgm
        7FeoiHTSFL49QmzoSxvz4caauUnHwo5BAKCiNMgoqNQtKQYFb6dfipUCAwEAAQ==
        -----END RSA PUBLIC KEY-----
        """;

    /// <summary>
    /// Last result of a refresh. Until the first refresh completes it reports InvalidLicense with
    /// an explanatory message, so it is not a real decision before then.
    /// </summary>
    public RuntimeLicenseStatus Current { get; private set; } = new()
    {
        State = LicenseRuntimeState.InvalidLicense,
        Message = "License state has not been initialized."
    };
    /// <summary>
    /// True after a refresh whose shared-path check exceeded its timeout, signalling that a later
    /// refresh without the timeout may give a different answer. Each refresh clears it first.
    /// </summary>
    public bool HasPendingSharedLicenseRefresh { get; private set; }

    /// <summary>
    /// Result of checking the shared path: FileExists decides whether the file gets evaluated,
    /// while IsReachable and StatusMessage are copied onto the status for display.
    /// </summary>
    private sealed class SharedPathProbeResult
    {
        public bool FileExists { get; init; }
        public bool IsReachable { get; init; }
        /// <summary>
        /// Only instances built by Checking() carry this message, so this flags a probe that was
        /// abandoned on timeout rather than one that actually ran.
        /// </summary>
        public bool IsChecking =>
            string.Equals(StatusMessage, "Checking", StringComparison.OrdinalIgnoreCase);
        public string StatusMessage { get; init; } = string.Empty;

        public static SharedPathProbeResult Checking() => new()
        {
            FileExists = false,
            IsReachable = false,
            StatusMessage = "Checking"
        };
    }

    /// <summary>
    /// Status is null when the shared file was absent or the check timed out; TimedOut tells those
    /// two cases apart.
    /// </summary>
    private sealed record SharedLicenseEvaluation(
        RuntimeLicenseStatus? Status,
        SharedPathProbeResult Probe,
        bool TimedOut);

    /// <summary>
    /// Startup path: the shared-path check is bounded by SharedLicenseStartupTimeout.
    /// </summary>
    public async Task<RuntimeLicenseStatus> RefreshAsync(string? sharedLicensePath = null, CancellationToken ct = default)
    {
        return await RefreshCoreAsync(
                sharedLicensePath,
                SharedLicenseStartupTimeout,
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the shared-path check however long it takes, so the result never comes from a
    /// timeout. This suits a follow-up refresh when HasPendingSharedLicenseRefresh is set.
    /// </summary>
    public async Task<RuntimeLicenseStatus> RefreshWithoutSharedLicenseTimeoutAsync(string? sharedLicensePath = null, CancellationToken ct = default)
    {
        return await RefreshCoreAsync(
                sharedLicensePath,
                null,
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Every exit assigns Current and logs it before returning. With a shared path, a shared status
    /// is returned whenever the shared file was found, even if it is invalid or expired. Local
    /// licensing is consulted only when that file was absent, unreachable or still being checked.
    /// Local wins over the trial whenever its state is not InvalidLicense or the local file exists,
    /// so a present but broken local file surfaces as invalid instead of starting a trial.
    /// </summary>
    private async Task<RuntimeLicenseStatus> RefreshCoreAsync(
        string? sharedLicensePath,
        TimeSpan? sharedLicenseTimeout,
        CancellationToken ct)
    {
        // Runs before any LicensingDataPaths location is read below.
        LicensingDataPaths.EnsureMachineDataMigrated();

        // One timestamp serves every check in this refresh, so expiry and trial day counts agree
        // with each other.
        var nowUtc = DateTimeOffset.UtcNow;
        HasPendingSharedLicenseRefresh = false;

        // Null or whitespace-only paths take the local-only branch further down.
        var normalizedSharedPath = sharedLicensePath?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(normalizedSharedPath))
        {
            var sharedEvaluation = await TryEvaluateSharedLicenseAsync(
                    normalizedSharedPath,
                    nowUtc,
                    sharedLicenseTimeout,
                    ct)
                .ConfigureAwait(false);
            var sharedProbe = sharedEvaluation.Probe;

            // A timeout is not a decision. Execution falls through to the local license and trial
            // checks, carrying the placeholder Checking probe.
            if (sharedEvaluation.TimedOut)
            {
                HasPendingSharedLicenseRefresh = true;
                StartupTrace.Write($"Licensing shared path check timed out after {SharedLicenseStartupTimeout.TotalMilliseconds:0} ms: {normalizedSharedPath}");
            }
            else if (sharedEvaluation.Status is not null)
            {
                Current = sharedEvaluation.Status;
                LogLicensingDecision(Current);
                return Current;
            }

            // Reached when the shared file was missing or the check timed out; the result is
            // marked as a fallback from the shared path.
            var localFallback = await EvaluateLocalLicenseAsync(nowUtc, normalizedSharedPath, sharedProbe, ct).ConfigureAwait(false);
            // Checked separately because the local evaluation returns InvalidLicense both for a
            // missing file and for a bad one, and only a missing file should lead to the trial.
            var localLicenseExists = File.Exists(LicensingDataPaths.InstalledLicenseFile);
            if (localFallback.State != LicenseRuntimeState.InvalidLicense || localLicenseExists)
            {
                Current = localFallback;
                LogLicensingDecision(Current);
                return Current;
            }

            // The trial status keeps the shared-path details so the reason the shared license was
            // not used can still be shown.
            var trialStatus = await ResolveTrialStatusAsync(nowUtc, ct).ConfigureAwait(false);
            trialStatus.ConfiguredSharedLicensePath = normalizedSharedPath;
            trialStatus.IsSharedLicensePathReachable = sharedProbe.IsReachable;
            trialStatus.SharedLicensePathStatus = sharedProbe.StatusMessage;
            if (sharedProbe.IsChecking)
            {
                trialStatus.Message = "Shared network license is still being checked. Falling back to the trial for now.";
            }

            Current = trialStatus;
            LogLicensingDecision(Current);
            return Current;
        }

        // No shared path is configured: the same local-then-trial order applies, without the
        // fallback flag or shared-path details.
        var localStatus = await EvaluateLicenseFileCoreAsync(LicensingDataPaths.InstalledLicenseFile, nowUtc, ct).ConfigureAwait(false);
        localStatus.Source = LicenseSourceKind.LocalMachineLicense;
        localStatus.ResolvedLicensePath = LicensingDataPaths.InstalledLicenseFile;
        var hasLocalLicense = File.Exists(LicensingDataPaths.InstalledLicenseFile);

        if (localStatus.State != LicenseRuntimeState.InvalidLicense || hasLocalLicense)
        {
            Current = localStatus;
            LogLicensingDecision(Current);
            return Current;
        }

        // No usable local license and no local file, so the trial decides.
        var resolved = await ResolveTrialStatusAsync(nowUtc, ct).ConfigureAwait(false);
        Current = resolved;
        Current.Source = LicenseSourceKind.Trial;
        Current.Message = Current.State == LicenseRuntimeState.TrialActive ? "Trial is active." : "Trial has expired.";
        LogLicensingDecision(Current);
        return Current;
    }

    /// <summary>
    /// One-off check of an arbitrary file, stamped with the current time. Unlike a refresh, it sets
    /// no Source or path fields and does not touch Current.
    /// </summary>
    public Task<RuntimeLicenseStatus> EvaluateLicenseFileAsync(string path, CancellationToken ct = default)
    {
        return EvaluateLicenseFileCoreAsync(path, DateTimeOffset.UtcNow, ct);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: missing file, empty text, malformed
    /// JSON or missing signature, no products, bad signature, expiry, then entitlement. For
    /// example, a file with no products reports that before its signature is ever checked. Any
    /// exception during reading or parsing, including cancellation of ct, becomes the generic
    /// could-not-be-read status.
    /// </summary>
    private static async Task<RuntimeLicenseStatus> EvaluateLicenseFileCoreAsync(string path, DateTimeOffset nowUtc, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return Invalid("License file was not found: " + path);
        }

        try
        {
            var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                return Invalid("License file is empty.");
            }

            // Invalid JSON throws and lands in the catch below; a literal null document
            // deserializes to null and is reported as malformed.
            var licenseFile = JsonSerializer.Deserialize<SignedLicenseFile>(json, JsonOptions);
            if (licenseFile?.Payload is null || string.IsNullOrWhiteSpace(licenseFile.Signature))
            {
                return Invalid("License file is malformed.");
            }

            var products = NormalizeProducts(licenseFile.Payload);
            if (products.Count == 0)
            {
                return Invalid("License does not contain any entitled products.");
            }

            if (!VerifySignature(licenseFile))
            {
                return Invalid("License signature validation failed.");
            }

            // Compared by UTC calendar date, so a license expiring on a given day stays valid
            // through that whole day and is expired from the next. Expiry is reported before
            // entitlement, and an absent ExpiresUtc never expires.
            if (licenseFile.Payload.ExpiresUtc is not null && nowUtc.Date > licenseFile.Payload.ExpiresUtc.Value.UtcDateTime.Date)
            {
                return new RuntimeLicenseStatus
                {
                    State = LicenseRuntimeState.LicenseExpired,
                    License = licenseFile.Payload,
                    Message = "Installed license has expired."
                };
            }

            // Products were already trimmed and de-duplicated, so only the case-insensitive match
            // remains to be done.
            var entitled = products.Any(product =>
                CurrentProductIds.Contains(product, StringComparer.OrdinalIgnoreCase));
            if (!entitled)
            {
                return new RuntimeLicenseStatus
                {
                    State = LicenseRuntimeState.ProductNotLicensed,
                    License = licenseFile.Payload,
                    Message = "Installed license is valid but does not include ADTermPro or the full suite."
                };
            }

            return new RuntimeLicenseStatus
            {
                State = LicenseRuntimeState.Licensed,
                License = licenseFile.Payload,
                Message = "Installed license is active."
            };
        }
        catch
        {
            return Invalid("License file could not be read.");
        }
    }

    /// <summary>
    /// Reads trial state from the file and from the registry, each validated against the current
    /// machine id, then reconciles them. If neither exists, both are created. If only one exists,
    /// it is copied into the other. If both exist, the earlier FirstRunUtc is kept and whichever
    /// store differs is rewritten. Write failures are swallowed, so a store that could not be
    /// written is simply read as absent next time.
    /// </summary>
    private static async Task<RuntimeLicenseStatus> ResolveTrialStatusAsync(DateTimeOffset nowUtc, CancellationToken ct)
    {
        var path = LicensingDataPaths.TrialStateFile;
        // Must run before the file read so that a legacy per-user file can populate the
        // machine-level path first.
        await TryMigrateLegacyTrialStateAsync(path, ct).ConfigureAwait(false);
        var currentMachineId = ComputeMachineId();
        var fileState = await TryReadTrialStateFileAsync(path, currentMachineId, ct).ConfigureAwait(false);
        var registryState = TryReadTrialStateRegistry(currentMachineId);

        TrialState trialState;
        if (fileState is null && registryState is null)
        {
            trialState = CreateTrialState(nowUtc, currentMachineId);
            await WriteTrialStateFileAsync(path, trialState, ct).ConfigureAwait(false);
            WriteTrialStateRegistry(trialState);
        }
        else if (fileState is null)
        {
            trialState = registryState!;
            await WriteTrialStateFileAsync(path, trialState, ct).ConfigureAwait(false);
        }
        else if (registryState is null)
        {
            trialState = fileState;
            WriteTrialStateRegistry(trialState);
        }
        else
        {
            // The earlier first run wins; on a tie the file copy is chosen.
            trialState = fileState.FirstRunUtc <= registryState.FirstRunUtc ? fileState : registryState;
            if (fileState.FirstRunUtc != trialState.FirstRunUtc || !string.Equals(fileState.MachineId, trialState.MachineId, StringComparison.Ordinal))
            {
                await WriteTrialStateFileAsync(path, trialState, ct).ConfigureAwait(false);
            }

            if (registryState.FirstRunUtc != trialState.FirstRunUtc || !string.Equals(registryState.MachineId, trialState.MachineId, StringComparison.Ordinal))
            {
                WriteTrialStateRegistry(trialState);
            }
        }

        // Worked example: a first run on the 1st gives an expiration date of the 30th. On the 1st,
        // daysRemaining is 29 + 1 = 30, and on the 30th it is 1. On the 31st, today is past
        // expiration and the expired branch applies. Time of day is dropped, so the trial ends at
        // UTC midnight.
        var firstRunDate = trialState.FirstRunUtc.UtcDateTime.Date;
        var expirationDate = firstRunDate.AddDays(TrialLengthDays - 1);
        var today = nowUtc.UtcDateTime.Date;
        var daysRemaining = Math.Max(0, (expirationDate - today).Days + 1);

        return today <= expirationDate
            ? new RuntimeLicenseStatus
            {
                State = LicenseRuntimeState.TrialActive,
                Source = LicenseSourceKind.Trial,
                Trial = trialState,
                TrialDaysRemaining = daysRemaining,
                Message = "Trial is active."
            }
            : new RuntimeLicenseStatus
            {
                State = LicenseRuntimeState.TrialExpired,
                Source = LicenseSourceKind.Trial,
                Trial = trialState,
                TrialDaysRemaining = 0,
                Message = "Trial has expired."
            };
    }

    /// <summary>
    /// Copies a legacy per-user trial file to the machine-level path, but only when the target is
    /// absent and the legacy file exists. Blank text, unparsable JSON or a default FirstRunUtc
    /// leave nothing written. A blank machine id is filled with this machine's id, and a blank
    /// version with TrialStateVersion. Any error is swallowed, and the legacy file is left in
    /// place.
    /// </summary>
    private static async Task TryMigrateLegacyTrialStateAsync(string targetPath, CancellationToken ct)
    {
        if (File.Exists(targetPath))
        {
            return;
        }

        var legacyPath = LicensingDataPaths.LegacyPerUserTrialStateFile;
        if (!File.Exists(legacyPath))
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = await File.ReadAllTextAsync(legacyPath, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var state = JsonSerializer.Deserialize<TrialState>(json, JsonOptions);
            if (state is null || state.FirstRunUtc == default)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(state.MachineId))
            {
                state.MachineId = ComputeMachineId();
            }

            if (string.IsNullOrWhiteSpace(state.Version))
            {
                state.Version = TrialStateVersion;
            }

            var payload = JsonSerializer.Serialize(state, JsonOptions);
            await File.WriteAllTextAsync(targetPath, payload, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a status with only State and Message; callers fill in Source and the path fields
    /// afterwards where needed.
    /// </summary>
    private static RuntimeLicenseStatus Invalid(string message)
    {
        return new RuntimeLicenseStatus
        {
            State = LicenseRuntimeState.InvalidLicense,
            Message = message
        };
    }

    /// <summary>
    /// Runs the probe and the evaluation on the thread pool, so a blocking File.Exists on an
    /// unreachable network share cannot hold the caller past the timeout. With no timeout, the task
    /// is awaited to completion. When the delay wins, the placeholder Checking probe is returned
    /// and the background task is left to finish on its own.
    /// </summary>
    private static async Task<SharedLicenseEvaluation> TryEvaluateSharedLicenseAsync(
        string sharedLicensePath,
        DateTimeOffset nowUtc,
        TimeSpan? timeout,
        CancellationToken ct)
    {
        // Passing CancellationToken.None means Task.Run always starts the work; ct is still passed
        // to the file read inside.
        var evaluationTask = Task.Run(async () =>
        {
            var sharedProbe = ProbeSharedLicensePath(sharedLicensePath);
            if (!sharedProbe.FileExists)
            {
                return new SharedLicenseEvaluation(
                    Status: null,
                    Probe: sharedProbe,
                    TimedOut: false);
            }

            var sharedStatus = await EvaluateLicenseFileCoreAsync(sharedLicensePath, nowUtc, ct).ConfigureAwait(false);
            sharedStatus.Source = LicenseSourceKind.SharedNetworkLicense;
            sharedStatus.ResolvedLicensePath = sharedLicensePath;
            sharedStatus.ConfiguredSharedLicensePath = sharedLicensePath;
            sharedStatus.IsSharedLicensePathReachable = sharedProbe.IsReachable;
            sharedStatus.SharedLicensePathStatus = sharedProbe.StatusMessage;

            // InvalidLicense keeps its specific failure message from the file check; the other
            // states get shared-license wording.
            if (sharedStatus.State != LicenseRuntimeState.InvalidLicense)
            {
                sharedStatus.Message = sharedStatus.State switch
                {
                    LicenseRuntimeState.Licensed => "Shared network license is active.",
                    LicenseRuntimeState.LicenseExpired => "Shared network license has expired.",
                    LicenseRuntimeState.ProductNotLicensed => "Shared network license is valid but does not include ADTermPro or the full suite.",
                    _ => sharedStatus.Message
                };
            }

            return new SharedLicenseEvaluation(
                Status: sharedStatus,
                Probe: sharedProbe,
                TimedOut: false);
        }, CancellationToken.None);

        if (timeout is null)
        {
            return await evaluationTask.ConfigureAwait(false);
        }

        // Only the evaluation task is awaited afterwards; the delay serves purely as a deadline in
        // the race.
        var completed = await Task.WhenAny(evaluationTask, Task.Delay(timeout.Value, ct)).ConfigureAwait(false);
        if (ReferenceEquals(completed, evaluationTask))
        {
            return await evaluationTask.ConfigureAwait(false);
        }

        return new SharedLicenseEvaluation(
            Status: null,
            Probe: SharedPathProbeResult.Checking(),
            TimedOut: true);
    }

    /// <summary>
    /// There are three outcomes: the file is present (so it gets evaluated), the parent directory
    /// exists without the file (reachable, but nothing to evaluate), or neither. A path with no
    /// directory part falls to not reachable. Any exception becomes a not-reachable result with the
    /// exception message appended.
    /// </summary>
    private static SharedPathProbeResult ProbeSharedLicensePath(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return new SharedPathProbeResult
                {
                    FileExists = true,
                    IsReachable = true,
                    StatusMessage = "Configured shared license path is reachable."
                };
            }

            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
            {
                return new SharedPathProbeResult
                {
                    FileExists = false,
                    IsReachable = true,
                    StatusMessage = "Configured shared license path is reachable, but the file was not found."
                };
            }

            return new SharedPathProbeResult
            {
                FileExists = false,
                IsReachable = false,
                StatusMessage = "Configured shared license path is not reachable."
            };
        }
        catch (Exception ex)
        {
            return new SharedPathProbeResult
            {
                FileExists = false,
                IsReachable = false,
                StatusMessage = "Configured shared license path is not reachable. " + ex.Message
            };
        }
    }

    /// <summary>
    /// Key of the most recent decision passed to LogLicensingDecision, so repeated refreshes with
    /// the same outcome write nothing.
    /// </summary>
    private string _lastLoggedDecisionKey = string.Empty;

    /// <summary>
    /// Builds a key from the source, state, configured shared path, message and fallback flag, and
    /// returns early when it matches the previous key. Only three outcomes produce an activity
    /// entry: a licensed shared license, any fallback to local licensing, and an invalid shared
    /// license. Every other decision just updates the key.
    /// </summary>
    private void LogLicensingDecision(RuntimeLicenseStatus status)
    {
        var key = string.Join("|",
            status.Source.ToString(),
            status.State.ToString(),
            status.ConfiguredSharedLicensePath,
            status.Message,
            status.FellBackToLocalLicense.ToString());

        if (string.Equals(_lastLoggedDecisionKey, key, StringComparison.Ordinal))
        {
            return;
        }

        _lastLoggedDecisionKey = key;

        if (status.Source == LicenseSourceKind.SharedNetworkLicense && status.State == LicenseRuntimeState.Licensed)
        {
            ActivityLogService.Append(new ActivityEntry
            {
                ActivityType = ActivityType.Info,
                Title = "Shared License Loaded",
                Summary = "Loaded a valid shared network license.",
                Details = "Shared Path: " + status.ResolvedLicensePath,
                PerformedBy = Environment.UserName
            });
            return;
        }

        if (status.FellBackToLocalLicense)
        {
            ActivityLogService.Append(new ActivityEntry
            {
                ActivityType = ActivityType.Info,
                Title = "Shared License Fallback",
                Summary = "Shared license path was unavailable. Fell back to local machine licensing.",
                Details = $"Shared Path: {status.ConfiguredSharedLicensePath}{Environment.NewLine}Shared Path Status: {status.SharedLicensePathStatus}{Environment.NewLine}Local Path: {LicensingDataPaths.InstalledLicenseFile}",
                PerformedBy = Environment.UserName
            });
            return;
        }

        if (status.Source == LicenseSourceKind.SharedNetworkLicense && status.State == LicenseRuntimeState.InvalidLicense)
        {
            ActivityLogService.Append(new ActivityEntry
            {
                ActivityType = ActivityType.Info,
                Title = "Shared License Validation Failed",
                Summary = "Shared network license validation failed.",
                Details = "Shared Path: " + status.ResolvedLicensePath + Environment.NewLine + status.Message,
                PerformedBy = Environment.UserName
            });
        }
    }

    /// <summary>
    /// Evaluates the installed file and tags the result as a fallback from the shared path, copying
    /// the probe's reachability and status text. Only a Licensed result gets a new message, worded
    /// according to whether the shared check was still running. Failure messages from the file
    /// check are kept.
    /// </summary>
    private static async Task<RuntimeLicenseStatus> EvaluateLocalLicenseAsync(
        DateTimeOffset nowUtc,
        string sharedPath,
        SharedPathProbeResult sharedProbe,
        CancellationToken ct)
    {
        var localStatus = await EvaluateLicenseFileCoreAsync(LicensingDataPaths.InstalledLicenseFile, nowUtc, ct).ConfigureAwait(false);
        localStatus.Source = LicenseSourceKind.LocalMachineLicense;
        localStatus.ResolvedLicensePath = LicensingDataPaths.InstalledLicenseFile;
        localStatus.ConfiguredSharedLicensePath = sharedPath;
        localStatus.IsSharedLicensePathReachable = sharedProbe.IsReachable;
        localStatus.SharedLicensePathStatus = sharedProbe.StatusMessage;
        localStatus.FellBackToLocalLicense = true;
        if (localStatus.State == LicenseRuntimeState.Licensed)
        {
            localStatus.Message = sharedProbe.IsChecking
                ? "Shared network license is still being checked. Using the local machine license for now."
                : "Local machine license is active. Shared license path was unavailable.";
        }

        return localStatus;
    }

    /// <summary>
    /// Any failure, whether bad Base64, a key import error or a verification error, yields false
    /// rather than an exception, so callers see a plain signature failure.
    /// </summary>
    private static bool VerifySignature(SignedLicenseFile licenseFile)
    {
        try
        {
            var signatureBytes = Convert.FromBase64String(licenseFile.Signature);
            // The signature covers these re-serialized bytes, not the JSON text read from the
            // file, so the file's formatting and any extra fields do not affect verification.
            var payloadBytes = SerializeCanonicalPayload(licenseFile.Payload);
            using var rsa = RSA.Create();
            ImportPublicKey(rsa, PublicKeyPem.AsSpan());
            return rsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any change to the field names, their order, the compact output or the date formatting
    /// changes these bytes, so signatures made over the current layout would no longer verify.
    /// Products are written in stored order, without the normalization used for entitlement.
    /// ExpiresUtc is omitted entirely when null rather than written as null.
    /// </summary>
    private static byte[] SerializeCanonicalPayload(LicensePayload payload)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = false
        });

        writer.WriteStartObject();
        writer.WriteString("LicenseId", payload.LicenseId);
        writer.WriteString("LicensedTo", payload.LicensedTo);
        writer.WriteString("LicenseType", payload.LicenseType);
        writer.WriteStartArray("Products");
        foreach (var product in payload.Products)
        {
            writer.WriteStringValue(product);
        }
        writer.WriteEndArray();
        // Converting to UtcDateTime first makes the written ISO 8601 text independent of the
        // offset stored in the payload.
        writer.WriteString("IssuedUtc", payload.IssuedUtc.UtcDateTime);
        if (payload.ExpiresUtc is not null)
        {
            writer.WriteString("ExpiresUtc", payload.ExpiresUtc.Value.UtcDateTime);
        }
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Tries a PKCS#1 block first, then SubjectPublicKeyInfo, and throws when neither header is
    /// present; VerifySignature turns that into a failed check.
    /// </summary>
    private static void ImportPublicKey(RSA rsa, ReadOnlySpan<char> pem)
    {
        var normalized = pem.ToString();
        if (TryImportPublicKeyBlock(
                rsa,
                normalized,
                "-----BEGIN RSA PUBLIC KEY-----",
                "-----END RSA PUBLIC KEY-----",
                (key, keyBytes) => key.ImportRSAPublicKey(keyBytes, out _)))
        {
            return;
        }

        if (TryImportPublicKeyBlock(
                rsa,
                normalized,
                "-----BEGIN PUBLIC KEY-----",
                "-----END PUBLIC KEY-----",
                (key, keyBytes) => key.ImportSubjectPublicKeyInfo(keyBytes, out _)))
        {
            return;
        }

        throw new CryptographicException("Unsupported public key PEM format.");
    }

    /// <summary>
    /// Returns false only when the header is absent. A header with no following footer throws, and
    /// so does invalid Base64. The text between the markers is stripped of line breaks and
    /// surrounding whitespace before decoding. The decoded key bytes are zeroed after the import,
    /// whether or not it succeeded.
    /// </summary>
    private static bool TryImportPublicKeyBlock(
        RSA rsa,
        string pem,
        string header,
        string footer,
        Action<RSA, byte[]> import)
    {
        var startIndex = pem.IndexOf(header, StringComparison.Ordinal);
        if (startIndex < 0)
        {
            return false;
        }

        startIndex += header.Length;
        var endIndex = pem.IndexOf(footer, startIndex, StringComparison.Ordinal);
        if (endIndex < 0)
        {
            throw new CryptographicException("Public key PEM footer was not found.");
        }

        var base64 = pem[startIndex..endIndex]
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .Trim();
        var keyBytes = Convert.FromBase64String(base64);
        try
        {
            import(rsa, keyBytes);
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    /// <summary>
    /// Example: a list of " FullSuite ", "fullsuite", an empty string and null becomes just
    /// "FullSuite". Blanks are dropped, values trimmed, and case-insensitive duplicates collapse to
    /// the first occurrence. A null list gives an empty result, which the caller rejects.
    /// </summary>
    private static List<string> NormalizeProducts(LicensePayload payload)
    {
        return (payload.Products ?? [])
            .Where(product => !string.IsNullOrWhiteSpace(product))
            .Select(product => product.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Binds a new trial to this machine's id, starting at the refresh timestamp.
    /// </summary>
    private static TrialState CreateTrialState(DateTimeOffset nowUtc, string machineId)
    {
        return new TrialState
        {
            FirstRunUtc = nowUtc,
            MachineId = machineId,
            Version = TrialStateVersion
        };
    }

    /// <summary>
    /// Every failure returns null, which the caller treats the same as an absent store: a missing,
    /// empty or unparsable file, or a state rejected by ValidateTrialState.
    /// </summary>
    private static async Task<TrialState?> TryReadTrialStateFileAsync(string path, string currentMachineId, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            var state = JsonSerializer.Deserialize<TrialState>(json, JsonOptions);
            return ValidateTrialState(state, currentMachineId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads three string values from the machine-wide key. A missing key, a missing or unparsable
    /// first-run value, or any access error returns null; a missing version falls back to
    /// TrialStateVersion.
    /// </summary>
    private static TrialState? TryReadTrialStateRegistry(string currentMachineId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"Software\PriviMex\ADTermPro");
            if (key is null)
            {
                return null;
            }

            var firstRunText = key.GetValue("firstRunUtc") as string;
            var machineId = key.GetValue("machineId") as string;
            var version = key.GetValue("version") as string;
            // TryParse returns false for a null string, so a missing value lands here too. Values
            // written by WriteTrialStateRegistry use the round-trip "O" format, which parses back
            // here.
            if (!DateTimeOffset.TryParse(firstRunText, out var firstRun))
            {
                return null;
            }

            return ValidateTrialState(
                new TrialState
                {
                    FirstRunUtc = firstRun,
                    MachineId = machineId?.Trim() ?? string.Empty,
                    Version = version?.Trim() ?? TrialStateVersion
                },
                currentMachineId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rejects a null state, a default FirstRunUtc, a blank machine id, or a machine id that
    /// differs from the current one under exact ordinal comparison. A state carried over from
    /// another machine therefore counts as absent. An accepted state gets a trimmed or defaulted
    /// version, changing the object that was passed in.
    /// </summary>
    private static TrialState? ValidateTrialState(TrialState? state, string currentMachineId)
    {
        if (state is null || state.FirstRunUtc == default)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(state.MachineId))
        {
            return null;
        }

        if (!string.Equals(state.MachineId, currentMachineId, StringComparison.Ordinal))
        {
            return null;
        }

        state.Version = string.IsNullOrWhiteSpace(state.Version) ? TrialStateVersion : state.Version.Trim();
        return state;
    }

    /// <summary>
    /// Creates the directory if needed and overwrites the file. Errors are swallowed, so the caller
    /// carries on with the in-memory state.
    /// </summary>
    private static async Task WriteTrialStateFileAsync(string path, TrialState state, CancellationToken ct)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var payload = JsonSerializer.Serialize(state, JsonOptions);
            await File.WriteAllTextAsync(path, payload, ct).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writing under HKEY_LOCAL_MACHINE requires rights there. On failure the exception is
    /// swallowed, and the next read finds the registry state absent or unchanged.
    /// </summary>
    private static void WriteTrialStateRegistry(TrialState state)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(@"Software\PriviMex\ADTermPro", writable: true);
            if (key is null)
            {
                return;
            }

            key.SetValue("firstRunUtc", state.FirstRunUtc.ToString("O"), RegistryValueKind.String);
            key.SetValue("machineId", state.MachineId, RegistryValueKind.String);
            key.SetValue("version", state.Version, RegistryValueKind.String);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Produces a 64-character uppercase hex SHA-256 digest of the fingerprint text, so the raw
    /// identifier is never stored in trial state.
    /// </summary>
    private static string ComputeMachineId()
    {
        var raw = GetMachineFingerprintSource();
        var bytes = Encoding.UTF8.GetBytes(raw);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Prefers the Windows MachineGuid value, with a prefix that keeps this form distinct from the
    /// fallback format. If that value is missing or unreadable, it falls back to the machine name,
    /// OS version string and system directory joined with "|"; a change in any of those yields a
    /// different id.
    /// </summary>
    private static string GetMachineFingerprintSource()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var machineGuid = key?.GetValue("MachineGuid") as string;
            if (!string.IsNullOrWhiteSpace(machineGuid))
            {
                return "machine-guid:" + machineGuid.Trim();
            }
        }
        catch
        {
        }

        return string.Join("|",
            Environment.MachineName.Trim(),
            Environment.OSVersion.VersionString.Trim(),
            Environment.SystemDirectory.Trim());
    }
}
