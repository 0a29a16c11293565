/*
 * Turns one app's block and verification flags into display text for a toggle control. IsBlocked
 * drives the action label and accessible name, and Status picks a single message from the flags
 * and FileCount. OtherChoiceBlocks does not read the record's state; it searches a
 * ProtectionSnapshot for other ids that block a file this id also covers, and a caller can pass
 * its result as HasOtherBlock.
 */
namespace SiteToestemming.Core;

public sealed record AppAccessView(
    string Id,
    string DisplayName,
    bool AppBlocked,
    int? FileCount,
    bool AppVerified,
    bool InternetBlocked,
    int? InternetFileCount,
    bool NetworkVerified,
    bool HasChoice = true,
    bool HasOtherBlock = false)
{
    /// <summary>
    /// Either block counts, so an app blocked only on the network still offers the unblock action.
    /// </summary>
    public bool IsBlocked => AppBlocked || InternetBlocked;

    public string ActionLabel => IsBlocked ? "Toegang geven" : "Blokkeren";

    public string AccessibleAction => $"{DisplayName}: {ActionLabel}";

    /// <summary>
    /// With no choice, no verification is needed. With a choice, both app and network checks must
    /// be confirmed or a check is requested. Own blocks take priority over another choice's block.
    /// </summary>
    public string Status =>
        !HasChoice || AppVerified && NetworkVerified
            ? IsBlocked
                ? AppBlocked ? "Geblokkeerd voor deze installatie" : "Alleen online geblokkeerd — openen nog mogelijk"
                : HasOtherBlock
                    ? "Andere appkeuze blokkeert nog"
                    : FileCount == 0 ? "Installatie niet gevonden" : "Niet geblokkeerd"
            : "Controle nodig — keuze niet bevestigd";

    /// <summary>
    /// When AppBlocked is set but FileCount is null, the generic earlier-block sentence is used. A
    /// null InternetFileCount leaves an empty gap inside the network sentence.
    /// </summary>
    public string Details =>
        $"{(AppBlocked
                ? FileCount is { } count
                    ? $"Startblokkade voor {count} gevonden bestanden. "
                    : "Eerdere Windows-startblokkade. "
                : "Geen startblokkade gekozen. ")}" +
        $"{(InternetBlocked ? $"Extra netwerkbeveiliging voor {InternetFileCount} gevonden programmabestanden. " : "Geen extra netwerkbeveiliging ingesteld voor deze installatie. ")}" +
        "De status gaat over deze appkeuze, niet over alle varianten of de website. " +
        "Nieuwe kopieën, updates of andere launchers zijn niet automatisch gedekt. Test in het kinderaccount na afmelden en opnieuw aanmelden.";

    public static bool OtherChoiceBlocks(ProtectionSnapshot snapshot, string id)
    {
        // Only the first entry with a matching id supplies files. Any later entry with the same id
        // is skipped by the id filter below.
        var appFiles = snapshot.NativeApps?.FirstOrDefault(app => app.Id == id)?.ProtectedFiles
            ?? Array.Empty<string>();
        var networkFiles = snapshot.AppInternetRules?.FirstOrDefault(app => app.Id == id)?.Executables
            ?? Array.Empty<string>();
        // Paths compare case-insensitively. If this id has no entries, the set is empty and the
        // method returns false.
        var ownFiles = appFiles.Concat(networkFiles).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only other ids that are blocked count, so sharing a file with an unblocked choice gives
        // false.
        var otherAppBlocks = (snapshot.NativeApps ?? Array.Empty<NativeAppPermission>())
            .Any(app =>
                app.Id != id && app.IsBlocked &&
                (app.ProtectedFiles ?? Array.Empty<string>()).Any(ownFiles.Contains));
        // Overlap is checked across kinds: another id's network rule also matches files this id
        // listed only under NativeApps.
        var otherNetworkBlocks = (snapshot.AppInternetRules ?? Array.Empty<AppInternetPermission>())
            .Any(app =>
                app.Id != id && app.IsBlocked && app.Executables.Any(ownFiles.Contains));

        return otherAppBlocks || otherNetworkBlocks;
    }
}
