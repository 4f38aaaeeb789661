/*
 * Tests for shortcut parsing and for the rules around the talk key. Shortcut.Parse accepts loose
 * spellings, and ToString gives one canonical form that must parse back to an equal shortcut.
 * TalkKeyRules.Check returns null to accept a key set, or else a refusal message. TalkKeyPresets
 * maps a stored key to a preset id and a preset id back to its keys.
 */
using LorraVia.Input;
using Xunit;

namespace LorraVia.Tests;

public class ShortcutTests
{
    [Theory]
    [InlineData("Right Ctrl + Right Alt", "RightCtrl+RightAlt")]
    [InlineData("win+CONTROL", "Ctrl+Win")]
    [InlineData("Ctrl+Shift+f13", "Ctrl+Shift+F13")]
    [InlineData("AltGr+<", "RightAlt+<")]
    [InlineData("Alt+Win+Space", "Win+Alt+Space")]
    [InlineData("Ctrl+0xBA", "Ctrl+0xBA")]
    [InlineData("Ctrl+B+A", "Ctrl+A+B")]
    public void ParsesAnySpellingToOneSavedFormThatParsesBack(string typed, string saved)
    {
        var shortcut = Shortcut.Parse(typed);
        Assert.Equal(saved, shortcut.ToString());
        // Parsing the saved text must give a shortcut equal to the first, so Shortcut compares by
        // value.
        Assert.Equal(shortcut, Shortcut.Parse(saved));
    }

    [Theory]
    [InlineData("")]
    [InlineData("+")]
    [InlineData("Ctrl+Hyper")]
    [InlineData("F25")]
    public void RefusesWhatIsNotAKey(string text)
    {
        Assert.False(Shortcut.TryParse(text, out _));
        Assert.Throws<FormatException>(() => Shortcut.Parse(text));
    }

    [Theory]
    [InlineData("Ctrl+Win", new[] { Vk.RControl, Vk.LWin }, true)]
    [InlineData("Ctrl+Win", new[] { Vk.LControl }, false)]
    [InlineData("Right Ctrl", new[] { Vk.LControl }, false)]
    [InlineData("Alt+F5", new[] { Vk.LMenu, Vk.F1 + 4 }, true)]
    public void IsSatisfiedOnlyWhenEveryKeyIsDown(string text, int[] pressed, bool satisfied)
    {
        Assert.Equal(satisfied, Shortcut.Parse(text).IsSatisfiedBy(pressed));
    }

    [Theory]
    [InlineData("Esc", "Esc cancels")]
    [InlineData("Ctrl+Esc", "Esc cancels")]
    [InlineData("Win", "Win alone")]
    [InlineData("LeftCtrl", "too many shortcuts")]
    [InlineData("Shift", "too many shortcuts")]
    [InlineData("A", "single typing key")]
    [InlineData("A+B", "Include a modifier")]
    [InlineData("Shift+A", "Shift with a typing key")]
    [InlineData("Ctrl+Alt+Shift+A", "at most three")]
    [InlineData("Ctrl+Win", null)]
    [InlineData("Right Ctrl", null)]
    [InlineData("F13", null)]
    [InlineData("CapsLock", null)]
    [InlineData("Ctrl+Shift+A", null)]
    public void TalkKeyRulesRefuseKeysThatWouldStopTheMachineBeingUsed(string keys, string? refusal)
    {
        // Assert.Contains matches only a fragment of the refusal message, so the wording around
        // that fragment can change.
        var said = TalkKeyRules.Check(Shortcut.Parse(keys).Keys);
        if (refusal is null) Assert.Null(said);
        else Assert.Contains(refusal, said);
    }

    [Fact]
    public void TalkKeyRulesRefuseNoKeys()
    {
        Assert.NotNull(TalkKeyRules.Check(Array.Empty<ShortcutKey>()));
    }

    [Theory]
    [InlineData("Win + Ctrl", "ctrl+win")]
    [InlineData("ALT+WIN", "alt+win")]
    [InlineData("Right Alt+Win", "custom")]
    [InlineData("nonsense", "custom")]
    public void PresetsMatchAStoredKeyInAnySpelling(string talkKey, string preset)
    {
        // Parsed shortcuts are compared rather than text, so any spelling of a preset's keys
        // matches it; text that does not parse gives custom.
        Assert.Equal(preset, TalkKeyPresets.Current(talkKey));
    }

    [Fact]
    public void PresetsGiveTheirKeysAndNothingForAnUnknownId()
    {
        Assert.Equal("Alt+Win", TalkKeyPresets.Keys("alt+win"));
        Assert.Null(TalkKeyPresets.Keys("shift"));
    }
}
