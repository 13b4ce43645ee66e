/*
 * Runs a WPF window that walks a user through a remote support session: prepare the local
 * connection, discover or enter a request, preview it, consent, start, follow progress, end, and
 * optionally begin a follow-up. The window builds its whole visual tree in code, and BuildUi
 * rebuilds it after load, after discovery and after a follow-up reset, so all control fields are
 * replaced each time. Shared boolean flags (busy, started, stopping, closeRequested, closed and
 * others) drive RefreshButtons, which sets every control's visibility and enabled state. Once
 * started, a three-second timer polls the session and applies status, deadlines, messages and the
 * final result. End funnels every shutdown path into one EndCore task, and closing the window
 * always goes through CloseSupport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Belrario.Driver.AiSupport;

internal sealed class SupportWindow : Window
{
    /// <summary>
    /// Server client, either injected by the caller or created here; it holds the per-session Token
    /// that later decides whether stop and result requests are sent.
    /// </summary>
    private readonly SupportApi api;
    private readonly WindowsConnection connection;
    /// <summary>
    /// Session poll timer; it keeps running after the session ends while a pending final result is
    /// awaited, until resultDeadline passes.
    /// </summary>
    private readonly DispatcherTimer poll = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer preparationTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Measure how long preparation took and how long the support side has taken to connect;
    /// connectionWatch feeds the two-minute delay notice.
    /// </summary>
    private readonly Stopwatch preparationWatch = new();
    private readonly Stopwatch connectionWatch = new();
    private readonly DispatcherTimer connectionTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Starts with the OS UI culture and is replaced once the launch context supplies a user
    /// language.
    /// </summary>
    private Strings strings = new(CultureInfo.CurrentUICulture.Name);
    /// <summary>
    /// Cancels in-flight session requests when the session ends or the window closes;
    /// resultLifetime separately covers the final-result fetches that continue after the session
    /// has ended.
    /// </summary>
    private CancellationTokenSource lifetime = new();
    private CancellationTokenSource resultLifetime = new();
    /// <summary>
    /// Ids of progress messages already appended, so repeated pages never duplicate text.
    /// </summary>
    private readonly HashSet<int> displayed = [];
    private readonly List<Dictionary<string, object?>> discoveredRequests = [];
    private DateTimeOffset resultDeadline;
    private SupportResult? finalResult;
    private string? finalResultState;
    /// <summary>
    /// busy starts true so every action stays disabled until the launch context has loaded.
    /// stopping together with a false started marks the ended-session state that RefreshButtons
    /// calls finishingClose.
    /// </summary>
    private bool busy = true, polling, starting, started, stopping, closed, localConnected, previewed, closeRequested;
    /// <summary>
    /// ending holds the single EndCore task shared by every caller of End; preparationOperation
    /// lets a close wait for running preparation.
    /// </summary>
    private Task? ending, preparationOperation;
    private bool preparing;
    private Dictionary<string, object?> context = [];
    private string? supportCode;
    private string? discoveryToken;
    private string? discoveryStatusKey;
    private Task<Dictionary<string, object?>>? startRequest;
    /// <summary>
    /// Paging cursor for session and message requests; it only ever moves forward.
    /// </summary>
    private int cursor;
    /// <summary>
    /// Earliest session deadline reported by the server so far.
    /// </summary>
    private DateTimeOffset? expires;
    private TextBox resultText = null!;
    private TextBlock progressHeading = null!;
    private RowDefinition resultRow = null!;
    private Button refreshResult = null!;
    private TextBox code = null!, task = null!, info = null!, messages = null!;
    private TextBlock status = null!, remaining = null!, preparationStatus = null!, preparationElapsed = null!, discoveryStatus = null!, translationNotice = null!, connectionNotice = null!;
    private bool supportConnected;
    private ProgressBar preparationProgress = null!;
    private StackPanel requestDetails = null!;
    private StackPanel discoveryChoices = null!;
    private Expander manualEntry = null!;
    private Border preparationSection = null!, requestSection = null!, messagesSection = null!;
    private StackPanel requestSelection = null!;
    private TextBlock readySummary = null!;
    private Expander computerInformation = null!;
    private Button back = null!, close = null!, followUp = null!;
    /// <summary>
    /// Set by EndCore when connection cleanup and the stop request both succeeded; a follow-up
    /// session is offered only then.
    /// </summary>
    private bool endedCleanly;
    private Button preview = null!, prepare = null!, start = null!, stop = null!, discoverAgain = null!, previewDiscovered = null!;
    private CheckBox consent = null!;
    private ComboBox requestChoice = null!;
    private ScrollViewer formScroll = null!;
    private readonly List<Button> privacyButtons = [];
    internal SupportWindow(string[] args, SupportApi? supportApi = null)
    {
        // A "--session-id" value is taken only when another argument follows it; for args
        // ["--session-id"] alone nothing is read, and with several occurrences the last one wins.
        api = supportApi ?? new SupportApi();
        string? sessionId = null;
        for (int index = 0; index + 1 < args.Length; index++)
            if (args[index] == "--session-id") sessionId = args[++index];
        connection = new WindowsConnection(sessionId);
        // The event may be raised off the UI thread, so the handler is marshalled through the
        // Dispatcher and ignored once the window is closing.
        connection.PreparationFailed += () => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (closed || closeRequested) return;
            SetStatusText(preparationStatus, strings["Failure"]);
            if (started) SetStatus("Failure");
            RefreshButtons();
        }));
        Width = 740;
        Height = 680;
        MinWidth = 520;
        MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = BitmapFrame.Create(new Uri(
            "pack://application:,,,/ObviLix.AiSupport;component/Resources/DE.ico"));
        // A first UI is built right away with default strings; it is rebuilt in Loaded once the
        // launch context supplies language and appearance settings.
        BuildUi();
        Loaded += async (_, _) =>
        {
            context = await LaunchContext.Read(args);
            if (closed || closeRequested) return;
            // Language comes from the context's user_language, falling back to the current one.
            strings = new(Json.Text(context, "user_language", strings.Language));
            busy = false;
            BuildUi();
            prepare.Focus();
        };
        // Handlers are attached once here and survive every BuildUi rebuild, because they refer to
        // the fields rather than to individual controls.
        preparationTimer.Tick += (_, _) => UpdatePreparationElapsed();
        poll.Tick += async (_, _) => await Poll();
        connectionTimer.Tick += (_, _) => UpdateConnectionNotice(connectionWatch.Elapsed);
        Closing += OnClosing;
    }
    private void ApplyAppearance()
    {
        // Reads theme and body font size from the launch context; only "dark" selects the dark
        // palette.
        bool dark = Json.Text(context, "ui_theme", "") == "dark";
        // Only 14, 16, 18 or 20 are accepted; any other value or unparsable text gives 14, so "15"
        // yields 14.
        FontSize = double.TryParse(Json.Text(context, "ui_body_font_size", ""),
            NumberStyles.Number, CultureInfo.InvariantCulture, out double requestedFont) &&
            (requestedFont == 14 || requestedFont == 16 || requestedFont == 18 || requestedFont == 20)
            ? requestedFont : 14;
        FontFamily = SystemFonts.MessageFontFamily;
        // Clearing first keeps repeated rebuilds from stacking dictionaries and stale brushes.
        Resources.MergedDictionaries.Clear();
        Resources.Clear();
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/ObviLix.AiSupport;component/Resources/Product{(dark ? "Dark" : "Light")}.xaml")
        });
        // Keys set directly on Resources take precedence over the same keys in merged
        // dictionaries, so these brushes override the product theme.
        Resources["SupportBackground"] = Brush(dark ? "#202020" : "#F3F3F3");
        Resources["SupportCard"] = Brush(dark ? "#2D2D2D" : "#FFFFFF");
        Resources["SupportText"] = Brush(dark ? "#FFFFFF" : "#1A1A1A");
        Resources["SupportBorder"] = Brush(dark ? "#505050" : "#DDDEE5");
        Resources["SupportHover"] = Brush(dark ? "#383838" : "#F4F5F9");
        // In high contrast mode the custom colors are replaced with system brushes so the window
        // follows the user's contrast scheme.
        if (SystemParameters.HighContrast)
        {
            Resources["SupportBackground"] = Resources["SupportCard"] = SystemColors.WindowBrush;
            Resources["SupportText"] = Resources["SupportBorder"] = SystemColors.WindowTextBrush;
            Resources["SupportHover"] = SystemColors.ControlBrush;
            Resources["SystemFillColorInformationalBrush"] =
                Resources["SystemFillColorInformationalHoverBrush"] = SystemColors.HighlightBrush;
            Resources["ButtonPrimaryForegroundBrush"] = SystemColors.HighlightTextBrush;
            Resources["TextFillColorSecondaryBrush"] = SystemColors.WindowTextBrush;
        }
        // The shared styles dictionary is merged last, after the brush keys it relies on are in
        // place.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(
                "pack://application:,,,/ObviLix.AiSupport;component/Resources/SupportStyles.xaml")
        });
        Background = (Brush)Resources["SupportBackground"];
        Foreground = (Brush)Resources["SupportText"];
    }
    /// <summary>
    /// Converts a hex color string into a brush with the invariant culture.
    /// </summary>
    private static Brush Brush(string value) => (Brush)new BrushConverter().ConvertFromInvariantString(value)!;
    /// <summary>
    /// Throws away and recreates the entire control tree, assigning every control field anew. It
    /// keeps the typed support code, reapplies appearance and language, and restores preparation,
    /// discovery and request list state from fields. It always ends with previewed cleared, so any
    /// rebuild forces the request to be previewed again.
    /// </summary>
    private void BuildUi()
    {
        privacyButtons.Clear();
        // code is null on the first build, so the text carried over starts empty.
        string existing = code?.Text ?? "";
        ApplyAppearance();
        Title = strings["Title"];
        // Arabic and Hebrew switch the whole window to right-to-left layout.
        FlowDirection = strings.Language is "ar" or "he" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var root = new Grid { Margin = new Thickness(24) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Content = root;
        var title = new WrapPanel { Margin = new Thickness(0, 0, 0, 20) };
        root.Children.Add(title);
        var titleBrand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 24, 8) };
        titleBrand.Children.Add(new System.Windows.Controls.Image
        {
            Source = Icon, Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0),
            Focusable = false
        });
        titleBrand.Children.Add(new TextBlock
        {
            Text = strings["Title"], FontSize = FontSize + 6, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        title.Children.Add(titleBrand);
        var body = new StackPanel();
        formScroll = new ScrollViewer
        {
            Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 8, 0)
        };
        Grid.SetRow(formScroll, 1);
        root.Children.Add(formScroll);
        // AddSection returns the inner panel; its parent Border is kept so RefreshButtons can hide
        // the whole card.
        var prepareSection = AddSection(body, "Prepare");
        preparationSection = (Border)prepareSection.Parent;
        prepareSection.Children.Add(new TextBlock
        {
            Text = strings["PreparationNotice"], TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        });
        AddPrivacyNotice(prepareSection);
        prepare = AddButton(prepareSection, "Continue", Prepare, true);
        preparationStatus = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8)
        };
        prepareSection.Children.Add(preparationStatus);
        preparationProgress = new ProgressBar
        {
            IsIndeterminate = true, Height = 6, Visibility = Visibility.Collapsed,
            Focusable = false, Margin = new Thickness(0, 0, 0, 8),
            Foreground = (Brush)Resources["SystemFillColorInformationalBrush"]
        };
        AutomationProperties.SetName(preparationProgress, strings["Preparing"]);
        prepareSection.Children.Add(preparationProgress);
        preparationElapsed = new TextBlock
        {
            Visibility = Visibility.Collapsed,
            Foreground = (Brush)Resources["TextFillColorSecondaryBrush"]
        };
        prepareSection.Children.Add(preparationElapsed);
        // On a rebuild the preparation outcome and elapsed time are shown again, since the new
        // controls start blank.
        if (connection.Prepared) preparationStatus.Text = strings["Ready"];
        if (preparationWatch.Elapsed > TimeSpan.Zero)
        {
            preparationElapsed.Visibility = Visibility.Visible;
            UpdatePreparationElapsed();
        }
        readySummary = new TextBlock
        {
            Text = strings["Ready"], TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Resources["TextFillColorSecondaryBrush"],
            Margin = new Thickness(0, 0, 0, 16)
        };
        body.Children.Add(readySummary);
        var requestSection = AddSection(body, "Task");
        this.requestSection = (Border)requestSection.Parent;
        requestSelection = new StackPanel();
        requestSection.Children.Add(requestSelection);
        discoveryStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        requestSelection.Children.Add(discoveryStatus);
        if (discoveryStatusKey is not null) discoveryStatus.Text = strings[discoveryStatusKey];
        discoveryChoices = new StackPanel();
        requestSelection.Children.Add(discoveryChoices);
        requestChoice = new ComboBox { Margin = new Thickness(0, 0, 0, 12), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AddLabel(discoveryChoices, "AvailableRequests", requestChoice);
        discoveryChoices.Children.Add(requestChoice);
        // Each discovered request becomes an item whose Tag carries its discovery token, which
        // Preview later sends instead of a support code.
        foreach (var requestItem in discoveredRequests)
        {
            // created_at is read as UTC when it has no offset and shown in local time; an
            // unparsable value leaves that part of the label empty.
            string created = DateTimeOffset.TryParse(Json.Text(requestItem, "created_at", ""),
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedCreated)
                ? parsedCreated.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) : "";
            requestChoice.Items.Add(new ComboBoxItem
            {
                Content = strings.Format("RequestChoice", Json.Text(requestItem, "ticket_number", ""), Json.Text(requestItem, "task_id", ""), created),
                Tag = Json.Text(requestItem, "discovery_token", "")
            });
        }
        // A single discovered request is preselected; with several the user must choose.
        requestChoice.SelectedIndex = requestChoice.Items.Count == 1 ? 0 : -1;
        previewDiscovered = AddButton(discoveryChoices, "Preview", () => Preview(true), true);
        AutomationProperties.SetName(previewDiscovered, strings["Preview"] + " — " + strings["AvailableRequests"]);
        var manualBody = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Manual code entry starts expanded, and its Preview button is styled as primary, only
        // when discovery found nothing.
        manualEntry = new Expander
        {
            Header = strings["ManualSupportCode"], Content = manualBody,
            IsExpanded = discoveredRequests.Count == 0,
            Margin = new Thickness(0, 12, 0, 12)
        };
        requestSelection.Children.Add(manualEntry);
        manualBody.Children.Add(new TextBlock
        {
            Text = strings["SupportCodeHint"], TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });
        code = new TextBox { Text = existing, MaxLength = 64, Margin = new Thickness(0, 0, 0, 12) };
        AddLabel(manualBody, "SupportCode", code);
        manualBody.Children.Add(code);
        preview = AddButton(manualBody, "Preview", () => Preview(false), discoveredRequests.Count == 0);
        AutomationProperties.SetName(preview, strings["Preview"] + " — " + strings["SupportCode"]);
        discoverAgain = AddButton(requestSelection, "CheckRequests", DiscoverRequests);
        requestDetails = new StackPanel();
        requestSection.Children.Add(requestDetails);
        translationNotice = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        requestDetails.Children.Add(translationNotice);
        task = ReadOnlyBox(100);
        AutomationProperties.SetName(task, strings["Task"]);
        requestDetails.Children.Add(task);
        var info = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        this.info = ReadOnlyBox(80);
        this.info.Text = BasicInformation();
        AutomationProperties.SetName(this.info, strings["ComputerInformation"]);
        info.Children.Add(this.info);
        computerInformation = new Expander
        {
            Header = strings["ComputerInformation"],
            Content = info,
            Margin = new Thickness(0, 8, 0, 16)
        };
        requestDetails.Children.Add(computerInformation);
        AddPrivacyNotice(requestDetails);
        consent = new CheckBox
        {
            Content = new TextBlock { Text = strings["Consent"], TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 0, 0, 16)
        };
        AutomationProperties.SetName(consent, strings["Consent"]);
        requestDetails.Children.Add(consent);
        consent.Checked += (_, _) => RefreshButtons();
        consent.Unchecked += (_, _) => RefreshButtons();
        // Editing the code or choosing another request after a preview discards that preview and
        // clears consent, so Start can never use a request the user did not review.
        code.TextChanged += (_, _) => { if (!started) InvalidatePreview(); };
        requestChoice.SelectionChanged += (_, _) => { if (!started) InvalidatePreview(); };
        var actions = new WrapPanel();
        requestDetails.Children.Add(actions);
        start = AddButton(actions, "Start", Start, true);
        // Back returns from the request details to the request selection and moves focus to the
        // right entry control.
        back = AddButton(actions, "Back", () =>
        {
            InvalidatePreview();
            FocusRequestEntry();
            return Task.CompletedTask;
        });
        // Rows are heading, progress messages and final result; the result row stays at zero
        // height until a result arrives.
        var resultSection = new Grid();
        resultSection.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        resultSection.RowDefinitions.Add(new RowDefinition());
        resultRow = new RowDefinition { Height = new GridLength(0) };
        resultSection.RowDefinitions.Add(resultRow);
        progressHeading = new TextBlock
        {
            Text = strings["Progress"], FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        };
        resultSection.Children.Add(progressHeading);
        messagesSection = new Border
        {
            Child = resultSection, Padding = new Thickness(20),
            CornerRadius = new CornerRadius(8), Background = (Brush)Resources["SupportCard"]
        };
        Grid.SetRow(messagesSection, 1);
        root.Children.Add(messagesSection);
        messages = ReadOnlyBox(0);
        messages.MaxHeight = double.PositiveInfinity;
        messages.VerticalAlignment = VerticalAlignment.Stretch;
        AutomationProperties.SetName(messages, strings["Progress"]);
        Grid.SetRow(messages, 1);
        resultSection.Children.Add(messages);
        resultText = ReadOnlyBox(0);
        resultText.MaxHeight = double.PositiveInfinity;
        resultText.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(resultText, strings["SupportResult"]);
        Grid.SetRow(resultText, 2);
        resultSection.Children.Add(resultText);
        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), Focusable = false };
        footer.Children.Add(status);
        connectionNotice = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
            Visibility = Visibility.Collapsed
        };
        footer.Children.Add(connectionNotice);
        remaining = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 12),
            Foreground = (Brush)Resources["TextFillColorSecondaryBrush"]
        };
        footer.Children.Add(remaining);
        var footerActions = new WrapPanel();
        footer.Children.Add(footerActions);
        stop = AddButton(footerActions, "Stop", End);
        refreshResult = AddButton(footerActions, "RefreshResult", FetchFinalResult);
        followUp = AddButton(footerActions, "CheckFollowUp", ContinueSupport);
        close = AddButton(footerActions, "Close", () => { Close(); return Task.CompletedTask; }, true);
        // Every rebuild clears the preview and request identifiers, so the user must preview again
        // before starting.
        previewed = false;
        supportCode = discoveryToken = null;
        RefreshButtons();
    }
    /// <summary>
    /// Adds the data notice and a privacy policy button; the button is tracked so it can be hidden
    /// once a session starts.
    /// </summary>
    private void AddPrivacyNotice(Panel panel)
    {
        panel.Children.Add(new TextBlock
        {
            Text = strings["DataNotice"], TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });
        privacyButtons.Add(AddButton(panel, "PrivacyPolicy", () =>
        {
            // Opens the policy page through the shell's default browser; any failure only sets a
            // generic failure status.
            try { Process.Start(new ProcessStartInfo("https://www.obvilix.com/privacy-policy/") { UseShellExecute = true }); }
            catch { SetStatus("Failure"); }
            return Task.CompletedTask;
        }));
    }
    /// <summary>
    /// Focuses preparation when not prepared, the request list when requests were found, otherwise
    /// expands manual entry and focuses the code box.
    /// </summary>
    private void FocusRequestEntry()
    {
        if (!connection.Prepared) prepare.Focus();
        else if (discoveredRequests.Count > 0) requestChoice.Focus();
        else { manualEntry.IsExpanded = true; code.Focus(); }
    }
    /// <summary>
    /// Resets everything tied to a previewed request. The status line is cleared only outside a
    /// session, so session status messages are not wiped.
    /// </summary>
    private void InvalidatePreview()
    {
        if (!started && !stopping && status is not null) SetStatusText(status, "");
        previewed = false;
        supportCode = discoveryToken = null;
        task.Clear();
        consent.IsChecked = false;
        RefreshButtons();
    }
    /// <summary>
    /// Creates a card with a heading and returns its content panel for callers to fill.
    /// </summary>
    private StackPanel AddSection(Panel parent, string key)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = strings[key], FontSize = FontSize + 6, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16)
        });
        parent.Children.Add(new Border
        {
            Child = content, Background = (Brush)Resources["SupportCard"],
            CornerRadius = new CornerRadius(8), Padding = new Thickness(20),
            Margin = new Thickness(0, 0, 0, 16)
        });
        return content;
    }
    /// <summary>
    /// Read-only multiline box; the given height is the minimum and the maximum is 180 more, so 100
    /// allows 100 to 280.
    /// </summary>
    private TextBox ReadOnlyBox(int height) => new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
        MinHeight = height, MaxHeight = height + 180,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        BorderThickness = new Thickness(0), Background = Brushes.Transparent,
        Padding = new Thickness(2), Margin = new Thickness(0, 0, 0, 8)
    };
    private void AddLabel(Panel panel, string key, Control target)
    {
        var label = new Label
        {
            Content = strings[key], Target = target, Padding = new Thickness(0, 0, 0, 8),
            Foreground = Foreground
        };
        // Links the label to its control for screen readers; Target also gives the label's access
        // key to the control.
        AutomationProperties.SetLabeledBy(target, label);
        panel.Children.Add(label);
    }
    /// <summary>
    /// Adds a wrapped-text button whose click awaits the given action; primary applies the primary
    /// style from the merged styles.
    /// </summary>
    private Button AddButton(Panel panel, string key, Func<Task> action, bool primary = false)
    {
        var result = new Button
        {
            Content = new TextBlock { Text = strings[key], TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(0, 0, 8, 8), HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 140
        };
        if (primary) result.Style = (Style)Resources["SupportPrimaryButton"];
        AutomationProperties.SetName(result, strings[key]);
        result.Click += async (_, _) => await action();
        panel.Children.Add(result);
        return result;
    }
    private void SetStatus(string key) => SetStatusText(status, strings[key]);
    /// <summary>
    /// Besides setting the text, raises a UI Automation name change when the text actually changes,
    /// so assistive technology can notice status updates.
    /// </summary>
    private static void SetStatusText(TextBlock target, string text)
    {
        string old = target.Text;
        target.Text = text;
        var peer = UIElementAutomationPeer.FromElement(target) ?? UIElementAutomationPeer.CreatePeerForElement(target);
        if (old != text) peer?.RaisePropertyChangedEvent(AutomationElementIdentifiers.NameProperty, old, text);
    }
    /// <summary>
    /// Shows preparation time as hh:mm:ss, for example 75 seconds as 00:01:15.
    /// </summary>
    private void UpdatePreparationElapsed() => preparationElapsed.Text = strings.Format(
        "PreparationElapsed", preparationWatch.Elapsed.ToString(@"hh\:mm\:ss"));
    private void UpdateConnectionNotice(TimeSpan elapsed)
    {
        // The delay notice appears only during an active session after two minutes without a
        // support connection.
        bool delayed = started && !stopping && !supportConnected && elapsed >= TimeSpan.FromMinutes(2);
        connectionNotice.Visibility = delayed ? Visibility.Visible : Visibility.Collapsed;
        SetStatusText(connectionNotice, delayed ? strings["ConnectionDelayed"] : "");
    }
    /// <summary>
    /// Sole place that derives visibility and enabled state from the window's flags; call it after
    /// any flag change.
    /// </summary>
    private void RefreshButtons()
    {
        // Returns until BuildUi has created the footer controls, since every control below is read
        // or set.
        if (stop is null) return;
        // finishingClose is the ended-session state: stopping was set by EndCore and started has
        // been cleared.
        bool finishingClose = stopping && !started;
        foreach (Button privacyButton in privacyButtons)
            privacyButton.Visibility = started || finishingClose ? Visibility.Collapsed : Visibility.Visible;
        preparationSection.Visibility = !connection.Prepared && !started && !finishingClose
            ? Visibility.Visible : Visibility.Collapsed;
        readySummary.Visibility = connection.Prepared && !started && !finishingClose
            ? Visibility.Visible : Visibility.Collapsed;
        requestSection.Visibility = connection.Prepared && !started && !finishingClose
            ? Visibility.Visible : Visibility.Collapsed;
        requestSelection.Visibility = previewed ? Visibility.Collapsed : Visibility.Visible;
        requestDetails.Visibility = previewed && !started && !finishingClose
            ? Visibility.Visible : Visibility.Collapsed;
        // && binds tighter than ||, so progress shows while started, or after the end only if
        // there are messages or a final result.
        bool showProgress = started || finishingClose && (displayed.Count > 0 || finalResult is not null);
        messagesSection.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
        ((Grid)messages.Parent).RowDefinitions[1].Height = finalResult is not null && displayed.Count == 0
            ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        formScroll.Visibility = started || finishingClose ? Visibility.Collapsed : Visibility.Visible;
        stop.Visibility = started ? Visibility.Visible : Visibility.Collapsed;
        followUp.Visibility = finishingClose ? Visibility.Visible : Visibility.Collapsed;
        // Refreshing the result is offered only for a session that had a client token, because the
        // fetch needs it.
        refreshResult.Visibility = finishingClose && api.Token is not null ? Visibility.Visible : Visibility.Collapsed;
        refreshResult.IsEnabled = finishingClose && !polling && !closeRequested;
        // A follow-up requires a clean end and no other operation in progress.
        followUp.IsEnabled = finishingClose && endedCleanly && !busy && !polling && !starting && !preparing && !closeRequested;
        close.Visibility = started && !closeRequested ? Visibility.Collapsed : Visibility.Visible;
        close.IsEnabled = !closeRequested;
        remaining.Visibility = started ? Visibility.Visible : Visibility.Collapsed;
        back.IsEnabled = !busy && !started && !finishingClose;
        discoveryChoices.Visibility = discoveredRequests.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Rediscovery appears only when the launch context carries a non-blank license key.
        discoverAgain.Visibility = connection.Prepared && !string.IsNullOrWhiteSpace(Json.Text(context, "license_key", "")) && !started ? Visibility.Visible : Visibility.Collapsed;
        discoverAgain.IsEnabled = !busy && !started && !finishingClose && connection.Prepared;
        requestChoice.IsEnabled = !busy && !started && !finishingClose && connection.Prepared;
        previewDiscovered.IsEnabled = !busy && !started && !finishingClose && connection.Prepared && requestChoice.SelectedItem is not null;
        manualEntry.IsEnabled = !busy && !started && !finishingClose && connection.Prepared;
        preview.IsEnabled = !busy && !started && !finishingClose && connection.Prepared;
        code.IsEnabled = !busy && !started && !finishingClose && connection.Prepared;
        prepare.IsEnabled = !busy && !started && !finishingClose && !connection.Prepared;
        start.IsEnabled = !busy && !started && !finishingClose && previewed && connection.Prepared && consent.IsChecked == true;
        stop.IsEnabled = started && !stopping;
        consent.IsEnabled = !busy && !started && !finishingClose && previewed;
        // A pending close overrides everything above, so no new action can begin while the window
        // shuts down.
        if (closeRequested) preview.IsEnabled = previewDiscovered.IsEnabled = start.IsEnabled = back.IsEnabled = discoverAgain.IsEnabled = consent.IsEnabled = prepare.IsEnabled = false;
    }
    /// <summary>
    /// Builds the computer summary from the same metadata Start sends; the license is shown only as
    /// present or not provided, never its value.
    /// </summary>
    private string BasicInformation()
    {
        var metadata = WindowsConnection.Metadata(context, strings.Language);
        string activation = Json.Text(metadata, "activation_status");
        // activation_status maps "activated" and "not_activated" to their own strings, anything
        // else to Unknown.
        string activationText = strings[activation == "activated" ? "Activated" : activation == "not_activated" ? "NotActivated" : "Unknown"];
        return strings.Format("BasicInfo", Json.Text(metadata, "obvilix_version", strings["Unknown"]),
            activationText, Json.Text(metadata, "windows_version"), Json.Text(metadata, "windows_build"),
            Json.Text(metadata, "architecture"), strings[metadata.ContainsKey("license_key") ? "Present" : "NotProvided"]);
    }
    /// <summary>
    /// Asks the server for open requests tied to the license key, validates them, and rebuilds the
    /// UI to list them. Prepare runs it automatically after a successful preparation.
    /// </summary>
    private async Task DiscoverRequests()
    {
        if (busy || started || !connection.Prepared || closed) return;
        busy = true;
        InvalidatePreview();
        discoveryStatusKey = "FindingRequests";
        SetStatusText(discoveryStatus, strings[discoveryStatusKey]);
        try
        {
            string license = Json.Text(context, "license_key", "");
            var response = await api.Discover(license, lifetime.Token);
            // A result arriving after close or start is dropped.
            if (closed || closeRequested || started) return;
            discoveredRequests.Clear();
            // The response must contain an enumerable, non-string "requests" value; otherwise the
            // whole discovery is treated as failed.
            if (!response.TryGetValue("requests", out var rawRequests) || rawRequests is not System.Collections.IEnumerable values || rawRequests is string)
                throw new InvalidOperationException();
            foreach (var item in values)
            {
                // A single item without a positive numeric task_id or a non-blank discovery_token
                // rejects the whole response, so a partial list is never shown.
                if (item is not Dictionary<string, object?> request || !long.TryParse(Json.Text(request, "task_id", ""), out long taskId) || taskId <= 0 || string.IsNullOrWhiteSpace(Json.Text(request, "discovery_token", "")))
                    throw new InvalidOperationException();
                discoveredRequests.Add(request);
            }
            discoveryStatusKey = discoveredRequests.Count == 0 ? "NoRequests" : "ChooseRequest";
        }
        catch (OperationCanceledException) when (closed || lifetime.IsCancellationRequested) { }
        catch (Exception)
        {
            discoveredRequests.Clear();
            discoveryStatusKey = "FindRequestsFailed";
        }
        finally
        {
            busy = false;
            // The rebuild is what displays the new list and status, and it resets the preview.
            if (!closed && !closeRequested && !started) { BuildUi(); FocusRequestEntry(); }
        }
    }
    /// <summary>
    /// Loads a request summary either from the selected discovered request or from a typed code,
    /// and on success reveals the details and consent checkbox.
    /// </summary>
    private async Task Preview(bool discovered = false)
    {
        if (!connection.Prepared || busy || started || closeRequested) return;
        busy = true;
        previewed = false;
        RefreshButtons();
        SetStatusText(status, "");
        task.Clear();
        translationNotice.Text = "";
        consent.IsChecked = false;
        SetStatus("LoadingRequest");
        try
        {
            supportCode = discoveryToken = null;
            if (discovered)
            {
                // The token is read back from the selected item's Tag; nothing selected behaves
                // like an unknown request.
                discoveryToken = (requestChoice.SelectedItem as ComboBoxItem)?.Tag as string;
                if (string.IsNullOrWhiteSpace(discoveryToken)) throw new SupportApiException(404);
            }
            else
            {
                supportCode = code.Text.Trim();
                // A manual code must be exactly 64 lowercase hexadecimal characters after
                // trimming; anything else fails locally as a 404, which ShowError reports as an
                // invalid code.
                if (!Regex.IsMatch(supportCode, "^[a-f0-9]{64}$")) throw new SupportApiException(404);
            }
            // Invitation sends the discovery token if one is set, otherwise the support code.
            var request = Invitation(); request["user_language"] = strings.Language;
            var data = await api.Preview(request, lifetime.Token);
            if (closeRequested || closed) return;
            ShowRequestPreview(data);
            SetStatusText(status, "");
            previewed = true;
            consent.IsChecked = false;
        }
        catch (Exception error)
        {
            if (closeRequested || closed) return;
            // For a discovered request, 404, 409 and 410 mean it is no longer available, so the
            // discovery failure text is shown instead of the invalid-code text.
            if (discovered && error is SupportApiException apiError && (apiError.Status is 404 or 409 or 410))
                SetStatus("FindRequestsFailed");
            else ShowError(error);
        }
        finally
        {
            busy = false;
            if (!closeRequested && !closed) RefreshButtons();
            if (previewed && !closeRequested && !closed) { task.BringIntoView(); task.Focus(); }
        }
    }
    /// <summary>
    /// Shows the request summary, using the server translation only when it is fully usable. It
    /// must match the UI language, have status translated or unchanged, and contain all four fields
    /// as strings whose blankness matches the original; if the original goal is non-blank but the
    /// translated goal is blank, the original text is used and TranslationUnavailable is shown.
    /// </summary>
    private void ShowRequestPreview(Dictionary<string, object?> data)
    {
        var translation = Json.Object(data, "translation");
        var fields = Json.Object(translation, "fields");
        string translationStatus = Json.Text(translation, "status");
        bool translationUsable = Json.Text(translation, "language") == strings.Language &&
            (translationStatus == "translated" || translationStatus == "unchanged") &&
            fields is not null && new[] { "goal", "allowed_scope", "completion_criteria", "stop_conditions" }
                .All(key => fields.ContainsKey(key) && fields[key] is string translated &&
                    string.IsNullOrWhiteSpace(translated) == string.IsNullOrWhiteSpace(Json.Text(data, key, "")));
        var summaryData = translationUsable ? fields! : data;
        task.Text = strings.Format("RequestSummary", Json.Text(summaryData, "goal"),
            Json.Text(summaryData, "allowed_scope"), Json.Text(summaryData, "completion_criteria"),
            Json.Text(summaryData, "stop_conditions"), Json.Text(data, "connection_minutes"));
        // The notice says the text was translated, says nothing for an unchanged translation, and
        // reports when the translation could not be used.
        translationNotice.Text = translationUsable ? translationStatus == "translated"
            ? strings["TranslationNotice"] : "" : strings["TranslationUnavailable"];
    }
    /// <summary>
    /// Prepares the local connection while showing progress and elapsed time, then continues
    /// straight into request discovery on success.
    /// </summary>
    private async Task Prepare()
    {
        if (busy || started || connection.Prepared || closeRequested) return;
        busy = true; preparing = true; RefreshButtons();
        SetStatusText(preparationStatus, strings["Preparing"]);
        preparationProgress.Visibility = preparationElapsed.Visibility = Visibility.Visible;
        preparationWatch.Restart();
        UpdatePreparationElapsed();
        preparationTimer.Start();
        // Progress<string> is created on the UI thread, so the reported keys are applied there;
        // reports after completion or during close are ignored.
        var progress = new Progress<string>(key =>
        { if (preparing && !closeRequested) SetStatusText(preparationStatus, strings[key]); });
        try
        {
            // The task is stored so CloseSupport can wait for preparation instead of abandoning it
            // midway.
            preparationOperation = connection.Prepare(progress);
            await preparationOperation;
            if (!closeRequested)
            {
                SetStatusText(preparationStatus, strings[connection.Prepared ? "Ready" : "Failure"]);
                connection.TracePreparation(connection.Prepared ? "ui-ready" : "ui-failed");
            }
        }
        catch (PlatformNotSupportedException)
        { connection.TracePreparation("ui-unavailable"); SetStatusText(preparationStatus, strings["Unavailable"]); }
        catch (Exception)
        { connection.TracePreparation("ui-failed"); SetStatusText(preparationStatus, strings["Failure"]); }
        finally
        {
            preparing = false;
            preparationWatch.Stop(); preparationTimer.Stop(); UpdatePreparationElapsed();
            preparationProgress.Visibility = Visibility.Collapsed;
            busy = false;
            RefreshButtons();
            if (!connection.Prepared) prepare.Focus();
        }
        // Runs after the finally block so busy is already false, which DiscoverRequests requires.
        if (connection.Prepared && !closeRequested && !closed) await DiscoverRequests();
    }
    private Dictionary<string, object?> Invitation()
    {
        if (discoveryToken is not null)
            return new Dictionary<string, object?> { ["discovery_token"] = discoveryToken };
        return new Dictionary<string, object?> { ["support_code"] = supportCode };
    }
    /// <summary>
    /// Starts the approved session: generates a fresh client token, sends the start request with
    /// connection details and metadata, applies the first session state and starts polling.
    /// </summary>
    private async Task Start()
    {
        if (busy || started || stopping || closed || closeRequested || !previewed || consent.IsChecked != true || !connection.Prepared) return;
        // started is set before anything is awaited so the UI switches to progress at once and a
        // second click is rejected.
        busy = true; starting = true; started = true; RefreshButtons(); SetStatus("Starting");
        supportConnected = false;
        connectionWatch.Restart();
        connectionTimer.Start();
        // A new random token identifies this client for the whole session, including the later
        // stop and result requests.
        api.Token = WindowsConnection.RandomToken();
        try
        {
            var request = Invitation(); request["approved"] = true; request["client_token"] = api.Token; request["metadata"] = WindowsConnection.Metadata(context, strings.Language);
            request["windows"] = new { username = connection.Username, hostname = Environment.MachineName, public_key = connection.HostPublicKey };
            request["relay_public_key"] = connection.RelayPublicKey;
            // The start request cannot be cancelled and is kept in startRequest, so EndCore can
            // wait for it before sending stop.
            startRequest = api.Send("start", request, CancellationToken.None);
            var data = await startRequest;
            if (closeRequested || stopping || closed) return;
            // After a successful start the code and discovered requests are cleared so they cannot
            // be reused.
            code.Clear(); supportCode = discoveryToken = null; discoveredRequests.Clear(); requestChoice.Items.Clear();
            await ApplySession(data);
            if (!stopping && !closed && !closeRequested) poll.Start();
        }
        catch (Exception error)
        { if (!closeRequested && !stopping && !closed) { ShowError(error); poll.Start(); } }
        finally
        { starting = false; busy = false; if (!closed && !closeRequested) { RefreshButtons(); stop.Focus(); } }
    }
    /// <summary>
    /// Timer callback. After the session has ended it fetches the final result until
    /// resultDeadline; during a session it refreshes state from the cursor onward, skipping a tick
    /// while another request is still running.
    /// </summary>
    private async Task Poll()
    {
        if (stopping && !started)
        {
            if (DateTimeOffset.UtcNow >= resultDeadline) { poll.Stop(); return; }
            await FetchFinalResult();
            return;
        }
        if (polling || stopping || closeRequested || !started || starting) return;
        polling = true;
        try
        {
            // A failed poll marks the connection state unknown; the session ends once the known
            // deadline has passed or the server answers 401, 404 or 410.
            try { await ApplySession(await api.Send("session?after=" + cursor, null, lifetime.Token)); }
            catch (Exception error)
            {
                if (!closed && !stopping)
                {
                    SetStatus("ConnectionUnknown");
                    if (expires.HasValue && expires.Value <= DateTimeOffset.UtcNow) await End();
                    if (error is SupportApiException apiError && apiError.Status is 401 or 404 or 410) await End();
                }
            }
        }
        finally { polling = false; if (!closed) RefreshButtons(); }
    }
    /// <summary>
    /// Applies one session snapshot: final result, deadline, local relay start, connection status,
    /// messages, and ending when the server reports closing.
    /// </summary>
    private async Task ApplySession(Dictionary<string, object?> data)
    {
        if (stopping || closed || closeRequested) return;
        ApplyFinalResult(data);
        if (long.TryParse(Json.Text(data, "expires_at"), out long unixDeadline))
        {
            var deadline = DateTimeOffset.FromUnixTimeSeconds(unixDeadline);
            // Only an earlier deadline replaces the stored one; after 12:00 then 11:55 the
            // deadline is 11:55, and a later 12:10 is ignored.
            if (!expires.HasValue || deadline < expires.Value) expires = deadline;
            var left = expires.Value - DateTimeOffset.UtcNow;
            // Negative remaining time is shown as 00:00:00 and ends the session.
            remaining.Text = strings.Format("Remaining", left > TimeSpan.Zero ? left.ToString(@"hh\:mm\:ss") : "00:00:00");
            if (left <= TimeSpan.Zero) { SetStatus("Expired"); await End(); return; }
        }
        string state = Json.Text(data, "status");
        var relay = Json.Object(data, "relay");
        // The local relay connection is started once, when the server is ready, supplies relay
        // data and a deadline is known; a failure ends the session.
        if (!localConnected && state == "ready" && relay is not null && expires.HasValue)
        {
            SetStatus("Connecting");
            try
            {
                await connection.Start(relay, expires.Value);
                if (stopping || closeRequested || closed) return;
                localConnected = true;
            }
            catch { await End(); return; }
        }
        // A local connection that has dropped ends the whole session.
        if (localConnected && !connection.Connected) { await End(); return; }
        if (state == "connected")
        {
            supportConnected = true;
            connectionWatch.Stop();
            connectionTimer.Stop();
            SetStatus("Connected");
        }
        else
        {
            var progress = Json.Object(data, "connection_progress");
            string stage = progress is null ? "" : Json.Text(progress, "stage");
            // requested or preparing_relay shows PreparingConnection; verifying shows
            // VerifyingConnection only before the local link exists; everything else shows
            // Connecting.
            SetStatus(state == "requested" || stage == "preparing_relay" ? "PreparingConnection"
                : !localConnected && stage == "verifying" ? "VerifyingConnection" : "Connecting");
        }
        UpdateConnectionNotice(connectionWatch.Elapsed);
        await ReceiveMessages(data);
        // closed or closing from the server ends the session after the last messages were shown
        // and acknowledged.
        if (state is "closed" or "closing") { await End(); return; }
    }
    private void AppendProgress(string text)
    {
        // Auto-scrolls only when the reader was already at the bottom, within one pixel, so
        // scrolling back is not interrupted.
        bool viewerAtEnd = messages.ExtentHeight <= messages.ViewportHeight ||
            messages.VerticalOffset >= messages.ExtentHeight - messages.ViewportHeight - 1;
        messages.AppendText(text + Environment.NewLine + Environment.NewLine);
        if (viewerAtEnd) messages.ScrollToEnd();
    }
    /// <summary>
    /// Appends new messages, acknowledges every received id and advances the cursor. finalMessages
    /// switches acknowledgements to the result token, which still works after the session token was
    /// cancelled.
    /// </summary>
    private async Task ReceiveMessages(Dictionary<string, object?> data, bool finalMessages = false)
    {
        var receivedIds = new List<int>();
        if (data.TryGetValue("messages", out object? raw) && raw is System.Collections.IEnumerable list)
            foreach (object? item in list)
            {
                if (item is not Dictionary<string, object?> message) continue;
                if (!int.TryParse(Json.Text(message, "id"), out int id)) continue;
                string text = Json.Text(message, "text");
                if (text.Length == 0) continue;
                // The final result's own message is not repeated in the progress text but is still
                // acknowledged.
                if ((finalResult is null || finalResult.Id != id) && displayed.Add(id))
                    AppendProgress(text);
                if (!receivedIds.Contains(id)) receivedIds.Add(id);
            }
        if (finalResult is not null && !receivedIds.Contains(finalResult.Id))
            receivedIds.Add(finalResult.Id);
        // Acknowledgements go in batches of at most 100 ids, so 250 ids need three requests of
        // 100, 100 and 50.
        for (int index = 0; index < receivedIds.Count; index += 100)
            await api.Send("received", new { ids = receivedIds.Skip(index).Take(100).ToArray() },
                finalMessages ? resultLifetime.Token : lifetime.Token);
        // The cursor only moves forward, so an older or missing next_cursor cannot rewind paging.
        if (int.TryParse(Json.Text(data, "next_cursor"), out int next) && next > cursor) cursor = next;
    }
    /// <summary>
    /// Every caller shares one EndCore run; later calls get the same task until ResetForFollowUp
    /// clears it.
    /// </summary>
    private Task End() => ending ??= EndCore();
    /// <summary>
    /// Takes a parsed final result when present; otherwise, if none was seen yet, records whether
    /// the result is pending or unavailable from final_result.status.
    /// </summary>
    private void ApplyFinalResult(Dictionary<string, object?> data)
    {
        var result = SupportResult.Parse(data, strings);
        if (result is not null)
        {
            finalResult = result;
            finalResultState = "available";
            progressHeading.Text = strings["SupportResult"];
            resultText.Text = result.Text;
            resultText.Visibility = Visibility.Visible;
            resultRow.Height = new GridLength(1, GridUnitType.Star);
        }
        else if (finalResult is null)
        {
            string state = Json.Text(Json.Object(data, "final_result"), "status");
            // Empty status means no result information, pending stays pending, and any other value
            // counts as unavailable.
            finalResultState = state == "pending" ? "pending" : state.Length == 0 ? null : "unavailable";
        }
        // After the end, every update refreshes the ended status line.
        if (stopping && !started) ShowEndedStatus();
    }
    private void ShowEndedStatus()
    {
        // Priority: failed cleanup first, then the result's own status, pending, unavailable, a
        // session that never connected, and finally a plain ended message.
        SetStatus(!endedCleanly ? "CleanupFailed" : finalResult is not null ? finalResult.StatusKey
            : finalResultState == "pending" ? "ResultPending"
            : finalResultState is not null ? "ResultUnavailable"
            : api.Token is not null && !supportConnected ? "ConnectionEndedBeforeReady"
            : "Ended");
    }
    /// <summary>
    /// Fetches the final result after the session has ended, from the poll timer or the refresh
    /// button.
    /// </summary>
    private async Task FetchFinalResult()
    {
        if (polling || started || !stopping || closeRequested || closed || api.Token is null) return;
        polling = true; RefreshButtons();
        // The token is captured so a response from before a follow-up reset is ignored if
        // api.Token has changed meanwhile.
        string token = api.Token;
        try
        {
            var data = await api.Send("session?after=" + cursor, null, resultLifetime.Token);
            if (closeRequested || closed || token != api.Token) return;
            ApplyFinalResult(data);
            await ReceiveMessages(data, true);
            // Polling stops as soon as the result is no longer pending.
            if (finalResultState != "pending") poll.Stop();
        }
        catch
        {
            poll.Stop();
            // A failed fetch marks the result unavailable only if none was obtained earlier.
            if (!closeRequested && !closed && token == api.Token && finalResult is null)
            { finalResultState = "unavailable"; ShowEndedStatus(); }
        }
        finally { polling = false; if (!closed) RefreshButtons(); }
    }
    /// <summary>
    /// Shuts the session down in order: stop polling and cancel session requests, clean up the
    /// local connection, wait for any start request, tell the server to stop, then drain remaining
    /// messages and the result. Any cleanup or stop failure is recorded and sets exit code 2.
    /// </summary>
    private async Task EndCore()
    {
        stopping = true; poll.Stop();
        connectionTimer.Stop();
        connectionWatch.Stop();
        UpdateConnectionNotice(connectionWatch.Elapsed);
        // Cancelling lifetime aborts in-flight polls; later requests here use the result token or
        // no token.
        lifetime.Cancel();
        RefreshButtons(); SetStatus("ClosingSupport");
        bool cleanupFailed = false;
        try
        {
            await connection.Cleanup();
        }
        catch { cleanupFailed = true; }
        if (startRequest is not null)
        {
            // Waiting for the start request lets stop reach a session the server has already
            // created; its errors do not matter here.
            try { await startRequest; } catch { }
        }
        if (api.Token is not null)
        {
            Dictionary<string, object?>? final = null;
            // The stop request is not cancellable, so it is attempted even when the window is
            // closing.
            try { final = await api.Send("stop", new { }, CancellationToken.None); }
            catch { cleanupFailed = true; }
            try
            {
                if (!closeRequested && final is not null)
                {
                    ApplyFinalResult(final);
                    await ReceiveMessages(final, true);
                }
                // Remaining pages are read while has_more is true, compared as text ignoring case;
                // the loop breaks when the cursor stops advancing so a repeating response cannot
                // loop forever.
                while (!closeRequested && final is not null &&
                    Json.Text(final, "has_more").Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    final = await api.Send("session?after=" + cursor, null, resultLifetime.Token);
                    int previousCursor = cursor;
                    if (!closeRequested)
                    {
                        ApplyFinalResult(final);
                        await ReceiveMessages(final, true);
                    }
                    if (cursor <= previousCursor) break;
                }
            }
            catch { if (finalResult is null) finalResultState = "unavailable"; }
        }
        endedCleanly = !cleanupFailed;
        // Clearing started with stopping still set moves the UI into the ended state.
        started = false; busy = false;
        ShowEndedStatus();
        // A pending result is polled for one more minute through Poll.
        if (!closeRequested && finalResultState == "pending")
        { resultDeadline = DateTimeOffset.UtcNow.AddMinutes(1); poll.Start(); }
        Environment.ExitCode = cleanupFailed ? 2 : 0;
        RefreshButtons(); close.Focus();
        // These are disabled after RefreshButtons so the ended window offers only the footer
        // actions.
        preview.IsEnabled = prepare.IsEnabled = start.IsEnabled = stop.IsEnabled =
            code.IsEnabled = consent.IsEnabled = discoverAgain.IsEnabled =
            previewDiscovered.IsEnabled = requestChoice.IsEnabled = manualEntry.IsEnabled = false;
    }
    /// <summary>
    /// Restores a fresh pre-session state after a clean end so a follow-up session can run; returns
    /// false and changes nothing if any operation is running or the window is closing.
    /// </summary>
    private bool ResetForFollowUp()
    {
        if (!stopping || !endedCleanly || started || busy || polling || starting || preparing || closeRequested || closed) return false;
        connection.ResetForNextSession();
        poll.Stop();
        // Cancelled token sources cannot be reused, so both are replaced.
        resultLifetime.Cancel();
        resultLifetime.Dispose();
        resultLifetime = new();
        finalResult = null;
        finalResultState = null;
        lifetime.Dispose();
        lifetime = new();
        api.ResetSession();
        // Clearing ending lets End create a new EndCore for the next session.
        ending = preparationOperation = null;
        startRequest = null;
        previewed = localConnected = endedCleanly = stopping = false;
        expires = null;
        cursor = 0;
        displayed.Clear();
        discoveredRequests.Clear();
        supportCode = discoveryToken = discoveryStatusKey = null;
        preparationWatch.Reset();
        connectionWatch.Reset();
        supportConnected = false;
        BuildUi();
        prepare.Focus();
        return true;
    }
    private async Task ContinueSupport()
    {
        if (!ResetForFollowUp()) return;
        // Preparation starts automatically only when the required components are available;
        // otherwise the prepare button is left focused.
        if (WindowsConnection.ComponentsAvailable) await Prepare();
    }
    private void ShowError(Exception error)
    {
        var apiError = error as SupportApiException;
        // 429 shows the rate limit message, 404, 409 and 410 an invalid code, anything else a
        // generic failure.
        SetStatus(apiError?.Status == 429 ? "RateLimited" : apiError?.Status is 404 or 410 or 409 ? "InvalidCode" : "Failure");
    }
    /// <summary>
    /// Close is always cancelled first because the handler must decide synchronously, before its
    /// first await; CloseSupport then calls Close again with closed set, and that second pass goes
    /// through.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs args)
    {
        if (closed) return;
        args.Cancel = true;
        if (closeRequested) return;
        // Confirmation is asked only during an active session, defaulting to No; declining keeps
        // the window open.
        if (started && !stopping && MessageBox.Show(this, strings["CloseQuestion"], Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await CloseSupport();
    }
    /// <summary>
    /// Shuts the window down: blocks further actions, waits for running preparation, ends the
    /// session, reports cleanup failure, then releases resources and closes.
    /// </summary>
    internal async Task CloseSupport()
    {
        if (closeRequested || closed) return;
        closeRequested = true;
        lifetime.Cancel(); resultLifetime.Cancel(); poll.Stop(); RefreshButtons();
        // Preparation is awaited rather than cancelled, so cleanup never starts while it is still
        // running.
        if (preparing)
        {
            SetStatus("ClosePendingPreparation");
            if (preparationOperation is not null) { try { await preparationOperation; } catch { } }
        }
        await End();
        // Exit code 2 is set by EndCore when cleanup or the stop request failed.
        if (Environment.ExitCode == 2)
            MessageBox.Show(this, strings["CleanupFailed"], Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        closed = true; poll.Stop(); preparationTimer.Stop(); connectionTimer.Stop();
        api.Dispose(); lifetime.Dispose(); resultLifetime.Dispose(); Close();
    }
}
