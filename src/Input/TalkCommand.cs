/*
 * Declares two input enums: the key parts a shortcut is named with, including left and right Ctrl
 * and Alt, and the talk commands.
 */
namespace LorraVia.Input;

public enum KeyPart
{
    Ctrl,
    LeftCtrl,
    RightCtrl,
    Win,
    Alt,
    LeftAlt,
    RightAlt,
    Shift,
    Other
}

public enum TalkCommand
{
    None,
    Start,
    Finish,
    Cancel,
    Abandon,
    OpenActions,
    HandsFree,
    Smart,
    Ask,
    PasteLast,
    CancelWork,
    Playtest,
    ChoiceCopy,
    ChoiceKeep
}
