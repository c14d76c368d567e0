/*
 * Page view whose code-behind only loads its markup.
 */
using System.Windows.Controls;

namespace Reflex.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage() => InitializeComponent();
}
