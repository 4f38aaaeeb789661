/*
 * Lists the four results an attempt to paste text can report.
 */
namespace LorraVia.Output;

public enum PasteOutcome
{
    Pasted,
    Copied,
    Failed,
    NotPasted
}
