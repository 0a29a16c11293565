/*
 * Routes client control requests to the policy store and the protection managers, and turns every
 * handled outcome into a ControlResponse. Dispatch lets administrative commands through only for
 * administrator or SYSTEM callers and runs them one at a time behind a non-blocking gate. It also
 * maps known exception types to coded error responses, while DispatchAuthorized picks the handler
 * by command name. Handlers that change policy go through IPolicyStore.Update, mostly via Mutate,
 * and most then answer with a ProtectionSnapshot read back from the store. Child data is filtered
 * by the stored child SID and ChildConfigurationRevision, so requests and blocked attempts from an
 * earlier child configuration no longer show up.
 */
using SiteToestemming.Core;

namespace SiteToestemming.Service;

public sealed class ControlRequestDispatcher
{
    /// <summary>
    /// Commands here need an administrator or SYSTEM caller and run under _administrativeGate.
    /// Matching ignores case, but the switch in DispatchAuthorized is case-sensitive, so "ALLOW" is
    /// gated here and then answered as unknown_command. A state-changing command added to the
    /// switch but not here runs without either check.
    /// </summary>
    private static readonly HashSet<string> AdministrativeCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "allow",
        "allowBlockedRule",
        "deny",
        "revoke",
        "setManualRule",
        "setServiceRule",
        "setCategory",
        "configureChild",
        "repair",
        "upgradeBrowserPolicies",
        "unconfigureChild",
        "dismissQuarantinedRule",
        "setNativeApp",
        "addNativeAppFile",
        "setAppInternet",
        "addAppInternetFile",
        "setAppAccess",
        "addAppAccessFile",
    };

    private readonly IPolicyStore _store;
    private readonly PolicyMutator _mutator;
    private readonly PolicyEngine _engine;
    private readonly BlockedAttemptRegistry _blockedAttempts;
    private readonly BrowserPolicyManager _browserPolicies;
    private readonly WindowsAccountValidator _accountValidator;
    private readonly ProtectionHealthService _health;
    /// <summary>
    /// Optional. Handlers that need it throw InvalidOperationException when it is null, which
    /// Dispatch reports as invalid_request. Repair, UpgradeBrowserPolicies and UnconfigureChild
    /// skip it through ?.
    /// </summary>
    private readonly NativeAppManager? _nativeApps;
    /// <summary>
    /// Optional. It follows the same null handling as _nativeApps, and AppAccess needs both to be
    /// present.
    /// </summary>
    private readonly AppInternetManager? _appInternet;
    /// <summary>
    /// Used only through Monitor.TryEnter. A second administrative command that arrives while one
    /// is running is rejected at once rather than queued.
    /// </summary>
    private readonly object _administrativeGate = new();

    public ControlRequestDispatcher(
        IPolicyStore store,
        PolicyMutator mutator,
        PolicyEngine engine,
        BlockedAttemptRegistry blockedAttempts,
        BrowserPolicyManager browserPolicies,
        WindowsAccountValidator accountValidator,
        ProtectionHealthService health,
        NativeAppManager? nativeApps = null,
        AppInternetManager? appInternet = null)
    {
        _store = store;
        _mutator = mutator;
        _engine = engine;
        _blockedAttempts = blockedAttempts;
        _browserPolicies = browserPolicies;
        _accountValidator = accountValidator;
        _health = health;
        _nativeApps = nativeApps;
        _appInternet = appInternet;
    }

    /// <summary>
    /// The permission check sits before the try, so its error goes out directly. Exceptions that
    /// match none of the catch filters below reach the caller of Dispatch.
    /// </summary>
    public ControlResponse Dispatch(ControlRequest request, ClientIdentity identity)
    {
        if (AdministrativeCommands.Contains(request.Command) &&
            !identity.IsAdministrator && !identity.IsSystem)
        {
            return ControlResponse.Error(request.RequestId, "administrator_required", "Voor deze wijziging is toestemming van een beheerder nodig.");
        }

        try
        {
            // Checked again because non-administrative commands (ping, getSnapshot,
            // getChildStatus, listAccounts, requestAccess, checkWebsite) skip the gate and can run
            // while an administrative command holds it.
            if (AdministrativeCommands.Contains(request.Command))
            {
                // TryEnter without a timeout returns false at once when another thread holds the
                // gate, which produces service_busy instead of waiting.
                if (!Monitor.TryEnter(_administrativeGate))
                {
                    return ControlResponse.Error(
                        request.RequestId,
                        "service_busy",
                        "Er loopt al een beheerderswijziging. Wacht op het resultaat; klik niet opnieuw. Controleer daarna de opgeslagen keuze.");
                }

                // The finally releases the gate even when the handler throws. The exception then
                // reaches the catch blocks below with the gate already free.
                try { return DispatchAuthorized(request, identity); }
                finally { Monitor.Exit(_administrativeGate); }
            }

            return DispatchAuthorized(request, identity);
        }
        catch (AppAccessIncompleteException exception)
        {
            // The exception's message is passed through unchanged under its own code,
            // app_access_incomplete.
            return ControlResponse.Error(
                request.RequestId,
                "app_access_incomplete",
                exception.Message);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // The message adds the exception type name and the HResult as eight uppercase hex
            // digits; for example, an HResult of -1 shows as 0xFFFFFFFF.
            return ControlResponse.Error(
                request.RequestId,
                "windows_access_denied",
                "Windows heeft toegang tot de beveiligde instellingen geweigerd. Controleer of het kinderaccount aangemeld blijft. " +
                $"Technische melding: {exception.GetType().Name} (0x{exception.HResult:X8}).");
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // NativeErrorCode is the Win32 error number and is shown in decimal, next to the
            // exception's own message.
            return ControlResponse.Error(
                request.RequestId,
                "windows_error",
                $"Windows kon de wijziging niet uitvoeren (code {exception.NativeErrorCode}): {exception.Message}");
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException or IOException or System.Xml.XmlException)
        {
            // This is how handler validation reaches the client: RequiredArgument, the TryParse
            // checks and the "not available" throws all surface here as invalid_request with their
            // own messages. ArgumentNullException also lands here, since it is an
            // ArgumentException.
            return ControlResponse.Error(request.RequestId, "invalid_request", exception.Message);
        }
    }

    /// <summary>
    /// Callers must already have done the administrator check in Dispatch. Names match
    /// case-sensitively, and an unknown name returns unknown_command instead of throwing.
    /// getSnapshot, listAccounts and checkWebsite do their own parent check, while ping,
    /// getChildStatus and requestAccess need no role.
    /// </summary>
    private ControlResponse DispatchAuthorized(ControlRequest request, ClientIdentity identity)
    {
        return request.Command switch
        {
            "ping" => ControlResponse.Ok(request.RequestId),
            "getSnapshot" => ParentSnapshot(request, identity),
            "getChildStatus" => ControlResponse.WithChildStatus(request.RequestId, BuildChildStatus(identity)),
            "listAccounts" => ListAccounts(request, identity),
            "requestAccess" => RequestAccess(request, identity),
            "allow" => AllowPendingRequest(request),
            "allowBlockedRule" => AllowBlockedRule(request),
            "deny" => Mutate(request, state => _mutator.DenyRequest(state, RequiredArgument(request))),
            "revoke" => Mutate(request, state => _mutator.RevokeAllow(state, RequiredArgument(request))),
            "setManualRule" => SetManualRule(request),
            "setServiceRule" => SetServiceRule(request),
            "checkWebsite" => CheckWebsite(request, identity),
            "setCategory" => SetCategory(request),
            "configureChild" => ConfigureChild(request),
            "repair" => Repair(request),
            "upgradeBrowserPolicies" => UpgradeBrowserPolicies(request),
            "unconfigureChild" => UnconfigureChild(request),
            "dismissQuarantinedRule" => DismissQuarantinedRule(request),
            "setNativeApp" => SetNativeApp(request),
            "addNativeAppFile" => AddNativeAppFile(request),
            "setAppInternet" => SetAppInternet(request),
            "addAppInternetFile" => AddAppInternetFile(request),
            "setAppAccess" => SetAppAccess(request),
            "addAppAccessFile" => AddAppAccessFile(request),
            _ => ControlResponse.Error(request.RequestId, "unknown_command", "Deze opdracht wordt niet ondersteund.")
        };
    }


    /// <summary>
    /// Value must parse with bool.TryParse ("true" or "false" in any case), and true means blocked.
    /// Value is parsed before _nativeApps is checked, so a bad value reports the choice error even
    /// when app management is missing.
    /// </summary>
    private ControlResponse SetNativeApp(ControlRequest request)
    {
        if (!bool.TryParse(request.Value, out var blocked))
            throw new ArgumentException("Kies app toestaan of blokkeren.");
        (_nativeApps ?? throw new InvalidOperationException("Appbeheer is niet beschikbaar."))
            .SetBlocked(RequiredArgument(request), blocked);
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    /// <summary>
    /// Builds a new AppAccessManager on every call over the store and both managers. The native-app
    /// manager is checked first, so when both are missing the native-app message is the one
    /// reported.
    /// </summary>
    private AppAccessManager AppAccess()
        => new(
            _store,
            _nativeApps ?? throw new InvalidOperationException("Appbeheer is niet beschikbaar."),
            _appInternet ?? throw new InvalidOperationException("Extra appbeveiliging is niet beschikbaar."));

    /// <summary>
    /// Same pattern as SetNativeApp, but it goes through AppAccessManager, which covers both the
    /// native-app and the app-internet manager.
    /// </summary>
    private ControlResponse SetAppAccess(ControlRequest request)
    {
        if (!bool.TryParse(request.Value, out var blocked))
            throw new ArgumentException("Kies toegang geven of blokkeren.");
        AppAccess().SetBlocked(RequiredArgument(request), blocked);
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    /// <summary>
    /// Argument is passed as given to AddExecutable. No boolean Value is read.
    /// </summary>
    private ControlResponse AddAppAccessFile(ControlRequest request)
    {
        AppAccess().AddExecutable(RequiredArgument(request));
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }
    private ControlResponse AddNativeAppFile(ControlRequest request)
    {
        (_nativeApps ?? throw new InvalidOperationException("Appbeheer is niet beschikbaar."))
            .AddExecutable(RequiredArgument(request));
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }


    /// <summary>
    /// Value true blocks internet for the app named by Argument. Parsing happens before the
    /// availability check, as in SetNativeApp.
    /// </summary>
    private ControlResponse SetAppInternet(ControlRequest request)
    {
        if (!bool.TryParse(request.Value, out var blocked))
            throw new ArgumentException("Kies internet toestaan of blokkeren.");
        (_appInternet ?? throw new InvalidOperationException("Internet-appbeheer is niet beschikbaar."))
            .SetBlocked(RequiredArgument(request), blocked);
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    private ControlResponse AddAppInternetFile(ControlRequest request)
    {
        (_appInternet ?? throw new InvalidOperationException("Internet-appbeheer is niet beschikbaar."))
            .AddExecutable(RequiredArgument(request));
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    /// <summary>
    /// Runs in two phases. A quick check on a plain Read returns early, then the same checks are
    /// repeated inside Update against the state being changed, because the child or revision can
    /// change in between. RequestAccessResult carries the outcome out of the Update lambda.
    /// </summary>
    private ControlResponse RequestAccess(ControlRequest request, ClientIdentity identity)
    {
        var key = RequiredArgument(request);
        var policy = _store.Read();
        if (string.IsNullOrWhiteSpace(policy.ChildAccountSid) ||
            !policy.ChildAccountSid.Equals(identity.Sid, StringComparison.OrdinalIgnoreCase))
        {
            return ControlResponse.Error(request.RequestId, "child_account_required", "Een toestemmingsvraag kan alleen vanuit het gekozen kinderaccount worden verstuurd.");
        }

        // Attempts are looked up by key, child SID and configuration revision together, so an
        // attempt recorded under an earlier child configuration is not found.
        var recent = _blockedAttempts.GetRecent(
            key,
            policy.ChildAccountSid,
            policy.ChildConfigurationRevision);
        if (recent is null)
        {
            return ControlResponse.Error(request.RequestId, "no_recent_block", "Open de geblokkeerde website opnieuw en probeer het daarna nog een keer.");
        }

        var result = _store.Update(state =>
        {
            if (string.IsNullOrWhiteSpace(state.ChildAccountSid) ||
                !state.ChildAccountSid.Equals(identity.Sid, StringComparison.OrdinalIgnoreCase))
            {
                return RequestAccessResult.WrongChild;
            }

            var stateRecent = _blockedAttempts.GetRecent(
                key,
                state.ChildAccountSid,
                state.ChildConfigurationRevision);
            if (stateRecent is null)
                return RequestAccessResult.NoRecentBlock;

            // The domain is re-evaluated against the current state. If a later rule or category
            // change now allows it, or the domain now maps to a different request key, no request
            // is written.
            var freshDecision = _engine.Evaluate(state, stateRecent.Domain);
            if (freshDecision.IsAllowed || !freshDecision.RequestKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                return RequestAccessResult.NoLongerBlocked;

            // This is the only branch that changes state; the other results leave the state
            // untouched.
            _mutator.CreateOrRefreshRequest(state, freshDecision);
            return RequestAccessResult.Created;
        });

        // Update returns the lambda's value. NoLongerBlocked falls into the default branch and is
        // reported as invalid_request.
        return result switch
        {
            RequestAccessResult.Created => ControlResponse.Ok(request.RequestId),
            RequestAccessResult.WrongChild => ControlResponse.Error(
                request.RequestId,
                "child_account_required",
                "Een toestemmingsvraag kan alleen vanuit het gekozen kinderaccount worden verstuurd."),
            RequestAccessResult.NoRecentBlock => ControlResponse.Error(
                request.RequestId,
                "no_recent_block",
                "Open de geblokkeerde website opnieuw en probeer het daarna nog een keer."),
            _ => ControlResponse.Error(request.RequestId, "invalid_request", "Deze website is niet meer geblokkeerd.")
        };
    }

    /// <summary>
    /// Does not need the elevated check that Dispatch uses: IsAdministratorAccount alone is enough
    /// here, through CanViewParentData.
    /// </summary>
    private ControlResponse ParentSnapshot(ControlRequest request, ClientIdentity identity)
    {
        if (!CanViewParentData(identity))
        {
            return ControlResponse.Error(request.RequestId, "parent_account_required", "Open SiteToestemming vanuit het Windows-account van een beheerder.");
        }

        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    private ControlResponse ListAccounts(ControlRequest request, ClientIdentity identity)
    {
        if (!CanViewParentData(identity))
        {
            return ControlResponse.Error(request.RequestId, "parent_account_required", "Open SiteToestemming vanuit het Windows-account van een beheerder.");
        }

        return ControlResponse.WithAccounts(request.RequestId, _accountValidator.ListStandardLocalUsers());
    }

    /// <summary>
    /// A caller who is not the configured child gets a status flagged false with the service
    /// version and empty lists, so it shows nothing of the child's attempts or requests.
    /// </summary>
    private ChildStatus BuildChildStatus(ClientIdentity identity)
    {
        var policy = _store.Read();
        if (string.IsNullOrWhiteSpace(policy.ChildAccountSid) ||
            !policy.ChildAccountSid.Equals(identity.Sid, StringComparison.OrdinalIgnoreCase))
        {
            return new ChildStatus(false, _health.Version, null, Array.Empty<ChildRequestStatus>(), null);
        }

        var childSid = policy.ChildAccountSid;
        // Keeps only attempts that are still blocked under the current policy and still map to the
        // same request key. Take(16) is applied after that filter, so up to 16 current blocks
        // remain, and the first of them is also passed separately.
        var blockedAttempts = _blockedAttempts.GetCurrent(
                childSid,
                policy.ChildConfigurationRevision)
            .Where(attempt =>
            {
                var decision = _engine.Evaluate(policy, attempt.Domain);
                return !decision.IsAllowed &&
                       StringComparer.OrdinalIgnoreCase.Equals(attempt.Key, decision.RequestKey);
            })
            .Take(16)
            .Select(attempt => new ChildBlockedAttempt(attempt.Key, attempt.DisplayName, attempt.Category, attempt.LastSeenAtUtc))
            .ToArray();

        // Unlike Snapshot, this keeps requests of every status, limited to the current child and
        // revision and sorted oldest first.
        var requests = policy.Requests.Values
            .Where(item => childSid.Equals(item.ChildAccountSid, StringComparison.OrdinalIgnoreCase) &&
                           policy.ChildConfigurationRevision == item.ChildConfigurationRevision)
            .OrderBy(item => item.FirstRequestedAtUtc)
            .Select(item => new ChildRequestStatus(item.Key, item.DisplayName, item.Category, item.LastRequestedAtUtc, item.Status))
            .ToArray();

        return new ChildStatus(
            true,
            _health.Version,
            blockedAttempts.FirstOrDefault(),
            requests,
            blockedAttempts);
    }

    /// <summary>
    /// IsAdministratorAccount counts here for read-only parent views, but it does not pass the
    /// administrative command check in Dispatch.
    /// </summary>
    private static bool CanViewParentData(ClientIdentity identity)
        => identity.IsSystem || identity.IsAdministrator || identity.IsAdministratorAccount;

    private ControlResponse SetManualRule(ControlRequest request)
    {
        // Enum.TryParse also accepts numeric strings, so "99" parses to an undefined value.
        // IsDefined then rejects it, and the two checks together allow only named actions.
        if (!Enum.TryParse<ExplicitRuleAction>(request.Value, true, out var action) || !Enum.IsDefined(action))
            throw new ArgumentException("Kies toestaan of blokkeren.");
        // RequiredArgument runs inside the Update lambda, so a missing argument throws while the
        // store update is in progress.
        return Mutate(request, state => _mutator.SetManualRule(state, RequiredArgument(request), action));
    }

    private ControlResponse SetServiceRule(ControlRequest request)
    {
        // Same validation as SetManualRule, but the rule goes through the mutator's service-rule
        // path.
        if (!Enum.TryParse<ExplicitRuleAction>(request.Value, true, out var action) ||
            !Enum.IsDefined(action))
            throw new ArgumentException("Kies toestaan of blokkeren.");
        return Mutate(request, state => _mutator.SetServiceRule(state, RequiredArgument(request), action));
    }

    private ControlResponse CheckWebsite(ControlRequest request, ClientIdentity identity)
    {
        if (!CanViewParentData(identity))
        {
            return ControlResponse.Error(
                request.RequestId,
                "parent_account_required",
                "Open deze controle vanuit het Windows-account van een beheerder.");
        }

        // The input is normalized with the manual-rule normalizer before evaluation, so the check
        // sees the same form a manual rule would be stored under.
        var domain = DomainNormalizer.NormalizeManualRule(RequiredArgument(request));
        // Read-only: it uses Read, not Update, and the response carries a WebsiteCheck with no
        // snapshot.
        var state = _store.Read();
        var decision = _engine.Evaluate(state, domain);
        // A rule name is reported only when the decision came from an explicit block or allow and
        // a rule exists under the decision's request key; otherwise it is null.
        string? blockingRuleName = decision.Reason is DecisionReason.ExplicitBlock or DecisionReason.ExplicitAllow &&
            state.Rules.TryGetValue(decision.RequestKey, out var rule)
            ? rule.DisplayName
            : null;

        var result = new WebsiteCheckResult(
            domain,
            decision.DisplayName,
            decision.IsAllowed,
            decision.Reason,
            decision.Category,
            blockingRuleName,
            state.Revision);
        return new ControlResponse(request.RequestId, true, WebsiteCheck: result);
    }

    /// <summary>
    /// Every check runs inside Update before any change. The request must exist, still be Pending,
    /// and belong to the current child SID and revision. Otherwise the handler throws without
    /// touching state, and Dispatch answers invalid_request.
    /// </summary>
    private ControlResponse AllowPendingRequest(ControlRequest request)
    {
        var key = RequiredArgument(request);
        return Mutate(request, state =>
        {
            if (!state.Requests.TryGetValue(key, out var pending) ||
                pending.Status != RequestStatus.Pending ||
                string.IsNullOrWhiteSpace(state.ChildAccountSid) ||
                !state.ChildAccountSid.Equals(pending.ChildAccountSid, StringComparison.OrdinalIgnoreCase) ||
                state.ChildConfigurationRevision != pending.ChildConfigurationRevision)
            {
                throw new InvalidOperationException("Het verzoek bestaat niet meer.");
            }

            _mutator.Allow(state, key);
        });
    }

    /// <summary>
    /// Allows only a key that is still a Block rule, so a rule that was changed or removed after
    /// the client listed it is refused.
    /// </summary>
    private ControlResponse AllowBlockedRule(ControlRequest request)
    {
        var key = RequiredArgument(request);
        return Mutate(request, state =>
        {
            if (!state.Rules.TryGetValue(key, out var rule) ||
                rule.Action != ExplicitRuleAction.Block)
            {
                throw new InvalidOperationException("Deze eigen blokkade is intussen gewijzigd. Controleer de vernieuwde lijst.");
            }

            _mutator.Allow(state, key);
        });
    }

    private ControlResponse SetCategory(ControlRequest request)
    {
        // Argument names the category (case-insensitive, undefined numeric values rejected) and
        // Value is the boolean on/off switch. Either being invalid gives the same error.
        if (!Enum.TryParse<Category>(RequiredArgument(request), true, out var category) ||
            !Enum.IsDefined(category) ||
            !bool.TryParse(request.Value, out var enabled))
        {
            throw new ArgumentException("De categorie-instelling is ongeldig.");
        }

        return Mutate(request, state => _mutator.SetCategory(state, category, enabled));
    }

    /// <summary>
    /// A new child is validated as a standard local user before anything is read. Picking the
    /// current child again re-applies browser policies and can replace categories. Switching to
    /// another child captures and applies browser policies for it, restores the previous child's,
    /// and commits the new state. If that fails, the browser changes are undone.
    /// </summary>
    private ControlResponse ConfigureChild(ControlRequest request)
    {
        var sid = RequiredArgument(request);
        var categorySelection = ParseCategorySelection(request.Value);
        _accountValidator.ValidateStandardLocalUser(sid);

        var current = _store.Read();
        // Switching to a different SID is refused while any native-app or app-internet block is
        // active, because those lists are cleared for the new child below.
        if (current.ChildAccountSid != sid &&
            (current.NativeApps.Values.Any(app => app.IsBlocked) ||
             current.AppInternetRules.Values.Any(app => app.IsBlocked)))
        {
            throw new InvalidOperationException(
                "Schakel eerst appblokkade én internet-appblokkade uit voordat je een ander kinderaccount kiest.");
        }

        // Same child, case-insensitive: no backup is taken, no revision changes, and existing
        // requests stay.
        if (current.ChildAccountSid?.Equals(sid, StringComparison.OrdinalIgnoreCase) == true)
        {
            EnsureBrowserPolicies(sid);
            if (categorySelection is not null)
            {
                _store.Update(state =>
                {
                    // The dictionary is replaced rather than merged. ParseCategorySelection
                    // returns an entry for every defined category, so categories left out of the
                    // list become false.
                    state.EnabledCategories = new Dictionary<Category, bool>(categorySelection);
                    state.Revision++;
                    return true;
                });
            }

            return ControlResponse.Ok(request.RequestId, Snapshot());
        }

        // Captured before Apply, so the backup holds the new child's browser settings from before
        // this service changed them.
        var newBackup = _browserPolicies.Capture(sid);
        try
        {
            _browserPolicies.Apply(sid);
            // The previous child is restored from the backups kept in state, and only after the
            // new child's policies have been applied.
            if (!string.IsNullOrWhiteSpace(current.ChildAccountSid))
                _browserPolicies.Restore(current.ChildAccountSid, current.BrowserPolicyBackups);

            // The state is committed after the browser changes. Bumping ChildConfigurationRevision
            // makes leftover requests and attempts tagged with the old revision stop matching.
            _store.Update(state =>
            {
                state.ChildAccountSid = sid;
                state.BrowserPolicyBackups = new Dictionary<string, BrowserPolicyBackup>(newBackup, StringComparer.OrdinalIgnoreCase);
                if (categorySelection is not null)
                    state.EnabledCategories = new Dictionary<Category, bool>(categorySelection);
                state.Requests.Clear();
                state.NativeApps.Clear();
                state.AppInternetRules.Clear();
                state.ChildConfigurationRevision++;
                state.Revision++;
                return true;
            });

            // The registry is cleared only after the store commit succeeds.
            _blockedAttempts.Clear();
            return ControlResponse.Ok(request.RequestId, Snapshot());
        }
        catch (Exception firstFailure)
        {
            // The undo runs in reverse: the new child goes back to its captured backup, then the
            // previous child's policies are applied again.
            try
            {
                _browserPolicies.Restore(sid, newBackup);
                if (!string.IsNullOrWhiteSpace(current.ChildAccountSid))
                    _browserPolicies.Apply(current.ChildAccountSid);
            }
            catch (Exception recoveryFailure)
            {
                // When the undo also fails, both exceptions are reported together.
                throw ConfigurationRecoveryFailure(firstFailure, recoveryFailure);
            }

            // Rethrows the original failure with its stack intact, for Dispatch to map to an error
            // code.
            throw;
        }
    }

    /// <summary>
    /// Returns an InvalidOperationException, so Dispatch reports it as invalid_request. The message
    /// combines both messages, and the inner AggregateException keeps both exceptions.
    /// </summary>
    internal static InvalidOperationException ConfigurationRecoveryFailure(
        Exception changeFailure,
        Exception restoreFailure) =>
        new(
            "Instellen én terugdraaien zijn niet gelukt. De bescherming is niet bevestigd. " +
            $"Instellen: {changeFailure.Message} Herstellen: {restoreFailure.Message}",
            new AggregateException(changeFailure, restoreFailure));

    /// <summary>
    /// Needs a configured child. It re-applies browser policies first, then runs Repair on the
    /// app-internet and native-app managers, skipping any that are null.
    /// </summary>
    private ControlResponse Repair(ControlRequest request)
    {
        var current = _store.Read();
        if (string.IsNullOrWhiteSpace(current.ChildAccountSid))
            throw new InvalidOperationException("Kies eerst het account van je kind.");

        EnsureBrowserPolicies(current.ChildAccountSid);
        _appInternet?.Repair();
        _nativeApps?.Repair();
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    /// <summary>
    /// Same steps as Repair, but with no child configured it does nothing and still returns Ok with
    /// a snapshot.
    /// </summary>
    private ControlResponse UpgradeBrowserPolicies(ControlRequest request)
    {
        var current = _store.Read();
        if (!string.IsNullOrWhiteSpace(current.ChildAccountSid))
        {
            EnsureBrowserPolicies(current.ChildAccountSid);
            _appInternet?.Repair();
            _nativeApps?.Repair();
        }
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    /// <summary>
    /// Checks the child before and again inside Update, because the child may change in between.
    /// CaptureMissing backs up only the slots that have no stored backup. TryAdd never overwrites
    /// an existing slot, so the first captured original is kept. Apply comes last, after any new
    /// backups are stored.
    /// </summary>
    private void EnsureBrowserPolicies(string sid)
    {
        var current = _store.Read();
        if (current.ChildAccountSid?.Equals(sid, StringComparison.OrdinalIgnoreCase) != true)
            throw new InvalidOperationException("Het gekozen kinderaccount is intussen gewijzigd.");

        var missing = _browserPolicies.CaptureMissing(sid, current.BrowserPolicyBackups);
        if (missing.Count > 0)
        {
            _store.Update(state =>
            {
                if (state.ChildAccountSid?.Equals(sid, StringComparison.OrdinalIgnoreCase) != true)
                    throw new InvalidOperationException("Het gekozen kinderaccount is intussen gewijzigd.");

                foreach (var (slot, backup) in missing)
                    state.BrowserPolicyBackups.TryAdd(slot, backup);
                state.Revision++;
                return true;
            });
        }

        _browserPolicies.Apply(sid);
    }

    /// <summary>
    /// The app managers are restored first, even when no child is configured.
    /// </summary>
    private ControlResponse UnconfigureChild(ControlRequest request)
    {
        var state = _store.Read();
        _appInternet?.Restore();
        _nativeApps?.Restore();
        if (string.IsNullOrWhiteSpace(state.ChildAccountSid))
        {
            // With no child, requests are cleared only when there are any, so an empty unconfigure
            // does not bump Revision.
            if (state.Requests.Count > 0)
            {
                _store.Update(current =>
                {
                    current.Requests.Clear();
                    current.Revision++;
                    return true;
                });
            }

            _blockedAttempts.Clear();
            return ControlResponse.Ok(request.RequestId, Snapshot());
        }

        // Browser policies are restored from the stored backups before the backups are cleared in
        // state.
        _browserPolicies.Restore(state.ChildAccountSid, state.BrowserPolicyBackups);
        _store.Update(current =>
        {
            current.ChildAccountSid = null;
            current.BrowserPolicyBackups.Clear();
            current.Requests.Clear();
            current.NativeApps.Clear();
            current.AppInternetRules.Clear();
            // Bumping the revision makes registry entries or requests created after this point
            // unable to match the old configuration.
            current.ChildConfigurationRevision++;
            current.Revision++;
            return true;
        });
        _blockedAttempts.Clear();

        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    private ControlResponse DismissQuarantinedRule(ControlRequest request)
    {
        var key = RequiredArgument(request);
        return Mutate(request, state =>
        {
            // Remove returns false when the key is already gone. Revision is bumped here because
            // Mutate does not change it.
            if (!state.QuarantinedRules.Remove(key))
                throw new InvalidOperationException("De oude domeinregel bestaat niet meer.");
            state.Revision++;
        });
    }

    /// <summary>
    /// Wraps an Action as an Update callback that returns true. Mutate leaves Revision to the
    /// mutation, and it builds the snapshot from a separate Read after Update returns.
    /// </summary>
    private ControlResponse Mutate(ControlRequest request, Action<PolicyState> mutation)
    {
        _store.Update(state =>
        {
            mutation(state);
            return true;
        });
        return ControlResponse.Ok(request.RequestId, Snapshot());
    }

    /// <summary>
    /// Builds the parent view. It lists pending requests for the current child and revision (oldest
    /// first) and splits rules into allow and block lists sorted by DisplayName. It includes the
    /// last blocked attempt only when a child is configured, and copies EnabledCategories into a
    /// new dictionary.
    /// </summary>
    private ProtectionSnapshot Snapshot()
    {
        var state = _store.Read();
        return new ProtectionSnapshot(
            _health.Version,
            state.Revision,
            state.ChildAccountSid,
            new Dictionary<Category, bool>(state.EnabledCategories),
            state.Requests.Values
                .Where(request => request.Status == RequestStatus.Pending &&
                                  state.ChildAccountSid is not null &&
                                  state.ChildAccountSid.Equals(request.ChildAccountSid, StringComparison.OrdinalIgnoreCase) &&
                                  state.ChildConfigurationRevision == request.ChildConfigurationRevision)
                .OrderBy(request => request.FirstRequestedAtUtc)
                .ToArray(),
            state.Rules.Values
                .Where(rule => rule.Action == ExplicitRuleAction.Allow)
                .OrderBy(rule => rule.DisplayName)
                .ToArray(),
            state.Rules.Values
                .Where(rule => rule.Action == ExplicitRuleAction.Block)
                .OrderBy(rule => rule.DisplayName)
                .ToArray(),
            string.IsNullOrWhiteSpace(state.ChildAccountSid)
                ? null
                : _blockedAttempts.GetLast(state.ChildAccountSid, state.ChildConfigurationRevision),
            Health: _health.Evaluate(),
            QuarantinedRules: state.QuarantinedRules.Values.OrderBy(rule => rule.DisplayName).ToArray(),
            NativeApps: state.NativeApps.Values.OrderBy(app => app.DisplayName).ToArray(),
            AppInternetRules: state.AppInternetRules.Values.OrderBy(app => app.DisplayName).ToArray());
    }

    /// <summary>
    /// Null, empty or whitespace-only values such as "  " are rejected. A valid argument is
    /// returned untrimmed.
    /// </summary>
    private static string RequiredArgument(ControlRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Argument))
            throw new ArgumentException("Een verplichte waarde ontbreekt.");
        return request.Argument;
    }


    /// <summary>
    /// Null means "leave categories unchanged" to ConfigureChild. An empty string or ",," is a real
    /// selection in which every category is false. Numeric names of undefined values are rejected,
    /// and duplicates collapse in the set.
    /// </summary>
    private static IReadOnlyDictionary<Category, bool>? ParseCategorySelection(string? value)
    {
        if (value is null)
            return null;

        var enabled = new HashSet<Category>();
        foreach (var raw in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Enum.TryParse<Category>(raw, true, out var category) ||
                !Enum.IsDefined(category))
            {
                throw new ArgumentException("De categorie-instellingen zijn ongeldig.");
            }

            enabled.Add(category);
        }

        // Every defined Category gets an entry: those named in the list map to true and all others
        // to false.
        return Enum.GetValues<Category>().ToDictionary(category => category, category => enabled.Contains(category));
    }


    /// <summary>
    /// Carries the result of RequestAccess out of the Update callback so that the response is built
    /// after the store call returns.
    /// </summary>
    private enum RequestAccessResult
    {
        Created,
        WrongChild,
        NoRecentBlock,
        NoLongerBlocked
    }
}
