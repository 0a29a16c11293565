using System.Security.AccessControl;
using System.Security.Principal;

namespace SiteToestemming.Service;

internal static class ProtectedStorageSecurity
{
    /// <summary>
    /// Protected rules (nothing inherited from above): full control for SYSTEM and Administrators
    /// only. The owner is SYSTEM when the service runs as SYSTEM, else Administrators.
    /// </summary>
    public static void ConfigureFileSecurity(FileSystemSecurity security, InheritanceFlags inheritance, bool runningAsSystem)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { system, administrators })
        {
            security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inheritance,
                PropagationFlags.None, AccessControlType.Allow));
        }

        security.SetOwner(runningAsSystem ? system : administrators);
    }
}
