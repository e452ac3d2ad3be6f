/*
 * Checks whether the directory can be reached and keeps the latest result in Current. A check
 * first reloads local configuration, then pings the LDAP context with one retry after a short
 * pause. All of this shares a single deadline taken from the connection options. Success and
 * failure both replace Current with a new state object. Activity-log entries are written only when
 * the state changes, or on the first failure after a success, so repeated failed checks do not
 * fill the log.
 */
using ADTermPro.Models;
using System.DirectoryServices.Protocols;
using System.Diagnostics;

namespace ADTermPro.Services;

public sealed class DirectoryConnectionManager
{
    private readonly LocalAppConfigurationService _appConfigurationService;
    private readonly LdapDirectoryContext? _directoryContext;
    /// <summary>
    /// Set after a failure is logged and cleared after a success, so a run of failures while
    /// disconnected is logged once.
    /// </summary>
    private bool _hasLoggedFailureWhileDisconnected;

    public DirectoryConnectionState Current { get; private set; } = new();

    public DirectoryConnectionManager(
        LocalAppConfigurationService appConfigurationService,
        LdapDirectoryContext? directoryContext = null)
    {
        _appConfigurationService = appConfigurationService;
        _directoryContext = directoryContext;
    }

    /// <summary>
    /// The returned state is also stored in Current. With no directory context, or when
    /// configuration fails to load, the result is a failure and no ping is attempted.
    /// </summary>
    public async Task<DirectoryConnectionState> TryConnectAsync(CancellationToken ct = default)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Without a context, or with a timeout of zero or less, the comparison is false and 10
        // seconds is used. For example, a setting of 0 gives a 10-second limit.
        var connectTimeout = _directoryContext?.ConnectionOptions.ConnectTimeoutSeconds > 0
            ? _directoryContext.ConnectionOptions.ConnectTimeoutSeconds
            : 10;
        // One deadline covers the configuration load and every ping attempt, so the second attempt
        // does not get a fresh timeout.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(connectTimeout));
        var linkedToken = timeoutCts.Token;
        // Taken before any change to Current, so SetFailure and the success path can tell whether
        // the connection state has changed.
        var previousConnected = Current.IsConnected;

        try
        {
            await _appConfigurationService.LoadAsync(linkedToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            return SetFailure(previousConnected, "Timeout while checking directory connection. Please try again.");
        }
        catch (Exception ex)
        {
            return SetFailure(previousConnected, "Unable to load directory configuration: " + ex.Message);
        }

        var ldapContext = _directoryContext;
        if (ldapContext is null)
        {
            return SetFailure(previousConnected, "Domain could not be reached or you are not authenticated. Run on a domain-joined machine with appropriate access.");
        }

        var pingResult = await TryPingWithWarmupRetryAsync(ldapContext, linkedToken, ct).ConfigureAwait(false);
        if (!pingResult.IsSuccess)
        {
            return SetFailure(previousConnected, pingResult.Message);
        }

        // LDAPS gives full access, while plain LDAP is marked read-only.
        Current = new DirectoryConnectionState
        {
            IsEnabled = true,
            IsConnected = true,
            SecurityMode = ldapContext.ConnectionOptions.UseLdaps ? DirectorySecurityMode.LdapsFullAccess : DirectorySecurityMode.LdapReadOnly,
            LastError = null,
            LastAttemptUtc = DateTimeOffset.UtcNow
        };

        // The "connected" entry is logged only when the previous state was not connected, so
        // repeated successful checks add nothing.
        if (!previousConnected)
        {
            ActivityLogService.Append(new ActivityEntry
            {
                ActivityType = ActivityType.Info,
                Title = "Directory Connected",
                Summary = "Directory connection established to " + ldapContext.ConnectionOptions.DomainFqdn + ".",
                Details = $"Base DN: {ldapContext.ConnectionOptions.BaseDn}{Environment.NewLine}LDAPS: {ldapContext.ConnectionOptions.UseLdaps}{Environment.NewLine}Port: {ldapContext.ConnectionOptions.Port}",
                PerformedBy = Environment.UserName
            });
        }

        _hasLoggedFailureWhileDisconnected = false;
        return Current;
    }

    /// <summary>
    /// Tries the ping up to twice with a 750 ms pause between attempts, and writes each failure to
    /// StartupTrace. The error from the last attempt becomes the returned failure. A timeout is
    /// recognised by a cancellation that did not come from the caller's token.
    /// </summary>
    private static async Task<DirectoryOperationResult> TryPingWithWarmupRetryAsync(
        LdapDirectoryContext ldapContext,
        CancellationToken linkedToken,
        CancellationToken callerToken)
    {
        const int maxAttempts = 2;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var pingTimer = Stopwatch.StartNew();
            try
            {
                var pingResult = await ldapContext.PingAsync(linkedToken).ConfigureAwait(false);
                pingTimer.Stop();

                if (pingResult.IsSuccess)
                {
                    return pingResult;
                }

                // A failed ping with an empty message falls back to the generic "domain could not
                // be reached" text.
                var message = string.IsNullOrWhiteSpace(pingResult.Message)
                    ? "Domain could not be reached or you are not authenticated. Run on a domain-joined machine with appropriate access."
                    : pingResult.Message.Trim();
                StartupTrace.Write($"PING fail ({pingTimer.ElapsedMilliseconds} ms) attempt={attempt}: {message}");

                if (attempt == maxAttempts)
                {
                    return DirectoryOperationResult.Failure("DirectoryConnectionFailed", message);
                }
            }
            catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
            {
                pingTimer.Stop();
                StartupTrace.Write($"PING fail ({pingTimer.ElapsedMilliseconds} ms) attempt={attempt}: Timeout while checking directory connection.");
                if (attempt == maxAttempts)
                {
                    return DirectoryOperationResult.Failure("DirectoryConnectionFailed", "Timeout while checking directory connection. Please try again.");
                }
            }
            catch (Exception ex)
            {
                pingTimer.Stop();
                StartupTrace.Write($"PING fail ({pingTimer.ElapsedMilliseconds} ms) attempt={attempt}");
                StartupTrace.Write(BuildExceptionDetails(ex));

                if (attempt == maxAttempts)
                {
                    return DirectoryOperationResult.Failure("DirectoryConnectionFailed", ExtractFailureReason(ex));
                }
            }

            // The pause watches only the caller's token. Caller cancellation throws here and ends
            // the loop, while the timeout alone does not shorten the pause.
            await Task.Delay(750, callerToken).ConfigureAwait(false);
        }

        return DirectoryOperationResult.Failure("DirectoryConnectionFailed",
            "Domain could not be reached or you are not authenticated. Run on a domain-joined machine with appropriate access.");
    }

    /// <summary>
    /// The failure is logged only on a change from connected, or on the first failure since the
    /// last success. For example, three failed checks in a row after start-up produce one log
    /// entry.
    /// </summary>
    private DirectoryConnectionState SetFailure(bool previousConnected, string? errorMessage)
    {
        Current = new DirectoryConnectionState
        {
            IsEnabled = true,
            IsConnected = false,
            SecurityMode = DirectorySecurityMode.Disconnected,
            LastError = errorMessage,
            LastAttemptUtc = DateTimeOffset.UtcNow
        };

        if (previousConnected || !_hasLoggedFailureWhileDisconnected)
        {
            ActivityLogService.Append(new ActivityEntry
            {
                ActivityType = ActivityType.Info,
                Title = "Directory Connection Failed",
                Summary = errorMessage,
                Details = errorMessage,
                PerformedBy = Environment.UserName
            });
            _hasLoggedFailureWhileDisconnected = true;
        }

        return Current;
    }

    /// <summary>
    /// Used for the trace. For an LdapException it adds the error code and the server message, with
    /// "-" when that message is blank, plus the full exception text.
    /// </summary>
    private static string BuildExceptionDetails(Exception ex)
    {
        if (ex is LdapException ldapException)
        {
            var serverMessage = string.IsNullOrWhiteSpace(ldapException.ServerErrorMessage)
                ? "-"
                : ldapException.ServerErrorMessage.Trim();
            return $"{ldapException.GetType().FullName}: {ldapException.Message} (ErrorCode={ldapException.ErrorCode}; ServerErrorMessage={serverMessage}){Environment.NewLine}{ldapException}";
        }

        return $"{ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{ex}";
    }

    /// <summary>
    /// Gives the shorter message shown to the user. It has the same LDAP code and server message as
    /// the trace, but no type name or stack.
    /// </summary>
    private static string ExtractFailureReason(Exception ex)
    {
        if (ex is LdapException ldapException)
        {
            var serverMessage = string.IsNullOrWhiteSpace(ldapException.ServerErrorMessage)
                ? "-"
                : ldapException.ServerErrorMessage.Trim();
            return $"{ldapException.Message} (ErrorCode={ldapException.ErrorCode}; ServerErrorMessage={serverMessage})";
        }

        return ex.Message;
    }
}
