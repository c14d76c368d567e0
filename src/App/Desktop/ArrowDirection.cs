namespace App.Desktop;

/// <summary>
/// Which way a detected arrow marker points; None when the shape is no arrow.
/// </summary>
public enum ArrowDirection
{
    None,
    ArrowLeft,
    ArrowRight,
    ArrowUp,
    ArrowDown
}

/// <summary>
/// The arrow key an arrow preview mark stands for.
/// </summary>
public enum ArrowKey
{
    Left,
    Right,
    Up,
    Down
}

/// <summary>
/// One mark drawn over the autopilot preview: its kind ("zone", "perfect", "marker", "aim",
/// "ring", "arrow"), its box, and a value (the ring's fill, or the arrow's key).
/// </summary>
public sealed record PreviewMarkData(string Kind, double X, double Y, double W, double H, double Value);
