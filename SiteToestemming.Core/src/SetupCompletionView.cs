/*
 * Builds the title and text shown when setup finishes, based on the response from a control
 * request. Protection counts as confirmed only if the request succeeded, the snapshot is for the
 * chosen child's SID, and the health status is Active. SetupAccountChoice wraps a Windows account
 * for the account picker and can find the previous selection again after a refresh.
 */
namespace SiteToestemming.Core;

/// <summary>
/// Laat onvolledige opslag niet als voltooide bescherming verschijnen.
/// </summary>
public sealed record SetupCompletionView(
    string Title,
    string Description,
    bool IsConfirmed)
{
    public static SetupCompletionView Create(WindowsAccountInfo child, ControlResponse response)
    {
        // A snapshot that belongs to another account is discarded, so it cannot confirm this
        // child. A missing snapshot or SID also counts as no match.
        var snapshot = response.Success &&
                       (response.Snapshot?.ChildAccountSid?.Equals(child.Sid, StringComparison.OrdinalIgnoreCase) ?? false)
            ? response.Snapshot
            : null;
        // If the snapshot is null, the comparison gives false, and the view falls back to the
        // unconfirmed texts.
        var confirmed = snapshot?.Health.Status == ProtectionStatus.Active;
        return new SetupCompletionView(
            snapshot?.Health.DutchSummary ?? "Bescherming niet bevestigd",
            $"Kinderaccount: {child.UserName}. " + (
                confirmed
                    ? "De ingestelde websitebescherming is gecontroleerd. SiteToestemming blijft werken als je dit venster sluit."
                    : "De instellingen zijn opgeslagen, maar de bescherming is niet bevestigd. Probeer Opnieuw controleren of open Instellingen en hulp voor herstel."),
            confirmed);
    }
}

/// <summary>
/// Windows-account als keuze bij het instellen; alleen gereed met een profiel en geladen hive.
/// </summary>
public sealed record SetupAccountChoice(WindowsAccountInfo Account)
{
    public bool IsReady => Account.HasProfile && Account.IsHiveLoaded;
    public string DisplayText => IsReady ? Account.UserName : Account.UserName + " — eerst aanmelden";

    /// <summary>
    /// Finds the choice with the previous SID, ignoring case, after the list has been rebuilt.
    /// Returns null when there was no selection or when that account is no longer in the list.
    /// </summary>
    public static SetupAccountChoice? PreserveSelection(
        IEnumerable<SetupAccountChoice> choices,
        string? previouslySelectedSid)
    {
        return string.IsNullOrWhiteSpace(previouslySelectedSid)
            ? null
            : choices.FirstOrDefault(choice =>
                choice.Account.Sid.Equals(previouslySelectedSid, StringComparison.OrdinalIgnoreCase));
    }
}
