namespace Reflex.Models;

/// <summary>What an <see cref="InputBinding"/> is bound to; None (the default) is nothing.</summary>
public enum InputKind
{
    None,
    Keyboard,
    Mouse
}

/// <summary>The mouse inputs a binding can name. WheelUp and WheelDown are momentary.</summary>
public enum MouseCode
{
    Left = 1,
    Right,
    Middle,
    XButton1,
    XButton2,
    WheelUp,
    WheelDown
}
