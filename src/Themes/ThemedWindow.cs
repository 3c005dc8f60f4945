/*
 * A base window that gives the app's windows a shared theme, icon and keyboard handling. It
 * applies a dark title bar and cloaks the window when its handle is created. It uncloaks once the
 * content first renders, then applies the themed icon, activates the window and focuses the
 * control a subclass names. While the window is open it re-applies the icon on every theme change.
 * Ctrl+T toggles the theme, Escape calls the overridable OnEscapePressed, and Ctrl+Tab cycles a
 * subclass-assigned TabControl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using MaintenanceWorker.Services;

namespace MaintenanceWorker;

public class ThemedWindow : Window
{
    private TabControl? _tabControl;

    /// <summary>
    /// The setter takes tab headers out of Tab navigation, but only for items present at
    /// assignment.
    /// </summary>
    protected TabControl? TabControl
    {
        get => _tabControl;
        set
        {
            _tabControl = value;
            if (_tabControl != null)
            {
                foreach (TabItem item in _tabControl.Items)
                    item.IsTabStop = false;
            }
        }
    }

    protected virtual UIElement? InitialFocusControl => null;

    public ThemedWindow()
    {
        // A resource reference, unlike a fixed brush, follows the brush when the theme's resources
        // are replaced.
        SetResourceReference(BackgroundProperty, "PanelBackgroundBrush");
        var iconImage = new BitmapImage();
        iconImage.BeginInit();
        iconImage.UriSource = new Uri("pack://application:,,,/Resources/MW.ico");
        // Decodes the icon at 48 pixels wide rather than its largest frame.
        iconImage.DecodePixelWidth = 48;
        iconImage.EndInit();
        Icon = iconImage;

        SourceInitialized += (_, _) =>
        {
            ThemeManager.ApplyDarkTitleBar(this);
            // Cloaking hides the window until ContentRendered uncloaks it, so the first frame
            // appears already themed.
            ThemeManager.SetDwmCloak(this, true);
        };
        ContentRendered += (_, _) =>
        {
            ThemeManager.SetDwmCloak(this, false);
            IconThemeHelper.ApplyToWindow(this);
            Activate();
            InitialFocusControl?.Focus();
        };

        // Live-update window icon if theme changes while window is open
        EventHandler onThemeChanged = (_, _) => IconThemeHelper.ApplyToWindow(this);
        ThemeManager.Instance.ThemeChanged += onThemeChanged;
        // Unsubscribing on Closed stops the long-lived ThemeManager from keeping closed windows
        // referenced.
        Closed += (_, _) => ThemeManager.Instance.ThemeChanged -= onThemeChanged;

        PreviewKeyDown += ThemedWindow_PreviewKeyDown;
    }

    private void ThemedWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Requires exactly Ctrl, so Ctrl+Shift+T is ignored, unlike the Tab check below, which
        // allows extra modifiers.
        if (e.Key == System.Windows.Input.Key.T &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            var next = App.Settings.Theme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
            App.ApplyTheme(next);
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Escape)
        {
            OnEscapePressed();
            e.Handled = true;
            return;
        }

        if (e.Key == System.Windows.Input.Key.Tab &&
            System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) &&
            _tabControl != null)
        {
            bool shift = System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift);
            int count = _tabControl.Items.Count;
            int next = _tabControl.SelectedIndex;
            // Wraps in both directions: with 3 tabs, index 2 goes forward to 0, and index 0 with
            // Shift goes back to (0 - 1 + 3) % 3 = 2.
            next = shift ? (next - 1 + count) % count : (next + 1) % count;
            _tabControl.SelectedIndex = next;
            e.Handled = true;
        }
    }

    protected virtual void OnEscapePressed()
    {
        // For a window shown with ShowDialog, this closes it and makes ShowDialog return false.
        DialogResult = false;
    }
}
