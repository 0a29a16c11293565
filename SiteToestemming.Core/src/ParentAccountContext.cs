/*
 * Builds the label shown for the configured child account. A blank SID gives a "not set" text.
 * Otherwise it shows the user name of the account whose SID matches, ignoring case, or a "name
 * unavailable" text when no account matches or the list is null.
 */
namespace SiteToestemming.Core;

public static class ParentAccountContext
{
    public static string Describe(string childSid, IReadOnlyList<WindowsAccountInfo>? accounts)
    {
        if (string.IsNullOrWhiteSpace(childSid))
            return "Nog geen kinderaccount ingesteld";
        string? name = accounts?.FirstOrDefault(account
            => account.Sid.Equals(childSid, StringComparison.OrdinalIgnoreCase))?.UserName;
        return string.IsNullOrWhiteSpace(name)
            ? "Kinderaccount: naam niet beschikbaar"
            : "Kinderaccount: " + name;
    }
}
