/*
 * Finds expired, disabled user accounts under a configured cleanup OU and deletes them over LDAP,
 * with a read-only preview and a live step that rechecks each account first. PreviewAsync and the
 * non-live path of ExecuteAsync both page through the OU with DiscoverCleanupCandidates, where
 * MapCandidate decides eligibility from accountExpires plus a grace period in days. Live execution
 * instead takes the candidate list carried in the request, rereads each entry by distinguished
 * name in RevalidatePreflightCandidate, and deletes only those that still pass. Each public call
 * opens its own bound connection on a worker thread and disposes it when the work ends, and
 * progress messages go through Report to the optional IProgress sink.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ADTermPro.Models;

namespace ADTermPro.Services;

/// <summary>
/// Holds no mutable state; every helper is static and receives the connection as an argument, so
/// concurrent calls share only the directory context.
/// </summary>
public sealed class LdapCleanupExecutionService : ICleanupExecutionService
{
    /// <summary>
    /// Entries requested per page in the paged search; larger OUs are read in several round trips
    /// driven by the server's cookie.
    /// </summary>
    private const int PageSize = 500;
    /// <summary>
    /// Bit of userAccountControl tested both in the search filter and in MapCandidate's bit check,
    /// so the two stay in step through this one constant.
    /// </summary>
    private const int UserAccountControlDisabledFlag = 2;
    /// <summary>
    /// Source of bound connections and of the connection options that decide whether live changes
    /// are allowed.
    /// </summary>
    private readonly LdapDirectoryContext _directoryContext;

    public LdapCleanupExecutionService(LdapDirectoryContext directoryContext)
    {
        _directoryContext = directoryContext;
    }

    /// <summary>
    /// Read-only scan: nothing is deleted. The returned eligible list has the shape that a later
    /// live ExecuteAsync reads from request.PreflightCandidates.
    /// </summary>
    public Task<CleanupPreflightResult> PreviewAsync(
        CleanupRequest request,
        IProgress<ExecutionProgressUpdate>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Passing ct to Task.Run cancels a task that has not started yet; once running,
        // cancellation is seen only at the checks inside the discovery loop.
        return Task.Run(() =>
        {
            // The using declaration disposes the connection when the lambda returns or throws.
            using var connection = _directoryContext.CreateBoundConnection();
            Report(progress, "cleanup", "Preflight", ExecutionProgressStatus.Info, "Scanning cleanup OU for deletion candidates...");
            var candidates = DiscoverCleanupCandidates(connection, request, progress, ct);
            // Ineligible accounts are counted in ScannedAccountCount but not returned.
            var eligibleCandidates = candidates
                .Where(candidate => candidate.IsEligible)
                .Select(MapPreflightCandidate)
                .ToList();
            Report(
                progress,
                "cleanup",
                "Preflight",
                ExecutionProgressStatus.Info,
                $"Preflight finished. Scanned: {candidates.Count}. Eligible for deletion: {eligibleCandidates.Count}.");

            return new CleanupPreflightResult
            {
                Request = request,
                ScannedAccountCount = candidates.Count,
                EligibleCandidates = eligibleCandidates
            };
        }, ct);
    }

    /// <summary>
    /// Live mode acts only on the preflight list in the request; any other mode rediscovers
    /// candidates from the OU and runs them through DeleteAccount, which for DryRun only reports
    /// what would happen.
    /// </summary>
    public Task<CleanupExecutionResult> ExecuteAsync(
        CleanupRequest request,
        IProgress<ExecutionProgressUpdate>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Checked before Task.Run, so a live request over plain LDAP throws synchronously to the
        // caller instead of returning a faulted task, and no connection is opened.
        if (request.ExecutionMode == ExecutionMode.Live && !_directoryContext.ConnectionOptions.UseLdaps)
        {
            throw new InvalidOperationException(
                "Connected via LDAP (non-secure). Live directory changes require LDAPS.");
        }

        return Task.Run(() =>
        {
            using var connection = _directoryContext.CreateBoundConnection();

            if (request.ExecutionMode == ExecutionMode.Live)
            {
                return ExecuteBoundLiveCleanup(connection, request, progress, ct);
            }

            Report(progress, "cleanup", "Discover", ExecutionProgressStatus.Info, "Scanning cleanup OU...");
            var candidates = DiscoverCleanupCandidates(connection, request, progress, ct);
            // ToList forces every target to run here, while the connection is still open, rather
            // than later when the results are enumerated.
            var targetResults = candidates
                .Where(candidate => candidate.IsEligible)
                .Select(candidate => ExecuteCleanupTarget(connection, candidate, request.ExecutionMode, progress))
                .ToList();

            Report(
                progress,
                "cleanup",
                "Execution",
                ExecutionProgressStatus.Info,
                $"Cleanup finished. Scanned: {candidates.Count}. Eligible: {targetResults.Count}. Deleted: {targetResults.Count(result => result.WasDeleted)}. Dry-run skipped: {targetResults.Count(result => result.WasDeleteSkippedDryRun)}.");

            return new CleanupExecutionResult
            {
                Request = request,
                TargetResults = targetResults,
                ScannedAccountCount = candidates.Count
            };
        }, ct);
    }

    /// <summary>
    /// Requires a confirmed preflight: PreflightEligibleAccountCount must be set, even if to zero.
    /// Each preflight candidate is reread and handled one at a time; a cancellation between
    /// candidates throws and discards the collected results, while deletions already sent stay
    /// done.
    /// </summary>
    private static CleanupExecutionResult ExecuteBoundLiveCleanup(
        LdapConnection connection,
        CleanupRequest request,
        IProgress<ExecutionProgressUpdate>? progress,
        CancellationToken ct)
    {
        if (!request.PreflightEligibleAccountCount.HasValue)
        {
            throw new InvalidOperationException(
                "Live cleanup requires a confirmed preflight candidate set.");
        }

        Report(
            progress,
            "cleanup",
            "Revalidate",
            ExecutionProgressStatus.Info,
            $"Revalidating {request.PreflightCandidates.Count} preflight deletion candidate(s) before live cleanup...");

        var targetResults = new List<CleanupTargetResult>();
        foreach (var previewCandidate in request.PreflightCandidates)
        {
            ct.ThrowIfCancellationRequested();

            // Revalidation does not throw for a single account; failures come back as an
            // ineligible candidate, which ExecuteCleanupTarget then reports as skipped.
            var candidate = RevalidatePreflightCandidate(connection, previewCandidate, request);
            var targetResult = ExecuteCleanupTarget(connection, candidate, request.ExecutionMode, progress);
            targetResults.Add(targetResult);
        }

        // The live run scans nothing itself, so the reported count is the preview's, falling back
        // to the number of candidates carried over.
        var scannedAccountCount = request.PreflightScannedAccountCount ?? request.PreflightCandidates.Count;
        Report(
            progress,
            "cleanup",
            "Execution",
            ExecutionProgressStatus.Info,
            $"Cleanup finished. Previewed eligible: {request.PreflightEligibleAccountCount.Value}. Revalidated: {request.PreflightCandidates.Count}. Still eligible: {targetResults.Count(result => result.IsEligible)}. Deleted: {targetResults.Count(result => result.WasDeleted)}. Skipped: {targetResults.Count(result => !result.IsEligible)}.");

        return new CleanupExecutionResult
        {
            Request = request,
            TargetResults = targetResults,
            ScannedAccountCount = scannedAccountCount
        };
    }

    /// <summary>
    /// Pages through the cleanup OU and returns every matching user found, eligible or not,
    /// reporting each one as it is mapped. Throws when the OU setting is null or blank after
    /// trimming.
    /// </summary>
    private static List<CleanupCandidate> DiscoverCleanupCandidates(
        LdapConnection connection,
        CleanupRequest request,
        IProgress<ExecutionProgressUpdate>? progress,
        CancellationToken ct)
    {
        var cleanupOu = request.Configuration.CleanupOu?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(cleanupOu))
        {
            throw new InvalidOperationException("Cleanup OU is not configured.");
        }

        // Eligibility compares whole UTC days taken from the request time rather than the current
        // clock, so every account in one run, and any revalidation of the same request, is judged
        // against the same day.
        var nowUtcDate = request.RequestedAtUtc.UtcDateTime.Date;
        var candidates = new List<CleanupCandidate>();
        // An empty cookie asks the server for the first page; the server returns a non-empty
        // cookie while more pages remain and an empty one after the last.
        byte[] cookie = [];

        do
        {
            ct.ThrowIfCancellationRequested();

            // The filter uses the LDAP bitwise-AND matching rule, so only user objects with the
            // flag bit set in userAccountControl come back; the listed attributes are all
            // MapCandidate reads.
            var searchRequest = new SearchRequest(
                cleanupOu,
                $"(&(objectClass=user)(userAccountControl:1.2.840.113556.1.4.803:={UserAccountControlDisabledFlag}))",
                SearchScope.Subtree,
                "distinguishedName",
                "accountExpires",
                "displayName",
                "sAMAccountName",
                "userPrincipalName",
                "userAccountControl");
            // IsCritical makes the server reject the search rather than silently ignore paging if
            // it cannot honor the control.
            searchRequest.Controls.Add(new PageResultRequestControl(PageSize)
            {
                Cookie = cookie,
                IsCritical = true
            });

            var response = (SearchResponse)connection.SendRequest(searchRequest);
            foreach (SearchResultEntry entry in response.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var candidate = MapCandidate(entry, request.Configuration.CleanupThresholdDays, nowUtcDate);
                ReportCandidate(progress, candidate);
                candidates.Add(candidate);
            }

            // A response without a paging control is treated like the last page and ends the loop.
            cookie = response.Controls
                .OfType<PageResultResponseControl>()
                .FirstOrDefault()?.Cookie ?? [];
        }
        while (cookie.Length > 0);

        return candidates;
    }

    /// <summary>
    /// Eligibility is the expiration's calendar day plus the threshold, compared with the request
    /// day. Example: an account expiring on day D at 14:30 with a threshold of 30 becomes eligible
    /// from day D+30; a threshold of -5 is clamped to 0, so it is eligible from day D itself. An
    /// account with no usable expiration is never eligible.
    /// </summary>
    private static CleanupCandidate MapCandidate(SearchResultEntry entry, int cleanupThresholdDays, DateTime nowUtcDate)
    {
        var accountExpirationDateUtc = TryConvertAccountExpiration(
            TryReadLongAttribute(entry.Attributes, "accountExpires"));
        var eligibleOnUtc = accountExpirationDateUtc.HasValue
            ? accountExpirationDateUtc.Value.Date.AddDays(Math.Max(0, cleanupThresholdDays))
            : (DateTime?)null;
        var isEligible = eligibleOnUtc.HasValue && nowUtcDate >= eligibleOnUtc.Value;
        var userAccountControl = TryReadIntAttribute(entry.Attributes, "userAccountControl");
        // A missing or unparsable userAccountControl counts as disabled, matching the record
        // default; the OU search already required the bit, so this mostly matters during
        // revalidation.
        var isDisabled = !userAccountControl.HasValue || (userAccountControl.Value & UserAccountControlDisabledFlag) == UserAccountControlDisabledFlag;

        return new CleanupCandidate
        {
            DistinguishedName = entry.DistinguishedName?.Trim() ?? string.Empty,
            DisplayName = ReadSingleValueAttribute(entry.Attributes, "displayName"),
            Username = ReadSingleValueAttribute(entry.Attributes, "sAMAccountName"),
            UserPrincipalName = ReadSingleValueAttribute(entry.Attributes, "userPrincipalName"),
            AccountExpirationDateUtc = accountExpirationDateUtc,
            EligibleOnUtc = eligibleOnUtc,
            IsDisabled = isDisabled,
            IsEligible = isEligible
        };
    }

    /// <summary>
    /// Turns one candidate into a result: an ineligible one gets a single successful skip step with
    /// its reason, an eligible one gets exactly one delete step. Either way one progress update is
    /// sent.
    /// </summary>
    private static CleanupTargetResult ExecuteCleanupTarget(
        LdapConnection connection,
        CleanupCandidate candidate,
        ExecutionMode executionMode,
        IProgress<ExecutionProgressUpdate>? progress)
    {
        if (!candidate.IsEligible)
        {
            // The skip is marked successful so it is reported as a deliberate outcome; a generic
            // message is used when the candidate carries no reason.
            var skippedBecauseNotEligible = new CleanupStepResult
            {
                StepName = "Revalidate Candidate",
                IsSuccess = true,
                Summary = "Skipped - no longer eligible for cleanup.",
                Details = string.IsNullOrWhiteSpace(candidate.IneligibilityReason)
                    ? "The account was previewed, but did not pass final safety revalidation."
                    : candidate.IneligibilityReason
            };
            ReportStepResult(progress, BuildCleanupTargetLabel(candidate), skippedBecauseNotEligible);

            return new CleanupTargetResult
            {
                DistinguishedName = candidate.DistinguishedName,
                DisplayName = candidate.DisplayName,
                Username = candidate.Username,
                UserPrincipalName = candidate.UserPrincipalName,
                AccountExpirationDateUtc = candidate.AccountExpirationDateUtc,
                IsEligible = false,
                StepResults = [skippedBecauseNotEligible]
            };
        }

        // Delete failures arrive as a failed step rather than an exception, so one failing account
        // does not stop the ones after it.
        var stepResults = new List<CleanupStepResult>
        {
            DeleteAccount(connection, candidate.DistinguishedName, executionMode)
        };
        ReportStepResult(progress, BuildCleanupTargetLabel(candidate), stepResults[0]);

        return new CleanupTargetResult
        {
            DistinguishedName = candidate.DistinguishedName,
            DisplayName = candidate.DisplayName,
            Username = candidate.Username,
            UserPrincipalName = candidate.UserPrincipalName,
            AccountExpirationDateUtc = candidate.AccountExpirationDateUtc,
            IsEligible = true,
            StepResults = stepResults
        };
    }

    /// <summary>
    /// DryRun returns a skipped step without contacting the server. Otherwise one delete is sent
    /// for the distinguished name, and any exception, including a server refusal, becomes a failed
    /// step carrying the exception message.
    /// </summary>
    private static CleanupStepResult DeleteAccount(
        LdapConnection connection,
        string distinguishedName,
        ExecutionMode executionMode)
    {
        if (executionMode == ExecutionMode.DryRun)
        {
            return new CleanupStepResult
            {
                StepName = "Delete Account",
                IsSuccess = true,
                IsDryRunSkipped = true,
                Summary = "Delete skipped (Dry Run).",
                Details = $"The account would have been deleted: {distinguishedName}"
            };
        }

        try
        {
            // If the reply is not a DeleteResponse the cast throws, and that too ends in the catch
            // below as a failed step.
            _ = (DeleteResponse)connection.SendRequest(new DeleteRequest(distinguishedName));
            return new CleanupStepResult
            {
                StepName = "Delete Account",
                IsSuccess = true,
                Summary = "Account deleted.",
                Details = distinguishedName
            };
        }
        catch (Exception ex)
        {
            return new CleanupStepResult
            {
                StepName = "Delete Account",
                IsSuccess = false,
                Summary = "Delete account failed.",
                Details = ex.Message
            };
        }
    }

    /// <summary>
    /// Rereads one preflight account by its exact distinguished name and rebuilds its eligibility
    /// with the same rules as discovery. Every path returns a candidate; an unreadable or changed
    /// account comes back ineligible with a reason, so a failed check does not lead to a delete.
    /// </summary>
    private static CleanupCandidate RevalidatePreflightCandidate(
        LdapConnection connection,
        CleanupPreflightCandidate previewCandidate,
        CleanupRequest request)
    {
        var distinguishedName = previewCandidate.DistinguishedName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return MapSkippedCandidate(
                previewCandidate,
                "Skipped because the preflight candidate did not include a distinguished name.");
        }

        try
        {
            // Base scope reads only the named entry; the user class filter means a non-user object
            // at that name yields no entries and is treated as gone.
            var searchRequest = new SearchRequest(
                distinguishedName,
                "(objectClass=user)",
                SearchScope.Base,
                "distinguishedName",
                "accountExpires",
                "displayName",
                "sAMAccountName",
                "userPrincipalName",
                "userAccountControl");
            var response = (SearchResponse)connection.SendRequest(searchRequest);

            if (response.Entries.Count == 0)
            {
                return MapSkippedCandidate(
                    previewCandidate,
                    "Skipped because the account no longer exists.");
            }

            var currentCandidate = MapCandidate(
                response.Entries[0],
                request.Configuration.CleanupThresholdDays,
                request.RequestedAtUtc.UtcDateTime.Date);

            // The disabled check comes first so a re-enabled account is reported as such even when
            // its expiration still qualifies; the with expression keeps the freshly read fields.
            if (!currentCandidate.IsDisabled)
            {
                return currentCandidate with
                {
                    IsEligible = false,
                    IneligibilityReason = "Skipped because the account is no longer disabled."
                };
            }

            if (!currentCandidate.IsEligible)
            {
                // Tells a changed expiration apart from one that has been cleared.
                var reason = currentCandidate.AccountExpirationDateUtc.HasValue
                    ? $"Skipped because the account is no longer eligible. Account expiration: {currentCandidate.AccountExpirationDateUtc:yyyy-MM-dd HH:mm:ss 'UTC'}."
                    : "Skipped because the account is no longer eligible; account expiration is not set.";
                return currentCandidate with { IneligibilityReason = reason };
            }

            return currentCandidate;
        }
        catch (DirectoryOperationException ex) when (IsObjectNotFound(ex))
        {
            // NoSuchObject or InvalidDNSyntax means the name no longer resolves, so it is reported
            // like an empty search result.
            return MapSkippedCandidate(previewCandidate, "Skipped because the account no longer exists.");
        }
        catch (Exception ex)
        {
            // Any other failure, such as a lost connection, skips this account with the error text
            // instead of aborting the whole run.
            return MapSkippedCandidate(
                previewCandidate,
                "Skipped because final safety revalidation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// True only when the exception carries a response whose result code is one of the two
    /// not-found codes; a null response gives false.
    /// </summary>
    private static bool IsObjectNotFound(DirectoryOperationException ex)
    {
        return ex.Response?.ResultCode is ResultCode.NoSuchObject or ResultCode.InvalidDNSyntax;
    }

    /// <summary>
    /// Builds an ineligible candidate from preview data alone, used when the directory could not be
    /// read; IsDisabled keeps its default of true.
    /// </summary>
    private static CleanupCandidate MapSkippedCandidate(
        CleanupPreflightCandidate previewCandidate,
        string reason)
    {
        return new CleanupCandidate
        {
            DistinguishedName = previewCandidate.DistinguishedName,
            DisplayName = previewCandidate.DisplayName,
            Username = previewCandidate.Username,
            UserPrincipalName = previewCandidate.UserPrincipalName,
            AccountExpirationDateUtc = previewCandidate.AccountExpirationDateUtc,
            EligibleOnUtc = previewCandidate.EligibleOnUtc,
            IsEligible = false,
            IneligibilityReason = reason
        };
    }

    /// <summary>
    /// Returns null for a missing, empty or non-numeric value; the invariant culture keeps parsing
    /// independent of the machine's locale.
    /// </summary>
    private static long? TryReadLongAttribute(SearchResultAttributeCollection attributes, string attributeName)
    {
        var rawValue = ReadSingleValueAttribute(attributes, attributeName);
        return long.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Same rules as TryReadLongAttribute; a value beyond int range also yields null, which
    /// MapCandidate then treats as disabled.
    /// </summary>
    private static int? TryReadIntAttribute(SearchResultAttributeCollection attributes, string attributeName)
    {
        var rawValue = ReadSingleValueAttribute(attributes, attributeName);
        return int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// accountExpires holds a Windows file time; 0 and long.MaxValue both mean no expiration in
    /// Active Directory and map to null. Values FromFileTimeUtc rejects, such as negatives, also
    /// give null instead of throwing.
    /// </summary>
    private static DateTime? TryConvertAccountExpiration(long? accountExpires)
    {
        if (!accountExpires.HasValue || accountExpires.Value == 0 || accountExpires.Value == long.MaxValue)
        {
            return null;
        }

        try
        {
            return DateTime.FromFileTimeUtc(accountExpires.Value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads only the first value of a possibly multi-valued attribute, trimmed; an absent
    /// attribute or empty value list gives an empty string, never null.
    /// </summary>
    private static string ReadSingleValueAttribute(SearchResultAttributeCollection attributes, string attributeName)
    {
        if (!attributes.Contains(attributeName))
        {
            return string.Empty;
        }

        var values = attributes[attributeName];
        if (values is null || values.Count == 0)
        {
            return string.Empty;
        }

        return values[0]?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Returns early without a sink so the label and message are never built. Ineligible accounts
    /// get a reason that tells an unset expiration apart from a grace period that has not yet run
    /// out.
    /// </summary>
    private static void ReportCandidate(IProgress<ExecutionProgressUpdate>? progress, CleanupCandidate candidate)
    {
        if (progress is null)
        {
            return;
        }

        var label = BuildCleanupTargetLabel(candidate);
        if (candidate.IsEligible)
        {
            Report(progress, label, "Eligibility", ExecutionProgressStatus.Info, "Eligible for deletion.");
            return;
        }

        var reason = candidate.AccountExpirationDateUtc.HasValue
            ? $"Not yet eligible for cleanup. Account expiration: {candidate.AccountExpirationDateUtc:yyyy-MM-dd HH:mm:ss 'UTC'}."
            : "Not eligible for cleanup because account expiration is not set.";
        Report(progress, label, "Eligibility", ExecutionProgressStatus.Info, reason);
    }

    /// <summary>
    /// Central progress helper; a null sink turns every call into a no-op. Each update is stamped
    /// with the current UTC time, not the request time.
    /// </summary>
    private static void Report(
        IProgress<ExecutionProgressUpdate>? progress,
        string targetLabel,
        string stepName,
        ExecutionProgressStatus status,
        string message)
    {
        progress?.Report(new ExecutionProgressUpdate
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            TargetLabel = targetLabel,
            StepName = stepName,
            Status = status,
            Message = message
        });
    }

    private static void ReportStepResult(
        IProgress<ExecutionProgressUpdate>? progress,
        string targetLabel,
        CleanupStepResult result)
    {
        // Dry-run skips are checked first because they also have IsSuccess set and would otherwise
        // show as successes.
        var status = result.IsDryRunSkipped
            ? ExecutionProgressStatus.DryRun
            : result.IsSuccess
                ? ExecutionProgressStatus.Success
                : ExecutionProgressStatus.Error;

        Report(progress, targetLabel, result.StepName, status, result.Summary);
    }

    /// <summary>
    /// Picks the first non-blank name: display name, then sAMAccountName, then UPN, and the
    /// distinguished name as a last resort, which may itself be empty.
    /// </summary>
    private static string BuildCleanupTargetLabel(CleanupCandidate candidate)
    {
        if (!string.IsNullOrWhiteSpace(candidate.DisplayName))
        {
            return candidate.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(candidate.Username))
        {
            return candidate.Username;
        }

        if (!string.IsNullOrWhiteSpace(candidate.UserPrincipalName))
        {
            return candidate.UserPrincipalName;
        }

        return candidate.DistinguishedName;
    }

    /// <summary>
    /// Copies only identity and dates; eligibility and disabled state are dropped because a live
    /// run recomputes them from the directory.
    /// </summary>
    private static CleanupPreflightCandidate MapPreflightCandidate(CleanupCandidate candidate)
    {
        return new CleanupPreflightCandidate
        {
            DisplayName = candidate.DisplayName,
            Username = candidate.Username,
            UserPrincipalName = candidate.UserPrincipalName,
            DistinguishedName = candidate.DistinguishedName,
            AccountExpirationDateUtc = candidate.AccountExpirationDateUtc,
            EligibleOnUtc = candidate.EligibleOnUtc
        };
    }

    /// <summary>
    /// Working view of one account between search and action; as a record it allows the with
    /// expressions in revalidation to override eligibility while keeping the values read.
    /// </summary>
    private sealed record CleanupCandidate
    {
        public string DistinguishedName { get; init; } = string.Empty;

        public string DisplayName { get; init; } = string.Empty;

        public string Username { get; init; } = string.Empty;

        public string UserPrincipalName { get; init; } = string.Empty;

        public DateTime? AccountExpirationDateUtc { get; init; }

        public DateTime? EligibleOnUtc { get; init; }

        /// <summary>
        /// Defaults to true, so candidates built without a userAccountControl reading, as in
        /// MapSkippedCandidate, are not marked enabled.
        /// </summary>
        public bool IsDisabled { get; init; } = true;

        public bool IsEligible { get; init; }

        /// <summary>
        /// Empty unless set during revalidation; ExecuteCleanupTarget shows it in the skip step.
        /// </summary>
        public string IneligibilityReason { get; init; } = string.Empty;
    }
}
