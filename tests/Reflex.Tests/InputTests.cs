using App.Desktop;
using Reflex.Models;

namespace Reflex.Tests;

/// <summary>Input bindings: typed labels parsed back, the binding rules, modifier folding.</summary>
public class InputTests
{
    /// <summary>
    /// Labels are trimmed and matched without case. "VK n" and "Mouse n" take the number as the
    /// code directly.
    /// </summary>
    [Theory]
    [InlineData("F6", InputKind.Keyboard, 0x75)]
    [InlineData(" page down ", InputKind.Keyboard, 0x22)]
    [InlineData("Escape", InputKind.Keyboard, 0x1B)]
    [InlineData("Return", InputKind.Keyboard, 0x0D)]
    [InlineData("control", InputKind.Keyboard, 0x11)]
    [InlineData("Num 5", InputKind.Keyboard, 0x65)]
    [InlineData("Num *", InputKind.Keyboard, 0x6A)]
    [InlineData("q", InputKind.Keyboard, 0x51)]
    [InlineData("VK 200", InputKind.Keyboard, 200)]
    [InlineData("Mouse 4", InputKind.Mouse, 4)]
    [InlineData("Left Mouse", InputKind.Mouse, 1)]
    public void LabelsParseToTheirBindings(string text, InputKind kind, int code)
    {
        Assert.True(InputLabels.TryParseBinding(text, out InputBinding binding));
        Assert.Equal(new InputBinding(kind, code), binding);
    }

    /// <summary>
    /// "VK 255" and "Mouse 8" are refused at parse time, so the range check is in parsing as well
    /// as in IsValid.
    /// </summary>
    [Theory]
    [InlineData("VK 255")]
    [InlineData("Mouse 8")]
    [InlineData("nonsense")]
    [InlineData(null)]
    public void OtherTextIsNoBinding(string? text)
    {
        Assert.False(InputLabels.TryParseBinding(text, out _));
    }

    [Fact]
    public void MouseAndEmptyLabelsParseBack()
    {
        // Every MouseCode's display name must parse back to the same binding, so a new member
        // needs a label the parser knows.
        foreach (MouseCode code in Enum.GetValues<MouseCode>())
        {
            InputBinding binding = InputBinding.Mouse(code);
            Assert.True(InputLabels.TryParseBinding(binding.DisplayName, out InputBinding parsed));
            Assert.Equal(binding, parsed);
        }
        Assert.Equal("None", InputBinding.None.ToString());
        // A code with no label of its own, 9 here, still gets a generic text.
        Assert.Equal("Other Mouse Button", InputLabels.MouseCodeToText((MouseCode)9));
    }

    [Fact]
    public void BindingsKnowWhetherTheyAreValidAndMomentary()
    {
        Assert.True(InputBinding.Key(1).IsValid);
        Assert.False(InputBinding.Key(0).IsValid);
        Assert.False(InputBinding.Key(255).IsValid);
        Assert.False(new InputBinding(InputKind.Mouse, 8).IsValid);
        Assert.False(InputBinding.None.IsValid);
        Assert.True(InputBinding.None.IsNone);
        Assert.True(InputBinding.Mouse(MouseCode.WheelUp).IsMomentary);
        Assert.False(InputBinding.Mouse(MouseCode.XButton2).IsMomentary);
        Assert.False(InputBinding.Key(6).IsMomentary);
        // Kind is part of equality: key 1 and the left mouse button differ though both carry code
        // 1.
        Assert.NotEqual(InputBinding.Key(1), InputBinding.Mouse(MouseCode.Left));
    }

    /// <summary>
    /// Left and right sided modifiers fold onto one shared code. Any other key comes back
    /// unchanged.
    /// </summary>
    [Theory]
    [InlineData(0xA0, 0x10)]
    [InlineData(0xA2, 0x11)]
    [InlineData(0xA4, 0x12)]
    [InlineData(0x41, 0x41)]
    public void SidedModifiersFoldIntoOne(int vk, int expected)
    {
        Assert.Equal(expected, InputLabels.NormalizeModifierKey(vk));
    }
}
