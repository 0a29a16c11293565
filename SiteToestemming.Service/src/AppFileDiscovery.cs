/*
 * Searches for a known native app's program files. It builds candidate root folders from per-app
 * folder names under the program folders and the user's AppData, plus matching WindowsApps package
 * folders, then walks each root breadth-first through app-specific subfolder patterns. Every
 * directory and file step counts toward one shared budget of 1500 visits and five seconds, and
 * finding more than 256 files stops the search. Paths for which
 * WindowsFileAppPlatform.HasReparseAncestor is true are skipped. Minecraft also collects version
 * jars and SKlauncher files from Desktop and Downloads. Results are full paths, deduplicated and
 * sorted case-insensitively.
 */
using SiteToestemming.Core;

namespace SiteToestemming.Service;

internal static class AppFileDiscovery
{
    public static IReadOnlyList<string> Find(
        NativeAppDefinition app,
        string home,
        IReadOnlyList<string> programFolders)
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = 0;
        // Ids without an entry here get no named roots, so they are searched only through
        // WindowsApps package folders.
        var names = app.Id switch
        {
            "steam" => new[] { "Steam" },
            "epic" => new[] { @"Epic Games\Launcher" },
            "discord" => new[] { "Discord", "DiscordPTB", "DiscordCanary" },
            "curseforge" => new[] { "CurseForge", "Overwolf" },
            "minecraft" => new[] { "Minecraft Launcher", "Minecraft", "SKlauncher" },
            _ => Array.Empty<string>()
        };
        var roots = programFolders.Where(folder => !string.IsNullOrWhiteSpace(folder))
            .SelectMany(folder => names.Select(name => Path.Combine(folder, name)))
            .ToList();
        foreach (var name in names)
        {
            roots.Add(Path.Combine(home, "AppData", "Local", name));
            roots.Add(Path.Combine(home, "AppData", "Local", "Programs", name));
        }
        if (app.Id == "minecraft") roots.Add(Path.Combine(home, "AppData", "Roaming", "SKlauncher"));

        foreach (var folder in programFolders.Where(folder => !string.IsNullOrWhiteSpace(folder)))
        {
            // Package names containing a wildcard are skipped. Each remaining name becomes a
            // "name_*" pattern matched against folders in WindowsApps under every program folder.
            foreach (var package in app.PackageNames.Where(name => !name.Contains('*')))
            {
                foreach (var packageRoot in Directories(Path.Combine(folder, "WindowsApps"), package + "_*"))
                    roots.Add(packageRoot);
            }
        }

        void Consider(string path)
        {
            Visit();
            if (File.Exists(path) && !WindowsFileAppPlatform.HasReparseAncestor(path))
                result.Add(Path.GetFullPath(path));
            // The check runs after adding, so the 257th distinct file triggers the exception.
            if (result.Count > 256)
                throw new InvalidOperationException("Er zijn te veel appbestanden. Kies de programmabestanden afzonderlijk.");
        }

        void Visit()
        {
            // visited is shared by all local functions and all roots, so the budget covers the
            // whole search rather than each root.
            if (++visited > 1500 || timer.Elapsed > TimeSpan.FromSeconds(5))
                throw new InvalidOperationException("Het zoeken naar deze app duurt te lang. Kies Programma of Java-bestand toevoegen en selecteer het echte bestand.");
        }

        // Directories and Files are lazy iterators: their visit counting and existence check
        // happen only when enumeration starts, not when they are called.
        IEnumerable<string> Directories(string directory, string pattern)
        {
            Visit();
            if (!ExistsWithoutLinks(directory)) yield break;
            foreach (var path in Directory.EnumerateDirectories(directory, pattern))
            {
                Visit();
                if (!WindowsFileAppPlatform.HasReparseAncestor(path)) yield return path;
            }
        }

        IEnumerable<string> Files(string directory, string pattern)
        {
            Visit();
            if (!ExistsWithoutLinks(directory)) yield break;
            foreach (var path in Directory.EnumerateFiles(directory, pattern))
            {
                Visit();
                yield return path;
            }
        }

        // Distinct drops roots listed twice, for example when the same program folder is passed
        // twice.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((root, 0));
            while (queue.TryDequeue(out var current))
            {
                Visit();
                if (!ExistsWithoutLinks(current.Path)) continue;
                // Each executable name is tested only as an exact file in the current folder;
                // SKlauncher is the only wildcard file match.
                foreach (var name in app.ExecutableNames) Consider(Path.Combine(current.Path, name));
                if (app.Id == "minecraft")
                    foreach (var candidate in Files(current.Path, "SKlauncher*")
                        .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".exe" or ".jar"))
                        Consider(candidate);
                // The root has depth 0, so a folder five levels down is still checked for files,
                // but its children are never queued.
                if (current.Depth >= 5) continue;
                foreach (var pattern in Layouts(app.Id))
                    foreach (var child in Directories(current.Path, pattern))
                        queue.Enqueue((child, current.Depth + 1));
            }
        }

        if (app.Id == "minecraft")
        {
            var versions = Path.Combine(home, "AppData", "Roaming", ".minecraft", "versions");
            foreach (var directory in Directories(versions, "*"))
                foreach (var file in Files(directory, "*.jar")) Consider(file);
            foreach (var folder in new[] { "Desktop", "Downloads" })
                foreach (var candidate in Files(Path.Combine(home, folder), "SKlauncher*")
                    .Where(path => Path.GetExtension(path).ToLowerInvariant() is ".exe" or ".jar"))
                    Consider(candidate);
        }
        // The HashSet already removed case-only duplicates; here the results are sorted
        // case-insensitively.
        return result.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    static bool ExistsWithoutLinks(string directory) =>
        Directory.Exists(directory) && !WindowsFileAppPlatform.HasReparseAncestor(directory);

    /// <summary>
    /// Subfolder patterns followed below each root. Netflix has patterns here but no named roots
    /// above, so its walk starts only from package folders.
    /// </summary>
    static string[] Layouts(string id) => id switch
    {
        "discord" => new[] { "app-*" },
        "steam" => new[] { "bin", "cef", "cef.*" },
        "epic" => new[] { "Portal", "Engine", "Binaries", "Win32", "Win64" },
        "curseforge" => new[] { "app-*", "0.*", "1.*", "bin" },
        "minecraft" => new[] { "app-*", "Game", "bin", "Binaries", "Win32", "Win64" },
        "netflix" => new[] { "app", "bin" },
        _ => Array.Empty<string>()
    };
}
