namespace Reflex.Localization;

public static partial class Loc
{
    /// <summary>
    /// The input label texts. The Input* entries passed to T, F or En are language-file keys; the
    /// InputKey* names, the prefixes and the aliases are shown and parsed as they are.
    /// </summary>
    public static class Keys
    {
        public const string InputNoneBinding = "input.none_binding";
        public const string InputUnknownInput = "input.unknown_input";
        /// <summary>Takes {code}; its text begins with <see cref="InputVkPrefix"/> so it parses back.</summary>
        public const string InputVirtualCode = "input.virtual_code";
        public const string InputMouseLeft = "input.mouse_left";
        public const string InputMouseRight = "input.mouse_right";
        public const string InputMouseMiddle = "input.mouse_middle";
        public const string InputMouseX1 = "input.mouse_x1";
        public const string InputMouseX2 = "input.mouse_x2";
        public const string InputMouseWheelUp = "input.mouse_wheel_up";
        public const string InputMouseWheelDown = "input.mouse_wheel_down";
        public const string InputMouseOther = "input.mouse_other";
        /// <summary>Takes {digit}.</summary>
        public const string InputNumPadFormat = "input.numpad_format";
        /// <summary>Takes {number}, 1 to 24.</summary>
        public const string InputFunctionKeyFormat = "input.function_key_format";

        public const string InputKeyBackspace = "Backspace";
        public const string InputKeyTab = "Tab";
        public const string InputKeyEnter = "Enter";
        public const string InputKeyShift = "Shift";
        public const string InputKeyCtrl = "Ctrl";
        public const string InputKeyAlt = "Alt";
        public const string InputKeyPause = "Pause";
        public const string InputKeyCapsLock = "Caps Lock";
        public const string InputKeyEsc = "Esc";
        public const string InputKeySpace = "Space";
        public const string InputKeyPageUp = "Page Up";
        public const string InputKeyPageDown = "Page Down";
        public const string InputKeyEnd = "End";
        public const string InputKeyHome = "Home";
        public const string InputKeyLeft = "Left";
        public const string InputKeyUp = "Up";
        public const string InputKeyRight = "Right";
        public const string InputKeyDown = "Down";
        public const string InputKeyPrintScreen = "Print Screen";
        public const string InputKeyInsert = "Insert";
        public const string InputKeyDelete = "Delete";
        public const string InputKeyLeftWin = "Left Win";
        public const string InputKeyRightWin = "Right Win";
        public const string InputKeyMenu = "Menu";
        public const string InputKeyNumPadMultiply = "Num *";
        public const string InputKeyNumPadAdd = "Num +";
        public const string InputKeyNumPadSubtract = "Num -";
        public const string InputKeyNumPadDecimal = "Num .";
        public const string InputKeyNumPadDivide = "Num /";
        public const string InputKeyNumLock = "Num Lock";
        public const string InputKeyScrollLock = "Scroll Lock";
        public const string InputKeySemicolon = ";";
        public const string InputKeyEquals = "=";
        public const string InputKeyComma = ",";
        public const string InputKeyMinus = "-";
        public const string InputKeyPeriod = ".";
        public const string InputKeySlash = "/";
        public const string InputKeyBackquote = "`";
        public const string InputKeyOemLeftBracket = "[";
        public const string InputKeyOemBackslash = "\\";
        public const string InputKeyOemRightBracket = "]";
        public const string InputKeyOemQuote = "'";

        public const string InputNumPadPrefix = "Num ";
        public const string InputAliasEscape = "Escape";
        public const string InputAliasEnter = "Return";
        public const string InputAliasCtrl = "Control";
        /// <summary>Exactly 3 characters: TryParseBinding skips 3 before the number.</summary>
        public const string InputVkPrefix = "VK ";
        /// <summary>Exactly 6 characters: TryParseBinding skips 6 before the number.</summary>
        public const string InputMousePrefix = "Mouse ";
    }
}
