/*
 * Drives the settings dialog shown over the main window. The constructor stores the page to open,
 * and on load the window fills its controls from the shared GlobalData singleton, the executing
 * assembly's version and the global UI scale manager, then shows that page and checks its
 * navigation button. Navigation radio buttons switch which page panel is visible. Checkbox
 * handlers write their state into GlobalData, and the DNS proxy flag is also written into the
 * games JSON config through ConfigManager. Scale radios apply a global UI scale, and their
 * handlers are detached while the stored scale is selected, so loading does not apply it again.
 * Feedback and CDK redemption each build an '@'-joined text payload and send it with
 * DllApi.SendRequest, using the phone number's ASCII bytes as header bytes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Management;
using System.Reflection;

namespace CallaRio
{
    public partial class SettingsWindow : Window
    {
        private const string AppName = "BOSS加速器";
        /// <summary>
        /// Page key used when the window loads. It defaults to Profile and is replaced by the
        /// constructor argument. Only the keys that ShowPage switches on display a page; any other
        /// key leaves every page collapsed.
        /// </summary>
        private string _initialPage = "Profile";
        
        /// <summary>
        /// Registers the window with UIScaleManager at construction time, before it is shown. Page
        /// selection waits for the Loaded handler, which is where the navigation buttons are
        /// searched for.
        /// </summary>
        public SettingsWindow(string initialPage = "Profile")
        {
            InitializeComponent();
            _initialPage = initialPage;
            
            // 注册到全局缩放管理器
            UIScaleManager.Instance.RegisterWindow(this);
            
            this.Loaded += SettingsWindow_Loaded;
            // Hooked to Closed rather than to the close button, so the owner's mask is also hidden
            // when the window closes some other way.
            this.Closed += SettingsWindow_Closed;
        }
        
        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Settings are loaded before the page is shown, and then the navigation button whose
            // Tag matches the same key is checked.
            LoadSettings();
            ShowPage(_initialPage);
            SetNavigationButton(_initialPage);
            
            // 播放打开动画
            var openStoryboard = (Storyboard)FindResource("WindowOpenAnimation");
            // FindResource throws if no WindowOpenAnimation resource can be found, and that
            // exception is not caught here.
            openStoryboard.Begin(this);
        }
        
        private void SettingsWindow_Closed(object sender, EventArgs e)
        {
            // 恢复遮罩层
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HideMaskLayer();
            }
        }
        
        // 加载设置
        private void LoadSettings()
        {
            // 加载用户信息
            LoadUserInfo();
            
            // 获取版本信息
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            if (VersionText != null)
            {
                VersionText.Text = $"{version.Major}.{version.Minor}.{version.Build}";
            }
            
            // 加载DNS代理设置
            LoadDnsProxySetting();
            // 加载最小化到托盘设置 / show the stored minimize-to-tray option
            MinimizeToTrayCheckBox.IsChecked = GlobalData.Instance.MinimizeToTray;
            
            // 加载缩放设置
            Dispatcher.BeginInvoke(new Action(() => 
            {
                // Queued at Loaded priority, so it runs after this handler has returned rather
                // than inline. UpdateScaleInfo writes the screen text, and
                // LoadCurrentScaleSelection checks the matching scale radio without applying the
                // scale again.
                UpdateScaleInfo();
                LoadCurrentScaleSelection();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        
        // 加载DNS代理设置
        private void LoadDnsProxySetting()
        {
            // If reading the flag from GlobalData throws, the box falls back to checked.
            try
            {
                // 从GlobalData获取DNS代理设置，如果没有则默认开启
                DnsProxyCheckBox.IsChecked = GlobalData.Instance.DnsProxy;
            }
            catch (Exception)
            {
                // 默认开启DNS代理
                DnsProxyCheckBox.IsChecked = true;
            }
        }
        
        // 保存DNS代理设置
        private void SaveDnsProxySetting(bool enabled)
        {
            try
            {
                // The in-memory flag is set first, so it keeps the new value even when reading or
                // writing the config file fails afterwards.
                GlobalData.Instance.DnsProxy = enabled;
                
                // 保存到配置文件
                dynamic config = Newtonsoft.Json.JsonConvert.DeserializeObject(ConfigManager.ReadGamesJson());
                // The config is parsed as a dynamic JSON object. A settings object is created if
                // it is absent, dnsProxy is set on it, and the whole document is written back
                // indented with its other keys kept.
                if (config.settings == null)
                {
                    config.settings = new Newtonsoft.Json.Linq.JObject();
                }
                config.settings.dnsProxy = enabled;
                
                // 保存更新后的配置
                ConfigManager.WriteGamesJson(Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented));
            }
            catch (Exception ex)
            {
                // Any failure, such as unreadable or unparsable JSON, is reported only as an error
                // toast.
                Toast.Show(ToastType.Error, "保存DNS代理设置失败");
            }
        }
        
        // 加载当前缩放选择
        private void LoadCurrentScaleSelection()
        {
            try
            {
                // The stored scale is matched within 0.01 of the two non-default presets, 0.85 and
                // 1.3. Any other value, such as 1.0 or 1.1, selects the medium button.
                double currentScale = UIScaleManager.Instance.GetCurrentScale();
                
                // 临时移除事件处理器以避免触发保存
                ScaleSmallRadio.Checked -= ScaleRadio_Checked;
                // Without this, setting IsChecked would run ScaleRadio_Checked, which applies the
                // scale again and shows a success toast during loading.
                ScaleMediumRadio.Checked -= ScaleRadio_Checked;
                ScaleLargeRadio.Checked -= ScaleRadio_Checked;
                
                try
                {
                    // 根据当前缩放设置选中对应的radio button
                    if (Math.Abs(currentScale - 0.85) < 0.01)
                    {
                        ScaleSmallRadio.IsChecked = true;
                    }
                    else if (Math.Abs(currentScale - 1.3) < 0.01)
                    {
                        ScaleLargeRadio.IsChecked = true;
                    }
                    else
                    {
                        ScaleMediumRadio.IsChecked = true; // 默认100%
                    }
                }
                finally
                {
                    // 重新添加事件处理器
                    ScaleSmallRadio.Checked += ScaleRadio_Checked;
                    // Re-attaching in finally keeps the handlers in place whether or not the
                    // selection step throws, so later clicks still apply a scale.
                    ScaleMediumRadio.Checked += ScaleRadio_Checked;
                    ScaleLargeRadio.Checked += ScaleRadio_Checked;
                }
            }
            catch (Exception)
            {
                // 如果出现异常，确保重新添加事件处理器
                ScaleSmallRadio.Checked -= ScaleRadio_Checked;
                // Removing before adding leaves exactly one subscription per radio, because the
                // finally block may already have re-added the handlers before this catch runs.
                ScaleMediumRadio.Checked -= ScaleRadio_Checked;
                ScaleLargeRadio.Checked -= ScaleRadio_Checked;
                
                ScaleSmallRadio.Checked += ScaleRadio_Checked;
                ScaleMediumRadio.Checked += ScaleRadio_Checked;
                ScaleLargeRadio.Checked += ScaleRadio_Checked;
                
                // This selection runs with the handlers attached, so ScaleRadio_Checked can run
                // for the medium radio.
                ScaleMediumRadio.IsChecked = true; // 出错时默认选择100%
            }
        }
        
        // 加载用户信息
        private void LoadUserInfo()
        {
            // When no user is set, all four fields show their placeholder text. The monthly expiry
            // below is read as Unix seconds and shown in local time, and empty or "0" means none.
            // long.Parse throws on text that is not a number.
            var userInfo = GlobalData.Instance.UserInfo;
            if (userInfo != null)
            {
                UsernameText.Text = userInfo.UserName ?? "未登录";
                // The phone number is masked by keeping the first three characters and everything
                // from index 7 on, so 12345678901 becomes 123****8901. A null number or one
                // shorter than 7 characters shows the unbound text.
                PhoneText.Text = userInfo.PhoneNumber != null && userInfo.PhoneNumber.Length >= 7 
                    ? userInfo.PhoneNumber.Substring(0, 3) + "****" + userInfo.PhoneNumber.Substring(7) 
                    : "未绑定";
                    
                // 月卡到期时间
                MonthlyExpireText.Text = !string.IsNullOrEmpty(userInfo.ExpiryTimeString) && userInfo.ExpiryTimeString != "0" 
                    ? DateTimeOffset.FromUnixTimeSeconds(long.Parse(userInfo.ExpiryTimeString)).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss")
                    : "未开通";
                    
                // 点卡到期时间
                if (!string.IsNullOrEmpty(userInfo.DkTime) && userInfo.DkTime != "0")
                {
                    // DkTime is a count of seconds, shown as whole hours, minutes and seconds.
                    // Days fold into the hours because TotalHours is truncated, so 90061 shows as
                    // 25 hours, 1 minute and 1 second. int.Parse throws on text that is not a
                    // number.
                    TimeSpan ts = TimeSpan.FromSeconds(int.Parse(userInfo.DkTime));
                    PointCardExpireText.Text = $"{(int)ts.TotalHours}小时{ts.Minutes}分{ts.Seconds}秒";
                }
                else
                {
                    PointCardExpireText.Text = "未开通";
                }
            }
            else
            {
                UsernameText.Text = "未登录";
                PhoneText.Text = "未绑定";
                MonthlyExpireText.Text = "未开通";
                PointCardExpireText.Text = "未开通";
            }
        }

        // 显示指定页面
        private void ShowPage(string pageName)
        {
            // 确保所有必要的页面都已初始化
            if (ProfilePage == null || SystemSettingsPage == null || OtherSettingsPage == null || PageTitle == null)
            {
                // Leaves the current page and title unchanged when any of these named elements is
                // null.
                return;
            }
            
            // 隐藏所有页面
            ProfilePage.Visibility = Visibility.Collapsed;
            SystemSettingsPage.Visibility = Visibility.Collapsed;
            OtherSettingsPage.Visibility = Visibility.Collapsed;
            AboutPage.Visibility = Visibility.Collapsed;
            FeedbackPage.Visibility = Visibility.Collapsed;
            CDKPage.Visibility = Visibility.Collapsed;
            
            // Every page is collapsed first, so a known key leaves exactly one page visible. An
            // unknown key leaves them all collapsed and PageTitle unchanged.
            switch (pageName)
            {
                case "Profile":
                    ProfilePage.Visibility = Visibility.Visible;
                    PageTitle.Text = "个人资料";
                    break;
                case "Feedback":
                    FeedbackPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "反馈问题";
                    break;
                case "SystemSettings":
                    SystemSettingsPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "系统设置";
                    break;
                case "OtherSettings":
                    OtherSettingsPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "其他设置";
                    break;
                case "About":
                    AboutPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "关于";
                    break;
                case "CDK":
                    CDKPage.Visibility = Visibility.Visible;
                    PageTitle.Text = "CDK兑换";
                    break;
            }
        }

        // 设置导航按钮状态
        private void SetNavigationButton(string pageName)
        {
            // Collects the RadioButtons in group NavMenu under this window. Each one is checked
            // only when its Tag text equals the page key, so Tags must use the same keys as
            // ShowPage, and an unknown key leaves none checked.
            var radioButtons = UIHelpers.FindChildren<RadioButton>(this)
                .Where(rb => rb.GroupName == "NavMenu")
                .ToList();

            foreach (var radioButton in radioButtons)
            {
                radioButton.IsChecked = radioButton.Tag?.ToString() == pageName;
            }
        }

        // 导航按钮点击事件
        private void NavButton_Checked(object sender, RoutedEventArgs e)
        {
            // The Tag holds the page key, and buttons without a Tag are ignored. Only becoming
            // checked switches the page.
            if (sender is RadioButton radioButton && radioButton.Tag != null)
            {
                string pageName = radioButton.Tag.ToString();
                ShowPage(pageName);
            }
        }

        // 标题栏鼠标按下事件，用于拖动窗口
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down; this check makes sure the call happens
            // only while it is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }



        // 关闭按钮点击事件
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // 播放关闭动画
            var closeStoryboard = (Storyboard)FindResource("WindowCloseAnimation");
            // Close is deferred until the animation completes, so the window stays up while it
            // plays. The owner's mask is hidden right away, and the Closed handler hides it again.
            closeStoryboard.Completed += (s, _) => Close();
            closeStoryboard.Begin(this);
            
            // 恢复遮罩层
            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HideMaskLayer();
            }
        }

        // 开机自启动复选框选中事件
        private void AutoStartCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Shows a not-yet-available notice and unchecks the box at once, so auto-start never
            // stays on.
            Toast.Show(ToastType.Info, "开机自启动暂未开放,敬请期待");
            AutoStartCheckBox.IsChecked = false;
        }

        // 开机自启动复选框取消选中事件
        private void AutoStartCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        // 最小化到托盘复选框选中事件
        private void MinimizeToTrayCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Takes effect at once in the shared GlobalData, with no save step in this window.
            GlobalData.Instance.MinimizeToTray = true;
        }

        // 最小化到托盘复选框取消选中事件
        private void MinimizeToTrayCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            GlobalData.Instance.MinimizeToTray = false;
        }

        // 智能配置同步复选框选中事件
        private void SmartConfigCheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        // 智能配置同步复选框取消选中事件
        private void SmartConfigCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        // 异步连接复选框选中事件
        private void AsyncConnectCheckBox_Checked(object sender, RoutedEventArgs e)
        {
        }

        // 异步连接复选框取消选中事件
        private void AsyncConnectCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
        }

        // DNS代理复选框选中事件
        private void DnsProxyCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Each toggle rewrites the config file through SaveDnsProxySetting.
            SaveDnsProxySetting(true);
        }

        // DNS代理复选框取消选中事件
        private void DnsProxyCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            SaveDnsProxySetting(false);
        }



        // 清除缓存按钮点击事件
        private void ClearCacheButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only shows the success dialog. The catch shows a standard MessageBox if that
                // dialog throws.
                CustomMessageBox.Show("缓存清除成功！", "提示", 
                    CustomMessageBoxButton.OK, 
                    CustomMessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"清除缓存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 官网网址点击事件
        private void WebsiteLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute lets the shell open the address in the default browser instead of
            // trying to run it as a program. Failures are shown with the exception text.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    // 打开官网网址
                    Process.Start(new ProcessStartInfo("https://www.game-booster.example") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"打开网站失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        // 隐私协议点击事件
        private void PrivacyLink_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same pattern as the website link: shell execute, and a message box if it fails.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    // 打开隐私协议网址
                    Process.Start(new ProcessStartInfo("https://www.game-booster.example/faq.html") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"打开隐私协议失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        // 提交反馈按钮点击事件
        private void SubmitFeedback_Click(object sender, RoutedEventArgs e)
        {
            // 获取选择的问题类型
            var problemTypeRadio = UIHelpers.FindChildren<RadioButton>(FeedbackPage)
                .FirstOrDefault(rb => rb.GroupName == "FeedbackType" && rb.IsChecked == true);
            
            // 获取选择的网络类型
            var networkTypeRadio = UIHelpers.FindChildren<RadioButton>(FeedbackPage)
                .FirstOrDefault(rb => rb.GroupName == "NetworkType" && rb.IsChecked == true);
            
            // 检查是否选择了问题类型
            if (problemTypeRadio == null)
            {
                // Validation stops at the first missing item, checked in this order: problem type,
                // network type, description. The contact field is optional.
                Toast.Show(ToastType.Error, "请选择问题类型");
                return;
            }
            
            // 检查是否选择了网络类型
            if (networkTypeRadio == null)
            {
                Toast.Show(ToastType.Error, "请选择网络类型");
                return;
            }
            
            // 检查是否输入了问题描述
            if (string.IsNullOrWhiteSpace(FeedbackTextBox.Text))
            {
                Toast.Show(ToastType.Error, "请输入问题描述");
                return;
            }
            
            try
            {
                // 发送反馈请求
                string problemType = problemTypeRadio.Content.ToString();
                string networkType = networkTypeRadio.Content.ToString();
                string problemDescription = FeedbackTextBox.Text;
                string contact = ContactTextBox.Text;
                // The form is cleared before the request is sent, so the entered text is gone even
                // if sending throws.
                problemTypeRadio.IsChecked = false;
                networkTypeRadio.IsChecked = false;
                FeedbackTextBox.Text = string.Empty;
                ContactTextBox.Text = string.Empty;
                
                // 构造反馈数据
                byte[] headBytes = !string.IsNullOrEmpty(GlobalData.Instance.UserInfo?.PhoneNumber) 
                    ? System.Text.Encoding.ASCII.GetBytes(GlobalData.Instance.UserInfo.PhoneNumber) 
                    : null;
                // For contact "abc", type "Lag", network "WiFi" and description "slow", the
                // payload is "abc@反馈类型：Lag 网络类型：WiFi 问题描述：slow".
                var feedbackData = contact + "@反馈类型：" + problemType + " 网络类型：" + networkType + " 问题描述：" + problemDescription;
                // The header bytes are the phone number in ASCII, or null when there is no user or
                // phone. The return value is not read, so the success toast follows whenever the
                // call does not throw.
                DllApi.SendRequest(9001, GlobalData.SecretKey, 9, 0, feedbackData, headBytes, -1);
                
                Toast.Show(ToastType.Success, "反馈提交成功，感谢您的反馈！");
            }
            catch (Exception ex)
            {
                // A failure shows both a modal box with the exception text and an error toast.
                MessageBox.Show($"提交反馈失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Toast.Show(ToastType.Error, "提交反馈失败,请检测网络设置");
            }
        }
        
        // 网络类型选择按钮鼠标进入事件
        private void NetworkButton_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is RadioButton button)
            {
                // Tag text is rewritten by swapping '1.png' for '2.png', and a Tag without that
                // text stays the same. The Tag must not be null, or ToString throws.
                string currentTag = button.Tag.ToString();
                button.Tag = currentTag.Replace("1.png", "2.png");
            }
        }
        
        // 网络类型选择按钮鼠标离开事件
        private void NetworkButton_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is RadioButton button)
            {
                // 只有在未选中状态下才切换回灰色
                if (button.IsChecked != true)
                {
                    // Only an unchecked button reverts on leave, so a selected network button
                    // keeps its '2.png' form.
                    string currentTag = button.Tag.ToString();
                    button.Tag = currentTag.Replace("2.png", "1.png");
                }
            }
        }
        
        // 网络类型选择按钮选中事件
        private void NetworkButton_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton button)
            {
                string currentTag = button.Tag.ToString();
                // Checking applies the same swap as hovering, so a selected button looks the same
                // as a hovered one.
                button.Tag = currentTag.Replace("1.png", "2.png");
            }
        }
        
        // 网络类型选择按钮取消选中事件
        private void NetworkButton_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton button)
            {
                // Unchecking always reverts to '1.png', even while the mouse is still over the
                // button.
                string currentTag = button.Tag.ToString();
                button.Tag = currentTag.Replace("2.png", "1.png");
            }
        }

        // 缩放设置事件
        private void ScaleRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radioButton && radioButton.Tag != null)
            {
                try
                {
                    double scaleValue = Convert.ToDouble(radioButton.Tag.ToString());
                    string scaleText = scaleValue switch
                    {
                        0.85 => "小 (85%)",
                        1.3 => "大 (130%)",
                        _ => "中 (100%)"
                    };
                    
                    // 应用全局缩放
                    UIScaleManager.Instance.SetGlobalScale(scaleValue);
                    
                    // 更新缩放信息显示
                    UpdateScaleInfo();
                    
                    Toast.Show(ToastType.Success, $"全局界面缩放已设置为{scaleText}");
                }
                catch (Exception ex)
                {
                    Toast.Show(ToastType.Error, "应用缩放设置失败");
                }
            }
        }
        
        // 更新缩放信息显示
        private void UpdateScaleInfo()
        {
            try
            {
                // Returns quietly when the text block is missing. GetScreenInfo catches its own
                // failures and returns fallback text.
                if (ScaleInfoText == null) return;
                
                string screenInfo = GetScreenInfo();
                
                ScaleInfoText.Text = $"当前屏幕信息: {screenInfo}";
            }
            catch (Exception ex)
            {
                if (ScaleInfoText != null)
                {
                    ScaleInfoText.Text = "屏幕信息获取失败";
                }
            }
        }
        
        // 获取屏幕信息
        private string GetScreenInfo()
        {
            try
            {
                var screenWidth = SystemParameters.PrimaryScreenWidth;
                var screenHeight = SystemParameters.PrimaryScreenHeight;
                var dpi = UIScaleManager.Instance.GetSystemDPI();
                
                // SystemParameters reports the size in device-independent units, so above 100%
                // Windows scaling the values are not pixels and may print with decimals. The DPI X
                // value is printed with no decimals, for example 1920x1080, DPI: 96.
                return $"屏幕: {screenWidth}x{screenHeight}, DPI: {dpi.X:F0}";
            }
            catch
            {
                return "屏幕信息获取失败";
            }
        }

        // CDK兑换按钮点击事件
        private void ExchangeCDK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 获取CDK激活码
                string cdkCode = CDKTextBox.Text.Trim();
                // An empty or whitespace code is rejected before the login check.
                if (string.IsNullOrWhiteSpace(cdkCode))
                {
                    Toast.Show(ToastType.Error, "请输入CDK激活码");
                    return;
                }
                
                // 验证用户是否已登录
                var userInfo = GlobalData.Instance.UserInfo;
                // Needs a user with a phone number, whose ASCII bytes become the request's header
                // bytes.
                if (userInfo?.PhoneNumber == null)
                {
                    Toast.Show(ToastType.Error, "用户未登录，无法兑换CDK");
                    return;
                }
                
                // 发送CDK兑换请求
                // The trimmed code is sent, so surrounding spaces or line breaks (the box accepts
                // returns) are dropped.
                CDKTextBox.Text = string.Empty;

                // The payload is the trimmed code, '@', then the hardware info string. A failure
                // in getting hardware info or in sending shows the exception message in a toast.
                string hardwareInfo = AccelerateCore.GetHardwareInfo();

                byte[] headBytes = !string.IsNullOrEmpty(GlobalData.Instance.UserInfo?.PhoneNumber) 
                    ? System.Text.Encoding.ASCII.GetBytes(GlobalData.Instance.UserInfo.PhoneNumber) 
                    : null;
                var exchangeData = cdkCode + "@" + hardwareInfo;
                // Only sends the request; this method shows no success toast.
                DllApi.SendRequest(4001, GlobalData.SecretKey, 1, 0, exchangeData, headBytes, -1);
            }
            catch (Exception ex)
            {
                Toast.Show(ToastType.Error, $"CDK兑换失败：{ex.Message}");
            }
        }
    }
}
