/*
 * Tests for TalkKeyStateMachine, with Ctrl+Win as the talk key and E as the actions key. Down and
 * Up move a simulated clock forward and track which keys are physically down, so each decision
 * depends on both the order and the timing of keys. The tests check the KeyDecision each press or
 * release returns (the command, whether the key is swallowed, whether the Start menu is blocked)
 * and the phase that follows. They cover holds, taps, hands-free, cancelling and answering a
 * waiting choice.
 */
using LorraVia.Input;
using Xunit;
using Phase = LorraVia.Input.TalkKeyStateMachine.Phase;

namespace LorraVia.Tests;

/// <summary>
/// The talk key machine fed the way KeyboardHook.Handle feeds it: left and right key codes, each key
/// with a time, and keys that are physically up forgotten before a key-down while idle or waiting.
/// </summary>
public class TalkKeyStateMachineTests
{
    private readonly TalkKeyStateMachine _machine = new(Shortcut.Parse("Ctrl+Win"), Vk.Parse("E"));
    private readonly HashSet<int> _physicallyDown = new();
    /// <summary>
    /// Simulated clock; only the gaps between events matter.
    /// </summary>
    private DateTime _now = new(2025, 1, 1);

    private KeyDecision Down(int vk, int afterMs = 0)
    {
        _now = _now.AddMilliseconds(afterMs);
        _physicallyDown.Add(vk);
        if (_machine.State is Phase.Idle or Phase.WaitRelease)
            _machine.ForgetReleasedKeys(_physicallyDown.Contains, vk);
        return _machine.KeyDown(vk, _now);
    }

    private KeyDecision Up(int vk, int afterMs = 0)
    {
        _now = _now.AddMilliseconds(afterMs);
        _physicallyDown.Remove(vk);
        return _machine.KeyUp(vk, _now);
    }

    private KeyDecision Chord()
    {
        Down(Vk.LControl);
        // Ctrl and then Win at the same instant; Win completes the chord, and its decision is
        // returned.
        return Down(Vk.LWin);
    }

    /// <summary>
    /// A 300 ms hold finishes, and a 100 ms tap is abandoned, so the minimum hold lies between the
    /// two.
    /// </summary>
    [Theory]
    [InlineData(300, TalkCommand.Finish)]
    [InlineData(100, TalkCommand.Abandon)]
    public void HoldingPastMinHoldFinishesAndATapIsAbandoned(int heldMs, TalkCommand onRelease)
    {
        Assert.Equal(new KeyDecision(TalkCommand.Start), Chord());
        Assert.True(_machine.IsListening);

        var release = Up(Vk.LWin, heldMs);
        Assert.Equal(onRelease, release.Command);
        Assert.True(release.BlockMenuActivation); // Win came up: the Start menu must not open
        // Releasing the last chord key passes through and returns the machine to Idle.
        Assert.Equal(TalkCommand.None, Up(Vk.LControl).Command);
        Assert.Equal(Phase.Idle, _machine.State);
    }

    [Fact]
    public void ShiftHeldWhenTheChordCompletesStartsAnAsk()
    {
        Down(Vk.LShift);
        // Shift already down when the chord completes turns Start into Ask.
        Assert.Equal(TalkCommand.Ask, Chord().Command);
    }

    [Theory]
    [InlineData(Vk.Escape, TalkCommand.Cancel, true, Phase.WaitRelease)]
    [InlineData(Vk.E, TalkCommand.OpenActions, true, Phase.WaitRelease)]
    [InlineData(Vk.V, TalkCommand.PasteLast, true, Phase.WaitRelease)]
    [InlineData(Vk.LShift, TalkCommand.Ask, false, Phase.Held)]
    [InlineData(Vk.Space, TalkCommand.HandsFree, true, Phase.HandsFree)]
    [InlineData(Vk.C, TalkCommand.Abandon, false, Phase.WaitRelease)]
    public void KeysPressedWhileHolding(int vk, TalkCommand command, bool swallowed, Phase after)
    {
        Chord();
        var decision = Down(vk, 50);
        Assert.Equal(command, decision.Command);
        Assert.Equal(swallowed, decision.Swallow);
        Assert.Equal(after, _machine.State);
    }

    [Fact]
    public void AnotherKeyMakesItAPlainShortcutThatNeitherFinishesNorBlocksTheMenu()
    {
        Chord();
        Down(Vk.C, 400);
        // Once C is pressed, the chord is an ordinary shortcut: the releases pass unchanged, and
        // the menu is not blocked.
        Assert.Equal(KeyDecision.Pass, Up(Vk.C));
        Assert.Equal(KeyDecision.Pass, Up(Vk.LWin));
        Up(Vk.LControl);
        Assert.Equal(Phase.Idle, _machine.State);
    }

    [Fact]
    public void HandsFreeOutlivesTheChordAndTheChordAgainFinishesIt()
    {
        Chord();
        Assert.True(Down(Vk.Space, 100).Swallow);
        // Space's release is swallowed too, so the app never sees a lone key-up.
        Assert.True(Up(Vk.Space).Swallow);
        Up(Vk.LWin, 100);
        Up(Vk.LControl);
        Assert.Equal(Phase.HandsFree, _machine.State);

        // Two seconds into hands-free, Ctrl alone passes, and completing the chord finishes the
        // recording.
        Assert.Equal(KeyDecision.Pass, Down(Vk.LControl, 2000));
        Assert.Equal(TalkCommand.Finish, Down(Vk.LWin).Command);
        Up(Vk.LWin);
        Up(Vk.LControl);
        Assert.Equal(Phase.Idle, _machine.State);
    }

    [Fact]
    public void EscapeCancelsAHandsFreeRecording()
    {
        Chord();
        Down(Vk.Space, 100);
        Up(Vk.Space);
        Up(Vk.LWin);
        Up(Vk.LControl);

        // Escape ends hands-free with Cancel, is swallowed, and returns the machine straight to
        // Idle.
        Assert.Equal(new KeyDecision(TalkCommand.Cancel, true), Down(Vk.Escape, 1000));
        Assert.Equal(Phase.Idle, _machine.State);
    }

    [Fact]
    public void EscapeCancelsTheWorkOnlyWhileCancelIsArmed()
    {
        // Escape while idle and not armed goes through to the app.
        Assert.Equal(KeyDecision.Pass, Down(Vk.Escape));
        Up(Vk.Escape);

        _machine.CancelArmed = true;
        Assert.Equal(new KeyDecision(TalkCommand.CancelWork, true), Down(Vk.Escape));
        // The key-up is swallowed as well, matching its swallowed key-down.
        Assert.True(Up(Vk.Escape).Swallow);
    }

    [Theory]
    [InlineData(Vk.Return, TalkCommand.ChoiceCopy)]
    [InlineData(Vk.Escape, TalkCommand.ChoiceKeep)]
    public void ABareEnterOrEscapeAnswersAWaitingChoiceOnce(int vk, TalkCommand command)
    {
        _machine.ChoiceArmed = true;
        Assert.Equal(new KeyDecision(command, true), Down(vk));
        // Answering disarms the choice, so the second press below passes through.
        Assert.False(_machine.ChoiceArmed);
        Up(vk);
        Assert.Equal(KeyDecision.Pass, Down(vk));
    }

    [Fact]
    public void AKeyWhoseKeyUpWasLostDoesNotBlockTheNextStart()
    {
        // C goes down, but its key-up never reaches the machine.
        Down(Vk.C);
        _physicallyDown.Remove(Vk.C); // released while the hook was not listening

        // Before the chord's first key-down, ForgetReleasedKeys drops C because it is no longer
        // physically down, so the chord starts normally.
        Assert.Equal(TalkCommand.Start, Chord().Command);
    }
}
