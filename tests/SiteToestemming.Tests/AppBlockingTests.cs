using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using SiteToestemming.Core;
using SiteToestemming.Service;
using Xunit;

namespace SiteToestemming.Tests;

public sealed class AppBlockingTests : IDisposable
{
    private const string Child = "S-1-5-21-1-2-3-1001";
    private const string Open = "D:AI(A;ID;FA;;;SY)";
    private const string Blocked = Open + "(D;;X;;;" + Child + ")";
    private const string Exe = @"C:\Users\kind\AppData\Local\Discord\app-1\Discord.exe";
    private readonly string _dir = Directory.CreateTempSubdirectory("st-apps-").FullName;
    private readonly JsonPolicyStore _store;
    private readonly ServiceOptions _options;
    private readonly FakeFiles _files = new();

    public AppBlockingTests()
    {
        _store = new JsonPolicyStore(Path.Combine(_dir, "policy.json"));
        _store.Update(state => state.ChildAccountSid = Child);
        _options = new ServiceOptions { DataDirectory = _dir };
        _files.Add(Exe, 1);
        _files.Found["discord"] = [Exe];
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private NativeAppManager Native() => new(_store, _options, (IFileAppPlatform)_files);

    [Fact]
    public void Blocking_a_catalog_app_denies_its_files_until_access_is_given()
    {
        var native = Native();
        // No file found for the child: the parent is pointed to adding the file.
        Assert.Contains("App toevoegen", Assert.Throws<InvalidOperationException>(() => native.SetBlocked("steam", true)).Message);
        Assert.Throws<ArgumentException>(() => native.SetBlocked("onbekend", true));

        native.SetBlocked("discord", true);
        Assert.Equal([Exe], _store.Read().NativeApps["discord"].ProtectedFiles!);
        Assert.Equal(Blocked, _files.Security(Exe));
        Assert.True(native.Evaluate().IsHealthy);

        native.SetBlocked("all", false);
        Assert.False(_store.Read().NativeApps["discord"].IsBlocked);
        Assert.Equal(Open, _files.Security(Exe));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(_dir, "app-files.owned.json")));
    }

    [Fact]
    public void Set_app_access_reaches_both_sides_and_reports_an_incomplete_change()
    {
        using var service = new ServiceHarness(_files, new FakeNetwork());
        service.SetChild();
        // Network recovery data that fits no stored choice stops the internet side before it
        // changes anything; the start block is applied all the same.
        File.WriteAllText(Path.Combine(service.Options.DataDirectory, "app-network.pending.json"),
            JsonSerializer.Serialize(new AppNetworkTransaction("oud", "nieuw", [], [])));
        var response = service.Send(ServiceHarness.Parent, "setAppAccess", "discord", "true");
        Assert.Equal("app_access_incomplete", response.ErrorCode);
        Assert.Contains("Netwerkherstelgegevens", response.ErrorMessage);
        Assert.Equal(Blocked, _files.Security(Exe));
        Assert.True(service.Store.Read().NativeApps["discord"].IsBlocked);
    }

    [Fact]
    public void An_added_jar_is_blocked_with_read_denied_under_the_network_id()
    {
        var jar = Path.Combine(_dir, "SKlauncher.jar");
        File.WriteAllText(jar, "");
        _files.Add(jar, 2);
        var native = Native();

        native.AddExecutable(jar);
        // Same key as AppInternetManager gives the file.
        var id = "file-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(jar.ToUpperInvariant())))[..24];
        var app = _store.Read().NativeApps[id];
        Assert.Equal((true, jar, jar), (app.IsBlocked, app.ExecutablePath, app.ProtectedFiles!.Single()));
        Assert.Equal(Open + "(D;;RX;;;" + Child + ")", _files.Security(jar));

        Assert.Throws<ArgumentException>(() => native.AddExecutable(Path.Combine(_dir, "policy.json")));
        Assert.Throws<ArgumentException>(() => native.AddExecutable("SKlauncher.jar"));
    }

    [Fact]
    public void A_replaced_file_is_unhealthy_until_repaired_and_a_foreign_change_is_refused()
    {
        var apps = new FileAppManager(_store, _options, _files);
        apps.SetBlocked("discord", true);
        Assert.True(apps.Evaluate(true).IsHealthy);

        // An app update put a new file in place: it no longer carries the block.
        _files.Add(Exe, 9);
        Assert.False(apps.Evaluate(true).IsHealthy);
        apps.Repair();
        Assert.Equal(Blocked, _files.Security(Exe));
        Assert.True(apps.Evaluate(true).IsHealthy);

        // Someone else changed the security of our file: nothing is overwritten.
        _files.Add(Exe, 9, Open + "(A;;FA;;;WD)");
        Assert.Contains("niet overschreven", Assert.Throws<InvalidOperationException>(apps.Repair).Message);
        Assert.Equal(Open + "(A;;FA;;;WD)", _files.Security(Exe));
    }

    [Fact]
    public void Recover_undoes_or_finishes_an_interrupted_change_as_the_store_says()
    {
        var apps = new FileAppManager(_store, _options, _files);
        apps.SetBlocked("discord", true);
        var blocked = _store.Read().NativeApps;
        var open = new Dictionary<string, NativeAppPermission>(blocked) { ["discord"] = blocked["discord"] with { IsBlocked = false } };
        var rules = JsonSerializer.Deserialize<AppFileRule[]>(File.ReadAllText(Path.Combine(_dir, "app-files.owned.json")))!;
        var pending = Path.Combine(_dir, "app-files.pending.json");
        // Giving access stopped after Windows was changed, before the store was.
        void Interrupt()
        {
            File.WriteAllText(pending, JsonSerializer.Serialize(new AppFileTransaction(FileAppManager.ChoiceHash(blocked), FileAppManager.ChoiceHash(open), rules, [])));
            _files.Add(Exe, 1);
        }

        Interrupt();
        Assert.True(apps.Evaluate(true).IsHealthy);
        Assert.Equal(Blocked, _files.Security(Exe));

        Interrupt();
        _store.Update(state => state.NativeApps = open);
        Assert.True(apps.Evaluate(true).IsHealthy);
        Assert.Equal(Open, _files.Security(Exe));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(_dir, "app-files.owned.json")));
        Assert.False(File.Exists(pending));
    }

    [Fact]
    public void Network_rules_change_only_when_owned_and_roll_back_when_not_confirmed()
    {
        var filter = new AppNetworkFilter(Guid.NewGuid(), WindowsAppNetworkPlatform.Layers[0], Child, [1, 2]);
        var ledger = Path.Combine(_dir, "app-network.owned.json");
        var network = new FakeNetwork { Filters = [filter] };
        var manager = new AppInternetManager(_store, _options, network);

        File.WriteAllText(ledger, "[]");
        Assert.Contains("niet overschreven", Assert.Throws<InvalidOperationException>(manager.Restore).Message);
        Assert.Equal(0, network.Replaced);

        // Windows still shows the old rule right after the removal.
        File.WriteAllText(ledger, JsonSerializer.Serialize(new[] { filter }));
        network.Stale = [filter];
        Assert.Contains("niet bevestigd", Assert.Throws<InvalidOperationException>(manager.Restore).Message);
        Assert.Equal((2, filter.Key), (network.Replaced, network.Filters.Single().Key));
        Assert.False(File.Exists(Path.Combine(_dir, "app-network.pending.json")));
        Assert.False(manager.Evaluate(true).IsHealthy);
    }

    [Fact]
    public void Legacy_path_refuses_foreign_AppLocker_rules()
    {
        // A first block (no backup yet) meets foreign rules only after RequireChild, whose
        // SecurityIdentifier does not run on Linux; Restore with a backup reaches the same check.
        File.WriteAllText(Path.Combine(_dir, "native-app-policy.original.xml"), "<AppLockerPolicy Version=\"1\" />");
        var foreign = NativeAppPolicy.Build("S-1-5-21-9-9-9-500", [new("x", "X", true, [Hash("0xAB")])]);
        var platform = new FakeAppLocker(new(foreign, foreign, true, true));

        Assert.Contains("Andere Windows-appregels", Assert.Throws<InvalidOperationException>(new NativeAppManager(_store, _options, platform).Restore).Message);
        Assert.Empty(platform.Applied);
    }

    [Fact]
    public void Policy_denies_blocked_apps_to_the_child_and_fingerprints_any_layout()
    {
        var xml = NativeAppPolicy.Build(Child, [new("steam", "Steam", true, [Hash("0xABCDEF")]), new("epic", "Epic", false, [Hash("0x1234")])]);
        var exe = XElement.Parse(xml).Element("RuleCollection")!;
        Assert.Equal("Exe Enabled", exe.Attribute("Type")!.Value + " " + exe.Attribute("EnforcementMode")!.Value);
        var rules = exe.Elements().Select(rule => rule.Attribute("UserOrGroupSid")!.Value + " " + rule.Attribute("Action")!.Value + " " + rule.Element("Conditions")!.Elements().Single().ToString(SaveOptions.DisableFormatting)).ToArray();
        Assert.Equal(["S-1-1-0 Allow <FilePathCondition Path=\"*\" />", $"{Child} Deny <FileHashCondition>{Hash("0xABCDEF")}</FileHashCondition>"], rules);

        Assert.True(NativeAppPolicy.IsEmpty(" "));
        Assert.True(NativeAppPolicy.IsEmpty("<AppLockerPolicy Version=\"1\"><RuleCollection Type=\"Exe\" EnforcementMode=\"NotConfigured\" /></AppLockerPolicy>"));
        Assert.False(NativeAppPolicy.IsEmpty(xml));

        // As Windows may read it back: declaration, indentation, empty collections, other
        // attribute and rule order, lower-case hash data.
        var other = XElement.Parse(xml);
        var collection = other.Element("RuleCollection")!;
        collection.ReplaceNodes(collection.Elements().Reverse().Select(rule => new XElement(rule.Name, rule.Attributes().Reverse(), rule.Nodes())).ToArray());
        other.AddFirst(new XElement("RuleCollection", new XAttribute("Type", "Dll"), new XAttribute("EnforcementMode", "NotConfigured")));
        foreach (var data in other.Descendants("FileHash").Attributes("Data")) data.Value = data.Value.ToLowerInvariant();
        Assert.Equal(NativeAppPolicy.Fingerprint(xml), NativeAppPolicy.Fingerprint("<?xml version=\"1.0\"?>\r\n" + other));
        Assert.NotEqual(NativeAppPolicy.Fingerprint(xml), NativeAppPolicy.Fingerprint(xml.Replace("Deny", "Allow")));
        Assert.Equal(NativeAppPolicy.Fingerprint("<Path Value=\"C:\\A.EXE\" />"), NativeAppPolicy.Fingerprint("<Path  Value=\"C:\\A.EXE\"/>"));
    }

    private static string Hash(string data) => $"<FileHash Type=\"SHA256\" Data=\"{data}\" SourceFileName=\"a.exe\" SourceFileLength=\"1\" />";

    private sealed class FakeFiles : IFileAppPlatform
    {
        public readonly Dictionary<string, AppFileSnapshot> Files = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string[]> Found = [];
        public void Add(string path, ulong id, string security = Open) => Files[path] = new(path, new(@"C:\", 7, id), security);
        public string Security(string path) => Files[path].Security;
        public IReadOnlyList<string> Discover(NativeAppDefinition app, string childSid) => Found.GetValueOrDefault(app.Id, []);
        public AppFileSnapshot Capture(string path) => Files.TryGetValue(path, out var file) ? file : throw new FileNotFoundException(path);
        public string Block(string security, string childSid, bool denyRead) => security + $"(D;;{(denyRead ? "RX" : "X")};;;{childSid})";
        public void Write(string path, AppFileIdentity identity, string security) => Files[path] = Files[path] with { Security = security };
    }

    private sealed class FakeNetwork : IAppNetworkPlatform
    {
        public List<AppNetworkFilter> Filters = [];
        public IReadOnlyList<AppNetworkFilter>? Stale;
        public int Replaced;
        public IReadOnlyList<string> Discover(NativeAppDefinition app, string childSid) => [];
        public byte[] Identify(string path) => [1];
        public void Replace(IReadOnlyList<AppNetworkFilter> expected, IReadOnlyList<AppNetworkFilter> desired) { Replaced++; Filters = [.. desired]; }

        public IReadOnlyList<AppNetworkFilter> Read()
        {
            if (Replaced == 0 || Stale is not { } stale) return Filters;
            Stale = null;
            return stale;
        }
    }

    private sealed class FakeAppLocker(NativePlatformState state) : INativeAppPlatform
    {
        public readonly List<string> Applied = [];
        public NativePlatformState Read() => state;
        public void Apply(string policyXml) => Applied.Add(policyXml);
        public IReadOnlyList<string> IdentifyFiles(IReadOnlyList<string> paths) => [];
    }
}
