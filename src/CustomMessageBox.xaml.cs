/*
 * Shows a modal message dialog and returns which choice closed it. The shorter Show overloads fill
 * in a default title, the OK button set and the Information icon. They then call the four-argument
 * Show, which builds a window and sets the title, message, icon glyph and colour, and button
 * labels. It attaches the window to the main window when it can and blocks in ShowDialog. The
 * click, close-button and Escape handlers write Result before closing, and Show reads it once
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CallaRio
{
    /// <summary>
    /// Values returned by Show. None remains when the window closes by a route that never assigns
    /// Result.
    /// </summary>
    public enum CustomMessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    public enum CustomMessageBoxButton
    {
        OK,
        OKCancel,
        YesNo
    }

    public enum CustomMessageBoxIcon
    {
        Information,
        Warning,
        Error,
        Question
    }

    public partial class CustomMessageBox : Window
    {
        /// <summary>
        /// Starts as None and is written only by the handlers below, each just before it calls
        /// Close.
        /// </summary>
        public CustomMessageBoxResult Result { get; private set; }

        /// <summary>
        /// Private, so instances come only from Show, which sets up the controls before the dialog
        /// opens.
        /// </summary>
        private CustomMessageBox()
        {
            InitializeComponent();
            UIScaleManager.Instance.RegisterWindow(this);
            
            // Lets the window be dragged with a left press on any area whose control does not
            // handle the press itself.
            MouseLeftButtonDown += (sender, e) => DragMove();
        }

        public static CustomMessageBoxResult Show(string message)
        {
            return Show(message, "提示", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Information);
        }

        public static CustomMessageBoxResult Show(string message, string title)
        {
            return Show(message, title, CustomMessageBoxButton.OK, CustomMessageBoxIcon.Information);
        }

        public static CustomMessageBoxResult Show(string message, string title, CustomMessageBoxButton button)
        {
            return Show(message, title, button, CustomMessageBoxIcon.Information);
        }

        public static CustomMessageBoxResult Show(string message, string title, CustomMessageBoxButton button, CustomMessageBoxIcon icon)
        {
            var msgBox = new CustomMessageBox();

            msgBox.TitleTextBlock.Text = title;
            msgBox.MessageTextBlock.Text = message;

            // An icon value outside these four cases leaves the glyph and colour as the XAML sets
            // them.
            switch (icon)
            {
                case CustomMessageBoxIcon.Information:
                    msgBox.IconTextBlock.Text = "ℹ";
                    msgBox.IconTextBlock.Foreground = System.Windows.Media.Brushes.DeepSkyBlue;
                    break;
                case CustomMessageBoxIcon.Warning:
                    msgBox.IconTextBlock.Text = "⚠";
                    msgBox.IconTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                    break;
                case CustomMessageBoxIcon.Error:
                    msgBox.IconTextBlock.Text = "✕";
                    msgBox.IconTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                    break;
                case CustomMessageBoxIcon.Question:
                    msgBox.IconTextBlock.Text = "?";
                    msgBox.IconTextBlock.Foreground = System.Windows.Media.Brushes.LimeGreen;
                    break;
            }

            // The click handlers match on the labels set here, so a label changed here must also
            // be changed there. For example, YesNo writes 是, and a click on it then yields Yes.
            switch (button)
            {
                case CustomMessageBoxButton.OK:
                    msgBox.PositiveButton.Content = "确定";
                    // Only PositiveButton is reachable here, but the ✕ button and Escape still
                    // report Cancel.
                    msgBox.NegativeButton.Visibility = Visibility.Collapsed;
                    break;
                case CustomMessageBoxButton.OKCancel:
                    msgBox.PositiveButton.Content = "确定";
                    msgBox.NegativeButton.Content = "取消";
                    msgBox.NegativeButton.Visibility = Visibility.Visible;
                    break;
                case CustomMessageBoxButton.YesNo:
                    msgBox.PositiveButton.Content = "是";
                    msgBox.NegativeButton.Content = "否";
                    msgBox.NegativeButton.Visibility = Visibility.Visible;
                    break;
            }

            // Owner is set only when a main window exists and has loaded. Otherwise the dialog
            // opens with no owner.
            if (Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded)
            {
                msgBox.Owner = Application.Current.MainWindow;
            }

            // Blocks until a handler closes the window, then returns the Result that handler
            // stored.
            msgBox.ShowDialog();
            return msgBox.Result;
        }

        private void PositiveButton_Click(object sender, RoutedEventArgs e)
        {
            // The result comes from the label text, not from the button set passed to Show. 确定
            // gives OK, 是 gives Yes, and any other label falls back to OK.
            switch (PositiveButton.Content.ToString())
            {
                case "确定":
                    Result = CustomMessageBoxResult.OK;
                    break;
                case "是":
                    Result = CustomMessageBoxResult.Yes;
                    break;
                default:
                    Result = CustomMessageBoxResult.OK;
                    break;
            }
            Close();
        }

        private void NegativeButton_Click(object sender, RoutedEventArgs e)
        {
            // Same label matching as PositiveButton. Any other label counts as Cancel.
            switch (NegativeButton.Content.ToString())
            {
                case "取消":
                    Result = CustomMessageBoxResult.Cancel;
                    break;
                case "否":
                    Result = CustomMessageBoxResult.No;
                    break;
                default:
                    Result = CustomMessageBoxResult.Cancel;
                    break;
            }
            Close();
        }

        /// <summary>
        /// The title close button counts as Cancel in every button set, so a YesNo box closed this
        /// way returns Cancel rather than No.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Result = CustomMessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// Escape maps to Cancel, as the close button does. The event still reaches the base
        /// handler after Close has been called.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Result = CustomMessageBoxResult.Cancel;
                Close();
            }
            base.OnKeyDown(e);
        }
    }
}
