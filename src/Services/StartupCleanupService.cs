/*
 * Runs the configured cleanup once at startup, as a dry run only, and records the outcome in the
 * activity log. A chain of gates must pass in order: the configuration loads, CleanupOnStartup is
 * set, the default cleanup profile resolves, licensing allows protected actions, a real cleanup
 * service exists, the OU and threshold are valid, and the mode is not Live. Each failed gate
 * writes an informational "not run" entry, except a disabled flag, which returns silently. A
 * completed run logs its result with per-target detail, and an exception logs a failure entry.
 */
namespace ADTermPro.Services;

public static class StartupCleanupService
{
    public static async Task RunIfConfiguredAsync(CancellationToken ct = default)
    {
        if (!TerminationConfigService.TryLoad(out var config, out var error))
        {
            AppendInfoActivity("invalid cleanup configuration", "Termination configuration could not be loaded. " + GetConciseErrorDetail(error), config);
            return;
        }

        // Cleanup being switched off is the normal case, so it returns without writing a log
        // entry.
        if (!config.CleanupOnStartup)
        {
            return;
        }

        var profileName = CleanupProfileService.LoadDefaultProfileName();
        if (!CleanupProfileService.TryGetProfile(profileName, out var cleanupProfile))
        {
            AppendInfoActivity("missing cleanup profile", "The active cleanup profile could not be resolved.", config, profileName);
            return;
        }

        // The profile's settings are applied over the base configuration. Every later check, and
        // the request itself, use this merged configuration.
        var effectiveConfig = CleanupProfileMapper.ApplyToConfig(config, cleanupProfile);
        // Reads the current licence status without refreshing it, unlike the on-demand guard used
        // for user actions.
        if (!AppServiceFactory.EffectiveLicenseStatus.AllowsProtectedActions)
        {
            AppendInfoActivity("licensing blocked", "Licensing does not currently allow protected actions.", effectiveConfig, cleanupProfile.ProfileName);
            return;
        }

        if (AppServiceFactory.CleanupExecutionService is UnavailableCleanupExecutionService)
        {
            AppendInfoActivity("cleanup service unavailable", BuildCleanupServiceUnavailableReason(), effectiveConfig, cleanupProfile.ProfileName);
            return;
        }

        if (!TryValidateCleanupConfiguration(effectiveConfig, out var reason))
        {
            AppendInfoActivity("invalid cleanup configuration", reason, effectiveConfig, cleanupProfile.ProfileName);
            return;
        }

        // Any mode other than Live goes ahead, so only Live is stopped here.
        if (effectiveConfig.ExecutionMode == Models.ExecutionMode.Live)
        {
            AppendInfoActivity(
                "live startup cleanup blocked for safety",
                "Live startup cleanup is blocked for safety. Automatic startup cleanup is Dry Run only.",
                effectiveConfig,
                cleanupProfile.ProfileName);
            return;
        }

        var request = new Models.CleanupRequest
        {
            ExecutionMode = effectiveConfig.ExecutionMode,
            Configuration = effectiveConfig.Clone(),
            RequestedBy = Environment.UserName,
            RequestedAtUtc = DateTimeOffset.UtcNow
        };

        try
        {
            // ConfigureAwait(false) is fine because the code that follows only writes log entries
            // and touches no UI.
            var result = await AppServiceFactory.CleanupExecutionService.ExecuteAsync(request, ct: ct).ConfigureAwait(false);
            AppendExecutionActivity(result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged as informational rather than as a failure.
            AppendInfoActivity("execution canceled", "Startup cleanup was canceled before execution completed.", effectiveConfig, cleanupProfile.ProfileName);
        }
        catch (Exception ex)
        {
            AppendFailureActivity("Startup cleanup execution failed. " + GetConciseErrorDetail(ex.Message), effectiveConfig, cleanupProfile.ProfileName);
        }
    }

    /// <summary>
    /// Returns false when the configuration cannot be loaded, not only when the flag is off.
    /// </summary>
    public static bool IsEnabledByConfig()
    {
        return TerminationConfigService.TryLoad(out var config, out _) && config.CleanupOnStartup;
    }

    /// <summary>
    /// A threshold of 0 passes. Only an empty OU or a negative number of days is rejected.
    /// </summary>
    private static bool TryValidateCleanupConfiguration(Models.TerminationConfig config, out string reason)
    {
        if (string.IsNullOrWhiteSpace(config.CleanupOu))
        {
            reason = "Cleanup OU is required.";
            return false;
        }

        if (config.CleanupThresholdDays < 0)
        {
            reason = "Cleanup threshold must be a non-negative whole number.";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Keeps the identity, timestamp, counts and execution data from the standard cleanup entry,
    /// but replaces its title, summary and details with startup-specific text.
    /// </summary>
    private static void AppendExecutionActivity(Models.CleanupExecutionResult result)
    {
        var entry = ExecutionActivityEntryFactory.CreateCleanupEntry(result);
        ActivityLogService.Append(new Models.ActivityEntry
        {
            Id = entry.Id,
            TimestampUtc = entry.TimestampUtc,
            ActivityType = entry.ActivityType,
            Title = BuildExecutionTitle(result),
            Summary = BuildExecutionSummary(result),
            Details = BuildExecutionDetails(result),
            PerformedBy = entry.PerformedBy,
            RelatedUserCount = entry.RelatedUserCount,
            TerminationMode = entry.TerminationMode,
            ExecutionData = entry.ExecutionData
        });
    }

    /// <summary>
    /// skipReason finishes the summary sentence. For example, "licensing blocked" gives "Startup
    /// cleanup did not run because licensing blocked.", while detail goes into the Reason line.
    /// </summary>
    private static void AppendInfoActivity(string skipReason, string detail, Models.TerminationConfig config, string? cleanupProfileName = null)
    {
        ActivityLogService.Append(new Models.ActivityEntry
        {
            ActivityType = Models.ActivityType.Cleanup,
            Title = "Startup cleanup not run",
            Summary = $"Startup cleanup did not run because {skipReason}.",
            Details = string.Join(Environment.NewLine,
                "Startup Cleanup",
                "Status: Info",
                $"Reason: {detail}",
                $"Evaluated By: {Environment.UserName}",
                $"Evaluated At (UTC): {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss 'UTC'}",
                $"Cleanup Profile: {DisplayValue(cleanupProfileName)}",
                $"Cleanup On Startup: {(config.CleanupOnStartup ? "Enabled" : "Disabled")}",
                $"Cleanup OU: {DisplayValue(config.CleanupOu)}",
                $"Cleanup Threshold Days: {config.CleanupThresholdDays}"),
            PerformedBy = Environment.UserName
        });
    }

    private static void AppendFailureActivity(string detail, Models.TerminationConfig config, string? cleanupProfileName = null)
    {
        ActivityLogService.Append(new Models.ActivityEntry
        {
            ActivityType = Models.ActivityType.Cleanup,
            Title = "Startup cleanup failed",
            Summary = "Startup cleanup did not complete successfully.",
            Details = string.Join(Environment.NewLine,
                "Startup Cleanup",
                "Status: Failed",
                $"Reason: {detail}",
                $"Requested By: {Environment.UserName}",
                $"Requested At (UTC): {DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss 'UTC'}",
                $"Cleanup Profile: {DisplayValue(cleanupProfileName)}",
                $"Cleanup OU: {DisplayValue(config.CleanupOu)}",
                $"Cleanup Threshold Days: {config.CleanupThresholdDays}"),
            PerformedBy = Environment.UserName
        });
    }

    /// <summary>
    /// Zero eligible accounts overrides every status. Otherwise the text depends on dry run versus
    /// other modes and on Success, CompletedWithIssues or any other status, which counts as failed.
    /// </summary>
    private static string BuildExecutionTitle(Models.CleanupExecutionResult result)
    {
        if (result.EligibleAccountCount == 0)
        {
            return "Startup cleanup found no eligible accounts";
        }

        return result.Request.ExecutionMode == Models.ExecutionMode.DryRun
            ? result.Status switch
            {
                Models.ExecutionResultStatus.Success => $"Startup cleanup dry run evaluated {result.EligibleAccountCount} eligible account(s)",
                Models.ExecutionResultStatus.CompletedWithIssues => $"Startup cleanup dry run partial failure for {result.EligibleAccountCount} eligible account(s)",
                _ => $"Startup cleanup dry run failed for {result.EligibleAccountCount} eligible account(s)"
            }
            : result.Status switch
            {
                Models.ExecutionResultStatus.Success => $"Startup cleanup deleted {result.DeletedAccountCount} account(s)",
                Models.ExecutionResultStatus.CompletedWithIssues => $"Startup cleanup partial failure for {result.EligibleAccountCount} eligible account(s)",
                _ => $"Startup cleanup failed for {result.EligibleAccountCount} eligible account(s)"
            };
    }

    /// <summary>
    /// The partial and failed counts come from the per-target statuses. For targets with Success,
    /// CompletedWithIssues and Failed, the summary shows "Partial failure: 1. Failed: 1."
    /// </summary>
    private static string BuildExecutionSummary(Models.CleanupExecutionResult result)
    {
        var partial = CountPartialCleanupTargets(result);
        var failed = CountFailedCleanupTargets(result);
        if (result.EligibleAccountCount == 0)
        {
            return $"Startup cleanup scanned {result.ScannedAccountCount} disabled account(s) and found no eligible accounts.";
        }

        return result.Request.ExecutionMode == Models.ExecutionMode.DryRun
            ? result.Status switch
            {
                Models.ExecutionResultStatus.Success => $"Startup cleanup dry run evaluated {result.EligibleAccountCount} eligible account(s). No directory writes were performed. Dry-run skipped deletes: {result.DryRunSkippedAccountCount}. Partial failure: {partial}. Failed: {failed}. Skipped: {result.SkippedAccountCount}.",
                Models.ExecutionResultStatus.CompletedWithIssues => $"Startup cleanup dry run partial failure. Dry-run skipped deletes: {result.DryRunSkippedAccountCount}. Partial failure: {partial}. Failed: {failed}. Skipped: {result.SkippedAccountCount}.",
                _ => $"Startup cleanup dry run failed for {result.EligibleAccountCount} eligible account(s). Completed: {result.CompletedAccountCount}. Partial failure: {partial}. Failed: {failed}. Skipped: {result.SkippedAccountCount}."
            }
            : result.Status switch
            {
                Models.ExecutionResultStatus.Success => $"Startup cleanup deleted {result.DeletedAccountCount} eligible account(s). Succeeded: {result.DeletedAccountCount}. Partial failure: {partial}. Failed: {failed}. Skipped: {result.SkippedAccountCount}.",
                Models.ExecutionResultStatus.CompletedWithIssues => $"Startup cleanup partial failure. Completed: {result.CompletedAccountCount}. Partial failure: {partial}. Failed: {failed}. Skipped: {result.SkippedAccountCount}.",
                _ => $"Startup cleanup failed for {result.EligibleAccountCount} eligible account(s). Succeeded: {result.DeletedAccountCount}. Partial failure: {partial}. Failed: {failed}. Skipped: {result.SkippedAccountCount}."
            };
    }

    /// <summary>
    /// Builds a fixed header of request and count lines, then one block per target listing its
    /// status, identity, optional UPN and expiration, and each step.
    /// </summary>
    private static string BuildExecutionDetails(Models.CleanupExecutionResult result)
    {
        var detailLines = new List<string>
        {
            "Startup Cleanup",
            $"Status: {GetCleanupStatusLabel(result)}",
            $"Execution Type: {result.Request.ExecutionMode.ToDisplayName()}",
            $"Requested By: {result.Request.RequestedBy}",
            $"Requested At (UTC): {result.Request.RequestedAtUtc:yyyy-MM-dd HH:mm:ss 'UTC'}",
            $"Cleanup OU: {DisplayValue(result.Request.Configuration.CleanupOu)}",
            $"Cleanup Threshold Days: {result.Request.Configuration.CleanupThresholdDays}",
            $"Scanned Accounts: {result.ScannedAccountCount}",
            $"Eligible Accounts: {result.EligibleAccountCount}",
            $"Succeeded: {result.DeletedAccountCount}",
            $"Dry Run Skipped Deletes: {result.DryRunSkippedAccountCount}",
            $"Partially Failed: {CountPartialCleanupTargets(result)}",
            $"Failed: {CountFailedCleanupTargets(result)}",
            $"Skipped: {result.SkippedAccountCount}",
            $"Summary: {result.Summary}",
            string.Empty,
            "Targets:"
        };

        // An empty target list still ends with a "- None" line, so the Targets heading is never
        // left bare.
        if (result.TargetResults.Count == 0)
        {
            detailLines.Add("- None");
            return string.Join(Environment.NewLine, detailLines);
        }

        foreach (var target in result.TargetResults)
        {
            // Without a username, the distinguished name alone labels the target.
            var label = string.IsNullOrWhiteSpace(target.Username)
                ? target.DistinguishedName
                : $"{target.Username} ({target.DistinguishedName})";
            detailLines.Add($"[{GetCleanupTargetStatusLabel(target)}] {label}");
            if (!string.IsNullOrWhiteSpace(target.UserPrincipalName))
            {
                detailLines.Add($"  UPN: {target.UserPrincipalName}");
            }

            if (target.AccountExpirationDateUtc.HasValue)
            {
                detailLines.Add($"  Account Expiration (UTC): {target.AccountExpirationDateUtc.Value:yyyy-MM-dd HH:mm:ss 'UTC'}");
            }

            foreach (var step in target.StepResults)
            {
                // The dry-run flag wins over the success flag, so a skipped step shows "DRY RUN"
                // even if IsSuccess is false.
                var statusToken = step.IsDryRunSkipped ? "DRY RUN" : step.IsSuccess ? "OK" : "FAIL";
                detailLines.Add($"  [{statusToken}] {step.StepName}");
                detailLines.Add($"    Summary: {step.Summary}");
                if (!string.IsNullOrWhiteSpace(step.Details))
                {
                    detailLines.Add($"    Details: {step.Details}");
                }
            }

            // A blank line separates target blocks, including one after the last target.
            detailLines.Add(string.Empty);
        }

        return string.Join(Environment.NewLine, detailLines);
    }

    private static int CountPartialCleanupTargets(Models.CleanupExecutionResult result)
    {
        return result.TargetResults.Count(target => target.Status == Models.ExecutionResultStatus.CompletedWithIssues);
    }

    private static int CountFailedCleanupTargets(Models.CleanupExecutionResult result)
    {
        return result.TargetResults.Count(target => target.Status == Models.ExecutionResultStatus.Failed);
    }

    /// <summary>
    /// Every status other than Success and CompletedWithIssues is shown as "Failed".
    /// </summary>
    private static string GetCleanupStatusLabel(Models.CleanupExecutionResult result)
    {
        return result.Status switch
        {
            Models.ExecutionResultStatus.Success => "Success",
            Models.ExecutionResultStatus.CompletedWithIssues => "Partial Failure",
            _ => "Failed"
        };
    }

    /// <summary>
    /// Same mapping as the overall label, in upper case for the per-target lines.
    /// </summary>
    private static string GetCleanupTargetStatusLabel(Models.CleanupTargetResult result)
    {
        return result.Status switch
        {
            Models.ExecutionResultStatus.Success => "SUCCESS",
            Models.ExecutionResultStatus.CompletedWithIssues => "PARTIAL FAILURE",
            _ => "FAILED"
        };
    }

    /// <summary>
    /// An offline directory is reported first, with the connection's last error appended when there
    /// is one. Otherwise the service simply was not set up.
    /// </summary>
    private static string BuildCleanupServiceUnavailableReason()
    {
        if (!AppServiceFactory.IsDirectoryOnline)
        {
            var lastError = AppServiceFactory.DirectoryConnectionManager.Current.LastError;
            return string.IsNullOrWhiteSpace(lastError)
                ? "Directory connection is offline."
                : $"Directory connection is offline. {lastError}";
        }

        return "Live cleanup service is not initialized.";
    }

    /// <summary>
    /// A blank message is replaced with generic guidance, so the Reason line is never empty.
    /// </summary>
    private static string GetConciseErrorDetail(string? message)
    {
        return string.IsNullOrWhiteSpace(message)
            ? "Check cleanup configuration and directory connectivity."
            : message.Trim();
    }

    /// <summary>
    /// Blank values show as "(not set)" so log lines never end after the colon.
    /// </summary>
    private static string DisplayValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "(not set)" : value;
    }
}
