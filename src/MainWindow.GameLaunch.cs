/*
 * Handles starting the selected game and drives the accelerate button's progress display, then its
 * running clock. Launching reads the game name from the success page title and looks it up in the
 * first server's game nodes of the games JSON. It then either opens the path settings dialog when
 * no path is stored or hands the path to the shell. The timer part runs a seven-second width
 * animation on the button's template progress bar alongside a 50 ms background timer. When the
 * animation ends while the global state is still Accelerating, the state becomes Running and a
 * one-second clock is shown on the button and on game card buttons.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using System.ComponentModel;
using System.Linq;
using System.Web;
using Microsoft.Win32;
using Newtonsoft.Json;
using CallaRio.Models;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region 游戏启动

        /// <summary>
        /// Each failure path shows a message box and returns, and the catch also covers errors from
        /// reading the config, parsing the JSON and Process.Start, so the click handler does not
        /// throw.
        /// </summary>
        private void LaunchGameButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string gameName = SuccessPageTitle?.Text ?? "";
                if (string.IsNullOrEmpty(gameName))
                {
                    CustomMessageBox.Show("无法获取当前游戏名称", "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Warning);
                    return;
                }

                string gamesJson = ConfigManager.ReadGamesJson();
                // Deserializing without a target type yields a dynamic JSON object, so servers,
                // game_nodes and game_path are resolved at run time.
                dynamic dynamicData = JsonConvert.DeserializeObject(gamesJson);
                
                if (dynamicData?.servers == null || dynamicData.servers.Count == 0)
                {
                    CustomMessageBox.Show("游戏配置文件格式错误", "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                    return;
                }

                // Only the first server entry is consulted, and game nodes are looked up by the
                // exact title text.
                var games = dynamicData.servers[0].game_nodes;
                if (games == null || games[gameName] == null)
                {
                    CustomMessageBox.Show($"未找到游戏 '{gameName}' 的配置信息", "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Warning);
                    return;
                }

                string gamePath = games[gameName].game_path ?? "";
                if (string.IsNullOrEmpty(gamePath))
                {
                    // With no stored path the dialog lets the user set one, and the method returns
                    // after it closes without launching, so a further click is needed to start the
                    // game.
                    var gamePathSettingsWindow = new GamePathSettingsWindow(gameName);
                    gamePathSettingsWindow.Owner = this;
                    
                    // 显示遮罩
                    MaskLayer.Visibility = Visibility.Visible;
                    
                    // 使用ShowDialog()模态显示窗口
                    gamePathSettingsWindow.ShowDialog();
                    
                    // 窗口关闭后隐藏遮罩
                    MaskLayer.Visibility = Visibility.Collapsed;
                    return;
                }

                var uriScheme = new string[] { "steam://", "http://", "https://" };
                bool isUri = uriScheme.Any(scheme => gamePath.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) || gamePath.Contains("://");
                
                // URIs skip the existence check because they are not files, while a plain path
                // must name an existing file.
                if (!isUri && !File.Exists(gamePath))
                {
                    CustomMessageBox.Show($"游戏文件不存在：\n{gamePath}\n\n请检查游戏路径设置", "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                    return;
                }

                // Shell execution lets both executables and registered URI schemes be opened by
                // the same call.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = gamePath,
                    UseShellExecute = true
                };

                if (!isUri)
                {
                    // For file paths the working directory is the executable's own folder, so a
                    // game that opens files relative to that folder finds them; a URI has no
                    // folder to use.
                    startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(gamePath);
                }

                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"启动游戏时出错：\n{ex.Message}", "启动失败", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens the same path dialog as the launch handler at any time, but refuses when the title
        /// is empty or still shows the placeholder text meaning no game has been chosen.
        /// </summary>
        private void GamePathSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            string gameName = SuccessPageTitle?.Text ?? "";
            if (string.IsNullOrEmpty(gameName) || gameName == "请选择游戏")
            {
                MessageBox.Show("请先选择一个游戏进行加速", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var gamePathSettingsWindow = new GamePathSettingsWindow(gameName);
            gamePathSettingsWindow.Owner = this;
            
            // 显示遮罩
            MaskLayer.Visibility = Visibility.Visible;
            
            // 使用ShowDialog()模态显示窗口
            gamePathSettingsWindow.ShowDialog();
            
            // 窗口关闭后隐藏遮罩
            MaskLayer.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region 计时器

        private void InitializeProgressTimer()
        {
            // The bar lives in the button's control template, so this lookup returns null before
            // the template is applied; then no animation runs and the Running state is never
            // reached from this method, although the background timer below still starts.
            var progressBar = AccelerateButton?.Template.FindName("progressBar", AccelerateButton) as Border;
            if (progressBar != null)
            {
                // The target width is ActualWidth read at this moment, so a button not yet laid
                // out (width 0) gets an animation that stays at 0.
                var animation = new DoubleAnimation
                {
                    From = 0,
                    To = AccelerateButton.ActualWidth,
                    Duration = TimeSpan.FromSeconds(7)
                };

                animation.Completed += (s, e) =>
                {
                    // The background timer is disposed as soon as the bar is full, whatever the
                    // acceleration state.
                    _progressBackgroundTimer?.Dispose();
                    _progressBackgroundTimer = null;
                    
                    // If acceleration was stopped during the seven seconds, the state is no longer
                    // Accelerating and the completion does nothing more.
                    if (GlobalData.Instance.AccelerationState != AccelerationState.Accelerating)
                        return;
                    
                    if (AccelerateButton != null)
                        AccelerateButton.Content = "100%";
                    
                    // 延迟200ms后执行后续操作
                    var delayTimer = new DispatcherTimer();
                    delayTimer.Interval = TimeSpan.FromMilliseconds(200);
                    delayTimer.Tick += (sender, args) =>
                    {
                        // This one-shot timer stops itself on its first tick, and the state is
                        // checked again because it may have changed during the 200 ms wait.
                        delayTimer.Stop();
                        if (GlobalData.Instance.AccelerationState != AccelerationState.Accelerating)
                            return;
                        
                        GlobalData.Instance.AccelerationState = AccelerationState.Running;
                        AccelerateButton.Content = "00:00:00";
                        
                        // 设置状态动画
                        SetAnimationState(true);
                        
                        // 执行ping检测
                        AccelerateTimer.Instance.ExecutePing();
                        
                        // 创建主计时器
                        var timer = new DispatcherTimer(DispatcherPriority.Normal);
                        timer.Interval = TimeSpan.FromMilliseconds(1000);
                        // Elapsed time is measured from this wall-clock start rather than by
                        // counting ticks, so late ticks do not make the clock drift; for example
                        // 3909 seconds in gives "01:05:09".
                        var startTime = DateTime.Now;
                        
                        timer.Tick += (sender2, args2) =>
                        {
                            var elapsed = DateTime.Now - startTime;
                            // Whole hours are shown, so after 24 hours the display goes on from
                            // 24:00:00.
                            string timerText = $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
                            
                            // Two ticks can fall in the same second, and this check skips the UI
                            // walk when the text would not change.
                            if (AccelerateButton.Content?.ToString() != timerText)
                            {
                                AccelerateButton.Content = timerText;
                                
                                // 同时更新游戏卡片中按钮的时间
                                var gameCardsPanel = this.FindName("GameCardsPanel") as WrapPanel;
                                if (gameCardsPanel != null)
                                {
                                    foreach (UIElement card in gameCardsPanel.Children)
                                    {
                                        if (card is Border border)
                                        {
                                            var internalGrid = border.Child as Grid;
                                            if (internalGrid != null)
                                            {
                                                foreach (UIElement gridChild in internalGrid.Children)
                                                {
                                                    if (gridChild is Border buttonBorder)
                                                    {
                                                        var stackPanel = buttonBorder.Child as StackPanel;
                                                        if (stackPanel != null)
                                                        {
                                                            foreach (UIElement stackChild in stackPanel.Children)
                                                            {
                                                                var innerButton = stackChild as Button;
                                                                if (innerButton != null)
                                                                {
                                                                    // 只有当按钮文本不是"停止加速"时才更新加速时间
                                                                    if (innerButton.Content?.ToString() != "停止加速")
                                                                    {
                                                                        innerButton.Content = timerText;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        };
                        timer.Start();
                        // The running clock is stored in global data so it can be reached outside
                        // this closure; nothing in this method stops it.
                        GlobalData.Instance.AccelerationTimer = timer;
                    };
                    delayTimer.Start();
                };

                progressBar.BeginAnimation(FrameworkElement.WidthProperty, animation);
            }
            
            // 初始化后台计时器
            _progressStartTime = DateTime.Now;
            // The start time is set before the timer exists, so the first callback, due
            // immediately, can read it; callbacks then repeat every 50 ms on thread-pool threads,
            // not on the UI thread.
            _progressBackgroundTimer = new System.Threading.Timer(ProgressBackgroundTimer_Tick, null, 0, 50);
        }

        #endregion

    }
}
