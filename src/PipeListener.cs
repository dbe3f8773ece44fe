/*
 * Runs a named-pipe server on a background task that serves one client at a time. For each
 * connection it reads one line and runs it on the WPF UI thread, where text commands show, hide or
 * minimize the main window or shut the application down. Start creates a cancellation source and
 * launches the loop. Stop cancels it, waits up to five seconds, then releases the source and the
 * task. Dispose calls Stop once. Status and error messages go to debug output and to the
 * OnStatusChanged and OnError events, which fire on whichever thread logged them, the listener's
 * pool thread or the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace CallaRio
{
    /// <summary>
    /// 命名管道监听器，用于接收来自外部进程的命令
    /// </summary>
    public class PipeListener : IDisposable
    {
        #region 私有字段

        /// <summary>
        /// Name given to every NamedPipeServerStream the loop creates; fixed for the listener's
        /// lifetime.
        /// </summary>
        private readonly string _pipeName;
        /// <summary>
        /// Every received command is run through this dispatcher, so the window calls happen on the
        /// thread that owns the windows.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _uiDispatcher;
        /// <summary>
        /// Start creates a new one each time, and CleanupResources disposes and clears it at the
        /// end of Stop. Its token interrupts both the wait for a connection and a command still
        /// queued on the UI thread.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task _listenerTask;
        /// <summary>
        /// Read by the loop on the background task as well as by Start and Stop. The loop exits
        /// once it is false, and the access-error branch clears it from inside the loop.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// Set only by Dispose(true). After that Start throws, while Stop only reports that nothing
        /// is running.
        /// </summary>
        private bool _disposed = false;

        #endregion

        #region Windows API 导入

        /// <summary>
        /// These Win32 calls back up the WPF calls in ShowMainWindow when raising and focusing the
        /// native window.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Standard ShowWindow command values: SW_RESTORE restores a minimized window, and SW_SHOW
        /// shows it in its current size and position.
        /// </summary>
        private const int SW_RESTORE = 9;
        private const int SW_SHOW = 5;

        #endregion

        #region 事件

        /// <summary>
        /// 当接收到管道命令时触发
        /// </summary>
        public event Action<string> OnCommandReceived;

        /// <summary>
        /// 当发生错误时触发
        /// </summary>
        public event Action<string> OnError;

        /// <summary>
        /// 当监听器状态改变时触发
        /// </summary>
        public event Action<string> OnStatusChanged;

        #endregion

        #region 构造函数

        /// <summary>
        /// 初始化管道监听器
        /// </summary>
        /// <param name="pipeName">管道名称</param>
        /// <param name="uiDispatcher">UI线程调度器</param>
        public PipeListener(string pipeName, System.Windows.Threading.Dispatcher uiDispatcher)
        {
            // Both arguments are required; a null throws before anything is logged.
            _pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
            _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));

            // No handler can be attached yet while the constructor runs, so this message reaches
            // only debug output.
            LogStatus($"管道监听器已创建，管道名称: {_pipeName}");
        }

        #endregion

        #region 公共方法

        /// <summary>
        /// 启动管道监听器
        /// </summary>
        public void Start()
        {
            // A disposed listener cannot be restarted.
            if (_disposed)
                throw new ObjectDisposedException(nameof(PipeListener));

            // A second Start while running only logs, so at most one loop task is started per
            // running period.
            if (_isRunning)
            {
                LogStatus("管道监听器已在运行中");
                return;
            }

            try
            {
                // Set before the task starts, because the loop condition checks this flag and
                // would exit at once if it were still false.
                _isRunning = true;
                _cancellationTokenSource = new CancellationTokenSource();

                // Task.Run runs the loop on the thread pool, so Start returns at once. The task is
                // kept so Stop can wait for it.
                _listenerTask = Task.Run(async () => await ListenAsync(_cancellationTokenSource.Token));

                LogStatus("管道监听器已启动");
            }
            catch (Exception ex)
            {
                // Clears the flag so a later Start can try again, then rethrows to the caller.
                _isRunning = false;
                LogError($"启动管道监听器失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 停止管道监听器
        /// </summary>
        public void Stop()
        {
            // Stop on a listener that is not running only logs and leaves the token source and
            // task untouched.
            if (!_isRunning)
            {
                LogStatus("管道监听器未运行");
                return;
            }

            try
            {
                // Clearing the flag and cancelling the token both end the loop. The token
                // interrupts a pending WaitForConnectionAsync and aborts a command still queued on
                // the UI thread.
                _isRunning = false;
                _cancellationTokenSource?.Cancel();

                LogStatus("正在停止管道监听器...");

                // 等待监听任务完成，最多等待5秒
                if (_listenerTask != null && !_listenerTask.Wait(TimeSpan.FromSeconds(5)))
                {
                    // On timeout the task keeps running; CleanupResources still runs and leaves
                    // that task undisposed.
                    LogError("管道监听器停止超时");
                }
                else
                {
                    LogStatus("管道监听器已成功停止");
                }
            }
            catch (AggregateException ex)
            {
                // Task.Wait wraps an exception that escaped the loop in an AggregateException;
                // Flatten unwraps any nested ones for the message.
                LogError($"停止管道监听器时发生聚合异常: {ex.Flatten().Message}");
            }
            catch (Exception ex)
            {
                LogError($"停止管道监听器时发生异常: {ex.Message}");
            }
            finally
            {
                // Runs whether the wait succeeded, timed out or threw, so the next Start always
                // begins with a fresh source and task.
                CleanupResources();
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        private void CleanupResources()
        {
            // Failures here are logged rather than thrown, since this runs from Stop's finally
            // block.
            try
            {
                _cancellationTokenSource?.Dispose();
                // A task may be disposed only once it has finished; one that outlived the wait
                // ends by itself, as its token is cancelled.
                if (_listenerTask != null && _listenerTask.IsCompleted)
                {
                    _listenerTask.Dispose();
                }

                // Clearing both fields lets Stop's null checks and a later Start treat the
                // listener as fresh.
                _cancellationTokenSource = null;
                _listenerTask = null;
            }
            catch (Exception ex)
            {
                LogError($"清理资源时发生异常: {ex.Message}");
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 异步监听管道消息
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        private async Task ListenAsync(CancellationToken cancellationToken)
        {
            LogStatus("开始监听管道连接");

            // Each pass serves exactly one connection: create a server, wait, read one line, run
            // it, disconnect and dispose. The loop ends when the token is cancelled, the flag is
            // cleared, an OperationCanceledException is caught or an access error occurs.
            while (!cancellationToken.IsCancellationRequested && _isRunning)
            {
                // Declared outside the try so the finally block can dispose whatever was created,
                // even when the wait or the read fails.
                NamedPipeServerStream pipeServer = null;
                try
                {
                    // 创建一个新的NamedPipeServerStream用于每次连接
                    pipeServer = new NamedPipeServerStream(
                        _pipeName,
                        PipeDirection.In,
                        1, // 最大实例数
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous
                    );

                    // The server reads only and allows one instance. Asynchronous mode lets the
                    // wait below be interrupted through the token.
                    LogStatus($"等待管道连接: {_pipeName}");

                    // 等待客户端连接
                    await pipeServer.WaitForConnectionAsync(cancellationToken);

                    // If cancellation arrives just after a client connects, the loop ends without
                    // reading; the finally block still disposes the server.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    LogStatus("管道客户端已连接");

                    // 读取数据
                    using (var reader = new StreamReader(pipeServer))
                    {
                        // Only the first line is read, and anything after the first newline is
                        // dropped with the connection. A client that closes without sending gives
                        // null, which the next check treats like blank input.
                        var command = await reader.ReadLineAsync();

                        if (!string.IsNullOrWhiteSpace(command))
                        {
                            // Awaiting the dispatcher operation holds off the next connection
                            // until this command has run on the UI thread. Commands therefore run
                            // one at a time, in arrival order. Stop aborts a command still waiting
                            // for the UI thread, since Stop may be blocking that thread.
                            LogStatus($"收到管道命令: {command}");

                            // 在UI线程上处理命令
                            var operation = _uiDispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    // Errors are logged on the UI thread, so the awaited operation
                                    // completes normally and the loop moves on to the next
                                    // connection.
                                    HandleCommand(command);
                                }
                                catch (Exception ex)
                                {
                                    LogError($"处理管道命令 '{command}' 时发生错误: {ex.Message}");
                                }
                            }));
                            // The registration is disposed after the await, so a later
                            // cancellation no longer touches a finished operation. An aborted
                            // operation surfaces at the await as an OperationCanceledException and
                            // ends the loop through the catch below.
                            using (cancellationToken.Register(() => operation.Abort()))
                            {
                                await operation;
                            }
                        }
                        else
                        {
                            // Blank and missing lines are logged and skipped; the connection is
                            // still closed below.
                            LogStatus("收到空的管道命令");
                        }
                    }

                    // 确保管道连接被正确关闭
                    if (pipeServer.IsConnected)
                    {
                        // Disconnect ends the client's session before the server is disposed. The
                        // next pass builds a new server rather than reusing this one.
                        pipeServer.Disconnect();
                        LogStatus("管道连接已断开");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached through a cancelled WaitForConnectionAsync or an aborted UI
                    // operation; both end the loop.
                    LogStatus("管道监听器被取消");
                    break;
                }
                catch (IOException ioEx)
                {
                    // I/O failures are treated as transient: the error is logged, the loop pauses
                    // two seconds, and the next pass builds a new server.
                    LogError($"管道IO错误: {ioEx.Message}");

                    // 等待一段时间后重试
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // If the token is cancelled during this delay, the resulting exception
                        // leaves the method, because the sibling catch clauses do not cover code
                        // inside a catch block. Stop's Wait then reports it as an
                        // AggregateException.
                        await Task.Delay(2000, cancellationToken);
                    }
                }
                catch (UnauthorizedAccessException authEx)
                {
                    // Access errors are treated as permanent: the loop exits without retrying,
                    // and a later Start may begin a new one.
                    LogError($"管道访问权限错误: {authEx.Message}");
                    _isRunning = false;
                    break;
                }
                catch (Exception ex)
                {
                    // Unexpected errors are logged with the full exception text, including type
                    // and stack trace, and the loop retries after three seconds.
                    LogError($"管道监听器发生未知错误: {ex}");

                    // 等待一段时间后重试
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        await Task.Delay(3000, cancellationToken);
                    }
                }
                finally
                {
                    // 确保当前管道服务器被清理
                    try
                    {
                        // Runs on every exit from the pass, including break and retry, so each
                        // server is released before the next one is created under the same name.
                        pipeServer?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogError($"释放管道服务器资源时发生错误: {ex.Message}");
                    }
                }
            }

            // Reached after a normal exit from the loop; an exception escaping a catch block skips
            // it.
            LogStatus("管道监听循环已退出");
        }

        /// <summary>
        /// 处理接收到的命令
        /// </summary>
        /// <param name="command">命令字符串</param>
        private void HandleCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return;

            // Subscribers see the raw command before the built-in handling. If a subscriber
            // throws, the switch below is skipped and the error is logged as a command error.
            try
            {
                // 触发命令接收事件
                OnCommandReceived?.Invoke(command);

                // Matching ignores case and surrounding whitespace, so " show " becomes "SHOW" and
                // matches the first case.
                switch (command.ToUpper().Trim())
                {
                    case "SHOW":
                        ShowMainWindow();
                        break;

                    case "HIDE":
                        HideMainWindow();
                        break;

                    case "MINIMIZE":
                        MinimizeMainWindow();
                        break;

                    case "EXIT":
                        ExitApplication();
                        break;

                    // Unknown commands have still raised OnCommandReceived above, so subscribers
                    // can act on them.
                    default:
                        LogStatus($"未识别的管道命令: {command}");
                        break;
                }
            }
            catch (Exception ex)
            {
                LogError($"处理管道命令 '{command}' 时发生错误: {ex}");
            }
        }

        /// <summary>
        /// 显示主窗口
        /// </summary>
        private void ShowMainWindow()
        {
            try
            {
                // Application.Current is null outside a running WPF application; the ?. then gives
                // null and the else branch logs it.
                var mainWindow = Application.Current?.MainWindow;
                if (mainWindow != null)
                {
                    // 重置主窗口的关闭状态（如果主窗口是我们定义的类型）
                    if (mainWindow is MainWindow mainWin)
                    {
                        // Only the MainWindow type has this reset; a main window of any other type
                        // skips it.
                        mainWin.ResetClosingState();
                    }

                    // The handle is IntPtr.Zero while no native window exists yet. In that case
                    // every Win32 call below is skipped and only the WPF calls apply.
                    IntPtr handle = new WindowInteropHelper(mainWindow).Handle;

                    // 如果窗口最小化到托盘，先恢复
                    if (mainWindow.WindowState == WindowState.Minimized)
                    {
                        if (handle != IntPtr.Zero)
                        {
                            // The window is restored through Win32 first, then WindowState is set
                            // so WPF also reports it as Normal.
                            ShowWindow(handle, SW_RESTORE);
                        }
                        mainWindow.WindowState = WindowState.Normal;
                    }

                    // 如果窗口被隐藏，先显示
                    if (!mainWindow.IsVisible)
                    {
                        // Show makes the window visible, and SW_SHOW repeats that at the native
                        // level.
                        mainWindow.Show();
                        if (handle != IntPtr.Zero)
                        {
                            ShowWindow(handle, SW_SHOW);
                        }
                    }

                    // 确保窗口在最前面并获得焦点
                    mainWindow.Topmost = true;
                    // Topmost is set just before activation so the window rises above the others;
                    // it is cleared again below.
                    mainWindow.Activate();
                    mainWindow.Focus();

                    if (handle != IntPtr.Zero)
                    {
                        // These Win32 calls follow the WPF activation as a second attempt to bring
                        // the window to the foreground.
                        BringWindowToTop(handle);
                        SetForegroundWindow(handle);
                    }

                    // 延迟取消置顶
                    mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Queued at ApplicationIdle, so this runs only after the dispatcher
                            // has finished its pending work, and the window stays on top until
                            // then.
                            mainWindow.Topmost = false;
                        }
                        catch (Exception ex)
                        {
                            LogError($"取消窗口置顶时发生错误: {ex.Message}");
                        }
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                    LogStatus("主窗口已显示并置顶");
                }
                else
                {
                    LogError("无法获取主窗口引用");
                }
            }
            catch (Exception ex)
            {
                LogError($"显示主窗口时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 隐藏主窗口
        /// </summary>
        private void HideMainWindow()
        {
            try
            {
                var mainWindow = Application.Current?.MainWindow;
                if (mainWindow != null)
                {
                    // Hide leaves the window open, so a later SHOW can make it visible again.
                    mainWindow.Hide();
                    LogStatus("主窗口已隐藏");
                }
                else
                {
                    LogError("无法获取主窗口引用");
                }
            }
            catch (Exception ex)
            {
                LogError($"隐藏主窗口时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 最小化主窗口
        /// </summary>
        private void MinimizeMainWindow()
        {
            try
            {
                var mainWindow = Application.Current?.MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.WindowState = WindowState.Minimized;
                    LogStatus("主窗口已最小化");
                }
                else
                {
                    LogError("无法获取主窗口引用");
                }
            }
            catch (Exception ex)
            {
                LogError($"最小化主窗口时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 退出应用程序
        /// </summary>
        private void ExitApplication()
        {
            try
            {
                LogStatus("通过管道命令退出应用程序");
                // Runs on the UI thread as part of command handling; when there is no current
                // application, nothing happens.
                Application.Current?.Shutdown();
            }
            catch (Exception ex)
            {
                LogError($"退出应用程序时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 记录状态信息
        /// </summary>
        /// <param name="message">状态消息</param>
        private void LogStatus(string message)
        {
            // The debug line carries a local timestamp with milliseconds, while event handlers
            // receive only the bare message.
            var logMessage = $"[PipeListener] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
            Debug.WriteLine(logMessage);
            // Handlers run on whichever thread logged: the listener's pool thread, the UI thread,
            // or the caller of Start and Stop.
            OnStatusChanged?.Invoke(message);
        }

        /// <summary>
        /// 记录错误信息
        /// </summary>
        /// <param name="message">错误消息</param>
        private void LogError(string message)
        {
            var logMessage = $"[PipeListener ERROR] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
            Debug.WriteLine(logMessage);
            OnError?.Invoke(message);
        }

        #endregion

        #region IDisposable实现

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源的具体实现
        /// </summary>
        /// <param name="disposing">是否正在释放</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    LogStatus("正在释放管道监听器资源");

                    // Stop runs before _disposed is set, so its status events still fire. On an
                    // idle listener it only logs.
                    Stop();

                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~PipeListener()
        {
            // The finalizer passes false, which does nothing, so Stop is never called from the
            // finalizer thread.
            Dispose(false);
        }

        #endregion
    }
}
