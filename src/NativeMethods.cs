using System;
using System.Diagnostics;

namespace CallaRio
{
    /// <summary>
    /// MainWindow.xaml.cs 以 using static 引入 / imported by MainWindow.xaml.cs through using static
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// 记录日志，与 PipeListener 的写法相同 / logs the way PipeListener does
        /// </summary>
        public static void Log(string message)
        {
            Debug.WriteLine($"[CallaRio] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}");
        }
    }

    public static class ProcessMonitor
    {
        public static bool IsProcessRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }
    }
}
