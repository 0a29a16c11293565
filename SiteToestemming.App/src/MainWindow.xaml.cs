/*
 * Runs the parent window of a local protection service. It reads policy snapshots through the
 * injected request delegate and fills observable collections for pending requests, allowed and
 * blocked rules, legacy rules and app access choices, along with the health status. Parent actions
 * go through ParentActionRunner, and each one invalidates any shown website check, raises the busy
 * overlay, runs the action and then reloads the snapshot, so the view shows the committed
 * revision. A five-second timer refreshes quietly only while no load is running and the overlay is
 * hidden, and snapshot revisions stop an older response from replacing newer state. A generation
 * counter and a revision stamp tie each website check result to the input and policy revision it
 * was computed for, and the settings panel also handles update checks, installs, help and
 * uninstalling.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SiteToestemming.Core;

namespace SiteToestemming.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Snapshot reads, account listing and website checks all go through this delegate, so a test
    /// can supply its own; the mutating parent actions go through ParentActionRunner instead.
    /// </summary>
    private readonly Func<ControlRequest, Task<ControlResponse>> _sendRequest;
    private readonly HttpClient _httpClient = new()
    {
        // Bound update checks so a stalled download cannot leave the window busy.
        Timeout = TimeSpan.FromSeconds(60)
    };

    // Pending and allow/block are intentionally different collections. A request can become an explicit
    // decision later, but the two states must not share one observable item or remain in a mixed list.
    private readonly ObservableCollection<RequestView> _requests = [];
    /// <summary>
    /// Allowed and blocked rules both get AllowedListFilter on their default views in the
    /// constructor, so the one search box filters both lists at once.
    /// </summary>
    private readonly ObservableCollection<RuleView> _allowed = [];
    private readonly ObservableCollection<RuleView> _blocked = [];
    /// <summary>
    /// Holds the snapshot's QuarantinedRules; rows get an empty description and are only offered
    /// for dismissal.
    /// </summary>
    private readonly ObservableCollection<RuleView> _legacy = [];
    /// <summary>
    /// Rebuilt on each render from catalog apps plus any app or internet rule the snapshot reports
    /// for ids outside the catalog; rows are matched by Id.
    /// </summary>
    private readonly ObservableCollection<AppAccessView> _nativeApps = [];
    /// <summary>
    /// Last rendered snapshot. Its Revision is the floor below which later responses are ignored,
    /// and the value a website check result must carry to be shown.
    /// </summary>
    private ProtectionSnapshot? _snapshot;
    /// <summary>
    /// Set by CheckUpdate_Click and cleared at the start of every check, so InstallUpdate_Click
    /// only acts on the result of the latest check.
    /// </summary>
    private VerifiedUpdate? _availableUpdate;
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// True only while RenderSnapshot sets the category toggles; Category_Click returns without
    /// sending a command while it is set.
    /// </summary>
    private bool _updatingControls;
    /// <summary>
    /// Makes sure the setup dialog is offered at most once for the lifetime of this window.
    /// </summary>
    private bool _setupPrompted;
    /// <summary>
    /// Count of LoadSnapshotAsync calls still in progress; the timer skips a tick while it is above
    /// zero, so polls do not pile up behind a slow read.
    /// </summary>
    private int _snapshotLoads;
    /// <summary>
    /// Nesting depth for SetBusy, so overlapping operations (an action and its reload) keep the
    /// overlay up until the last one ends.
    /// </summary>
    private int _busyDepth;
    /// <summary>
    /// Set by a successful render and cleared by a failed read. It gates website checks and whether
    /// a late account lookup may still write the account label.
    /// </summary>
    private bool _statusAvailable;
    /// <summary>
    /// SID whose account list is cached in _accountContext; the cache is used only while it matches
    /// the snapshot's SID.
    /// </summary>
    private string? _accountContextSid;
    private IReadOnlyList<WindowsAccountInfo>? _accountContext;
    /// <summary>
    /// Stops a second website check from starting while one is waiting for the service, and
    /// disables the check button meanwhile.
    /// </summary>
    private bool _checkingWebsite;
    private bool _windowClosed;
    /// <summary>
    /// Bumped by every invalidation. A running check captures it and drops its result if it
    /// changed, for example started at 4, the parent types a character (now 5), so the reply is
    /// discarded.
    /// </summary>
    private long _websiteCheckGeneration;
    /// <summary>
    /// Policy revision of the website check result now on screen, or null when none is shown;
    /// RenderSnapshot hides the result when a different revision arrives.
    /// </summary>
    private long? _websiteCheckRevision;

    /// <summary>
    /// The parameterless constructor builds a new ControlClient on the named control channel for
    /// every request.
    /// </summary>
    public MainWindow() : this(static request => new ControlClient("SiteToestemming.Control.v1").SendAsync(request))
    {
    }

    public MainWindow(Func<ControlRequest, Task<ControlResponse>> sendRequest)
    {
        _sendRequest = sendRequest ?? throw new ArgumentNullException(nameof(sendRequest));
        InitializeComponent();
        // Runs right after the controls exist so scope text and buttons match the initial text
        // box. The check button stays disabled because no status has been read yet.
        UpdateWebsiteChoicePreview();
        // Fits the window into the work area but never below its minimum. For example, Width 1200
        // with a 1024-wide work area and MinWidth 800 gives 1024.
        Width = Math.Max(MinWidth, Math.Min(Width, SystemParameters.WorkArea.Width));
        Height = Math.Max(MinHeight, Math.Min(Height, SystemParameters.WorkArea.Height));
        RequestsList.ItemsSource = _requests;
        AllowedList.ItemsSource = _allowed;
        BlockedList.ItemsSource = _blocked;
        // The filter goes on the default views, which are the same views UpdateAllowedSearch
        // refreshes and tests for emptiness.
        foreach (var rules in (ObservableCollection<RuleView>[])[_allowed, _blocked])
        {
            CollectionViewSource.GetDefaultView(rules).Filter = AllowedListFilter;
        }

        LegacyRulesList.ItemsSource = _legacy;
        NativeAppsList.ItemsSource = _nativeApps;
        // The first load may open the setup dialog. The timer starts only after that load has
        // finished, so polling cannot overlap it.
        Loaded += async (_, _) =>
        {
            await LoadSnapshotAsync(promptForSetup: true);
            _refreshTimer.Start();
        };
        _refreshTimer.Tick += async (_, _) =>
        {
            // Poll only for the parent who is watching this open window. The busy overlay means an
            // approval/update is already in progress and must not race with the background refresh.
            if (_snapshotLoads == 0 && BusyOverlay.Visibility != Visibility.Visible)
            {
                await LoadSnapshotAsync(quiet: true);
            }
        };
        // Bumping the generation makes a check still waiting for the service discard its reply.
        // _windowClosed also keeps its finally block from touching the controls.
        Closed += (_, _) =>
        {
            _windowClosed = true;
            _websiteCheckGeneration++;
            _refreshTimer.Stop();
            _httpClient.Dispose();
        };
        ShowPanel(RequestsPanel, RequestsNav);
    }

    /// <summary>
    /// Returns true when the service answered with a snapshot, including an older one that is
    /// ignored, and false when the read failed; a failure shows the error and marks the status
    /// unavailable. quiet skips the busy overlay for background polls.
    /// </summary>
    private async Task<bool> LoadSnapshotAsync(bool promptForSetup = false, bool quiet = false)
    {
        // Counted before the first await so the timer sees the load as running; the finally block
        // always undoes it, even on failure.
        _snapshotLoads++;
        if (!quiet)
        {
            SetBusy(true, "Bescherming controleren…");
        }
        try
        {
            // Every request carries a fresh GUID formatted without hyphens as its identifier.
            var response = await _sendRequest(new ControlRequest(Guid.NewGuid().ToString("N"), "getSnapshot"));
            if (!response.Success || response.Snapshot is null)
            {
                // Throwing sends an unsuccessful reply down the same error path as a transport
                // failure.
                throw new InvalidOperationException(response.ErrorMessage ?? "De beschermingsstatus kon niet worden gelezen.");
            }
            // Two refreshes can overlap after a mutating action. Do not let a slow older response replace
            // the already-visible, newer policy state.
            if (_snapshot is not null && response.Snapshot.Revision < _snapshot.Revision)
            {
                // Counts as success because the service answered; nothing is rendered. For
                // example, with revision 8 shown, a reply at 7 is dropped, while a reply at 8
                // renders again.
                return true;
            }

            _snapshot = response.Snapshot;
            RenderSnapshot(response.Snapshot);
            RequestsError.Visibility = Visibility.Collapsed;
            // IDs are fetched only when a persisted account changes or a setup prompt needs an explicit
            // choice; ordinary 5-second refreshes must not enumerate profiles continuously.
            if (!quiet || !string.Equals(_accountContextSid, response.Snapshot.ChildAccountSid, StringComparison.OrdinalIgnoreCase))
            {
                // Non-quiet loads always refresh the names, and quiet polls only do so when the
                // SID differs from the cached one.
                await LoadAccountContextAsync(response.Snapshot.ChildAccountSid);
            }
            // Only the initial load asks for this, only once, and only when the snapshot has no
            // child account yet.
            if (promptForSetup && !_setupPrompted && string.IsNullOrWhiteSpace(response.Snapshot.ChildAccountSid))
            {
                _setupPrompted = true;
                // ShowDialog is modal, so this load stays counted in _snapshotLoads until the
                // parent closes setup, and the timer skips its ticks meanwhile.
                var setup = new SetupWindow { Owner = this };
                if (setup.ShowDialog() == true)
                {
                    // Setup can return fresh account data after the initial snapshot. Reload it so the
                    // parent sees the selected account and scope without waiting for silent background polling.
                    await LoadSnapshotAsync(quiet: false);
                    if (setup.OpenSettingsAfterSetup)
                    {
                        OpenSettings();
                    }
                }
            }
            return true;
        }
        catch (Exception exception)
        {
            // The error panel is shown even for quiet polls, so a service that stops answering in
            // the background becomes visible.
            RequestsErrorText.Text = FriendlyMessage(exception);
            RequestsError.Visibility = Visibility.Visible;
            SetStatusUnavailable();
            return false;
        }
        finally
        {
            // Decremented in finally so the timer resumes polling after both successful and failed
            // reads.
            _snapshotLoads--;
            if (!quiet)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Applies a snapshot to every bound collection, label and toggle. It also re-enables the
    /// controls that SetStatusUnavailable disabled.
    /// </summary>
    private void RenderSnapshot(ProtectionSnapshot snapshot)
    {
        // A shown website check computed against another revision no longer describes current
        // policy, so it is hidden.
        if (_websiteCheckRevision is { } checkedRevision && checkedRevision != snapshot.Revision)
        {
            InvalidateWebsiteCheck();
        }
        _statusAvailable = true;
        UpdateWebsiteChoicePreview();
        // Cached account names are passed only when they belong to this snapshot's SID; otherwise
        // Describe gets null.
        ProtectedAccountText.Text = ParentAccountContext.Describe(
            snapshot.ChildAccountSid, string.Equals(snapshot.ChildAccountSid, _accountContextSid, StringComparison.OrdinalIgnoreCase) ? _accountContext : null);
        // Rows are matched by Key. Initial is the uppercased first character of the name, and Meta
        // joins category and age, for example "Website · zojuist" for an uncategorised request
        // made just now.
        SnapshotList.Update(_requests, snapshot.PendingRequests.Select(request => new RequestView(
                request.Key,
                request.DisplayName,
                request.DisplayName[..1].ToUpperInvariant(),
                CategoryText(request.Category) + " · " + FriendlyTime(request.LastRequestedAtUtc))),
            item => item.Key);
        // Keys starting with "service:" get a service description; other rules show "Website: "
        // plus the domain. AllowedListFilter also searches that description, so typing a domain
        // finds its rule.
        SnapshotList.Update(_allowed, snapshot.AllowedRules.Select(rule =>
            new RuleView(rule.Domain, rule.DisplayName, rule.Domain.StartsWith("service:", StringComparison.OrdinalIgnoreCase) ? "Toegestane dienst" : "Website: " + rule.Domain)), item => item.Key);
        SnapshotList.Update(_blocked, snapshot.BlockedRules.Select(rule =>
            new RuleView(rule.Domain, rule.DisplayName, rule.Domain.StartsWith("service:", StringComparison.OrdinalIgnoreCase) ? "Zelf geblokkeerde dienst" : "Website: " + rule.Domain)), item => item.Key);
        // The header counts every blocked rule, not just the ones the current search leaves
        // visible.
        BlockedRulesHeader.Text = $"Zelf geblokkeerd ({_blocked.Count})";
        BlockedRulesSection.Visibility = _blocked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // A missing QuarantinedRules list is treated as empty.
        SnapshotList.Update(_legacy, (snapshot.QuarantinedRules ?? []).Select(rule =>
            new RuleView(rule.Domain, rule.DisplayName, string.Empty)), item => item.Key);
        // Recomputes the no-results hint for the new lists without re-running the filter.
        UpdateAllowedSearch();
        RequestsEmpty.Visibility = _requests.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RequestsSummaryText.Text = _requests.Count switch
        {
            0 => "Nieuwe verzoeken van je kind verschijnen hier.",
            1 => "Eén website wacht op jouw keuze.",
            _ => $"{_requests.Count} websites wachten op jouw keuze."
        };
        AllowedEmpty.Visibility = _allowed.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LegacyRulesCard.Visibility = _legacy.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        PendingCountText.Text = _requests.Count.ToString();
        PendingBadge.Visibility = _requests.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        RailVersionText.Text = "Versie " + snapshot.Version;
        // Undoes the disabling done by SetStatusUnavailable now that a snapshot has been read.
        NativeAppsList.IsEnabled = true;
        RequestsList.IsEnabled = AllowedList.IsEnabled = BlockedList.IsEnabled = CategoriesPanel.IsEnabled = true;
        var native = new List<AppAccessView>();
        // An app row counts as verified only if the "nativeApps" health item exists and is
        // healthy; a missing item gives false, and the same holds for "appInternet" below.
        var appVerified = snapshot.Health.Items.FirstOrDefault(item => item.Id == "nativeApps")?.IsHealthy == true;
        var networkVerified = snapshot.Health.Items.FirstOrDefault(item => item.Id == "appInternet")?.IsHealthy == true;
        // First pass: every catalog app gets a row. HasChoice is true only if the snapshot has an
        // app permission or internet rule for its id, and missing lists give a null count.
        foreach (var app in NativeAppCatalog.Apps)
        {
            var permission = snapshot.NativeApps?.FirstOrDefault(item => item.Id == app.Id);
            var network = snapshot.AppInternetRules?.FirstOrDefault(item => item.Id == app.Id);
            native.Add(new AppAccessView(
                app.Id,
                app.DisplayName,
                permission?.IsBlocked == true,
                permission?.ProtectedFiles?.Count,
                appVerified,
                network?.IsBlocked == true,
                network?.Executables.Count,
                networkVerified,
                permission is not null || network is not null,
                AppAccessView.OtherChoiceBlocks(snapshot, app.Id)));
        }
        // Second pass: app permissions for ids outside the catalog, each combined with its
        // internet rule if there is one.
        foreach (var permission in snapshot.NativeApps?.Where(item => NativeAppCatalog.Find(item.Id) is null) ?? [])
        {
            var network = snapshot.AppInternetRules?.FirstOrDefault(item => item.Id == permission.Id);
            native.Add(new AppAccessView(
                permission.Id,
                permission.DisplayName,
                permission.IsBlocked,
                permission.ProtectedFiles?.Count,
                appVerified,
                network?.IsBlocked == true,
                network?.Executables.Count,
                networkVerified,
                true,
                AppAccessView.OtherChoiceBlocks(snapshot, permission.Id)));
        }
        // Third pass: internet rules for ids outside the catalog that no app permission covers, so
        // the second pass has not already added them.
        foreach (var network in snapshot.AppInternetRules?.Where(item => NativeAppCatalog.Find(item.Id) is null &&
                     snapshot.NativeApps?.Any(app => app.Id == item.Id) != true) ?? [])
        {
            // There is no app permission for this id, so the app is not blocked and has no
            // protected-file count.
            native.Add(new AppAccessView(
                network.Id,
                network.DisplayName,
                false,
                null,
                appVerified,
                network.IsBlocked,
                network.Executables.Count,
                networkVerified,
                true,
                AppAccessView.OtherChoiceBlocks(snapshot, network.Id)));
        }
        // Rows are matched by Id.
        SnapshotList.Update(_nativeApps, native, item => item.Id);
        NativeAppStatusText.Text = (snapshot.Health.Items.FirstOrDefault(item => item.Id == "nativeApps")?.DutchMessage ?? "Appstatus onbekend.")
            + "\n" + (snapshot.Health.Items.FirstOrDefault(item => item.Id == "appInternet")?.DutchMessage ?? "Internet-appstatus onbekend.");
        // Guards the toggle assignments below. A category missing from the snapshot is shown as
        // enabled, because the default passed is true.
        _updatingControls = true;
        GamesToggle.IsChecked = snapshot.EnabledCategories!.GetValueOrDefault(Category.Games, true);
        SocialToggle.IsChecked = snapshot.EnabledCategories!.GetValueOrDefault(Category.SocialMedia, true);
        VideoToggle.IsChecked = snapshot.EnabledCategories!.GetValueOrDefault(Category.VideoStreaming, true);
        AdultToggle.IsChecked = snapshot.EnabledCategories!.GetValueOrDefault(Category.AdultContent, true);
        _updatingControls = false;
        // One line per health item, prefixed with "✓" when healthy and "!" otherwise.
        HealthDetailsList.ItemsSource = snapshot.Health.Items.Select(item => (item.IsHealthy ? "✓" : "!") + " " + item.DutchMessage).ToArray();
        RenderHealth(snapshot.Health);
    }

    private void RenderHealth(ProtectionHealth health)
    {
        // Every status other than Active or Partial, including values added later, falls
        // through to the danger style.
        var (icon, background, foreground, description) = health.Status switch
        {
            ProtectionStatus.Active => ("✓", "PositiveSoftBrush", "PositiveBrush", "De ingestelde bescherming is gecontroleerd."),
            ProtectionStatus.Partial => ("!", "AttentionSoftBrush", "AttentionBrush", "Bekijk de details in Instellingen en hulp. Controleer en herstel als de melding blijft staan."),
            _ => ("×", "DangerSoftBrush", "DangerBrush", "De bescherming is niet volledig bevestigd. Controleer en herstel vóór je verdergaat.")
        };
        StatusIcon.Text = icon;
        // Colours come from named window resources, so a missing key makes FindResource throw.
        StatusIconBackground.Background = (Brush)FindResource(background);
        StatusIcon.Foreground = (Brush)FindResource(foreground);
        StatusTitle.Text = health.DutchSummary;
        StatusDescription.Text = description;
        // A verified state needs no extra sentence; attention and error states keep guidance visible.
        StatusDescription.Visibility = health.Status == ProtectionStatus.Active ? Visibility.Collapsed : Visibility.Visible;
        RailStatusTitle.Text = health.DutchSummary;
    }

    /// <summary>
    /// Shown when a snapshot cannot be read. It keeps the last lists on screen but marks every
    /// choice as unconfirmed and blocks new actions.
    /// </summary>
    private void SetStatusUnavailable()
    {
        // Clearing the flag disables website checks and stops a late account lookup from writing
        // the label, and any shown check result is hidden.
        _statusAvailable = false;
        InvalidateWebsiteCheck();
        UpdateWebsiteChoicePreview();
        ProtectedAccountText.Text = "Kinderaccount: status niet bereikbaar";
        StatusIcon.Text = "×";
        StatusIconBackground.Background = (Brush)FindResource("DangerSoftBrush");
        StatusIcon.Foreground = (Brush)FindResource("DangerBrush");
        StatusTitle.Text = "Bescherming niet bereikbaar";
        StatusDescription.Text = "Controleer of SiteToestemming correct is geïnstalleerd.";
        StatusDescription.Visibility = Visibility.Visible;
        RailStatusTitle.Text = "Status niet bereikbaar";
        PendingBadge.Visibility = Visibility.Collapsed;
        RequestsSummaryText.Text = "Verzoeken kunnen nu niet worden gelezen.";
        // Keep inventory visible, but never let a stale or failed read test new choices as safe.
        NativeAppsList.IsEnabled = false;
        NativeAppStatusText.Text = "De service is niet bereikbaar. De appkeuzes zijn niet bevestigd. Kies Controleren en herstellen.";
        // Each row is replaced by a copy marked unverified with HasChoice set. Assigning by index
        // replaces the item, so the bound rows redraw.
        for (var index = 0; index < _nativeApps.Count; index++)
        {
            _nativeApps[index] = _nativeApps[index] with
            {
                AppVerified = false,
                NetworkVerified = false,
                HasChoice = true
            };
        }
        RequestsList.IsEnabled = AllowedList.IsEnabled = BlockedList.IsEnabled = CategoriesPanel.IsEnabled = false;
        // Hides the "nothing here" hints so an unreadable state is not shown as an empty list.
        RequestsEmpty.Visibility = AllowedEmpty.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Fetches account names for the child SID to make the label readable. A failure or an empty
    /// SID leaves the list null, and the label falls back to what Describe produces without names.
    /// </summary>
    private async Task LoadAccountContextAsync(string? childSid)
    {
        IReadOnlyList<WindowsAccountInfo>? accounts = null;
        if (!string.IsNullOrWhiteSpace(childSid))
        {
            try
            {
                var response = await _sendRequest(new ControlRequest(Guid.NewGuid().ToString("N"), "listAccounts"));
                if (response.Success)
                {
                    accounts = response.Accounts;
                }
            }
            catch (Exception)
            {
                // Account names are context only. The language-neutral SID remains visible below.
            }
        }

        // A snapshot refresh can finish while these names are in flight. Never let the older protected
        // account label overwrite a newly selected or removed setup.
        if (!_statusAvailable || !string.Equals(_snapshot?.ChildAccountSid, childSid, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // The cache is written only after the check above, so it always matches the SID of the
        // snapshot on screen.
        _accountContextSid = childSid;
        _accountContext = accounts;
        ProtectedAccountText.Text = ParentAccountContext.Describe(childSid, accounts);
    }

    /// <summary>
    /// The clicked button's DataContext is its row record; clicks from other sources are ignored.
    /// The same pattern is used by the row handlers below.
    /// </summary>
    private async void AllowRequest_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RequestView request)
        {
            await RunParentActionAsync($"{request.DisplayName} toestaan…", "allow", request.Key);
        }
    }

    private async void DenyRequest_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RequestView request)
        {
            await RunParentActionAsync("Verzoek bijwerken…", "deny", request.Key);
        }
    }

    /// <summary>
    /// Only re-blocking an allowed rule asks for confirmation first.
    /// </summary>
    private async void RevokeRule_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RuleView rule &&
            MessageBox.Show(this, $"Wil je {rule.DisplayName} opnieuw blokkeren?", "Opnieuw blokkeren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            await RunParentActionAsync($"{rule.DisplayName} blokkeren…", "revoke", rule.Key);
        }
    }

    private async void AllowBlockedRule_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RuleView rule)
        {
            await RunParentActionAsync($"{rule.DisplayName} toestaan…", "allow-blocked", rule.Key);
        }
    }

    private async void DismissLegacyRule_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is RuleView rule)
        {
            await RunParentActionAsync("Oude regel verwijderen…", "dismiss-legacy", rule.Key);
        }
    }

    /// <summary>
    /// The checkbox Tag carries the category argument, and the new state is sent as bool.ToString.
    /// For example, unchecking a toggle sends ("category", tag, "False").
    /// </summary>
    private async void Category_Click(object sender, RoutedEventArgs e)
    {
        if (_updatingControls || sender is not CheckBox { Tag: string category } checkBox)
        {
            return;
        }
        // A parent-wide category is reversible and operational; the next refresh restores its shown
        // state after the service confirms the commit.
        await RunParentActionAsync("Categorie bijwerken…", "category", category, (checkBox.IsChecked == true).ToString());
    }

    /// <summary>
    /// WebsiteChoice.Parse throws FormatException for unusable input, and its message is shown
    /// under the text box. The command asks for a block only when the selected action's Tag is
    /// "block".
    /// </summary>
    private async void SaveManualRule_Click(object sender, RoutedEventArgs e)
    {
        ManualDomainError.Visibility = Visibility.Collapsed;
        try
        {
            var choice = WebsiteChoice.Parse(ManualDomainText.Text);
            if (await RunParentActionAsync("Website opslaan…", choice.Command(
                    (ManualAction.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "block"), choice.Argument))
            {
                // The text is selected only after a confirmed save, so the next entry replaces it.
                // After a failed save the input stays as typed.
                ManualDomainText.SelectAll();
            }
        }
        catch (FormatException exception)
        {
            ManualDomainError.Text = exception.Message;
            ManualDomainError.Visibility = Visibility.Visible;
            ManualDomainText.Focus();
        }
    }

    /// <summary>
    /// TextChanged can fire while XAML is still building controls, before WebsiteScopeText exists.
    /// Any edit hides old feedback, errors and the previous check result.
    /// </summary>
    private void ManualDomain_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (WebsiteScopeText is null)
        {
            return;
        }
        FeedbackBanner.Visibility = Visibility.Collapsed;
        ManualDomainError.Visibility = Visibility.Collapsed;
        InvalidateWebsiteCheck();
        UpdateWebsiteChoicePreview();
    }

    /// <summary>
    /// Recomputes the scope line, the service shortcut and whether checking is possible from the
    /// current text. It never shows an error itself.
    /// </summary>
    private void UpdateWebsiteChoicePreview()
    {
        WebsiteChoice? choice = null;
        try
        {
            choice = WebsiteChoice.Parse(ManualDomainText.Text);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            // Normalization owns the exact invalid-input wording; the preview only omits raw URI exceptions.
        }

        WebsiteScopeText.Text = choice?.Scope ?? "";
        WebsiteScopeText.Visibility = choice is null ? Visibility.Collapsed : Visibility.Visible;
        // An exact-host IP has no stable owner domain; exposing a service key would look like a broader block.
        ChooseServiceButton.Visibility = choice?.SuggestedServiceName is null ? Visibility.Collapsed : Visibility.Visible;
        ChooseServiceButton.Content = "De hele dienst " + choice?.SuggestedServiceName + " kiezen";
        // Checking needs parsable input, a readable status and no check already running.
        CheckWebsiteButton.IsEnabled = choice is not null && _statusAvailable && !_checkingWebsite;
    }

    /// <summary>
    /// Replacing the text with the service name raises TextChanged, which invalidates any check and
    /// refreshes the preview.
    /// </summary>
    private void ChooseService_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (WebsiteChoice.Parse(ManualDomainText.Text).SuggestedServiceName is { } service)
            {
                ManualDomainText.Text = service;
            }
        }
        catch (FormatException)
        {
            UpdateWebsiteChoicePreview();
        }
    }

    /// <summary>
    /// Called on edits, parent actions, status loss and revision changes. It cancels any running
    /// check by bumping the generation and hides the shown result.
    /// </summary>
    private void InvalidateWebsiteCheck()
    {
        _websiteCheckGeneration++;
        _websiteCheckRevision = null;
        WebsiteCheckPanel.Visibility = Visibility.Collapsed;
    }

    private async void CheckWebsite_Click(object sender, RoutedEventArgs e)
    {
        await CheckWebsiteAsync();
    }

    /// <summary>
    /// Asks the service how the parsed host would be treated under current policy. The reply is
    /// shown only if the input, the window and the policy revision are all unchanged.
    /// </summary>
    private async Task CheckWebsiteAsync()
    {
        if (_checkingWebsite || !_statusAvailable)
        {
            return;
        }

        WebsiteChoice choice;
        try
        {
            choice = WebsiteChoice.Parse(ManualDomainText.Text);
        }
        catch (FormatException exception)
        {
            ManualDomainError.Text = exception.Message;
            ManualDomainError.Visibility = Visibility.Visible;
            return;
        }

        // Invalidating first and then capturing the generation means only later edits or actions
        // cancel this check.
        InvalidateWebsiteCheck();
        var generation = _websiteCheckGeneration;
        FeedbackBanner.Visibility = Visibility.Collapsed;
        _checkingWebsite = true;
        CheckWebsiteButton.Content = "Controleren…";
        // _checkingWebsite is already set, so this disables the check button while the request is
        // in flight.
        UpdateWebsiteChoicePreview();
        try
        {
            var response = await _sendRequest(new ControlRequest(Guid.NewGuid().ToString("N"), "checkWebsite", choice.CheckHost));
            // The window closed, or the input or policy changed while waiting, so the reply is
            // dropped without a message; finally still clears the flag.
            if (_windowClosed || generation != _websiteCheckGeneration)
            {
                return;
            }
            if (!response.Success || response.WebsiteCheck is null)
            {
                throw new InvalidOperationException(response.ErrorMessage ?? "De websitekeuze kon niet worden gecontroleerd.");
            }

            var result = response.WebsiteCheck;
            // The service holds the policy lock while it evaluates and stamps the exact revision.
            if (_snapshot is not null && result.PolicyRevision != _snapshot.Revision)
            {
                // For example, with revision 12 shown and a result stamped 13, the parent is asked
                // to wait; the next refresh renders 13, and the check can be repeated.
                throw new InvalidOperationException("Je keuzes zijn intussen gewijzigd. Wacht op de vernieuwde status en controleer opnieuw.");
            }

            var presentation = WebsiteCheckPresentation.Create(result);
            WebsiteCheckTitle.Text = presentation.Title;
            WebsiteCheckReason.Text = presentation.Explanation;
            WebsiteCheckHost.Text = "Beoordeeld adres: " + result.Host;
            WebsiteCheckPanel.Background = (Brush)FindResource(presentation.NeedsPermission ? "AttentionSoftBrush" : "SurfaceSoftBrush");
            WebsiteCheckPanel.Visibility = Visibility.Visible;
            // Stamping the revision lets RenderSnapshot hide this result as soon as a different
            // revision is rendered.
            _websiteCheckRevision = result.PolicyRevision;
        }
        catch (Exception exception)
        {
            // A failure from a stale check is dropped for the same reasons as a stale success.
            if (_windowClosed || generation != _websiteCheckGeneration)
            {
                return;
            }
            WebsiteCheckTitle.Text = "Controle niet gelukt";
            // IOException and TimeoutException get a service-unreachable text. Other exceptions go
            // through FriendlyMessage, so a service ErrorMessage is shown as written.
            WebsiteCheckReason.Text = exception is IOException or TimeoutException
                ? "De lokale service is niet bereikbaar. Probeer opnieuw of kies Controleren en herstellen."
                : FriendlyMessage(exception);
            WebsiteCheckHost.Text = "Controleer de bescherming en probeer opnieuw.";
            WebsiteCheckPanel.Background = (Brush)FindResource("AttentionSoftBrush");
            WebsiteCheckPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            _checkingWebsite = false;
            // Controls are not touched after close; the flag above is reset either way.
            if (!_windowClosed)
            {
                CheckWebsiteButton.Content = "Keuze controleren";
                UpdateWebsiteChoicePreview();
            }
        }
    }

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        // Repair sends the command with no further arguments.
        await RunParentActionAsync("Bescherming herstellen…", "repair");
    }

    /// <summary>
    /// Returns true only when the parent answers Yes. Both blocking an existing app and adding a
    /// new one ask for it.
    /// </summary>
    private bool ConfirmNativeAppBlock()
    {
        return MessageBox.Show(
            this,
            "Blokkeren voor het kinderaccount? We blokkeren gevonden appbestanden en voegen waar mogelijk extra netwerkbeveiliging toe. Er worden geen bestanden verwijderd. Meld het kind daarna af en weer aan en test de app. Na een update of nieuwe installatie opnieuw controleren. Niet alle varianten worden ondersteund; zie Details en hulp.",
            "App blokkeren",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    private async void NativeAppAction_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AppAccessView app)
        {
            return;
        }
        // Giving access back needs no confirmation; only blocking does.
        if (!app.IsBlocked && !ConfirmNativeAppBlock())
        {
            return;
        }
        await RunParentActionAsync(app.IsBlocked ? "Toegang geven…" : "App blokkeren…", app.IsBlocked ? "access-allow" : "access-block", app.Id);
    }

    private async void AllowAllNativeApps_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
            this,
            "Wil je alle apps toegang geven? We verwijderen hun start- en netwerkblokkades. Websitekeuzes blijven behouden.",
            "Alle apps toegang geven",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // The argument "all" asks the service to lift blocks for every app at once.
        await RunParentActionAsync("Apps toegang geven…", "access-allow", "all");
    }

    private async void AddNativeApp_Click(object sender, RoutedEventArgs e)
    {
        // Native programs are not web domains; keep this picker limited to application binaries.
        var dialog = new OpenFileDialog
        {
            Title = "Kies het programmabestand van het spel of de app",
            Filter = "Programma of Java-bestand (*.exe;*.jar)|*.exe;*.jar",
            CheckFileExists = true,
            Multiselect = false
        };
        // Cancelling the file picker or declining the confirmation sends nothing. Otherwise the
        // full path of the chosen file is the argument.
        if (dialog.ShowDialog(this) != true || !ConfirmNativeAppBlock())
        {
            return;
        }
        await RunParentActionAsync("App toevoegen en blokkeren…", "access-add", dialog.FileName);
    }

    /// <summary>
    /// Returns true when the action itself succeeded, even if the refresh afterwards failed.
    /// arguments[0] is the command name, and the rest are its operands.
    /// </summary>
    private async Task<bool> RunParentActionAsync(string busyText, params string[] arguments)
    {
        // Any parent action replaces the current policy revision. Keep string parsing centralized so
        // each mutation is refreshed after its trusted service transaction actually commits.
        InvalidateWebsiteCheck();
        FeedbackBanner.Visibility = Visibility.Collapsed;
        // Resolved before running, because an approved or removed item may be gone from the lists
        // once the refresh completes.
        var subject = ActionSubject(arguments);
        // Together with the overlay raised by LoadSnapshotAsync, the depth reaches 2, so the
        // overlay stays up until both finish. The visible overlay also makes the timer skip its
        // polls.
        SetBusy(true, busyText);
        try
        {
            await ParentActionRunner.RunAsync(arguments);
            var refreshed = await LoadSnapshotAsync();
            // Health status is passed only when the refresh succeeded, so the feedback never
            // reports a status from before the change.
            ShowFeedback(ParentFeedback.Saved(arguments[0], refreshed, refreshed ? _snapshot?.Health.Status : null, subject));
            return true;
        }
        catch (Exception exception)
        {
            ShowFeedback(new ParentFeedback("Wijziging niet bevestigd", FriendlyMessage(exception), true));
            // Reloads after a failure so the screen shows what the service actually holds.
            await LoadSnapshotAsync();
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Finds a readable name for the action's target, looking in requests, then rules, then apps,
    /// and for "manual-" commands it falls back to the typed argument. Commands starting with
    /// "service-" look up the service catalog instead, and fewer than two arguments give null.
    /// </summary>
    private string? ActionSubject(string[] arguments)
    {
        return arguments.Length >= 2 && !arguments[0].StartsWith("service-", StringComparison.Ordinal)
            ? _requests.FirstOrDefault(item => item.Key == arguments[1])?.DisplayName
              ?? _allowed.Concat(_blocked).FirstOrDefault(item => item.Key == arguments[1])?.DisplayName
              ?? _nativeApps.FirstOrDefault(item => item.Id == arguments[1])?.DisplayName
              ?? (arguments[0].StartsWith("manual-", StringComparison.Ordinal) ? arguments[1] : null)
            : arguments.Length >= 2 ? new ServiceCatalog().FindById(arguments[1])?.DisplayName : null;
    }

    private void ShowFeedback(ParentFeedback feedback)
    {
        FeedbackTitle.Text = feedback.Title;
        FeedbackText.Text = feedback.Message;
        // The background colour follows NeedsAttention: the attention brush for problems, the
        // positive brush otherwise.
        FeedbackBanner.Background = (Brush)FindResource(feedback.NeedsAttention ? "AttentionSoftBrush" : "PositiveSoftBrush");
        FeedbackBanner.Visibility = Visibility.Visible;
    }

    private void CloseFeedback_Click(object sender, RoutedEventArgs e)
    {
        FeedbackBanner.Visibility = Visibility.Collapsed;
    }

    private void AllowedSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This is called while XAML constructs initial controls; data binding makes explicit row
        // traversal unnecessary once display text or descriptions change.
        if (AllowedSearchEmpty is not null)
        {
            UpdateAllowedSearch(refresh: true);
        }
    }

    /// <summary>
    /// The search text is trimmed on every call. An empty search matches every rule, because
    /// Contains with an empty string is true, and the match is case-insensitive on either the name
    /// or the description.
    /// </summary>
    private bool AllowedListFilter(object item)
    {
        return item is RuleView rule &&
            (rule.DisplayName.Contains(AllowedSearchText.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
             rule.Description.Contains(AllowedSearchText.Text.Trim(), StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// With refresh, the filter is re-run on both views. The no-results hint appears only when
    /// rules exist but both filtered views are empty. For example, 3 allowed and 0 blocked rules,
    /// all hidden by the search, show it; with no rules at all it stays hidden and AllowedEmpty
    /// covers that case.
    /// </summary>
    private void UpdateAllowedSearch(bool refresh = false)
    {
        var allowedView = CollectionViewSource.GetDefaultView(_allowed);
        var blockedView = CollectionViewSource.GetDefaultView(_blocked);
        if (refresh)
        {
            allowedView.Refresh();
            blockedView.Refresh();
        }

        var searching = !string.IsNullOrWhiteSpace(AllowedSearchText.Text);
        AllowedSearchEmpty.Visibility = _allowed.Count + _blocked.Count > 0 && allowedView.IsEmpty && blockedView.IsEmpty
            ? Visibility.Visible
            : Visibility.Collapsed;
        // A search that only matches blocked rules opens the blocked section so the matches are
        // visible.
        if (refresh && searching && blockedView.IsEmpty is false)
        {
            BlockedRulesSection.IsExpanded = true;
        }
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // State is reset first, so a failed check leaves no install button or notes from an
        // earlier result. The button stays disabled until this check ends.
        CheckUpdateButton.IsEnabled = false;
        _availableUpdate = null;
        InstallUpdateButton.Visibility = Visibility.Collapsed;
        UpdateNotesPanel.Visibility = Visibility.Collapsed;
        UpdateNotesPanel.IsExpanded = false;
        UpdateStatusText.Text = "Controleren op updates…";
        try
        {
            // The verification key is read from the file next to the app. A missing file lands in
            // the catch block and gets the IOException text.
            var publicKeyPem = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "update-public-key.pem"));
            var verifier = new UpdateManifestVerifier(publicKeyPem, ProductDistribution.Host);
            // The checker fetches the manifest over the shared client, verifies it with the key
            // and host, and compares it against the running version.
            _availableUpdate = await new UpdateChecker(_httpClient, verifier, ProductDistribution.ManifestUri, ProductDistribution.Host).CheckAsync(GetCurrentVersion());
            UpdateNotesText.Text = _availableUpdate.ReleaseNotes;
            // Notes are shown only for a newer update that has non-empty notes.
            UpdateNotesPanel.Visibility = _availableUpdate.IsNewer && !string.IsNullOrWhiteSpace(_availableUpdate.ReleaseNotes) ? Visibility.Visible : Visibility.Collapsed;
            if (!_availableUpdate.IsNewer)
            {
                UpdateStatusText.Text = "Er staat geen nieuwere versie klaar.";
                InstallUpdateButton.Visibility = Visibility.Collapsed;
            }
            else if (!_availableUpdate.IsCompatible)
            {
                UpdateStatusText.Text = "De update vereist een nieuwere Windows-versie.";
                InstallUpdateButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                UpdateStatusText.Text = $"Versie {_availableUpdate.Version} is beschikbaar. Windows vraagt je om bevestiging bij het installeren.";
                InstallUpdateButton.Visibility = Visibility.Visible;
            }
        }
        catch (Exception exception)
        {
            UpdateStatusText.Text = "Controleren lukt nu niet. " + FriendlyUpdateMessage(exception);
            InstallUpdateButton.Visibility = Visibility.Collapsed;
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate is null)
        {
            return;
        }

        // The overlay stays up during download and launch, so the timer does not poll meanwhile.
        SetBusy(true, "Update veilig downloaden…");
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SiteToestemming", "Updates");
            // Downloads into a per-user folder under LocalApplicationData and returns the
            // installer's path.
            var installerPath = await new VerifiedUpdateDownloader(_httpClient, ProductDistribution.Host).DownloadAsync(_availableUpdate, directory);
            // The "runas" verb asks Windows for elevation. A null process is treated as a failure,
            // and a declined prompt surfaces as the Win32Exception case in FriendlyUpdateMessage.
            if (Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true, Verb = "runas" }) is null)
            {
                throw new InvalidOperationException("De update-installatie kon niet worden gestart.");
            }
            // Closes only after the installer has started.
            Close();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, FriendlyUpdateMessage(exception), "Bijwerken niet gelukt", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OpenHelp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The offline guide ships beside the app; never fetch instructions from a changeable web URL.
            var helpPath = Path.Combine(AppContext.BaseDirectory, "hulp", "ouderhandleiding.html");
            // The check gives a clear message instead of a shell error when the guide is missing.
            if (!File.Exists(helpPath))
            {
                throw new FileNotFoundException("De lokale handleiding ontbreekt. Open de installer opnieuw om de installatie te herstellen.");
            }
            Process.Start(new ProcessStartInfo(helpPath) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Hulp kon niet worden geopend", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Wil je SiteToestemming verwijderen? De browser- en eigen appinstellingen worden eerst hersteld.", "SiteToestemming verwijderen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Starts the uninstaller from the app folder with elevation; the window closes only if
            // the start did not throw.
            Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Uninstall.exe")) { UseShellExecute = true, Verb = "runas" });
            Close();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, FriendlyMessage(exception), "Verwijderen niet gestart", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ShowManualRule_Click(object sender, RoutedEventArgs e)
    {
        ShowPanel(SettingsPanel, SettingsNav);
        // The panel is switched first so the card is visible before it is scrolled into view and
        // focused.
        ManualRuleCard.BringIntoView();
        ManualDomainText.Focus();
    }

    private void ShowApps_Click(object sender, RoutedEventArgs e)
    {
        ShowPanel(SettingsPanel, SettingsNav);
        AppsCard.BringIntoView();
    }

    private void RequestsNav_Click(object sender, RoutedEventArgs e) => ShowPanel(RequestsPanel, RequestsNav);
    private void AllowedNav_Click(object sender, RoutedEventArgs e) => ShowPanel(AllowedPanel, AllowedNav);
    private void SettingsNav_Click(object sender, RoutedEventArgs e) => ShowPanel(SettingsPanel, SettingsNav);

    /// <summary>Opens the support controls after setup without changing shown protection state.</summary>
    public void OpenSettings() => ShowPanel(SettingsPanel, SettingsNav);

    /// <summary>
    /// Shows exactly one of the three panels, highlights its navigation button and scrolls to the
    /// top. The 140 ms fade from 0.65 to 1 runs only after loading and only when Windows
    /// client-area animation is on.
    /// </summary>
    private void ShowPanel(FrameworkElement panel, Button selected)
    {
        RequestsPanel.Visibility = panel == RequestsPanel ? Visibility.Visible : Visibility.Collapsed;
        AllowedPanel.Visibility = panel == AllowedPanel ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = panel == SettingsPanel ? Visibility.Visible : Visibility.Collapsed;
        MainScroll.ScrollToTop();
        foreach (var button in new[] { RequestsNav, AllowedNav, SettingsNav })
        {
            button.Background = button == selected ? (Brush)FindResource("BrandSoftBrush") : Brushes.Transparent;
            button.Foreground = button == selected ? (Brush)FindResource("BrandBrush") : (Brush)FindResource("RailTextBrush");
        }
        if (IsLoaded && SystemParameters.ClientAreaAnimation)
        {
            panel.BeginAnimation(OpacityProperty, new DoubleAnimation(0.65, 1, TimeSpan.FromMilliseconds(140)));
        }
    }

    /// <summary>
    /// Each true must be paired with a false, and the depth never drops below zero. For example,
    /// action starts (1), reload starts (2), reload ends (1, overlay stays), action ends (0,
    /// hidden).
    /// </summary>
    private void SetBusy(bool busy, string text = "Even geduld…")
    {
        _busyDepth = busy ? _busyDepth + 1 : Math.Max(0, _busyDepth - 1);
        BusyText.Text = text;
        BusyOverlay.Visibility = _busyDepth > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Keep navigation stable but unavailable until all overlapping operations finish. The overlay is
        // a navigation barrier; the app window and its Alt+F4/System controls remain available.
        Workspace.IsEnabled = NavigationPanel.IsEnabled = _busyDepth == 0;
    }


    /// <summary>
    /// A missing category, or one without a Dutch name, is shown as "Website".
    /// </summary>
    private static string CategoryText(Category? category) => (category.HasValue ? CategoryNames.ToDutch(category.Value) : null) ?? "Website";

    /// <summary>
    /// Under 2 minutes gives "zojuist", under an hour whole minutes (at least 2), and under a day
    /// whole hours (at least 1); older times show the local date and time. For example, 90 s gives
    /// "zojuist" and 3 h 40 min gives "3 uur geleden". A future timestamp has negative elapsed time
    /// and also gives "zojuist".
    /// </summary>
    private static string FriendlyTime(DateTimeOffset value)
    {
        var elapsed = DateTimeOffset.Now - value.ToLocalTime();
        if (elapsed < TimeSpan.FromMinutes(2)) return "zojuist";
        if (elapsed < TimeSpan.FromHours(1)) return $"{Math.Max(2, (int)elapsed.TotalMinutes)} minuten geleden";
        if (elapsed < TimeSpan.FromDays(1)) return $"{Math.Max(1, (int)elapsed.TotalHours)} uur geleden";
        return value.ToLocalTime().ToString("d MMM, HH:mm");
    }

    /// <summary>
    /// Drops build metadata after '+', so "1.2.0+abc" becomes "1.2.0". The fixed string is used
    /// only when the attribute is absent.
    /// </summary>
    private static string GetCurrentVersion()
    {
        return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+', 2)[0] ?? "0.1.4-beta";
    }

    private static string FriendlyUpdateMessage(Exception exception)
    {
        // Keep the native Windows exception private by translating the relevant cases into parent
        // actions; no machine path or HRESULT is shown.
        return exception switch
        {
            OperationCanceledException => "De updateserver antwoordde niet op tijd. Probeer opnieuw.",
            HttpRequestException => "De updateserver is niet bereikbaar. Controleer je internetverbinding en probeer opnieuw.",
            InvalidDataException invalidData => invalidData.Message,
            IOException => "Het updatebestand kon niet worden opgeslagen of gelezen. Probeer opnieuw.",
            Win32Exception { NativeErrorCode: 1223 } => "Windows heeft de installatie niet bevestigd. Er is niets geïnstalleerd.",
            _ => "Bijwerken is niet gelukt. Probeer opnieuw."
        };
    }

    /// <summary>
    /// Switch arms are tried in order. Anything unmatched shows its own message, so service error
    /// texts thrown as InvalidOperationException reach the parent unchanged.
    /// </summary>
    private static string FriendlyMessage(Exception exception) =>
        exception switch
        {
            OperationCanceledException => "De handeling is geannuleerd. Er is geen nieuwe keuze bevestigd.",
            Win32Exception { NativeErrorCode: 1223 } => "Windows heeft geen beheerdersbevestiging gekregen. Er is geen nieuwe keuze bevestigd.",
            IOException => "De beveiligingsservice antwoordt niet. Kies Controleren en herstellen. Laat het kinderaccount aangemeld en probeer vanuit het ouderaccount opnieuw.",
            _ => exception.Message
        };
    /// <summary>
    /// Records give value equality, and RenderSnapshot keys both row types by Key.
    /// </summary>
    private sealed record RequestView(string Key, string DisplayName, string Initial, string Meta);
    private sealed record RuleView(string Key, string DisplayName, string Description);
}
