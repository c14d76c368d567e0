using Reflex.Input.Native;
using Reflex.Models;

namespace App.Desktop;

/// <summary>
/// Records the first key or mouse button that goes down, by polling the key state.
/// </summary>
public sealed class BindingRecorder
{
    private const int PollMs = 5;
    private volatile CancellationTokenSource? recording;

    /// <summary>
    /// True while a recording is running.
    /// </summary>
    public bool IsRecording => recording is not null;

    /// <summary>
    /// Returns the first key or button pressed after the call; keys already held don't count. Null
    /// on timeout, on Cancel or when <paramref name="token"/> is cancelled.
    /// </summary>
    public async Task<InputBinding?> RecordAsync(TimeSpan timeout, CancellationToken token)
    {
        using var run = CancellationTokenSource.CreateLinkedTokenSource(token);
        run.CancelAfter(timeout);
        recording = run;
        try
        {
            var held = new bool[256];
            for (int vk = 1; vk < held.Length; vk++)
            {
                held[vk] = IsDown(vk);
            }

            while (true)
            {
                await Task.Delay(PollMs, run.Token).ConfigureAwait(false);
                for (int vk = 1; vk < held.Length; vk++)
                {
                    bool down = IsDown(vk);
                    if (down && !held[vk])
                    {
                        return ToBinding(vk);
                    }

                    held[vk] = down;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            recording = null;
        }
    }

    /// <summary>
    /// Ends a running recording with null.
    /// </summary>
    public void Cancel()
    {
        try
        {
            recording?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // the recording ended meanwhile
        }
    }

    private static bool IsDown(int vk) => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;

    private static InputBinding ToBinding(int vk) => vk switch
    {
        NativeConstants.VK_LBUTTON => InputBinding.Mouse(MouseCode.Left),
        NativeConstants.VK_RBUTTON => InputBinding.Mouse(MouseCode.Right),
        NativeConstants.VK_MBUTTON => InputBinding.Mouse(MouseCode.Middle),
        NativeConstants.VK_XBUTTON1 => InputBinding.Mouse(MouseCode.XButton1),
        NativeConstants.VK_XBUTTON2 => InputBinding.Mouse(MouseCode.XButton2),
        _ => InputBinding.Key(InputLabels.NormalizeModifierKey(vk)),
    };
}
