/*
 * Connects the client to a game acceleration server, pages the game card grid, and handles the
 * window buttons, the search box and the online game catalogue. StartTcpConnection tries the main
 * server and then the backup through DllApi; on success it starts the native thread pool, the
 * acceleration config download and the PAC server, registers a native reconnection callback that
 * sends heartbeats, and queues an auto-login check, while failure ends the process. Page counts
 * add one slot for the add-game card, and SwitchToPage sets currentPage before redrawing the cards
 * and the page buttons. Choosing a catalogue game rewrites games.json with that game first, then
 * reloads and returns to page one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using CallaRio.Models;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Win32;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using ClipboardDataObject = System.Windows.DataObject;
using System.Management;
using System.Threading.Tasks;
using System.Windows.Threading;
using Rectangle = System.Windows.Shapes.Rectangle;
using StackPanel = System.Windows.Controls.StackPanel;
using Grid = System.Windows.Controls.Grid;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds the placeholder card that takes a grid slot like a game; clicking it opens tab
        /// index 1, and hovering grows it to 1.05 over 200 ms with a shadow, a lighter background
        /// and gold text, which MouseLeave undoes using the same colours set here.
        /// </summary>
        private Border CreateAddGameCard()
        {
            var card = new Border
            {
                Style = (Style)FindResource("GameCardStyle"),
                Background = new SolidColorBrush(Color.FromArgb(80, 45, 50, 60)),
                Cursor = Cursors.Hand
            };

            // 设置变换
            card.RenderTransform = new ScaleTransform(1, 1);
            // A centred origin makes the card grow evenly on all sides rather than from its
            // top-left corner.
            card.RenderTransformOrigin = new Point(0.5, 0.5);

            // 创建网格布局
            var grid = new Grid();
            
            // 添加"+"和"添加游戏"文字
            var stackPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var plusText = new TextBlock
            {
                Text = "+",
                FontSize = 48,
                Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var addText = new TextBlock
            {
                Text = "添加游戏",
                FontSize = 20,
                Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            stackPanel.Children.Add(plusText);
            stackPanel.Children.Add(addText);
            grid.Children.Add(stackPanel);
            card.Child = grid;

            // 添加点击事件
            card.MouseLeftButtonDown += (s, e) =>
            {
                // BeginInvoke queues the tab switch so it runs once the mouse event has been
                // handled.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // 切换到添加游戏标签页
                    if (FindName("MainTabControl") is TabControl tabControl)
                    {
                        tabControl.SelectedIndex = 1; // 第二个标签页是添加游戏
                    }
                }));
            };

            // 添加悬浮效果
            card.MouseEnter += (s, e) =>
            {
                var animation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    To = 1.05,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                // One animation drives both axes and has no From value, so it starts at the
                // current scale; leaving partway through the grow reverses smoothly instead of
                // jumping.
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);

                // 添加阴影效果
                card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    Direction = 315,
                    BlurRadius = 20,
                    ShadowDepth = 10,
                    Opacity = 0.5
                };

                // 背景色过渡
                card.Background = new SolidColorBrush(Color.FromArgb(80, 55, 60, 70));

                // 图标和文字颜色变化
                plusText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // 金色
                addText.Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)); // 金色
            };

            card.MouseLeave += (s, e) =>
            {
                var animation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(200)
                };

                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                card.RenderTransform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
                card.Effect = null;
                card.Background = new SolidColorBrush(Color.FromArgb(80, 45, 50, 60));

                // 恢复原始颜色
                plusText.Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
                addText.Foreground = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));
            };

            return card;
        }
        /// <summary>
        /// Both connection attempts pass isBlock as true and nothing is awaited, so the UI thread
        /// waits on each attempt in turn before the backup is tried.
        /// </summary>
        private async void StartTcpConnection(object sender, RoutedEventArgs e)
        {
            bool isUDP = false;
            bool isBlock = true;
            
            // 首先尝试主服务器
            bool connected = DllApi.TcpClientStart(SERVER_ADDRESS, SERVER_PORT, isUDP,
                _tcpClientHandler.OnReceiveCallback,
                _tcpClientHandler.OnCloseCallback,
                _tcpClientHandler.OnConnectCallback, isBlock);

            // 如果主服务器连接失败，尝试备用服务器
            if (!connected)
            {
                connected = DllApi.TcpClientStart(BACKUP_SERVER_ADDRESS, SERVER_PORT, isUDP,
                    _tcpClientHandler.OnReceiveCallback,
                    _tcpClientHandler.OnCloseCallback,
                    _tcpClientHandler.OnConnectCallback, isBlock);
            }

            if (connected)
            {
                StartThreadPool();
                DownloadPacFile();//下载游戏加速配置
                StartPacServer();//启动游戏加速服务

                // 心跳
                _heartbeatCallback = new DllApi.OnReconnectionDelegate(HeartbeatCallback);
                var callbackPointer = Marshal.GetFunctionPointerForDelegate(_heartbeatCallback);
                // Registers the heartbeat with the native reconnection routine, passing 30 and the
                // callback pointer as an Int32.
                DllApi.Echs_TcpClient_ReConnection(30, callbackPointer.ToInt32());

                // 延迟检查自动登录
                var autoLoginTimer = new System.Windows.Threading.DispatcherTimer();
                autoLoginTimer.Tick += (s, args) =>
                {
                    // Stopping on the first tick makes CheckAutoLogin run exactly once.
                    autoLoginTimer.Stop();
                    CheckAutoLogin();
                };
                autoLoginTimer.Start();
            }
            else
            {
                CustomMessageBox.Show("连接服务器失败，程序将退出", "连接错误", CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                // Kill ends the process at once, so no Closing or Closed handlers run.
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// The status argument is ignored, and nothing is sent before a phone number is set; once
        /// it is, each callback sends request 9001 with the number as its ASCII-encoded body.
        /// </summary>
        private void HeartbeatCallback(int status)
        {
            // 其它请求参考 DllApi.SendRequest()
            if (GlobalData.Instance.UserPhoneNumber != null) 
            {
                var bodyData = Encoding.ASCII.GetBytes(GlobalData.Instance.UserPhoneNumber);
                DllApi.SendRequest(9001, GlobalData.SecretKey, 1, 0, "", bodyData);
            }
        }

        private void StartThreadPool()
        {
            DllApi.StartThreadPool();
        }

        /// <summary>
        /// The wheel turns pages instead of scrolling, and Handled is set on every path so the
        /// ScrollViewer never scrolls itself. The +1 counts the add-game card: if GAMES_PER_PAGE
        /// were 8, seven games give 8 slots and one page, where the wheel does nothing, while eight
        /// games give 9 slots and two pages.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // 检查是否还有下一页
            int totalPages = (int)Math.Ceiling(((_games?.Count ?? 0) + 1) / (double)GAMES_PER_PAGE);
            if (totalPages <= 1)
            {
                e.Handled = true;
                return; // 如果没有足够的游戏来滚动，直接返回
            }

            // A positive Delta means the wheel moved up, toward earlier pages, and each turn moves
            // one page; at the first or last page it stops.
            if (e.Delta > 0)
            {
                // 向上滚动
                if (currentPage > 1)
                {
                    SwitchToPage(currentPage - 1, false);
                }
            }
            else
            {
                // 向下滚动
                if (currentPage < totalPages)
                {
                    SwitchToPage(currentPage + 1, true);
                }
            }
            e.Handled = true;
        }
        /// <summary>
        /// Tag holds the page number set in UpdatePageButtons; a higher page slides in from the
        /// right and a lower one from the left.
        /// </summary>
        private void PageButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && int.TryParse(button.Tag.ToString(), out int pageNumber))
            {
                bool slideFromRight = pageNumber > currentPage;
                SwitchToPage(pageNumber, slideFromRight);
            }
        }

        /// <summary>
        /// Does nothing for the current page, a page outside 1..totalPages, or a missing panel;
        /// otherwise it starts the slide storyboard, then changes currentPage and rebuilds the
        /// cards and buttons to match it.
        /// </summary>
        private void SwitchToPage(int newPage, bool slideFromRight)
        {
            if (newPage == currentPage) return;

            // 计算总页数
            int totalPages = (int)Math.Ceiling(((_games?.Count ?? 0) + 1) / (double)GAMES_PER_PAGE);
            // With at least one slot for the add-game card the count is normally one or more; this
            // only keeps the lower bound at 1.
            if (totalPages == 0) totalPages = 1;
            if (newPage < 1 || newPage > totalPages) return;

            var panel = FindName("GameCardsPanel") as WrapPanel;
            if (panel == null) return;

            // 开始动画
            if (slideFromRight)
            {
                slideInFromRight.Begin(panel);
            }
            else
            {
                slideInFromLeft.Begin(panel);
            }

            currentPage = newPage;
            UpdateGameCards();
            UpdatePageButtons();
        }
        /// <summary>
        /// Every call discards the old buttons and their handlers and creates one button per page,
        /// so the count and the highlight always follow currentPage and the current game count.
        /// </summary>
        private void UpdatePageButtons()
        {
            var buttonContainer = FindName("PageButtonContainer") as StackPanel;
            if (buttonContainer == null) return;

            buttonContainer.Children.Clear();

            // 计算总页数
            int totalPages = (int)Math.Ceiling(((_games?.Count ?? 0) + 1) / (double)GAMES_PER_PAGE);
            if (totalPages == 0) totalPages = 1;

            // 添加页码按钮
            for (int i = 1; i <= totalPages; i++)
            {
                var button = new Button
                {
                    Style = (Style)FindResource("DiamondPageButtonStyle"),
                    Tag = i
                };
                button.Click += PageButton_Click;

                // 设置当前页码按钮的高亮样式
                if (i == currentPage)
                {
                    // The current page is drawn in gold, the others in dark grey.
                    button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                }
                else
                {
                    button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
                }

                buttonContainer.Children.Add(button);
            }
        }

        /// <summary>
        /// With MinimizeToTray set, the close button only minimizes the window and sets _isClosing;
        /// otherwise _closeToTray is cleared before Close runs.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalData.Instance.MinimizeToTray)
            {
                // 直接最小化到任务栏
                _isClosing = true;
                WindowState = WindowState.Minimized;
                return;
            }
            _closeToTray = false;
            Close();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            _isClosing = false;
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// A logged-out user gets the login dialog instead of the recharge window. Both are modal,
        /// shown over a visible mask; the login path hides the mask after ShowDialog returns, and
        /// the recharge path hides it in its Closed handler.
        /// </summary>
        private void RechargeButton_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalData.Instance.IsLoggedIn == false)
            {
                LoginWindow loginWindow = new LoginWindow
                {
                    Owner = this
                };
                
                // 显示遮罩层
                MaskLayer.Visibility = Visibility.Visible;
                
                // 打开登录窗口
                loginWindow.ShowDialog();
                
                // 隐藏遮罩层
                MaskLayer.Visibility = Visibility.Collapsed;
            }
            else
            {
                var rechargeWindow = new RechargeWindow(this);
                // 显示遮罩层
                MaskLayer.Visibility = Visibility.Visible;
                // 订阅关闭事件
                rechargeWindow.Closed += (s, args) =>
                {
                    MaskLayer.Visibility = Visibility.Collapsed;
                };
                
                rechargeWindow.ShowDialog();
            }
        }

        // 标题栏拖动
        private void NavigationBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so the state is checked before calling
            // it.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
        /// <summary>
        /// The search box uses its own text as a placeholder, so a typed query equal to "搜索游戏..."
        /// is also cleared on focus.
        /// </summary>
        private void SearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.Text == "搜索游戏...")
            {
                textBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Putting the placeholder back only when the text is empty or whitespace keeps a real
        /// query after focus leaves.
        /// </summary>
        private void SearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && string.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Text = "搜索游戏...";
            }
        }
        /// <summary>
        /// Puts the clicked catalogue game at the front of games.json. A game already listed by
        /// title just moves to the front; a new one is inserted and its image downloaded. Any
        /// failure in reading, parsing, downloading or writing is shown in a message box.
        /// </summary>
        private async void ApiGame_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ApiGame apiGame)
            {
                try
                {
                    // The saved image name is the text after the last "images/", so
                    // ".../images/abc.jpg" gives "abc.jpg"; a URL without that segment is kept
                    // whole.
                    var imageName = apiGame.image.Split(new[] { "images/" }, StringSplitOptions.None).Last();

                    var game = new Game
                    {
                        name = apiGame.title,
                        imageUrl = imageName
                    };

                    var gamesJson = ConfigManager.ReadGamesJson();

                    // 将JSON转换为对象处理
                    dynamic config = JsonConvert.DeserializeObject(gamesJson);
                    GameList gameList = new GameList();

                    // 确保 servers 节点存在并复制所有内容
                    if (config.servers != null)
                    {
                        // The servers node is copied as plain objects so it is written back
                        // without needing a model type.
                        gameList.servers = config.servers.ToObject<List<object>>();
                    }

                    // 复制 games 节点
                    if (config.games != null)
                    {
                        gameList.games = config.games.ToObject<List<Game>>();
                    }
                    else
                    {
                        gameList.games = new List<Game>();
                    }

                    // 检查是否已经存在相同的游戏
                    int existingIndex = gameList.games.FindIndex(g => g.name == apiGame.title);
                    if (existingIndex != -1)
                    {
                        // 将已存在的游戏移到数组开头
                        var existingGame = gameList.games[existingIndex];
                        gameList.games.RemoveAt(existingIndex);
                        gameList.games.Insert(0, existingGame);
                    }
                    else
                    {
                        // 如果数量达到16个，移除第16个
                        if (gameList.games.Count >= 16)
                        {
                            // With 16 games, the 16th is dropped before the insert, so the count
                            // stays at 16.
                            gameList.games.RemoveAt(15);
                        }
                        gameList.games.Insert(0, game);
                        
                        // 异步下载并保存图片
                        await SaveGameImage(apiGame, imageName);
                    }

                    // 序列化回JSON并保存
                    string updatedJson = JsonConvert.SerializeObject(gameList, Newtonsoft.Json.Formatting.Indented);
                    ConfigManager.WriteGamesJson(updatedJson);

                    // 重新加载游戏列表并切换到第一页
                    LoadGames();
                    MainTabControl.SelectedIndex = 0;
                    // If currentPage is already 1, SwitchToPage returns at once and plays no
                    // slide.
                    SwitchToPage(1, false);

                    e.Handled = true; // 防止事件冒泡
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"更新游戏列表失败：{ex.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        private void ApiGame_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// The handler turns proxy use off, so the image is fetched directly and not through any
        /// system proxy. Download errors are rethrown to the caller.
        /// </summary>
        private async Task SaveGameImage(ApiGame game, string fileName)
        {
            try
            {
                var handler = new HttpClientHandler()
                {
                    UseProxy = false,
                    Proxy = null
                };
                // 下载并保存图片
                using (var client = new HttpClient(handler))
                {
                    var imageData = await client.GetByteArrayAsync(game.image);
                    ConfigManager.SaveGameImage(fileName, imageData);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        // 加载更多api游戏
        private void LoadMoreApiGames()
        {
            if (_isLoadingMore || _apiGames == null) return;

            _isLoadingMore = true;
            int skip = (_currentApiPage - 1) * API_GAMES_PER_PAGE;
            var newGames = _filteredApiGames.Skip(skip).Take(API_GAMES_PER_PAGE).ToList();

            if (newGames.Any())
            {
                _displayedApiGames.AddRange(newGames);
                // _displayedApiGames is a plain list that raises no change events, so the source
                // is cleared and reassigned to make the list redraw.
                ApiGamesList.ItemsSource = null;// 重置数据源以更新界面
                ApiGamesList.ItemsSource = _displayedApiGames;
                // The page only advances when games were added; an empty later slice keeps the
                // list and the counter as they were.
                _currentApiPage++;
            }
            else if (skip == 0)
            {
                // 第一页没有游戏时清空列表 / a first page with no games empties the list
                ApiGamesList.ItemsSource = null;
            }

            _isLoadingMore = false;
        }
    }
}
