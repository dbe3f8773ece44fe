/*
 * Drives the main accelerate button and the decorations around it. A click goes through a login
 * check and a remaining-time gate, then takes one of three paths chosen by the button text and
 * `GlobalData.Instance.AccelerationState`: start, refuse while starting, or stop a running
 * session. Starting stamps `_progressStartTime` and sets the state to Accelerating. It then builds
 * a fresh progress timer whose ticks compute a percentage and post it to the dispatcher. It moves
 * the current game to the front of games.json and sends a node request through `DllApi`. The same
 * window also lays out game links in two columns, toggles a glow and alternating-image animation,
 * and builds the ad carousel's indicator buttons.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CallaRio.Models;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows.Interop;
using System.Text;
using System.Diagnostics;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Timer callback that runs off the UI thread, which is why the button update is posted
        /// through the dispatcher. Progress is linear over 7 seconds. For example, 3.5 s elapsed
        /// gives 3500 / 7000 * 100 = 50, shown as "50%". At 8 s the value would be 114, which is
        /// clamped to 100.
        /// </summary>
        private void ProgressBackgroundTimer_Tick(object state)
        {
            // Any exception here is caught and ignored, so a failed tick never escapes the timer
            // callback.
            try
            {
                // Ticks arriving after the state has left Accelerating, for example after the
                // start turns into Running, do nothing.
                if (GlobalData.Instance.AccelerationState != AccelerationState.Accelerating) return;

                // 在后台线程计算进度
                var elapsed = DateTime.Now - _progressStartTime;
                var target = TimeSpan.FromSeconds(7); // 7秒完成整个进度条动画
                var progressPercentage = (int)(elapsed.TotalMilliseconds / target.TotalMilliseconds * 100);
                // 确保百分比不超过100
                progressPercentage = Math.Min(progressPercentage, 100);

                // 更新UI
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // The state is checked again on the UI thread because it can change between
                    // posting the update and running it. A late "n%" must not overwrite text set
                    // by the stop path.
                    if (GlobalData.Instance.AccelerationState != AccelerationState.Accelerating) return;

                    if (AccelerateButton != null)
                    {
                        var currentContent = AccelerateButton.Content?.ToString();
                        var newContent = $"{progressPercentage}%";
                        // Assigning only when the text differs avoids redundant content changes,
                        // since consecutive ticks often compute the same percentage.
                        if (currentContent != newContent)
                        {
                            AccelerateButton.Content = newContent;
                        }
                    }
                }), DispatcherPriority.Background);

                // 当进度达到100%时，停止计时器
                if (progressPercentage >= 100)
                {
                    // The 100% update has already been posted above, so disposing here ends the
                    // ticks without losing the final value. Null-conditional access covers the
                    // field having been cleared by the click handler.
                    _progressBackgroundTimer?.Dispose();
                    _progressBackgroundTimer = null;
                }
            }
            catch (System.Exception) { }
        }
        /// <summary>
        /// The branch is chosen from the button text first and the acceleration state second.
        /// "开始加速" is the idle text and is restored by the stop path. Any other text means a start
        /// is in progress or a session is running.
        /// </summary>
        private async void StartAccelerateButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a login, a modal login window opens over a visible mask and the click ends
            // whatever the login result, so the user has to click again afterwards.
            if (!GlobalData.Instance.IsLoggedIn)
            {
                var loginWindow = new LoginWindow();
                loginWindow.Owner = this;
                MaskLayer.Visibility = Visibility.Visible;
                loginWindow.ShowDialog();
                MaskLayer.Visibility = Visibility.Collapsed;
                return;
            }

            // 检查是否需要计时
            if (!(GlobalData.Instance.FreeGameList != null && GlobalData.Instance.FreeGameList.Contains(SuccessPageTitle.Text)) && !GlobalData.Instance.IsTimerRunning && GlobalData.Instance.RemainingDays <= 0)
            {
                // Reached when the game title is not in `FreeGameList` (a null list counts as not
                // free), no timer is running and `RemainingDays` is zero or less. The request is
                // sent with the title and server name before the warning, and nothing is started.
                DllApi.SendRequest(3001, GlobalData.SecretKey, 31, 0, $"{SuccessPageTitle.Text}({GlobalData.Instance.CurrentServerName})", null, -1);
                Toast.Show(ToastType.Warning,"请先开始计时");

                return;
            }

            // "开始加速" is the exact idle text. After a start the text becomes a percentage, so later
            // clicks fall to the state checks below.
            if (AccelerateButton.Content.ToString() == "开始加速")
            {
                // 检查是否选择了节点
                if (ServerInfoText.Text == "请选择区服节点")
                {
                    // 树立游戏打开节点窗口
                    try
                    {
                        // While the placeholder node text is shown, the game is looked up by title
                        // in Data/games.json under the application base directory. A match opens
                        // node selection instead of starting. With no match, execution falls
                        // through to the start sequence.
                        var games = JsonConvert.DeserializeObject<GameList>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "games.json"))).games;
                        var game = games.FirstOrDefault(g => g.name == SuccessPageTitle.Text);
                        if (game != null)
                        {
                            OpenAccelerateWindow(game);
                            return;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A read or parse failure cancels the start with a message.
                        Toast.Show(ToastType.Error, "读取游戏库失败");
                        // A missing or unparsable games.json ends the click here, after the error
                        // toast.
                        return;
                    }
                }
                // 记录开始时间
                _progressStartTime = DateTime.Now;

                // From here on the button text is no longer the idle text, and the state below
                // makes further clicks show the "please wait" warning.
                AccelerateButton.Content = "0%";

                GlobalData.Instance.AccelerationState = AccelerationState.Accelerating;
                // 获取进度条元素并重置
                var progressBar = AccelerateButton.Template.FindName("progressBar", AccelerateButton) as Border;
                if (progressBar != null)
                {
                    // Clearing the width animation first matters because an active animation would
                    // override the local `Width` value, and the bar would not visibly reset to 0.
                    progressBar.BeginAnimation(WidthProperty, null);
                    progressBar.Width = 0;
                }

                // 清除之前的计时器
                if (_progressBackgroundTimer != null)
                {
                    // The old timer is disposed before a new one is created, so an earlier timer
                    // cannot keep posting percentages alongside the new run.
                    _progressBackgroundTimer.Dispose();
                    _progressBackgroundTimer = null;
                }

                // 重新初始化进度条计时器
                InitializeProgressTimer();

                // 获取用户手机号
                var phoneNumber = GlobalData.Instance.UserPhoneNumber;
                // With an empty phone number, neither the reorder nor the request happens, even
                // though the button and state were already switched above.
                if (!string.IsNullOrEmpty(phoneNumber))
                {
                    try
                    {
                        // 从games.json读取最新数据并更新游戏列表
                        var jsonContent = ConfigManager.ReadGamesJson();
                        // Parsing as dynamic keeps `servers` as an untyped list while `games`
                        // becomes typed objects, and both are written back together.
                        var rawResult = JsonConvert.DeserializeObject<dynamic>(jsonContent);
                        var gameList = new GameList();

                        // 处理servers
                        if (rawResult.servers != null)
                        {
                            gameList.servers = rawResult.servers.ToObject<List<dynamic>>();
                        }

                        // 处理games
                        if (rawResult.games != null)
                        {
                            gameList.games = rawResult.games.ToObject<List<CallaRio.Models.Game>>();
                            // 找到并移动当前游戏到第一位
                            var gameIndex = gameList.games.FindIndex(g => g.name == SuccessPageTitle.Text);
                            // Example: games [A, B, C] with title C gives index 2, and the list
                            // becomes [C, A, B]. The file is written and reloaded, and the view
                            // switches page. If the title is absent, nothing is written.
                            if (gameIndex != -1)
                            {
                                var game = gameList.games[gameIndex];
                                gameList.games.RemoveAt(gameIndex);
                                gameList.games.Insert(0, game);

                                // 保存并重新加载
                                string newJsonContent = JsonConvert.SerializeObject(gameList, Formatting.Indented);
                                ConfigManager.WriteGamesJson(newJsonContent);
                                LoadGames();

                                // 切换回主页面
                                SwitchToPage(1, false);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                    }

                    // 发送数据包
                    byte[] data = System.Text.Encoding.ASCII.GetBytes(phoneNumber);
                    // Example: node "N1", game "G" and server "S" give "N1@G(S)". Any failure in
                    // the reorder block above is ignored, so this request is still sent.
                    string nodeRequest = GlobalData.Instance.CurrentNodeName + "@" + GlobalData.Instance.CurrentGameName + "(" + GlobalData.Instance.CurrentServerName + ")";
                    // 检查当前节点是否包含"独享"
                    if (GlobalData.Instance.CurrentNodeName.Contains("独享"))
                    {
                        // Node names containing "独享" send the node name alone with a different
                        // request code. Other nodes send the composed string. Both carry the phone
                        // number as ASCII bytes.
                        DllApi.SendRequest(3001, GlobalData.SecretKey, 8, 0, GlobalData.Instance.CurrentNodeName, data, -1);
                    }
                    else
                    {
                        DllApi.SendRequest(3001, GlobalData.SecretKey, 5, 0, nodeRequest, data, -1);
                    }
                    
                }
            }
            else if (GlobalData.Instance.AccelerationState == AccelerationState.Accelerating)
            {

                // While a start is in progress, the click only warns and changes nothing.
                Toast.Show(ToastType.Warning, "正在加速中，请稍后");
                return;
            }
            else if (GlobalData.Instance.AccelerationState == AccelerationState.Running)
            {
                // 停止加速
                if (GlobalData.Instance.AccelerationTimer != null)
                {
                    // The stop sequence resets UI and state before calling
                    // `AccelerationStopHandler.StopAcceleration` last. Both the global timer and
                    // `AccelerateTimer.Instance` are stopped so no elapsed time keeps counting.
                    GlobalData.Instance.AccelerationTimer.Stop();
                    GlobalData.Instance.AccelerationTimer = null;
                }
                AccelerateTimer.Instance.Stop();
                AccelerateButton.Content = "开始加速";
                // Returning to NotStarted with the idle text restores the start path for the next
                // click.
                GlobalData.Instance.AccelerationState = AccelerationState.NotStarted;
                GlobalData.Instance.IsAccelerationActive = false;
                SetAnimationState(false);
                // 重置延迟显示和当前使用流量
                var delayLabel = this.FindName("DelayLabel") as TextBlock;
                if (delayLabel != null)
                {
                    // Only these two labels are reset, and only if they exist in the window's name
                    // scope.
                    delayLabel.Text = "0ms";
                }
                var trafficLabel = this.FindName("TrafficLabel") as TextBlock;
                if (trafficLabel != null)
                {
                    trafficLabel.Text = "0KB";
                }

                // 重置所有游戏卡片的加速按钮状态
                var gameCardsPanel = this.FindName("GameCardsPanel") as WrapPanel;
                if (gameCardsPanel != null)
                {
                    // The walk follows one fixed shape: WrapPanel, card Border, Grid, Border,
                    // StackPanel, then Button. Only buttons at exactly that depth get "立即加速".
                    // Cards laid out any other way are skipped without error.
                    foreach (var child in gameCardsPanel.Children)
                    {
                        if (child is Border card)
                        {
                            var grid = card.Child as Grid;
                            if (grid != null)
                            {
                                foreach (var element in grid.Children)
                                {
                                    if (element is Border nodesBorder)
                                    {
                                        var nodesPanel = nodesBorder.Child as StackPanel;
                                        if (nodesPanel != null)
                                        {
                                            foreach (var nodeElement in nodesPanel.Children)
                                            {
                                                if (nodeElement is Button accelerateButton)
                                                {
                                                    accelerateButton.Content = "立即加速";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // 重置进度条动画
                var progressBar = AccelerateButton.Template.FindName("progressBar", AccelerateButton) as Border;
                if (progressBar != null)
                {
                    progressBar.BeginAnimation(WidthProperty, null);
                    progressBar.Width = 0;
                }

                // 调用外部类的停止加速方法
                AccelerationStopHandler.StopAcceleration();
            }
        }

        /// <summary>
        /// Rebuilds both link columns from scratch on each call. The first half of the links,
        /// rounded up, goes to the first column: 5 links give (5 + 1) / 2 = 3 and 2, and 0 links
        /// leave both columns empty but visible.
        /// </summary>
        public void UpdateGameLinks(List<(string Name, string Url)> links)
        {
            GameLinksPanel1.Children.Clear();
            GameLinksPanel2.Children.Clear();

            // 确保游戏链接区域可见
            GameLinksPanel1.Visibility = Visibility.Visible;
            GameLinksPanel2.Visibility = Visibility.Visible;

            // 计算分组大小
            int itemsPerGroup = (links.Count + 1) / 2;

            for (int i = 0; i < links.Count; i++)
            {
                // Only the very first link has zero top margin, so the first entry of the second
                // column is still offset by 5.
                var linkPanel = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, i == 0 ? 0 : 5, 0, 0),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                var icon = new TextBlock
                {
                    Text = "•",
                    FontSize = 16,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666")),
                    Margin = new Thickness(0,-2, 5, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                var textBlock = new TextBlock
                {
                    Text = links[i].Name,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666")),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                // 为整个链接面板添加鼠标悬停效果
                linkPanel.MouseEnter += (s, e) =>
                {
                    // Hover recolors both the bullet and the text, and leaving restores the gray,
                    // so the whole row behaves as one link.
                    textBlock.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFC107"));
                    icon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFC107"));
                };

                linkPanel.MouseLeave += (s, e) =>
                {
                    textBlock.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
                    icon.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
                };

                // 为整个链接面板添加点击事件
                var url = links[i].Url; // 保存URL的引用
                // `url` is copied per iteration because the lambda runs later. Capturing
                // `links[i]` would read the shared loop variable after the loop has finished.
                linkPanel.MouseLeftButtonDown += (s, e) =>
                {
                    // As with the accelerate button, a click without a login only shows the login
                    // dialog, and the link is not opened.
                    if (!GlobalData.Instance.IsLoggedIn)
                    {
                        var loginWindow = new LoginWindow();
                        loginWindow.Owner = this;
                        MaskLayer.Visibility = Visibility.Visible;
                        loginWindow.ShowDialog();
                        MaskLayer.Visibility = Visibility.Collapsed;
                        return;
                    }
                    try
                    {
                        // Any failure to launch the URL is ignored.
                        Process.Start(url);
                    }
                    catch (System.Exception ex)
                    {
                    }
                };

                linkPanel.Children.Add(icon);
                linkPanel.Children.Add(textBlock);

                // 前一半放入第一列，其余放入第二列，实现两列效果
                if (i < itemsPerGroup)
                {
                    GameLinksPanel1.Children.Add(linkPanel);
                }
                else
                {
                    GameLinksPanel2.Children.Add(linkPanel);
                }
            }
        }

        /// <summary>
        /// `_isAnimationEnabled` is the flag `ImageTimer_Tick` reads. The glow storyboard is begun
        /// as controllable, because `Stop(GlowPoint)` in the disable path only affects storyboards
        /// begun that way.
        /// </summary>
        public void SetAnimationState(bool enabled)
        {
            _isAnimationEnabled = enabled;
            
            if (enabled)
            {
                _imageTimer?.Start();
                if (GlowPoint != null)
                {
                    GlowPoint.Visibility = Visibility.Visible;
                    if (GlowPoint.Resources["GlowPointAnimation"] is Storyboard glowAnimation)
                        glowAnimation.Begin(GlowPoint, true);
                }
            }
            else
            {
                _imageTimer?.Stop();
                if (GlowPoint != null)
                {
                    // 停止所有动画
                    var animations = GlowPoint.Resources.Values.OfType<Storyboard>().ToList();
                    foreach (var animation in animations)
                    {
                        animation.Stop(GlowPoint);
                    }
                    GlowPoint.Visibility = Visibility.Collapsed;
                }
                if (Image1 != null) Image1.Opacity = 1;
                if (Image2 != null) Image2.Opacity = 0;
            }
        }

        private void ImageTimer_Tick(object sender, EventArgs e)
        {
            // The flag check makes a tick that still arrives after disabling leave the images as
            // reset.
            if (!_isAnimationEnabled) return;

            // Exact comparison with 1: any other opacity takes the else branch, which restores
            // Image1 as visible.
            if (Image1.Opacity == 1)
            {
                Image1.Opacity = 0;
                Image2.Opacity = 1;
            }
            else
            {
                Image1.Opacity = 1;
                Image2.Opacity = 0;
            }
        }
        /// <summary>
        /// Order matters: `_indicatorPanel` must be assigned before `CreateIndicators`, which does
        /// nothing when the panel is null. The 8-second `DispatcherTimer` runs on the UI thread, so
        /// its ticks can touch controls directly.
        /// </summary>
        private void InitializeAdCarousel()
        {
            // 初始化广告项目
            _adItems = new List<AdItem>
            {
                new AdItem { ImagePath = "pack://application:,,,/CallaRio;component/Images/pitch/index1.png", Title = "独享ip 买一送一", Url = "https://www.accelerator.example/blog/affduxiang.html" },
                new AdItem { ImagePath = "pack://application:,,,/CallaRio;component/Images/pitch/index2.png", Title = "推广官招募计划", Url = "https://www.accelerator.example/blog/affDMS.html"}
            };
                        // 初始化定时器
            _adTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            _adTimer.Tick += AdTimer_Tick;
            _adTimer.Start();

            _indicatorPanel = this.FindName("IndicatorPanel") as StackPanel;
            
            if (BottomImage != null)
            {
                BottomImage.Cursor = System.Windows.Input.Cursors.Hand;
                // The bottom image handler is attached only if the image exists.
                BottomImage.MouseLeftButtonDown += BottomImage_Click;
            }
            CreateIndicators();
            ShowCurrentAd();
        }

        /// <summary>
        /// Clears and recreates one button per ad item, so calling it again after `_currentAdIndex`
        /// changes moves the highlight.
        /// </summary>
        private void CreateIndicators()
        {
            if (_indicatorPanel != null)
            {
                _indicatorPanel.Children.Clear();

                for (int i = 0; i < _adItems.Count; i++)
                {
                    // `Tag` holds the item's index, so a click handler shared by all buttons can
                    // tell them apart.
                    var indicator = new System.Windows.Controls.Button
                    {
                        Style = FindResource("AdIndicatorStyle") as Style,
                        Tag = i,
                        Content = _adItems[i].Title,  // 添加标题内容
                        FontSize = 14,               // 设置字体大小
                        FontWeight = System.Windows.FontWeights.Normal,  // 默认粗细
                        UseLayoutRounding = true,           // 使用整数布局
                        SnapsToDevicePixels = true         // 像素对齐
                    };

                    // 如果是当前选中的，修改样式
                    if (i == _currentAdIndex)
                    {
                        indicator.Foreground = new SolidColorBrush(Colors.White);
                        // The selected indicator gets white text, semibold weight and a
                        // left-to-right white gradient whose alpha rises 0, 17, 34. The others
                        // keep the style's defaults.
                        indicator.Background = new LinearGradientBrush()
                        {
                            StartPoint = new System.Windows.Point(0, 0.5),
                            EndPoint = new System.Windows.Point(1, 0.5),
                            GradientStops = new GradientStopCollection()
                            {
                                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
                                new GradientStop(Color.FromArgb(17, 255, 255, 255), 0.5),
                                new GradientStop(Color.FromArgb(34, 255, 255, 255), 1)
                            }
                        };
                        indicator.FontWeight = System.Windows.FontWeights.SemiBold;
                    }


                    indicator.Click += Indicator_Click;
                    _indicatorPanel.Children.Add(indicator);
                }
            }
        }
    }
}
