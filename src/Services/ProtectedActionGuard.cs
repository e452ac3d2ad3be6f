/*
 * Checks, just before a protected action runs, whether licensing allows it. It refreshes the
 * status first. When the action is blocked, it shows a modal dialog that names the action and
 * explains the licence state, and tells the caller to stop.
 */
using System.Windows;
using ADTermPro.Views;

namespace ADTermPro.Services;

public static class ProtectedActionGuard
{
    public static async Task<bool> EnsureAllowedAsync(string actionName, Window? owner = null, CancellationToken ct = default)
    {
        // ConfigureAwait(true) resumes on the calling context, which the WPF dialog created below
        // needs when the call starts on the UI thread.
        var status = await AppServiceFactory.RefreshLicensingAsync(ct).ConfigureAwait(true);
        if (status.AllowsProtectedActions)
        {
            return true;
        }

        ShowBlockedMessage(actionName, status, owner);
        return false;
    }

    private static void ShowBlockedMessage(string actionName, Models.RuntimeLicenseStatus status, Window? owner)
    {
        var window = new AppMessageWindow(
            "Action Blocked",
            "Action Blocked",
            BuildBlockedMessage(actionName, status),
            "Close");

        if (owner != null)
        {
            window.Owner = owner;
        }

        // ShowDialog blocks until the user closes the window. Its result is ignored because the
        // only button is Close.
        _ = window.ShowDialog();
    }

    private static string BuildBlockedMessage(string actionName, Models.RuntimeLicenseStatus status)
    {
        string reason;
        switch (status.State)
        {
            case Models.LicenseRuntimeState.TrialExpired:
                reason = $"Your {30}-day ADTermPro trial has expired.";
                break;

            case Models.LicenseRuntimeState.LicenseExpired:
                reason = "The installed license for ADTermPro has expired.";
                break;

            case Models.LicenseRuntimeState.ProductNotLicensed:
                reason = "The installed license is valid, but it does not include ADTermPro or FullSuite entitlement.";
                break;

            case Models.LicenseRuntimeState.InvalidLicense:
                // For an invalid licence, the status's own message is preferred over the generic
                // text when one is present.
                reason = string.IsNullOrWhiteSpace(status.Message) ? "No valid ADTermPro license was found." : status.Message.Trim();
                break;

            default:
                reason = "A valid ADTermPro or FullSuite license, or an active trial, is required.";
                break;
        }

        // Builds the dialog text as the action name and general sentence, a blank line, the
        // state-specific reason, a blank line, and then the Settings hint.
        return $"{actionName} is currently blocked because protected actions are not licensed.{Environment.NewLine}{Environment.NewLine}{reason}{Environment.NewLine}{Environment.NewLine}Install or update the license in Settings to continue.";
    }
}
