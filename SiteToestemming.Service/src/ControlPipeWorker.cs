using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

/// <summary>
/// Serves the control pipe: one request line of JSON per connection, answered by one line, in
/// ControlClient's wire format. Several instances wait at once, so a slow request does not block
/// the parent window.
/// </summary>
public sealed class ControlPipeWorker(ControlRequestDispatcher dispatcher, ILogger<ControlPipeWorker> logger) : BackgroundService
{
    public const string PipeName = "SiteToestemming.Control.v1";
    private const int Instances = 4;
    private const int MaximumRequestBytes = 64 * 1024;

    /// <summary>
    /// Runs a check as the service's own account: the invalid handle reverts any impersonation.
    /// </summary>
    public static T RunAsServer<T>(Func<T> check) => WindowsIdentity.RunImpersonated(SafeAccessTokenHandle.InvalidHandle, check);

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.WhenAll(Enumerable.Range(0, Instances).Select(_ => Task.Run(() => ServeAsync(stoppingToken), stoppingToken)));

    private async Task ServeAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                    0, 0, CreatePipeSecurity());
                await pipe.WaitForConnectionAsync(stoppingToken);
                ClientIdentity? identity = null;
                // Identification-level impersonation is enough to read the caller's token.
                pipe.RunAsClient(() =>
                {
                    using var caller = WindowsIdentity.GetCurrent();
                    identity = Identify(caller);
                });
                await HandleConnectionAsync(pipe, identity!, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Control pipe connection failed.");
                // A pipe that cannot be created or served is tried again after a pause, not in a
                // tight loop.
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Reads one request, dispatches it for this caller and writes the answer. An unreadable
    /// request or an unexpected failure still gets an error answer.
    /// </summary>
    internal async Task HandleConnectionAsync(Stream stream, ClientIdentity identity, CancellationToken cancellationToken)
    {
        ControlResponse response;
        ControlRequest? request = null;
        try
        {
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            readTimeout.CancelAfter(TimeSpan.FromSeconds(30));
            request = JsonSerializer.Deserialize<ControlRequest>(await ReadRequestLineAsync(stream, readTimeout.Token), ControlClient.JsonOptions);
            response = request is null || string.IsNullOrWhiteSpace(request.Command)
                ? ControlResponse.Error(request?.RequestId ?? string.Empty, "invalid_request", "Het verzoek kon niet worden gelezen.")
                : dispatcher.Dispatch(request, identity);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            logger.LogWarning(exception, "Unreadable control request.");
            response = ControlResponse.Error(string.Empty, "invalid_request", "Het verzoek kon niet worden gelezen.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogError(exception, "Control request {Command} failed.", request?.Command);
            response = ControlResponse.Error(request?.RequestId ?? string.Empty, "internal_error",
                "De service kon de opdracht niet uitvoeren. Kies Controleren en herstellen en probeer het opnieuw.");
        }

        await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, ControlClient.JsonOptions) + "\n"), cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    private static async Task<string> ReadRequestLineAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        using var line = new MemoryStream();
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            var newline = Array.IndexOf(buffer, (byte)'\n', 0, read);
            line.Write(buffer, 0, newline < 0 ? read : newline);
            if (line.Length > MaximumRequestBytes)
                throw new InvalidDataException("Het verzoek is te groot.");
            if (read == 0 || newline >= 0)
                return Encoding.UTF8.GetString(line.ToArray());
        }
    }

    private static ClientIdentity Identify(WindowsIdentity caller)
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var isAdministrator = new WindowsPrincipal(caller).IsInRole(administrators);
        // A non-elevated administrator token carries Administrators as a deny-only group.
        var isAdministratorAccount = !isAdministrator && caller.Claims.Any(claim =>
            claim.Type == ClaimTypes.DenyOnlySid && claim.Value == administrators.Value);
        return new ClientIdentity(caller.User!.Value, isAdministrator, caller.IsSystem, isAdministratorAccount);
    }

    /// <summary>
    /// Authenticated users may connect; only SYSTEM and Administrators control the pipe, and SYSTEM
    /// owns it.
    /// </summary>
    private static PipeSecurity CreatePipeSecurity()
    {
        var security = new PipeSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.SetOwner(system);
        return security;
    }
}
