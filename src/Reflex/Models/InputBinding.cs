using System.Text.Json.Serialization;
using App.Desktop;

namespace Reflex.Models;

/// <summary>
/// One bindable trigger input. <see cref="Code"/> is a keyboard virtual-key value for a keyboard
/// binding, or a <see cref="MouseCode"/> for a mouse binding. <see cref="InputKind.None"/> means
/// nothing is bound.
/// </summary>
public readonly record struct InputBinding(InputKind Kind, int Code)
{
    /// <summary>Sentinel: nothing is bound to this control.</summary>
    public static InputBinding None => default;

    /// <summary>A keyboard binding for <paramref name="virtualKey"/> (a Win32 virtual-key value).</summary>
    public static InputBinding Key(int virtualKey) => new(InputKind.Keyboard, virtualKey);

    /// <summary>A mouse binding for <paramref name="code"/>.</summary>
    public static InputBinding Mouse(MouseCode code) => new(InputKind.Mouse, (int)code);

    /// <summary>True when nothing is bound (<see cref="Kind"/> == <see cref="InputKind.None"/>).</summary>
    [JsonIgnore]
    public bool IsNone => Kind == InputKind.None;

    /// <summary>True for the two momentary mouse codes (the wheel); every other binding is not momentary.</summary>
    [JsonIgnore]
    public bool IsMomentary => Kind == InputKind.Mouse && Code is (int)MouseCode.WheelUp or (int)MouseCode.WheelDown;

    /// <summary>True when this is a well-formed binding (keyboard/mouse with a usable code); rejects
    /// every other kind and an unknown mouse code.</summary>
    [JsonIgnore]
    public bool IsValid => Kind switch
    {
        InputKind.Keyboard => Code is > 0 and < 255,
        InputKind.Mouse => Enum.IsDefined(typeof(MouseCode), Code),
        _ => false
    };

    /// <summary>The friendly label shown for this binding.</summary>
    [JsonIgnore]
    public string DisplayName => InputLabels.ToDisplayText(this);

    /// <summary>
    /// This replaces the generated record listing, so interpolation and default list display show
    /// the friendly label. Equality still compares only Kind and Code, the two stored fields. So a
    /// keyboard and a mouse binding with the same number differ, while two keyboard bindings for
    /// one key are equal.
    /// </summary>
    public override string ToString() => DisplayName;
}
