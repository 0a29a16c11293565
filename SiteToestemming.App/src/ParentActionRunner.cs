/*
 * Starts the maintenance helper that sits beside the app with elevation, passing each argument
 * through, and waits up to two minutes for it to exit. Every outcome other than exit code 0
 * becomes an exception: a missing helper, a declined prompt, a timeout or a non-zero exit code.
 * Callers only await the task and catch what it throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace SiteToestemming.App;

internal static class ParentActionRunner
{
    public static async Task RunAsync(params string[] arguments)
    {
        var helperPath = Path.Combine(AppContext.BaseDirectory, "SiteToestemming.Maintenance.exe");
        if (!File.Exists(helperPath))
        {
            throw new FileNotFoundException("De beveiligde onderhoudshulp ontbreekt. Herstel SiteToestemming.", helperPath);
        }

        // The runas verb with UseShellExecute asks Windows for elevation. Each argument is added
        // to ArgumentList separately instead of being joined into one string.
        var startInfo = new ProcessStartInfo(helperPath)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("De beheerdersbevestiging kon niet worden gestart.");

            // The timeout only ends the wait. The helper process is not stopped and may still
            // finish later.
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            try
            {
                await process.WaitForExitAsync(deadline.Token);
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException(
                    "De onderhoudshulp is nog niet klaar. Controleer of een Windows- of " +
                    "foutvenster op bevestiging wacht. De wijziging is niet bevestigd; " +
                    "probeer niet meerdere acties tegelijk.");
            }

            if (process.ExitCode != 0)
            {
                // Codes 3, 4 and 5 each get their own text. Any other non-zero code gets the
                // generic message, which includes the code.
                var message = process.ExitCode switch
                {
                    3 => "De service gaf geen bevestiging. De wijziging kan al uitgevoerd zijn. Controleer eerst de opgeslagen keuze en beschermingsstatus; klik niet herhaaldelijk.",
                    4 => "De wijziging is niet bevestigd. De onderhoudshulp heeft de oorzaak en foutcode getoond. Noteer die melding voordat je opnieuw probeert.",
                    5 => "Windows heeft geen beheerdersrechten bevestigd. Bevestig met het ouderaccount.",
                    _ => $"De onderhoudshulp is gestopt (code {process.ExitCode}). De bescherming is niet bevestigd.",
                };
                throw new InvalidOperationException(message);
            }
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 is ERROR_CANCELLED, which Process.Start raises when the elevation
            // prompt is declined. It becomes OperationCanceledException so callers can tell a
            // decline from a failure.
            throw new OperationCanceledException("De beheerdersbevestiging is geannuleerd.", exception);
        }
    }
}
