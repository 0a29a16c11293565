using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

/// <summary>
/// AppLocker policy text for the legacy start block. Pure XML work, no Windows calls.
/// </summary>
internal static class NativeAppPolicy
{
    /// <summary>
    /// Enforces the Exe collection with one allow-all rule for Everyone, so only the child's deny
    /// rules change what runs. Identity rules are AppLocker FileHash elements as IdentifyFiles
    /// returns them. Rule ids come from the content, so the same choices give the same policy.
    /// </summary>
    public static string Build(string? childSid, IEnumerable<NativeAppPermission> apps)
    {
        if (childSid?.StartsWith("S-1-5-21-", StringComparison.Ordinal) != true) throw new InvalidOperationException("Kies eerst het standaardaccount van je kind.");
        var exe = new XElement("RuleCollection", new XAttribute("Type", "Exe"), new XAttribute("EnforcementMode", "Enabled"),
            Rule("FilePathRule", "*", "SiteToestemming: alle programma's", "S-1-1-0", "Allow", new XElement("FilePathCondition", new XAttribute("Path", "*"))));
        foreach (var app in apps.Where(app => app.IsBlocked && app.IdentityRules.Count > 0).OrderBy(app => app.Id, StringComparer.Ordinal))
            exe.Add(Rule("FileHashRule", app.Id, "SiteToestemming: " + app.DisplayName, childSid, "Deny",
                new XElement("FileHashCondition", app.IdentityRules.Distinct(StringComparer.Ordinal).Select(FileHash))));
        return new XElement("AppLockerPolicy", new XAttribute("Version", "1"), exe).ToString(SaveOptions.DisableFormatting);
    }

    public static bool IsEmpty(string xml) => !Parse(xml).Descendants().Any(element => element.Name.LocalName.EndsWith("Rule", StringComparison.Ordinal));

    /// <summary>
    /// Hashes a canonical form: attributes and child elements sorted, whitespace trimmed, hex-like
    /// values upper-cased and empty unconfigured rule collections dropped.
    /// </summary>
    public static string Fingerprint(string xml)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(Parse(xml)).ToString(SaveOptions.DisableFormatting))));

    private static XElement Rule(string kind, string key, string name, string sid, string action, XElement condition)
    {
        var conditions = new XElement("Conditions", condition);
        var id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(kind + "|" + key + "|" + sid + "|" + conditions))[..16]);
        return new(kind, new XAttribute("Id", id), new XAttribute("Name", name), new XAttribute("Description", ""),
            new XAttribute("UserOrGroupSid", sid), new XAttribute("Action", action), conditions);
    }

    private static XElement FileHash(string rule)
    {
        var hash = XElement.Parse(rule);
        return hash.Name == "FileHash" && !hash.HasElements ? hash : throw new InvalidOperationException("Een opgeslagen appherkenning is ongeldig.");
    }

    /// <summary>
    /// Reads a whole policy or any fragment; a blank text gives an empty container.
    /// </summary>
    private static XElement Parse(string xml)
    {
        var root = new XElement("Fragment");
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
        reader.MoveToContent();
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element) root.Add(XNode.ReadFrom(reader));
            else reader.Read();
        }
        return root;
    }

    private static XElement Canonical(XElement element)
    {
        var text = string.Concat(element.Nodes().OfType<XText>().Select(node => node.Value)).Trim();
        return new(element.Name,
            element.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration).OrderBy(attribute => attribute.Name.ToString(), StringComparer.Ordinal)
                .Select(attribute => new XAttribute(attribute.Name, Value(attribute.Value))),
            text.Length > 0 ? Value(text) : null,
            element.Elements()
                .Where(child => !(child.Name == "RuleCollection" && (string?)child.Attribute("EnforcementMode") == "NotConfigured" && !child.HasElements))
                .Select(Canonical).OrderBy(child => child.ToString(SaveOptions.DisableFormatting), StringComparer.Ordinal));
    }

    private static string Value(string value)
    {
        value = value.Trim();
        // Hash data and GUIDs compare without regard to letter case.
        return Regex.IsMatch(value, "^[0-9A-Fa-fXx{}-]+$") ? value.ToUpperInvariant() : value;
    }
}
