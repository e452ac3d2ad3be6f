/*
 * Holds two steps of the LDAP termination run. ApplyAttributeHandling works out which managed
 * attributes to clear from the configured mode and reads them from the user entry. In live mode it
 * deletes those that hold values, and it reports each case as a step result instead of throwing.
 * RemoveUserFromGroup reads a group's member values, finds the user's value by either of two DNs
 * and deletes exactly that stored value, filling a GroupRemovalOutcome with diagnostics as it
 * goes.
 */
using System.DirectoryServices.Protocols;
using ADTermPro.Models;

namespace ADTermPro.Services;

public sealed partial class LdapTerminationExecutionService
{
    private static TerminationStepResult ApplyAttributeHandling(
        LdapConnection connection,
        TerminationConfig config,
        string distinguishedName,
        ExecutionMode executionMode)
    {
        const string stepName = "Attribute Handling";
        // Clear None returns before any directory request is sent.
        if (config.AttributeHandlingMode is AttributeHandlingMode.ClearNone)
        {
            return new TerminationStepResult
            {
                StepName = stepName,
                IsSuccess = true,
                Summary = "Attribute handling skipped because Clear None is configured.",
                Details = "No attributes were modified."
            };
        }

        var catalogAttributes = TerminationManagedAttributeCatalog.Definitions
            .Select(definition => definition.AttributeName)
            .Where(TerminationManagedAttributeCatalog.IsSelectableManagedAttribute);
        var configuredAttributes = config.ManagedAttributeEntries
            .Where(TerminationManagedAttributeCatalog.IsSelectableManagedAttribute)
            .Select(entry => entry.Trim());
        // Clear All takes every selectable catalog attribute, Clear All Except takes the catalog
        // minus the configured entries, and any other mode uses the configured entries alone. For
        // example, with catalog a, b, c and entry B under Clear All Except, the result is a and c.
        var targetAttributes = (config.AttributeHandlingMode switch
            {
                AttributeHandlingMode.ClearAll => catalogAttributes,
                AttributeHandlingMode.ClearAllExcept => catalogAttributes.Except(configuredAttributes, StringComparer.OrdinalIgnoreCase),
                _ => configuredAttributes
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        try
        {
            // A base-scope search reads only the chosen attributes from the user's own entry; if
            // no entry comes back, nothing is treated as needing clearing.
            var response = (SearchResponse)connection.SendRequest(
                new SearchRequest(distinguishedName, "(objectClass=*)", SearchScope.Base, targetAttributes));
            var attributesWithValues = response.Entries.Count == 0
                ? []
                : targetAttributes
                    .Where(attribute => ReadMultiValueAttribute(response.Entries[0].Attributes, attribute).Count > 0)
                    .ToList();

            if (attributesWithValues.Count == 0)
            {
                return new TerminationStepResult
                {
                    StepName = stepName,
                    IsSuccess = true,
                    Summary = "No managed attributes required clearing.",
                    Details = $"Checked: {string.Join(", ", targetAttributes)}"
                };
            }

            // Dry run stops after reading, so it reports the attributes that hold values without
            // changing them.
            if (executionMode is ExecutionMode.DryRun)
            {
                return DryRunSkipped(
                    stepName,
                    $"Attribute handling skipped (Dry Run). {attributesWithValues.Count} attribute(s) would be cleared.",
                    $"Would clear: {string.Join(", ", attributesWithValues)}");
            }

            // Attributes are deleted one request at a time; if one delete fails, the earlier
            // deletions stay in place and the step reports failure.
            foreach (var attribute in attributesWithValues)
            {
                DeleteAttribute(connection, distinguishedName, attribute);
            }

            return new TerminationStepResult
            {
                StepName = stepName,
                IsSuccess = true,
                Summary = $"Cleared {attributesWithValues.Count} attribute(s).",
                Details = $"Cleared: {string.Join(", ", attributesWithValues)}"
            };
        }
        catch (Exception ex)
        {
            return Failure(stepName, "Attribute handling failed.", ex);
        }
    }

    private static GroupRemovalOutcome RemoveUserFromGroup(
        LdapConnection connection,
        GroupMembershipInfo group,
        string originalUserDn,
        string currentUserDn)
    {
        // WasMatchedFromConfig is always set here; AttemptedUserDn records the user's DN as it is
        // now.
        var outcome = new GroupRemovalOutcome
        {
            WasMatchedFromConfig = true,
            AttemptedUserDn = currentUserDn
        };

        try
        {
            var membershipValues = ReadGroupMemberValues(connection, group.DistinguishedName);
            outcome.MembershipValueCount = membershipValues.Count;
            // A range label on any value shows that the member list was read in ranges.
            outcome.UsedRangedRetrieval = membershipValues.Any(value => !string.IsNullOrEmpty(value.RangeLabel));

            // Both the original and the current DN are tried, since the group may hold either
            // form.
            var match = TryFindExistingMembershipValue(membershipValues, originalUserDn, currentUserDn);
            if (match is null)
            {
                outcome.Status = GroupRemovalStatus.AlreadyAbsent;
                outcome.FailureCategory = "already absent";
                return outcome;
            }

            outcome.UserAppearedInMembership = true;
            outcome.MatchedRangeLabel = match.RangeLabel;
            // The delete uses the value exactly as stored in the group, not the DN passed in, so
            // the removal matches the stored form.
            outcome.DeleteDn = match.DistinguishedName;
            outcome.DnSource = string.Equals(match.DistinguishedName, originalUserDn, StringComparison.OrdinalIgnoreCase)
                ? "original user DN"
                : "current user DN";
            outcome.SourceClrType = match.SourceClrType;
            outcome.UsedNormalizedString = match.WasNormalized;

            var modification = new DirectoryAttributeModification
            {
                Name = "member",
                Operation = DirectoryAttributeOperation.Delete
            };
            modification.Add(match.DistinguishedName);
            _ = (ModifyResponse)connection.SendRequest(new ModifyRequest(group.DistinguishedName, modification));

            outcome.Status = GroupRemovalStatus.Removed;
            return outcome;
        }
        catch (Exception ex)
        {
            PopulateFailureDiagnostic(outcome, ex);
            // A failure diagnosed as a missing attribute counts as already absent instead of
            // failed.
            outcome.Status = outcome.FailureCategory == "no such attribute / already absent"
                ? GroupRemovalStatus.AlreadyAbsent
                : GroupRemovalStatus.Failed;
            return outcome;
        }
    }
}
