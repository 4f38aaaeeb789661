/*
 * Tests for HistoryStore run against a database file in a new temporary directory for each test
 * instance; the constructor creates the store there and Dispose closes it before deleting the
 * directory. The tests check that an entry survives a reopen together with the outcome set after
 * it was added, that Add prunes to the newest entries it is told to keep, and that search matches
 * text and source literally. They also check that Latest filters by kind and skips failed
 * dictations, and that Delete and Clear remove entries.
 */
using LorraVia.Storage;
using Xunit;

namespace LorraVia.Tests;

public sealed class HistoryStoreTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance gives every test its own database, because xUnit builds a fresh
    /// class instance per test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lorravia-history-" + Guid.NewGuid().ToString("N"));
    private readonly HistoryStore _store;

    public HistoryStoreTests() => _store = new HistoryStore(Path.Combine(_dir, "history.db"));

    public void Dispose()
    {
        // Closed first, so the database file is no longer held open when its directory is deleted.
        _store.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void AnEntryIsKeptOnFileWithItsOutcomeSetAfterThePaste()
    {
        // As VoiceController records a dictation: pending first, then what the paste did.
        var id = _store.Add(HistoryKind.Dictation, "hello world", null, "notepad", "pending", 1200, null, HistoryStore.DefaultLimit);
        _store.SetOutcome(id, "pasted");
        // Closing here makes the reopen below read what reached the file, not this instance's
        // state; Dispose still calls it again at teardown.
        _store.Dispose();

        using var reopened = new HistoryStore(Path.Combine(_dir, "history.db"));
        var entry = Assert.Single(reopened.Recent());
        Assert.Equal((id, HistoryKind.Dictation, "hello world", "notepad", "pasted", 1200),
            (entry.Id, entry.Kind, entry.Text, entry.App, entry.Outcome, entry.DurationMs));
    }

    [Fact]
    public void AddingPrunesToTheNewestKept()
    {
        foreach (var text in new[] { "one", "two", "three", "four" })
            _store.Add(HistoryKind.Dictation, text, keep: 3);

        // With keep 3, the fourth Add prunes "one". Recent lists newest first, so the order is
        // four, three, two.
        Assert.Equal(["four", "three", "two"], _store.Recent().Select(e => e.Text));
    }

    [Theory]
    [InlineData("100%", "100% sure")]
    [InlineData("a_b", "a_b test")]
    [InlineData("notes", "axb test")] // the source is searched too
    public void SearchTakesPercentAndUnderscoreLiterally(string search, string found)
    {
        // "1000 sure" and "axb test" are the traps: if % or _ worked as wildcards, "100%" would
        // also match "1000 sure" and "a_b" would also match "axb test".
        _store.Add(HistoryKind.Dictation, "100% sure");
        _store.Add(HistoryKind.Dictation, "1000 sure");
        _store.Add(HistoryKind.Dictation, "a_b test");
        _store.Add(HistoryKind.Surface, "axb test", source: "Playtest notes");

        Assert.Equal([found], _store.Recent(search: search).Select(e => e.Text));
    }

    [Fact]
    public void LatestSkipsOtherKindsAndFailedDictations()
    {
        _store.Add(HistoryKind.Dictation, "said earlier");
        for (var i = 0; i < 25; i++) _store.Add(HistoryKind.Action, "fixed text"); // many actions since
        _store.Add(HistoryKind.Dictation, "", outcome: "failed", error: "no network");

        // Latest(Dictation) passes over the 25 actions and the newer failed dictation. Latest()
        // with no kind also passes over that failed entry and returns the newest action.
        Assert.Equal("said earlier", _store.Latest(HistoryKind.Dictation)?.Text);
        Assert.Equal("fixed text", _store.Latest()?.Text);
        Assert.Null(_store.Latest(HistoryKind.Surface));
    }

    [Fact]
    public void DeleteRemovesOneEntryAndClearRemovesAll()
    {
        var first = _store.Add(HistoryKind.Dictation, "first");
        _store.Add(HistoryKind.Dictation, "second");

        _store.Delete(first);
        Assert.Equal(["second"], _store.Recent().Select(e => e.Text));

        _store.Clear();
        Assert.Empty(_store.Recent());
    }
}
