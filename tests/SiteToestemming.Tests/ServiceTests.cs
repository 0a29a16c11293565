/*
 * Wires the service's store, policy engine, attempt registry, proxy, managers and control
 * dispatcher into a harness over a temporary data folder. A settable clock drives all
 * time-dependent behaviour. Tests then drive the service three ways: through the real HTTP proxy
 * on a loopback port, by calling the dispatcher directly with a chosen caller identity, or over a
 * named pipe served once. The bounded file logger and the blocked-attempt registry are also tested
 * on their own, for rotation, expiry, the size cap and revision scoping.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SiteToestemming.Core;
using SiteToestemming.Service;
using Xunit;

namespace SiteToestemming.Tests;

/// <summary>
/// Time only moves when a test assigns Now, so expiry checks such as the fifteen-minute window are
/// exact.
/// </summary>
internal sealed class ManualClock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>
/// The service's parts joined as Program.cs joins them, over a policy in a temp folder.
/// </summary>
internal sealed class ServiceHarness : IDisposable
{
    /// <summary>
    /// The three identities cover the access rules the dispatcher tests check: Parent may change
    /// policy, LookingParent may read snapshots but gets administrator_required on changes, and
    /// Child gets parent_account_required on parent commands.
    /// </summary>
    public static readonly ClientIdentity Parent = new("S-1-5-21-9-9-9-500", true, false, false);
    public static readonly ClientIdentity Child = new("S-1-5-21-1-2-3-1001", false, false, false);
    public static readonly ClientIdentity LookingParent = new("S-1-5-21-9-9-9-501", false, false, true);

    public ServiceHarness(IFileAppPlatform? files = null, IAppNetworkPlatform? network = null)
    {
        // Port 0 leaves the listening port to the operating system, so tests read the real address
        // from Proxy.Endpoint after starting the proxy.
        Options = new ServiceOptions { DataDirectory = Directory.CreateTempSubdirectory("st-service-").FullName, ProxyPort = 0 };
        Store = new JsonPolicyStore(Path.Combine(Options.DataDirectory, "policy.json"));
        var catalog = new ServiceCatalog();
        var engine = new PolicyEngine(catalog, CategoryRuleSet.LoadVerified(TestPaths.Rules));
        Attempts = new BlockedAttemptRegistry(Clock);
        Proxy = new HttpConnectProxy(Options, Store, engine, Attempts, NullLogger<HttpConnectProxy>.Instance);
        var browser = new BrowserPolicyManager(Options);
        // Passing null keeps the managers' own platforms, and a test can substitute file or
        // network platforms without changing the rest of the wiring.
        var native = files is null ? new NativeAppManager(Store, Options) : new NativeAppManager(Store, Options, files);
        var internet = network is null ? new AppInternetManager(Store, Options) : new AppInternetManager(Store, Options, network);
        Dispatcher = new ControlRequestDispatcher(Store, new PolicyMutator(catalog, Clock), engine, Attempts, browser,
            new WindowsAccountValidator(), new ProtectionHealthService(Store, Proxy, browser, native, internet), native, internet);
        Worker = new ControlPipeWorker(Dispatcher, NullLogger<ControlPipeWorker>.Instance);
    }

    public ManualClock Clock { get; } = new();
    public ServiceOptions Options { get; }
    public JsonPolicyStore Store { get; }
    public BlockedAttemptRegistry Attempts { get; }
    public HttpConnectProxy Proxy { get; }
    public ControlRequestDispatcher Dispatcher { get; }
    public ControlPipeWorker Worker { get; }

    /// <summary>
    /// Makes Child the configured child; raising the revision later hides requests and attempts
    /// recorded under the older revision.
    /// </summary>
    public void SetChild(long revision = 1) => Store.Update(state =>
    {
        state.ChildAccountSid = Child.Sid;
        state.ChildConfigurationRevision = revision;
        return true;
    });

    /// <summary>
    /// Each request gets a new id, and the identity is passed in rather than read from a
    /// connection, so tests can act as any account.
    /// </summary>
    public ControlResponse Send(ClientIdentity identity, string command, string? argument = null, string? value = null)
        => Dispatcher.Dispatch(new ControlRequest(Guid.NewGuid().ToString("N"), command, argument, value), identity);

    /// <summary>
    /// Serves one connection on a fresh pipe through the worker's per-connection method.
    /// </summary>
    public async Task ServeOnceAsync(string pipeName, ClientIdentity identity)
    {
        // Only one instance is allowed, so this method serves exactly one client and then releases
        // the name.
        await using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        await Worker.HandleConnectionAsync(server, identity, CancellationToken.None);
    }

    public void Dispose() => Directory.Delete(Options.DataDirectory, true);
}

public sealed class ProxyTests : IDisposable
{
    private readonly ServiceHarness _service = new();
    /// <summary>
    /// The sixty-second timeout bounds a proxy left running if a test hangs; Dispose also cancels
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromSeconds(60));

    public void Dispose()
    {
        _stop.Cancel();
        _service.Dispose();
    }

    /// <summary>
    /// Without a tunnel payload, the proxy closing the connection ends ReadToEndAsync. With one, it
    /// reads the status line and one more line, expected to be the blank line ending the reply
    /// headers. It then sends the payload and returns "status|first relayed line".
    /// </summary>
    private static async Task<string> ExchangeAsync(IPEndPoint proxy, string request, string? tunnelled = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(proxy);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        var reader = new StreamReader(stream, Encoding.UTF8);
        if (tunnelled is null)
            return await reader.ReadToEndAsync();
        var status = await reader.ReadLineAsync();
        await reader.ReadLineAsync();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(tunnelled));
        return status + "|" + await reader.ReadLineAsync();
    }

    [Fact]
    public async Task Blocked_visit_becomes_a_request_the_parent_allows_and_allowed_hosts_are_relayed()
    {
        _service.SetChild();
        // Started and not awaited; it runs until _stop is cancelled in Dispose.
        _ = _service.Proxy.RunAsync(_stop.Token);
        var proxy = _service.Proxy.Endpoint!;

        var blocked = await ExchangeAsync(proxy, "CONNECT www.youtube.com:443 HTTP/1.1\r\nHost: www.youtube.com:443\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 403", blocked);
        Assert.Contains("toestemming", blocked);

        var status = _service.Send(ServiceHarness.Child, "getChildStatus").ChildStatus!;
        Assert.Equal(("service:youtube", "YouTube"), (status.LastBlockedAttempt!.Key, status.LastBlockedAttempt.DisplayName));
        Assert.True(_service.Send(ServiceHarness.Child, "requestAccess", "service:youtube").Success);
        Assert.Equal("service:youtube", Assert.Single(_service.Send(ServiceHarness.Parent, "getSnapshot").Snapshot!.PendingRequests).Key);
        var allowed = _service.Send(ServiceHarness.Parent, "allow", "service:youtube").Snapshot!;
        Assert.Empty(allowed.PendingRequests);
        Assert.Equal("service:youtube", Assert.Single(allowed.AllowedRules).Domain);
        // The second health item is the proxy, reported healthy while RunAsync is serving.
        Assert.Equal(("proxy", true), (allowed.Health.Items[1].Id, allowed.Health.Items[1].IsHealthy));

        // Loopback is explicitly allowed so the child's proxied requests may reach the local echo
        // server below.
        Assert.True(_service.Send(ServiceHarness.Parent, "setManualRule", "127.0.0.1", "Allow").Success);
        using var upstream = new TcpListener(IPAddress.Loopback, 0);
        upstream.Start();
        var port = ((IPEndPoint)upstream.LocalEndpoint).Port;
        // Serves the two upstream connections in order: first the CONNECT tunnel, which echoes one
        // line, then the plain GET, whose request line is returned as the response body.
        var echo = Task.Run(async () =>
        {
            using var tunnel = await upstream.AcceptTcpClientAsync();
            var line = await new StreamReader(tunnel.GetStream()).ReadLineAsync();
            await tunnel.GetStream().WriteAsync(Encoding.ASCII.GetBytes("echo " + line + "\n"));
            using var plain = await upstream.AcceptTcpClientAsync();
            var head = await new StreamReader(plain.GetStream()).ReadLineAsync();
            await plain.GetStream().WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + head!.Length + "\r\n\r\n" + head));
        });

        Assert.Equal("HTTP/1.1 200 Connection Established|echo ping",
            await ExchangeAsync(proxy, $"CONNECT 127.0.0.1:{port} HTTP/1.1\r\n\r\n", "ping\n"));
        var forwarded = await ExchangeAsync(proxy, $"GET http://127.0.0.1:{port}/pad?x=1 HTTP/1.1\r\nHost: 127.0.0.1\r\nProxy-Connection: keep-alive\r\n\r\n");
        // The response body is the request line the upstream saw, so this proves the proxy rewrote
        // the absolute URL to the path-only form "/pad?x=1".
        Assert.EndsWith("GET /pad?x=1 HTTP/1.1", forwarded);
        await echo;

        Assert.StartsWith("HTTP/1.1 400", await ExchangeAsync(proxy, "GET /relatief HTTP/1.1\r\n\r\n"));
        // A 20000-character header must be refused with 400 rather than relayed.
        Assert.StartsWith("HTTP/1.1 400", await ExchangeAsync(proxy, "GET http://a.nl/ HTTP/1.1\r\nX: " + new string('a', 20000) + "\r\n\r\n"));
    }
}

public sealed class DispatcherTests : IDisposable
{
    private readonly ServiceHarness _service = new();

    public void Dispose() => _service.Dispose();

    [Fact]
    public void Changes_need_an_elevated_administrator_and_status_a_parent_account()
    {
        // LookingParent is refused changes but may read; Child is refused even the read-only
        // parent commands; an unknown command name is reported before any account check.
        Assert.Equal("administrator_required", _service.Send(ServiceHarness.LookingParent, "setCategory", "Games", "false").ErrorCode);
        Assert.True(_service.Send(ServiceHarness.LookingParent, "getSnapshot").Success);
        Assert.Equal("parent_account_required", _service.Send(ServiceHarness.Child, "getSnapshot").ErrorCode);
        Assert.Equal("parent_account_required", _service.Send(ServiceHarness.Child, "checkWebsite", "a.nl").ErrorCode);
        Assert.Equal("unknown_command", _service.Send(ServiceHarness.Child, "format").ErrorCode);
    }

    [Fact]
    public void Parent_edits_change_the_stored_policy()
    {
        _service.SetChild();
        var parent = ServiceHarness.Parent;
        Assert.True(_service.Send(parent, "setServiceRule", "tiktok", "Block").Success);
        Assert.True(_service.Send(parent, "setManualRule", "https://www.voorbeeld.nl/pad", "Allow").Success);
        Assert.True(_service.Send(parent, "revoke", "www.voorbeeld.nl").Success);
        // Revoking the allowed host turned it into a blocked rule, and this turns the tiktok
        // service block into an allowed rule; so after both steps each list holds one entry.
        var snapshot = _service.Send(parent, "allowBlockedRule", "service:tiktok").Snapshot!;
        Assert.Equal(["service:tiktok"], snapshot.AllowedRules.Select(rule => rule.Domain));
        Assert.Equal(["www.voorbeeld.nl"], snapshot.BlockedRules.Select(rule => rule.Domain));
        // A second allowBlockedRule fails because the rule is no longer in the blocked list.
        Assert.Equal("invalid_request", _service.Send(parent, "allowBlockedRule", "service:tiktok").ErrorCode);

        Assert.False(_service.Send(parent, "setCategory", "SocialMedia", "false").Snapshot!.EnabledCategories[Category.SocialMedia]);
        Assert.Equal("invalid_request", _service.Send(parent, "setCategory", "Nieuws", "false").ErrorCode);
        Assert.Equal("invalid_request", _service.Send(parent, "setManualRule", "co.uk", "Block").ErrorCode);

        // The malformed host is written straight into the store so that dismissal of a quarantined
        // rule can be tested.
        _service.Store.Update(state => state.QuarantinedRules["oud..nl"] = new ExplicitRule("oud..nl", ExplicitRuleAction.Block, _service.Clock.Now, "oud"));
        Assert.Empty(_service.Send(parent, "dismissQuarantinedRule", "oud..nl").Snapshot!.QuarantinedRules!);
        Assert.Equal("invalid_request", _service.Send(parent, "dismissQuarantinedRule", "oud..nl").ErrorCode);
    }

    [Fact]
    public void Configure_child_refuses_an_unknown_category_and_changes_nothing()
    {
        var before = _service.Store.Read();
        Assert.Equal("invalid_request", _service.Send(ServiceHarness.Parent, "configureChild", ServiceHarness.Child.Sid, "Games,Bogus").ErrorCode);
        var after = _service.Store.Read();
        // An unknown category makes the whole request fail: neither the revision nor the child SID
        // moves, so no partial configuration is stored.
        Assert.Equal((before.Revision, before.ChildAccountSid), (after.Revision, after.ChildAccountSid));
    }

    [Fact]
    public void Deny_keeps_the_request_until_the_child_asks_again()
    {
        _service.SetChild();
        // A fresh engine without a category rule set still maps roblox.com to the service key, and
        // recording that decision stands in for the proxy's block.
        var decision = new PolicyEngine(new ServiceCatalog()).Evaluate(_service.Store.Read(), "roblox.com");
        _service.Attempts.Record(decision);
        Assert.True(_service.Send(ServiceHarness.Child, "requestAccess", "service:roblox").Success);
        Assert.Empty(_service.Send(ServiceHarness.Parent, "deny", "service:roblox").Snapshot!.PendingRequests);
        // After a deny, the request leaves the parent's pending list but stays visible to the
        // child as Denied, and allow on it is refused.
        Assert.Equal(RequestStatus.Denied, Assert.Single(_service.Send(ServiceHarness.Child, "getChildStatus").ChildStatus!.Requests).Status);
        Assert.Equal("invalid_request", _service.Send(ServiceHarness.Parent, "allow", "service:roblox").ErrorCode);
        // Asking again after a denial puts the request back in the parent's pending list.
        Assert.True(_service.Send(ServiceHarness.Child, "requestAccess", "service:roblox").Success);
        Assert.Single(_service.Send(ServiceHarness.Parent, "getSnapshot").Snapshot!.PendingRequests);
        Assert.Equal("child_account_required", _service.Send(ServiceHarness.Parent, "requestAccess", "service:roblox").ErrorCode);
        Assert.Equal("no_recent_block", _service.Send(ServiceHarness.Child, "requestAccess", "service:poki").ErrorCode);
    }

    [Fact]
    public void Check_website_names_the_blocking_rule()
    {
        _service.Send(ServiceHarness.Parent, "setManualRule", "voorbeeld.nl", "Block");
        _service.Store.Update(state => state.Rules["voorbeeld.nl"] = state.Rules["voorbeeld.nl"] with { DisplayName = "Voorbeeldsite" });
        // The rule for voorbeeld.nl matches the subdomain shop.voorbeeld.nl, and the check reports
        // the rule's display name rather than its key.
        var check = _service.Send(ServiceHarness.Parent, "checkWebsite", "https://shop.voorbeeld.nl/x").WebsiteCheck!;
        Assert.Equal(("shop.voorbeeld.nl", false, DecisionReason.ExplicitBlock, "Voorbeeldsite"),
            (check.Host, check.IsAllowed, check.Reason, check.BlockingRuleName));
        Assert.Equal(_service.Store.Read().Revision, check.PolicyRevision);
        Assert.Null(_service.Send(ServiceHarness.Parent, "checkWebsite", "vimeo.com").WebsiteCheck!.BlockingRuleName);
    }

    [Fact]
    public void Child_status_hides_requests_of_an_earlier_child_revision()
    {
        _service.SetChild(revision: 1);
        _service.Attempts.Record(new PolicyEngine(new ServiceCatalog()).Evaluate(_service.Store.Read(), "poki.com"));
        _service.Send(ServiceHarness.Child, "requestAccess", "service:poki");
        // Moving to revision 2 hides the request and the blocked attempt made under revision 1,
        // for both the child and the parent.
        _service.SetChild(revision: 2);
        var status = _service.Send(ServiceHarness.Child, "getChildStatus").ChildStatus!;
        Assert.True(status.IsConfiguredChild);
        Assert.Empty(status.Requests);
        Assert.Null(status.LastBlockedAttempt);
        Assert.Empty(_service.Send(ServiceHarness.Parent, "getSnapshot").Snapshot!.PendingRequests);
        // LookingParent is not the configured child, so its status says so instead of failing.
        Assert.False(_service.Send(ServiceHarness.LookingParent, "getChildStatus").ChildStatus!.IsConfiguredChild);
    }

    [Fact]
    public void Unconfigure_without_child_clears_requests_and_reports_not_protected()
    {
        _service.Store.Update(state => state.Requests["service:poki"] = new PermissionRequest("service:poki", "Poki", "poki.com",
            Category.Games, _service.Clock.Now, _service.Clock.Now, RequestStatus.Pending));
        var snapshot = _service.Send(ServiceHarness.Parent, "unconfigureChild").Snapshot!;
        Assert.Empty(_service.Store.Read().Requests);
        Assert.Equal(ProtectionStatus.NotProtected, snapshot.Health.Status);
        // With no child configured, repair has nothing to act on and is refused.
        Assert.Equal("invalid_request", _service.Send(ServiceHarness.Parent, "repair").ErrorCode);
    }
}

public sealed class ControlPipeTests : IDisposable
{
    private readonly ServiceHarness _service = new();

    public void Dispose() => _service.Dispose();

    [Fact]
    public async Task Worker_answers_an_unreadable_request_with_invalid_request()
    {
        var pipe = "st-test-" + Guid.NewGuid().ToString("N");
        var serving = _service.ServeOnceAsync(pipe, ServiceHarness.Parent);
        await using (var raw = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
        {
            await raw.ConnectAsync(5000);
            await raw.WriteAsync("geen json\n"u8.ToArray());
            // A line that is not JSON still gets a one-line reply carrying the invalid_request
            // code, and the worker then ends the connection so serving completes.
            Assert.Contains("\"invalid_request\"", await new StreamReader(raw).ReadLineAsync());
        }
        await serving;
    }
}

public sealed class LoggerAndRegistryTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("st-log-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void Log_rotates_at_two_mebibytes_and_keeps_three_files()
    {
        var path = Path.Combine(_directory, "logs", "service.log");
        using var provider = new BoundedFileLoggerProvider(path);
        var logger = provider.CreateLogger("test");
        // Debug entries are below the logged level, so no file is created yet.
        logger.LogDebug("niet geschreven");
        Assert.False(File.Exists(path));
        // 200 entries of 64 KiB each is about 12.5 MiB, or roughly 32 entries per 2 MiB file,
        // enough to rotate about six times. Only service.log and the three newest numbered files
        // survive.
        var line = new string('x', 64 * 1024);
        for (var index = 0; index < 200; index++)
            logger.LogInformation("{Index} {Line}", index, line);
        Assert.Equal(["service.log", "service.log.1", "service.log.2", "service.log.3"],
            Directory.GetFiles(Path.GetDirectoryName(path)!).Select(Path.GetFileName).Order());
        // A file may pass 2 MiB by at most one entry, hence the extra 70 KiB allowance.
        Assert.All(Directory.GetFiles(Path.GetDirectoryName(path)!), file => Assert.True(new FileInfo(file).Length < 2 * 1024 * 1024 + 70 * 1024));
        // The newest entry, index 199, is in the current file, written after a tab.
        Assert.Contains("\t199 ", File.ReadAllText(path));
    }

    [Fact]
    public void Blocked_attempts_expire_after_fifteen_minutes_and_are_capped()
    {
        var clock = new ManualClock();
        var registry = new BlockedAttemptRegistry(clock);
        PolicyDecision Decision(string host) => new(false, DecisionReason.RestrictedCategory, host, null!, Category.Games, "domain:" + host, host, 1, "S-1-5-21-1");
        registry.Record(Decision("oud.nl"));
        // Sixteen minutes is past the fifteen-minute window, so the first attempt is gone.
        clock.Now += TimeSpan.FromMinutes(16);
        Assert.Null(registry.GetRecent("domain:oud.nl", "S-1-5-21-1", 1));
        // The 513 records span only 513 seconds, well inside the window, so losing site0 comes
        // from the 512-entry cap dropping the oldest entry, not from expiry.
        for (var index = 0; index < 513; index++)
        {
            clock.Now += TimeSpan.FromSeconds(1);
            registry.Record(Decision($"site{index}.nl"));
        }

        Assert.Equal(512, registry.GetCurrent("S-1-5-21-1", 1).Count);
        Assert.Null(registry.GetRecent("domain:site0.nl", "S-1-5-21-1", 1));
        // The SID is given in lower case and still matches, so SID lookup ignores case.
        Assert.Equal("domain:site512.nl", registry.GetLast("s-1-5-21-1", 1)!.Key);
        // Attempts are kept per child revision, so revision 2 sees none of them.
        Assert.Empty(registry.GetCurrent("S-1-5-21-1", 2));
    }
}
