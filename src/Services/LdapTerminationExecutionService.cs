/*
 * Carries out user terminations over LDAP, one target after another on a background task,
 * reporting progress and returning a result for every step of every target. Each target gets its
 * own bound connection. Its entry is read once into a mutable ResolvedUserState that the later
 * steps share: DisableAccount updates the cached userAccountControl, and MoveAccount rewrites the
 * current DN that later steps use. Delete mode sends one delete; otherwise the steps run in a
 * fixed order. The step methods catch their own errors and return failed results, so one failed
 * step does not stop the next. In Dry Run they still read but report the write instead of sending
 * it.
 */
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Text;
using ADTermPro.Models;

namespace ADTermPro.Services;

public sealed partial class LdapTerminationExecutionService : ITerminationExecutionService
{
    /// <summary>
    /// The disable bit of userAccountControl. OR-ing it in leaves every other flag as it was, so
    /// 512 becomes 514.
    /// </summary>
    private const int UserAccountControlDisabledFlag = 2;
    /// <summary>
    /// The number of member values asked for per ranged search, so the first request reads
    /// member;range=0-1499.
    /// </summary>
    private const int GroupMemberRangeWindowSize = 1500;

    /// <summary>
    /// Supplies the connection options checked for LDAPS and a freshly bound connection for each
    /// target.
    /// </summary>
    private readonly LdapDirectoryContext _directoryContext;

    public LdapTerminationExecutionService(LdapDirectoryContext directoryContext)
    {
        _directoryContext = directoryContext;
    }

    /// <summary>
    /// The LDAPS check runs synchronously, before any task starts, so a Live request over plain
    /// LDAP throws straight to the caller. Targets then run in sequence inside Task.Run, and all
    /// results come back together. If the token is already cancelled, Task.Run never starts the
    /// work. A cancellation between targets propagates out of the ToList, so results gathered for
    /// earlier targets are not returned.
    /// </summary>
    public Task<TerminationExecutionResult> ExecuteAsync(
        TerminationRequest request,
        IProgress<ExecutionProgressUpdate>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (request.ExecutionMode == ExecutionMode.Live && !_directoryContext.ConnectionOptions.UseLdaps)
        {
            throw new InvalidOperationException("Connected via LDAP (non-secure). Live directory changes require LDAPS.");
        }

        // Work runs off the calling thread. Progress goes through the IProgress instance, so the
        // caller decides which thread handles the updates.
        return Task.Run(() =>
        {
            Report(progress, "termination", "Execution", ExecutionProgressStatus.Info,
                $"Starting {request.Mode.ToDisplayName()} in {request.ExecutionMode.ToDisplayName()} for {request.Targets.Count} user(s).");

            // ToList forces each target to run here, in list order, before the finishing counts
            // are taken.
            var targetResults = request.Targets
                .Select(target => ExecuteTarget(request, target, progress, ct))
                .ToList();

            Report(progress, "termination", "Execution", ExecutionProgressStatus.Info,
                $"Execution finished. Succeeded: {targetResults.Count(target => target.IsSuccess)}. Failed: {targetResults.Count(target => !target.IsSuccess)}.");

            return new TerminationExecutionResult
            {
                Request = request,
                TargetResults = targetResults
            };
        }, ct);
    }

    /// <summary>
    /// Resolves the target on a new connection, then runs the steps for the chosen mode and reports
    /// each result as soon as it is added. The connection is disposed when the try block ends. An
    /// exception that escapes a step's own handling adds one failed entry after the steps already
    /// recorded. Cancellation is rethrown so that it ends the whole run.
    /// </summary>
    private TerminationTargetResult ExecuteTarget(
        TerminationRequest request,
        TerminationTarget target,
        IProgress<ExecutionProgressUpdate>? progress,
        CancellationToken ct)
    {
        // Checked only once, before the target starts. A target that has begun runs all its steps
        // even if cancellation is requested meanwhile.
        ct.ThrowIfCancellationRequested();

        var stepResults = new List<TerminationStepResult>();
        var targetLabel = BuildTargetLabel(target.DisplayName, target.Username);

        try
        {
            using var connection = _directoryContext.CreateBoundConnection();

            Report(progress, targetLabel, "Resolve Target", ExecutionProgressStatus.Info, "Resolving target...");

            // On failure no step touches the directory; every planned step is recorded as failed
            // with the resolution error.
            var resolved = ResolveTargetState(connection, target);
            if (!resolved.IsResolved)
            {
                Report(progress, targetLabel, "Resolve Target", ExecutionProgressStatus.Error, resolved.ResolutionError);
                return CreateUnresolvedTargetResult(request, target, resolved.ResolutionError);
            }

            Report(progress, targetLabel, "Resolve Target", ExecutionProgressStatus.Success, "Target resolved.");

            // Delete mode skips every other step, including disable and group handling, because
            // the object itself is removed.
            if (request.Mode == TerminationMode.DeleteImmediately)
            {
                stepResults.Add(DeleteAccount(connection, resolved.CurrentDistinguishedName, request.ExecutionMode));
                ReportStepResult(progress, targetLabel, stepResults[^1]);
                return new TerminationTargetResult
                {
                    Target = target,
                    StepResults = stepResults
                };
            }

            stepResults.Add(DisableAccount(connection, resolved, request.ExecutionMode));
            ReportStepResult(progress, targetLabel, stepResults[^1]);

            // Uses the DN resolved before any move, so accountExpires is written to the object at
            // its original location.
            stepResults.Add(ApplyCleanupEligibility(connection, resolved, request.Configuration, request.ExecutionMode));
            ReportStepResult(progress, targetLabel, stepResults[^1]);

            // The template's tokens are resolved with the cleanup threshold before the write. That
            // call sits outside UpdateAttributeValue's try, so an exception from it reaches the
            // outer catch.
            if (request.Configuration.EnableDescriptionUpdate)
            {
                var descriptionValue = TerminationTokenService.ResolveTokens(request.Configuration.DescriptionTemplate, request.Configuration.CleanupThresholdDays);
                stepResults.Add(UpdateAttributeValue(connection, resolved.CurrentDistinguishedName, "description", descriptionValue, "Update Description", request.ExecutionMode));
                ReportStepResult(progress, targetLabel, stepResults[^1]);
            }

            if (request.Configuration.EnableJobTitleUpdate)
            {
                stepResults.Add(UpdateAttributeValue(connection, resolved.CurrentDistinguishedName, "title", request.Configuration.ReplacementJobTitle, "Update Job Title", request.ExecutionMode));
                ReportStepResult(progress, targetLabel, stepResults[^1]);
            }

            // Group handling runs before the move, so at this point the original and current DNs
            // are equal when the user's membership values are matched.
            stepResults.Add(ApplyGroupHandling(connection, request.Configuration, resolved, request.ExecutionMode));
            ReportStepResult(progress, targetLabel, stepResults[^1]);

            // A successful move replaces CurrentDistinguishedName, so attribute handling below
            // works on the object's new location.
            stepResults.Add(MoveAccount(connection, request.Configuration, resolved, request.ExecutionMode));
            ReportStepResult(progress, targetLabel, stepResults[^1]);

            stepResults.Add(ApplyAttributeHandling(connection, request.Configuration, resolved.CurrentDistinguishedName, request.ExecutionMode));
            ReportStepResult(progress, targetLabel, stepResults[^1]);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is not turned into a failed step result.
            throw;
        }
        catch (Exception ex)
        {
            // The step is named after the mode's first step, whichever step threw. Steps recorded
            // earlier stay in the list ahead of this entry.
            stepResults.Add(new TerminationStepResult
            {
                StepName = request.Mode == TerminationMode.DeleteImmediately ? "Delete Account" : "Disable Account",
                IsSuccess = false,
                Summary = "Termination execution failed before all steps could complete.",
                Details = ex.Message
            });
            ReportStepResult(progress, targetLabel, stepResults[^1]);
        }

        return new TerminationTargetResult
        {
            Target = target,
            StepResults = stepResults
        };
    }

    private ResolvedUserState ResolveTargetState(LdapConnection connection, TerminationTarget target)
    {
        return ReadUserState(connection, target.DistinguishedName);
    }

    /// <summary>
    /// Reads the object with a base-scope search for only the three attributes the steps need. A
    /// blank DN, an empty response or any exception becomes an unresolved state whose error text is
    /// shown to the user. IsResolved stays false in every failure path.
    /// </summary>
    private static ResolvedUserState ReadUserState(LdapConnection connection, string distinguishedName)
    {
        var normalizedDn = distinguishedName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedDn))
        {
            return new ResolvedUserState
            {
                ResolutionError = "Target distinguished name is missing."
            };
        }

        try
        {
            // A base scope with the (objectClass=*) filter matches exactly the named object,
            // whatever its class.
            var request = new SearchRequest(
                normalizedDn,
                "(objectClass=*)",
                SearchScope.Base,
                "distinguishedName", "userAccountControl", "memberOf");

            var response = (SearchResponse)connection.SendRequest(request);
            if (response.Entries.Count == 0)
            {
                return new ResolvedUserState
                {
                    ResolutionError = "Target could not be resolved from the selected directory object. Please re-search and reselect the user."
                };
            }

            return MapResolvedUserState(response.Entries[0]);
        }
        catch (Exception ex)
        {
            return new ResolvedUserState
            {
                ResolutionError = "Target could not be resolved from the selected directory object. Please re-search and reselect the user. "
                    + ex.Message
            };
        }
    }

    /// <summary>
    /// Both DNs are set from the DN the server returned, not the caller's input. userAccountControl
    /// is null when it is missing or not an integer, and DisableAccount then fails. memberOf keeps
    /// only values that look like DNs, deduplicated without regard to case.
    /// </summary>
    private static ResolvedUserState MapResolvedUserState(SearchResultEntry entry)
    {
        var resolvedDn = entry.DistinguishedName?.Trim() ?? string.Empty;
        return new ResolvedUserState
        {
            IsResolved = true,
            OriginalDistinguishedName = resolvedDn,
            CurrentDistinguishedName = resolvedDn,
            UserAccountControl = TryReadIntAttribute(entry.Attributes, "userAccountControl"),
            MemberOf = ReadMemberOfAttributeValues(entry.Attributes, "memberOf")
        };
    }

    /// <summary>
    /// Builds one failed result per step the mode would have run: one step for delete, seven
    /// otherwise. The steps are listed whether or not the configuration would enable them.
    /// </summary>
    private static TerminationTargetResult CreateUnresolvedTargetResult(
        TerminationRequest request,
        TerminationTarget target,
        string details)
    {
        var stepNames = request.Mode == TerminationMode.DeleteImmediately
            ? new[] { "Delete Account" }
            : new[] { "Disable Account", "Mark Cleanup Eligible", "Move Account", "Update Description", "Update Job Title", "Group Handling", "Attribute Handling" };

        return new TerminationTargetResult
        {
            Target = target,
            StepResults = stepNames.Select(stepName => new TerminationStepResult
            {
                StepName = stepName,
                IsSuccess = false,
                Summary = "Target could not be resolved from the selected directory object.",
                Details = details
            }).ToList()
        };
    }

    /// <summary>
    /// Computes the disabled value by setting bit 2. If the bit is already set (for example 514
    /// stays 514), it returns success without writing, even in Dry Run. Otherwise it writes the new
    /// value as invariant-culture text and updates the cached value to match.
    /// </summary>
    private static TerminationStepResult DisableAccount(
        LdapConnection connection,
        ResolvedUserState resolved,
        ExecutionMode executionMode)
    {
        if (resolved.UserAccountControl is null)
        {
            return new TerminationStepResult
            {
                StepName = "Disable Account",
                IsSuccess = false,
                Summary = "Account disable failed because userAccountControl could not be read.",
                Details = "The current userAccountControl attribute was unavailable."
            };
        }

        try
        {
            var currentValue = resolved.UserAccountControl.Value;
            // Example: 66048 | 2 gives 66050, so only the disable bit changes.
            var disabledValue = currentValue | UserAccountControlDisabledFlag;

            if (disabledValue == currentValue)
            {
                return new TerminationStepResult
                {
                    StepName = "Disable Account",
                    IsSuccess = true,
                    Summary = "Account was already disabled.",
                    Details = $"userAccountControl remained {currentValue}."
                };
            }

            if (executionMode is ExecutionMode.DryRun)
            {
                return DryRunSkipped("Disable Account", "Disable account skipped (Dry Run).", $"userAccountControl would be updated from {currentValue} to {disabledValue}.");
            }

            ReplaceAttributeValue(connection, resolved.CurrentDistinguishedName, "userAccountControl", disabledValue.ToString(CultureInfo.InvariantCulture));
            resolved.UserAccountControl = disabledValue;

            return new TerminationStepResult
            {
                StepName = "Disable Account",
                IsSuccess = true,
                Summary = "Account disabled.",
                Details = $"userAccountControl updated from {currentValue} to {disabledValue}."
            };
        }
        catch (Exception ex)
        {
            return Failure("Disable Account", "Account disable failed.", ex);
        }
    }

    /// <summary>
    /// Sets accountExpires to the last tick of the termination day, converted to UTC. When the
    /// profile does not enable this, the step reports success and leaves the attribute alone.
    /// </summary>
    private static TerminationStepResult ApplyCleanupEligibility(
        LdapConnection connection,
        ResolvedUserState resolved,
        TerminationConfig config,
        ExecutionMode executionMode)
    {
        if (!config.MakeAccountEligibleForCleanup)
        {
            return new TerminationStepResult
            {
                StepName = "Mark Cleanup Eligible",
                IsSuccess = true,
                Summary = "Cleanup eligibility not enabled for this termination profile.",
                Details = "accountExpires was left unchanged."
            };
        }

        try
        {
            var terminationDate = TerminationTokenService.GetTerminationDate();
            // Adding a day and subtracting one tick gives the last instant of that day: midnight
            // of the 10th becomes 23:59:59.9999999 on the 10th.
            var cleanupExpiration = terminationDate.AddDays(1).AddTicks(-1);
            // ConvertTimeToUtc treats a Local or Unspecified value as local time; the file-time
            // text is then the number of 100-nanosecond intervals since 1601 UTC.
            var cleanupExpirationUtc = TimeZoneInfo.ConvertTimeToUtc(cleanupExpiration);
            var fileTimeValue = cleanupExpirationUtc.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture);

            if (executionMode is ExecutionMode.DryRun)
            {
                return DryRunSkipped(
                    "Mark Cleanup Eligible",
                    "Cleanup eligibility step skipped (Dry Run).",
                    $"accountExpires would be set using UTC file time for {cleanupExpirationUtc:O}.");
            }

            ReplaceAttributeValue(connection, resolved.CurrentDistinguishedName, "accountExpires", fileTimeValue);

            return new TerminationStepResult
            {
                StepName = "Mark Cleanup Eligible",
                IsSuccess = true,
                Summary = $"Account marked eligible for cleanup on {terminationDate:MM/dd/yyyy}.",
                Details = $"accountExpires set using UTC file time for {cleanupExpirationUtc:O}."
            };
        }
        catch (Exception ex)
        {
            return Failure("Mark Cleanup Eligible", "Marking the account eligible for cleanup failed.", ex);
        }
    }

    /// <summary>
    /// Moves the user under the configured disabled OU with a ModifyDN request that keeps the
    /// object's RDN. A blank OU or an OU that cannot be found is a failure. If the account already
    /// sits directly under that OU, the step succeeds without a write. Any LDAP error is caught and
    /// reported as a failed move.
    /// </summary>
    private static TerminationStepResult MoveAccount(
        LdapConnection connection,
        TerminationConfig config,
        ResolvedUserState resolved,
        ExecutionMode executionMode)
    {
        var targetOu = config.DisabledOu?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(targetOu))
        {
            return new TerminationStepResult
            {
                StepName = "Move Account",
                IsSuccess = false,
                Summary = "Move failed because Disabled Users OU is not configured.",
                Details = "DisabledOu is blank."
            };
        }

        try
        {
            // This read runs in Dry Run as well, so a preview also checks that the OU is
            // reachable.
            if (!DirectoryObjectExists(connection, targetOu))
            {
                return new TerminationStepResult
                {
                    StepName = "Move Account",
                    IsSuccess = false,
                    Summary = "Move failed because the target Disabled Users OU could not be found.",
                    Details = targetOu
                };
            }

            var currentParent = GetParentDn(resolved.CurrentDistinguishedName);
            // A plain ordinal comparison that ignores case, not a DN comparison. "OU=Off,DC=x" and
            // "ou=off,dc=x" match, but the same DN written with a space after a comma does not.
            if (string.Equals(currentParent, targetOu, StringComparison.OrdinalIgnoreCase))
            {
                return new TerminationStepResult
                {
                    StepName = "Move Account",
                    IsSuccess = true,
                    Summary = $"Account is already in {OrganizationalUnitDisplayService.ToFriendlyPath(targetOu)}.",
                    Details = resolved.CurrentDistinguishedName
                };
            }

            // Example: "CN=Lab\, Test,OU=Staff,DC=corp" gives the RDN "CN=Lab\, Test", because the
            // escaped comma is not treated as a separator.
            var relativeDistinguishedName = GetRdn(resolved.CurrentDistinguishedName);
            if (executionMode is ExecutionMode.DryRun)
            {
                return DryRunSkipped("Move Account", "Move account skipped (Dry Run).", $"The account would be moved to {OrganizationalUnitDisplayService.ToFriendlyPath(targetOu)}.");
            }

            var modifyDnRequest = new ModifyDNRequest(resolved.CurrentDistinguishedName, targetOu, relativeDistinguishedName);
            _ = (ModifyDNResponse)connection.SendRequest(modifyDnRequest);
            // The new DN is composed locally from the RDN and the trimmed OU, not read back from
            // the server.
            resolved.CurrentDistinguishedName = $"{relativeDistinguishedName},{targetOu}";

            return new TerminationStepResult
            {
                StepName = "Move Account",
                IsSuccess = true,
                Summary = $"Account moved to {OrganizationalUnitDisplayService.ToFriendlyPath(targetOu)}.",
                Details = resolved.CurrentDistinguishedName
            };
        }
        catch (Exception ex)
        {
            return Failure("Move Account", "Move to Disabled Users OU failed.", ex);
        }
    }

    /// <summary>
    /// Replaces one attribute with a single value. Dry Run returns before any request is sent, and
    /// a rejected write is caught and returned as a failure named after the step.
    /// </summary>
    private static TerminationStepResult UpdateAttributeValue(
        LdapConnection connection,
        string distinguishedName,
        string attributeName,
        string value,
        string stepName,
        ExecutionMode executionMode)
    {
        try
        {
            if (executionMode is ExecutionMode.DryRun)
            {
                return DryRunSkipped(stepName, $"{stepName} skipped (Dry Run).", $"{attributeName} would be set to: {value}");
            }

            ReplaceAttributeValue(connection, distinguishedName, attributeName, value);

            return new TerminationStepResult
            {
                StepName = stepName,
                IsSuccess = true,
                Summary = $"{stepName} succeeded.",
                Details = $"{attributeName} set to: {value}"
            };
        }
        catch (Exception ex)
        {
            return Failure(stepName, $"{stepName} failed.", ex);
        }
    }

    /// <summary>
    /// Chooses which current memberships to remove under the configured mode, then removes them one
    /// group at a time. Groups whose memberOf DN could not be read as a group are never removed and
    /// are listed as skipped. The Domain Users group, matched by name, is never in the candidate
    /// list. Per-group outcomes are sorted into removed, skipped and failed. The step fails when at
    /// least one group failed, but every candidate is still tried.
    /// </summary>
    private static TerminationStepResult ApplyGroupHandling(
        LdapConnection connection,
        TerminationConfig config,
        ResolvedUserState resolved,
        ExecutionMode executionMode)
    {
        if (config.GroupHandlingMode is GroupHandlingMode.ClearNone)
        {
            return new TerminationStepResult
            {
                StepName = "Group Handling",
                IsSuccess = true,
                Summary = "Group handling skipped because Clear None is configured.",
                Details = "No group memberships were modified."
            };
        }

        try
        {
            var currentGroups = ReadCurrentGroups(connection, resolved.MemberOf);
            var unresolvedCurrentGroups = currentGroups.Where(group => !group.IsResolvable).ToList();
            var currentRemovableGroups = currentGroups
                .Where(group => group.IsResolvable && !MatchesGroupIdentity(group, TerminationConfigService.DomainUsersGroupName))
                .ToList();
            // ClearAllExcept keeps groups that match any configured entry, and ClearOnly removes
            // only those. Any other mode yields an empty list, so nothing is removed.
            var removableGroups = config.GroupHandlingMode switch
            {
                GroupHandlingMode.ClearAll => currentRemovableGroups,
                GroupHandlingMode.ClearAllExcept => currentRemovableGroups
                    .Where(group => !config.ManagedGroupEntries.Any(entry => MatchesGroupIdentity(group, entry)))
                    .ToList(),
                GroupHandlingMode.ClearOnly => currentRemovableGroups
                    .Where(group => config.ManagedGroupEntries.Any(entry => MatchesGroupIdentity(group, entry)))
                    .ToList(),
                _ => []
            };

            if (executionMode is ExecutionMode.DryRun)
            {
                // Unresolvable groups alone are enough to produce the skipped preview, so their
                // diagnostics are shown even when nothing would be removed.
                return removableGroups.Count == 0 && unresolvedCurrentGroups.Count == 0
                    ? new TerminationStepResult
                    {
                        StepName = "Group Handling",
                        IsSuccess = true,
                        Summary = "No group memberships required removal.",
                        Details = "No removable group memberships matched the configured policy."
                    }
                    : DryRunSkipped(
                    "Group Handling",
                    $"Group handling skipped (Dry Run). {removableGroups.Count} group membership(s) would be removed.",
                    BuildGroupHandlingDetails(
                        null,
                        removableGroups.Select(group => group.DisplayName).ToList(),
                        unresolvedCurrentGroups.Select(FormatUnresolvedGroupDiagnostic).ToList()));
            }

            var removed = new List<string>();
            var skipped = unresolvedCurrentGroups.Select(FormatUnresolvedGroupDiagnostic).ToList();
            var failures = new List<string>();
            // Both DNs are passed to each removal so the user's entry in the group can be matched
            // under either spelling.
            var originalUserDn = resolved.OriginalDistinguishedName;
            var currentUserDn = resolved.CurrentDistinguishedName;

            foreach (var group in removableGroups)
            {
                var removalOutcome = RemoveUserFromGroup(connection, group, originalUserDn, currentUserDn);
                switch (removalOutcome.Status)
                {
                    case GroupRemovalStatus.Removed:
                        removed.Add(FormatGroupRemovalDiagnostic(group, removalOutcome));
                        break;
                    case GroupRemovalStatus.AlreadyAbsent:
                    case GroupRemovalStatus.Skipped:
                        skipped.Add(FormatGroupRemovalDiagnostic(group, removalOutcome));
                        break;
                    default:
                        failures.Add(FormatGroupRemovalDiagnostic(group, removalOutcome));
                        break;
                }
            }

            if (failures.Count > 0)
            {
                return new TerminationStepResult
                {
                    StepName = "Group Handling",
                    IsSuccess = false,
                    Summary = $"Group handling completed with {failures.Count} failure(s).",
                    Details = BuildGroupHandlingDetails(null, removed, skipped, failures)
                };
            }

            return new TerminationStepResult
            {
                StepName = "Group Handling",
                IsSuccess = true,
                Summary = removed.Count == 0
                    ? removableGroups.Count == 0 ? "No group memberships required removal." : "No group memberships required changes."
                    : $"Removed {removed.Count} group membership(s).",
                Details = BuildGroupHandlingDetails(
                    removableGroups.Count == 0 ? "No removable group memberships matched the configured policy." : null,
                    removed,
                    skipped,
                    failures)
            };
        }
        catch (Exception ex)
        {
            return Failure("Group Handling", "Group handling failed.", ex);
        }
    }

    /// <summary>
    /// Sends a plain delete for the object at the given DN. In Dry Run no request is made and the
    /// DN is only echoed in the result.
    /// </summary>
    private static TerminationStepResult DeleteAccount(
        LdapConnection connection,
        string distinguishedName,
        ExecutionMode executionMode)
    {
        if (executionMode is ExecutionMode.DryRun)
        {
            return new TerminationStepResult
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
            var request = new DeleteRequest(distinguishedName);
            _ = (DeleteResponse)connection.SendRequest(request);

            return new TerminationStepResult
            {
                StepName = "Delete Account",
                IsSuccess = true,
                Summary = "Account deleted.",
                Details = distinguishedName
            };
        }
        catch (Exception ex)
        {
            return Failure("Delete Account", "Delete account failed.", ex);
        }
    }

    /// <summary>
    /// Looks up each memberOf DN with a base search filtered to objectClass=group and returns one
    /// entry per input DN, in input order. Malformed DNs, DNs that match no group and lookups that
    /// throw are kept as unresolvable entries with a reason, so they can be reported rather than
    /// removed.
    /// </summary>
    private static IReadOnlyList<GroupMembershipInfo> ReadCurrentGroups(
        LdapConnection connection,
        IReadOnlyList<string> memberOfDns)
    {
        var groups = new List<GroupMembershipInfo>();

        foreach (var groupDn in memberOfDns)
        {
            if (!IsValidDistinguishedNameValue(groupDn))
            {
                groups.Add(new GroupMembershipInfo
                {
                    DistinguishedName = groupDn,
                    DisplayName = groupDn,
                    IsResolvable = false,
                    ResolutionFailureMessage = "memberOf value was not a valid distinguished name string."
                });
                continue;
            }

            try
            {
                var request = new SearchRequest(
                    groupDn,
                    "(objectClass=group)",
                    SearchScope.Base,
                    "distinguishedName", "cn", "name", "displayName", "sAMAccountName");

                var response = (SearchResponse)connection.SendRequest(request);
                if (response.Entries.Count == 0)
                {
                    groups.Add(new GroupMembershipInfo
                    {
                        DistinguishedName = groupDn,
                        DisplayName = groupDn,
                        IsResolvable = false,
                        ResolutionFailureMessage = "memberOf DN did not resolve to a group object."
                    });
                    continue;
                }

                var entry = response.Entries[0];
                // DisplayName comes from the displayName attribute and can be empty for a resolved
                // group; the other three names are still read and are used for policy matching.
                groups.Add(new GroupMembershipInfo
                {
                    DistinguishedName = groupDn,
                    DisplayName = ReadSingleValueAttribute(entry.Attributes, "displayName"),
                    CommonName = ReadSingleValueAttribute(entry.Attributes, "cn"),
                    Name = ReadSingleValueAttribute(entry.Attributes, "name"),
                    SamAccountName = ReadSingleValueAttribute(entry.Attributes, "sAMAccountName"),
                    IsResolvable = true,
                });
            }
            catch (Exception ex)
            {
                groups.Add(new GroupMembershipInfo
                {
                    DistinguishedName = groupDn,
                    DisplayName = groupDn,
                    CommonName = string.Empty,
                    Name = string.Empty,
                    SamAccountName = string.Empty,
                    IsResolvable = false,
                    ResolutionFailureMessage = $"memberOf DN could not be resolved as a group and was skipped: {ex.Message}"
                });
            }
        }

        return groups;
    }

    /// <summary>
    /// A configured entry matches when its trimmed text equals the group's display name, cn, name
    /// or sAMAccountName, ignoring case. Example: " Sales " matches a group whose sAMAccountName is
    /// "sales". A blank entry matches nothing, and empty group fields never equal a non-blank
    /// entry.
    /// </summary>
    private static bool MatchesGroupIdentity(GroupMembershipInfo group, string configuredEntry)
    {
        var normalizedEntry = configuredEntry?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedEntry))
        {
            return false;
        }

        return string.Equals(group.DisplayName, normalizedEntry, StringComparison.OrdinalIgnoreCase)
            || string.Equals(group.CommonName, normalizedEntry, StringComparison.OrdinalIgnoreCase)
            || string.Equals(group.Name, normalizedEntry, StringComparison.OrdinalIgnoreCase)
            || string.Equals(group.SamAccountName, normalizedEntry, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the attribute's values with exactly one value. A server error result is thrown by
    /// SendRequest, which is why callers wrap this in their own try.
    /// </summary>
    private static void ReplaceAttributeValue(LdapConnection connection, string distinguishedName, string attributeName, string value)
    {
        var attributeModification = new DirectoryAttributeModification
        {
            Name = attributeName,
            Operation = DirectoryAttributeOperation.Replace
        };
        attributeModification.Add(value);

        var request = new ModifyRequest(distinguishedName, attributeModification);
        _ = (ModifyResponse)connection.SendRequest(request);
    }

    /// <summary>
    /// A Delete modification that carries no values removes the whole attribute, whatever values it
    /// holds.
    /// </summary>
    private static void DeleteAttribute(LdapConnection connection, string distinguishedName, string attributeName)
    {
        var attributeModification = new DirectoryAttributeModification
        {
            Name = attributeName,
            Operation = DirectoryAttributeOperation.Delete
        };

        var request = new ModifyRequest(distinguishedName, attributeModification);
        _ = (ModifyResponse)connection.SendRequest(request);
    }

    /// <summary>
    /// Reads a group's member attribute in ranges of 1500 until the server marks the last range.
    /// Each range's values are collected, then reduced to DN-like values with case-insensitive
    /// duplicates dropped (the first one is kept). Example: 3200 members come back as 0-1499,
    /// 1500-2999 and 3000-*, so three searches are made.
    /// </summary>
    private static IReadOnlyList<GroupMemberValue> ReadGroupMemberValues(LdapConnection connection, string groupDn)
    {
        var groupValues = new List<GroupMemberValue>();
        var rangeStart = 0;

        while (true)
        {
            var request = new SearchRequest(
                groupDn,
                "(objectClass=group)",
                SearchScope.Base,
                $"member;range={rangeStart}-{rangeStart + GroupMemberRangeWindowSize - 1}");

            var response = (SearchResponse)connection.SendRequest(request);
            if (response.Entries.Count == 0)
            {
                break;
            }

            var entry = response.Entries[0];
            // The server names the returned attribute after the range it actually sent, such as
            // member;range=0-1499, or returns plain member when all values fit. The name found
            // here drives both reading and paging.
            var attributeName = entry.Attributes.AttributeNames
                .Cast<string>()
                .FirstOrDefault(attribute => attribute.StartsWith("member;range=", StringComparison.OrdinalIgnoreCase))
                ?? (entry.Attributes.Contains("member") ? "member" : null);

            if (string.IsNullOrWhiteSpace(attributeName))
            {
                break;
            }

            groupValues.AddRange(ReadMemberAttributeValues(entry.Attributes, attributeName));
            if (!TryGetNextMemberRangeStart(attributeName, out var nextRangeStart))
            {
                break;
            }

            // The next start comes from the server's upper bound, not the requested one, so a
            // server returning smaller pages is still read without gaps.
            rangeStart = nextRangeStart;
        }

        return groupValues
            .Where(value => IsValidDistinguishedNameValue(value.DistinguishedName))
            .GroupBy(value => value.DistinguishedName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Turns one ranged member attribute into GroupMemberValue records, keeping the source type,
    /// whether bytes were decoded and the range text, e.g. "0-1499". Values that cannot be read as
    /// DN-like text are dropped silently.
    /// </summary>
    private static IReadOnlyList<GroupMemberValue> ReadMemberAttributeValues(
        SearchResultAttributeCollection attributes,
        string attributeName)
    {
        if (!attributes.Contains(attributeName))
        {
            return [];
        }

        var attribute = attributes[attributeName];
        if (attribute is null || attribute.Count == 0)
        {
            return [];
        }

        var values = new List<GroupMemberValue>();
        var rangeLabel = attributeName.StartsWith("member;range=", StringComparison.OrdinalIgnoreCase)
            ? attributeName["member;range=".Length..]
            : string.Empty;

        foreach (var candidate in attribute)
        {
            if (!TryNormalizeMemberValue(candidate, out var normalizedDn, out var sourceClrType, out var wasNormalized))
            {
                continue;
            }

            if (!IsValidDistinguishedNameValue(normalizedDn))
            {
                continue;
            }

            values.Add(new GroupMemberValue
            {
                DistinguishedName = normalizedDn,
                SourceClrType = sourceClrType,
                WasNormalized = wasNormalized,
                RangeLabel = rangeLabel
            });
        }

        return values;
    }

    /// <summary>
    /// Parses the upper bound from a ranged attribute name. "member;range=0-1499" gives 1500 and
    /// true. "member;range=1500-*", a plain "member", a missing dash or a non-numeric bound return
    /// false, which ends the paging loop.
    /// </summary>
    private static bool TryGetNextMemberRangeStart(string attributeName, out int nextRangeStart)
    {
        nextRangeStart = 0;

        if (string.Equals(attributeName, "member", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!attributeName.StartsWith("member;range=", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rangeSpec = attributeName["member;range=".Length..];
        var dashIndex = rangeSpec.IndexOf('-');
        if (dashIndex < 0 || dashIndex + 1 >= rangeSpec.Length)
        {
            return false;
        }

        var upperBoundText = rangeSpec[(dashIndex + 1)..];
        if (string.Equals(upperBoundText, "*", StringComparison.Ordinal))
        {
            return false;
        }

        if (!int.TryParse(upperBoundText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var upperBound))
        {
            return false;
        }

        nextRangeStart = upperBound + 1;
        return true;
    }

    /// <summary>
    /// Reads memberOf as a list of DN-like strings, decoding byte values where needed. Invalid
    /// values are dropped, and duplicates are removed ignoring case.
    /// </summary>
    private static IReadOnlyList<string> ReadMemberOfAttributeValues(
        SearchResultAttributeCollection attributes,
        string attributeName)
    {
        if (!attributes.Contains(attributeName))
        {
            return [];
        }

        var attribute = attributes[attributeName];
        if (attribute is null || attribute.Count == 0)
        {
            return [];
        }

        var values = new List<string>();

        foreach (var candidate in attribute)
        {
            if (!TryNormalizeMemberValue(candidate, out var normalizedDn, out _, out _))
            {
                continue;
            }

            if (!IsValidDistinguishedNameValue(normalizedDn))
            {
                continue;
            }

            values.Add(normalizedDn);
        }

        return values
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Attribute values can arrive as strings or byte arrays, so both are handled. Strings are
    /// trimmed. Bytes are decoded as UTF-8 and stripped of NUL and whitespace at both ends, and
    /// wasNormalized is set. Any other type is rejected. sourceClrType records the runtime type
    /// name, or "&lt;null&gt;".
    /// </summary>
    private static bool TryNormalizeMemberValue(
        object? value,
        out string distinguishedName,
        out string sourceClrType,
        out bool wasNormalized)
    {
        sourceClrType = value?.GetType().FullName ?? "<null>";
        wasNormalized = false;
        distinguishedName = string.Empty;

        switch (value)
        {
            case string text:
                distinguishedName = text.Trim();
                return IsValidDistinguishedNameValue(distinguishedName);
            case byte[] bytes:
                distinguishedName = Encoding.UTF8.GetString(bytes).Trim('\0', ' ', '\t', '\r', '\n');
                wasNormalized = true;
                return IsValidDistinguishedNameValue(distinguishedName);
            default:
                return false;
        }
    }

    /// <summary>
    /// Looks for the user among the member values, trying the original DN before the current one
    /// and comparing without regard to case. It returns null when neither matches or both DNs are
    /// blank.
    /// </summary>
    private static GroupMemberValue? TryFindExistingMembershipValue(
        IReadOnlyList<GroupMemberValue> membershipValues,
        string originalUserDn,
        string currentUserDn)
    {
        if (!string.IsNullOrWhiteSpace(originalUserDn))
        {
            var exactOriginalMatch = membershipValues.FirstOrDefault(value =>
                string.Equals(value.DistinguishedName, originalUserDn, StringComparison.OrdinalIgnoreCase));
            if (exactOriginalMatch is not null)
            {
                return exactOriginalMatch;
            }
        }

        if (!string.IsNullOrWhiteSpace(currentUserDn))
        {
            var exactCurrentMatch = membershipValues.FirstOrDefault(value =>
                string.Equals(value.DistinguishedName, currentUserDn, StringComparison.OrdinalIgnoreCase));
            if (exactCurrentMatch is not null)
            {
                return exactCurrentMatch;
            }
        }
        return null;
    }

    /// <summary>
    /// A shape check rather than a DN parse: the value must be non-blank, must not be the text a
    /// byte array's ToString gives, must contain '=' and ',' with no NUL, and must start with CN=,
    /// OU= or DC=. "CN=Users,DC=corp" passes; "DC=corp" (no comma) and "O=Org,C=US" fail.
    /// </summary>
    private static bool IsValidDistinguishedNameValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        if (string.Equals(normalized, "System.Byte[]", StringComparison.Ordinal))
        {
            return false;
        }

        if (!normalized.Contains('=') || !normalized.Contains(',') || normalized.Contains('\0'))
        {
            return false;
        }

        return normalized.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("OU=", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("DC=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fills the failure fields of a removal outcome from an exception. A
    /// DirectoryOperationException gives the enum name of its result code; an LdapException gives
    /// its numeric error code and server message. Anything else is classed as "other". A missing
    /// response leaves the result code empty and the category "other".
    /// </summary>
    private static void PopulateFailureDiagnostic(GroupRemovalOutcome diagnostic, Exception ex)
    {
        diagnostic.ExceptionType = ex.GetType().Name;
        diagnostic.FailureMessage = ex.Message;

        if (ex is DirectoryOperationException directoryOperationException)
        {
            var resultCode = directoryOperationException.Response?.ResultCode;
            diagnostic.ResultCode = directoryOperationException.Response?.ResultCode.ToString() ?? string.Empty;
            diagnostic.FailureCategory = ClassifyFailure(resultCode);
            return;
        }

        if (ex is LdapException ldapException)
        {
            diagnostic.ResultCode = ldapException.ErrorCode.ToString(CultureInfo.InvariantCulture);
            diagnostic.FailureCategory = ClassifyFailure(null, ldapException.ErrorCode);
            diagnostic.ServerErrorMessage = ldapException.ServerErrorMessage ?? string.Empty;
            return;
        }

        diagnostic.FailureCategory = "other";
    }

    /// <summary>
    /// Maps either an enum result or a raw LDAP error code to a short category, and the first match
    /// wins. Each number is the standard LDAP result code of the enum member it is paired with.
    /// </summary>
    private static string ClassifyFailure(ResultCode? resultCode, int? ldapErrorCode = null)
    {
        if (resultCode == ResultCode.NoSuchAttribute || ldapErrorCode == 16)
        {
            return "no such attribute / already absent";
        }

        if (resultCode == ResultCode.InsufficientAccessRights || ldapErrorCode == 50)
        {
            return "insufficient rights";
        }

        if (resultCode == ResultCode.UnwillingToPerform || ldapErrorCode == 53)
        {
            return "unwilling to perform";
        }

        if (resultCode == ResultCode.NoSuchObject || ldapErrorCode == 32)
        {
            return "object not found";
        }

        if (resultCode == ResultCode.ConstraintViolation || ldapErrorCode == 19)
        {
            return "constraint violation";
        }

        return "other";
    }

    /// <summary>
    /// Builds a multi-line block for one group: a header line, then indented facts from the removal
    /// attempt. Error lines appear only when they have text. It is used for removed, skipped and
    /// failed groups alike.
    /// </summary>
    private static string FormatGroupRemovalDiagnostic(GroupMembershipInfo group, GroupRemovalOutcome outcome)
    {
        var lines = new List<string>
        {
            $"{group.DisplayName} [sam={ValueOrPlaceholder(group.SamAccountName)}, dn={ValueOrPlaceholder(group.DistinguishedName)}]",
            $"  Config matched: {(outcome.WasMatchedFromConfig ? "yes" : "no")}",
            $"  User appeared in member attribute: {(outcome.UserAppearedInMembership ? "yes" : "no")}",
            $"  Member values read: {outcome.MembershipValueCount}",
            $"  Used ranged retrieval: {(outcome.UsedRangedRetrieval ? "yes" : "no")}",
            $"  Matched range: {ValueOrPlaceholder(outcome.MatchedRangeLabel)}",
            $"  Attempted remove DN: {ValueOrPlaceholder(outcome.AttemptedUserDn)}",
            $"  Delete DN used: {ValueOrPlaceholder(outcome.DeleteDn)}",
            $"  DN source: {ValueOrPlaceholder(outcome.DnSource)}",
            $"  Source CLR type: {ValueOrPlaceholder(outcome.SourceClrType)}",
            $"  Used normalized string: {(outcome.UsedNormalizedString ? "yes" : "no")}"
        };

        if (!string.IsNullOrWhiteSpace(outcome.ResultCode))
        {
            lines.Add($"  LDAP result: {outcome.ResultCode}");
        }

        if (!string.IsNullOrWhiteSpace(outcome.ExceptionType))
        {
            lines.Add($"  Exception: {outcome.ExceptionType}");
        }

        if (!string.IsNullOrWhiteSpace(outcome.ServerErrorMessage))
        {
            lines.Add($"  Server error: {outcome.ServerErrorMessage}");
        }

        if (!string.IsNullOrWhiteSpace(outcome.FailureCategory))
        {
            lines.Add($"  Outcome: {outcome.FailureCategory}");
        }

        if (!string.IsNullOrWhiteSpace(outcome.FailureMessage))
        {
            lines.Add($"  Detail: {outcome.FailureMessage}");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Formats an unresolvable group in the same header style, always with outcome "skipped" and
    /// the reason it could not be resolved.
    /// </summary>
    private static string FormatUnresolvedGroupDiagnostic(GroupMembershipInfo group)
    {
        var lines = new List<string>
        {
            $"{ValueOrPlaceholder(group.DisplayName)} [sam={ValueOrPlaceholder(group.SamAccountName)}, dn={ValueOrPlaceholder(group.DistinguishedName)}]",
            "  Outcome: skipped",
            $"  Detail: {ValueOrPlaceholder(group.ResolutionFailureMessage)}"
        };

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Shows "&lt;empty&gt;" for blank values so missing fields stay visible in the diagnostics.
    /// </summary>
    private static string ValueOrPlaceholder(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "<empty>" : value;
    }

    /// <summary>
    /// Returns false only when the server answers without an entry. A request the server rejects
    /// throws, and the caller's catch reports it.
    /// </summary>
    private static bool DirectoryObjectExists(LdapConnection connection, string distinguishedName)
    {
        var request = new SearchRequest(distinguishedName, "(objectClass=*)", SearchScope.Base, "distinguishedName")
        {
            SizeLimit = 1
        };

        var response = (SearchResponse)connection.SendRequest(request);
        return response.Entries.Count > 0;
    }

    /// <summary>
    /// Returns everything after the first unescaped comma, trimmed. Example: "CN=A,OU=B,DC=c" gives
    /// "OU=B,DC=c". A DN with no separator, or one ending in a comma, gives an empty string.
    /// </summary>
    private static string GetParentDn(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        var commaIndex = IndexOfRdnSeparator(distinguishedName);
        if (commaIndex < 0 || commaIndex + 1 >= distinguishedName.Length)
        {
            return string.Empty;
        }

        return distinguishedName[(commaIndex + 1)..].Trim();
    }

    /// <summary>
    /// Returns the part before the first unescaped comma, trimmed, or the whole DN when there is no
    /// separator.
    /// </summary>
    private static string GetRdn(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        var commaIndex = IndexOfRdnSeparator(distinguishedName);
        return commaIndex >= 0
            ? distinguishedName[..commaIndex].Trim()
            : distinguishedName.Trim();
    }

    /// <summary>
    /// Skips the character after each backslash so escaped commas are not taken as separators. For
    /// a hex escape such as \2C only the '2' is skipped, and the 'C' that follows is not a comma.
    /// </summary>
    private static int IndexOfRdnSeparator(string distinguishedName)
    {
        for (var index = 0; index < distinguishedName.Length; index++)
        {
            if (distinguishedName[index] == '\\')
            {
                index++;
            }
            else if (distinguishedName[index] == ',')
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Yields null when the attribute is missing, empty or not an integer, so callers can tell
    /// "unreadable" apart from zero.
    /// </summary>
    private static int? TryReadIntAttribute(SearchResultAttributeCollection attributes, string attributeName)
    {
        var value = ReadSingleValueAttribute(attributes, attributeName);
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Returns the first value as trimmed text, or an empty string when the attribute is absent or
    /// has no values.
    /// </summary>
    private static string ReadSingleValueAttribute(SearchResultAttributeCollection attributes, string attributeName)
    {
        if (!attributes.Contains(attributeName))
        {
            return string.Empty;
        }

        var attribute = attributes[attributeName];
        if (attribute is null || attribute.Count == 0)
        {
            return string.Empty;
        }

        return attribute[0]?.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Returns every value as trimmed text, dropping null and blank values.
    /// </summary>
    private static IReadOnlyList<string> ReadMultiValueAttribute(SearchResultAttributeCollection attributes, string attributeName)
    {
        if (!attributes.Contains(attributeName))
        {
            return [];
        }

        var attribute = attributes[attributeName];
        if (attribute is null || attribute.Count == 0)
        {
            return [];
        }

        var values = new List<string>();
        foreach (var value in attribute)
        {
            var textValue = value?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(textValue))
            {
                values.Add(textValue);
            }
        }

        return values;
    }

    /// <summary>
    /// The exception message becomes the details; the exception type and stack are not kept.
    /// </summary>
    private static TerminationStepResult Failure(string stepName, string summary, Exception ex)
    {
        return new TerminationStepResult
        {
            StepName = stepName,
            IsSuccess = false,
            Summary = summary,
            Details = ex.Message
        };
    }

    /// <summary>
    /// Dry-run results count as successes but carry the skipped flag, which progress reporting
    /// turns into a warning.
    /// </summary>
    private static TerminationStepResult DryRunSkipped(string stepName, string summary, string details)
    {
        return new TerminationStepResult
        {
            StepName = stepName,
            IsSuccess = true,
            IsDryRunSkipped = true,
            Summary = summary,
            Details = details
        };
    }

    /// <summary>
    /// Joins the sections in a fixed order: the optional empty-policy message, then Removed,
    /// Skipped and Failed, each item prefixed with "- ". With no sections at all, the policy
    /// fallback text is returned instead. Multi-line items get the prefix only on their first line.
    /// </summary>
    private static string BuildGroupHandlingDetails(
        string? emptyMessage,
        IReadOnlyList<string> removed,
        IReadOnlyList<string> skipped,
        IReadOnlyList<string>? failures = null)
    {
        var sections = new List<string>();

        if (!string.IsNullOrWhiteSpace(emptyMessage))
        {
            sections.Add(emptyMessage);
        }

        if (removed.Count > 0)
        {
            sections.Add("Removed:");
            sections.AddRange(removed.Select(item => $"- {item}"));
        }

        if (skipped.Count > 0)
        {
            sections.Add("Skipped:");
            sections.AddRange(skipped.Select(item => $"- {item}"));
        }

        if (failures is { Count: > 0 })
        {
            sections.Add("Failed:");
            sections.AddRange(failures.Select(item => $"- {item}"));
        }

        return sections.Count == 0
            ? "No removable group memberships matched the configured policy."
            : string.Join(Environment.NewLine, sections);
    }

    /// <summary>
    /// Does nothing when no progress sink is given. The timestamp is taken in UTC when each update
    /// is raised.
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

    /// <summary>
    /// The dry-run flag is checked before success, so a skipped step shows as a warning even though
    /// IsSuccess is true.
    /// </summary>
    private static void ReportStepResult(
        IProgress<ExecutionProgressUpdate>? progress,
        string targetLabel,
        TerminationStepResult result)
    {
        var status = result.IsDryRunSkipped
            ? ExecutionProgressStatus.Warning
            : result.IsSuccess
                ? ExecutionProgressStatus.Success
                : ExecutionProgressStatus.Error;

        Report(progress, targetLabel, result.StepName, status, result.Summary);
    }

    /// <summary>
    /// Prefers the trimmed display name, then the username, then the literal "target" when both are
    /// blank.
    /// </summary>
    private static string BuildTargetLabel(string? displayName, string? username)
    {
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            return displayName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(username))
        {
            return username.Trim();
        }

        return "target";
    }

    /// <summary>
    /// One memberOf entry as resolved for group handling. When IsResolvable is false, the group is
    /// only reported as skipped and the failure message says why.
    /// </summary>
    private sealed class GroupMembershipInfo
    {
        public bool IsResolvable { get; init; }
        public string DistinguishedName { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string CommonName { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string SamAccountName { get; init; } = string.Empty;
        public string ResolutionFailureMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// The per-target state passed to each step by reference. The two DN properties start equal,
    /// and only MoveAccount changes the current DN. DisableAccount updates UserAccountControl after
    /// a write.
    /// </summary>
    private sealed class ResolvedUserState
    {
        public bool IsResolved { get; set; }
        public string OriginalDistinguishedName { get; set; } = string.Empty;
        public string CurrentDistinguishedName { get; set; } = string.Empty;
        public int? UserAccountControl { get; set; }
        public IReadOnlyList<string> MemberOf { get; set; } = [];
        /// <summary>
        /// This default applies only when no path sets a more specific error.
        /// </summary>
        public string ResolutionError { get; set; } = "Target user could not be resolved.";
    }

    /// <summary>
    /// ApplyGroupHandling reports Removed under Removed, AlreadyAbsent and Skipped under Skipped,
    /// and anything else as a failure.
    /// </summary>
    private enum GroupRemovalStatus
    {
        Removed,
        AlreadyAbsent,
        Skipped,
        Failed
    }

    /// <summary>
    /// Diagnostics from one group removal attempt. Each field feeds a line in
    /// FormatGroupRemovalDiagnostic, and the failure fields are filled from exceptions by
    /// PopulateFailureDiagnostic.
    /// </summary>
    private sealed class GroupRemovalOutcome
    {
        public GroupRemovalStatus Status { get; set; }
        public bool WasMatchedFromConfig { get; set; }
        public bool UserAppearedInMembership { get; set; }
        public int MembershipValueCount { get; set; }
        public bool UsedNormalizedString { get; set; }
        public bool UsedRangedRetrieval { get; set; }
        public string AttemptedUserDn { get; set; } = string.Empty;
        public string DeleteDn { get; set; } = string.Empty;
        public string DnSource { get; set; } = string.Empty;
        public string SourceClrType { get; set; } = string.Empty;
        public string MatchedRangeLabel { get; set; } = string.Empty;
        public string ExceptionType { get; set; } = string.Empty;
        public string ResultCode { get; set; } = string.Empty;
        public string ServerErrorMessage { get; set; } = string.Empty;
        public string FailureCategory { get; set; } = string.Empty;
        public string FailureMessage { get; set; } = string.Empty;
    }

    /// <summary>
    /// One DN read from a group's member attribute, with its source type, whether bytes were
    /// decoded and the range it came from.
    /// </summary>
    private sealed class GroupMemberValue
    {
        public string DistinguishedName { get; init; } = string.Empty;
        public string SourceClrType { get; init; } = string.Empty;
        public bool WasNormalized { get; init; }
        public string RangeLabel { get; init; } = string.Empty;
    }
}
