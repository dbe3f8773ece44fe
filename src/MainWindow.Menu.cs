/*
 * Runs the main window's ad carousel, tray icon, settings popup, logout and a few navigation
 * handlers for the partial MainWindow class. The carousel keeps one shared index, _currentAdIndex,
 * into _adItems. Timer ticks and indicator clicks change that index, then ShowCurrentAd loads the
 * image with a fade and UpdateIndicators restyles the matching button. The tray menu, the tray
 * double-click and OnStateChanged share the _isClosing flag, which decides whether minimizing
 * hides the window. Logout, from the menu or forced, clears the same fields on the GlobalData
 * singleton and resets StartTimerButton. Settings pages open as owned modal dialogs with MaskLayer
 * shown over the main window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using CallaRio.Models;
using WpfColor = System.Windows.Media.Color;
using WinFormsIcon = System.Drawing.Icon;
using WinForms = System.Windows.Forms;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// 更新指示器样式（固定顺序0-2，毛玻璃效果）
        /// </summary>
        private void UpdateIndicators()
        {
            // If the indicator panel does not exist yet, this returns without touching anything.
            if (_indicatorPanel == null) return;

            // A child's position in the panel is taken as its ad index, so the panel must hold the
            // indicators in ad order. Children that are not buttons are skipped but still use up
            // an index.
            for (int i = 0; i < _indicatorPanel.Children.Count; i++)
            {
                if (_indicatorPanel.Children[i] is System.Windows.Controls.Button btn)
                {
                    // Only the button at _currentAdIndex gets the selected look. Every other
                    // button is reset, so no earlier selection survives a change.
                    if (i == _currentAdIndex)
                    {
                        // 选中状态：白色文字+毛玻璃背景
                        btn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);

                        // A horizontal gradient, with y fixed at 0.5, running from the left edge
                        // of the button to its right edge.
                        System.Windows.Media.LinearGradientBrush glassBrush = new System.Windows.Media.LinearGradientBrush
                        {
                            StartPoint = new System.Windows.Point(0, 0.5),
                            EndPoint = new System.Windows.Point(1, 0.5)
                        };
                        // White with alpha rising 0, 17 and 34 out of 255 at offsets 0, 0.5 and 1.
                        // The left edge is fully clear and the right edge is about 13 percent
                        // white, giving a faint frosted tint.
                        glassBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0));
                        glassBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(17, 255, 255, 255), 0.5));
                        glassBrush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(34, 255, 255, 255), 1));

                        btn.Background = glassBrush;
                    }
                    else
                    {
                        // 未选中状态：灰色文字+透明背景
                        btn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204));
                        btn.Background = new SolidColorBrush(System.Windows.Media.Colors.Transparent);
                    }
                }
            }
        }

        // 显示当前广告图片（带渐变动画）
        private void ShowCurrentAd()
        {
            // Does nothing without the image control or with no ads, so the index lookup below
            // never runs on an empty list. ImagePath must be an absolute URI string, because the
            // Uri(string) constructor rejects relative paths. Each call restarts the fade from 0,
            // so a quick second change replaces the running animation.
            if (BottomImage != null && _adItems.Count > 0)
            {
                // 先创建渐变动画（0.3秒过渡）
                var fadeAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // 设置图片源
                BottomImage.Source = new BitmapImage(new Uri(_adItems[_currentAdIndex].ImagePath));

                // 开始渐变动画
                BottomImage.BeginAnimation(OpacityProperty, fadeAnimation);

                // Restyles the indicators after the source is set, so the highlighted button
                // always matches the image just shown.
                UpdateIndicators();
            }
        }

        // 广告轮播定时器逻辑
        private void AdTimer_Tick(object sender, EventArgs e)
        {
            // Each tick advances exactly one ad and leaves the timer running. NextAd wraps the
            // index by modulo, so with 3 ads it goes 0, 1, 2, 0.
            NextAd();
        }

        // 切换到下一张广告
        private void NextAd()
        {
            // 步骤1：更新索引（确保循环切换）
            _currentAdIndex = (_currentAdIndex + 1) % _adItems.Count;
            // 步骤2：仅刷新图片+指示器，不重置定时器
            ShowCurrentAd();
        }

        // 指示器点击事件（切换到对应广告）
        private void Indicator_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag holds a boxed int are handled. A missing or non-int Tag makes
            // the click do nothing.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is int index)
            {
                // 停止定时器，避免点击后自动切换
                _adTimer.Stop();
                // The Tag value becomes the index directly, so each indicator's Tag must equal its
                // position in _adItems. The timer is stopped before the jump and started after it,
                // so automatic rotation resumes from the clicked ad.
                _currentAdIndex = index;
                ShowCurrentAd();
                // 重启定时器
                _adTimer.Start();
            }
        }

        // 广告图片点击事件（打开超链接）
        private void BottomImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The bounds check covers a click arriving while the list is null, empty or out of
                // range; in each case nothing opens.
                if (_adItems != null && _currentAdIndex >= 0 && _currentAdIndex < _adItems.Count)
                {
                    string url = _adItems[_currentAdIndex].Url;
                    if (!string.IsNullOrEmpty(url))
                    {
                        // With UseShellExecute set to true, the shell opens the URL with its
                        // default handler, such as the browser. Any failure, like a malformed URL,
                        // lands in the empty catch and the click is ignored.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        });
                    }
                }
            }
            catch (Exception)
            {
                // 静默处理异常
            }
        }

        /// <summary>
        /// 保存游戏列表（按服务器条件同步）
        /// </summary>
        private void SaveGames()
        {
            try
            {
                // 1. 读取原GameList
                dynamic existingGameList = JsonConvert.DeserializeObject<object>(ConfigManager.ReadGamesJson());
                // The existing file is read as an untyped dynamic object, so the servers section
                // can be carried over without knowing its shape. Only games is replaced, with the
                // in-memory _games list.
                GameList gameListToSave = new GameList();

                // 2. 按规则处理servers字段
                if (existingGameList.servers != null)
                {
                    // ToObject converts the servers token to List<object>, so it must be a JSON
                    // array; anything else throws and is reported by the catch below. Without a
                    // servers entry, the new object keeps GameList's default for servers.
                    gameListToSave.servers = existingGameList.servers.ToObject<List<object>>();
                }

                // 3. 赋值games字段
                gameListToSave.games = _games;

                // 4. 序列化并写入GameList文件
                ConfigManager.WriteGamesJson(JsonConvert.SerializeObject(gameListToSave, Newtonsoft.Json.Formatting.Indented));

                // 5. 刷新UI
                UpdateGameCards();
                // Cards and page buttons are redrawn only after a successful write; a failure
                // anywhere above skips both.
                UpdatePageButtons();
            }
            catch (Exception ex)
            {
                // Any exception, whether from reading, converting or writing, ends here as an
                // error message box, and the UI is not refreshed.
                System.Windows.MessageBox.Show("保存游戏列表失败：" + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 初始化系统托盘图标和右键菜单
        /// </summary>
        private void InitializeNotifyIcon()
        {
            // A new tray icon is created on every call, so this is meant to run once per window.
            _notifyIcon = new WinForms.NotifyIcon();

            // 步骤1：从Resources中加载全局资源文件中的favicon.ico（已配置为Resource类型）
            var iconResource = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Images/favicon.ico")
            );

            // The icon is assigned only when the resource stream is found; otherwise the tray icon
            // has no image set.
            if (iconResource != null)
            {
                // Icon构造函数接收Stream（iconResource.Stream是完整的ICO文件流）
                using (var iconStream = iconResource.Stream)
                {
                    // The using block disposes the stream once the Icon has been built from it.
                    _notifyIcon.Icon = new WinFormsIcon(iconStream);
                }
            }

            // 步骤2：设置托盘基础属性
            _notifyIcon.Text = "BOSS加速器";
            // Making the icon visible here means it shows in the tray from initialization onward,
            // not only while the window is hidden.
            _notifyIcon.Visible = true;

            // 步骤3：初始化自定义样式的右键菜单
            var contextMenuStrip = new WinForms.ContextMenuStrip();
            // The strip and both items share the dark RGB (13, 15, 21) background and white text,
            // while CustomToolStripRenderer does the actual drawing.
            contextMenuStrip.BackColor = System.Drawing.Color.FromArgb(13, 15, 21);
            contextMenuStrip.ForeColor = System.Drawing.Color.White;
            contextMenuStrip.Renderer = new CustomToolStripRenderer();

            // Without the image margin, the text starts near the left edge, since these items
            // carry no icons.
            contextMenuStrip.ShowImageMargin = false;
            contextMenuStrip.Padding = new WinForms.Padding(3, 2, 3, 2);
            contextMenuStrip.Font = new System.Drawing.Font("Microsoft YaHei UI", 11.0f, System.Drawing.FontStyle.Regular);

            // 步骤4：创建自定义样式的菜单项
            var bringToFrontItem = new WinForms.ToolStripMenuItem();
            bringToFrontItem.Text = "显示主界面";
            bringToFrontItem.BackColor = System.Drawing.Color.FromArgb(13, 15, 21);
            bringToFrontItem.ForeColor = System.Drawing.Color.White;
            bringToFrontItem.Padding = new WinForms.Padding(0, 10, 0, 10);

            var exitItem = new WinForms.ToolStripMenuItem();
            exitItem.Text = "退出程序";
            exitItem.BackColor = System.Drawing.Color.FromArgb(13, 15, 21);
            exitItem.ForeColor = System.Drawing.Color.White;
            exitItem.Padding = new WinForms.Padding(0, 10, 0, 10);

            // 步骤5：设置菜单项的鼠标事件
            bringToFrontItem.MouseLeave += (s, e) =>
            {
                // Each item's text color is set back to white when the pointer leaves it.
                if (s is WinForms.ToolStripMenuItem item) item.ForeColor = System.Drawing.Color.White;
            };
            exitItem.MouseLeave += (s, e) =>
            {
                if (s is WinForms.ToolStripMenuItem item) item.ForeColor = System.Drawing.Color.White;
            };

            // 步骤6：设置菜单项的点击事件
            bringToFrontItem.Click += (s, e) =>
            {
                // Clearing _isClosing first stops OnStateChanged from hiding the window again
                // during the state change below. Show comes before setting Normal and Activate, so
                // the window is visible when it is restored and focused.
                _isClosing = false;
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
                this.Activate();
            };

            exitItem.Click += (s, e) =>
            {
                // _closeToTray is cleared before Close, so the close that follows runs with the
                // flag false. The show path never touches this flag.
                _closeToTray = false;
                this.Close();
            };

            // 步骤7：将菜单项添加到菜单中
            contextMenuStrip.Items.Add(bringToFrontItem);
            contextMenuStrip.Items.Add(exitItem);

            // 步骤8：将菜单关联到托盘图标
            _notifyIcon.ContextMenuStrip = contextMenuStrip;

            // 步骤9：为托盘图标添加双击事件
            _notifyIcon.DoubleClick += (s, e) =>
            {
                // Same restore sequence as the show menu item, so both entry points leave
                // _isClosing false and the window visible, restored and active.
                _isClosing = false;
                this.Show();
                this.WindowState = System.Windows.WindowState.Normal;
                this.Activate();
            };
        }

        /// <summary>
        /// Runs on every WindowState change, but hides the window only on minimize while _isClosing
        /// is true. An ordinary minimize with the flag false keeps the taskbar window.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            // 仅当最小化且_isClosing=true时才隐藏（由托盘操作触发）
            if (WindowState == System.Windows.WindowState.Minimized && _isClosing)
            {
                // Hide keeps the window object alive, so the tray double-click or menu item can
                // bring it back with Show.
                Hide();
            }
            // The base call comes after Hide, so StateChanged subscribers are still raised for the
            // minimize.
            base.OnStateChanged(e);
        }

        /// <summary>
        /// 个人资料菜单项点击事件处理
        /// </summary>
        private void ProfileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 关闭弹窗
            settingsPopup.IsOpen = false;

            // 打开设置窗口并定位到个人资料页面
            SettingsWindow settingsWindow = new SettingsWindow("Profile");
            // Owner ties the settings window to the main window. The mask is made visible before
            // ShowDialog because that call blocks until the dialog closes.
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;

            // The settings handlers differ only in the page key passed to SettingsWindow: Profile,
            // CDK, Feedback, SystemSettings, OtherSettings or About.
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// CDK兑换菜单项点击事件处理
        /// </summary>
        private void CDKExchangeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 关闭弹窗
            settingsPopup.IsOpen = false;

            // 打开设置窗口并定位到CDK兑换页面
            SettingsWindow settingsWindow = new SettingsWindow("CDK");
            // Opens at the CDK page, with the same owner, mask and modal pattern as the profile
            // handler.
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;

            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 问题反馈菜单项点击事件处理
        /// </summary>
        private void FeedbackMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 关闭弹窗
            settingsPopup.IsOpen = false;

            // 打开设置窗口并定位到问题反馈页面
            SettingsWindow settingsWindow = new SettingsWindow("Feedback");
            // Opens at the Feedback page, with the same pattern as the profile handler.
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;

            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 系统加速设置菜单项点击事件处理
        /// </summary>
        private void SystemSettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 关闭弹窗
            settingsPopup.IsOpen = false;

            // 打开设置窗口并定位到系统加速设置页面
            SettingsWindow settingsWindow = new SettingsWindow("SystemSettings");
            // Opens at the SystemSettings page, with the same pattern as the profile handler.
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;

            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 其他设置菜单项点击事件处理
        /// </summary>
        private void OtherSettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 关闭弹窗
            settingsPopup.IsOpen = false;

            // 打开设置窗口并定位到其他设置页面
            SettingsWindow settingsWindow = new SettingsWindow("OtherSettings");
            // Opens at the OtherSettings page, with the same pattern as the profile handler.
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;

            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 关于菜单项点击事件处理
        /// </summary>
        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 关闭弹窗
            settingsPopup.IsOpen = false;

            // 打开设置窗口并定位到关于页面
            SettingsWindow settingsWindow = new SettingsWindow("About");
            // Opens at the About page, with the same pattern as the profile handler.
            settingsWindow.Owner = this;
            MaskLayer.Visibility = Visibility.Visible;

            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// 退出菜单项点击事件处理
        /// </summary>
        public void ExitUserMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // 关闭弹窗
            settingsPopup.IsOpen = false;

            // 先弹窗确认是否退出登录
            if (GlobalData.Instance.IsLoggedIn)
            {
                // The confirmation appears only for a logged-in user. Any answer other than Yes,
                // including closing the box, leaves all state untouched.
                var confirmResult = CustomMessageBox.Show(
                    "确定要退出登录吗？",
                    "退出登录",
                    CustomMessageBoxButton.YesNo,
                    CustomMessageBoxIcon.Question
                );

                if (confirmResult != CustomMessageBoxResult.Yes)
                {
                    // 如果用户取消，不执行退出操作
                    return;
                }
            }
            else
            {
                // When no user is logged in there is nothing to clear, so the handler stops after
                // the notice.
                CustomMessageBox.Show("请先登录", "提示", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Information);
                return;
            }
            // 清除用户登录状态
            GlobalData.Instance.IsLoggedIn = false;
            // From here on, the sequence matches ForceLogout step for step, so a change to one
            // usually has to be mirrored in the other.
            GlobalData.Instance.UserInfo = null;
            // 同时清除自动登录凭据
            try
            {
                // A failure to clear stored credentials is swallowed, so the rest of the reset
                // still runs.
                AutoLoginManager.ClearCredentials();
            }
            catch (Exception)
            {
                // 清除凭据失败不影响退出流程
            }
            // The time display is replaced by a new object holding zero strings, with hours padded
            // to four digits as "0000".
            GlobalData.Instance.RemainingDays = 0;

            // 重置时间显示
            GlobalData.Instance.TimeDisplay = new TimeDisplay
            {
                Hours = "0000",
                Minutes = "00",
                Seconds = "00"
            };

            // 重置专属节点
            GlobalData.Instance.ExclusiveNode = null;
            // ExclusiveNodes gets a fresh empty list rather than null, so anything reading it
            // after logout finds an empty collection.
            GlobalData.Instance.ExclusiveNodes = new List<ExclusiveNode>();
            GlobalData.Instance.IsExclusiveMode = false;

            // 停止加速状态
            if (GlobalData.Instance.AccelerationState == AccelerationState.Running)
            {
                // StopAcceleration is called only when the state is Running, but
                // IsAccelerationActive below is cleared in every case.
                AccelerationStopHandler.StopAcceleration();
            }
            GlobalData.Instance.IsAccelerationActive = false;

            // 重置开始计时按钮
            StartTimerButton.Content = "开始计时";
            // Restores the idle look of the button: its label, an amber #FFC107 background, dark
            // #FF1A1D23 text and the enabled state. The hex strings are parsed by ColorConverter
            // and cast to the WPF Color type.
            StartTimerButton.Background = new SolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#FFC107"));
            StartTimerButton.Foreground = new SolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#FF1A1D23"));
            StartTimerButton.IsEnabled = true;

            // The request is sent while the phone number is still set, which is why this step
            // comes before the number is cleared. With no number, nothing is sent.
            if (GlobalData.Instance.UserPhoneNumber != null)
                DllApi.SendRequest(2001, GlobalData.SecretKey, 9, 0, GlobalData.Instance.UserPhoneNumber);

            // Clearing the number last means a second logout finds it null and sends no second
            // request.
            GlobalData.Instance.UserPhoneNumber = null;
        }

        /// <summary>
        /// 外部强制登出方法（用于设备被挤下线等场景）
        /// </summary>
        public void ForceLogout()
        {
            // Unlike the menu handler, this skips both the login check and the confirmation, so it
            // clears state even when the user was already logged out.
            settingsPopup.IsOpen = false;

            GlobalData.Instance.IsLoggedIn = false;
            GlobalData.Instance.UserInfo = null;
            // As in the menu handler, a failure to clear credentials is ignored so the reset
            // continues.
            try
            {
                AutoLoginManager.ClearCredentials();
            }
            catch (Exception)
            {
            }
            GlobalData.Instance.RemainingDays = 0;

            // 重置时间显示
            GlobalData.Instance.TimeDisplay = new TimeDisplay
            {
                Hours = "0000",
                Minutes = "00",
                Seconds = "00"
            };

            // 重置专属节点
            GlobalData.Instance.ExclusiveNode = null;
            GlobalData.Instance.ExclusiveNodes = new List<ExclusiveNode>();
            GlobalData.Instance.IsExclusiveMode = false;

            // 停止加速状态
            if (GlobalData.Instance.AccelerationState == AccelerationState.Running)
            {
                AccelerationStopHandler.StopAcceleration();
            }
            GlobalData.Instance.IsAccelerationActive = false;

            // 重置开始计时按钮
            StartTimerButton.Content = "开始计时";
            StartTimerButton.Background = new SolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#FFC107"));
            StartTimerButton.Foreground = new SolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#FF1A1D23"));
            StartTimerButton.IsEnabled = true;

            // The same guarded request as in ExitUserMenuItem_Click, sent before the phone number
            // is cleared.
            if (GlobalData.Instance.UserPhoneNumber != null)
                DllApi.SendRequest(2001, GlobalData.SecretKey, 9, 0, GlobalData.Instance.UserPhoneNumber);

            GlobalData.Instance.UserPhoneNumber = null;
        }

        // 设置按钮点击事件
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the popup on click, independent of the hover timer below.
            settingsPopup.IsOpen = !settingsPopup.IsOpen;
        }

        // 设置按钮标签鼠标进入（保持弹框打开）
        private void SettingsButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // Stopping the close timer here cancels a pending close that started when the pointer
            // left the button or the popup.
            _popupCloseTimer.Stop(); // 停止关闭计时器
            settingsPopup.IsOpen = true; // 确保弹框打开
        }

        // 设置按钮标签鼠标离开（启动延迟关闭）
        private void SettingsButton_MouseLeave(object sender, MouseEventArgs e)
        {
            // Starts the delayed close. The popup stays open if the pointer reaches the popup or
            // the button again before the timer fires.
            _popupCloseTimer.Start(); // 启动延迟关闭
        }

        // 弹框鼠标进入（保持打开）
        private void PopupBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // Moving from the button onto the popup raises the button's leave and then this enter,
            // so the close started on leave is cancelled here.
            _popupCloseTimer.Stop(); // 鼠标回到弹框，停止关闭计时器
        }

        // 弹框鼠标离开（启动延迟关闭）
        private void PopupBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            _popupCloseTimer.Start(); // 鼠标离开弹框，启动延迟关闭
        }

        // 延迟关闭计时器回调（强制关闭弹框）
        private void PopupCloseTimer_Tick(object sender, EventArgs e)
        {
            _popupCloseTimer.Stop(); // 停止计时器
            // The timer is stopped first so it fires once per start, and then the popup is closed
            // whatever its current state.
            settingsPopup.IsOpen = false; // 无条件关闭弹框（解决偶发不消失）
        }

        // 按钮超时计时器回调
        private void ButtonTimeoutTimer_Tick(object sender, EventArgs e)
        {
            // 停止计时器
            _buttonTimeoutTimer.Stop();

            // 恢复按钮可用状态
            StartTimerButton.IsEnabled = true;


            // Fires once per start: the timer is stopped, the start button is enabled again and a
            // warning toast reports a server timeout.
            Toast.Show(ToastType.Warning, "服务器响应超时，请重试");
        }

        /// <summary>
        /// 展示遮罩层（PhoneLoginWindow弹窗显示时调用）
        /// </summary>
        public void ShowMaskLayer()
        {
            // 直接显示
            MaskLayer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 隐藏遮罩层（PhoneLoginWindow弹窗关闭时调用）
        /// </summary>
        public void HideMaskLayer()
        {
            // 直接隐藏
            MaskLayer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 升级专属加速按钮点击事件
        /// </summary>
        private async void UpgradeExclusiveButton_Click(object sender, RoutedEventArgs e)
        {

            // A user who is not logged in gets the login dialog instead; the recharge window opens
            // only on a later click once logged in.
            if (!GlobalData.Instance.IsLoggedIn)
            {
                LoginWindow loginWindow = new LoginWindow();
                loginWindow.Owner = this;
                MaskLayer.Visibility = Visibility.Visible;
                // ShowDialog blocks here, so the mask is hidden right after the login window
                // closes.
                loginWindow.ShowDialog();

                MaskLayer.Visibility = Visibility.Collapsed;
            }
            else
            {

                // The recharge window is non-modal, so the method awaits a TaskCompletionSource
                // completed by the Closed handler. This keeps the mask up until the window closes
                // without blocking the UI thread.
                RechargeWindow rechargeWindow = new RechargeWindow(this, true);
                MaskLayer.Visibility = Visibility.Visible;

                // 创建任务完成源，用于阻塞等待窗口关闭
                var tcs = new TaskCompletionSource<bool>();
                // 订阅数据获取完成事件
                bool priceConfigReceived = false;
                // Both handlers capture these two flags, and whichever event arrives second finds
                // both true, shows the window and unsubscribes both handlers. Example: the price
                // config arriving first sets only its own flag; the game list then sets the second
                // flag and triggers the show.
                bool gameListReceived = false;

                // 定义事件处理函数
                EventHandler<TcpClientHandler.RechargePriceConfig> priceConfigHandler = null;
                // The handler variables are declared as null first, so each lambda can refer to
                // both of them when it unsubscribes.
                EventHandler<List<TcpClientHandler.ExclusiveGameData>> gameListHandler = null;

                // 数据获取完成的处理函数
                priceConfigHandler = (s, config) =>
                {
                    priceConfigReceived = true;
                    // 检查两个数据是否都已接收完成
                    if (priceConfigReceived && gameListReceived)
                    {
                        rechargeWindow.Show();
                        // 解绑事件，避免重复触发
                        TcpClientHandler.OnPriceConfigUpdated -= priceConfigHandler;
                        TcpClientHandler.OnExclusiveGameDataReceived -= gameListHandler;
                    }
                };

                gameListHandler = (s, games) =>
                {
                    gameListReceived = true;
                    // 检查两个数据是否都已接收完成
                    if (priceConfigReceived && gameListReceived)
                    {
                        rechargeWindow.Show();
                        // 解绑事件，避免重复触发
                        TcpClientHandler.OnPriceConfigUpdated -= priceConfigHandler;
                        TcpClientHandler.OnExclusiveGameDataReceived -= gameListHandler;
                    }
                };

                // 绑定数据获取完成事件
                TcpClientHandler.OnPriceConfigUpdated += priceConfigHandler;
                // The handlers attach to static events on TcpClientHandler, so they have to be
                // removed again. Both the both-received path and the Closed handler do that.
                TcpClientHandler.OnExclusiveGameDataReceived += gameListHandler;

                // 窗口关闭时退订并完成任务源，关闭的窗口不会再被 Show
                // on close the handlers are unsubscribed, so a closed window is never shown again
                rechargeWindow.Closed += (s, args) =>
                {
                    TcpClientHandler.OnPriceConfigUpdated -= priceConfigHandler;
                    TcpClientHandler.OnExclusiveGameDataReceived -= gameListHandler;
                    tcs.TrySetResult(true);
                };

                // The window is shown at once here, independent of the data events; the handlers
                // call Show again once both data sets have arrived.
                rechargeWindow.Show(); // 非阻塞
                // The Closed handler uses TrySetResult, so completing the task a second time
                // cannot throw. The finally block hides the mask however the await ends.
                try
                {
                    // 阻塞等待窗口关闭（不卡UI线程）
                    await tcs.Task;
                }
                catch (TaskCanceledException)
                {
                    // 任务被取消时无需处理
                }
                finally
                {
                    // 无论成功/失败，始终隐藏遮罩层
                    MaskLayer.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// 停止后台进度条计时器
        /// </summary>
        public void StopProgressTimer()
        {
            // The field is set to null after Dispose, so calling this again once the timer is gone
            // does nothing.
            if (_progressBackgroundTimer != null)
            {
                _progressBackgroundTimer.Dispose();
                _progressBackgroundTimer = null;
            }
        }

        private void CustomerServiceButton_Click(object sender, RoutedEventArgs e)
        {
            // The link is opened with Process.Start on a URL string. Any failure is shown to the
            // user as a plain message box carrying the exception message.
            try
            {
                // 打开QQ临时会话
                Process.Start("https://wpa.qq.com/msgrd?v=3&uin=123456789&site=qq&menu=yes");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("无法打开客服链接：" + ex.Message);
            }
        }

   
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors, such as a ComboBox inside a tab.
            // Reading e.Source as a TabControl yields null for those, so they are ignored.
            var tabControl = e.Source as TabControl;
            // Choosing the home tab at index 0 while acceleration is active or in the Accelerating
            // state moves the selection to index 2. That change raises this handler again with
            // index 2, which does not match the check, so there is no loop.
            if (tabControl == null) return;

            // 检测是否点击到主页
            if (tabControl.SelectedIndex == 0)
            {
                // 条件：已连接 或 已有有效的加速状态
                if (GlobalData.Instance.IsAccelerationActive ||
                    GlobalData.Instance.AccelerationState == AccelerationState.Accelerating)
                {
                    // 跳转到模式选区
                    tabControl.SelectedIndex = 2;
                }
            }
        }
    }
}
