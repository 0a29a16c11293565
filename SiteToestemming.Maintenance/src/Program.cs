using SiteToestemming.Core;

namespace SiteToestemming.Maintenance;

/// <summary>
/// The elevated helper the parent windows start. It sends one control request built from the verb
/// and operands, and exits with the code ParentActionRunner reads: 0 success, 2 unknown verb or
/// wrong operands, 3 no answer (the change may have happened), 4 refused by the service, 5
/// administrator rights missing.
/// </summary>
internal static class MaintenanceCommand
{
    private static Task<int> Main(string[] args) =>
        RunAsync(args, "SiteToestemming.Control.v1", !Console.IsInputRedirected);

    /// <summary>
    /// waitForEnter keeps a refusal on screen until the parent presses Enter; tests pass false.
    /// </summary>
    internal static async Task<int> RunAsync(string[] arguments, string pipeName, bool waitForEnter)
    {
        if (CreateRequest(arguments) is not { } request)
        {
            Console.WriteLine("Onbekende opdracht of ontbrekend gegeven. Start deze hulp vanuit SiteToestemming.");
            return 2;
        }

        ControlResponse response;
        try
        {
            response = await new ControlClient(pipeName).SendAsync(request);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException)
        {
            Console.WriteLine("De service gaf geen bevestiging. De wijziging kan al uitgevoerd zijn.");
            return 3;
        }

        if (response.Success) return 0;
        if (response.ErrorCode == "administrator_required") return 5;

        Console.WriteLine($"De service heeft de wijziging geweigerd (foutcode {response.ErrorCode}).");
        Console.WriteLine(response.ErrorMessage);
        if (waitForEnter)
        {
            Console.WriteLine("Noteer deze melding en druk op Enter om te sluiten.");
            Console.ReadLine();
        }
        return 4;
    }

    /// <summary>
    /// Null for an unknown verb or a wrong number of operands. setup and category take two
    /// operands, repair none, every other verb one; the first operand is the request's Argument.
    /// </summary>
    private static ControlRequest? CreateRequest(string[] arguments)
    {
        var operands = arguments.FirstOrDefault() switch { "setup" or "category" => 2, "repair" => 0, _ => 1 };
        if (arguments.Length != operands + 1) return null;

        (string Command, string? Value)? mapped = arguments[0] switch
        {
            "setup" => ("configureChild", arguments[2]),
            "allow" => ("allow", null),
            "deny" => ("deny", null),
            "revoke" => ("revoke", null),
            "allow-blocked" => ("allowBlockedRule", null),
            "dismiss-legacy" => ("dismissQuarantinedRule", null),
            "category" => ("setCategory", arguments[2]),
            "manual-allow" => ("setManualRule", "Allow"),
            "manual-block" => ("setManualRule", "Block"),
            "service-allow" => ("setServiceRule", "Allow"),
            "service-block" => ("setServiceRule", "Block"),
            "repair" => ("repair", null),
            "access-block" => ("setAppAccess", "true"),
            "access-allow" => ("setAppAccess", "false"),
            "access-add" => ("addAppAccessFile", null),
            _ => null
        };
        return mapped is { } found
            ? new ControlRequest(Guid.NewGuid().ToString("N"), found.Command, operands > 0 ? arguments[1] : null, found.Value)
            : null;
    }
}
