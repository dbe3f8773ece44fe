/*
 * A singleton polls on a System.Threading.Timer every 5000 ms, starting at once, and reports which
 * configured game executables currently have running processes. StartMonitoring disposes any
 * earlier timer before creating a new one, and StopMonitoring disposes it, so at most one poll
 * loop runs. The callback is invoked on a thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CallaRio.Models
{
    /// <summary>
    /// 加速期间每隔几秒查找游戏进程（GlobalData.GameExe、GameExe2），把找到的进程名交给回调
    /// while accelerating, looks every few seconds for the game's processes and hands the names found to the callback
    /// </summary>
    public class ProcessManager
    {
        private static readonly ProcessManager _instance = new ProcessManager();
        public static ProcessManager Instance => _instance;

        private const int IntervalMs = 5000;
        private Timer _timer;

        private ProcessManager()
        {
        }

        public void StartMonitoring(Action<IEnumerable<string>> onProcesses)
        {
            StopMonitoring();
            _timer = new Timer(_ =>
            {
                try
                {
                    // Blank entries are dropped, and each name is trimmed and reduced to the file
                    // name without directory or extension, because GetProcessesByName matches bare
                    // process names; for example "C:\Games\foo.exe" becomes "foo".
                    var names = new[] { GlobalData.Instance.GameExe, GlobalData.Instance.GameExe2 }
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Select(n => Path.GetFileNameWithoutExtension(n.Trim()));
                    var found = names.Where(n => Process.GetProcessesByName(n).Length > 0).ToList();
                    // The callback is skipped when nothing is running, so it never receives an
                    // empty list.
                    if (found.Count > 0)
                    {
                        onProcesses(found);
                    }
                }
                catch (Exception ex)
                {
                }
            }, null, 0, IntervalMs);
        }

        public void StopMonitoring()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
