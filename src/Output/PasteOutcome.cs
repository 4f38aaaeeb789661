using System.Windows.Automation;
using LorraVia.Native;
using WinClipboard = System.Windows.Clipboard;

namespace LorraVia.Output;

public enum PasteOutcome
{
    Pasted,
    Copied,
    Failed,
    NotPasted
}
