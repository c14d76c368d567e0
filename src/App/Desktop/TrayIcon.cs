using System.Drawing;
using System.Windows.Forms;
using Resources;

namespace App.Desktop;

public sealed class TrayIcon : IDisposable 
{
    private readonly NotifyIcon notifyIcon;
    
    public event Action? OpenRequested;
    
    public event Action? StopRequested;
    
    public event Action? QuitRequested;
    
    public TrayIcon () 
    {
        notifyIcon = new NotifyIcon
                     {
                         Text = StringTable.GetCachedString77 (),
                         Visible = true
                     };
        
        // A missing or unreadable icon resource leaves the tray entry without a custom icon rather
        // than failing construction.
        try 
        {
            var iconStream = System.Windows.Application.GetResourceStream (new Uri (StringTable.GetCachedString132 ()))
                             ?.Stream;
            
            if (iconStream != null) 
            {
                using (iconStream) 
                    notifyIcon.Icon = new Icon (iconStream);
                
            }
        }
        catch { }
        
        var menu = new ContextMenuStrip ();
        menu.Items.Add (StringTable.GetCachedString133 (), null, OnOpenClick);
        menu.Items.Add (StringTable.GetCachedString134 (), null, OnStopClick);
        menu.Items.Add (new ToolStripSeparator ());
        menu.Items.Add (StringTable.GetCachedString135 (), null, OnQuitClick);
        notifyIcon.ContextMenuStrip = menu;
        notifyIcon.DoubleClick += OnDoubleClick;
    }
    
    public void ShowBalloon (string message) 
    {
        try { notifyIcon.ShowBalloonTip (3000, StringTable.GetCachedString77 (), message, ToolTipIcon.None); }
        catch { }
    }
    
    public void Dispose () 
    {
        // Hiding first removes the icon from the tray at once, instead of leaving it until the
        // mouse passes over it.
        notifyIcon.Visible = false;
        notifyIcon.Dispose ();
    }
    
    private void OnOpenClick (object? sender, EventArgs e) => OpenRequested?.Invoke ();
    private void OnStopClick (object? sender, EventArgs e) => StopRequested?.Invoke ();
    private void OnQuitClick (object? sender, EventArgs e) => QuitRequested?.Invoke ();
    private void OnDoubleClick (object? sender, EventArgs e) => OpenRequested?.Invoke ();
}
