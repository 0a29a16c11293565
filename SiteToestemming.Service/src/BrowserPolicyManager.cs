using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

/// <summary>
/// Points the child's Chrome, Edge and Firefox at the filtering proxy through policy values in
/// the child's loaded hive (HKEY_USERS\&lt;sid&gt;\Software\Policies). Every value written is a slot,
/// named "key\value"; a backup per slot lets Restore put the account back exactly as it was.
/// The constructor touches no registry.
/// </summary>
public sealed class BrowserPolicyManager(ServiceOptions options)
{
    private const string ChromeKey = @"Software\Policies\Google\Chrome";
    private const string EdgeKey = @"Software\Policies\Microsoft\Edge";
    private const string FirefoxKey = @"Software\Policies\Mozilla\Firefox\Proxy";

    private IReadOnlyList<(string Key, string Name, object Value, RegistryValueKind Kind)> Slots =>
    [
        (ChromeKey, "ProxyMode", "fixed_servers", RegistryValueKind.String),
        (ChromeKey, "ProxyServer", ProxyServer, RegistryValueKind.String),
        (EdgeKey, "ProxyMode", "fixed_servers", RegistryValueKind.String),
        (EdgeKey, "ProxyServer", ProxyServer, RegistryValueKind.String),
        (FirefoxKey, "Mode", "manual", RegistryValueKind.String),
        (FirefoxKey, "HTTPProxy", ProxyServer, RegistryValueKind.String),
        (FirefoxKey, "UseHTTPProxyForAllProtocols", 1, RegistryValueKind.DWord),
        (FirefoxKey, "Locked", 1, RegistryValueKind.DWord),
    ];

    private string ProxyServer => "127.0.0.1:" + options.ProxyPort.ToString(CultureInfo.InvariantCulture);

    public IReadOnlyDictionary<string, BrowserPolicyBackup> Capture(string sid)
    {
        using var hive = OpenHive(sid, writable: false);
        var backups = new Dictionary<string, BrowserPolicyBackup>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in Slots)
        {
            using var key = hive.OpenSubKey(slot.Key);
            var value = key?.GetValue(slot.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            var kind = value is null ? (RegistryValueKind?)null : key!.GetValueKind(slot.Name);
            backups[slot.Key + "\\" + slot.Name] = new BrowserPolicyBackup(
                value is not null,
                value is null ? null : ToText(value, kind!.Value),
                key is not null,
                key?.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
                    .GetSecurityDescriptorSddlForm(AccessControlSections.Access | AccessControlSections.Owner),
                (int?)kind);
        }

        return backups;
    }

    /// <summary>
    /// Only the slots that existing does not hold yet, so the first backup of a slot is kept.
    /// </summary>
    public IReadOnlyDictionary<string, BrowserPolicyBackup> CaptureMissing(string sid, IReadOnlyDictionary<string, BrowserPolicyBackup> existing)
        => Capture(sid).Where(pair => !existing.ContainsKey(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Writes every slot, then lets only SYSTEM and Administrators change the keys; the child may
    /// read them.
    /// </summary>
    public void Apply(string sid)
    {
        using var hive = OpenHive(sid, writable: true);
        foreach (var slot in Slots)
        {
            using var key = hive.CreateSubKey(slot.Key, writable: true);
            key.SetValue(slot.Name, slot.Value, slot.Kind);
        }

        foreach (var keyPath in Slots.Select(slot => slot.Key).Distinct())
        {
            using var key = hive.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadKey | RegistryRights.ChangePermissions)!;
            var security = new RegistrySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(sidType, null), RegistryRights.FullControl,
                    InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            }

            security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(sid), RegistryRights.ReadKey,
                InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
            key.SetAccessControl(security);
        }
    }

    /// <summary>
    /// Puts each backed-up slot back: the old value and kind, or no value; a key that did not
    /// exist is removed again once empty, else its old security returns.
    /// </summary>
    public void Restore(string sid, IReadOnlyDictionary<string, BrowserPolicyBackup> backups)
    {
        using var hive = OpenHive(sid, writable: true);
        foreach (var group in Slots.GroupBy(slot => slot.Key))
        {
            var slots = group.Where(slot => backups.ContainsKey(group.Key + "\\" + slot.Name)).ToArray();
            if (slots.Length == 0)
                continue;
            // Slots of one key share its existence and security.
            var first = backups[group.Key + "\\" + slots[0].Name];
            using (var key = hive.CreateSubKey(group.Key, writable: true))
            {
                foreach (var slot in slots)
                {
                    var backup = backups[group.Key + "\\" + slot.Name];
                    if (backup.ValueExisted)
                    {
                        var kind = (RegistryValueKind)(backup.PreviousValueKind ?? (int)RegistryValueKind.String);
                        key.SetValue(slot.Name, FromText(backup.PreviousValue ?? string.Empty, kind), kind);
                    }
                    else
                    {
                        key.DeleteValue(slot.Name, throwOnMissingValue: false);
                    }
                }

                // Apply never changes the owner, so only the old DACL returns.
                if (first.KeyExisted && first.PreviousSecurityDescriptor is { } sddl)
                {
                    var security = new RegistrySecurity();
                    security.SetSecurityDescriptorSddlForm(sddl, AccessControlSections.Access);
                    using var secured = hive.OpenSubKey(group.Key, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadKey | RegistryRights.ChangePermissions)!;
                    secured.SetAccessControl(security);
                }
            }

            using var check = hive.OpenSubKey(group.Key);
            if (!first.KeyExisted && check is { ValueCount: 0, SubKeyCount: 0 })
                hive.DeleteSubKey(group.Key, throwOnMissingSubKey: false);
        }
    }

    /// <summary>
    /// True when every slot holds the value Apply writes, for the health check.
    /// </summary>
    public bool IsApplied(string sid)
    {
        using var hive = OpenHive(sid, writable: false);
        return Slots.All(slot =>
        {
            using var key = hive.OpenSubKey(slot.Key);
            return Equals(key?.GetValue(slot.Name), slot.Value);
        });
    }

    private static RegistryKey OpenHive(string sid, bool writable)
        => Registry.Users.OpenSubKey(sid, writable)
           ?? throw new InvalidOperationException("De browserinstellingen van het kinderaccount zijn niet bereikbaar. Meld het kinderaccount aan en laat het aangemeld; probeer het daarna opnieuw.");

    private static string ToText(object value, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.MultiString => string.Join('\0', (string[])value),
        RegistryValueKind.Binary => Convert.ToBase64String((byte[])value),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    private static object FromText(string text, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.MultiString => text.Split('\0'),
        RegistryValueKind.Binary => Convert.FromBase64String(text),
        RegistryValueKind.DWord => int.Parse(text, CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => long.Parse(text, CultureInfo.InvariantCulture),
        _ => text
    };
}
