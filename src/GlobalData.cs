/*
 * Holds the program's shared session, account, game configuration and acceleration state in one
 * object created on first use and reached through Instance, so every caller reads and writes the
 * same values. Most properties store into a private field and raise PropertyChanged only when the
 * new value differs from the old, so WPF bindings refresh once per real change. GameMo,
 * ExclusiveGameData, the Pending* values, AutoLoginEnabled and IsUpdate raise nothing. The
 * constructor loads the tray preference from UIScaleManager, and MinimizeToTray writes it back
 * there; Reset returns login and acceleration values to their signed-out state.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CallaRio.Models;


namespace CallaRio
{
    /// <summary>
    /// Implementing INotifyPropertyChanged makes the single instance a binding source, so listeners
    /// subscribe once on Instance and get one event per changed property, identified by name.
    /// </summary>
    public class GlobalData : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until Instance is first read; after that it always holds the same object.
        /// </summary>
        private static GlobalData _instance;
        /// <summary>
        /// Being const, the value is copied into every assembly that reads it at compile time, so
        /// changing it means rebuilding those callers too.
        /// </summary>
        public const int SecretKey = 8876; // 定义固定秘钥
        private string _userName;
        private string _userId;
        private bool _isLoggedIn;
        private int _currentGameId;
        private bool _isAccelerating;
        private string _currentNode;
        private long _totalAccelerateTime;
        private string _userPhoneNumber;
        private UserInfo _userInfo;
        /// <summary>
        /// The constructor sets this to 2, but Reset sets it to 0, so a signed-out object differs
        /// from a freshly created one.
        /// </summary>
        private int _billingMode;
        private int _remainingDays;
        /// <summary>
        /// Created once in the constructor; Reset edits its members in place instead of replacing
        /// it.
        /// </summary>
        private TimeDisplay _timeDisplay;
        /// <summary>
        /// Its property has no change check and raises no notification, so bindings never see
        /// updates to it.
        /// </summary>
        private int _gameMo;

        // 独家节点相关属性
        private ExclusiveNode _exclusiveNode;
        private bool _isExclusiveMode;
        private string _currentGameName;
        private string _currentServerName;
        private string _currentNodeName;

        // 游戏配置相关属性
        private string _gameLuyou;
        private string _gameExe;
        private string _gameExe2;
        private string _gameUrl;
        private string _gameMoshi;
        private string _gamePac;
        private string _gamePacTxt;
        private string _gameTcp;
        private string _gameUpun;
        private string _gamePath;
        private string _gameDns;

        // 精灵物理加速配置
        private string _jdUrl;  // 精灵URL配置
        private string _jdIp;   // 精灵IP配置

        // 加速时长管理
        private DispatcherTimer _accelerationTimer;
        private AccelerationState _accelerationState;
        private bool _isTimerRunning;
        /// <summary>
        /// Starts as an empty list, and the setter swaps null for a new empty list, so readers can
        /// iterate without a null check.
        /// </summary>
        private List<ExclusiveNode> _exclusiveNodes = new List<ExclusiveNode>();
        private bool _isAccelerationActive;
        /// <summary>
        /// Field initializers run before the constructor body, which overwrites this with the
        /// persisted value from UIScaleManager.
        /// </summary>
        private bool _minimizeToTray = true; // 默认为true
        private int _modeOneAccelerationSuccess;
        private string _startupTimestamp; // 启动时间戳
        private List<string> _freeGameList = new List<string>();

        /// <summary>
        /// The first read builds the object, which also runs the UIScaleManager call in the
        /// constructor; later reads return that same object.
        /// </summary>
        public static GlobalData Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GlobalData();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to obtain the object.
        /// </summary>
        private GlobalData()
        {
            // 主构造函数
            _timeDisplay = new TimeDisplay { Hours = "0000", Minutes = "00", Seconds = "00" };
            _billingMode = 2; // 默认持久化计费
            
            // 初始化时加载最小化到托盘设置
            _minimizeToTray = UIScaleManager.Instance.GetMinimizeToTray();
        }

        public string UserName
        {
            get => _userName;
            set
            {
                // String != compares contents, so assigning an equal string again leaves the field
                // alone and raises no event; e.g. setting "a" twice notifies once.
                if (_userName != value)
                {
                    _userName = value;
                    OnPropertyChanged(nameof(UserName));
                }
            }
        }

        public string UserId
        {
            get => _userId;
            set
            {
                if (_userId != value)
                {
                    _userId = value;
                    OnPropertyChanged(nameof(UserId));
                }
            }
        }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            set
            {
                if (_isLoggedIn != value)
                {
                    _isLoggedIn = value;
                    OnPropertyChanged(nameof(IsLoggedIn));
                }
            }
        }

        public int CurrentGameId
        {
            get => _currentGameId;
            set
            {
                if (_currentGameId != value)
                {
                    _currentGameId = value;
                    OnPropertyChanged(nameof(CurrentGameId));
                }
            }
        }

        public bool IsAccelerating
        {
            get => _isAccelerating;
            set
            {
                if (_isAccelerating != value)
                {
                    _isAccelerating = value;
                    OnPropertyChanged(nameof(IsAccelerating));
                }
            }
        }

        public string CurrentNode
        {
            get => _currentNode;
            set
            {
                if (_currentNode != value)
                {
                    _currentNode = value;
                    OnPropertyChanged(nameof(CurrentNode));
                }
            }
        }

        public long TotalAccelerateTime
        {
            get => _totalAccelerateTime;
            set
            {
                if (_totalAccelerateTime != value)
                {
                    _totalAccelerateTime = value;
                    OnPropertyChanged(nameof(TotalAccelerateTime));
                }
            }
        }

        public string UserPhoneNumber
        {
            get => _userPhoneNumber;
            set
            {
                if (_userPhoneNumber != value)
                {
                    _userPhoneNumber = value;
                    OnPropertyChanged(nameof(UserPhoneNumber));
                }
            }
        }

        public UserInfo UserInfo
        {
            get => _userInfo;
            set
            {
                if (_userInfo != value)
                {
                    _userInfo = value;
                    OnPropertyChanged(nameof(UserInfo));
                }
            }
        }

        public int BillingMode
        {
            get => _billingMode;
            set
            {
                if (_billingMode != value)
                {
                    _billingMode = value;
                    OnPropertyChanged(nameof(BillingMode));
                }
            }
        }

        public int RemainingDays
        {
            get => _remainingDays;
            set
            {
                if (_remainingDays != value)
                {
                    _remainingDays = value;
                    OnPropertyChanged(nameof(RemainingDays));
                }
            }
        }

        /// <summary>
        /// Replacing the object here notifies listeners of this property, but Reset edits the
        /// existing object's members instead, so this setter does not fire on Reset.
        /// </summary>
        public TimeDisplay TimeDisplay
        {
            get => _timeDisplay;
            set
            {
                if (_timeDisplay != value)
                {
                    _timeDisplay = value;
                    OnPropertyChanged(nameof(TimeDisplay));
                }
            }
        }

        /// <summary>
        /// Unlike its neighbours, this property neither checks for a change nor raises
        /// PropertyChanged.
        /// </summary>
        public int GameMo
        {
            get => _gameMo;
            set => _gameMo = value;
        }

        public ExclusiveNode ExclusiveNode
        {
            get => _exclusiveNode;
            set
            {
                if (_exclusiveNode != value)
                {
                    _exclusiveNode = value;
                    OnPropertyChanged(nameof(ExclusiveNode));
                }
            }
        }

        /// <summary>
        /// 独家节点列表
        /// </summary>
        public List<ExclusiveNode> ExclusiveNodes
        {
            get => _exclusiveNodes;
            set
            {
                // The comparison runs before the null swap, so assigning null while a list is held
                // raises the event with a fresh empty list. Adding to or removing from the held
                // list raises nothing; only replacing it notifies.
                if (_exclusiveNodes != value)
                {
                    _exclusiveNodes = value ?? new List<ExclusiveNode>();
                    OnPropertyChanged(nameof(ExclusiveNodes));
                }
            }
        }

        /// <summary>
        /// 独家模式标志
        /// </summary>
        public bool IsExclusiveMode
        {
            get => _isExclusiveMode;
            set
            {
                if (_isExclusiveMode != value)
                {
                    _isExclusiveMode = value;
                    OnPropertyChanged(nameof(IsExclusiveMode));
                }
            }
        }

        public string CurrentGameName
        {
            get => _currentGameName;
            set
            {
                if (_currentGameName != value)
                {
                    _currentGameName = value;
                    OnPropertyChanged(nameof(CurrentGameName));
                }
            }
        }

        public string CurrentServerName
        {
            get => _currentServerName;
            set
            {
                if (_currentServerName != value)
                {
                    _currentServerName = value;
                    OnPropertyChanged(nameof(CurrentServerName));
                }
            }
        }

        public string CurrentNodeName
        {
            get => _currentNodeName;
            set
            {
                if (_currentNodeName != value)
                {
                    _currentNodeName = value;
                    OnPropertyChanged(nameof(CurrentNodeName));
                }
            }
        }

        // 游戏配置属性的getter/setter
        public string GameLuyou { get => _gameLuyou; set { if (_gameLuyou != value) { _gameLuyou = value; OnPropertyChanged(nameof(GameLuyou)); } } }
        /// <summary>
        /// The Game* and Jd* members follow the same compare-then-notify pattern as the longer
        /// properties above, written on one line each.
        /// </summary>
        public string GameExe { get => _gameExe; set { if (_gameExe != value) { _gameExe = value; OnPropertyChanged(nameof(GameExe)); } } }
        public string GameExe2 { get => _gameExe2; set { if (_gameExe2 != value) { _gameExe2 = value; OnPropertyChanged(nameof(GameExe2)); } } }
        public string GameUrl { get => _gameUrl; set { if (_gameUrl != value) { _gameUrl = value; OnPropertyChanged(nameof(GameUrl)); } } }
        public string GameMoshi { get => _gameMoshi; set { if (_gameMoshi != value) { _gameMoshi = value; OnPropertyChanged(nameof(GameMoshi)); } } }
        public string GamePac { get => _gamePac; set { if (_gamePac != value) { _gamePac = value; OnPropertyChanged(nameof(GamePac)); } } }
        public string GamePacTxt { get => _gamePacTxt; set { if (_gamePacTxt != value) { _gamePacTxt = value; OnPropertyChanged(nameof(GamePacTxt)); } } }
        public string GameTcp { get => _gameTcp; set { if (_gameTcp != value) { _gameTcp = value; OnPropertyChanged(nameof(GameTcp)); } } }
        public string GameUpun { get => _gameUpun; set { if (_gameUpun != value) { _gameUpun = value; OnPropertyChanged(nameof(GameUpun)); } } }
        public string GamePath { get => _gamePath; set { if (_gamePath != value) { _gamePath = value; OnPropertyChanged(nameof(GamePath)); } } }
        public string GameDns { get => _gameDns; set { if (_gameDns != value) { _gameDns = value; OnPropertyChanged(nameof(GameDns)); } } }
        
        public string JdUrl { get => _jdUrl; set { if (_jdUrl != value) { _jdUrl = value; OnPropertyChanged(nameof(JdUrl)); } } }
        public string JdIp { get => _jdIp; set { if (_jdIp != value) { _jdIp = value; OnPropertyChanged(nameof(JdIp)); } } }

        // 加速时长管理属性
        public DispatcherTimer AccelerationTimer
        {
            // Holds only the reference; assigning a timer here neither starts nor stops it.
            get => _accelerationTimer;
            set
            {
                if (_accelerationTimer != value)
                {
                    _accelerationTimer = value;
                    OnPropertyChanged(nameof(AccelerationTimer));
                }
            }
        }

        public AccelerationState AccelerationState
        {
            get => _accelerationState;
            set
            {
                if (_accelerationState != value)
                {
                    _accelerationState = value;
                    OnPropertyChanged(nameof(AccelerationState));
                }
            }
        }

        public bool IsTimerRunning
        {
            get => _isTimerRunning;
            set
            {
                if (_isTimerRunning != value)
                {
                    _isTimerRunning = value;
                    OnPropertyChanged(nameof(IsTimerRunning));
                }
            }
        }

        public bool MinimizeToTray
        {
            get => _minimizeToTray;
            set
            {
                // Only a real change reaches the persistence call, so setting the current value
                // again writes nothing to storage.
                if (_minimizeToTray != value)
                {
                    _minimizeToTray = value;
                    // 持久化设置，下次启动自动恢复
                    UIScaleManager.Instance.SetMinimizeToTray(value);
                    // Runs after persisting, so a handler reacting to this event already finds the
                    // stored setting updated.
                    OnPropertyChanged(nameof(MinimizeToTray));
                }
            }
        }

        public bool IsAccelerationActive
        {
            get => _isAccelerationActive;
            set
            {
                if (_isAccelerationActive != value)
                {
                    _isAccelerationActive = value;
                    OnPropertyChanged(nameof(IsAccelerationActive));
                }
            }
        }

        public int ModeOneAccelerationSuccess
        {
            get => _modeOneAccelerationSuccess;
            set
            {
                if (_modeOneAccelerationSuccess != value)
                {
                    _modeOneAccelerationSuccess = value;
                    OnPropertyChanged(nameof(ModeOneAccelerationSuccess));
                }
            }
        }

        /// <summary>
        /// An auto-property with no initializer, so it is null until assigned and, unlike the list
        /// properties above, raises no notification.
        /// </summary>
        public List<TcpClientHandler.ExclusiveGameData> ExclusiveGameData { get; set; }

        public string StartupTimestamp
        {
            get => _startupTimestamp;
            set
            {
                if (_startupTimestamp != value)
                {
                    _startupTimestamp = value;
                    OnPropertyChanged(nameof(StartupTimestamp));
                }
            }
        }

        /// <summary>
        /// These three auto-properties raise no notification and are left untouched by Reset.
        /// </summary>
        public string PendingPhoneNumber { get; set; }
        public string PendingPassword { get; set; }
        public bool AutoLoginEnabled { get; set; }

        /// <summary>
        /// 免费游戏列表
        /// </summary>
        public List<string> FreeGameList
        {
            get => _freeGameList;
            set
            {
                // Same rule as ExclusiveNodes: null becomes a new empty list, and only replacing
                // the list raises the event.
                if (_freeGameList != value)
                {
                    _freeGameList = value ?? new List<string>();
                    OnPropertyChanged(nameof(FreeGameList));
                }
            }
        }

        /// <summary>
        /// DNS代理
        /// </summary>
        private bool _dnsProxy = true;
        /// <summary>
        /// Starts true on every launch; unlike MinimizeToTray it is not loaded from or written to
        /// persistent storage, and Reset leaves it as it is.
        /// </summary>
        public bool DnsProxy
        {
            get => _dnsProxy;
            set
            {
                if (_dnsProxy != value)
                {
                    _dnsProxy = value;
                    OnPropertyChanged(nameof(DnsProxy));
                }
            }
        }

        /// <summary>
        /// 游戏库拉取结束（无论成功与否），CheckAutoLogin 等待它 / the catalogue pull has finished, whether or not it succeeded
        /// </summary>
        public bool IsUpdate { get; set; }

        /// <summary>
        /// 没有 Updater 进程在运行 / no "Updater" process is running
        /// </summary>
        public bool IsInstallationComplete => !ProcessMonitor.IsProcessRunning("Updater");

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setters pass nameof explicitly; CallerMemberName fills the name only when a caller omits
        /// it. With no subscribers the null-conditional call does nothing.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each assignment goes through its property setter, so every value that actually changes
        /// raises its own PropertyChanged, and values already at their reset state stay silent.
        /// UserPhoneNumber, UserInfo, exclusive nodes, game configuration, the timer,
        /// MinimizeToTray, DnsProxy and the pending credentials are not cleared here.
        /// </summary>
        public void Reset()
        {
            UserName = null;
            UserId = null;
            IsLoggedIn = false;
            CurrentGameId = 0;
            IsAccelerating = false;
            IsAccelerationActive = false;
            ModeOneAccelerationSuccess = 0;
            CurrentNode = null;
            TotalAccelerateTime = 0;
            // Sets 0 rather than the constructor's 2, so callers that sign in again must set the
            // billing mode afresh.
            BillingMode = 0;
            RemainingDays = 0;
            // Edits the shared TimeDisplay in place, so anything holding a reference to it sees
            // the reset values; this throws NullReferenceException if TimeDisplay has been set to
            // null.
            TimeDisplay.Hours = "0000";
            TimeDisplay.Minutes = "00";
            TimeDisplay.Seconds = "00";
        }
    }
}
