using System.Collections.ObjectModel;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SiteToestemming.Core;
using Xunit;

namespace SiteToestemming.Tests;

public sealed class PolicyEngineTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly PolicyEngine _engine = new(new ServiceCatalog());

    private static PolicyState State(params ExplicitRule[] rules)
    {
        var state = new PolicyState();
        foreach (var rule in rules) state.Rules[rule.Domain] = rule;
        return state;
    }

    private static ExplicitRule Rule(string domain, ExplicitRuleAction action) => new(domain, action, Now, domain);

    [Fact]
    public void Explicit_rules_decide_in_engine_order()
    {
        // A block on the parent domain beats an allow on the exact host.
        var decision = _engine.Evaluate(State(Rule("example.com", ExplicitRuleAction.Block), Rule("www.example.com", ExplicitRuleAction.Allow)), "WWW.Example.com.");
        Assert.Equal((false, DecisionReason.ExplicitBlock, "example.com"), (decision.IsAllowed, decision.Reason, decision.RequestKey));

        // A service block beats a domain allow inside that service.
        decision = _engine.Evaluate(State(Rule("service:youtube", ExplicitRuleAction.Block), Rule("m.youtube.com", ExplicitRuleAction.Allow)), "m.youtube.com");
        Assert.Equal((DecisionReason.ExplicitBlock, "service:youtube"), (decision.Reason, decision.RequestKey));

        // An explicit allow beats the restricted category; a domain allow is named by its domain.
        decision = _engine.Evaluate(State(Rule("youtube.com", ExplicitRuleAction.Allow)), "www.youtube.com");
        Assert.Equal((true, DecisionReason.ExplicitAllow, "youtube.com"), (decision.IsAllowed, decision.Reason, decision.RequestKey));
    }

    [Fact]
    public void Categories_restrict_services_and_listed_domains()
    {
        var state = State();
        state.EnabledCategories.Remove(Category.VideoStreaming);
        state.EnabledCategories[Category.Games] = false;
        // A category missing from the stored state counts as restricted.
        var decision = _engine.Evaluate(state, "youtu.be");
        Assert.Equal((false, DecisionReason.RestrictedCategory, Category.VideoStreaming), (decision.IsAllowed, decision.Reason, decision.Category));
        Assert.True(_engine.Evaluate(state, "roblox.com").IsAllowed);
        Assert.Equal(DecisionReason.DefaultAllow, _engine.Evaluate(state, "notyoutube.com").Reason);

        var rules = CategoryRuleSet.LoadVerified(TestPaths.Rules);
        var withLists = new PolicyEngine(new ServiceCatalog(), rules);
        decision = withLists.Evaluate(state, "www.vimeo.com");
        Assert.Equal((false, Category.VideoStreaming, "domain:www.vimeo.com"), (decision.IsAllowed, decision.Category, decision.RequestKey));
        Assert.True(withLists.Evaluate(state, "miniclip.com").IsAllowed);
    }
}

public sealed class JsonPolicyStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("st-store-").FullName;
    private string PolicyPath => Path.Combine(_directory, "policy.json");

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void First_read_writes_policy_and_backup_and_updates_persist()
    {
        var store = new JsonPolicyStore(PolicyPath);
        store.Read();
        Assert.True(File.Exists(PolicyPath) && File.Exists(PolicyPath + ".last-good"));
        store.Update(state => state.ChildAccountSid = "S-1-5-21-1-2-3-1001");
        Assert.Equal("S-1-5-21-1-2-3-1001", new JsonPolicyStore(PolicyPath).Read().ChildAccountSid);
    }

    [Fact]
    public void Schema_one_clears_requests_and_sets_child_revision()
    {
        File.WriteAllText(PolicyPath, """
            {"schemaVersion":1,"childAccountSid":"S-1-5-21-1-2-3-1001","rules":{},"requests":{"domain:a.nl":
            {"key":"domain:a.nl","displayName":"a.nl","domain":"a.nl","category":null,"firstRequestedAtUtc":"2026-01-01T00:00:00Z",
             "lastRequestedAtUtc":"2026-01-01T00:00:00Z","status":"pending"}},"browserPolicyBackups":{}}
            """);
        var state = new JsonPolicyStore(PolicyPath).Read();
        Assert.Empty(state.Requests);
        Assert.Equal((1L, 6), (state.ChildConfigurationRevision, state.SchemaVersion));
    }

    [Fact]
    public void Damaged_file_falls_back_to_backup()
    {
        var store = new JsonPolicyStore(PolicyPath);
        store.Update(state => state.Revision = 7);
        store.Update(state => state.Revision = 8);
        // A locked file is not damaged: the read fails and the latest policy stays.
        using (new FileStream(PolicyPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.Throws<IOException>(() => new JsonPolicyStore(PolicyPath).Read());
        Assert.Equal(8, new JsonPolicyStore(PolicyPath).Read().Revision);
        File.WriteAllText(PolicyPath, "{ kapot");
        Assert.Equal(7, new JsonPolicyStore(PolicyPath).Read().Revision);
        File.WriteAllText(PolicyPath, "{ kapot");
        File.WriteAllText(PolicyPath + ".last-good", "{ ook kapot");
        Assert.Throws<InvalidDataException>(() => new JsonPolicyStore(PolicyPath).Read());
    }

    [Fact]
    public void Invalid_block_rule_is_quarantined_and_invalid_allow_dropped()
    {
        File.WriteAllText(PolicyPath, """
            {"schemaVersion":6,"rules":{
              "co.uk":{"domain":"co.uk","action":"block","changedAtUtc":"2026-01-01T00:00:00Z","displayName":"co.uk"},
              "com":{"domain":"com","action":"allow","changedAtUtc":"2026-01-01T00:00:00Z","displayName":"com"},
              "WWW.Voorbeeld.nl":{"domain":"WWW.Voorbeeld.nl","action":"allow","changedAtUtc":"2026-01-01T00:00:00Z","displayName":"v"},
              "2001:db8::1":{"domain":"2001:db8::1","action":"block","changedAtUtc":"2026-01-01T00:00:00Z","displayName":"ip"}},
             "requests":{},"browserPolicyBackups":{}}
            """);
        var state = new JsonPolicyStore(PolicyPath).Read();
        Assert.Equal(["www.voorbeeld.nl", "2001:db8::1"], state.Rules.Keys);
        Assert.Equal(["co.uk"], state.QuarantinedRules.Keys);
    }
}

public sealed class WebsiteChoiceTests
{
    [Fact]
    public void Parses_urls_services_and_addresses()
    {
        var site = WebsiteChoice.Parse(" https://ouder:geheim@WWW.BBC.co.uk:8443/nieuws?x=1 ");
        Assert.Equal(("www.bbc.co.uk", "manual-block", "bbc.co.uk"), (site.Argument, site.Command(true), site.SuggestedServiceName));
        Assert.Contains("subdomeinen", site.Scope);
        // The suggestion typed back is accepted and suggests nothing wider.
        Assert.Null(WebsiteChoice.Parse(site.SuggestedServiceName!).SuggestedServiceName);

        var service = WebsiteChoice.Parse("youtube");
        Assert.Equal(("youtube", "service-allow", "youtube.com"), (service.Argument, service.Command(false), service.CheckHost));
        Assert.Equal("YouTube", WebsiteChoice.Parse("m.youtube.com").SuggestedServiceName);
        Assert.Equal("disney-plus", WebsiteChoice.Parse("disney+").Argument);

        var address = WebsiteChoice.Parse("http://192.168.1.20:8080/");
        Assert.Equal(("192.168.1.20", null), (address.Argument, address.SuggestedServiceName));
        Assert.Contains("precies dit adres", address.Scope);
        Assert.Equal("xn--bcher-kva.de", DomainNormalizer.NormalizeManualRule("Bücher.de"));
        Assert.Equal("voorbeeld.nl", DomainNormalizer.NormalizeManualRule("voorbeeld.nl/?r=http://a.nl"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("com")]
    [InlineData("localhost")]
    [InlineData("foo bar.nl")]
    [InlineData("-fout.nl")]
    public void Refuses_empty_invalid_and_public_suffix_input(string text)
    {
        Assert.Throws<FormatException>(() => WebsiteChoice.Parse(text));
    }

    [Fact]
    public void Presentation_names_rule_or_category()
    {
        var blocked = WebsiteCheckPresentation.Create(new WebsiteCheckResult("a.nl", "a.nl", false, DecisionReason.ExplicitBlock, null, "Mijn regel"));
        Assert.True(blocked.NeedsPermission);
        Assert.Contains("Mijn regel", blocked.Explanation);
        var category = WebsiteCheckPresentation.Create(new WebsiteCheckResult("youtube.com", "YouTube", false, DecisionReason.RestrictedCategory, Category.VideoStreaming));
        Assert.Contains("Video", category.Title);
        Assert.False(WebsiteCheckPresentation.Create(new WebsiteCheckResult("a.nl", "a.nl", true, DecisionReason.DefaultAllow, null)).NeedsPermission);
    }
}

public sealed class CategoryRuleSetTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("st-rules-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void Loads_shipped_lists_and_refuses_altered_unlisted_or_invalid_files()
    {
        var rules = CategoryRuleSet.LoadVerified(TestPaths.Rules);
        Assert.Equal(Category.AdultContent, rules.Match("www.xvideos.com"));
        Assert.Null(rules.Match("notxvideos.com"));

        foreach (var file in Directory.GetFiles(TestPaths.Rules))
            File.Copy(file, Path.Combine(_directory, Path.GetFileName(file)));
        File.AppendAllText(Path.Combine(_directory, "Games.txt"), "extra.nl\n");
        Assert.Throws<InvalidDataException>(() => CategoryRuleSet.LoadVerified(_directory));

        File.WriteAllText(Path.Combine(_directory, "Games.txt"), "co.uk\n");
        WriteSums("Games.txt");
        Assert.Throws<InvalidDataException>(() => CategoryRuleSet.LoadVerified(_directory));

        File.WriteAllText(Path.Combine(_directory, "SHA256SUMS"), "");
        Assert.Contains("staat niet in de controlelijst", Assert.Throws<InvalidDataException>(() => CategoryRuleSet.LoadVerified(_directory)).Message);
    }

    private void WriteSums(string changed)
    {
        var sums = File.ReadAllLines(Path.Combine(_directory, "SHA256SUMS"))
            .Where(line => !line.EndsWith(changed))
            .Append(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(_directory, changed)))).ToLowerInvariant() + "  " + changed);
        File.WriteAllLines(Path.Combine(_directory, "SHA256SUMS"), sums);
    }
}

public sealed class UpdateTests : IDisposable
{
    private const string Host = ProductDistribution.Host;
    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer-bytes");
    private readonly RSA _key = RSA.Create(2048);
    private readonly string _directory = Directory.CreateTempSubdirectory("st-update-").FullName;

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_directory, true);
    }

    private string Manifest(string version = "0.2.0", string host = Host, Func<UpdateManifest, UpdateManifest>? tamper = null)
    {
        var manifest = new UpdateManifest(1, version, new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero),
            $"https://{host}/site-toestemming/releases/setup.exe",
            Convert.ToHexString(SHA256.HashData(Installer)), "10.0.19045",
            $"https://{host}/site-toestemming/releases/notes", "Nieuwe versie.", "");
        var signature = _key.SignData(Encoding.UTF8.GetBytes(UpdateManifestVerifier.CreateSigningPayload(manifest)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        manifest = manifest with { Signature = Convert.ToBase64String(signature) };
        return JsonSerializer.Serialize(tamper is null ? manifest : tamper(manifest), new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    private UpdateManifestVerifier Verifier() => new(_key.ExportSubjectPublicKeyInfoPem(), Host);

    [Fact]
    public void Verifies_signed_manifest_and_refuses_tampering_and_other_hosts()
    {
        var update = Verifier().Verify(Manifest(), "0.1.4-beta", new Version(10, 0, 22631));
        Assert.True(update.IsNewer && update.IsCompatible);
        Assert.False(Verifier().Verify(Manifest("0.1.4"), "0.1.4", new Version(10, 0, 22631)).IsNewer);

        Assert.Throws<InvalidDataException>(() => Verifier().Verify(Manifest(tamper: m => m with { ReleaseNotes = "Anders." }), "0.1.4-beta"));
        Assert.Throws<InvalidDataException>(() => Verifier().Verify(Manifest(host: "elders.example"), "0.1.4-beta"));
    }

    [Fact]
    public async Task Checker_and_downloader_accept_only_matching_bytes()
    {
        var manifest = Manifest();
        using var client = new HttpClient(new FakeHandler(request => request.RequestUri!.AbsolutePath.EndsWith("latest.json")
            ? Encoding.UTF8.GetBytes(manifest)
            : Installer));
        var update = await new UpdateChecker(client, Verifier(), ProductDistribution.ManifestUri, Host).CheckAsync("0.1.4-beta");
        var path = await new VerifiedUpdateDownloader(client, Host).DownloadAsync(update, _directory);
        Assert.Equal(Installer, File.ReadAllBytes(path));

        var wrong = update with { InstallerSha256 = new string('0', 64) };
        File.Delete(path);
        await Assert.ThrowsAsync<InvalidDataException>(() => new VerifiedUpdateDownloader(client, Host).DownloadAsync(wrong, _directory));
        Assert.Empty(Directory.GetFiles(_directory));
    }

    private sealed class FakeHandler(Func<HttpRequestMessage, byte[]> body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body(request)), RequestMessage = request });
    }
}

public sealed class SemanticVersionAndListTests
{
    [Fact]
    public void Prereleases_order_below_their_release()
    {
        string[] ordered = ["0.1.4-alpha", "0.1.4-alpha.1", "0.1.4-alpha.beta", "0.1.4-beta", "0.1.4-beta.2", "0.1.4-beta.10", "0.1.4-rc.1", "0.1.4", "0.1.10"];
        for (var index = 1; index < ordered.Length; index++)
            Assert.True(SemanticVersion.Parse(ordered[index - 1]).CompareTo(SemanticVersion.Parse(ordered[index])) < 0, ordered[index]);
        Assert.Throws<FormatException>(() => SemanticVersion.Parse("01.2.3"));
    }

    [Fact]
    public void Snapshot_list_update_keeps_items_and_refuses_duplicate_keys()
    {
        var current = new ObservableCollection<string>(["a:1", "b:1", "c:1"]);
        var kept = current[1];
        SnapshotList.Update(current, ["c:2", "b:1", "d:1"], item => item[..1]);
        Assert.Equal(["c:2", "b:1", "d:1"], current);
        Assert.Same(kept, current[1]);
        Assert.Throws<ArgumentException>(() => SnapshotList.Update(current, ["x:1", "x:2"], item => item[..1]));
        Assert.Equal(["c:2", "b:1", "d:1"], current);
    }
}

public sealed class ParentWindowTests
{
    [Fact]
    public void Setup_completion_account_choice_and_saved_feedback_follow_the_service_answer()
    {
        using var service = new ServiceHarness();
        service.SetChild();
        var child = new WindowsAccountInfo(ServiceHarness.Child.Sid, "Kind", true, true);
        var response = service.Send(ServiceHarness.Parent, "getSnapshot");
        var unconfirmed = SetupCompletionView.Create(child, response);
        Assert.Equal((response.Snapshot!.Health.DutchSummary, false), (unconfirmed.Title, unconfirmed.IsConfirmed));
        var active = response with { Snapshot = response.Snapshot with { Health = response.Snapshot.Health with { Status = ProtectionStatus.Active } } };
        Assert.True(SetupCompletionView.Create(child, active).IsConfirmed);
        // Another child's snapshot, or the error SetupWindow makes of a failed call, confirms nothing.
        Assert.Equal("Bescherming niet bevestigd", SetupCompletionView.Create(child with { Sid = "S-1-5-21-1-2-3-1002" }, active).Title);
        Assert.False(SetupCompletionView.Create(child, ControlResponse.Error("setup-check", "service_unreachable", "x")).IsConfirmed);

        Assert.Equal(("Kind", true), (new SetupAccountChoice(child).DisplayText, new SetupAccountChoice(child).IsReady));
        var notReady = new SetupAccountChoice(child with { IsHiveLoaded = false });
        Assert.Equal(("Kind — eerst aanmelden", false), (notReady.DisplayText, notReady.IsReady));

        // MainWindow passes no status when the refresh after a change failed.
        Assert.True(ParentFeedback.Saved("manual-block", false, null, "voorbeeld.nl").NeedsAttention);
        var saved = ParentFeedback.Saved("access-block", true, ProtectionStatus.Active, "Spel");
        Assert.Equal(("Keuze voor Spel opgeslagen", false), (saved.Title, saved.NeedsAttention));
        Assert.StartsWith("Meld het kind af", saved.Message);
        Assert.Equal("Bescherming vraagt nog aandacht", ParentFeedback.Saved("repair", true, ProtectionStatus.Partial).Title);
    }
}

internal static class TestPaths
{
    public static string Repository { get; } = FindRepository();
    public static string Rules => Path.Combine(Repository, "SiteToestemming.Service", "rules");

    private static string FindRepository()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "SiteToestemming.slnx"))) return directory.FullName;
        throw new DirectoryNotFoundException("SiteToestemming.slnx");
    }
}
