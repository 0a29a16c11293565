/*
 * Defines the record saved per app in the policy and a fixed catalog of known apps. Each catalog
 * entry has an id, a display name, executable file names and package names, some written as
 * patterns with "*". Find looks up an entry by exact, case-sensitive id and returns null when
 * nothing matches. AppInternetPermission carries its own list of executables instead of referring
 * to the catalog.
 */
namespace SiteToestemming.Core;

public sealed record NativeAppPermission(
    string Id,
    string DisplayName,
    bool IsBlocked,
    IReadOnlyList<string> IdentityRules,
    string? ExecutablePath = null,
    IReadOnlyList<string>? ProtectedFiles = null);

public sealed record NativeAppDefinition(
    string Id,
    string DisplayName,
    IReadOnlyList<string> ExecutableNames,
    IReadOnlyList<string> PackageNames);

public static class NativeAppCatalog
{
    public static IReadOnlyList<NativeAppDefinition> Apps { get; } =
    [
        new("discord", "Discord", ["Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe"],
            ["*Discord*"]),
        new("epic", "Epic Games Launcher", ["EpicGamesLauncher.exe", "EpicWebHelper.exe"],
            ["*EpicGames*"]),
        new("curseforge", "CurseForge (ook via Overwolf)",
            ["CurseForge.exe", "CurseForge Helper.exe", "Overwolf.exe", "OverwolfLauncher.exe"],
            ["*CurseForge*"]),
        new("steam", "Steam", ["steam.exe", "steamwebhelper.exe"], ["*Steam*"]),
        new("minecraft", "Minecraft (ook via SKlauncher)",
            ["Minecraft.exe", "Minecraft.Windows.exe", "MinecraftLauncher.exe",
             "MinecraftLauncherBeta.exe", "SKlauncher.exe"],
            ["Microsoft.MinecraftUWP", "Microsoft.4297127D64EC6",
             "Microsoft.MinecraftEducationEdition"]),
        new("netflix", "Netflix (Store-app)", ["Netflix.exe"], ["4DF9E0F8.Netflix", "Netflix"])
    ];

    /// <summary>
    /// The catalog ids are all lowercase and matched ordinally, so "Steam" or "STEAM" returns null.
    /// </summary>
    public static NativeAppDefinition? Find(string id)
        => Apps.FirstOrDefault(app => app.Id.Equals(id, StringComparison.Ordinal));
}

/// <summary>
/// One app whose listed executables get no internet for the child while IsBlocked is true.
/// </summary>
public sealed record AppInternetPermission(
    string Id,
    string DisplayName,
    bool IsBlocked,
    IReadOnlyList<string> Executables);
