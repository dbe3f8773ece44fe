/*
 * A singleton keeps the countdown in the Hours, Minutes and Seconds strings of
 * GlobalData.TimeDisplay and reads them back on each tick instead of holding its own count. Start
 * and Stop marshal onto the application dispatcher with a synchronous Invoke, so either can be
 * called from any thread. The DispatcherTimer constructor used here starts the timer immediately.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CallaRio
{
    /// <summary>
    /// 计时期间每秒把 GlobalData.TimeDisplay 减一秒，到零停止；在界面线程上计时（也会从套接字线程启动）
    /// counts GlobalData.TimeDisplay down once a second while the billing timer runs and stops at zero; ticks on the UI dispatcher
    /// </summary>
    public class TimeDisplayTimer
    {
        private static readonly TimeDisplayTimer _instance = new TimeDisplayTimer();
        public static TimeDisplayTimer Instance => _instance;

        private DispatcherTimer _timer;

        private TimeDisplayTimer()
        {
        }

        public void Start()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _timer?.Stop();
                // Any running timer is stopped first, so a second Start does not leave two timers
                // ticking.
                _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, Tick, Application.Current.Dispatcher);
            });
        }

        /// <summary>
        /// 停止并重置为0 / stops and sets the display to zero
        /// </summary>
        public void Stop()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _timer?.Stop();
                _timer = null;
                Show(0);
            });
        }

        private void Tick(object sender, EventArgs e)
        {
            var display = GlobalData.Instance.TimeDisplay;
            int.TryParse(display.Hours, out int hours);
            int.TryParse(display.Minutes, out int minutes);
            int.TryParse(display.Seconds, out int seconds);
            // Fields that fail to parse count as 0. For example, 0001:00:05 gives 3600 + 0 + 5 - 1
            // = 3604.
            int remaining = hours * 3600 + minutes * 60 + seconds - 1;
            // Reaching zero stops the timer, and the value shown is clamped to 0.
            if (remaining <= 0)
            {
                _timer?.Stop();
                _timer = null;
            }
            Show(Math.Max(0, remaining));
        }

        private static void Show(int totalSeconds)
        {
            var display = GlobalData.Instance.TimeDisplay;
            // Hours is padded to four digits, so 3604 shows as 0001, 00 and 04.
            display.Hours = (totalSeconds / 3600).ToString("D4");
            display.Minutes = (totalSeconds % 3600 / 60).ToString("D2");
            display.Seconds = (totalSeconds % 60).ToString("D2");
        }
    }
}
