/*
 * Tests for Settings persistence and for the Tips scheduler, each in its own temporary directory
 * that Dispose removes. Settings round-trip through Save and Load, and a missing or unparseable
 * file yields defaults that are written back. Tips.Next and Tips.Contextual take explicit
 * timestamps, so the once-a-day rules can be checked without waiting.
 */
using System.Text.Json;
using LorraVia.Storage;
using Xunit;

namespace LorraVia.Tests;

public class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lorravia-settings-").FullName;
    private string File_ => Path.Combine(_dir, "settings.json");
    /// <summary>
    /// Fixed starting instant; the tests add days or hours to it.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 1, 9, 0, 0, TimeSpan.Zero);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SavedSettingsLoadTheSame()
    {
        var s = Settings.Load(File_);
        s.TalkKey = "Alt+Win";
        s.ScreenMarks = false;
        s.TipsShown.Add(3);
        s.LastTipAt = T0;
        s.Actions.Add(new TextAction { Name = "Shout", Prompt = "Upper case.", Apps = { "notepad" } });
        s.Save();

        // Comparing serialized JSON checks every serialized property at once, including the nested
        // action and the shown-tips set.
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(Settings.Load(File_)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"TalkKey\": ")]
    public void MissingOrCorruptFileGivesTheDefaultsAndSavesThem(string? content)
    {
        if (content is not null) File.WriteAllText(File_, content);

        var s = Settings.Load(File_);

        Assert.Equal(("Ctrl+Win", "E", true, true, false, null), (s.TalkKey, s.ActionsKey, s.Sounds, s.TipsEnabled, s.ShareUsage, s.ScreenMarks));
        Assert.Equal(new[] { "fix", "translate-en", "prompt" }, s.Actions.Select(a => a.Id));
        Assert.Equal(HistoryStore.DefaultLimit, s.HistoryLimit);
        // A second Load returns the same InstallId, which shows the defaults were saved with their
        // generated id rather than rebuilt.
        Assert.Equal(s.InstallId, Settings.Load(File_).InstallId);
    }

    [Fact]
    public void EachTipShowsOnceAtMostOneADay()
    {
        var s = new Settings();
        // Six dictations on one day yield exactly one tip, the text for 3; the other calls return
        // null.
        var sameDay = Enumerable.Range(0, 6).Select(_ => Tips.Next(s, "K", "F", "E", T0)).ToList();
        Assert.Equal(new[] { Tips.Text(3, "K", "F", "E") }, sameDay.OfType<string>());

        var later = Enumerable.Range(1, 20).Select(d => Tips.Next(s, "K", "F", "E", T0.AddDays(d))).OfType<string>();
        // Then one call a day for twenty days yields the texts for the remaining Tips.After
        // entries, in order, and nothing else.
        Assert.Equal(Tips.After.Skip(1).Select(n => Tips.Text(n, "K", "F", "E")), later);
    }

    [Fact]
    public void NoTipsWhenTurnedOffButDictationsStillCount()
    {
        var s = new Settings { TipsEnabled = false };
        Assert.All(Enumerable.Range(0, 10), d => Assert.Null(Tips.Next(s, "K", "F", "E", T0.AddDays(d))));
        // Every Next call counts a completed dictation, even when tips are off and nothing is
        // returned.
        Assert.Equal(10, s.CompletedDictations);
        Assert.Null(Tips.Contextual(s, "credits", "F", T0));
    }

    [Fact]
    public void ContextualTipShowsEachIdOnce()
    {
        var s = new Settings();
        Assert.NotNull(Tips.Contextual(s, "long-hold", "F", T0));
        // A new id is still held back within an hour of the last contextual tip, and shows a day
        // later.
        Assert.Null(Tips.Contextual(s, "credits", "F", T0.AddHours(1)));
        Assert.NotNull(Tips.Contextual(s, "credits", "F", T0.AddDays(1)));
        Assert.Null(Tips.Contextual(s, "long-hold", "F", T0.AddDays(5)));
    }
}
