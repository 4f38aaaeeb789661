/*
 * Builds the rows of a command picker and runs the row the person picks. ItemsFor reads an
 * ActionContext and the shared Settings. It lists, in order, the current page's surface actions, a
 * sign-in row when signed out, the built-in and personal edits when text is selected (or a
 * disabled hint when not), and Summer tools when an AskSummer is present. RunAsync switches on the
 * row's CommandKind. Text rows go to SummerApi.RunTextAsync and come back as text. Tool rows call
 * the bridge, AskSummer or host callbacks, and the board rows return a Choose outcome. SignedIn
 * and SummerInstalled have defaults the host may replace, and the other callbacks are skipped when
 * null.
 */
using LorraVia.Bridge;
using LorraVia.Platform;
using LorraVia.Storage;
using LorraVia.Summer;

namespace LorraVia.Actions;

/// <summary>What a row in the picker is.</summary>
public enum CommandKind
{
    TextAction,
    /// <summary>Whatever the person typed after pressing the shortcut. Handled as run-your-instruction.</summary>
    FreeInstruction,
    /// <summary>
    /// A page's own action, passed back to the bridge by RunAsync together with the current surface
    /// and selection.
    /// </summary>
    Surface,
    SummerTool,
    /// <summary>
    /// Runs the host's RequestSignIn callback; the row carries no Tool.
    /// </summary>
    SignIn,
    /// <summary>
    /// A disabled explanatory row; RunAsync has no case for it, so running one throws.
    /// </summary>
    Hint
}

/// <summary>
/// BoardInSummer, BoardInBrowser and BoardBack appear only in the choosingBoard menu, and PasteLast
/// only through PasteLastItem.
/// </summary>
public enum SummerTool
{
    SendToChat,
    OpenGame,
    OpenBoard,
    AddNote,
    OpenSummer,
    OpenLorraVia,
    BoardInSummer,
    BoardInBrowser,
    BoardBack,
    PasteLast
}

/// <summary>Builds the picker's rows and runs the one that was picked.</summary>
public sealed class ActionRunner
{
    /// <summary>The built-in edits: id, name and the prompt sent with the selection.</summary>
    public static readonly (string Id, string Name, string Prompt)[] EditTools =
    {
        ("fix",
            "Fix spelling and grammar",
            "Fix spelling, grammar and punctuation. Keep the meaning, the wording, the tone and the language. Return only the corrected text."),
        ("concise", "Make concise",
            "Make this shorter and clearer. Keep every important fact, the tone and the language. Return only the text."),
        ("professional", "Professional tone",
            "Rewrite this in a clear, friendly, professional tone. Keep the meaning and the language. Return only the text."),
        ("bullets", "Turn into bullets",
            "Turn this into a short bulleted list. Keep every important point and the language. Return only the list."),
        ("summarize", "Summarize",
            "Summarize this clearly and accurately. Preserve important facts and names. Return only the summary.")
    };

    private readonly Settings _settings;
    private readonly SummerApi _api;
    /// <summary>
    /// Optional; when null, EngineConnected and BoardConnected checks read as not connected, no
    /// note row is offered and page actions are not run.
    /// </summary>
    private readonly BridgeServer? _bridge;
    private readonly Action<string> _notify;
    /// <summary>
    /// Optional; when null ItemsFor adds no Summer group, and RunAsync accepts only PasteLast,
    /// OpenLorraVia, OpenSummer and BoardBack among the tools.
    /// </summary>
    private readonly AskSummer? _ask;

    /// <summary>
    /// Called on every ItemsFor build, so a change in sign-in state shows the next time the rows
    /// are built.
    /// </summary>
    public Func<bool> SignedIn { get; set; } = () => true;
    /// <summary>
    /// The default searches for the engine each time it is called, once per ItemsFor build and
    /// possibly again in RunAsync.
    /// </summary>
    public Func<bool> SummerInstalled { get; set; } = () => SummerEngineLauncher.FindEngine() is not null;
    public ActionRunner(Settings settings, SummerApi api, BridgeServer? bridge, Action<string> notify, AskSummer? ask = null)
    {
        _settings = settings;
        _api = api;
        _bridge = bridge;
        _notify = notify;
        _ask = ask;
    }

    /// <summary>Show a short message.</summary>
    public void Notify(string message) => _notify(message);
    /// <summary>Asks the host to start signing in.</summary>
    public Action? RequestSignIn { get; set; }
    /// <summary>Show the panel.</summary>
    public Action? OpenLorraVia { get; set; }
    /// <summary>Paste the last dictation again.</summary>
    public Func<Task>? PasteLast { get; set; }
    /// <summary>A readable shortcut for the row.</summary>
    public string? PasteLastKeys { get; set; }

    /// <summary>The row for pasting the last dictation.</summary>
    public static CommandItem PasteLastItem(string keys) =>
        new()
        {
            Name = "Paste last dictation",
            Hint = keys,
            Kind = CommandKind.SummerTool,
            Tool = SummerTool.PasteLast
        };

    /// <summary>The items for the current situation. <paramref name="choosingBoard"/> turns the picker into the board's own menu.</summary>
    public List<CommandItem> ItemsFor(ActionContext context, bool choosingBoard = false)
    {
        var items = new List<CommandItem>();
        // The board menu replaces every other row: just its three choices, with the heading on the
        // first.
        if (choosingBoard)
        {
            items.Add(new CommandItem { Name = "Open in Summer", Kind = CommandKind.SummerTool, Tool = SummerTool.BoardInSummer, GroupLabel = "Open the board" });
            items.Add(new CommandItem { Name = "Open in your browser", Kind = CommandKind.SummerTool, Tool = SummerTool.BoardInBrowser });
            items.Add(new CommandItem { Name = "Back", Kind = CommandKind.SummerTool, Tool = SummerTool.BoardBack });
            return items;
        }
        // Page actions come first; only the first of them carries the page's label as heading, the
        // rest get null.
        if (context.Surface?.Actions is { Count: > 0 } page)
        {
            var first = true;
            foreach (var a in page)
            {
                items.Add(new CommandItem
                {
                    Name = a.Name,
                    Detail = a.Detail,
                    Kind = CommandKind.Surface,
                    SurfaceAction = a,
                    GroupLabel = first ? context.Surface.Label : null
                });
                first = false;
            }
        }

        var firstEdit = true;
        // Returns "Edit" on the first call and null afterwards, so whichever edit-group row comes
        // first gets the heading. For example, signed out with a selection: the sign-in row gets
        // "Edit" and all five built-ins get null.
        string? Edit() { var h = firstEdit ? "Edit" : null; firstEdit = false; return h; }
        if (!SignedIn())
        {
            items.Add(new CommandItem
                { Name = "Sign in to Summer to use actions.", Hint = "Sign in", Kind = CommandKind.SignIn, GroupLabel = Edit() });
        }

        if (context.HasSelection)
        {
            foreach (var t in EditTools)
            {
                // Built-in edits stay listed while signed out but are disabled.
                items.Add(new CommandItem
                {
                    Name = t.Name,
                    Kind = CommandKind.TextAction,
                    Enabled = SignedIn(),
                    GroupLabel = Edit(),
                    Action = new TextAction { Id = t.Id, Name = t.Name, Prompt = t.Prompt, BuiltIn = true }
                });
            }

            // The person's own actions follow, leaving out any that reuse a built-in name.
            var builtIn = new HashSet<string>(EditTools.Select(t => t.Name.ToLowerInvariant()));
            // A personal action shows only if enabled, applicable to the target process, and named
            // unlike every built-in, ignoring case; so the default "Fix spelling and grammar"
            // action is hidden behind the built-in one.
            foreach (var a in _settings.Actions.Where(a =>
                         a.Enabled && a.AppliesTo(context.Target.ProcessName) &&
                         !builtIn.Contains(a.Name.ToLowerInvariant())))
            {
                items.Add(new CommandItem
                {
                    Name = a.Name,
                    Kind = CommandKind.TextAction,
                    Action = a,
                    Enabled = SignedIn(),
                    GroupLabel = Edit()
                });
            }
        }
        else
        {
            // With no selection, one disabled hint stands in for all edits.
            items.Add(new CommandItem
                { Name = "Select text to fix or rewrite it", Kind = CommandKind.Hint, Enabled = false, GroupLabel = Edit() });
        }

        if (_ask is not null)
        {
            var firstSummer = true;
            // Same first-call heading pattern as Edit, giving the Summer group a single "Summer"
            // heading.
            string? Summer() { var h = firstSummer ? "Summer" : null; firstSummer = false; return h; }
            if (context.HasSelection)
                items.Add(new CommandItem { Name = "Send to Summer chat", Kind = CommandKind.SummerTool, Tool = SummerTool.SendToChat, GroupLabel = Summer() });
            items.Add(new CommandItem { Name = "Open my game", Kind = CommandKind.SummerTool, Tool = SummerTool.OpenGame, GroupLabel = Summer() });
            items.Add(new CommandItem { Name = "Open the board", Kind = CommandKind.SummerTool, Tool = SummerTool.OpenBoard });
            // Adding a note needs a selection and a "new-note" surface action found by the bridge.
            if (context.HasSelection && _bridge?.FindSurfaceAction("new-note") is not null)
                items.Add(new CommandItem { Name = "Add a note to the board", Kind = CommandKind.SummerTool, Tool = SummerTool.AddNote });
            // A null bridge counts as not connected here, so the row shows whenever the engine is
            // found.
            if (SummerInstalled() && _bridge?.EngineConnected != true)
                items.Add(new CommandItem { Name = "Open Summer", Kind = CommandKind.SummerTool, Tool = SummerTool.OpenSummer });
            items.Add(new CommandItem { Name = "Open LorraVia", Kind = CommandKind.SummerTool, Tool = SummerTool.OpenLorraVia });
        }
        return items;
    }

    /// <summary>Tells the host which row was picked, without how it went.</summary>
    public event Action<string>? Ran;

    public async Task<ActionOutcome> RunAsync(CommandItem item, ActionContext context, CancellationToken ct)
    {
        // Tags the row before running it; every other kind falls to the last arm. OpenGame gives
        // "summer-opengame", and a SignIn or Hint row with no Tool gives just "summer-".
        Ran?.Invoke(item.Kind switch
        {
            CommandKind.TextAction => "text",
            CommandKind.FreeInstruction => "instruction",
            CommandKind.Surface => "page",
            _ => "summer-" + item.Tool?.ToString().ToLowerInvariant()
        });
        // Appended to each model prompt below; empty when the app's display name is null or empty.
        var aware = string.IsNullOrEmpty(context.AppDisplayName) ? "" : $" The person is working in {context.AppDisplayName}.";
        // Cases are tried top to bottom, so their order matters. The selection case for
        // FreeInstruction must precede the bare one, and the OpenBoard Choose case must precede
        // the general tool case, which would otherwise open the board directly.
        switch (item.Kind)
        {
            // Without a selection a TextAction row matches nothing and reaches the exception at
            // the end.
            case CommandKind.TextAction when item.Action is not null && context.HasSelection:
                return new ActionOutcome.Text(await _api.RunTextAsync(
                    item.Action.Prompt + aware + " The text to work on is the whole input.", context.Selection, ct, null, 4000));

            // The instruction goes last in the prompt, after the app note, while the selection is
            // the input.
            case CommandKind.FreeInstruction when context.HasSelection:
                return new ActionOutcome.Text(await _api.RunTextAsync(
                    "Apply the person's instruction to the text in the input. Keep anything the instruction does not ask to change. " +
                    "Return only the resulting text, with no preamble or quotes." + aware + "\n\nInstruction: " + item.Instruction, context.Selection, ct, null, 4000));

            // Here the instruction is the input itself, and an empty string stands in when it is
            // null.
            case CommandKind.FreeInstruction:
                // Nothing selected: the instruction itself is what to write.
                return new ActionOutcome.Text(await _api.RunTextAsync(
                    "Write exactly what the person asks for, ready to insert where their cursor is. Return only that text, with no preamble, " +
                    "quotes or explanation. Never invent facts, names or links they did not give." + aware, item.Instruction ?? "", ct, null, 4000));
            case CommandKind.SignIn:
                RequestSignIn?.Invoke();
                return new ActionOutcome.Done();

            case CommandKind.SummerTool when item.Tool == SummerTool.PasteLast:
                // Awaited so the outcome comes back only after the paste has finished.
                if (PasteLast is not null) await PasteLast();
                return new ActionOutcome.Done();

            case CommandKind.SummerTool when item.Tool == SummerTool.OpenLorraVia:
                OpenLorraVia?.Invoke();
                return new ActionOutcome.Done();

            case CommandKind.SummerTool when item.Tool == SummerTool.OpenSummer:
                SummerEngineLauncher.Open();
                return new ActionOutcome.Done();

            case CommandKind.SummerTool when item.Tool == SummerTool.BoardBack:
                // Leaves the board menu; false asks the host to drop the choosingBoard list.
                return new ActionOutcome.Choose(false);
            // With neither the engine nor the board connected but the engine installed, ask where to open the board.
            case CommandKind.SummerTool when item.Tool == SummerTool.OpenBoard
                && _ask is not null
                && _bridge?.EngineConnected != true
                && _bridge?.BoardConnected != true && SummerInstalled():
                return new ActionOutcome.Choose(true);
            // Reached by OpenBoard once the engine or board is connected or the engine is not
            // installed, and by the other tools that need AskSummer.
            case CommandKind.SummerTool when _ask is not null && item.Tool is { } callTool:
                switch (callTool)
                {
                    case SummerTool.SendToChat when context.HasSelection:
                        // SendToChat without a selection skips this arm and lands on the default
                        // throw.
                        await _ask.SendAsync(context.Selection); break;
                    case SummerTool.OpenGame:
                        await _ask.OpenGameAsync(); break;
                    case SummerTool.OpenBoard:
                        await _ask.OpenBoardAsync(); break;
                    case SummerTool.BoardInSummer:
                        await _ask.OpenBoardAsync(AskSummer.Place.Summer); break;
                    case SummerTool.BoardInBrowser:
                        await _ask.OpenBoardAsync(AskSummer.Place.Browser); break;
                    case SummerTool.AddNote:
                        // ItemsFor offers this row only when text is selected.
                        await _ask.AddNoteAsync(context.Selection); break;
                    // SendToChat without a selection is the only way here; every other tool
                    // matches an arm above or an earlier case.
                    default: throw new InvalidOperationException("Select some text first.");
                }
                return new ActionOutcome.Done();

            case CommandKind.Surface when item.SurfaceAction is not null && _bridge is not null && context.Surface is not null:
                // Needs the picked action, a bridge and a current surface; the Done message names
                // the page that received it.
                await _bridge.RunSurfaceActionAsync(context.Surface, item.SurfaceAction, context.Selection);
                return new ActionOutcome.Done("Sent to " + context.Surface.Label);
        }

        // Every row no case accepted ends here, such as Hint rows, a TextAction with no selection,
        // or a Summer tool without AskSummer.
        throw new InvalidOperationException("Select some text first.");
    }
}
