/*
 * Code-behind for the main window, which is also its own data context. The constructor loads two
 * storyboards and the game, API game, ad, tray and timer state, sets up the TCP handler and the
 * named-pipe listener, and defers the rest to the Loaded event. Loaded records a startup
 * timestamp, reads the DNS proxy flag into GlobalData, updates the page buttons and starts the TCP
 * connection. The bindable properties raise PropertyChanged only when a value really changes. The
 * login and PAC helpers wait on GlobalData flags, store the downloaded PAC text in GlobalData and
 * start a local PAC server.
 */
using CallaRio.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using ZXing;
using System.Windows.Threading;
using static CallaRio.NativeMethods;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using System.Web;
using System.Diagnostics.Eventing;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {

        /// <summary>
        /// Created in InitializeMainWindow with this window's Dispatcher; its OnMessage
        /// subscription there does nothing.
        /// </summary>
        private TcpClientHandler _tcpClientHandler;

        // 游戏链接数据集合
        private List<Models.Game> _games;

        private int _currentApiPage = 1;
        private List<ApiGame> _apiGames = new List<ApiGame>();
        private List<ApiGame> _displayedApiGames = new List<ApiGame>();

        private int currentPage = 1;
        private const int GAMES_PER_PAGE = 4; // 每页4个游戏

        private DllApi.OnReconnectionDelegate _heartbeatCallback;


        // API游戏相关字段
        private const int API_GAMES_PER_PAGE = 20; // API游戏每页显示数量
        private bool _isLoadingMore = false;
        //---------------------

        #region 配置常量
        private const string SERVER_ADDRESS = "admin.gamespeed.example"; // 服务器地址
        private const string BACKUP_SERVER_ADDRESS = "admin2.gamespeed.example";
        private const int SERVER_PORT = 8848;                  // 服务器端口
        private const bool ASYNC_CONNECT = false;                  // 是否异步连接
        private const bool SMART_CONFIG = true;                    // 是否启用智能配置
        #endregion
        //-------------------------


        private readonly Storyboard slideInFromRight;
        private readonly Storyboard slideInFromLeft;
        private bool _isImage1Visible = true;
        private bool _isImage2Visible = false;
        private bool _closeToTray = true;
        private bool _isAnimationEnabled = true;

        // 广告图
        private DispatcherTimer _imageTimer;


        #region 异步加载游戏
        private string _currentCategory = "1"; // 1-VIP, 2-热门, 3-免费
        private string _searchText;
        #endregion


        #region 加速进度条相关
        private System.Threading.Timer _progressBackgroundTimer; // 后台进度更新定时器
        private DateTime _progressStartTime; // 进度启动时间
        #endregion


        #region 广告栏相关
        private int _currentAdIndex = 0;
        private DispatcherTimer _adTimer;
        private StackPanel _indicatorPanel;
        // 存储广告数据
        private List<AdItem> _adItems;
        #endregion


        // 系统托盘图标
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// ResetClosingState sets this back to false so a window that is shown again does not keep
        /// the flag.
        /// </summary>
        private bool _isClosing = false; // 最小化时是否隐藏到托盘


        // 管道监听器
        private PipeListener _pipeListener;

        // PAC服务器
        private PacServer _pacServer;

        // 按钮超时计时器
        private DispatcherTimer _buttonTimeoutTimer;

        // 弹出窗口关闭延迟计时器
        private DispatcherTimer _popupCloseTimer;

        /// <summary>
        /// The equality guard means assigning the current value raises no PropertyChanged, so
        /// bindings refresh only on a real change.
        /// </summary>
        public bool IsImage1Visible
        {
            get => _isImage1Visible;
            set
            {
                if (_isImage1Visible != value)
                {
                    _isImage1Visible = value;
                    OnPropertyChanged(nameof(IsImage1Visible));
                }
            }
        }

        public bool IsImage2Visible
        {
            get => _isImage2Visible;
            set
            {
                if (_isImage2Visible != value)
                {
                    _isImage2Visible = value;
                    OnPropertyChanged(nameof(IsImage2Visible));
                }
            }
        }
        /// <summary>
        /// Strings compare by value, so setting the same text, or null over null, raises no event.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers the null-conditional call does nothing; the constructor sets
        /// DataContext to this, so bindings can subscribe.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private List<ApiGame> _filteredApiGames = new List<ApiGame>();



        #region 登录验证

        /// <summary>
        /// 验证身份及所需全局数据
        /// </summary>
        private async void CheckAutoLogin()
        {
            // 获取现有托管
            if (!File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unins000.exe")))
            {
                // This branch runs only when unins000.exe is absent from the base directory, and
                // it polls GlobalData.IsUpdate every 200 ms with no time limit before loading
                // games.
                Log("发现已在拉取游戏库，请等待...");
                while (GlobalData.Instance.IsUpdate == false)
                {
                    await Task.Delay(200);
                }
                Log("游戏库拉取完成,已登录");
                GetGames();
            }
            // This check is separate from the one above, so both waits can run in turn, each
            // ending in a GetGames call.
            if (ProcessMonitor.IsProcessRunning("Updater"))
            {
                Log("发现正在安装游戏库，请等待...");
                while (GlobalData.Instance.IsInstallationComplete == false)
                {
                    await Task.Delay(200);
                }
                GetGames();
            }
            // 安装版与开发目录都在此用保存的凭据自动登录一次 / an installed copy and a build folder alike log in once here with the saved credentials
            AutoLoginIfNeeded();
        }


        /// <summary>
        /// 拉取pac文件，用于游戏列表的全局代理
        /// </summary>
        private async void DownloadPacFile()
        {
            // The handler disables the proxy so the PAC download goes out directly, and the client
            // gives up after 5 seconds.
            try
            {
                // 创建不使用代理的HttpClientHandler
                var handler = new HttpClientHandler
                {
                    UseProxy = false, // 禁用代理
                    Proxy = null      // 确保没有代理设置
                };

                // 创建HttpClient并配置关闭代理设置
                using (var client = new HttpClient(handler))
                {
                    // 5s超时
                    client.Timeout = TimeSpan.FromSeconds(5);

                    // 发送GET请求下载PAC文件
                    string response = await client.GetStringAsync("http://api.gamespeed.example/game_pac/pac.txt");
                    GlobalData.Instance.GamePacTxt = response;
                }
            }
            catch (Exception)
            {
                // Any failure, such as a timeout, a non-success status from GetStringAsync or a
                // network error, stores an empty string in place of the PAC text.
                GlobalData.Instance.GamePacTxt = "";
            }
        }


        /// <summary>
        /// 启用pac文件的本地server
        /// </summary>
        private async void StartPacServer()
        {
            // The port is fixed at 23980. If the port is taken or the start fails, the error is
            // shown and _pacServer may be null or not listening.
            try
            {
                // 启动PAC服务器
                _pacServer = new PacServer(23980);
                // Because the method is async void, its caller resumes at this await and never
                // sees its result or its exceptions.
                await _pacServer.StartAsync();
            }
            catch (Exception)
            {
                // A failure only shows an error toast, and the method returns normally.
                Toast.Show(ToastType.Error, "本地PAC服务启动失败");
            }
        }
        #endregion

        public MainWindow()
        {
            // 加载XAML中定义的动画资源
            InitializeComponent();
            // InitializeComponent must run before this and before the FindResource calls, because
            // they rely on the loaded XAML and its named elements.
            this.DataContext = this;

            // 注册窗口到UIScaleManager
            UIScaleManager.Instance.RegisterWindow(this);

            // FindResource throws if the key is missing, so both storyboards must exist in the
            // XAML resources.
            slideInFromRight = (Storyboard)FindResource("SlideInFromRight");
            slideInFromLeft = (Storyboard)FindResource("SlideInFromLeft");
            // 加载游戏数据
            LoadGames();
            // 加载API游戏数据
            LoadApiGames();
            InitializeAdCarousel();
            InitializeNotifyIcon();

            // 初始化按钮超时计时器
            _buttonTimeoutTimer = new DispatcherTimer();
            // Both timers are only created here and not started; their Tick handlers run on the UI
            // thread.
            _buttonTimeoutTimer.Interval = TimeSpan.FromSeconds(5); // 5秒超时
            _buttonTimeoutTimer.Tick += ButtonTimeoutTimer_Tick;

            // 初始化弹出窗口关闭延迟计时器
            _popupCloseTimer = new DispatcherTimer();
            _popupCloseTimer.Interval = TimeSpan.FromMilliseconds(100); // 0.1秒延迟关闭
            _popupCloseTimer.Tick += PopupCloseTimer_Tick;

            // InitializeMainWindow hooks Closing and builds the TCP handler that
            // StartTcpConnection later uses from the Loaded event.
            InitializeMainWindow();
            InitializePipeListener();

            // 添加窗口加载完成后的设置DNS代理事件处理器
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Runs after the window has loaded; the DNS proxy flag is read before the TCP connection
        /// starts.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 记录程序启动时间戳（unix秒）
            GlobalData.Instance.StartupTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            // 加载DNS代理配置
            LoadDnsProxySetting();
            // 置灰按钮
            UpdatePageButtons();
            // The event-handler-shaped method is called directly, with null sender and null
            // arguments.
            StartTcpConnection(null, null);
        }

        // 加载DNS代理设置
        private void LoadDnsProxySetting()
        {
            // The flag defaults to true when the JSON is null, has no settings or dnsProxy entry,
            // or fails to read or parse; for example, {"settings":{"dnsProxy":false}} gives false
            // and {"settings":{}} gives true.
            try
            {
                // 读取配置文件
                string jsonContent = ConfigManager.ReadGamesJson();

                // 解析JSON
                dynamic jsonData = JsonConvert.DeserializeObject(jsonContent);

                // 检查dnsProxy设置
                if (jsonData != null && jsonData.settings != null && jsonData.settings.dnsProxy != null)
                {
                    // A dnsProxy value that cannot be cast to bool throws here and lands in the
                    // catch, which sets true.
                    GlobalData.Instance.DnsProxy = (bool)jsonData.settings.dnsProxy;
                }
                else
                {
                    // 默认开启DNS代理
                    GlobalData.Instance.DnsProxy = true;
                }
            }
            catch (Exception)
            {
                // 出错时默认开启DNS代理
                GlobalData.Instance.DnsProxy = true;
            }
        }

        /// <summary>
        /// The 2-second image timer is created but not started, and animation is switched off with
        /// Image1 shown, Image2 hidden and the glow point collapsed. The null checks let this run
        /// even if those elements are absent.
        /// </summary>
        private void InitializeMainWindow()
        {
            // 初始化定时器
            _imageTimer = new System.Windows.Threading.DispatcherTimer();
            _imageTimer.Interval = TimeSpan.FromSeconds(2);
            _imageTimer.Tick += ImageTimer_Tick;

            // 禁用动画直接设置为Image1显示状态
            _isAnimationEnabled = false;
            if (this.Image1 != null)
            {
                this.Image1.Opacity = 1;
            }
            if (this.Image2 != null)
            {
                this.Image2.Opacity = 0;
            }
            if (this.GlowPoint != null)
            {
                this.GlowPoint.Visibility = Visibility.Collapsed;
            }

            // Passing the Dispatcher lets the handler get back to the UI thread.
            _tcpClientHandler = new TcpClientHandler(this.Dispatcher);
            _tcpClientHandler.OnMessage += (message) =>
            {
            };
            // MainWindow_Closing runs before the window closes and can still act on the close.
            this.Closing += MainWindow_Closing;
        }

        /// <summary>
        /// 初始化管道监听器
        /// </summary>
        private void InitializePipeListener()
        {
            try
            {
                // The pipe listener takes the name CallaRioListen and this Dispatcher. All three
                // handlers are attached before Start, so no event is raised before they are in
                // place.
                _pipeListener = new PipeListener("CallaRioListen", this.Dispatcher);
                _pipeListener.OnCommandReceived += (command) =>
                {
                };
                _pipeListener.OnError += (errorMessage) =>
                {
                };
                _pipeListener.OnStatusChanged += (statusMessage) =>
                {
                };
                // Any exception from construction or Start is swallowed, which can leave
                // _pipeListener null or assigned but not listening.
                _pipeListener.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 重置关闭状态（用于重新显示窗口时）
        /// </summary>
        public void ResetClosingState()
        {
            // Meant to be called before the window is shown again after a close or hide.
            _isClosing = false;
        }


        protected override void OnClosed(EventArgs e)
        {
            // Adds nothing to the base behaviour; the timers, tray icon and listeners are not
            // touched here.
            base.OnClosed(e);
        }

    }
}
