using System.Text.Json;

namespace LorraVia.Storage;

public enum HistoryKind
{
    Dictation,
    Action,
    Surface
}
