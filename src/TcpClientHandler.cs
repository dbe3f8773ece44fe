/*
 * Receives server packets from a native TCP client layer, decodes them, and turns each protocol
 * number into changes to shared GlobalData state, WPF window updates and follow-up requests. The
 * native side calls OnConnect, OnClose and OnReceive through the delegates this object holds.
 * OnReceive queues each accepted buffer with DllApi.SubmitTask, and TaskProcessFunction later
 * copies it, parses it with GlobalData.SecretKey and dispatches it by protocol number to a static
 * handler. Handlers reach controls through Application.Current.Dispatcher, while some GlobalData
 * fields are written directly from the processing thread. Price configuration, QR code URLs and
 * exclusive game lists are published through static events for windows that subscribe.
 */
using CallaRio.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CallaRio
{
    /// <summary>
    /// The instance members only track connection state and forward status text. Nearly all packet
    /// handling is static and shares state through GlobalData and the static price configuration.
    /// </summary>
    public class TcpClientHandler
    {
        /// <summary>
        /// Dispatcher given at construction. RaiseMessage uses it so that OnMessage subscribers
        /// always run on that dispatcher's thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Set to true by OnConnect and to false by OnClose. OnReceive drops every packet while it
        /// is false, so data arriving before the connect callback or after a close is ignored.
        /// </summary>
        private bool _isConnected;

        /// <summary>
        /// The three callback properties hold delegate instances bound to this object's private
        /// methods. They are created once in the constructor, so the same delegate objects can be
        /// handed to the native layer and stay referenced for as long as this handler is.
        /// </summary>
        public DllApi.OnReceiveDelegate OnReceiveCallback { get; private set; }
        public DllApi.OnCloseDelegate OnCloseCallback { get; private set; }
        public DllApi.OnConnectDelegate OnConnectCallback { get; private set; }

        /// <summary>
        /// Raised with readable connection status text from OnConnect and OnClose, always on the
        /// constructor's dispatcher thread by way of RaiseMessage.
        /// </summary>
        public event Action<string> OnMessage;
        /// <summary>
        /// Static, and raised by HandlePasswordError directly on the packet-processing thread
        /// rather than through a dispatcher. Subscribers that touch controls must marshal the call
        /// themselves.
        /// </summary>
        public static event Action<string> OnPasswordError;

        public bool IsConnected => _isConnected;

        private static TcpClientHandler _currentInstance;
        /// <summary>
        /// Shared by all instances. HandleRechargePrice replaces it as a whole each time it
        /// succeeds, and a price packet that fails to parse leaves it unchanged.
        /// </summary>
        private static RechargePriceConfig CurrentPriceConfig { get; set; }

        // 获取价格配置的静态方法
        public static RechargePriceConfig GetCurrentPriceConfig()
        {
            // Null until the first price push has been processed. After that it is the most
            // recently stored config.
            return CurrentPriceConfig;
        }

        /// <summary>
        /// Registers this object as the static current instance and binds the native callbacks. The
        /// connection counts as closed until OnConnect fires.
        /// </summary>
        public TcpClientHandler(Dispatcher dispatcher)
        {
            _currentInstance = this;
            _dispatcher = dispatcher;
            OnReceiveCallback = OnReceive;
            OnCloseCallback = OnClose;
            OnConnectCallback = OnConnect;
            _isConnected = false;
        }

        private void RaiseMessage(string message)
        {
            // Invoke is synchronous, so the calling native thread waits until every OnMessage
            // subscriber has finished on the dispatcher's thread.
            _dispatcher.Invoke(() => OnMessage?.Invoke(message));
        }

        private void OnReceive(IntPtr pSender, int dwConnID, IntPtr pData, int iLength)
        {
            try
            {
                // Packets received while not connected are dropped without being queued. A null
                // pointer or a non-positive length is also rejected here, before SubmitTask.
                if (!_isConnected) return;
                if (pData == IntPtr.Zero || iLength <= 0) return;

                // Only the native pointer, the length and the connection id are passed on, with no
                // managed copy made here. TaskProcessFunction reads the data later through the
                // task pointer it receives.
                DllApi.SubmitTask(
                    TaskProcessFunction,
                    pSender,
                    dwConnID,
                    pData,
                    iLength,
                    0,
                    IntPtr.Zero,
                    IntPtr.Zero
                );
            }
            catch (Exception ex)
            {
            }
        }

        private void OnClose(IntPtr pClient, int dwConnID, int enOperation, int iErrorCode)
        {
            try
            {
                // The flag is cleared before the message is raised, so OnReceive starts dropping
                // data even while RaiseMessage waits on the UI thread.
                _isConnected = false;
                RaiseMessage($"连接已断开 - 错误码：{iErrorCode}");
            }
            catch (Exception ex)
            {
            }
        }

        private void OnConnect(IntPtr pClient, int dwConnID)
        {
            try
            {
                // The flag is set before RaiseMessage, so packets arriving while subscribers run
                // on the UI thread are already accepted.
                _isConnected = true;
                RaiseMessage($"连接成功！ 连接ID：{dwConnID}");
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Entry point for queued receive tasks. It is static, so it reaches state only through
        /// GlobalData and the static members. Any exception thrown by parsing or by a handler's
        /// synchronous part is caught here and discarded, so one bad packet does not stop later
        /// ones.
        /// </summary>
        public static void TaskProcessFunction(IntPtr pTask)
        {
            try
            {
                var task = SocketTask.GetTaskFromPtr(pTask);

                // A task with no buffer or a non-positive length is ignored before any copy is
                // made.
                if (task.DataBuffer == IntPtr.Zero || task.DataLength <= 0)
                {
                    return;
                }

                // The whole buffer is copied into managed memory first because HandleRechargePrice
                // falls back to these raw bytes when the parsed packet carries no text.
                byte[] fullData = new byte[task.DataLength];
                Marshal.Copy(task.DataBuffer, fullData, 0, task.DataLength);

                // The packet is parsed from the native buffer rather than from fullData, using the
                // shared GlobalData.SecretKey.
                var packet = TcpPacket.ParseFromBuffer(task.DataBuffer, task.DataLength, GlobalData.SecretKey);
                // Protocol numbers not listed here fall through the switch and are ignored.
                // Handlers declared async void, such as HandleGameNodes and
                // HandleForceStopAcceleration, return to this switch at their first await and
                // finish on their own afterwards.
                switch (packet.Protocol)
                {
                    case 2001: // 登录
                        HandleLoginRequest(task.ClientId, packet, fullData);
                        break;
                    case 2002: // 验证码错误
                        HandleRegisterCodeError();
                        break;
                    case 20023: // 帐号已经被注册
                        HandleRegisterAccountExists();
                        break;
                    case 2014: // 修改密码
                        HandlePasswordResetSuccess();
                        break;
                    case 30019: // 专属节点
                        HandleExclusiveNode(task.ClientId, packet, fullData);
                        break;
                    case 5001: // 启动计时
                        HandleTimerStart();
                        break;
                    case 5002: // 暂停计时
                        HandleTimerPause();
                        break;
                    case 5004: // 停止计时
                        HandleTimerStopped(task.ClientId, packet, fullData);
                        break;
                    case 20011: // 密码错误
                        HandlePasswordError(task.ClientId, packet, fullData);
                        break;
                    case 9999: // 异地登录
                        HandleRemoteLogin(task.ClientId, packet, fullData);
                        break;
                    case 3001: // 游戏列表
                        HandleGameServers(task.ClientId, packet, fullData);
                        break;
                    case 3002: // 游戏区服节点列表
                        HandleGameNodes(task.ClientId, packet, fullData);
                        break;
                    case 30031: // 游戏信息
                        HandleGameInfo(task.ClientId, packet, fullData);
                        break;
                    case 30032: // 游戏信息链接
                        HandleGameRoute(task.ClientId, packet, fullData);
                        break;
                    case 3005: // 游戏节点JD链接
                        HandleNodeUrl(task.ClientId, packet, fullData);
                        break;
                    case 8003: // 充值价格推送
                        HandleRechargePrice(task.ClientId, packet, fullData);
                        break;
                    case 8888: //充值二维码推送
                        HandlePaymentQRCode(task.ClientId, packet, fullData);
                        break;
                    case 300192: // 独享加速的游戏名称
                        HandleExclusiveGameData(task.ClientId, packet, fullData);
                        break;
                    case 3006: // 强制停止加速
                        HandleForceStopAcceleration(task.ClientId, packet, fullData);
                        break;
                    case 4002: // 充值成功
                        HandleRechargeSuccess(task.ClientId, packet, fullData);
                        break;
                    case 8889: // 月卡充值成功通知
                        HandleMonthlyRechargeNotification(task.ClientId, packet, fullData);
                        break;
                    case 8890: // 计时充值成功通知
                        HandleTimedRechargeNotification(task.ClientId, packet, fullData);
                        break;
                    case 88891: // 独享充值成功通知
                        HandleExclusiveRechargeNotification(task.ClientId, packet, fullData);
                        break;
                    case 90011: // 断开客户端连接
                        HandleDisconnectRequest(task.ClientId, packet, fullData);
                        break;
                    case 30038: // 免费加速游戏列表
                        HandleFreeGameList(task.ClientId, packet, fullData);
                        break;
                    case 30051: // 节点失效
                        HandleAccelerationFailure(task.ClientId, packet, fullData);
                        break;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Handles a successful login. It chooses month-card billing (1) or timed billing (2) from
        /// the user info, restores a running countdown if the server reports one, switches the UI
        /// to logged in, and then requests game data. Nothing happens when the packet text is empty
        /// or UserInfo.FromJson returns null.
        /// </summary>
        private static void HandleLoginRequest(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    var userInfo = UserInfo.FromJson(packet.AdditionalText);
                    if (userInfo != null)
                    {
                        // Unix seconds in UTC. ExpiryTimeString and DjTime are compared against
                        // values of this kind, so both are treated as UTC Unix seconds.
                        long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                        // 判断是月卡用户还是按时计费用户
                        if (long.TryParse(userInfo.ExpiryTimeString, out long expiryTimestamp) && expiryTimestamp > currentTimestamp)
                        {
                            // 月卡用户
                            GlobalData.Instance.BillingMode = 1;
                            // Days are rounded up: 90,000 seconds left is 90000/86400 ≈ 1.04,
                            // which gives 2 days, so any positive remainder counts as at least one
                            // day. An unparsable or past expiry takes the timed-billing branch
                            // instead.
                            int remainingDays = (int)Math.Ceiling((expiryTimestamp - currentTimestamp) / (double)(24 * 3600));
                            GlobalData.Instance.RemainingDays = remainingDays;
                        }
                        else
                        {
                            // 按时计费用户
                            GlobalData.Instance.BillingMode = 2;
                            // RemainingDays is zeroed so that no month-card days from an earlier
                            // login remain visible in timed mode.
                            GlobalData.Instance.RemainingDays = 0;

                            // 根据DkTime设置主界面显示的时间
                            if (int.TryParse(userInfo.DkTime, out int totalSeconds))
                            {
                                // DkTime holds whole seconds. For example, 3725 becomes hours
                                // "0001", minutes "02" and seconds "05". Hours are padded to at
                                // least four digits, and an unparsable DkTime shows all zeros.
                                int hours = totalSeconds / 3600;
                                int minutes = (totalSeconds % 3600) / 60;
                                int seconds = totalSeconds % 60;

                                // A new TimeDisplay object replaces any earlier one here, whereas
                                // the running-timer branch below edits the fields of the existing
                                // object.
                                GlobalData.Instance.TimeDisplay = new TimeDisplay
                                {
                                    Hours = hours.ToString("D4"),
                                    Minutes = minutes.ToString("D2"),
                                    Seconds = seconds.ToString("D2")
                                };
                            }
                            else
                            {
                                GlobalData.Instance.TimeDisplay = new TimeDisplay
                                {
                                    Hours = "0000",
                                    Minutes = "00",
                                    Seconds = "00"
                                };
                            }
                        }

                        // 更新全局数据
                        GlobalData.Instance.UserInfo = userInfo;

                        // 检查是否正在计时中 - 使用协议4的DjTime和DkTime
                        if (!string.IsNullOrEmpty(userInfo.DjTime) && userInfo.DjTime != "0")
                        {
                            // 解析点击计时的时间戳
                            if (long.TryParse(userInfo.DjTime, out long startTimeStamp))
                            {
                                // 计算已经过去的时间（秒）
                                long elapsedSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - startTimeStamp;

                                // 从服务器获取剩余的总秒数
                                if (int.TryParse(userInfo.DkTime, out int remainingSeconds))
                                {
                                    // 计算实际显示的时间（剩余总秒数 - 已经过去的秒数）
                                    int displaySeconds = remainingSeconds - (int)elapsedSeconds;

                                    // DjTime is when timing started and DkTime is the seconds left
                                    // at that moment, so what remains now is DkTime minus the
                                    // elapsed seconds. With DkTime 7200 and a start 600 seconds
                                    // ago, 6600 remain and the display shows 0001:50:00. A result
                                    // of zero or less means the balance ran out while the client
                                    // was away.
                                    if (displaySeconds > 0)
                                    {
                                        // 已经在计时中 - 不需要发送5001
                                        GlobalData.Instance.BillingMode = 2;
                                        // BillingMode was just forced to 2, so an account with a
                                        // live countdown ends up in timed mode even if the expiry
                                        // check above chose month-card mode.
                                        int hours = displaySeconds / 3600;
                                        int minutes = (displaySeconds % 3600) / 60;
                                        int seconds = displaySeconds % 60;

                                        // 设置显示时间
                                        if (GlobalData.Instance.TimeDisplay == null)
                                        {
                                            // Created only if missing. Otherwise the object
                                            // assigned earlier in this handler is updated in
                                            // place.
                                            GlobalData.Instance.TimeDisplay = new TimeDisplay();
                                        }
                                        GlobalData.Instance.TimeDisplay.Hours = hours.ToString("D4");
                                        GlobalData.Instance.TimeDisplay.Minutes = minutes.ToString("D2");
                                        GlobalData.Instance.TimeDisplay.Seconds = seconds.ToString("D2");

                                        // 标记为正在计时中，不需要发送5001
                                        GlobalData.Instance.IsTimerRunning = true;

                                        // 启动时间显示计时器
                                        TimeDisplayTimer.Instance.Start();

                                        // 更新计时按钮为"停止计时"状态但不保存到数据库
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            // Only the first open MainWindow is updated. If none
                                            // is open yet, the button keeps its default look even
                                            // though IsTimerRunning is already true.
                                            var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                                            if (mainWindow != null)
                                            {
                                                // Looked up by its XAML name. If StartTimerButton is
                                                // renamed in the window markup, this restyle is
                                                // skipped silently.
                                                var timerButton = mainWindow.FindName("StartTimerButton") as Button;
                                                if (timerButton != null)
                                                {
                                                    timerButton.Content = "停止计时";
                                                    timerButton.Background = (Brush)new BrushConverter().ConvertFrom("#E8595E");
                                                    timerButton.Foreground = Brushes.White;
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // 计时已结束，发送5001重置计时并确保前端显示000000
                                        var deviceno = GlobalData.Instance.UserInfo?.PhoneNumber ?? "";
                                        // The phone number comes from the UserInfo stored just
                                        // above. The display is zeroed after the request, so the
                                        // main window shows 0000:00:00 instead of a negative time.
                                        DllApi.SendRequest(
                                            5001,
                                            GlobalData.SecretKey,
                                            functionId: 2,
                                            isEncrypted: 0,
                                            jsonData: deviceno,
                                            binaryData: null,
                                            binaryDataLength: -1
                                        );

                                        // 确保TimeDisplay存在且为初始化状态
                                        if (GlobalData.Instance.TimeDisplay == null)
                                        {
                                            GlobalData.Instance.TimeDisplay = new TimeDisplay();
                                        }
                                        GlobalData.Instance.TimeDisplay.Hours = "0000";
                                        GlobalData.Instance.TimeDisplay.Minutes = "00";
                                        GlobalData.Instance.TimeDisplay.Seconds = "00";

                                        // 确保IsTimerRunning为false
                                        GlobalData.Instance.IsTimerRunning = false;
                                    }
                                }
                                else
                                {
                                    // 解析剩余时间失败
                                    GlobalData.Instance.IsTimerRunning = false;
                                }
                            }
                            else
                            {
                                // 解析时间戳失败
                                GlobalData.Instance.IsTimerRunning = false;
                            }
                        }
                        else
                        {
                            // DjTime为0或空，表示没有在计时
                            GlobalData.Instance.IsTimerRunning = false;
                        }

                        // 更新UI为已登录状态
                        LoginWindow.TriggerLoginSuccess(userInfo.PhoneNumber);

                        // 发送获取游戏列表请求
                        DllApi.SendRequest(
                            3001,
                            GlobalData.SecretKey,
                            functionId: 9,
                            isEncrypted: 0,
                            jsonData: userInfo.PhoneNumber,
                            binaryData: null,
                            binaryDataLength: -1
                        );
                        // This second request follows the function 9 request above, which carries
                        // the phone number; this one sends an empty payload. Both leave only after
                        // TriggerLoginSuccess has run, and any reply comes back as a separate
                        // packet.
                        DllApi.SendRequest(
                            3001,
                            GlobalData.SecretKey,
                            functionId: 38,
                            isEncrypted: 0,
                            jsonData: "",
                            binaryData: null,
                            binaryDataLength: -1
                        );
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Ignores the packet contents and raises the static OnPasswordError with a fixed message
        /// on the current processing thread.
        /// </summary>
        private static void HandlePasswordError(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 处理密码错误
                OnPasswordError?.Invoke("账号或密码错误");
            }
            catch (Exception ex)
            {
            }
        }

        private static void HandleRemoteLogin(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 在UI线程中显示消息框并退出登录
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The message box is shown before ForceLogout within the same UI call, so
                    // logout happens only after Show returns. ForceLogout is skipped if no
                    // MainWindow is open.
                    CustomMessageBox.Show("帐号在异地登录", "提示", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Warning);

                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    mainWindow?.ForceLogout();
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Deserializes the server list and hands it to AccelerateWindow if one is open; otherwise
        /// the list is discarded. A null deserialization result is passed through unchanged.
        /// </summary>
        private static void HandleGameServers(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    return;
                }

                // 使用Newtonsoft.Json解析数据
                var gameServers = JsonConvert.DeserializeObject<List<GameServer>>(packet.AdditionalText);

                // 确保在UI线程中更新游戏列表
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (AccelerateWindow.CurrentInstance != null)
                    {
                        AccelerateWindow.CurrentInstance.UpdateGameServers(gameServers);
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds the node list shown in AccelerateWindow. It merges unexpired exclusive nodes for
        /// the selected game and server with the server's ordinary nodes, pings all of them in
        /// parallel, sorts and shows the result, and preselects the first. Because it is async
        /// void, TaskProcessFunction moves on once the pings start. On any exception the window
        /// receives an empty list.
        /// </summary>
        private static async void HandleGameNodes(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // An empty payload clears the node list at once, without looking at exclusive
                // nodes.
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    // 处理没有节点的情况
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (AccelerateWindow.CurrentInstance != null)
                        {
                            AccelerateWindow.CurrentInstance.UpdateGameNodes(new List<GameNode>());
                        }
                    });
                    return;
                }

                // 解析游戏节点
                var nodes = JsonConvert.DeserializeObject<List<GameNode>>(packet.AdditionalText) ?? new List<GameNode>();

                // 获取当前选择的游戏和区服
                string currentGame = null;
                string currentServer = null;
                // Read synchronously on the UI thread because the title text and server selection
                // belong to it. If no AccelerateWindow is open, both values stay null.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (AccelerateWindow.CurrentInstance != null)
                    {
                        currentGame = AccelerateWindow.CurrentInstance.GameTitle.Text;
                        currentServer = AccelerateWindow.CurrentInstance.CurrentServerName;
                    }
                });

                // 处理专属节点
                var exclusiveNodes = GlobalData.Instance.ExclusiveNodes;
                // Collects exclusive nodes converted to GameNode. Their Delay starts at -1 and is
                // overwritten by the ping below.
                var exclusiveGameNodes = new List<GameNode>();

                if (exclusiveNodes != null && exclusiveNodes.Count > 0)
                {
                    foreach (var exclusiveNode in exclusiveNodes)
                    {
                        // 检查是否超时
                        bool isExpired = false;
                        // jd_time is an expiry in Unix seconds; a missing or unparsable value
                        // counts as not expired. An expiry 1,000 seconds ahead keeps the node, and
                        // a value equal to the current second already counts as expired.
                        if (!string.IsNullOrEmpty(exclusiveNode.jd_time) &&
                            long.TryParse(exclusiveNode.jd_time, out long timestamp))
                        {
                            var expiryDate = DateTimeOffset.FromUnixTimeSeconds(timestamp);
                            isExpired = expiryDate <= DateTimeOffset.UtcNow; // 如果过期
                        }

                        // 只有当游戏和区服匹配且未超时时，转换为GameNode并添加到列表
                        if (!isExpired &&
                            currentGame == exclusiveNode.game_name &&
                            currentServer == exclusiveNode.game_qu &&
                            !string.IsNullOrEmpty(exclusiveNode.jd_luo) &&
                            !string.IsNullOrWhiteSpace(exclusiveNode.jd_luo) &&
                            exclusiveNode.jd_luo.Trim() != "")
                        {
                            // A node is kept only if it is unexpired, its game_name and game_qu
                            // exactly equal the window's current game title and server name, and
                            // jd_luo has non-whitespace text. jd_luo itself is not copied into the
                            // GameNode.
                            var gameNode = new GameNode
                            {
                                jd_name = exclusiveNode.jd_name,
                                jd_ip = exclusiveNode.jd_ip,
                                Delay = -1, // 初始化为-1（超时）
                                IsExclusive = true // 标记为专属节点
                            };
                            exclusiveGameNodes.Add(gameNode);
                        }
                    }

                    // 如果没有匹配的专属节点，检查是否所有专属节点都超时
                    if (exclusiveGameNodes.Count == 0)
                    {
                        // The whole list is checked only when nothing matched. Exclusive state is
                        // cleared only if every node has a parsable jd_time in the past, so a
                        // single node without a valid time keeps exclusive mode on.
                        bool allExpired = exclusiveNodes.All(n =>
                        {
                            if (!string.IsNullOrEmpty(n.jd_time) &&
                                long.TryParse(n.jd_time, out long timestamp))
                            {
                                var expiryDate = DateTimeOffset.FromUnixTimeSeconds(timestamp);
                                return expiryDate <= DateTimeOffset.UtcNow; // 如果过期
                            }
                            return false; // 没有有效的jd_time字段，视为未过期
                        });

                        if (allExpired)
                        {
                            // 直接设置全局数据，不使用异步
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // ExclusiveNode, ExclusiveNodes and IsExclusiveMode are reset
                                // together on the UI thread. These are the same three fields that
                                // HandleExclusiveNode sets.
                                GlobalData.Instance.ExclusiveNode = null;
                                GlobalData.Instance.ExclusiveNodes = new List<ExclusiveNode>();
                                GlobalData.Instance.IsExclusiveMode = false;
                            });
                        }
                    }
                }

                // 如果没有普通节点和匹配的专属节点，直接返回
                if (nodes.Count == 0 && exclusiveGameNodes.Count == 0)
                {
                    // With no nodes of either kind, the window is cleared and no pings are
                    // started.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (AccelerateWindow.CurrentInstance != null)
                        {
                            AccelerateWindow.CurrentInstance.UpdateGameNodes(new List<GameNode>());
                        }
                    });
                    return;
                }

                // 创建一个列表来存储所有的测量任务
                var tasks = new List<Task>();

                // 为每个专属节点创建测量任务
                foreach (var exclusiveGameNode in exclusiveGameNodes)
                {
                    // Each ping runs as its own task with a 1000 ms timeout, so the batch takes
                    // about as long as the slowest node. Delay is written on a pool thread and
                    // read only after WhenAll completes.
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            using (var ping = new System.Net.NetworkInformation.Ping())
                            {
                                // Ping，设置超时时间为1000毫秒
                                var reply = await ping.SendPingAsync(exclusiveGameNode.jd_ip, 1000);

                                // 直接将Ping延迟值存储为ms单位
                                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                                {
                                    // RoundtripTime is in milliseconds. Any non-success status or
                                    // exception becomes -1, which later sorts after every
                                    // reachable node.
                                    exclusiveGameNode.Delay = reply.RoundtripTime;
                                }
                                else
                                {
                                    exclusiveGameNode.Delay = -1;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // 测量失败，标记为超时
                            exclusiveGameNode.Delay = -1;
                        }
                    });

                    tasks.Add(task);
                }

                // 为每个普通节点创建测量任务
                foreach (var node in nodes)
                {
                    // The same measurement for the server's ordinary nodes. Each task captures its
                    // own loop variable.
                    var task = Task.Run(async () =>
                    {
                        try
                        {
                            using (var ping = new System.Net.NetworkInformation.Ping())
                            {
                                // Ping，设置超时时间为1000毫秒
                                var reply = await ping.SendPingAsync(node.jd_ip, 1000);

                                // 直接将Ping延迟值存储为ms单位
                                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                                {
                                    node.Delay = reply.RoundtripTime;
                                }
                                else
                                {
                                    node.Delay = -1;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // 测量失败，标记为超时
                            node.Delay = -1;
                        }
                    });

                    tasks.Add(task);
                }

                // 等待所有任务完成
                await Task.WhenAll(tasks);

                // 合并专属节点和普通节点
                var allNodes = new List<GameNode>();
                // Exclusive nodes are added first. LINQ's OrderBy is stable, so entries that
                // compare equal keep this order.
                allNodes.AddRange(exclusiveGameNodes);
                allNodes.AddRange(nodes);

                // 排序：首先按照专属节点（降序，true优先），然后按照超时状态，最后按照延迟值（升序）
                var sortedNodes = allNodes
                    .OrderByDescending(n => n.IsExclusive)  // 先按照专属节点排序（降序，true优先）
                    .ThenBy(n => n.Delay < 0)               // 再按照超时状态排序（false在前）
                    .ThenBy(n => n.Delay)                   // 最后按照延迟值排序（升序）
                    .ToList();

                // 在UI线程中更新节点列表
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // sortedNodes has exclusive nodes first, then reachable nodes by ascending
                    // delay, then unreachable ones. Example: an exclusive node at -1 and ordinary
                    // nodes at 30, -1 and 12 sort to exclusive(-1), 12, 30, -1.
                    if (AccelerateWindow.CurrentInstance != null)
                    {
                        AccelerateWindow.CurrentInstance.UpdateGameNodes(sortedNodes);

                        // 如果有节点，则自动选择第一个节点（最优节点）
                        if (sortedNodes.Count > 0)
                        {
                            // Index 0 is the top of that order. It is an exclusive node whenever
                            // one matched, even if its ping failed.
                            AccelerateWindow.CurrentInstance.NodeListView.SelectedIndex = 0;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // 出现异常时，也要确保界面更新
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Any exception while parsing, pinging or sorting ends with an empty node list
                    // rather than stale entries.
                    if (AccelerateWindow.CurrentInstance != null)
                    {
                        AccelerateWindow.CurrentInstance.UpdateGameNodes(new List<GameNode>());
                    }
                });
            }
        }

        /// <summary>
        /// Stores the pushed exclusive node list, enables exclusive mode and makes the first entry
        /// the single current ExclusiveNode. An empty array or a null result leaves the previous
        /// exclusive state untouched.
        /// </summary>
        private static void HandleExclusiveNode(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    return;
                }

                // 解析专属节点JSON数组
                var exclusiveNodes = JsonConvert.DeserializeObject<List<Models.ExclusiveNode>>(packet.AdditionalText);

                if (exclusiveNodes != null && exclusiveNodes.Count > 0)
                {
                    // 在UI线程中更新全局数据
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 保存所有专属节点
                        GlobalData.Instance.ExclusiveNodes = exclusiveNodes;

                        // 为了保持向后兼容，使用第一个专属节点作为当前专属节点
                        var firstNode = exclusiveNodes[0];
                        GlobalData.Instance.ExclusiveNode = firstNode;
                        GlobalData.Instance.IsExclusiveMode = true;
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Applies game information. GamePath is set on the processing thread; then, on the UI
        /// thread, the banner is shown if game_bj has text and the link list is rebuilt from
        /// game_ms. The banner is only ever shown here, never hidden, so an empty game_bj leaves
        /// whatever was displayed before.
        /// </summary>
        private static void HandleGameInfo(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 解析游戏信息
                if (packet.AdditionalText != null)
                {
                    // 使用动态解析
                    dynamic gameInfo = JsonConvert.DeserializeObject(packet.AdditionalText);

                    // 横幅提示文本
                    string gameBj = gameInfo?.game_bj?.ToString();

                    // 更新GlobalData中的游戏路径
                    GlobalData.Instance.GamePath = gameInfo?.game_path?.ToString() ?? "";

                    // 更新顶部横幅显示，只要不为空就显示
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 使用FindName方法查找控件
                        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                        if (mainWindow != null)
                        {
                            var tipsText = mainWindow.FindName("TipsText") as TextBlock;
                            var tipsBackground = mainWindow.FindName("TipsBackground") as Rectangle;
                            var tipsBanner = mainWindow.FindName("TipsBanner") as Grid;

                            // All three banner elements must be found by name. If any is missing,
                            // the banner is left alone, while the links below are still updated.
                            if (tipsText != null && tipsBackground != null && tipsBanner != null)
                            {
                                // 只要game_bj不为空就显示消息条
                                if (!string.IsNullOrEmpty(gameBj))
                                {
                                    // 显示横幅提示文本
                                    tipsText.Text = gameBj.Trim();

                                    // 显示组件
                                    tipsBanner.Visibility = System.Windows.Visibility.Visible;
                                    tipsBackground.Visibility = System.Windows.Visibility.Visible;
                                    tipsText.Visibility = System.Windows.Visibility.Visible;
                                }
                            }

                            // game_ms
                            string ms = gameInfo?.game_ms?.ToString() ?? "";
                            List<(string Name, string Url)> gameLinks = new List<(string, string)>();

                            // game_ms is a flat comma list read in pairs, so
                            // "NameA,UrlA,NameB,UrlB" gives two links. RemoveEmptyEntries drops
                            // empty items before pairing, and a trailing unpaired name is
                            // discarded. An empty game_ms still calls UpdateGameLinks, with an
                            // empty list.
                            if (!string.IsNullOrEmpty(ms))
                            {
                                // 按逗号分割
                                var pairs = ms.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                                // 每两个元素是一对 名称,链接
                                for (int i = 0; i < pairs.Length; i += 2)
                                {
                                    if (i + 1 < pairs.Length)
                                    {
                                        string name = pairs[i].Trim();
                                        string url = pairs[i + 1].Trim();
                                        gameLinks.Add((Name: name, Url: url));
                                    }
                                }
                            }
                            // 使用 UpdateGameLinks 方法更新多个游戏链接
                            mainWindow.UpdateGameLinks(gameLinks);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Copies the route fields into GlobalData and refreshes the main window's server line,
        /// banner and links. After a five-second wait it starts acceleration in mode 1 or mode 2
        /// according to GameMoshi. Any other GameMoshi value starts nothing.
        /// </summary>
        private static void HandleGameRoute(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (packet.AdditionalText != null)
                {
                    // 解析原始JSON数据
                    dynamic jsonObject = JsonConvert.DeserializeObject(packet.AdditionalText);

                    // The async lambda runs on the UI thread. Invoke returns to the processing
                    // thread when the lambda reaches its first await, and the rest, including the
                    // acceleration start, resumes on the UI thread about five seconds later.
                    Application.Current.Dispatcher.Invoke(async () =>
                    {
                        // 直接用dynamic解析，不要中间string转换
                        GlobalData.Instance.GameLuyou = (jsonObject?.game_luyou ?? "").ToString();
                        // Each field falls back to an empty string when missing. Numeric JSON
                        // values become their decimal text through ToString.
                        GlobalData.Instance.GameExe = (jsonObject?.game_exe ?? "").ToString();
                        GlobalData.Instance.GameExe2 = (jsonObject?.game_exe2 ?? "").ToString();

                        GlobalData.Instance.GameUrl = (jsonObject?.game_url ?? "").ToString();

                        GlobalData.Instance.GamePath = (jsonObject?.game_path ?? "").ToString();
                        GlobalData.Instance.GameDns = (jsonObject?.game_dns ?? "").ToString();

                        GlobalData.Instance.GameMoshi = (jsonObject?.game_moshi ?? "").ToString();

                        // 如果游戏指定浏览器兼容模式为空，使用用户设置的浏览器兼容模式
                        if (string.IsNullOrEmpty(GlobalData.Instance.GameMoshi))
                        {
                            // The user's own GameMo setting is used when the server gives no mode,
                            // so the checks below compare its text against "1" and "2".
                            GlobalData.Instance.GameMoshi = GlobalData.Instance.GameMo.ToString();
                        }

                        // A missing game_pac becomes "0", which is not "1", so the PAC proxy below
                        // starts by default. Only "1" turns it off.
                        GlobalData.Instance.GamePac = (jsonObject?.game_pac ?? 0).ToString();

                        // A missing game_tcp becomes "0", which mode 1 parses as a zero delay.
                        GlobalData.Instance.GameTcp = (jsonObject?.game_tcp ?? 0).ToString();

                        GlobalData.Instance.GameUpun = (jsonObject?.game_upun ?? "").ToString();

                        // 获取主窗口
                        var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                        if (mainWindow != null)
                        {
                            // 更新服务器信息显示
                            var serverInfoText = mainWindow.FindName("ServerInfoText") as TextBlock;
                            if (serverInfoText != null)
                            {
                                // 显示游戏名称和区服名称
                                string modeText = "";

                                // 添加游戏模式信息
                                if (GlobalData.Instance.GameMoshi == "1")
                                {
                                    modeText = " - 模式一";
                                }
                                else if (GlobalData.Instance.GameMoshi == "2")
                                {
                                    modeText = " - 模式二";
                                }

                                // Shows the server and node names with a mode suffix only for "1"
                                // or "2", for example "S1 - N1 - 模式一". Any other mode shows just
                                // the two names.
                                serverInfoText.Text = $"{GlobalData.Instance.CurrentServerName} - {GlobalData.Instance.CurrentNodeName}{modeText}";
                            }

                            // 更新公告横幅
                            var tipsText = mainWindow.FindName("TipsText") as TextBlock;
                            var tipsBackground = mainWindow.FindName("TipsBackground") as Rectangle;
                            var tipsBanner = mainWindow.FindName("TipsBanner") as Grid;

                            if (tipsText != null && tipsBackground != null && tipsBanner != null)
                            {
                                // Same show-only banner rule as in HandleGameInfo: an empty
                                // game_bj leaves the current banner untouched.
                                string gameBj = (jsonObject?.game_bj ?? "").ToString();
                                // 只要game_bj不为空就显示消息条
                                if (!string.IsNullOrEmpty(gameBj))
                                {
                                    // 显示横幅提示文本
                                    tipsText.Text = gameBj.Trim();

                                    // 显示组件
                                    tipsBanner.Visibility = System.Windows.Visibility.Visible;
                                    tipsBackground.Visibility = System.Windows.Visibility.Visible;
                                    tipsText.Visibility = System.Windows.Visibility.Visible;
                                }
                            }

                            // 处理游戏链接
                            string gameMs = (jsonObject?.game_ms ?? "").ToString();
                            // Parsed the same way as in HandleGameInfo: a flat comma list read as
                            // name,url pairs, with a trailing odd item dropped.
                            List<(string Name, string Url)> gameLinks = new List<(string, string)>();
                            if (!string.IsNullOrEmpty(gameMs))
                            {
                                // 按逗号分割
                                var pairs = gameMs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                                // 每两个元素是一对 名称,链接
                                for (int i = 0; i < pairs.Length; i += 2)
                                {
                                    if (i + 1 < pairs.Length)
                                    {
                                        string name = pairs[i].Trim();
                                        string url = pairs[i + 1].Trim();
                                        gameLinks.Add((Name: name, Url: url));
                                    }
                                }                                
                            }

                            // 使用 UpdateGameLinks 方法更新多个游戏链接
                            mainWindow.UpdateGameLinks(gameLinks);

                            // 等待5秒（5000毫秒）
                            await Task.Delay(5000);

                            // 执行加速逻辑
                            if (GlobalData.Instance.GameMoshi == "1")
                            {
                                // 模式1
                                Task.Run(() =>
                                {
                                    // 从game_upun获取加速次数并解析为limit1和limit2
                                    string[] upunParts = GlobalData.Instance.GameUpun.Split(',');
                                    // game_upun holds "limit1,limit2", and each missing or empty
                                    // part defaults to 300. "500,200" gives 500 and 200, "400"
                                    // gives 400 and 300, and an empty string gives 300 and 300.
                                    int limit1 = upunParts.Length > 0 && !string.IsNullOrEmpty(upunParts[0]) ? int.Parse(upunParts[0]) : 300;
                                    int limit2 = upunParts.Length > 1 && !string.IsNullOrEmpty(upunParts[1]) ? int.Parse(upunParts[1]) : 300;

                                    // 从game_tcp获取延迟时间，转换为int
                                    int delayMs = (!string.IsNullOrEmpty(GlobalData.Instance.GameTcp)) ? int.Parse(GlobalData.Instance.GameTcp) : 0;

                                    // 执行驱动初始化 - 只调用InitializeDriver
                                    int driverResult = AccelerateCore.InitializeDriver(limit1, limit2, delayMs, GlobalData.Instance.ModeOneAccelerationSuccess);

                                    // 在UI线程中执行后续操作
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        // 检查初始化是否成功
                                        if (driverResult == 0)
                                        {
                                            // 让每一次的进度条初始化为0%的状态
                                            GlobalData.Instance.IsAccelerationActive = true;

                                            // 模式一加速成功标志
                                            GlobalData.Instance.ModeOneAccelerationSuccess = 1;

                                            // 执行DNS和PAC逻辑
                                            Task.Run(() =>
                                            {
                                                // DNS解析 - 根据game_dns和DnsProxy状态决定
                                                if (GlobalData.Instance.GameDns == "1" && GlobalData.Instance.DnsProxy)
                                                {
                                                    // The DNS proxy needs both a game_dns of "1" from
                                                    // the route and the user's DnsProxy setting. The DNS
                                                    // and PAC setup run on a pool thread, so the UI
                                                    // thread is not held during setup.
                                                    AccelerateCore.SetDnsProxy(GlobalData.Instance.JdUrl);
                                                }

                                                // 仅当game_pac不为"1"时启动PAC代理支持
                                                if (GlobalData.Instance.GamePac != "1")
                                                {
                                                    // HtmlProxy receives the node URL saved by
                                                    // HandleNodeUrl, the startup timestamp, the PAC text
                                                    // and both limits. It is skipped only when game_pac
                                                    // is "1".
                                                    AccelerateCore.HtmlProxy(
                                                        GlobalData.Instance.JdUrl,
                                                        GlobalData.Instance.StartupTimestamp,  // 使用程序启动时间
                                                        GlobalData.Instance.GamePacTxt,        // 使用HTML文本
                                                        limit1,                                // 使用已解析的limit1
                                                        limit2                                  // 使用已解析的limit2
                                                    );
                                                }
                                            });

                                            // 启动进程监控
                                            CallaRio.Models.ProcessManager.Instance.StartMonitoring(processes =>
                                            {
                                                // 将进程列表转换为字符串
                                                var processNames = new System.Text.StringBuilder();
                                                foreach (var process in processes)
                                                {
                                                    processNames.AppendLine(process);
                                                }
                                            });
                                        }
                                        else
                                        {
                                            // 加速启动失败，重置状态
                                            GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;

                                            // 重置按钮状态
                                            var accelerateBtn = mainWindow.FindName("AccelerateButton") as Button;
                                            // On failure, the state machine, the accelerate
                                            // button, its template progress bar and both timers
                                            // are reset so the user can start again. The mode 2
                                            // branch uses the same reset.
                                            if (accelerateBtn != null)
                                            {
                                                accelerateBtn.Content = "开始加速";

                                                // 隐藏进度条
                                                var progressBar = accelerateBtn.Template.FindName("progressBar", accelerateBtn) as Border;
                                                // progressBar lives in the button's control
                                                // template, so it is found with Template.FindName.
                                                // Clearing the Width animation first lets Width = 0
                                                // take effect, because a running animation's value
                                                // takes precedence over a local value.
                                                if (progressBar != null)
                                                {
                                                    // 先停止任何现有的动画
                                                    progressBar.BeginAnimation(Border.WidthProperty, null);
                                                    // 设置为0宽度
                                                    progressBar.Width = 0;
                                                }
                                            }

                                            // 停止各种计时器
                                            mainWindow.StopProgressTimer();
                                            AccelerateTimer.Instance.Stop();

                                            // 显示错误信息
                                            CustomMessageBox.Show("加速启动模式一失败，请更换模式二重试", "错误", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                                        }
                                    });
                                });
                            }
                            else if (GlobalData.Instance.GameMoshi == "2")
                            {
                                // 模式2为劫持网关两个接口代理模式
                                Task.Run(() =>
                                {
                                    // 从game_upun获取加速次数并解析为limit1和limit2
                                    string[] upunParts = GlobalData.Instance.GameUpun.Split(',');
                                    // Mode 2 parses game_upun the same way, but only limit1
                                    // reaches StartProxy2. limit2 is used only by the PAC proxy.
                                    int limit1 = upunParts.Length > 0 && !string.IsNullOrEmpty(upunParts[0]) ? int.Parse(upunParts[0]) : 300;
                                    int limit2 = upunParts.Length > 1 && !string.IsNullOrEmpty(upunParts[1]) ? int.Parse(upunParts[1]) : 300;

                                    // 调用StartProxy2，传递节点URL和连接数limit1
                                    bool proxyResult = AccelerateCore.StartProxy2(
                                        GlobalData.Instance.JdUrl,
                                        limit1
                                    );

                                    // 在UI线程中执行后续操作
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        // 检查启动是否成功
                                        if (proxyResult)
                                        {
                                            // 让每一次的进度条初始化为0%的状态
                                            GlobalData.Instance.IsAccelerationActive = true;

                                            // 启动PAC支持
                                            Task.Run(() =>
                                            {
                                                // 仅当game_pac不为"1"时启动PAC代理支持
                                                if (GlobalData.Instance.GamePac != "1")
                                                {
                                                    // Route processing from game_luyou runs after the
                                                    // PAC step on the same pool thread, whether or not
                                                    // the PAC proxy was started.
                                                    AccelerateCore.HtmlProxy(
                                                        GlobalData.Instance.JdUrl,
                                                        GlobalData.Instance.StartupTimestamp,  // 使用程序启动时间
                                                        GlobalData.Instance.GamePacTxt,        // 使用HTML文本
                                                        limit1,                                // 使用已解析的limit1
                                                        limit2                                 // 使用已解析的limit2
                                                    );
                                                }

                                                // 无论Web服务器是否成功启动，都处理游戏路由
                                                NetworkAdapter.ProcessRoutes(GlobalData.Instance.GameLuyou);
                                            });
                                        }
                                        else
                                        {
                                            // 加速启动失败，重置状态
                                            GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;

                                            // 重置按钮状态
                                            var accelerateBtn = mainWindow.FindName("AccelerateButton") as Button;
                                            // Same failure reset as in mode 1, apart from the
                                            // error text.
                                            if (accelerateBtn != null)
                                            {
                                                accelerateBtn.Content = "开始加速";

                                                // 隐藏进度条
                                                var progressBar = accelerateBtn.Template.FindName("progressBar", accelerateBtn) as Border;
                                                if (progressBar != null)
                                                {
                                                    // 先停止任何现有的动画
                                                    progressBar.BeginAnimation(Border.WidthProperty, null);
                                                    // 设置为0宽度
                                                    progressBar.Width = 0;
                                                }
                                            }

                                            // 停止各种计时器
                                            mainWindow.StopProgressTimer();
                                            AccelerateTimer.Instance.Stop();

                                            // 显示错误信息
                                            CustomMessageBox.Show("加速启动模式二失败，请更换模式一重试", "错误", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                                        }
                                    });
                                });
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Saves the node's URL and IP, starts AccelerateTimer, and reports the game and server
        /// with a 3001 request of function 32. jd_url must be present. If jd_ip is absent, its
        /// ToString call throws and the catch drops the packet before anything is saved.
        /// </summary>
        private static void HandleNodeUrl(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    return;
                }

                // 解析节点URL
                dynamic jsonObject = JsonConvert.DeserializeObject(packet.AdditionalText);
                if (jsonObject?.jd_url != null)
                {
                    string jdUrl = jsonObject.jd_url.ToString();
                    string jdIp = jsonObject.jd_ip.ToString();

                    // 在UI线程中启动计时器
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 保存节点URL到全局变量
                        GlobalData.Instance.JdUrl = jdUrl;
                        // JdUrl stays in GlobalData, where the proxy starts in HandleGameRoute
                        // read it. The request payload built below is
                        // CurrentGameName(CurrentServerName), for example "GameA(Server1)".
                        GlobalData.Instance.JdIp = jdIp;

                        // 启动加速计时器
                        AccelerateTimer.Instance.Start();

                        // 发送启动类型为32的请求 - 游戏名称（区服名称）
                        var gameServerName = GlobalData.Instance.CurrentGameName + "(" + GlobalData.Instance.CurrentServerName + ")";

                        // 发送启动请求，不阻塞当前操作
                        DllApi.SendRequest(
                            3001,
                            GlobalData.SecretKey,
                            functionId: 32,
                            isEncrypted: 0,
                            jsonData: gameServerName,
                            binaryData: null,
                            binaryDataLength: -1
                        );
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds a RechargePriceConfig from the pushed price JSON and stores it as
        /// CurrentPriceConfig. It then asynchronously updates the promo texts in an open
        /// RechargeWindow and raises OnPriceConfigUpdated. If no text can be found, or the JSON or
        /// the mode and server_id conversions fail, the exception is swallowed and the previous
        /// config stays.
        /// </summary>
        private static void HandleRechargePrice(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 优先使用AdditionalText
                string priceDataJson = packet.AdditionalText;

                // 如果AdditionalText为空，尝试从原始数据中解析
                if (string.IsNullOrEmpty(priceDataJson))
                {
                    // 假设数据格式为：包头 + JSON长度(4字节) + JSON数据
                    int jsonStartIndex = 4;
                    // The raw fallback skips the first four bytes, decodes the rest as UTF-8 and
                    // trims NUL padding at both ends; a 10-byte buffer decodes bytes 4 to 9.
                    // Buffers of four bytes or fewer leave the text empty.
                    if (rawData.Length > jsonStartIndex)
                    {
                        int dataLength = rawData.Length - jsonStartIndex;
                        if (dataLength > 0)
                        {
                            priceDataJson = Encoding.UTF8.GetString(rawData, jsonStartIndex, dataLength).Trim('\0');
                        }
                    }
                }

                if (string.IsNullOrEmpty(priceDataJson))
                {
                    // Thrown only to reach the catch below, which leaves CurrentPriceConfig
                    // unchanged.
                    throw new Exception("无法获取有效的价格数据");
                }


                // 保存服务器推送的价格数据到全局变量
                var priceData = JsonConvert.DeserializeObject<Dictionary<string, object>>(priceDataJson);
                // priceData is a flat dictionary with "mode", "server_id", "Monthly", "PointCards"
                // and package keys "1" to "12". The helpers read package values only when they are
                // JSON objects; anything else yields 0.
                var config = new RechargePriceConfig();

                // 从priceData中获取配置字段
                config.RawData = priceData;

                // 提取 mode 字段 - 作用于月卡、计时和独享充值列表中的游戏
                if (priceData.TryGetValue("mode", out object modeObj))
                {
                    // Convert.ToInt32 accepts the long that Json.NET produces for integers, and
                    // numeric strings. Other text throws and abandons the whole update. Without
                    // the key, the default of 0 remains.
                    config.AllowedPaymentMethod = Convert.ToInt32(modeObj);
                }

                // 提取 server_id 字段 - 控制是否显示"应用于多客户端"选项
                if (priceData.TryGetValue("server_id", out object serverIdObj))
                {
                    // Without server_id, ClientId stays 0. Below, keys "1"–"4" fill the month-card
                    // tiers, "5"–"8" the point cards and "9"–"12" the exclusive tiers. A missing
                    // key gives price 0 and duration 0.
                    config.ClientId = Convert.ToInt32(serverIdObj);
                }

                // 提取月卡配置
                config.MonthlyCard = new MonthlyCardConfig
                {
                    Monthly = GetPriceFromData(priceData, "1"),
                    Quarterly = GetPriceFromData(priceData, "2"),
                    HalfYear = GetPriceFromData(priceData, "3"),
                    Yearly = GetPriceFromData(priceData, "4"),
                    MonthlyDays = GetDurationFromData(priceData, "1"),
                    QuarterlyDays = GetDurationFromData(priceData, "2"),
                    HalfYearDays = GetDurationFromData(priceData, "3"),
                    YearlyDays = GetDurationFromData(priceData, "4")
                };

                // 提取点卡配置  
                config.PointCard = new PointCardConfig
                {
                    Points100 = GetPriceFromData(priceData, "5"),  // 注意ID5对应100点卡
                    Points300 = GetPriceFromData(priceData, "6"),  // ID6对应300点卡
                    Points500 = GetPriceFromData(priceData, "7"),  // ID7对应500点卡
                    Points1000 = GetPriceFromData(priceData, "8"), // ID8对应1000点卡

                    Points100Seconds = GetDurationFromData(priceData, "5"),
                    Points300Seconds = GetDurationFromData(priceData, "6"),
                    Points500Seconds = GetDurationFromData(priceData, "7"),
                    Points1000Seconds = GetDurationFromData(priceData, "8")
                };

                // 提取专享套餐配置
                config.Exclusive = new ExclusiveConfig
                {
                    Monthly = GetPriceFromData(priceData, "9"),
                    Quarterly = GetPriceFromData(priceData, "10"),
                    HalfYear = GetPriceFromData(priceData, "11"),
                    Yearly = GetPriceFromData(priceData, "12"),

                    MonthlyDays = GetDurationFromData(priceData, "9"),
                    QuarterlyDays = GetDurationFromData(priceData, "10"),
                    HalfYearDays = GetDurationFromData(priceData, "11"),
                    YearlyDays = GetDurationFromData(priceData, "12")
                };

                // 存储完整配置
                CurrentPriceConfig = config;

                // 使用最新数据更新UI上的促销文本（异步执行）
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // 更新月卡促销文本
                    if (priceData.TryGetValue("Monthly", out object monthlyObj) &&
                        priceData.TryGetValue("PointCards", out object pointCardsObj))
                    {
                        // This runs later through BeginInvoke, after CurrentPriceConfig has
                        // already been replaced, so GetCurrentPriceConfig returns the new data
                        // before the UI and the event catch up. Promo texts change only if both
                        // the Monthly and PointCards keys exist and a RechargeWindow is open.
                        // OnPriceConfigUpdated is raised either way, with a null sender.
                        var rechargeWindow = Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
                        if (rechargeWindow != null)
                        {
                            // 更新月卡促销文本
                            var monthlyPromoText = rechargeWindow.FindName("MonthlyPromoText") as TextBlock;
                            if (monthlyPromoText != null)
                            {
                                // 确保文本被成功设置
                                string promoMonthly = monthlyObj.ToString();
                                // Besides the named MonthlyPromoText, a TextBlock also gets the
                                // same text when it is white, 80 high, placed in a Grid, has a
                                // left margin of 18, 22 or 26 and a top margin from 12 to 20, and
                                // shares the named block's visibility. Changing those layout
                                // values in XAML stops it from being updated.
                                monthlyPromoText.Text = promoMonthly;

                                // 强制更新显示一次，确保保持白色样式
                                foreach (var tb in RechargeWindow.FindVisualChildren<TextBlock>(rechargeWindow)
                                    .Where(tb =>
                                        tb.Visibility == monthlyPromoText.Visibility &&
                                        tb.Foreground is SolidColorBrush brush &&
                                        brush.Color == Colors.White &&
                                        tb.Height == 80 &&
                                        tb.Parent is Grid &&
                                        (tb.Margin.Left == 18 || tb.Margin.Left == 22 || tb.Margin.Left == 26) &&
                                        tb.Margin.Top >= 12 && tb.Margin.Top <= 20))
                                {
                                    tb.Text = promoMonthly;
                                }
                            }

                            // 更新点卡促销文本
                            var pointCardsPromoText = rechargeWindow.FindName("PointCardsPromoText") as TextBlock;
                            if (pointCardsPromoText != null)
                            {
                                // 确保文本被成功设置
                                string promoPointCards = pointCardsObj.ToString();
                                // Point-card copies are matched the same way but with left margins
                                // of 16, 20 or 24, which keeps them apart from the month-card
                                // copies.
                                pointCardsPromoText.Text = promoPointCards;

                                // 强制更新显示一次，确保保持白色样式
                                foreach (var tb in RechargeWindow.FindVisualChildren<TextBlock>(rechargeWindow)
                                    .Where(tb =>
                                        tb.Visibility == pointCardsPromoText.Visibility &&
                                        tb.Foreground is SolidColorBrush brush &&
                                        brush.Color == Colors.White &&
                                        tb.Height == 80 &&
                                        tb.Parent is Grid &&
                                        (tb.Margin.Left == 16 || tb.Margin.Left == 20 || tb.Margin.Left == 24) &&
                                        tb.Margin.Top >= 12 && tb.Margin.Top <= 20))
                                {
                                    tb.Text = promoPointCards;
                                }
                            }
                        }
                    }

                    // 触发价格配置更新事件 - 在UI更新完成后触发
                    OnPriceConfigUpdated?.Invoke(null, config);
                }));
            }
            catch (Exception ex)
            {
            }
        }

        // 辅助方法 - 从价格数据中获取价格值
        private static decimal GetPriceFromData(Dictionary<string, object> data, string key)
        {
            // Reads field "-1" of the package object as a decimal. It returns 0 when the key is
            // missing, the value is not a JSON object, or the field is absent or unparsable. For
            // the format shown below, the result is 14.8.
            try
            {
                if (data.TryGetValue(key, out object value))
                {
                    // 检查数据格式是否符合新格式
                    if (value is Newtonsoft.Json.Linq.JObject obj)
                    {
                        // 新格式: {"-1":"14.8","-2":"7","-3":"msgText"}
                        if (obj["-1"] != null && decimal.TryParse(obj["-1"].ToString(), out decimal price))
                        {
                            return price;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return 0;
        }

        // 辅助方法 - 从价格数据中获取时长
        private static int GetDurationFromData(Dictionary<string, object> data, string key)
        {
            // Reads field "-2" as an int, so "7" gives 7, while "7.5" or an absent field gives 0.
            try
            {
                if (data.TryGetValue(key, out object value))
                {
                    // 检查数据格式是否符合新格式
                    if (value is Newtonsoft.Json.Linq.JObject obj)
                    {
                        // 新格式: {"-1":"14.8","-2":"7","-3":"msgText"}
                        if (obj["-2"] != null && int.TryParse(obj["-2"].ToString(), out int duration))
                        {
                            return duration;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return 0;
        }

        // 辅助方法 - 从价格数据中获取赠送天数
        public static string GetBonusDaysFromData(Dictionary<string, object> data, string key)
        {
            // Reads field "-3" as its raw string form, or returns an empty string in every failing
            // case. It is public, so other classes can use it on RechargePriceConfig.RawData.
            try
            {
                if (data.TryGetValue(key, out object value))
                {
                    // 检查数据格式是否符合新格式
                    if (value is Newtonsoft.Json.Linq.JObject obj)
                    {
                        // 新格式: {"-1":"14.8","-2":"7","-3":"msgText"}
                        if (obj["-3"] != null)
                        {
                            // 直接返回原始字符串，保留所有特殊字符
                            return obj["-3"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return string.Empty;
        }

        // 用于价格配置更新的自定义事件
        public static event EventHandler<RechargePriceConfig> OnPriceConfigUpdated;

        // 二维码URL接收事件
        public static event EventHandler<string> QRCodeUrlReceived;

        /// <summary>
        /// Treats the trimmed packet text as the QR code URL and raises QRCodeUrlReceived on the UI
        /// thread without waiting. Blank text raises nothing, and the sender argument is always
        /// null.
        /// </summary>
        private static void HandlePaymentQRCode(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 直接获取附加文本中的二维码URL
                string qrCodeUrl = packet.AdditionalText?.Trim() ?? string.Empty;

                if (string.IsNullOrEmpty(qrCodeUrl))
                {
                    return;
                }

                // 通知UI二维码URL已接收
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    QRCodeUrlReceived?.Invoke(null, qrCodeUrl);
                }));
            }
            catch (Exception ex)
            {
            }
        }

        // 独享加速游戏名称解析方法
        private static void HandleExclusiveGameData(int clientId, TcpPacket packet, byte[] rawData)
        {
            // Fills the recharge window's game grid with the pushed exclusive game names, all
            // unselected. Everything, including the GlobalData copy and the
            // OnExclusiveGameDataReceived event, happens only when a RechargeWindow is open;
            // otherwise the list is dropped.
            try
            {
                if (string.IsNullOrEmpty(packet.AdditionalText))
                {
                    return;
                }

                // 解析专属节点的游戏名称列表
                var gameData = JsonConvert.DeserializeObject<List<ExclusiveGameData>>(packet.AdditionalText);

                if (gameData != null && gameData.Count > 0)
                {
                    // 在UI线程中更新游戏列表
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // 获取当前打开的充值窗口
                        var rechargeWindow = Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();
                        if (rechargeWindow != null)
                        {
                            // 创建游戏列表项集合
                            var gameNames = new System.Collections.ObjectModel.ObservableCollection<GameNameItem>();
                            foreach (var item in gameData)
                            {
                                gameNames.Add(new GameNameItem { GameName = item.game_name, IsSelected = false });
                            }

                            // 更新游戏列表
                            if (rechargeWindow.GameNameGrid != null)
                            {
                                // ItemsSource and originalGameList receive the same collection
                                // instance, so changes made through the grid are visible through
                                // originalGameList too.
                                rechargeWindow.GameNameGrid.ItemsSource = gameNames;
                                // 更新原始游戏列表
                                rechargeWindow.originalGameList = gameNames;
                            }

                            // 将数据存储到全局变量中
                            GlobalData.Instance.ExclusiveGameData = gameData;

                            // 触发事件通知游戏列表已更新
                            OnExclusiveGameDataReceived?.Invoke(null, gameData);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
            }
        }

        // 独享游戏数据接收事件
        public static event EventHandler<List<ExclusiveGameData>> OnExclusiveGameDataReceived;

        // 独享游戏数据的数据结构
        public class ExclusiveGameData
        {
            /// <summary>
            /// Property names match the JSON keys, so Json.NET maps them by name. game_qu is read,
            /// but only game_name goes into the grid.
            /// </summary>
            public string game_name { get; set; }
            public string game_qu { get; set; }
        }

        // 本地价格配置类
        public class RechargePriceConfig
        {
            /// <summary>
            /// ClientId holds the server_id value from the push, not a connection id. It stays 0
            /// when the push has no server_id.
            /// </summary>
            public int ClientId { get; set; }
            /// <summary>
            /// Overwritten from "mode" when the push contains it.
            /// </summary>
            public int AllowedPaymentMethod { get; set; } = 0; // 默认值为0，支持两种方式
            /// <summary>
            /// HandleRechargePrice always creates the three package groups, so they are non-null on
            /// any config it stores.
            /// </summary>
            public MonthlyCardConfig MonthlyCard { get; set; }
            public PointCardConfig PointCard { get; set; }
            public ExclusiveConfig Exclusive { get; set; }

            // 完整的原始数据对象，用于处理动态键
            public Dictionary<string, object> RawData { get; set; }
        }

        // 月卡配置
        public class MonthlyCardConfig
        {
            /// <summary>
            /// Filled from keys "1" to "4". Prices come from field "-1" and day counts from field
            /// "-2", each 0 when missing.
            /// </summary>
            public decimal Monthly { get; set; }          // 月卡余额价
            public decimal Quarterly { get; set; }       // 季卡余额价
            public decimal HalfYear { get; set; }        // 半年余额价
            public decimal Yearly { get; set; }          // 年卡余额价

            public int MonthlyDays { get; set; }         // 月卡余额时长
            public int QuarterlyDays { get; set; }      // 季卡余额时长
            public int HalfYearDays { get; set; }       // 半年余额时长
            public int YearlyDays { get; set; }         // 年卡余额时长
        }

        // 点卡配置
        public class PointCardConfig
        {
            /// <summary>
            /// Filled from keys "5" to "8". Prices come from field "-1" and second counts from
            /// field "-2".
            /// </summary>
            public decimal Points100 { get; set; }       // 100点卡
            public decimal Points300 { get; set; }       // 300点卡
            public decimal Points500 { get; set; }       // 500点卡
            public decimal Points1000 { get; set; }     // 1000点卡

            public int Points100Seconds { get; set; }   // 100点卡时长(秒)
            public int Points300Seconds { get; set; }   // 300点卡时长(秒)
            public int Points500Seconds { get; set; }   // 500点卡时长(秒)
            public int Points1000Seconds { get; set; } // 1000点卡时长(秒)
        }

        // 专享套餐配置
        public class ExclusiveConfig
        {
            /// <summary>
            /// Filled from keys "9" to "12" in the same way as the month-card tiers.
            /// </summary>
            public decimal Monthly { get; set; }         // 专享月卡
            public decimal Quarterly { get; set; }       // 专享季卡
            public decimal HalfYear { get; set; }        // 专享半年
            public decimal Yearly { get; set; }          // 专享年卡

            public int MonthlyDays { get; set; }         // 专享月卡天数
            public int QuarterlyDays { get; set; }      // 专享季卡天数
            public int HalfYearDays { get; set; }       // 专享半年天数
            public int YearlyDays { get; set; }         // 专享年卡天数
        }

        /// <summary>
        /// This method has no try block, so an exception inside the Invoke is rethrown to
        /// TaskProcessFunction, whose catch discards it. If there is no LoginWindow or no
        /// RegisterErrorMessage block, nothing is shown.
        /// </summary>
        private static void HandleRegisterCodeError()
        {
            // 触发注册验证码错误事件
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 通知登录窗口显示注册验证码错误
                var loginWindow = Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
                if (loginWindow != null)
                {
                    var errorMessageTextBlock = loginWindow.FindName("RegisterErrorMessage") as TextBlock;
                    if (errorMessageTextBlock != null)
                    {
                        errorMessageTextBlock.Text = "验证码错误";
                    }
                }
            });
        }

        /// <summary>
        /// Same pattern as HandleRegisterCodeError, writing a different message into
        /// RegisterErrorMessage.
        /// </summary>
        private static void HandleRegisterAccountExists()
        {
            // 触发注册帐号已经被注册事件
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 通知登录窗口显示帐号已经被注册错误
                var loginWindow = Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
                if (loginWindow != null)
                {
                    var errorMessageTextBlock = loginWindow.FindName("RegisterErrorMessage") as TextBlock;
                    if (errorMessageTextBlock != null)
                    {
                        errorMessageTextBlock.Text = "帐号已经被注册";
                    }
                }
            });
        }

        /// <summary>
        /// Writes the success text into ResetErrorMessage, then switches LoginTabControl to its
        /// first tab. The toast appears only when that tab control is found.
        /// </summary>
        private static void HandlePasswordResetSuccess()
        {
            // 触发修改密码成功事件
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 通知登录窗口显示密码修改成功
                var loginWindow = Application.Current.Windows.OfType<LoginWindow>().FirstOrDefault();
                if (loginWindow != null)
                {
                    var errorMessageTextBlock = loginWindow.FindName("ResetErrorMessage") as TextBlock;
                    if (errorMessageTextBlock != null)
                    {
                        errorMessageTextBlock.Text = "密码修改成功,请登录";
                    }

                    // 切换到账号登录界面
                    var tabControl = loginWindow.FindName("LoginTabControl") as TabControl;
                    if (tabControl != null)
                    {
                        tabControl.SelectedIndex = 0; // 切换到第一个标签页（账号登录）
                        Toast.Show(ToastType.Success, "密码修改成功,请登录");
                    }
                }
            });
        }

        /// <summary>
        /// Reacts to the server confirming the timer start. It stops MainWindow's private button
        /// timeout timer by reflection, restyles StartTimerButton as running, sets IsTimerRunning
        /// and starts TimeDisplayTimer. Every step after the reflection depends on finding the
        /// button, so without it the global timer state is left unchanged.
        /// </summary>
        private static void HandleTimerStart()
        {
            // 触发启动计时事件
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 获取主窗口
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                {
                    // 停止超时计时器（如果还在运行）
                    var buttonTimeoutTimer = mainWindow.GetType().GetField("_buttonTimeoutTimer",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(mainWindow) as System.Windows.Threading.DispatcherTimer;
                    // GetField returns null if the private field is renamed or removed, and the
                    // stop is then skipped silently.
                    buttonTimeoutTimer?.Stop();

                    // 更新计时按钮为"停止计时"状态
                    var timerButton = mainWindow.FindName("StartTimerButton") as Button;
                    // The state changes below happen at once; only re-enabling the button waits
                    // three seconds. That continuation runs on a pool thread, so it goes back
                    // through the dispatcher to touch the button.
                    if (timerButton != null)
                    {
                        // 继续禁用按钮3秒，然后才启用
                        Task.Delay(3000).ContinueWith(_ =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                timerButton.IsEnabled = true;
                            });
                        });

                        timerButton.Content = "停止计时";
                        timerButton.Background = (Brush)new BrushConverter().ConvertFrom("#E8595E");
                        timerButton.Foreground = Brushes.White;

                        // 更新全局状态
                        GlobalData.Instance.IsTimerRunning = true;

                        // 启动时间显示计时器
                        TimeDisplayTimer.Instance.Start();

                        // 显示通知
                        Toast.Show(ToastType.Success, "计时开始");
                    }
                }
            });
        }

        /// <summary>
        /// Mirrors HandleTimerStart for a pause. It gives the button its start look back, clears
        /// IsTimerRunning and stops TimeDisplayTimer. If acceleration is active, it also stops it
        /// on a pool thread without waiting.
        /// </summary>
        private static void HandleTimerPause()
        {
            // 触发暂停计时事件
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 获取主窗口
                var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                if (mainWindow != null)
                {
                    // 停止超时计时器（如果还在运行）
                    var buttonTimeoutTimer = mainWindow.GetType().GetField("_buttonTimeoutTimer",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(mainWindow) as System.Windows.Threading.DispatcherTimer;
                    buttonTimeoutTimer?.Stop();

                    // 更新计时按钮为"开始计时"状态
                    var timerButton = mainWindow.FindName("StartTimerButton") as Button;
                    // Same three-second re-enable as in HandleTimerStart.
                    if (timerButton != null)
                    {
                        // 继续禁用按钮3秒，然后才启用
                        Task.Delay(3000).ContinueWith(_ =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                timerButton.IsEnabled = true;
                            });
                        });

                        timerButton.Content = "开始计时";
                        timerButton.Background = (Brush)new BrushConverter().ConvertFrom("#FFC107");
                        timerButton.Foreground = (Brush)new BrushConverter().ConvertFrom("#FF1A1D23");

                        // 更新全局状态
                        GlobalData.Instance.IsTimerRunning = false;

                        // 停止时间显示计时器并重置为0
                        TimeDisplayTimer.Instance.Stop();

                        // 显示通知
                        Toast.Show(ToastType.Info, "计时已停止");

                        // 如果加速正在运行，自动停止加速
                        if (GlobalData.Instance.IsAccelerationActive)
                        {
                            // 异步调用加速停止方法，避免阻塞UI线程
                            Task.Run(async () =>
                            {
                                // Task.Run keeps the UI thread free while StopAcceleration runs,
                                // and this Invoke does not wait for it.
                                await AccelerationStopHandler.StopAcceleration();
                            });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Only stops the private button timeout timer and shows a toast. It leaves the button,
        /// IsTimerRunning and TimeDisplayTimer as they are.
        /// </summary>
        private static void HandleTimerStopped(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 在UI线程中显示通知
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 获取主窗口
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

                    if (mainWindow != null)
                    {
                        // 停止超时计时器（如果还在运行）
                        var buttonTimeoutTimer = mainWindow.GetType().GetField("_buttonTimeoutTimer",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(mainWindow) as System.Windows.Threading.DispatcherTimer;
                        buttonTimeoutTimer?.Stop();
                    }

                    // 显示通知
                    Toast.Show(ToastType.Info, "计时已停止");
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Tears down acceleration on a server order. It stops the timers, resets the state machine
        /// and every acceleration-related control, then calls StopAcceleration and shows an error
        /// toast. The sequence runs as one async lambda on the UI thread, and its short awaits
        /// resume on that thread. Nothing happens if no MainWindow is open.
        /// </summary>
        private static async void HandleForceStopAcceleration(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 使用InvokeAsync确保及时响应
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // 获取主窗口
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null)
                    {
                        // 先停止进度条动画计时器
                        mainWindow.StopProgressTimer();

                        // 清理背景计时器防止重启动画
                        var bgTimerField = mainWindow.GetType().GetField("_progressBackgroundTimer",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        // The background progress timer is found by reflection, disposed, and its
                        // field set to null so it cannot fire again and restart the animation. A
                        // renamed field, or a timer of another type, skips this step.
                        if (bgTimerField != null)
                        {
                            var timer = bgTimerField.GetValue(mainWindow) as System.Threading.Timer;
                            if (timer != null)
                            {
                                timer.Dispose();
                                bgTimerField.SetValue(mainWindow, null);
                            }
                        }

                        // 立即停止加速功能
                        // 重置加速状态机
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Invoked from the UI thread itself at Send priority, so it runs at
                            // once, before the 100 ms wait.
                            GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                        }, System.Windows.Threading.DispatcherPriority.Send);

                        // 使用await而非ContinueWith，这样可以在业务逻辑中等待
                        await Task.Delay(100);

                        // AccelerationTimer is stopped and cleared only after the state reset has
                        // had 100 ms to take effect.
                        if (GlobalData.Instance.AccelerationTimer != null)
                        {
                            GlobalData.Instance.AccelerationTimer.Stop();
                            GlobalData.Instance.AccelerationTimer = null;
                        }

                        mainWindow.SetAnimationState(false);

                        AccelerateTimer.Instance.Stop();

                        // 以最高优先级执行UI重置
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // 重置加速按钮UI
                            var accelerateBtn = mainWindow.FindName("AccelerateButton") as Button;
                            // BeginAnimation with null removes any Content animation, so the plain
                            // Content assignment is what the button shows.
                            if (accelerateBtn != null)
                            {
                                // 清除动画
                                accelerateBtn.BeginAnimation(Button.ContentProperty, null);

                                // 设置按钮内容
                                accelerateBtn.Content = "开始加速";

                                // 隐藏进度条
                                var progressBar = accelerateBtn.Template.FindName("progressBar", accelerateBtn) as Border;
                                if (progressBar != null)
                                {
                                    progressBar.BeginAnimation(Border.WidthProperty, null);
                                    progressBar.Width = 0;
                                }

                                // 恢复背景阴影颜色
                                var background = accelerateBtn.Template.FindName("background", accelerateBtn) as Border;
                                // Only a DropShadowEffect on the template's background border is
                                // recoloured; other effect types are left as they are.
                                if (background != null && background.Effect is System.Windows.Media.Effects.DropShadowEffect dropShadow)
                                {
                                    // 恢复为浅黄色
                                    dropShadow.Color = (Color)ColorConverter.ConvertFromString("#FFD54F");
                                }
                            }
                        }, System.Windows.Threading.DispatcherPriority.Send);

                        // 给UI一个时间确保更新
                        await Task.Delay(50);

                        // 再次确认按钮状态
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var accelerateBtn = mainWindow.FindName("AccelerateButton") as Button;
                            // After a further 50 ms, the button text is checked again and reset if
                            // anything changed it in the meantime.
                            if (accelerateBtn != null && accelerateBtn.Content.ToString() != "开始加速")
                            {
                                // 双重确认，如果仍然有问题，再次设置
                                accelerateBtn.Content = "开始加速";
                            }
                        }, System.Windows.Threading.DispatcherPriority.Send);

                        // 重置延迟显示
                        var delayLabel = mainWindow.FindName("DelayLabel") as TextBlock;
                        if (delayLabel != null)
                        {
                            delayLabel.Text = "0ms";
                        }

                        // 重置流量显示
                        var trafficLabel = mainWindow.FindName("TrafficLabel") as TextBlock;
                        if (trafficLabel != null)
                        {
                            trafficLabel.Text = "0KB";
                        }

                        // 恢复所有游戏卡片按钮状态
                        var cardsPanel = mainWindow.FindName("GameCardsPanel") as WrapPanel;
                        // Walks WrapPanel, Border, Grid, Border, StackPanel, Button. Only buttons
                        // at exactly that nesting depth are reset, so a change in the card layout
                        // leaves those buttons untouched.
                        if (cardsPanel != null)
                        {
                            foreach (var child in cardsPanel.Children)
                            {
                                if (child is Border cardBorder)
                                {
                                    // 卡片包含Grid
                                    if (cardBorder.Child is Grid cardGrid)
                                    {
                                        foreach (var gridChild in cardGrid.Children)
                                        {
                                            if (gridChild is Border buttonBorder)
                                            {
                                                // 按钮包含StackPanel
                                                if (buttonBorder.Child is StackPanel stackPanel)
                                                {
                                                    foreach (var spChild in stackPanel.Children)
                                                    {
                                                        if (spChild is Button gameButton)
                                                        {
                                                            // 更改按钮文本
                                                            gameButton.Content = "立即加速";
                                                            // 恢复正常样式
                                                            gameButton.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFC107"); // 正常模式背景色
                                                            gameButton.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF313740"); // 正常模式文字颜色
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // 重置开始计时按钮
                        var timerButton = mainWindow.FindName("StartTimerButton") as Button;
                        if (timerButton != null)
                        {
                            // The timer button gets its start look and is explicitly enabled,
                            // whatever state it was in before.
                            timerButton.Content = "开始计时";
                            timerButton.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFC107"); // 恢复按钮的黄色背景
                            timerButton.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF1A1D23");
                            // 确保按钮启用
                            timerButton.IsEnabled = true;
                        }

                        // 停止加速功能
                        AccelerationStopHandler.StopAcceleration();

                        // 显示通知
                        Toast.Show(ToastType.Error, "加速失败，请重试");
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Closes the recharge and settings windows and shows the server text or a default message.
        /// It resets a running timed-billing countdown with a 5001 request, then asks for fresh
        /// account data with an 8888 request of function 10. The notification handlers below follow
        /// the same steps, with the differences noted on each.
        /// </summary>
        private static void HandleRechargeSuccess(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                string message = "充值成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    // The trimmed server text replaces the default message when present.
                    message = packet.AdditionalText.Trim();
                }

                // 在UI线程中显示通知并关闭充值窗口
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 获取当前打开的充值窗口
                    var rechargeWindow = Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();

                    // 关闭充值窗口
                    if (rechargeWindow != null)
                    {
                        rechargeWindow.Close();
                    }

                    // 关闭设置窗口
                    var settingsWindow = Application.Current.Windows.OfType<SettingsWindow>().FirstOrDefault();
                    if (settingsWindow != null)
                    {
                        settingsWindow.Close();
                    }

                    // 显示充值成功通知
                    Toast.Show(ToastType.Success, message);

                    // 如果是计时模式（BillingMode == 2）且处于计时状态，需要重置计时
                    if (GlobalData.Instance.BillingMode == 2 &&
                        GlobalData.Instance.UserInfo != null &&
                        GlobalData.Instance.IsTimerRunning)
                    {
                        // 发送协议5001重置计时服务器端状态
                        string deviceno = GlobalData.Instance.UserInfo.PhoneNumber ?? "";
                        // The reset applies only in timed billing with a running timer. It sends
                        // 5001 of function 2 with the phone number, then clears IsTimerRunning and
                        // stops the local countdown.
                        DllApi.SendRequest(
                            5001,
                            GlobalData.SecretKey,
                            functionId: 2,
                            isEncrypted: 0,
                            jsonData: deviceno,
                            binaryData: null,
                            binaryDataLength: -1
                        );

                        // 更新显示为00:00:00
                        GlobalData.Instance.IsTimerRunning = false;
                        TimeDisplayTimer.Instance.Stop();
                    }

                    // 主动向服务器请求最新的账户信息
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    // The account refresh is sent only while a MainWindow is open, with
                    // "PhoneNumber@UserPs" as its payload.
                    if (mainWindow != null && GlobalData.Instance.UserInfo != null)
                    {
                        // 请求最新账户信息
                        string loginRequest = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;

                        // 发送请求获取最新的用户信息
                        DllApi.SendRequest(
                            8888,
                            GlobalData.SecretKey,
                            functionId: 10, // 使用协议10请求用户信息
                            isEncrypted: 0,
                            jsonData: loginRequest,
                            binaryData: null,
                            binaryDataLength: -1
                        );
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same as HandleRechargeSuccess, except that only the recharge window is closed and the
        /// settings window stays open.
        /// </summary>
        private static void HandleMonthlyRechargeNotification(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                string message = "充值成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    message = packet.AdditionalText.Trim();
                }

                // 在UI线程中显示通知并关闭充值窗口
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 获取当前打开的充值窗口
                    var rechargeWindow = Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();

                    // 关闭充值窗口
                    if (rechargeWindow != null)
                    {
                        rechargeWindow.Close();
                    }

                    // 显示充值成功通知
                    Toast.Show(ToastType.Success, message);

                    // 如果是计时模式（BillingMode == 2）且处于计时状态，需要重置计时
                    if (GlobalData.Instance.BillingMode == 2 &&
                        GlobalData.Instance.UserInfo != null &&
                        GlobalData.Instance.IsTimerRunning)
                    {
                        // 发送协议5001重置计时服务器端状态
                        string deviceno = GlobalData.Instance.UserInfo.PhoneNumber ?? "";
                        DllApi.SendRequest(
                            5001,
                            GlobalData.SecretKey,
                            functionId: 2,
                            isEncrypted: 0,
                            jsonData: deviceno,
                            binaryData: null,
                            binaryDataLength: -1
                        );

                        // 更新显示为00:00:00
                        GlobalData.Instance.IsTimerRunning = false;
                        TimeDisplayTimer.Instance.Stop();
                    }

                    // 主动向服务器请求最新的账户信息
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null && GlobalData.Instance.UserInfo != null)
                    {
                        // 请求最新账户信息
                        string loginRequest = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;

                        // 发送请求获取最新的用户信息
                        DllApi.SendRequest(
                            8888,
                            GlobalData.SecretKey,
                            functionId: 10, // 使用协议10请求用户信息
                            isEncrypted: 0,
                            jsonData: loginRequest,
                            binaryData: null,
                            binaryDataLength: -1
                        );
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same as the monthly notification but without the timer reset. The countdown keeps
        /// running, and only the account refresh is requested.
        /// </summary>
        private static void HandleTimedRechargeNotification(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                string message = "计时充值成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    message = packet.AdditionalText.Trim();
                }

                // 在UI线程中显示通知并关闭充值窗口
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 获取当前打开的充值窗口
                    var rechargeWindow = Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();

                    // 关闭充值窗口
                    if (rechargeWindow != null)
                    {
                        rechargeWindow.Close();
                    }

                    // 显示充值成功通知
                    Toast.Show(ToastType.Success, message);

                    // 主动向服务器请求最新的账户信息
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null && GlobalData.Instance.UserInfo != null)
                    {
                        // 请求最新账户信息
                        string loginRequest = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;

                        // 发送请求获取最新的用户信息
                        DllApi.SendRequest(
                            8888,
                            GlobalData.SecretKey,
                            functionId: 10, // 使用协议10请求用户信息
                            isEncrypted: 0,
                            jsonData: loginRequest,
                            binaryData: null,
                            binaryDataLength: -1
                        );
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same steps as HandleMonthlyRechargeNotification, with its own default message.
        /// </summary>
        private static void HandleExclusiveRechargeNotification(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                string message = "独享充值成功";
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    message = packet.AdditionalText.Trim();
                }

                // 在UI线程中显示通知并关闭充值窗口
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 获取当前打开的充值窗口
                    var rechargeWindow = Application.Current.Windows.OfType<RechargeWindow>().FirstOrDefault();

                    // 关闭充值窗口
                    if (rechargeWindow != null)
                    {
                        rechargeWindow.Close();
                    }

                    // 显示充值成功通知
                    Toast.Show(ToastType.Success, message);

                    // 如果是计时模式（BillingMode == 2）且处于计时状态，需要重置计时
                    if (GlobalData.Instance.BillingMode == 2 &&
                        GlobalData.Instance.UserInfo != null &&
                        GlobalData.Instance.IsTimerRunning)
                    {
                        // 发送协议5001重置计时服务器端状态
                        string deviceno = GlobalData.Instance.UserInfo.PhoneNumber ?? "";
                        DllApi.SendRequest(
                            5001,
                            GlobalData.SecretKey,
                            functionId: 2,
                            isEncrypted: 0,
                            jsonData: deviceno,
                            binaryData: null,
                            binaryDataLength: -1
                        );

                        // 更新显示为00:00:00
                        GlobalData.Instance.IsTimerRunning = false;
                        TimeDisplayTimer.Instance.Stop();
                    }

                    // 主动向服务器请求最新的账户信息
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null && GlobalData.Instance.UserInfo != null)
                    {
                        // 请求最新账户信息
                        string loginRequest = GlobalData.Instance.UserInfo.PhoneNumber + "@" + GlobalData.Instance.UserInfo.UserPs;

                        // 发送请求获取最新的用户信息
                        DllApi.SendRequest(
                            8888,
                            GlobalData.SecretKey,
                            functionId: 10, // 使用协议10请求用户信息
                            isEncrypted: 0,
                            jsonData: loginRequest,
                            binaryData: null,
                            binaryDataLength: -1
                        );
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        private static void HandleDisconnectRequest(int clientId, TcpPacket packet, byte[] rawData)
        {
            // 这个协议用于让客户端主动断开连接，当前不做处理
        }

        /// <summary>
        /// Replaces GlobalData.FreeGameList with the game_name of each entry that has one, writing
        /// from the processing thread without the dispatcher. An empty or null list, or a parse
        /// failure, keeps the previous list.
        /// </summary>
        private static void HandleFreeGameList(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                if (!string.IsNullOrEmpty(packet.AdditionalText))
                {
                    // 解析游戏列表JSON
                    var gameList = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(packet.AdditionalText);

                    if (gameList != null && gameList.Count > 0)
                    {
                        // 取出可试玩的游戏名称
                        var freeGames = new List<string>();
                        foreach (var game in gameList)
                        {
                            if (game.ContainsKey("game_name"))
                            {
                                freeGames.Add(game["game_name"]);
                            }
                        }

                        // 更新全局变量中的可试玩游戏列表
                        GlobalData.Instance.FreeGameList = freeGames;

                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Handles a failed node on the UI thread. It stops the progress timer, resets the state
        /// machine, calls StopAcceleration and shows a toast at once. About 100 ms later it stops
        /// the acceleration timers and resets the button and labels. Unlike the forced stop, it
        /// does not touch the game cards or the timer button.
        /// </summary>
        private static void HandleAccelerationFailure(int clientId, TcpPacket packet, byte[] rawData)
        {
            try
            {
                // 在UI线程中执行所有操作
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 立即执行关键操作
                    var mainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                    if (mainWindow != null)
                    {
                        // 停止进度条动画
                        mainWindow.StopProgressTimer();

                        // 重置加速状态机（最先执行）
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Runs inline, because this Invoke is made from the UI thread at Send
                            // priority.
                            GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                        }, System.Windows.Threading.DispatcherPriority.Send);

                        // 增加短暂延迟确保状态机已被重置
                        Task.Delay(100).ContinueWith(_ =>
                        {
                            // FromCurrentSynchronizationContext captures the UI context, so this
                            // continuation already runs on the UI thread 100 ms later, after
                            // StopAcceleration and the toast below have run.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // 停止加速计时器 - 传统设置
                                if (GlobalData.Instance.AccelerationTimer != null)
                                {
                                    GlobalData.Instance.AccelerationTimer.Stop();
                                    GlobalData.Instance.AccelerationTimer = null;
                                }

                                // 当节点失效时，不停止计时功能
                                // 仅停止加速动画和UI相关组件

                                // 停止加速计时器UI部分
                                AccelerateTimer.Instance.Stop();

                                // 更新UI显示 - 设置加速取消动画状态
                                mainWindow.SetAnimationState(false);

                                // 重置加速按钮 - 先执行最高优先级操作
                                var accelerateBtn = mainWindow.FindName("AccelerateButton") as Button;
                                // Same button, progress bar and shadow reset as in
                                // HandleForceStopAcceleration.
                                if (accelerateBtn != null)
                                {
                                    // 优先级最高的动画清除 - 先清除文本动画
                                    accelerateBtn.BeginAnimation(Button.ContentProperty, null);

                                    // 强制设置按钮文本
                                    accelerateBtn.Content = "开始加速";

                                    // 隐藏进度条
                                    var progressBar = accelerateBtn.Template.FindName("progressBar", accelerateBtn) as Border;
                                    if (progressBar != null)
                                    {
                                        // 清除动画并重置进度
                                        progressBar.BeginAnimation(Border.WidthProperty, null);
                                        progressBar.Width = 0;
                                    }

                                    // 恢复背景阴影颜色
                                    var background = accelerateBtn.Template.FindName("background", accelerateBtn) as Border;
                                    if (background != null && background.Effect is System.Windows.Media.Effects.DropShadowEffect dropShadow)
                                    {
                                        // 恢复为浅黄色
                                        dropShadow.Color = (Color)ColorConverter.ConvertFromString("#FFD54F");
                                    }
                                }

                                // 重置延迟显示
                                var delayLabel = mainWindow.FindName("DelayLabel") as TextBlock;
                                if (delayLabel != null)
                                {
                                    // The delay and traffic labels are reset to zero text only if
                                    // they are found by name.
                                    delayLabel.Text = "0ms";
                                }

                                // 重置流量显示
                                var trafficLabel = mainWindow.FindName("TrafficLabel") as TextBlock;
                                if (trafficLabel != null)
                                {
                                    trafficLabel.Text = "0KB";
                                }
                            });
                        }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

                        // 停止加速功能
                        AccelerationStopHandler.StopAcceleration();

                        // 显示通知
                        Toast.Show(ToastType.Error, "节点已经失效,请重新选择节点");
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }
    }
}
