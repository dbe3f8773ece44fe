/*
 * Undoes a started acceleration in two independent parts. The UI part is posted to the dispatcher
 * and resets the timer, state and start button, while the returned Task shuts down monitoring, the
 * core and the delay timer on the thread pool and then clears the flags. Nothing orders the two
 * parts against each other.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CallaRio.Models;

namespace CallaRio
{
    /// <summary>
    /// 撤销加速启动所做的事 / undoes what starting acceleration did
    /// </summary>
    public static class AccelerationStopHandler
    {
        public static Task StopAcceleration()
        {
            // 在UI线程上复位计时器、状态与加速按钮，如按钮自己的停止分支
            // back on the UI thread: the running timer, the state and the button, as the button's own stop branch leaves them
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    GlobalData.Instance.AccelerationTimer?.Stop();
                    GlobalData.Instance.AccelerationTimer = null;
                    // NotStarted plus the "开始加速" text puts the start button back on its start
                    // branch, which is chosen by that text.
                    GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                    var button = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault()?.AccelerateButton;
                    if (button != null)
                    {
                        button.Content = "开始加速";
                        // When the template has no progressBar part, only the text is reset.
                        if (button.Template.FindName("progressBar", button) is Border progressBar)
                        {
                            progressBar.BeginAnimation(FrameworkElement.WidthProperty, null);
                            progressBar.Width = 0;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }));
            // The flags are cleared last, so IsAccelerationActive stays true until every stop call
            // has returned; if one throws, the later steps are skipped and the exception is stored
            // in the Task.
            return Task.Run(() =>
            {
                ProcessManager.Instance.StopMonitoring();
                AccelerateCore.StopAll();
                AccelerateTimer.Instance.Stop();
                GlobalData.Instance.IsAccelerationActive = false;
                GlobalData.Instance.ModeOneAccelerationSuccess = 0;
            });
        }
    }
}
