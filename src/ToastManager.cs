/*
 * Shows a short, self-closing notice over the main window from any thread. ShowToast queues all of
 * its work on the application dispatcher, where it builds a borderless, transparent,
 * non-activating window and places it near the bottom centre of the visible MainWindow, or in the
 * middle of the screen when there is none. An opacity animation then fades the window out and
 * closes it. ColorOf picks the background colour from the ToastType.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CallaRio
{
    /// <summary>
    /// 主窗口底部的小提示，按类型着色，几秒后淡出；可从任何线程调用
    /// a small borderless notice over the bottom of the main window, coloured by type, that fades out; safe from any thread
    /// </summary>
    public class ToastManager
    {
        /// <summary>
        /// The constructor is private, so this is the only instance.
        /// </summary>
        private static readonly ToastManager _instance = new ToastManager();
        public static ToastManager Instance => _instance;

        private ToastManager()
        {
        }

        public void ShowToast(string message, ToastType type)
        {
            // BeginInvoke returns at once; the window is built later on the dispatcher thread.
            // When Application.Current is null, the call does nothing.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // This is null when no MainWindow is open.
                    var owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    var toast = new Window
                    {
                        WindowStyle = WindowStyle.None,
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        Content = new Border
                        {
                            Background = new SolidColorBrush(ColorOf(type)),
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(20, 10, 20, 10),
                            Child = new TextBlock { Text = message, Foreground = Brushes.White, FontSize = 14 }
                        }
                    };
                    if (owner != null && owner.IsVisible)
                    {
                        toast.Owner = owner;
                        toast.WindowStartupLocation = WindowStartupLocation.Manual;
                        // Position is set on Loaded because ActualWidth and ActualHeight are known
                        // only after SizeToContent layout.
                        toast.Loaded += (s, e) =>
                        {
                            // For example, with an owner at Left 100 and width 800 and a toast 200
                            // wide, this gives Left 100 + (800 - 200) / 2 = 400. Top puts the
                            // toast's bottom edge 60 units above the owner's bottom.
                            toast.Left = owner.Left + (owner.ActualWidth - toast.ActualWidth) / 2;
                            toast.Top = owner.Top + owner.ActualHeight - toast.ActualHeight - 60;
                        };
                    }
                    else
                    {
                        toast.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    }
                    toast.Show();

                    // The toast stays fully opaque for 2.5 s, then fades to 0 over 0.5 s, so it is
                    // visible for 3 s in all.
                    var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500)) { BeginTime = TimeSpan.FromSeconds(2.5) };
                    // Closing on Completed removes the invisible window once the fade has
                    // finished.
                    fade.Completed += (s, e) => toast.Close();
                    toast.BeginAnimation(UIElement.OpacityProperty, fade);
                }
                catch (Exception ex)
                {
                }
            }));
        }

        private static Color ColorOf(ToastType type)
        {
            switch (type)
            {
                case ToastType.Success:
                    return (Color)ColorConverter.ConvertFromString("#4CAF50");
                case ToastType.Warning:
                    return (Color)ColorConverter.ConvertFromString("#FFC107");
                case ToastType.Error:
                    return (Color)ColorConverter.ConvertFromString("#E8595E");
                default:
                    // Any type not listed above, including undefined enum values, gets this
                    // colour.
                    return (Color)ColorConverter.ConvertFromString("#424242");
            }
        }
    }
}
