using System.Windows;
using System.Windows.Automation;
using LorraVia.Bridge;
using LorraVia.Output;
using LorraVia.Storage;

namespace LorraVia.Actions;

/// <summary>Everything known about the pasteable target right now. Built on the UI thread, handed to
/// actions, which may do main-thread work of their own.</summary>
public sealed record ActionContext(PasteTarget Target, string Selection, SurfaceInfo? Surface = null)
{
    /// <summary>
    /// Whitespace-only selection counts as none, so a stray space or line break does not bring up
    /// the edit rows.
    /// </summary>
    public bool HasSelection => !string.IsNullOrWhiteSpace(Selection);

    /// <summary>The app the text is going to, phrased for prompts: "the Summer tool", "Google Chrome".</summary>
    public string AppDisplayName => Surface?.Label ?? AppNames.Friendly(Target.ProcessName);
}

/// <summary>One searchable row in the palette. The engine decides what can happen; the palette decides how it looks.</summary>
public sealed class CommandItem
{
    public required string Name { get; init; }
    public string? Detail { get; init; }        // second line: what it does, or the text being edited
    public string? Hint { get; init; }          // right-aligned key hint
    public CommandKind Kind { get; init; }

    public TextAction? Action { get; init; }    // text-edit commands
    public string? Instruction { get; init; }   // free instruction, already trimmed
    public SurfaceAction? SurfaceAction { get; init; }   // answers Summer's question in its own panel
    public SummerTool? Tool { get; init; }      // opens a window or the app

    public string? GroupLabel { get; init; }

    /// <summary>
    /// Only the first row of a group carries a label (see ItemsFor), so every other row collapses
    /// its heading.
    /// </summary>
    public Visibility GroupLabelVisibility => GroupLabel is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// An empty Detail collapses just like a null one, leaving a single-line row.
    /// </summary>
    public Visibility DetailVisibility => string.IsNullOrEmpty(Detail) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Icon path data on a 24px grid, chosen by the command's kind, tool or action.</summary>
    public string Glyph => Kind switch
    {
        CommandKind.FreeInstruction => "M20 4v7a4 4 0 0 1 -4 4 H4 M9 10 l-5 5 5 5",
        CommandKind.Surface => "M12 8V4H8 M6,8 H18 A2,2 0 0 1 20,10 V18 A2,2 0 0 1 18,20 H6 A2,2 0 0 1 4,18 V10 A2,2 0 0 1 6,8 Z M2 14h2 M20 14h2 M15 13v2 M9 13v2",
        CommandKind.SignIn => "M10 17 l 5-5-5-5 M15 12H3 M15 3h4a2 2 0 0 1 2 2 v14a2 2 0 0 1 -2 2 h-4",
        CommandKind.Hint => "M12 20h-1a2 2 0 0 1 -2 -2 2 2 0 0 1 -2 2 H6 M13 8h7a2 2 0 0 1 2 2 v4a2 2 0 0 1 -2 2 h-7 M5 16H4a2 2 0 0 1 -2 -2 v-4a2 2 0 0 1 2 -2 h1 M6 4h1a2 2 0 0 1 2 2 2 2 0 0 1 2 -2 h1 M9 6v12",
        CommandKind.SummerTool => Tool switch
        {
            SummerTool.SendToChat => "M14.536 21.686a.5 .5 0 0 0 .937 -.024 l6.5-19a.496 .496 0 0 0 -.635 -.635 l-19 6.5a.5 .5 0 0 0 -.024 .937 l7.93 3.18a2 2 0 0 1 1.112 1.11 z M21.854 2.147 l-10.94 10.939",
            SummerTool.OpenGame => "M6,11 L10,11 M8,9 L8,13 M15,12 L15.01,12 M18,10 L18.01,10 M17.32 5H6.68a4 4 0 0 0 -3.978 3.59 c-.006.052-.01.101-.017.152C2.604 9.416 2 14.456 2 16a3 3 0 0 0 3 3 c1 0 1.5-.5 2-1l1.414-1.414A2 2 0 0 1 9.828 16 h4.344a2 2 0 0 1 1.414 .586 L17 18c.5.5 1 1 2 1a3 3 0 0 0 3 -3 c0-1.545-.604-6.584-.685-7.258-.007-.05-.011-.1-.017-.151A4 4 0 0 0 17.32 5 z",
            SummerTool.OpenBoard or SummerTool.BoardInSummer => "M4,3 H9 A1,1 0 0 1 10,4 V11 A1,1 0 0 1 9,12 H4 A1,1 0 0 1 3,11 V4 A1,1 0 0 1 4,3 Z M15,3 H20 A1,1 0 0 1 21,4 V7 A1,1 0 0 1 20,8 H15 A1,1 0 0 1 14,7 V4 A1,1 0 0 1 15,3 Z M15,12 H20 A1,1 0 0 1 21,13 V20 A1,1 0 0 1 20,21 H15 A1,1 0 0 1 14,20 V13 A1,1 0 0 1 15,12 Z M4,16 H9 A1,1 0 0 1 10,17 V20 A1,1 0 0 1 9,21 H4 A1,1 0 0 1 3,20 V17 A1,1 0 0 1 4,16 Z",
            SummerTool.BoardInBrowser => "M2,12 A10,10 0 1 0 22,12 A10,10 0 1 0 2,12 Z M12 2a14.5 14.5 0 0 0 0 20 14.5 14.5 0 0 0 0 -20 M2 12h20",
            SummerTool.BoardBack => "M15 18 l-6 -6 6 -6",
            SummerTool.OpenSummer => "M15 3h6v6 M10 14 21 3 M18 13v6a2 2 0 0 1 -2 2 H5a2 2 0 0 1 -2 -2 V8a2 2 0 0 1 2 -2 h6",
            SummerTool.OpenLorraVia => "M15 21v-8a1 1 0 0 0 -1 -1 h-4a1 1 0 0 0 -1 1 v8 M3 10a2 2 0 0 1 .709 -1.528 l7-5.999a2 2 0 0 1 2.582 0 l7 5.999A2 2 0 0 1 21 10 v9a2 2 0 0 1 -2 2 H5a2 2 0 0 1 -2 -2 z",
            SummerTool.PasteLast => "M11 14h10 M16 4h2a2 2 0 0 1 2 2 v1.344 M17 18 l 4-4-4-4 M8 4H6a2 2 0 0 0 -2 2 v14a2 2 0 0 0 2 2 h12a2 2 0 0 0 1.793 -1.113 M9,2 H15 A1,1 0 0 1 16,3 V5 A1,1 0 0 1 15,6 H9 A1,1 0 0 1 8,5 V3 A1,1 0 0 1 9,2 Z",
            _ => "M16 3H5a2 2 0 0 0 -2 2 v14a2 2 0 0 0 2 2 h14a2 2 0 0 0 2 -2 V8Z M15 3v4a2 2 0 0 0 2 2 h4",
        },
        _ => Action?.Id switch
        {
            "fix" => "M20 6 9 17l-5-5",
            "translate-en" => "M5 8 l 6 6 M4 14 l 6-6 2-3 M2 5h12 M7 2h1 M22 22 l-5-10-5 10 M14 18h6",
            "prompt" => "M12 8V4H8 M6,8 H18 A2,2 0 0 1 20,10 V18 A2,2 0 0 1 18,20 H6 A2,2 0 0 1 4,18 V10 A2,2 0 0 1 6,8 Z M2 14h2 M20 14h2 M15 13v2 M9 13v2",
            "bullets" => "M3 12h.01 M3 18h.01 M3 6h.01 M8 12h13 M8 18h13 M8 6h13",
            "summarize" => "M15 12H3 M17 18H3 M21 6H3",
            "concise" => "M15 15 l 6 6m-6-6v4.8m0-4.8h4.8 M9 19.8V15m0 0H4.2M9 15l-6 6 M15 4.2V9m0 0h4.8M15 9l6-6 M9 4.2V9m0 0H4.2M9 9 3 3",
            "professional" => "M16 20V4a2 2 0 0 0 -2 -2 h-4a2 2 0 0 0 -2 2 v16 M4,6 H20 A2,2 0 0 1 22,8 V18 A2,2 0 0 1 20,20 H4 A2,2 0 0 1 2,18 V8 A2,2 0 0 1 4,6 Z",
            _ => "M13 21h8 M21.174 6.812a1 1 0 0 0 -3.986 -3.987 L3.842 16.174a2 2 0 0 0 -.5 .83 l-1.321 4.352a.5 .5 0 0 0 .623 .622 l4.353-1.32a2 2 0 0 0 .83 -.497 z",
        },
    };

    /// <summary>
    /// The name's prefix follows the selection: with text selected the instruction edits it, and
    /// without it the instruction is written fresh at the cursor.
    /// </summary>
    public static CommandItem FreeInstruction(string instruction, bool hasSelection) => new()
    {
        Name = hasSelection ? "Do: " + instruction : "Write: " + instruction,
        Detail = hasSelection ? "Apply your instruction to the selected text" : "Write it, then insert at your cursor",
        Hint = "Enter",
        Kind = CommandKind.FreeInstruction,
        Instruction = instruction,
    };

    /// <summary>
    /// Rows are runnable unless set otherwise. Hint rows and edit rows shown while signed out are
    /// the ones built disabled.
    /// </summary>
    public bool Enabled { get; init; } = true;
}

/// <summary>What a run did; the palette does the window work.</summary>
public abstract record ActionOutcome
{
    /// <summary>
    /// Text and Done carry no window work of their own; the palette acts on them.
    /// </summary>
    public sealed record Text(string Value) : ActionOutcome;     // show in the palette, offer insertion
    /// <summary>
    /// Board true opens the board's own menu (where to open it); false, from Back, returns to the
    /// main list.
    /// </summary>
    public sealed record Choose(bool Board) : ActionOutcome;     // the user picks where it goes
    public sealed record Done(string? Message = null) : ActionOutcome;   // toast, close
}
