/*
 * Records describe a connected surface (its connection, kind, title and offered actions), plus a
 * display label derived from the kind.
 */
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using LorraVia.Actions;

namespace LorraVia.Bridge;

/// An action a surface offers, by id, name and detail.
public sealed record SurfaceAction(string Id, string Name, string Detail);

public sealed record SurfaceInfo(string ConnectionId, string Surface, string Title, IReadOnlyList<SurfaceAction> Actions)
{
    /// <summary>
    /// Known kinds map to fixed labels, and any other kind has its first letter upper-cased, so
    /// "workshop" becomes "Workshop". Surface must be non-empty.
    /// </summary>
    public string Label => Surface switch
    {
        "board"  => "Board",
        "design" => "Design",
        "chat"   => "Chat",
        _        => char.ToUpperInvariant(Surface[0]) + Surface[1..],
    };
}
