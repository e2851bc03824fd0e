/*
 * Renders the signed-in coach page: saved coach notes, a coach profile editor, a paged list of AI
 * changes with undo, and the chat with proposal cards and a message box. Build reassembles the
 * whole page each time it runs. Text boxes and open or closed states are kept in fields so typing
 * and expansion survive each rebuild. Async handlers capture Core.Account.SessionVersion and stop
 * touching the page or reporting errors once it differs, so results for a previous session are
 * dropped. Every write goes through Core.Account.ChangeCoachMemoryAsync; chat sending and proposal
 * application go through Coach.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace FtpBuilder;

public sealed class CoachPage : AppPage
{
    /// <summary>
    /// Created once per page, not per build, so typed text and caret survive rebuilds; Build
    /// detaches it from the previous Border before rehosting it.
    /// </summary>
    readonly TextBox _input = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 64,
        MaxHeight = 200,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontSize = 14,
        Padding = new Thickness(10, 8, 10, 8),
        Background = Theme.Panel,
        Foreground = Theme.Text, CaretBrush = Theme.Text, BorderBrush = Theme.Line
    };
    /// <summary>
    /// Last value of the message-and-partial counter computed in Build; -1 makes the first build
    /// always scroll to the end.
    /// </summary>
    int _shownCount = -1;
    bool _changesOpen;
    /// <summary>
    /// Keyed by note section name; cleared whenever the account session changes, see NotesCard.
    /// </summary>
    readonly Dictionary<string, (TextBox Box, string Loaded, long Version)> _noteBoxes = [];
    bool _notesOpen;
    /// <summary>
    /// Session the note boxes belong to; -1 matches no real session, so the first NotesCard call
    /// starts fresh.
    /// </summary>
    int _notesSession = -1;

    /// <summary>
    /// Enter alone sends the message, while Shift+Enter falls through so AcceptsReturn inserts a
    /// newline.
    /// </summary>
    public CoachPage() => _input.PreviewKeyDown += (_, e) =>
    {
        if (e.Key != Key.Return || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            return;
        // Marking the key handled stops the TextBox from also inserting a line break before the
        // text is sent.
        e.Handled = true;
        Send();
    };

    /// <summary>
    /// Demo mode counts as signed in, so the full page shows without an account.
    /// </summary>
    static bool SignedIn => Core.Account.IsSignedIn || Coach.DemoMode;

    /// <summary>
    /// Joins every value the page's content depends on into one string, so a change in any of them,
    /// such as a new coach version or a new account session, gives a different signature.
    /// </summary>
    protected override string Signature() =>
        $"{Coach.Version}|{Coach.Busy}|{Coach.Error}|{SignedIn}|{Core.Plans.Version}|{Core.Settings.CoachNotesUpdated}|{Core.Settings.ProfileUpdated}|{Core.Settings.RunProfileUpdated}|{Core.Account.SessionVersion}";

    /// <summary>
    /// Builds the expandable list of AI changes; rows, the loaded changes, the paging cursor and
    /// the busy flag are locals, so each build starts empty and reloads when the card opens.
    /// </summary>
    UIElement ChangesCard()
    {
        var rows = Ui.Col(8);
        var changes = new List<JsonElement>();
        // Cursor for the next older page, taken from the server's nextBefore; null means there are
        // no older changes.
        long? before = null;
        var busy = false;
        string? status = null;
        var session = Core.Account.SessionVersion;
        // Redraws the whole row list from the local state; called before and after every request
        // so buttons reflect the busy flag.
        void Render()
        {
            rows.Children.Clear();
            if (status is not null)
                Ui.Add(rows, Ui.Muted(L.T(status), 13), 4);
            foreach (var change in changes)
            {
                var kind = change.GetProperty("kind").GetString() ?? "";
                // The created field is Unix seconds, unlike the millisecond markers passed to
                // AiChangeLabel.
                var stored = DateTimeOffset.FromUnixTimeSeconds(change.GetProperty("created").GetInt64()).ToLocalTime();
                var when = $"{stored:g}";
                var source = change.GetProperty("source").GetString() == "connector" ? "AI connector" : "AI coach";
                // Detail keys are looked up among note sections for notes changes and among
                // profile fields otherwise; keys found in neither are skipped.
                var labels = kind == "notes" ? CoachMemory.Sections : CoachMemory.ProfileFields;
                List<string> details = [L.T(CoachMemory.ChangeLabel(kind))];
                foreach (var item in change.GetProperty("detail").EnumerateArray())
                    if (labels.TryGetValue(item.GetString() ?? "", out var label))
                        details.Add(L.T(label));
                var row = Ui.Row(12, Ui.Col(3,
                    Ui.Text(string.Join(" · ", details), 14, true),
                    Ui.Muted($"{when} · {L.T(source)}", 12)));
                if (change.GetProperty("canUndo").GetBoolean())
                {
                    var id = change.GetProperty("id").GetInt64();
                    var undo = Ui.Btn(L.T("Undo"), async () =>
                    {
                        // Redrawing while busy disables every Undo and Load older button until the
                        // request finishes.
                        busy = true;
                        Render();
                        try
                        {
                            if (await Core.Account.ChangeCoachMemoryAsync("undo", undoId: id))
                                Core.Message(L.T("Coach change undone."));
                        }
                        catch (Exception e)
                        {
                            if (session != Core.Account.SessionVersion) return;
                            Core.Account.TrackError("coach", e);
                            Core.Message(L.T(e.Message));
                        }
                        finally
                        {
                            // busy is cleared before reloading because LoadAsync returns at once
                            // while busy is set; the reload starts again from the newest page.
                            busy = false;
                            if (session == Core.Account.SessionVersion)
                                await LoadAsync();
                        }
                    });
                    // Read when the row is built, so rows drawn during a request are disabled.
                    undo.IsEnabled = !busy;
                    row.Children.Add(undo);
                }
                else if (change.GetProperty("undone").ValueKind == JsonValueKind.Number)
                    row.Children.Add(Ui.Muted(L.T("Undone"), 12));
                Ui.Add(rows, row, 4);
            }
            if (before is { } next)
            {
                var older = Ui.Btn(L.T("Load older changes"), async () =>
                {
                    await LoadAsync(next);
                });
                older.IsEnabled = !busy;
                Ui.Add(rows, older, 4);
            }
        }
        // With no cursor it replaces the list with the newest page; with a cursor it appends the
        // older page after the current one.
        async Task LoadAsync(long? next = null)
        {
            if (busy) return;
            busy = true;
            status = "Loading…";
            Render();
            try
            {
                var page = await Core.Account.GetCoachChangesAsync(next);
                // A page that arrives after a session switch is discarded and the finally block
                // skips the redraw.
                if (session != Core.Account.SessionVersion) return;
                if (next is null) changes.Clear();
                changes.AddRange(page.GetProperty("changes").EnumerateArray());
                var after = page.GetProperty("nextBefore");
                before = after.ValueKind == JsonValueKind.Number ? after.GetInt64() : null;
                // Only an empty list after loading shows the no-changes text; otherwise the status
                // line is removed.
                status = changes.Count == 0 ? "No AI changes in the last 30 days." : null;
            }
            catch (Exception e)
            {
                if (session != Core.Account.SessionVersion) return;
                Core.Account.TrackError("coach", e);
                status = "Could not load AI changes.";
            }
            finally
            {
                busy = false;
                if (session == Core.Account.SessionVersion) Render();
            }
        }
        var card = new Expander { Header = Ui.Text(L.T("AI changes"), 15, true), Content = rows, Foreground = Theme.Text };
        // Subscribing before setting IsExpanded means a card rebuilt while open raises Expanded
        // and loads its changes again.
        card.Expanded += (_, _) =>
        {
            _changesOpen = true;
            _ = LoadAsync();
        };
        card.Collapsed += (_, _) => _changesOpen = false;
        card.IsExpanded = _changesOpen;
        return Ui.Card(card);
    }

    /// <summary>
    /// Keys of profile fields stored as booleans and edited as 1 or 0.
    /// </summary>
    internal static bool YesNoField(string key) =>
        key is "trainer" or "powerMeter" or "hrMonitor" or "treadmill";

    /// <summary>
    /// Combo box and value box for editing one coach profile field; fields and the combo items
    /// share one order, so SelectedIndex indexes fields directly.
    /// </summary>
    sealed class ProfileForm
    {
        public string[] fields = [.. CoachMemory.ProfileFields.Keys];
        public ComboBox field;
        public TextBox value = new() { MinWidth = 120 };
        public TextBlock hint = Ui.Muted("", 12.5);

        public ProfileForm()
        {
            field = new ComboBox
            {
                ItemsSource = fields.Select(key => L.T(CoachMemory.ProfileFields[key])),
                SelectedIndex = 0
            };
            field.SelectionChanged += (_, _) => Refresh();
        }

        /// <summary>
        /// Fills the value box with the stored value of the selected field, for example a seven-day
        /// schedule as "1101100" and a true flag as "1".
        /// </summary>
        public void Refresh()
        {
            var key = fields[field.SelectedIndex];
            var profile = Core.Settings.Profile;
            value.Text = key switch
            {
                "weightKg" => profile.WeightKg.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "maxHr" => profile.MaxHr.ToString(),
                "restingHr" => profile.RestingHr.ToString(),
                "thresholdPace" => profile.RunProfile.ThresholdPace is { } pace ? pace.ToString() : "",
                _ when Core.Settings.CoachProfile.TryGetValue(key, out var current) => current.ValueKind switch
                {
                    JsonValueKind.Array => string.Concat(current.EnumerateArray().Select(day => day.GetBoolean() ? "1" : "0")),
                    JsonValueKind.True => "1",
                    JsonValueKind.False => "0",
                    JsonValueKind.Null => "",
                    _ => current.ToString()
                },
                _ => ""
            };
            hint.Text = key == "trainingDays" ? L.T("Enter seven 0s or 1s, starting on Monday.") :
                YesNoField(key) ? L.T("Enter 1 for Yes or 0 for No.") : "";
        }

        /// <summary>
        /// Sends either a cleared field (null) or a parsed value; invalid text is rejected locally
        /// and nothing is sent.
        /// </summary>
        public async Task Save(bool clear)
        {
            var key = fields[field.SelectedIndex];
            // A comma becomes a dot, so "72,5" is read as 72.5 for weight.
            var raw = value.Text.Trim().Replace(',', '.');
            object? replacement = null;
            if (!clear)
            {
                // Checks run in order: exactly seven 0s or 1s for trainingDays becomes a bool
                // array, 0 or 1 for yes/no fields becomes a bool, weight must be a finite double,
                // and every other field takes an integer, so "185" for maxHr becomes 185.
                if (key == "trainingDays" && raw.Length == 7 && raw.All(day => day is '0' or '1'))
                    replacement = raw.Select(day => day == '1').ToArray();
                else if (YesNoField(key) && raw is "0" or "1")
                    replacement = raw == "1";
                else if (key == "weightKg" && double.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var weight) && double.IsFinite(weight))
                    replacement = weight;
                else if (key != "trainingDays" && !YesNoField(key) && int.TryParse(raw, out var number))
                    replacement = number;
                if (replacement is null)
                {
                    Core.Account.Events.Track("error", new { where = "coach", code = "invalid_tool_arguments" });
                    Core.Message(L.T("Invalid profile change."));
                    return;
                }
            }
            try
            {
                // When clearing, replacement stays null and is serialized as a JSON null for the
                // key.
                var profile = new Dictionary<string, JsonElement> { [key] = JsonSerializer.SerializeToElement(replacement) };
                if (await Core.Account.ChangeCoachMemoryAsync("profile", profile: profile))
                {
                    // After a successful save the box is refilled from settings so it shows the
                    // stored value.
                    Refresh();
                    Core.Message(L.T("Saved"));
                }
            }
            catch (Exception e)
            {
                Core.Account.TrackError("coach", e);
                Core.Message(L.T("Could not save the change"));
            }
        }
    }

    /// <summary>
    /// A new form is created each build and immediately filled from the first field.
    /// </summary>
    UIElement ProfileEditor()
    {
        var editor = new ProfileForm();
        editor.Refresh();
        var marker = Core.Settings.CoachProfileChangedAt;
        // With no AI change marker a collapsed placeholder keeps the column layout unchanged.
        return Ui.Card(Ui.Col(8,
            Ui.Heading(L.T("Coach profile settings")),
            marker <= 0 ? new TextBlock { Visibility = Visibility.Collapsed } : Ui.Muted(AiChangeLabel(marker), 12.5),
            editor.field, editor.value, editor.hint,
            Ui.Row(8, Ui.Btn(L.T("Save"), async () => await editor.Save(false), true), Ui.Btn(L.T("Clear"), async () => await editor.Save(true)))));
    }

    /// <summary>
    /// Builds the notes editor, one box and Save button per section, reusing boxes from _noteBoxes
    /// so edits persist across rebuilds.
    /// </summary>
    UIElement NotesCard()
    {
        // A new account session discards all cached boxes and closes the card so one account's
        // notes never appear in another's boxes.
        if (_notesSession != Core.Account.SessionVersion)
        {
            _notesSession = Core.Account.SessionVersion;
            _noteBoxes.Clear();
            _notesOpen = false;
        }
        var rows = Ui.Col(8,
            Ui.Muted(L.T("What the coach remembers about you between conversations. It can propose changes; you decide. Your own AI app connected to FTPBuilder sees them too."), 13),
            Ui.Muted(L.T("At most 8000 characters in total."), 12));
        foreach (var (section, label) in CoachMemory.Sections)
        {
            var loaded = Core.Settings.NoteSection(section);
            // Note boxes are kept across rebuilds so unsaved edits survive refreshes. Loaded is
            // the text the box last matched from settings, and Version is the notes version that
            // text came from.
            if (!_noteBoxes.TryGetValue(section, out var row))
            {
                TextBox fresh = new() { MaxLength = CoachMemory.NoteLimit, Height = 75, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Theme.Panel, Foreground = Theme.Text, BorderBrush = Theme.Line, Text = loaded };
                row = (fresh, loaded, Core.Settings.CoachNotesUpdated);
                _noteBoxes[section] = row;
            }
            var box = row.Box;
            // A WPF element can have only one parent, so the reused box is removed from the
            // previous build's panel before being added again.
            if (box.Parent is Panel parent)
                parent.Children.Remove(box);
            // Only a box the user has not edited takes newer server text. An edited box keeps the
            // user's text and its old Version, so a later save can be checked against that older
            // version.
            if (box.Text == row.Loaded)
            {
                box.Text = loaded;
                row = (box, loaded, Core.Settings.CoachNotesUpdated);
                _noteBoxes[section] = row;
            }
            Ui.Add(rows, Ui.Text(L.T(label), 14, true), 8);
            if (section == "health")
            {
                Ui.Add(rows, Ui.Muted(L.T("Include dates from and to, when known."), 12.5), 5);
                Ui.Add(rows, Ui.Muted(L.T(HealthDisclosure), 12.5), 5);
            }
            if (Core.Settings.CoachNoteMarks.TryGetValue(section, out var marker))
                Ui.Add(rows, Ui.Muted(AiChangeLabel(marker), 12.5), 5);
            Ui.Add(rows, box, 5);
            // Per section and per build; it blocks a second save while one is in flight.
            var saving = false;
            Ui.Add(rows, Ui.Btn(L.T("Save"), async () =>
            {
                if (saving) return;
                var text = box.Text.Trim();
                // Combines this box's trimmed text with the saved text of the other sections, not
                // their unsaved boxes: saved others of 7900 plus 150 here is 8050, which is
                // refused.
                if (text.Length + CoachMemory.Sections.Keys.Where(key => key != section).Sum(key => Core.Settings.NoteSection(key).Length) > 8000)
                {
                    Core.Account.Events.Track("error", new { where = "coach", code = "invalid_tool_arguments" });
                    Core.Message(L.T("At most 8000 characters in total."));
                    return;
                }
                // Health notes are shared with the AI provider and your connector.
                if (section == "health" && !string.IsNullOrWhiteSpace(text) && !Core.Settings.CoachHealthSharingConfirmed &&
                    MessageBox.Show(L.T(HealthDisclosure) + " " + L.T("Save and share your health notes?"), L.T("Health and injuries"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                    return;
                saving = true;
                var session = Core.Account.SessionVersion;
                try
                {
                    // guard carries the notes version this box's text was based on; a false result
                    // ends without a message.
                    if (!await Core.Account.ChangeCoachMemoryAsync("notes", section, text, guard: row.Version, confirmHealth: section == "health"))
                        return;
                    var saved = Core.Settings.NoteSection(section);
                    // The box takes the stored text only if the user has not typed further during
                    // the save; either way the saved text and new version become the new baseline.
                    if (box.Text.Trim() == text)
                        box.Text = saved;
                    _noteBoxes[section] = (box, saved, Core.Settings.CoachNotesUpdated);
                    Core.Message(L.T("Saved"));
                }
                catch (Exception e)
                {
                    if (session != Core.Account.SessionVersion) return;
                    Core.Account.TrackError("coach", e);
                    Core.Message(L.T("Could not save the change"));
                }
                finally { saving = false; }
            }), 5);
        }
        // _notesOpen carries the expanded state into the next build.
        var card = new Expander { Header = Ui.Text(L.T("Coach notes"), 15, true), Content = Ui.Card(rows), IsExpanded = _notesOpen, Foreground = Theme.Text };
        card.Expanded += (_, _) => _notesOpen = true;
        card.Collapsed += (_, _) => _notesOpen = false;
        return card;
    }

    /// <summary>
    /// Formats a Unix millisecond marker as local date and time in the general short format.
    /// </summary>
    static string AiChangeLabel(long time) => L.T("Changed by AI · {0}", DateTimeOffset.FromUnixTimeMilliseconds(time).LocalDateTime.ToString("g"));

    /// <summary>
    /// Allows the save without asking unless it is non-empty health text and sharing has not been
    /// confirmed; then it asks, and only OK lets it through.
    /// </summary>
    static bool ConfirmHealth(string section, string text) =>
        section != "health" || string.IsNullOrWhiteSpace(text) || Core.Settings.CoachHealthSharingConfirmed ||
        MessageBox.Show(L.T(HealthDisclosure) + " " + L.T("Save and share your health notes?"), L.T("Health and injuries"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;

    internal const string HealthDisclosure = "FTPBuilder sends this section to Anthropic for the AI coach and to your AI app via MCP.";

    /// <summary>
    /// Shows only a sign-in card when signed out; otherwise the three memory cards, the
    /// conversation, the live reply and the input area.
    /// </summary>
    protected override UIElement Build()
    {
        var stack = Ui.Col(18,
            Ui.Title(L.T("Coach")),
            Ui.Muted(L.T("Ask about your training, your form or your plan. The coach can propose changes to the plan; you decide whether to apply them."), 14));

        if (!SignedIn)
        {
            Ui.Add(stack, Ui.Card(Ui.Col(12,
                Ui.Heading(L.T("Sign in to talk to the coach")),
                Ui.Muted(L.T("The coach runs on the FTPBuilder server, so it needs your account."), 13),
                Ui.Btn(L.T("Go to Profile"), () => Core.Navigate(7), true))), 18);
            return stack;
        }

        Ui.Add(stack, NotesCard(), 18);
        Ui.Add(stack, ProfileEditor(), 18);
        Ui.Add(stack, ChangesCard(), 18);
        var messages = Coach.Messages;
        // Starter chips appear only before the first message; each sends its label as visible text
        // and its key as the prompt.
        if (messages.Count == 0)
        {
            var chips = new WrapPanel();
            foreach (var (prompt, label) in new[] { ("plan", "Build me a plan"), ("week", "Review my week"), ("pain", "I feel unwell / I'm in pain") })
                chips.Children.Add(Ui.Chip(L.T(label), false, () => Ask(prompt, label)));
            Ui.Add(stack, Ui.Card(Ui.Col(12,
                Ui.Heading(L.T("Start with a question")),
                Ui.Muted(L.T("The coach sees your profile, recent rides, fitness and your active plan."), 13),
                chips)), 18);
        }

        foreach (var message in messages)
            Ui.Add(stack, Bubble(message), 18);
        // While the coach works, the partial reply shows as an assistant bubble with a cursor
        // mark, or a waiting line before any text arrives.
        if (Coach.Busy)
            Ui.Add(stack, string.IsNullOrEmpty(Coach.Partial)
                ? Ui.Muted(L.T("The coach is thinking…"), 14)
                : Bubble(new CoachMessage { Role = "assistant", Text = Coach.Partial + " ▍" }), 18);
        if (Coach.Error is not null)
            Ui.Add(stack, Ui.Text(L.Dynamic(Coach.Error), 14, false, Theme.Error), 18);

        // The shared input box may still sit in the previous build's Border and must be detached
        // first.
        if (_input.Parent is Border stale)
            stale.Child = null;
        var border = new Border { Child = _input };
        var button = Ui.Btn(L.T("Send"), Send, true);
        button.IsEnabled = !Coach.Busy;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Margin = new Thickness(12, 0, 0, 0);
        var remaining = Coach.Left is { } left ? L.T("{0} messages left today. ", left) : "";
        var caption = Ui.Muted(remaining + L.T("Your messages and training data are sent to Anthropic (Claude) to answer them."), 12.5);
        caption.Margin = new Thickness(0, 0, 16, 0);
        var footer = Ui.Split(caption,
            messages.Count > 0 && !Coach.Busy ? Ui.Btn(L.T("New conversation"), Coach.Clear) : new Border());
        Ui.Add(stack, Ui.Col(10, Ui.Split(border, button), footer), 18);

        // Grows when a message is added or the partial reply lengthens: 3 messages with a
        // 42-character partial give 300042, so either change scrolls the window to the end.
        var count = messages.Count * 100000 + (Coach.Partial?.Length ?? 0);
        if (count != _shownCount)
        {
            _shownCount = count;
            // Queued at Loaded priority so scrolling runs after the new page has been laid out.
            Dispatcher.BeginInvoke(() => (Application.Current.MainWindow as MainWindow)?.ScrollToEnd(), DispatcherPriority.Loaded);
        }

        return stack;
    }

    /// <summary>
    /// User messages are right-aligned plain bubbles; coach messages are cards that also carry any
    /// proposal.
    /// </summary>
    static UIElement Bubble(CoachMessage message)
    {
        if (message.Role == "user")
        {
            return new Border
            {
                Background = Theme.Line,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(120, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = Ui.Text(message.Text, 14)
            };
        }
        var stack = Ui.Col(12, Ui.Text(L.T("Coach"), 12.5, true, Theme.Accent), Ui.Text(message.Text, 14));
        if (message.Proposal is { } proposal)
            Ui.Add(stack, ProposalCard(message, proposal), 12);
        var card = Ui.Card(stack, 16);
        card.Margin = new Thickness(0, 0, 80, 0);
        return card;
    }

    /// <summary>
    /// Shows a proposal with its summary lines and either its outcome or Apply and Reject buttons.
    /// </summary>
    static UIElement ProposalCard(CoachMessage message, CoachProposal proposal)
    {
        var heading = proposal.Kind switch
        {
            "new_plan" => L.T("PROPOSED NEW PLAN"),
            "notes" => L.T("PROPOSED COACH NOTES"),
            "profile" => L.T("PROPOSED PROFILE CHANGE"),
            _ => L.T("PROPOSED PLAN CHANGES")
        };
        var stack = Ui.Col(8, Ui.Muted(heading, 12), Ui.Text(proposal.Title, 15, true));
        // Once a proposal has a status and stored lines, those lines are shown; otherwise the
        // summary is worked out again from the proposal.
        foreach (var line in message.Status.Length > 0 && message.Lines is not null ? message.Lines : Coach.Describe(proposal))
            Ui.Add(stack, Ui.Text("• " + line, 13.5), 8);
        switch (message.Status)
        {
            case "applied":
                Ui.Add(stack, Ui.Text(L.T("Applied"), 13.5, true, Theme.Good), 12);
                break;
            case "rejected":
                Ui.Add(stack, Ui.Muted(L.T("Rejected"), 13.5), 12);
                break;
            case "applying":
                Ui.Add(stack, Ui.Muted(L.T("Saving…"), 13.5), 12);
                break;
            default:
                // An undecided proposal that Coach no longer accepts loses its buttons.
                if (!Coach.CanApply(proposal))
                    Ui.Add(stack, Ui.Muted(L.T("This can no longer be applied."), 13.5), 12);
                else
                    Ui.Add(stack, Ui.Row(10,
                        Ui.Btn(L.T("Apply"), async () =>
                        {
                            // Health notes must pass the sharing confirmation before anything is
                            // applied; the applying call's result text is shown as a message.
                            if (!ConfirmHealth(proposal.Section, proposal.Notes)) return;
                            Core.Message(await Coach.ApplyMemoryAsync(message, proposal.Section == "health"));
                        }, true),
                        Ui.Btn(L.T("Reject"), () => Coach.Reject(message))), 12);
                break;
        }
        return new Border { BorderBrush = Theme.Accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Child = stack };
    }

    /// <summary>
    /// async void wrapper so it can serve as the key handler and button action.
    /// </summary>
    async void Send() => await SendMessageAsync();

    /// <summary>
    /// Ignores the call while busy or when the box holds only whitespace; the box is cleared before
    /// sending.
    /// </summary>
    async Task SendMessageAsync(string? prompt = null)
    {
        var text = _input.Text;
        if (Coach.Busy || text.Trim().Length == 0) return;
        _input.Text = "";
        await Coach.SendAsync(text, prompt);
        // If Coach hands back unsent text it is restored once, caret at the end, and Unsent is
        // reset so it is not restored again.
        if (Coach.Unsent is { } unsent)
        {
            _input.Text = unsent;
            _input.CaretIndex = _input.Text.Length;
            Coach.Unsent = null;
        }
        _input.Focus();
    }

    /// <summary>
    /// Checked before overwriting the box, so a busy coach leaves the user's typed text alone.
    /// </summary>
    async void Ask(string prompt, string label)
    {
        if (Coach.Busy) return;
        _input.Text = L.T(label);
        await SendMessageAsync(prompt);
    }

}
