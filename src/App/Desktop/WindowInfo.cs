/*
 * Holds one window match: a process name, a name, three flags, and an init-only process id and
 * window handle, plus a shared empty instance. ToString calls PrintMembers to fill the braces, so
 * the text lists every member, Pid and Window included.
 */
using System.Text;

namespace App.Desktop;

/// <summary>Roblox process / game-window match</summary>
public sealed record WindowInfo(string Process, bool IsGame, string Name, bool IsPulse, bool IsRoblox)
{
    /// <summary>
    /// Pid and Window stay 0 here. Records compare every property, so an instance with empty
    /// strings and false flags but a nonzero Pid or Window is not equal to None.
    /// </summary>
    public static readonly WindowInfo None = new(string.Empty, false, string.Empty, false, false);

    /// <summary>
    /// Not a constructor parameter, so it is set only through an object initializer or a
    /// with-expression.
    /// </summary>
    public uint Pid { get; init; }

    public nint Window { get; init; }

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(nameof(WindowInfo));
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always precedes the closing brace, as in
        // "... Window = 0 }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Appends positional members first, then Pid and Window, joined by ", " with no trailing
    /// separator.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(nameof(Process));
        builder.Append(" = ");
        builder.Append(Process);
        builder.Append(", ");
        builder.Append(nameof(IsGame));
        builder.Append(" = ");
        // Booleans print as "True" or "False".
        builder.Append(IsGame.ToString());
        builder.Append(", ");
        builder.Append(nameof(Name));
        builder.Append(" = ");
        builder.Append(Name);
        builder.Append(", ");
        builder.Append(nameof(IsPulse));
        builder.Append(" = ");
        builder.Append(IsPulse.ToString());
        builder.Append(", ");
        builder.Append(nameof(IsRoblox));
        builder.Append(" = ");
        builder.Append(IsRoblox.ToString());
        builder.Append(", ");
        builder.Append(nameof(Pid));
        builder.Append(" = ");
        builder.Append(Pid.ToString());
        builder.Append(", ");
        builder.Append(nameof(Window));
        builder.Append(" = ");
        builder.Append(Window.ToString());
        return true;
    }
}
