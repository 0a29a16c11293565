/*
 * Runs a three-step setup dialog. Step 1 lists Windows accounts through the request delegate, step
 * 2 passes the chosen account and categories to the elevated parent action, and step 3 reads a
 * snapshot to show whether protection is confirmed. The flags _loadingAccounts and _installing
 * allow one operation at a time: every handler returns early while either is set, and
 * UpdateNavigation disables input from them. _step and _completionConfirmed choose the visible
 * panel and the Next label. Through OpenSettingsAfterSetup they also tell the caller what to open
 * after the dialog.
 */
using System.Windows;
using System.Windows.Media;
using SiteToestemming.Core;

namespace SiteToestemming.App;

public partial class SetupWindow : Window
{
    private readonly Func<ControlRequest, Task<ControlResponse>> _sendRequest;
    private readonly Func<string[], Task> _runParentAction;
    /// <summary>
    /// Ranges from 1 to 3. Only NextButton_Click raises it to 2, BackButton_Click lowers 2 to 1,
    /// and CompleteSetupAsync sets it to 3.
    /// </summary>
    private int _step = 1;
    private bool _loadingAccounts;
    private bool _installing;
    private bool _completionConfirmed;
    /// <summary>
    /// Closing is refused while _installing is set, so only account loading checks this flag after
    /// its await.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// True when the dialog is on step 3 without a confirmed snapshot. For example, a failed check
    /// leaves _step at 3 and _completionConfirmed false, so this returns true.
    /// </summary>
    public bool OpenSettingsAfterSetup => _step == 3 && !_completionConfirmed;

    /// <summary>
    /// Creates a new ControlClient for every request and uses ParentActionRunner.RunAsync. The
    /// other constructor accepts any pair of delegates and rejects null.
    /// </summary>
    public SetupWindow()
        : this(request => new ControlClient("SiteToestemming.Control.v1").SendAsync(request),
            ParentActionRunner.RunAsync)
    {
    }

    public SetupWindow(
        Func<ControlRequest, Task<ControlResponse>> sendRequest,
        Func<string[], Task> runParentAction)
    {
        _sendRequest = sendRequest ?? throw new ArgumentNullException(nameof(sendRequest));
        _runParentAction = runParentAction ?? throw new ArgumentNullException(nameof(runParentAction));
        InitializeComponent();
        // Caps the designed height at the work-area height, but never below MinHeight. For
        // example, a designed height of 900 on a 700 work area gives 700, unless MinHeight is
        // larger.
        Height = Math.Max(MinHeight, Math.Min(Height, SystemParameters.WorkArea.Height));
        Loaded += async (_, _) => await LoadAccountsAsync();
        Closing += (_, e) =>
        {
            // Closing is cancelled only during setup or a check. Closing the window would not stop
            // a helper process that is already running.
            if (!_installing) return;
            e.Cancel = true;
            ShowFeedback("Wacht tot de wijziging en controle klaar zijn. Sluiten breekt een Windows-wijziging niet veilig af.");
        };
        Closed += (_, _) => _closed = true;
        RenderStep();
    }

    private async Task LoadAccountsAsync()
    {
        // Reloads only on step 1 and never during another load or install, so repeated Refresh
        // clicks and the Loaded event cannot overlap.
        if (_loadingAccounts || _installing || _step != 1) return;
        // The SID is captured before the list is replaced, so RenderAccounts can reselect the same
        // account after a refresh.
        var selectedSid = (AccountPicker.SelectedItem as SetupAccountChoice)?.Account.Sid;
        _loadingAccounts = true;
        SetupFeedback.Visibility = Visibility.Collapsed;
        NoAccountsNotice.Visibility = Visibility.Collapsed;
        AccountHint.Text = "Windows-accounts worden gelezen…";
        UpdateNavigation();

        try
        {
            var response = await _sendRequest(new ControlRequest(Guid.NewGuid().ToString("N"), "listAccounts"));
            // The window may have closed during the await; in that case nothing is rendered.
            if (_closed) return;
            if (!response.Success)
            {
                throw new InvalidOperationException(response.ErrorMessage);
            }
            // A null account list counts as empty, which shows NoAccountsNotice.
            RenderAccounts(response.Accounts ?? Array.Empty<WindowsAccountInfo>(), selectedSid);
        }
        catch (Exception)
        {
            if (_closed) return;
            // Any failure, including an unsuccessful response, empties the picker. Next then stays
            // disabled until a refresh succeeds.
            AccountPicker.ItemsSource = Array.Empty<SetupAccountChoice>();
            NoAccountsNotice.Visibility = Visibility.Collapsed;
            AccountHint.Text = "Accounts konden niet worden gelezen.";
            ShowFeedback(
                "Open deze app vanuit het Windows-beheerdersaccount. Kies Lijst vernieuwen om opnieuw te proberen. " +
                "Blijft dit zo? Voer de officiële installer opnieuw uit, zonder eerst te verwijderen.");
        }
        finally
        {
            // Cleared even after a failure, so Lijst vernieuwen becomes usable again.
            _loadingAccounts = false;
            UpdateNavigation();
        }
    }

    private void RenderAccounts(IReadOnlyList<WindowsAccountInfo> accounts, string? selectedSid)
    {
        var choices = accounts.Select(account => new SetupAccountChoice(account)).ToArray();
        AccountPicker.ItemsSource = choices;
        AccountPicker.SelectedItem = SetupAccountChoice.PreserveSelection(choices, selectedSid);
        NoAccountsNotice.Visibility = choices.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateAccountHint();
    }

    private async void RefreshAccounts_Click(object sender, RoutedEventArgs e)
    {
        await LoadAccountsAsync();
    }

    private async void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_loadingAccounts || _installing) return;
        // Step 1 advances only with a ready account. Otherwise the help expander opens and the
        // guidance is shown.
        if (_step == 1 && AccountPicker.SelectedItem is not SetupAccountChoice { IsReady: true })
        {
            AccountHelp.IsExpanded = true;
            ShowFeedback("Kies het kinderaccount. Staat er ‘eerst aanmelden’? Volg de drie stappen onder het accountveld.");
            return;
        }

        if (_step < 2)
        {
            _step++;
            RenderStep();
            return;
        }

        if (_step == 2)
        {
            await CompleteSetupAsync();
            return;
        }

        // Only step 3 gets here. Closing with DialogResult true leaves OpenSettingsAfterSetup for
        // the caller to read.
        DialogResult = true;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Back works only from step 2. Step 3 cannot return to the category choices.
        if (_step != 2 || _loadingAccounts || _installing) return;
        _step--;
        RenderStep();
    }

    private async Task CompleteSetupAsync()
    {
        // Repeats the button's guards. A wrong step, a busy flag or a selection that is missing or
        // not ready makes this a no-op.
        if (_step != 2 || _installing || _loadingAccounts || AccountPicker.SelectedItem is not SetupAccountChoice choice || !choice.IsReady)
        {
            return;
        }

        _installing = true;
        SetupFeedback.Visibility = Visibility.Collapsed;
        BusyText.Text = "Bescherming instellen…";
        SetupBusy.Visibility = Visibility.Visible;
        UpdateNavigation();
        try
        {
            // Checked boxes are added in the fixed order Games, SocialMedia, VideoStreaming,
            // AdultContent. For example, Games and VideoStreaming give two entries joined by one
            // comma. With nothing checked, an empty string is still passed as the third argument.
            var extraCategories = new List<string>();
            if (SetupGames.IsChecked == true) extraCategories.Add(Category.Games.ToString());
            if (SetupSocial.IsChecked == true) extraCategories.Add(Category.SocialMedia.ToString());
            if (SetupVideo.IsChecked == true) extraCategories.Add(Category.VideoStreaming.ToString());
            if (SetupAdult.IsChecked == true) extraCategories.Add(Category.AdultContent.ToString());

            // The helper gets three arguments in order: "setup", the child SID and the category
            // list. Step 3 starts only after exit code 0. Any exception leaves _step at 2, so the
            // same choices can be submitted again.
            await _runParentAction(new[] { "setup", choice.Account.Sid, string.Join(',', extraCategories) });
            _step = 3;
            RenderStep();
            BusyText.Text = "Bescherming controleren…";
            // Request failures are caught inside ReadCompletionAsync, so a failed check still
            // shows step 3 instead of reaching the catch below.
            await ReadCompletionAsync(choice.Account);
        }
        catch (Exception exception)
        {
            // ParentActionRunner turns a declined elevation prompt into
            // OperationCanceledException. Other failures, such as the exit-code messages, are
            // shown after a fixed prefix.
            ShowFeedback(exception is OperationCanceledException
                ? "Windows-bevestiging geannuleerd. Je keuzes staan nog klaar. Klik op Bescherming instellen om opnieuw te proberen."
                : $"Instellen is niet bevestigd. {exception.Message}");
        }
        finally
        {
            _installing = false;
            SetupBusy.Visibility = Visibility.Collapsed;
            UpdateNavigation();
        }
    }

    private async void RetryCheck_Click(object sender, RoutedEventArgs e)
    {
        await RetryCompletionAsync();
    }

    private async Task RetryCompletionAsync()
    {
        // No readiness check is needed here, because step 3 is reached only after a successful
        // parent action. This method only re-reads the snapshot for the selected account.
        if (_step != 3 || _installing || AccountPicker.SelectedItem is not SetupAccountChoice choice)
        {
            return;
        }

        _installing = true;
        // Cleared before the check, so the Next label and OpenSettingsAfterSetup read as
        // unconfirmed while it runs.
        _completionConfirmed = false;
        SetupFeedback.Visibility = Visibility.Collapsed;
        BusyText.Text = "Bescherming controleren…";
        SetupBusy.Visibility = Visibility.Visible;
        UpdateNavigation();
        try
        {
            // There is no catch here; ReadCompletionAsync handles request failures itself.
            await ReadCompletionAsync(choice.Account);
        }
        finally
        {
            _installing = false;
            SetupBusy.Visibility = Visibility.Collapsed;
            UpdateNavigation();
        }
    }

    private async Task ReadCompletionAsync(WindowsAccountInfo child)
    {
        ControlResponse response;
        try
        {
            response = await _sendRequest(new ControlRequest(Guid.NewGuid().ToString("N"), "getSnapshot"));
        }
        catch (Exception)
        {
            // A thrown request becomes an error response, so SetupCompletionView.Create receives a
            // response in every case.
            response = ControlResponse.Error("setup-check", "service_unreachable", "De beschermingsstatus is niet bereikbaar.");
        }

        RenderCompletion(SetupCompletionView.Create(child, response));
    }

    private void ShowFeedback(string text)
    {
        SetupFeedbackText.Text = text;
        SetupFeedback.Visibility = Visibility.Visible;
    }

    private void RenderStep()
    {
        AccountStep.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        CategoriesStep.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        CompleteStep.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        StepText.Text = $"Stap {_step} van 3";
        // The bars fill from left to right. The first is always BrandBrush, and each later bar
        // turns BrandBrush once _step reaches it; for example, step 2 colours bars one and two.
        StepOneBar.Background = (Brush)FindResource("BrandBrush");
        StepTwoBar.Background = (Brush)FindResource(_step >= 2 ? "BrandBrush" : "LineBrush");
        StepThreeBar.Background = (Brush)FindResource(_step >= 3 ? "BrandBrush" : "LineBrush");
        BackButton.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        SetupFeedback.Visibility = Visibility.Collapsed;
        SetupScroll.ScrollToTop();
        // Passes the selected SID and a one-element account array, or null for both when nothing
        // is selected.
        SetupAccountSummary.Text = ParentAccountContext.Describe(
            (AccountPicker.SelectedItem as SetupAccountChoice)?.Account.Sid,
            AccountPicker.SelectedItem is SetupAccountChoice choice ? new[] { choice.Account } : null);
        UpdateNavigation();
    }

    private void RenderCompletion(SetupCompletionView completion)
    {
        // Kept so the Next label and OpenSettingsAfterSetup follow the most recent check.
        _completionConfirmed = completion.IsConfirmed;
        CompleteTitle.Text = completion.Title;
        CompleteDescription.Text = completion.Description;
        CompleteIcon.Text = completion.IsConfirmed ? "✓" : "!";
        CompleteIconBackground.Background = (Brush)FindResource(
            completion.IsConfirmed ? "PositiveSoftBrush" : "AttentionSoftBrush");
        CompleteIcon.Foreground = (Brush)FindResource(
            completion.IsConfirmed ? "PositiveBrush" : "AttentionBrush");
        RetryCheckButton.Visibility = completion.IsConfirmed
            ? Visibility.Collapsed
            : Visibility.Visible;
        NextSteps.Visibility = completion.IsConfirmed ? Visibility.Visible : Visibility.Collapsed;
        UpdateNavigation();
    }

    private void AccountPicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateAccountHint();
    }

    private void UpdateAccountHint()
    {
        SetupFeedback.Visibility = Visibility.Collapsed;
        AccountHint.Text = AccountPicker.SelectedItem is SetupAccountChoice choice
            ? choice.IsReady
                ? "Dit standaardaccount is klaar om te beschermen."
                : "Meld aan op dit account. Gebruik daarna Gebruiker wisselen naar de beheerder en kies Lijst vernieuwen; meld het kind niet af."
            : "Kies zelf het account van je kind. Beheerdersaccounts worden niet getoond.";
        UpdateNavigation();
    }

    private void UpdateNavigation()
    {
        // idle is false during either async operation, which disables both step panels, the picker
        // and every button.
        var idle = !_loadingAccounts && !_installing;
        AccountStep.IsEnabled = CategoriesStep.IsEnabled = idle;
        AccountPicker.IsEnabled = RefreshAccountsButton.IsEnabled = idle;
        BackButton.IsEnabled = idle;
        RetryCheckButton.IsEnabled = idle;
        // Before step 3, Next also needs a ready selection; on step 2 this is still the account
        // chosen on step 1. On step 3 being idle is enough.
        NextButton.IsEnabled = idle
            && (_step == 3 || (AccountPicker.SelectedItem as SetupAccountChoice)?.IsReady == true);
        RefreshAccountsButton.Content = _loadingAccounts ? "Accounts lezen…" : "Lijst vernieuwen";
        // The loading text takes precedence over the step label. Step 1 falls to the default
        // label.
        NextButton.Content = _loadingAccounts
            ? "Accounts lezen…"
            : _step switch
            {
                2 => "Bescherming instellen",
                3 => _completionConfirmed ? "Open ouderbeheer" : "Open instellingen en hulp",
                _ => "Verder",
            };
    }
}
