namespace LorraVia.Input;

/// The push-to-talk key, and how to tell it apart from keystrokes meant for
/// something else.
///
/// Pure state, driven by the key events the hook delivers — this class never
/// touches the recorder, the console, or a chat.
///
/// The talk key is a <i>combination</i>. Only the full chord starts a recording,
/// and only when nothing but the ask or smart mode keys is held beside it.
///
/// Lifecycle:
/// <list type="bullet">
/// <item><c>Idle</c> — no recording.</item>
/// <item><c>Held</c> — the chord is satisfied and a recording is live. It lasts
/// until a chord key comes up or some other key breaks the combination.</item>
/// <item><c>HandsFree</c> — the hands-free key, tapped during a held recording,
/// locked it in. It stays live with nothing held. The chord again finishes it,
/// and Escape cancels it.</item>
/// <item><c>WaitRelease</c> — the recording ended or was abandoned. Keys are
/// ignored until the chord keys and every swallowed key are released.</item>
/// </list>
public sealed class TalkKeyStateMachine
{
    public enum Phase { Idle, Held, HandsFree, WaitRelease }

    /// The push-to-talk key as a combination.
    public Shortcut TalkShortcut { get; set; }

    /// A recording shorter than this is accidental, and discarded unheard.
    public TimeSpan MinHold { get; set; } = TimeSpan.FromMilliseconds(250);

    /// When off, keys are only tracked and every one passes through.
    public bool Enabled { get; set; } = true;

    /// Virtual key that, tapped during a <i>Held</i> recording, locks it in
    /// hands-free.
    public int HandsFreeVk { get; set; } = Vk.Space;

    /// While holding the talk key, press this key to open or update the assistant
    /// actions overlay. Null disables this shortcut.
    public int? ActionsVk { get; set; }

    /// Enables the smart mode key: Alt, or Ctrl when the talk chord already uses Alt.
    /// See <see cref="IsSmartKey"/>.
    public bool SmartKeyEnabled { get; set; }

    /// While no recording is held, a fresh Escape cancels the work in flight.
    public bool CancelArmed { get; set; }

    /// A choices panel is waiting. While idle, a bare Enter submits it and a bare
    /// Escape closes it, and each disarms this flag.
    public bool ChoiceArmed { get; set; }

    /// Pressed during a recording, this key pastes the last result. Null disables it.
    public int? PasteLastVk { get; set; } = Vk.V;

    /// A key that, pressed during a recording, triggers
    /// <see cref="TalkCommand.Playtest"/>. Null disables it.
    public int? PlaytestVk { get; set; }

    public Phase State { get; private set; } = Phase.Idle;
    public bool IsListening => State is Phase.Held or Phase.HandsFree;

    DateTime _heldSince;
    /// <summary>
    /// Also used to tell key-repeats from fresh presses.
    /// </summary>
    readonly HashSet<int> _pressed = new();          // virtual keys currently down
    /// <summary>
    /// Keys whose key-down was swallowed; their repeats and key-ups are swallowed too.
    /// </summary>
    readonly HashSet<int> _swallowedDown = new();    // swallowed keys currently down
    bool _chordUsedSinceModifiersDown;
    bool _modeKeyUsed;

    public TalkKeyStateMachine(Shortcut talkShortcut, int? actionsVk = Vk.E)
    {
        TalkShortcut = talkShortcut;
        ActionsVk = actionsVk;
    }

    /// Drop a half-finished recording. <c>Held</c> and <c>HandsFree</c> must not
    /// outlive the chord they started from.
    public void ResetListening()
    {
        // With keys still down, their releases are absorbed first instead of reaching other
        // applications.
        if (State is Phase.Held or Phase.HandsFree)
            State = _pressed.Count > 0 ? Phase.WaitRelease : Phase.Idle;
    }

    /// Lock the recording in hands-free from outside the hook.
    public void EnterHandsFree()
    {
        State = Phase.HandsFree;
    }

    /// The listening was ended from outside the hook (the UI's Cancel/Finish
    /// buttons). Forget keys whose key-up may never arrive. A Ctrl+C typed
    /// mid-recording lands in WaitRelease, and its key-up isn't always seen, which
    /// would stick the machine there forever.
    /// <param name="isDown">Is this virtual key actually down right now?</param>
    /// <param name="except">A key whose key-up the caller is about to deliver.</param>
    public void ForgetReleasedKeys(Func<int, bool> isDown, int except)
    {
        // The excepted key stays in the set so the key-up that follows still finds and removes it.
        _pressed.RemoveWhere(vk => vk != except && !isDown(vk));
        // Swallowed keys must be a subset of pressed keys, or WaitRelease would wait on keys that
        // are not down.
        _swallowedDown.RemoveWhere(vk => !_pressed.Contains(vk));
        if (_pressed.Count == 0 && State == Phase.WaitRelease)
            State = Phase.Idle;
    }

    /// Decide what to do with a key-down delivered by the keyboard hook.
    public KeyDecision KeyDown(int vk, DateTime now)
    {
        // Keys are still tracked while disabled, so enabling again mid-chord sees the keys
        // actually held.
        if (!Enabled)
        {
            _pressed.Add(vk);
            return KeyDecision.Pass;
        }

        // Checked before the Add below: a key already down is a key-repeat, not a fresh press.
        bool isAutoRepeat = _pressed.Contains(vk);
        _pressed.Add(vk);
        bool inChord = TalkShortcut.Contains(vk);

        switch (State)
        {
            case Phase.Idle:
                // Only a fresh chord-key press completes the talk. Any held key other than chord,
                // ask or smart keys makes it a different shortcut.
                if (!isAutoRepeat && inChord
                    && TalkShortcut.IsSatisfiedBy(_pressed)
                    && OnlyChordKeysPressed(allowSmart: true))
                {
                    State = Phase.Held;
                    _heldSince = now;
                    // Lets the later release of an Alt or Windows chord key be blocked from
                    // opening a menu.
                    _chordUsedSinceModifiersDown = true;
                    bool swallow = !Vk.IsModifier(vk);
                    // Keys that confirm the talk also stay with the talk; letting
                    // them through would type a letter.
                    if (swallow) _swallowedDown.Add(vk);
                    if (ModeKeyHeld()) _modeKeyUsed = true;
                    // Ask wins when both an ask and a smart key are held.
                    var cmdStart = AskHeld()   ? TalkCommand.Ask
                                 : SmartHeld() ? TalkCommand.Smart
                                 :               TalkCommand.Start;
                    return new KeyDecision(cmdStart, swallow, false);
                }
                if (vk == Vk.Escape && CancelArmed && !isAutoRepeat)
                {
                    _swallowedDown.Add(vk);
                    return new KeyDecision(TalkCommand.CancelWork, true, false);
                }
                // Exit / submit for the choices panel — only while one is waiting.
                // Esc = exit, Enter = submit. Only a bare key counts, and it doesn't
                // reach whatever's focused.
                if (ChoiceArmed && !isAutoRepeat)
                {
                    // A bare key means nothing else is down, so Ctrl+Enter or Shift+Escape still
                    // passes through.
                    if ((vk == Vk.Return || vk == Vk.Escape) && _pressed.Count == 1)
                    {
                        ChoiceArmed = false;
                        _swallowedDown.Add(vk);
                        return new KeyDecision(vk == Vk.Return ? TalkCommand.ChoiceCopy : TalkCommand.ChoiceKeep, true, false);
                    }
                }
                return KeyDecision.Pass;
            case Phase.Held:
                // Key-repeats of a swallowed key stay swallowed, so a held letter never starts
                // typing.
                if (_swallowedDown.Contains(vk) && isAutoRepeat)
                {
                    return new KeyDecision(TalkCommand.None, true, false);
                }
                if (inChord)
                {
                    // A fresh chord press and modifier repeats pass; a repeating non-modifier
                    // chord key would type, so it is swallowed.
                    if (!isAutoRepeat || Vk.IsModifier(vk)) return KeyDecision.Pass;
                    return new KeyDecision(TalkCommand.None, true, false);
                }
                if (vk == Vk.Escape)
                {
                    State = Phase.WaitRelease;
                    _swallowedDown.Add(vk);
                    return new KeyDecision(TalkCommand.Cancel, true, false);
                }
                // Actions and paste-last end the recording; Playtest below keeps it live and
                // ignores its own repeats.
                if (ActionsVk is { } actionsVk && vk == actionsVk)
                {
                    State = Phase.WaitRelease;
                    _swallowedDown.Add(vk);
                    return new KeyDecision(TalkCommand.OpenActions, true, false);
                }
                if (PasteLastVk is { } pasteLastVk && vk == pasteLastVk)
                {
                    State = Phase.WaitRelease;
                    _swallowedDown.Add(vk);
                    return new KeyDecision(TalkCommand.PasteLast, true, false);
                }
                if (PlaytestVk is { } playtestVk && vk == playtestVk)
                {
                    _swallowedDown.Add(vk);
                    return new KeyDecision(isAutoRepeat ? TalkCommand.None : TalkCommand.Playtest, true, false);
                }
                // Pressing the ask key mid-recording switches it to ask mode.
                if (IsAskKey(vk))
                {
                    _modeKeyUsed = true;
                    // Mode keys are not swallowed, so their key-down and key-up stay paired for
                    // other applications.
                    return isAutoRepeat ? KeyDecision.Pass : new KeyDecision(TalkCommand.Ask, false, false);
                }
                // Pressing the smart key mid-recording switches it to a smart talk.
                if (IsSmartKey(vk))
                {
                    _modeKeyUsed = true;
                    return isAutoRepeat ? KeyDecision.Pass : new KeyDecision(TalkCommand.Smart, false, false);
                }
                // Ctrl pressed mid-recording passes through and keeps the recording.
                if (vk is Vk.LControl or Vk.RControl)
                    return KeyDecision.Pass;
                // The handsfree key locks the recording in.
                if (vk == HandsFreeVk)
                {
                    State = Phase.HandsFree;
                    _swallowedDown.Add(vk);
                    return new KeyDecision(TalkCommand.HandsFree, true, false);
                }
                // Any other key makes it a plain shortcut.
                State = Phase.WaitRelease;
                // The chord turned out to be a plain shortcut, so releasing its Alt or Windows key
                // is left to act normally.
                _chordUsedSinceModifiersDown = false;
                return new KeyDecision(TalkCommand.Abandon, false, false);
            case Phase.HandsFree:
                // Any key still down that was swallowed earlier stays swallowed, including the key
                // that locked hands-free.
                if (_swallowedDown.Contains(vk)) return new KeyDecision(TalkCommand.None, true, false);
                if (vk == Vk.Escape)
                {
                    // With other keys still down, WaitRelease absorbs their releases. Escape alone
                    // goes straight to Idle.
                    State = _pressed.Count > 1 ? Phase.WaitRelease : Phase.Idle;
                    _swallowedDown.Add(vk);
                    return new KeyDecision(TalkCommand.Cancel, true, false);
                }
                // Pressing the talk key again finishes the hands-free recording.
                if (!isAutoRepeat && TalkShortcut.Contains(vk) && TalkShortcut.IsSatisfiedBy(_pressed))
                {
                    State = Phase.WaitRelease;
                    _chordUsedSinceModifiersDown = true;
                    bool swallow = !Vk.IsModifier(vk);
                    if (swallow) _swallowedDown.Add(vk);
                    return new KeyDecision(TalkCommand.Finish, swallow, false);
                }
                return KeyDecision.Pass;
            case Phase.WaitRelease:
                if (_swallowedDown.Contains(vk)) return new KeyDecision(TalkCommand.None, true, false);
                if (vk == Vk.Escape && CancelArmed && !isAutoRepeat)
                {
                    _swallowedDown.Add(vk);
                    return new KeyDecision(TalkCommand.CancelWork, true, false);
                }
                // A chord key keeps the menu block armed; any other key means the modifiers served
                // a normal shortcut.
                if (inChord) break;
                _chordUsedSinceModifiersDown = false;
                return KeyDecision.Pass;
        }
        return KeyDecision.Pass;
    }

    bool OnlyChordKeysPressed(bool allowSmart = false)
    {
        foreach (int held in _pressed)
        {
            if (!TalkShortcut.Contains(held)
                && !(allowSmart && (IsSmartKey(held) || IsAskKey(held))))
                return false;
        }
        return true;
    }

    /// Either Shift, unless the talk chord uses it.
    public bool IsAskKey(int vk) =>
        vk is Vk.LShift or Vk.RShift && !TalkShortcut.Contains(vk);

    /// Either Alt, or either Ctrl when the talk chord already uses an Alt key.
    /// A key the talk chord uses never counts.
    public bool IsSmartKey(int vk)
    {
        if (!SmartKeyEnabled || TalkShortcut.Contains(vk)) return false;
        // Alt is the smart key unless the chord uses Alt, in which case Ctrl takes its place.
        return TalkShortcut.Contains(Vk.LMenu) || TalkShortcut.Contains(Vk.RMenu)
            ? vk is Vk.LControl or Vk.RControl
            : vk is Vk.LMenu or Vk.RMenu;
    }

    bool AskHeld()
    {
        foreach (int held in _pressed)
            if (IsAskKey(held)) return true;
        return false;
    }

    bool SmartHeld()
    {
        foreach (int held in _pressed)
            if (IsSmartKey(held)) return true;
        return false;
    }

    bool ModeKeyHeld() => AskHeld() || SmartHeld();

    bool AnyChordKeyPressed()
    {
        foreach (int held in _pressed)
            if (TalkShortcut.Contains(held)) return true;
        return false;
    }

    bool AnySwallowedPressed()
    {
        foreach (int vk in _swallowedDown)
            if (_pressed.Contains(vk)) return true;
        return false;
    }

    /// Alt (either side) and the Windows keys.
    static bool IsMenuModifier(int vk) =>
        vk is Vk.Menu or Vk.LWin or Vk.RWin or Vk.LMenu or Vk.RMenu;

    /// Decide what to do with a key-up delivered by the keyboard hook.
    public KeyDecision KeyUp(int vk, DateTime now)
    {
        // Removed before the Enabled check so tracking stays correct while disabled.
        _pressed.Remove(vk);
        if (!Enabled) return KeyDecision.Pass;

        bool wasSwallowed = _swallowedDown.Remove(vk);
        bool inChord = TalkShortcut.Contains(vk);
        // Releasing Alt or a Windows key after using it only in the chord or as a mode key would
        // open a menu; the decision asks the hook to block that.
        bool blockMenuActivation =
            (inChord && _chordUsedSinceModifiersDown && IsMenuModifier(vk))
            || (_modeKeyUsed && IsMenuModifier(vk));
        var decision = new KeyDecision(TalkCommand.None, wasSwallowed, blockMenuActivation);

        switch (State)
        {
            case Phase.Held:
                // Released any part of the chord → the recording is over. A
                // recording shorter than MinHold is discarded.
                if (inChord)
                {
                    // If another chord key is still down, its release is absorbed before returning
                    // to Idle.
                    State = AnyChordKeyPressed() ? Phase.WaitRelease : Phase.Idle;
                    // With the default 250 ms, a release 180 ms after the start abandons the
                    // recording and 300 ms finishes it.
                    decision = decision with { Command = now - _heldSince >= MinHold
                        ? TalkCommand.Finish
                        : TalkCommand.Abandon };
                }
                break;
            case Phase.WaitRelease:
                // Both the chord keys and the swallowed keys must be up, so no stray key-up
                // reaches other applications.
                if (!AnyChordKeyPressed() && !AnySwallowedPressed())
                    State = Phase.Idle;
                break;
        }

        // With nothing held, all per-press state starts fresh. This also clears swallowed entries
        // whose key-ups were lost.
        if (_pressed.Count == 0)
        {
            _swallowedDown.Clear();
            _chordUsedSinceModifiersDown = false;
            _modeKeyUsed = false;
            if (State == Phase.WaitRelease)
                State = Phase.Idle;
        }
        return decision;
    }
}
