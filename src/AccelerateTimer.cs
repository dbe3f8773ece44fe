/*
 * Keeps one shared instance that, once Start runs, records a byte-count baseline over all active
 * network interfaces and then measures immediately and every 3 seconds on a thread-pool timer.
 * Each measurement pings GlobalData.Instance.JdIp with a one-second timeout, works out the
 * kilobytes used since the baseline, and posts both values to the main window's DelayLabel and
 * TrafficLabel through the dispatcher. Stop disposes the timer, and the posted update checks
 * _timer, so results that arrive after Stop are dropped.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CallaRio
{
    /// <summary>
    /// 加速期间每隔几秒测量到节点（GlobalData.JdIp）的延迟和启动以来的流量，显示在主窗口
    /// while accelerating, measures the delay to the node (GlobalData.JdIp) and the traffic since start into the main window
    /// </summary>
    public class AccelerateTimer
    {
        private static readonly AccelerateTimer _instance = new AccelerateTimer();
        public static AccelerateTimer Instance => _instance;

        private const int IntervalMs = 3000;
        private Timer _timer;
        /// <summary>
        /// Baseline taken by Start, so the traffic label shows usage since acceleration began
        /// rather than since boot.
        /// </summary>
        private long _startBytes;

        private AccelerateTimer()
        {
        }

        public void Start()
        {
            // Stopping first means repeated Start calls leave a single timer and a fresh baseline.
            Stop();
            _startBytes = TotalBytes();
            // A due time of 0 makes the first measurement run at once instead of after 3 seconds.
            _timer = new Timer(_ => Measure(), null, 0, IntervalMs);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>
        /// 在后台测量一次并更新显示 / measures once in the background and updates the labels
        /// </summary>
        public void ExecutePing()
        {
            ThreadPool.QueueUserWorkItem(_ => Measure());
        }

        private void Measure()
        {
            // Stays -1 on timeout, any non-Success status or an exception, and -1 is shown as
            // "超时".
            long delay = -1;
            try
            {
                using (var ping = new Ping())
                {
                    var reply = ping.Send(GlobalData.Instance.JdIp, 1000);
                    if (reply.Status == IPStatus.Success)
                    {
                        delay = reply.RoundtripTime;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            // Example: baseline 10,485,760 bytes, now 11,534,336, so 1,048,576 / 1024 gives
            // 1024KB; a total lower than the baseline is clamped to 0.
            long kilobytes = Math.Max(0, TotalBytes() - _startBytes) / 1024;

            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                // A null _timer means Stop ran after this measurement was queued, so the labels
                // are left alone.
                if (mainWindow != null && _timer != null)
                {
                    if (mainWindow.FindName("DelayLabel") is TextBlock delayLabel)
                    {
                        delayLabel.Text = delay >= 0 ? $"{delay}ms" : "超时";
                    }
                    if (mainWindow.FindName("TrafficLabel") is TextBlock trafficLabel)
                    {
                        trafficLabel.Text = $"{kilobytes}KB";
                    }
                }
            }));
        }

        private static long TotalBytes()
        {
            try
            {
                // Counts received and sent bytes of interfaces that are Up; any failure yields 0.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .Select(n => n.GetIPv4Statistics())
                    .Sum(s => s.BytesReceived + s.BytesSent);
            }
            catch (Exception ex)
            {
                return 0;
            }
        }
    }
}
