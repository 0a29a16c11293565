/*
 * Runs the command-line maintenance helper against a real control pipe served once by a test
 * harness, then checks both the exit code and the stored policy. A change the service accepts
 * exits 0 and is visible in the store. The service's refusals come back as distinct non-zero
 * codes. Runs with no server listening end in their own codes without waiting for input.
 */
using SiteToestemming.Core;
using SiteToestemming.Maintenance;
using SiteToestemming.Service;
using Xunit;

namespace SiteToestemming.Tests;

public sealed class MaintenanceHelperTests : IDisposable
{
    private readonly ServiceHarness _service = new();
    /// <summary>
    /// A fresh pipe name per test instance keeps parallel test classes from connecting to each
    /// other's servers.
    /// </summary>
    private readonly string _pipe = "st-helper-" + Guid.NewGuid().ToString("N");

    public void Dispose() => _service.Dispose();

    private async Task<int> RunAgainstServiceAsync(ClientIdentity caller, params string[] arguments)
    {
        // Not awaited: the async method creates the pipe server before its first await, so the
        // pipe exists by the time the helper tries to connect.
        var serving = _service.ServeOnceAsync(_pipe, caller);
        var exitCode = await MaintenanceCommand.RunAsync(arguments, _pipe, waitForEnter: false);
        // Awaiting the server after the helper returns means the single-instance pipe is closed
        // before the next call creates it again under the same name.
        await serving;
        return exitCode;
    }

    [Fact]
    public async Task Helper_sends_one_change_and_exits_with_the_service_answer()
    {
        Assert.Equal(0, await RunAgainstServiceAsync(ServiceHarness.Parent, "category", "Games", "false"));
        Assert.False(_service.Store.Read().EnabledCategories[Category.Games]);
        Assert.Equal(0, await RunAgainstServiceAsync(ServiceHarness.Parent, "manual-block", "voorbeeld.nl"));
        Assert.Equal(ExplicitRuleAction.Block, _service.Store.Read().Rules["voorbeeld.nl"].Action);

        // co.uk is refused by the dispatcher with invalid_request and the helper maps that to 4;
        // the administrator_required refusal for LookingParent maps to 5.
        Assert.Equal(4, await RunAgainstServiceAsync(ServiceHarness.Parent, "manual-allow", "co.uk"));
        Assert.Equal(5, await RunAgainstServiceAsync(ServiceHarness.LookingParent, "repair"));
        // No server is started for these two calls: an incomplete category command and a repair
        // with nothing listening give the different codes 2 and 3.
        Assert.Equal(2, await MaintenanceCommand.RunAsync(["category", "Games"], _pipe, waitForEnter: false));
        Assert.Equal(3, await MaintenanceCommand.RunAsync(["repair"], _pipe, waitForEnter: false));
    }
}
