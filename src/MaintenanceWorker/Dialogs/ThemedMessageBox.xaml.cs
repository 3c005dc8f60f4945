/*
 * A modal themed dialog that stands in for the standard message box. Each static Show builds a
 * dialog, shows it with ShowDialog and returns Result once it closes. The constructor relabels the
 * primary button and reveals the No and Cancel buttons to suit the requested MessageBoxButton
 * value. It also presets Result to the answer for closing without a button. A button click
 * overwrites Result before closing, while Escape only closes, so the preset answer stands instead
 * of the base window's DialogResult handling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MaintenanceWorker;

public partial class ThemedMessageBox : ThemedWindow
{
    /// <summary>
    /// True for YesNo and YesNoCancel, so the primary button reports Yes rather than OK.
    /// </summary>
    private readonly bool _isYesNo;
    private readonly bool _hasCancel;

    public MessageBoxResult Result { get; private set; } = MessageBoxResult.OK;

    protected override UIElement InitialFocusControl => OkBtn;

    private ThemedMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon,
        bool monospace = false)
    {
        InitializeComponent();
        Title = caption;
        MessageText.Text = message;
        if (monospace)
            MessageText.FontFamily = new FontFamily("Consolas");

        _isYesNo = buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel;
        _hasCancel = buttons == MessageBoxButton.OKCancel || buttons == MessageBoxButton.YesNoCancel;
        // Odgovor za Escape i zatvaranje prozora (X) bez gumba, ne potvrda
        Result = _hasCancel ? MessageBoxResult.Cancel : _isYesNo ? MessageBoxResult.No : MessageBoxResult.OK;

        // A plain OK box matches no branch and keeps the primary button's markup content with No
        // and Cancel left as they are; for example, YesNoCancel shows Da, No and Cancel, and
        // dismissing it without a button gives Cancel.
        if (buttons == MessageBoxButton.OKCancel)
        {
            OkBtn.Content = "U redu";
            CancelBtn.Visibility = Visibility.Visible;
        }
        else if (buttons == MessageBoxButton.YesNo)
        {
            OkBtn.Content = "Da";
            NoBtn.Visibility = Visibility.Visible;
        }
        else if (buttons == MessageBoxButton.YesNoCancel)
        {
            OkBtn.Content = "Da";
            NoBtn.Visibility = Visibility.Visible;
            CancelBtn.Visibility = Visibility.Visible;
        }

        // Made visible first because SetIcon collapses it again when the icon value has no image.
        IconImage.Visibility = Visibility.Visible;
        SetIcon(icon);
    }

    /// <summary>
    /// Shows without an owner and always in the normal font.
    /// </summary>
    public static MessageBoxResult Show(string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None)
    {
        var dlg = new ThemedMessageBox(message, caption, buttons, icon);
        dlg.ShowDialog();
        return dlg.Result;
    }

    /// <summary>
    /// Owner may be null, which leaves the dialog ownerless.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string message, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        bool monospace = false)
    {
        var dlg = new ThemedMessageBox(message, caption, buttons, icon, monospace) { Owner = owner };
        dlg.ShowDialog();
        return dlg.Result;
    }

    private void SetIcon(MessageBoxImage icon)
    {
        // None and any value not listed map to null, which hides the icon.
        var iconFile = icon switch
        {
            MessageBoxImage.Error => "msg_error",
            MessageBoxImage.Question => "msg_question",
            MessageBoxImage.Warning => "msg_warning",
            MessageBoxImage.Information => "msg_information",
            _ => null
        };

        if (iconFile != null)
        {
            var source = new BitmapImage(new Uri($"pack://application:,,,/Resources/{iconFile}.ico"));
            // Freezing makes the bitmap read-only once loaded.
            source.Freeze();
            IconImage.Source = source;
        }
        else
        {
            IconImage.Visibility = Visibility.Collapsed;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With YesNo the primary button reads Da and returns Yes; with OK or OKCancel it returns
        // OK.
        Result = _isYesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
        Close();
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.No;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Cancel;
        Close();
    }

    // Result već drži odgovor za Escape (postavljen u konstruktoru, isti kao za X)
    protected override void OnEscapePressed() => Close();
}
