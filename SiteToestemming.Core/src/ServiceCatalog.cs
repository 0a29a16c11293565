/*
 * Keeps a fixed list of services, each with an id, a display name, a category and the domains it
 * uses. FindById looks a service up by its id, and Match finds the service that a host name
 * belongs to. ServiceDefinition.Matches decides whether a host counts as one of a service's
 * domains. When several services match a host, Match picks one by comparing the services' longest
 * domains.
 */
namespace SiteToestemming.Core;

/// <summary>
/// Geeft de ingebouwde serviceselectie en hun domeinen door.
/// </summary>
public sealed class ServiceCatalog
{
    private readonly IReadOnlyList<ServiceDefinition> _services;

    public ServiceCatalog()
    {
        // Every catalog instance points at the same static BuiltInServices list, so all instances
        // return the same services.
        _services = BuiltInServices;
    }

    public IReadOnlyList<ServiceDefinition> Services => _services;

    /// <summary>
    /// Returns the first service whose Id equals the given id, ignoring case, so "YouTube" finds
    /// "youtube". If no service matches, or if id is null, it returns null.
    /// </summary>
    public ServiceDefinition? FindById(string id)
    {
        return _services.FirstOrDefault(service => service.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The ranking uses the longest domain of each whole service, not the domain that actually
    /// matched. For example, YouTube ranks with "youtubei.googleapis.com" (23 characters) even when
    /// the host is "youtu.be". OrderByDescending is stable, so on a tie the service listed first
    /// wins. The host is compared exactly as given, ignoring only case, so a trailing dot or a port
    /// prevents a match.
    /// </summary>
    public ServiceDefinition? Match(string normalizedHost)
    {
        return _services
            .Where(service => service.Matches(normalizedHost))
            .OrderByDescending(service => service.Domains.Max(domain => domain.Length))
            .FirstOrDefault();
    }

    /// <summary>
    /// Created once and shared by every catalog. The ids here are the values that FindById accepts.
    /// </summary>
    public static IReadOnlyList<ServiceDefinition> BuiltInServices { get; } = new[]
    {
        new ServiceDefinition(
            "youtube",
            "YouTube",
            Category.VideoStreaming,
            ["youtube.com", "youtu.be", "youtube-nocookie.com", "googlevideo.com", "ytimg.com", "youtubei.googleapis.com", "yt3.ggpht.com", "yt4.ggpht.com"]),
        new ServiceDefinition(
            "netflix",
            "Netflix",
            Category.VideoStreaming,
            ["netflix.com", "netflix.net", "nflxvideo.net", "nflximg.net", "nflxso.net", "nflxext.com"]),
        new ServiceDefinition(
            "twitch",
            "Twitch",
            Category.VideoStreaming,
            ["twitch.tv", "ttvnw.net", "jtvnw.net", "twitchcdn.net"]),
        new ServiceDefinition(
            "disney-plus",
            "Disney+",
            Category.VideoStreaming,
            ["disneyplus.com", "dssott.com", "bamgrid.com"]),
        new ServiceDefinition(
            "prime-video",
            "Prime Video",
            Category.VideoStreaming,
            ["primevideo.com", "amazonvideo.com", "aiv-cdn.net"]),
        new ServiceDefinition(
            "snapchat",
            "Snapchat",
            Category.SocialMedia,
            ["snapchat.com", "snap.com", "snapkit.com", "sc-cdn.net", "sc-static.net"]),
        new ServiceDefinition(
            "instagram",
            "Instagram",
            Category.SocialMedia,
            ["instagram.com", "cdninstagram.com"]),
        new ServiceDefinition(
            "tiktok",
            "TikTok",
            Category.SocialMedia,
            ["tiktok.com", "tiktokcdn.com", "tiktokv.com", "byteoversea.com"]),
        new ServiceDefinition(
            "facebook",
            "Facebook",
            Category.SocialMedia,
            ["facebook.com", "fb.com", "facebook.net", "fbcdn.net"]),
        new ServiceDefinition(
            "x-twitter",
            "X",
            Category.SocialMedia,
            ["x.com", "twitter.com", "t.co", "twimg.com"]),
        new ServiceDefinition(
            "reddit",
            "Reddit",
            Category.SocialMedia,
            ["reddit.com", "redd.it", "redditmedia.com", "redditstatic.com"]),
        new ServiceDefinition(
            "discord",
            "Discord Web",
            Category.SocialMedia,
            ["discord.com", "discordapp.com", "discordapp.net", "discordcdn.com"]),
        new ServiceDefinition(
            "roblox",
            "Roblox",
            Category.Games,
            ["roblox.com", "rbxcdn.com"]),
        new ServiceDefinition(
            "minecraft",
            "Minecraft website",
            Category.Games,
            ["minecraft.net", "mojang.com"]),
        new ServiceDefinition(
            "sklauncher",
            "SKlauncher website",
            Category.Games,
            ["skmedix.pl"]),
        new ServiceDefinition(
            "poki",
            "Poki",
            Category.Games,
            ["poki.com"]),
        new ServiceDefinition(
            "crazygames",
            "CrazyGames",
            Category.Games,
            ["crazygames.com"]),
        new ServiceDefinition(
            "steam",
            "Steam",
            Category.Games,
            ["steampowered.com", "steamcommunity.com", "steamstatic.com"]),
        new ServiceDefinition(
            "epic-games",
            "Epic Games",
            Category.Games,
            ["epicgames.com", "epicgamescdn.com"]),
        new ServiceDefinition(
            "adult-filter-test",
            "Test voor inhoud voor volwassenen",
            Category.AdultContent,
            ["adult.test", "adult-content.test"])
    };
}

/// <summary>
/// Record equality compares Domains by list reference, not by the domain strings inside the list.
/// </summary>
public sealed record ServiceDefinition(
    string Id,
    string DisplayName,
    Category Category,
    IReadOnlyList<string> Domains)
{
    /// <summary>
    /// The leading "." means only whole labels match. For domain "youtube.com", the host
    /// "m.youtube.com" matches but "notyoutube.com" does not.
    /// </summary>
    public bool Matches(string normalizedHost)
    {
        return Domains.Any(domain =>
            normalizedHost.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
            normalizedHost.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }
}
