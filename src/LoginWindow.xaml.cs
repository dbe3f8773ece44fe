/*
 * Runs the login dialog, which also holds the registration and password reset forms. Each button
 * handler trims its inputs and checks them, then shows the first rule that fails in that form's
 * error text. If every check passes, it sends a protocol 2001 request through DllApi.SendRequest,
 * and the functionId picks login, register, code request or reset. Replies arrive from outside:
 * TcpClientHandler.OnPasswordError writes the login error, and TriggerLoginSuccess records the
 * login in GlobalData, saves credentials when asked and fades the open window out. The
 * verification-code countdown lives in static fields, so it keeps running across window instances
 * and each newly loaded window picks it up.
 */
#pragma warning disable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CallaRio;
using System.Windows.Threading;
using System.Collections.Generic;

namespace CallaRio
{
    public partial class LoginWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, set by each new constructor and cleared when that window closes, so
        /// TriggerLoginSuccess acts only on the most recently created LoginWindow while it is open.
        /// </summary>
        private static LoginWindow _currentInstance;
        /// <summary>
        /// Stays null if AccelerateCore.GetHardwareInfo throws. String interpolation then writes
        /// empty text into both of its slots in the register payload.
        /// </summary>
        private string _hardwareInfo;  // 硬件信息
        /// <summary>
        /// Seconds left on the shared verification-code countdown, where 0 means none is running.
        /// It is static, so a window opened partway through a countdown sees the time still
        /// remaining.
        /// </summary>
        private static int _countdownSeconds = 0;
        /// <summary>
        /// Buttons that each tick updates. The list is static and shared by every LoginWindow,
        /// refilled when a countdown starts and cleared when it ends.
        /// </summary>
        private static List<Button> _verifyCodeButtons = new List<Button>();

        private string _username;
        /// <summary>
        /// Raises PropertyChanged only when the value actually changes. Bindings can see it because
        /// the constructor makes the window its own DataContext.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                if (_username != value)
                {
                    _username = value;
                    OnPropertyChanged(nameof(Username));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private readonly HttpClient _httpClient;
        /// <summary>
        /// Created by the first window and reused by every later one, so its Tick handler is
        /// attached only once.
        /// </summary>
        private static DispatcherTimer _countdownTimer;
        // 关闭时从静态事件退订 / unsubscribed from the static event on close
        private readonly Action<string> _passwordErrorHandler;

        /// <summary>
        /// The timer is only created here and never started, so a countdown already running from an
        /// earlier window carries on untouched. Setting _currentInstance right away makes this
        /// window the target of the next TriggerLoginSuccess.
        /// </summary>
        public LoginWindow()
        {
            InitializeComponent();
            this.DataContext = this;  // 设置数据上下文
            _httpClient = new HttpClient();
            
            // 设置当前实例
            _currentInstance = this;
            
            // 注册到全局UI缩放管理器
            UIScaleManager.Instance.RegisterWindow(this);
            
            // 获取硬件信息
            try
            {
                _hardwareInfo = AccelerateCore.GetHardwareInfo();
            }
            catch (Exception)
            {
                // 忽略错误
            }
            
            // 订阅密码错误事件
            _passwordErrorHandler = (errorMessage) =>
            {
                // Dispatcher.Invoke runs the update on the UI thread and blocks the thread that
                // raised the event until the update finishes. The TextBlock may only be changed on
                // the thread that owns it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    LoginErrorMessage.Text = errorMessage;
                });
            };
            // The handler is kept in a field so that Closed can remove this exact delegate.
            // Removing a newly written lambda would leave the window still subscribed to the
            // static event.
            TcpClientHandler.OnPasswordError += _passwordErrorHandler;
            
            // 添加窗口关闭事件处理
            this.Closed += LoginWindow_Closed;
            
            // 初始化计时器但不启动
            InitializeCountdownTimer();

            // 添加加载事件处理
            this.Loaded += LoginWindow_Loaded;
        }

        /// <summary>
        /// Runs after the XAML tree exists, so FindName can return the two code buttons. If a
        /// countdown started in an earlier window is still running, this window's buttons join the
        /// shared list and show the remaining seconds at once rather than waiting for the next
        /// tick. The Contains checks keep a button from being added twice.
        /// </summary>
        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 尝试直接获取按钮
            var registerButton = this.FindName("RegisterVerifyButton") as Button;
            var resetButton = this.FindName("ResetVerifyButton") as Button;

            // 如果倒计时正在进行
            if (_countdownSeconds > 0 && _countdownTimer != null && _countdownTimer.IsEnabled)
            {
                if (registerButton != null && !_verifyCodeButtons.Contains(registerButton))
                {
                    _verifyCodeButtons.Add(registerButton);
                    registerButton.Content = $"{_countdownSeconds}秒后重试";
                    registerButton.IsEnabled = false;
                }
                if (resetButton != null && !_verifyCodeButtons.Contains(resetButton))
                {
                    _verifyCodeButtons.Add(resetButton);
                    resetButton.Content = $"{_countdownSeconds}秒后重试";
                    resetButton.IsEnabled = false;
                }
            }

            // 加载保存的凭据
            LoadSavedCredentials();
        }

        // 加载保存的凭据
        private void LoadSavedCredentials()
        {
            try
            {
                // The form is filled only when both saved parts are non-empty. Ticking the
                // checkbox means the next login from this form sets AutoLoginEnabled again, so the
                // saved pair is rewritten on success. If loading fails, the form stays blank.
                var savedCredentials = AutoLoginManager.LoadCredentials();
                string phoneNumber = savedCredentials.phoneNumber;
                string password = savedCredentials.password;

                if (!string.IsNullOrEmpty(phoneNumber) && !string.IsNullOrEmpty(password))
                {
                    LoginUsernameInput.Text = phoneNumber;
                        LoginPasswordBox.Password = password;
                        AutoLoginCheckBox.IsChecked = true;
                    }
                }
            catch (Exception)
            {
                // 忽略错误
            }
        }

        /// <summary>
        /// _currentInstance is cleared only if it still points to this window, so closing an older
        /// window cannot detach a newer one from TriggerLoginSuccess.
        /// </summary>
        private void LoginWindow_Closed(object sender, EventArgs e)
        {
            (Owner as MainWindow)?.HideMaskLayer();
            TcpClientHandler.OnPasswordError -= _passwordErrorHandler;
            // 关闭的窗口不再接收登录成功 / a closed window no longer takes the login success
            if (_currentInstance == this)
            {
                _currentInstance = null;
            }
        }

        // 静态方法，用于触发登录成功
        public static void TriggerLoginSuccess(string phoneNumber)
        {
            // All of this runs on the UI thread through Dispatcher.Invoke. Credentials are saved
            // only when the checkbox was ticked at login time and both pending values are set. The
            // pending values and the flag are then cleared in every case, so a later success
            // without a new LoginButton_Click never saves them again. If no window is open,
            // GlobalData is still updated.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 更新全局数据
                GlobalData.Instance.IsLoggedIn = true;
                GlobalData.Instance.UserPhoneNumber = phoneNumber;

                // 如果启用了自动登录，保存账号密码
                if (GlobalData.Instance.AutoLoginEnabled && 
                    !string.IsNullOrEmpty(GlobalData.Instance.PendingPhoneNumber) && 
                    !string.IsNullOrEmpty(GlobalData.Instance.PendingPassword))
                {
                    try
                    {
                        // 保存登录凭据
                        AutoLoginManager.SaveCredentials(
                            GlobalData.Instance.PendingPhoneNumber,
                            GlobalData.Instance.PendingPassword
                        );
                    
                    }
                    catch (Exception)
                    {
                        // 忽略保存错误
                    }
                }
                
                // 清除临时存储的账号密码
                GlobalData.Instance.PendingPhoneNumber = null;
                GlobalData.Instance.PendingPassword = null;
                GlobalData.Instance.AutoLoginEnabled = false;

                // 只需要更新当前实例即可
                if (_currentInstance != null)
                {
                    var window = _currentInstance;
                    
                    // 使用动画关闭窗口
                    // Setting DialogResult closes the window, so it is set once the fade completes,
                    // as CloseButton_Click does.
                    var storyboard = (Storyboard)window.FindResource("WindowCloseAnimation");
                    storyboard.Completed += (s, _) => window.DialogResult = true;
                    storyboard.Begin(window);
                }
            });
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is held down, hence the check. It lets the
            // window be dragged by this border.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // 隐藏遮罩层
            (Owner as MainWindow)?.HideMaskLayer();

            var storyboard = (Storyboard)FindResource("WindowCloseAnimation");
            // DialogResult is set only in Completed, so the window closes after the fade has run.
            // The value false is what the ShowDialog caller receives.
            storyboard.Completed += (s, _) => DialogResult = false;
            storyboard.Begin(this);
        }

        private void LoginPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The hint shows only while the box is empty and hides once any character is typed.
            // The register and reset password boxes follow the same rule.
            PasswordHint.Visibility = string.IsNullOrEmpty(LoginPasswordBox.Password) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        #region 按钮点击事件处理
        /// <summary>
        /// Checks run in order (phone present, phone format, password present) and stop at the
        /// first failure. Both values are trimmed, so any spaces around the password are dropped
        /// before it is sent or stored.
        /// </summary>
        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string phoneNumber = LoginUsernameInput.Text?.Trim();
            string password = LoginPasswordBox.Password?.Trim();

            // 验证手机号
            if (string.IsNullOrEmpty(phoneNumber))
            {
                LoginErrorMessage.Text = "请输入手机号";
                return;
            }
            if (!IsValidPhoneNumber(phoneNumber))
            {
                LoginErrorMessage.Text = "请输入正确的手机号";
                return;
            }

            // 验证密码
            if (string.IsNullOrEmpty(password))
            {
                LoginErrorMessage.Text = "请输入密码";
                return;
            }

            try
            {
                // 保存自动登录状态
                GlobalData.Instance.PendingPhoneNumber = phoneNumber;
                // The pending phone, password and checkbox state are stored before the request
                // goes out. TriggerLoginSuccess reads them when success arrives later and saves
                // them only if AutoLoginEnabled is true.
                GlobalData.Instance.PendingPassword = password;
                GlobalData.Instance.AutoLoginEnabled = AutoLoginCheckBox.IsChecked.GetValueOrDefault();

                // 格式化登录数据
                string loginData = $"{phoneNumber}@{password}";

                // 发送登录请求
                DllApi.SendRequest(
                    protocol: 2001,    // 登录功能
                    key: GlobalData.SecretKey,
                    functionId: 1,         // 登录类型(1=账号登录)
                    isEncrypted: 0,
                    jsonData: loginData,
                    binaryDataLength: -1
                );
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while sending land here; a wrong password is reported
                // later through OnPasswordError.
                LoginErrorMessage.Text = "发送请求失败，请稍后重试";
                Console.WriteLine($"Login error: {ex.Message}");
            }
        }

        private void RegisterPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            RegisterPasswordHint.Visibility = string.IsNullOrEmpty(RegisterPasswordBox.Password) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        private void RegisterConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            RegisterConfirmPasswordHint.Visibility = string.IsNullOrEmpty(RegisterConfirmPasswordBox.Password) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        // 验证手机号格式
        private bool IsValidPhoneNumber(string phoneNumber)
        {
            // 简单的中国大陆手机号验证：1开头的11位数字
            string pattern = @"^1[3-9]\d{9}$";
            // For example, 13812345678 matches: a 1, then a 3, then nine more digits. 12345678901
            // fails on its second digit, and a ten-digit number fails on length. No prefix, spaces
            // or separators are accepted.
            return Regex.IsMatch(phoneNumber, pattern);
        }

        // 初始化验证码倒计时计时器
        private void InitializeCountdownTimer()
        {
            // The null check means every window may call this, but only the first one creates the
            // timer and attaches Tick.
            if (_countdownTimer == null)
            {
                _countdownTimer = new DispatcherTimer();
                _countdownTimer.Interval = TimeSpan.FromSeconds(1);
                _countdownTimer.Tick += CountdownTimer_Tick;
            }
        }

        // 倒计时计时器事件
        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            // Starting from 60, each tick decrements the count and shows the new value, so after
            // 60 ticks the buttons read 0秒后重试. The 61st tick finds 0, stops the timer, restores
            // the label and re-enables the buttons, about 61 seconds after the click.
            if (_countdownSeconds > 0)
            {
                _countdownSeconds--;
                foreach (var button in _verifyCodeButtons)
                {
                    if (button != null)
                    {
                        button.Content = $"{_countdownSeconds}秒后重试";
                        button.IsEnabled = false;
                    }
                }
            }
            else
            {
                // 重置计时器和按钮
                _countdownTimer.Stop();
                foreach (var button in _verifyCodeButtons)
                {
                    if (button != null)
                    {
                        button.Content = "获取验证码";
                        button.IsEnabled = true;
                    }
                }
                // Emptying the list ends the countdown state, so a window loaded after this finds
                // _countdownSeconds at 0 and adds no buttons.
                _verifyCodeButtons.Clear();
            }
        }

        // 开始验证码倒计时
        private void StartVerifyCodeCountdown(Button button)
        {
            // Both code buttons are looked up by name and share one countdown, so asking for a
            // code on either form locks the other form's button as well. Calling this while a
            // countdown runs sets the count back to 60.
            InitializeCountdownTimer();

            // 清空原有的按钮列表
            _verifyCodeButtons.Clear();

            // 直接从窗口中获取两个验证码按钮
            var registerButton = this.FindName("RegisterVerifyButton") as Button;
            var resetButton = this.FindName("ResetVerifyButton") as Button;

            // 添加两个按钮到列表
            if (registerButton != null)
            {
                _verifyCodeButtons.Add(registerButton);
            }
            if (resetButton != null)
            {
                _verifyCodeButtons.Add(resetButton);
            }

            // 设置倒计时
            _countdownSeconds = 60;
            
            // 更新所有按钮状态
            foreach (var btn in _verifyCodeButtons)
            {
                if (btn != null)
                {
                    btn.IsEnabled = false;
                    btn.Content = "60秒后重试";
                }
            }

            // 启动计时器
            _countdownTimer.Start();
        }

        // 获取验证码
        private void GetVerifyCode_Click(object sender, RoutedEventArgs e)
        {
            // The countdown starts before the request is sent, and the request body is just the
            // trimmed phone number.
            string phoneNumber = RegisterPhoneInput.Text?.Trim();
            if (string.IsNullOrEmpty(phoneNumber))
            {
                RegisterErrorMessage.Text = "请输入手机号";
                return;
            }
            if (!IsValidPhoneNumber(phoneNumber))
            {
                RegisterErrorMessage.Text = "请输入正确的手机号";
                return;
            }

            var button = sender as Button;
            
            // 开始倒计时
            StartVerifyCodeCountdown(button);
            
            // 发送获取验证码请求
            DllApi.SendRequest(
                protocol: 2001,    // 登录功能
                key: GlobalData.SecretKey,
                functionId: 3,         // 获取验证码类型
                isEncrypted: 0,
                jsonData: phoneNumber,
                binaryDataLength: -1
            );
        }
        // 注册
        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            // 获取用户输入
            string phoneNumber = RegisterPhoneInput.Text?.Trim();
            // Inputs are trimmed and checked in order, stopping at the first failure. When all
            // pass, the body is phone@password#code$hw*hw, with the hardware string written twice.
            // For example: 13812345678@pw#123456$H*H.
            string verifyCode = RegisterVerifyCodeInput.Text?.Trim();
            string password = RegisterPasswordBox.Password?.Trim();
            string confirmPassword = RegisterConfirmPasswordBox.Password?.Trim();

            // 验证手机号
            if (string.IsNullOrEmpty(phoneNumber))
            {
                RegisterErrorMessage.Text = "请输入手机号";
                return;
            }
            if (!IsValidPhoneNumber(phoneNumber))
            {
                RegisterErrorMessage.Text = "请输入正确的手机号";
                return;
            }

            // 验证验证码
            if (string.IsNullOrEmpty(verifyCode))
            {
                RegisterErrorMessage.Text = "请输入验证码";
                return;
            }

            // 验证密码
            if (string.IsNullOrEmpty(password))
            {
                RegisterErrorMessage.Text = "请输入密码";
                return;
            }

            // 验证确认密码
            if (string.IsNullOrEmpty(confirmPassword))
            {
                RegisterErrorMessage.Text = "请确认密码";
                return;
            }

            // 验证两次密码是否一致
            if (password != confirmPassword)
            {
                RegisterErrorMessage.Text = "两次输入的密码不一致";
                // A mismatch empties both boxes so both must be typed again, and their
                // PasswordChanged handlers bring the hints back.
                RegisterPasswordBox.Password = string.Empty;
                RegisterConfirmPasswordBox.Password = string.Empty;
                return;
            }

            // 格式化注册信息
            string registerData = $"{phoneNumber}@{password}#{verifyCode}${_hardwareInfo}*{_hardwareInfo}";

            // 发送注册请求
            DllApi.SendRequest(
                protocol: 2001,    // 登录功能
                key: GlobalData.SecretKey,
                functionId: 2,         // 注册类型
                isEncrypted: 0,
                jsonData: registerData,
                binaryDataLength: -1
            );
        }
        #endregion

        #region 重置密码相关
        // 添加密码框变化事件处理
        private void ResetNewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ResetNewPasswordHint.Visibility = string.IsNullOrEmpty(ResetNewPasswordBox.Password) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        private void ResetConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ResetConfirmPasswordHint.Visibility = string.IsNullOrEmpty(ResetConfirmPasswordBox.Password) 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }

        // 获取重置密码的验证码
        private void GetResetVerifyCode_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same shared countdown as the register form, then sends the same functionId
            // 3 request carrying only the phone number.
            string phoneNumber = ResetPhoneInput.Text?.Trim();
            if (string.IsNullOrEmpty(phoneNumber))
            {
                ResetErrorMessage.Text = "请输入手机号";
                return;
            }
            if (!IsValidPhoneNumber(phoneNumber))
            {
                ResetErrorMessage.Text = "请输入正确的手机号";
                return;
            }

            var button = sender as Button;
            
            // 开始倒计时
            StartVerifyCodeCountdown(button);
            DllApi.SendRequest(
                protocol: 2001,    // 登录功能
                key: GlobalData.SecretKey,
                functionId: 3,         // 获取验证码类型
                isEncrypted: 0,
                jsonData: phoneNumber,
                binaryDataLength: -1
            );
        }

        // 重置密码
        private void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // 获取用户输入
            string phoneNumber = ResetPhoneInput.Text?.Trim();
            // Uses the same checks in the same order as registration. The body is
            // phone@newPassword#code with no hardware string, for example 13812345678@pw#123456.
            string verifyCode = ResetVerifyCodeInput.Text?.Trim();
            string newPassword = ResetNewPasswordBox.Password?.Trim();
            string confirmPassword = ResetConfirmPasswordBox.Password?.Trim();

            // 验证手机号
            if (string.IsNullOrEmpty(phoneNumber))
            {
                ResetErrorMessage.Text = "请输入手机号";
                return;
            }
            if (!IsValidPhoneNumber(phoneNumber))
            {
                ResetErrorMessage.Text = "请输入正确的手机号";
                return;
            }

            // 验证验证码
            if (string.IsNullOrEmpty(verifyCode))
            {
                ResetErrorMessage.Text = "请输入验证码";
                return;
            }

            // 验证新密码
            if (string.IsNullOrEmpty(newPassword))
            {
                ResetErrorMessage.Text = "请输入新密码";
                return;
            }

            // 验证确认密码
            if (string.IsNullOrEmpty(confirmPassword))
            {
                ResetErrorMessage.Text = "请确认新密码";
                return;
            }

            // 验证两次密码是否一致
            if (newPassword != confirmPassword)
            {
                ResetErrorMessage.Text = "两次输入的新密码不一致";
                // As in registration, clearing both boxes forces the new password to be entered
                // twice again.
                ResetNewPasswordBox.Password = string.Empty;
                ResetConfirmPasswordBox.Password = string.Empty;
                return;
            }

            // 格式化重置密码数据
            string resetData = $"{phoneNumber}@{newPassword}#{verifyCode}";

            // 发送重置密码请求
            DllApi.SendRequest(
                protocol: 2001,    // 登录功能
                key: GlobalData.SecretKey,
                functionId: 4,         // 重置密码类型
                isEncrypted: 0,
                jsonData: resetData,
                binaryDataLength: -1
            );
        }
        #endregion

        private bool IsValidEmail(string email)
        {
            // 简单的邮箱验证正则表达式
            const string pattern = @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$";
            return Regex.IsMatch(email, pattern);
        }
    }
}
