using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Reflex.Models;

namespace App.Desktop;

/// <summary>
/// One notice in the toast stack.
/// </summary>
public sealed partial class Notice : ObservableObject
{
    /// <summary>
    /// Identity of this notice.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>
    /// The toolkit generator creates Message and Level with change notification from these fields.
    /// </summary>
    [ObservableProperty]
    private string message = Strings.Toast_Default;

    [ObservableProperty]
    private NoticeLevel level;

    /// <summary>
    /// Label for the optional action button; absent means none.
    /// </summary>
    public string? ActionText { get; init; }

    /// <summary>
    /// True when an action button should be shown.
    /// </summary>
    public bool HasAction => ActionText is not null;

    /// <summary>
    /// Click handler, set when the action is armed.
    /// </summary>
    public ICommand? ActionCommand { get; set; }
}

/// <summary>
/// Stack of auto-dismissing notices.
/// </summary>
public sealed class NoticeCenter
{
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan ActionDuration = TimeSpan.FromSeconds(8);
    /// <summary>
    /// The stack holds at most four notices; a fifth pushes out the oldest.
    /// </summary>
    private const int Max = 4;
    private readonly ObservableCollection<Notice> items = [];

    /// <summary>
    /// Visible notices, newest first.
    /// </summary>
    public ObservableCollection<Notice> Items
    {
        get => items;
    }

    /// <summary>
    /// Shows a message that auto-dismisses.
    /// </summary>
    public void Show(NoticeLevel level, string text)
    {
        Show(level, text, actionText: null, action: null);
    }

    /// <summary>
    /// Shows a message with an action; an armed action stays
    /// up longer so it can be reached.
    /// </summary>
    /// <param name="level">Severity.</param>
    /// <param name="message">Text to show.</param>
    /// <param name="actionText">Action label; null for a plain toast.</param>
    /// <param name="action">Click handler; null for a plain toast.</param>
    public void Show(
        NoticeLevel level,
        string message,
        string? actionText,
        Action? action)
    {
        // Label and handler are both required. One without the other gives a plain 4 s toast with
        // no button.
        bool armed = actionText is not null && action is not null;
        TimeSpan duration = armed ? ActionDuration : DefaultDuration;
        // ActionText stays null unless armed, so HasAction is false and no button is shown.
        Notice notice = new() { Level = level, Message = message, ActionText = armed ? actionText : null };

        if (armed)
        {
            // A click dismisses immediately and runs the action once;
            // the timer then finds the notice already gone and no-ops (and vice versa).
            bool clicked = false;
            notice.ActionCommand = new RelayCommand(
                () =>
                {
                    // Ignores clicks after the notice left the stack through its timer, overflow
                    // or a manual close.
                    if (clicked || !Items.Contains(notice))
                    {
                        return;
                    }

                    clicked = true;
                    // Removed before the action runs, so an action that throws or shows a new
                    // toast still leaves this one gone.
                    Dismiss(notice);
                    action!();
                });
        }

        // The newest goes to index 0, so trimming from the end drops the oldest.
        Items.Insert(0, notice);
        while (Items.Count > Max)
        {
            Items.RemoveAt(Items.Count - 1);
        }

        // DispatcherTimer ticks on the dispatcher of the thread that creates it, so Show belongs
        // on the UI thread that owns Items.
        DispatcherTimer timer = new(DispatcherPriority.Normal)
        {
            Interval = duration
        };
        timer.Tick += (_, _) =>
        {
            // Stopped so it fires once. A notice that is already gone makes Dismiss a no-op.
            timer.Stop();
            Dismiss(notice);
        };
        timer.Start();
    }

    /// <summary>
    /// Removes a notice early (user close).
    /// </summary>
    public void Dismiss(Notice notice)
    {
        // Remove returns false for a notice that is absent, so dismissing twice is harmless.
        _ = Items.Remove(notice);
    }
}
