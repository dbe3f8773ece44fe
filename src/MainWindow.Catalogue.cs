/*
 * Loads a game catalogue from a web endpoint, filters it by category code and search text, and
 * pages the result into the view as the user scrolls; it also runs the timer start/stop button,
 * the window-closing cleanup and the accelerate dialog. Catalogue data moves through three lists:
 * `_apiGames` holds the full download, `_filteredApiGames` the current category and search match,
 * and `_displayedApiGames` what has been paged in so far. Every filter path sets `_currentApiPage`
 * to 1 and clears `_displayedApiGames` before calling `LoadMoreApiGames`, so paging always
 * restarts from the first page. Categories are the string codes "1", "2" and "3", compared with
 * each game's `cd`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Windows.Media.Animation;
using System.IO.Pipes;
using System.Security.Cryptography;
using static CallaRio.LoginWindow;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs synchronously. The download, the parse and the first page all finish on the calling
        /// thread before this method returns.
        /// </summary>
        private void LoadApiGames()
        {
            // Any failure (network, parse, or a null parse result that makes `Where` throw) ends
            // in the catch. There both lists become empty, and no page is loaded.
            try
            {
                // 创建HttpClient并设置无代理
                var handler = new HttpClientHandler
                {
                    UseProxy = false,
                    Proxy = null
                };
                
                // `HttpClient(handler)` takes ownership of the handler by default, so disposing
                // the client here also disposes the handler.
                using (var client = new HttpClient(handler))
                {
                    // `.Result` blocks until the body arrives. A failed request is thrown as an
                    // `AggregateException`, which the general catch below handles.
                    var json = client.GetStringAsync("http://api.games.example/all_game/data1.js").Result;
                    // The body must be a JSON array of `ApiGame` objects. A literal `null` body
                    // yields a null list.
                    _apiGames = JsonConvert.DeserializeObject<List<Models.ApiGame>>(json);
                    
                    // 初始时按当前分类显示游戏
                    _filteredApiGames = _apiGames.Where(g => g.cd == _currentCategory).ToList();
                    
                    // 加载第一页游戏
                    LoadMoreApiGames();
                }
            }
            catch (Exception ex)
            {
                // 静默处理API加载失败
                _apiGames = new List<Models.ApiGame>();
                // `_displayedApiGames` is left as it was, and `LoadMoreApiGames` is not called on
                // this path.
                _filteredApiGames = new List<Models.ApiGame>();
            }
            finally
            {
                // 游戏库拉取结束，CheckAutoLogin 继续 / the pull has ended, so CheckAutoLogin goes on
                GlobalData.Instance.IsUpdate = true;
            }
        }

        // 游戏列表滚轮事件处理
        private void ApiGameScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event moves a fixed 70 units whatever the size of `e.Delta`. A `Delta` of
            // 0 falls into the downward branch.
            if (sender is ScrollViewer scrollViewer)
            {
                // 自定义滚动行为
                if (e.Delta > 0)
                {
                    // 向上滚动
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - 70);
                }
                else
                {
                    // 向下滚动
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + 70);
                }
            }
            // Marking the event handled stops the ScrollViewer's own wheel scrolling, so only the
            // 70-unit step above applies. This is done even when the sender is not a ScrollViewer.
            e.Handled = true;
        }

        // 游戏列表滚动事件处理
        private void ApiGameScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Fires within 50 units of the bottom. For example, with extent 2000, viewport 600 and
            // offset 1350, 1950 >= 1950 triggers a load. Every ScrollChanged inside that band
            // calls `LoadMoreApiGames` again.
            if (sender is ScrollViewer scrollViewer)
            {
                // 当滚动到底部时加载更多游戏
                if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 50)
                {
                    LoadMoreApiGames();
                }
            }
        }

        /// <summary>
        /// The clicked button's `Tag` supplies the category code. `SearchText` is cleared before
        /// filtering, so `FilterGamesByCategory` takes its category-only branch.
        /// </summary>
        private void GameCategoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) return;

            // 重置所有分类按钮样式
            HotGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            // Selection styling here gives the chosen button a dark foreground, while
            // `UpdateCategoryButtonStyles` uses white for the same state.
            HotGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            AllGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            AllGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            FreeGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            FreeGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));

            // 设置当前按钮样式为选中状态
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
            button.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1A1D23"));

            // 更新当前分类
            _currentCategory = button.Tag.ToString();

            // 清空搜索条件
            SearchText = string.Empty;

            // 重置页码
            _currentApiPage = 1;
            // The page reset is repeated inside `FilterGamesByCategory`, so the list is empty
            // before the scroll-to-top below fires ScrollChanged.
            _displayedApiGames.Clear();

            // 滚动到顶部
            if (ApiGamesScrollViewer != null)
            {
                // Scrolling to the top can raise ScrollChanged, which may call `LoadMoreApiGames`
                // before the new filter is applied.
                ApiGamesScrollViewer.ScrollToVerticalOffset(0);
            }

            // 过滤游戏列表
            FilterGamesByCategory();
        }

        // 根据当前分类过滤游戏
        private void FilterGamesByCategory()
        {
            // Returns only before `LoadApiGames` has assigned the list. After it runs, even on
            // failure, the list is non-null.
            if (_apiGames == null) return;

            // 基于当前分类和搜索关键字过滤
            if (!string.IsNullOrWhiteSpace(SearchText) && SearchText != "搜索游戏...")
            {
                // 有搜索关键字时，同时应用分类和关键字过滤
                string searchQuery = SearchText.ToLower();
                // Both sides are lowercased, so matching ignores case; the query "war" matches the
                // title "Sky War". A null title or alias counts as no match through `== true`.
                _filteredApiGames = _apiGames.Where(g => 
                    g.cd == _currentCategory && 
                    (g.title?.ToLower().Contains(searchQuery) == true || 
                     g.alias?.ToLower().Contains(searchQuery) == true)).ToList();
            }
            else
            {
                // 无搜索关键字时，只应用分类过滤
                _filteredApiGames = _apiGames.Where(g => g.cd == _currentCategory).ToList();
            }

            // 重置页码并更新显示
            _currentApiPage = 1;
            _displayedApiGames.Clear();

            // 加载第一页游戏
            LoadMoreApiGames();
        }

        /// <summary>
        /// Forces the second tab and category "2", so a search only covers games whose `cd` is "2".
        /// </summary>
        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            // 切换到全部游戏选项卡
            MainTabControl.SelectedIndex = 1;
            
            // 设置当前分类为全部游戏
            _currentCategory = "2";
            
            // 更新分类按钮样式
            UpdateCategoryButtonStyles();
            
            // 基于当前分类和搜索关键词过滤并搜索游戏
            PerformSearch();
        }

        /// <summary>
        /// Only Enter triggers the search, doing the same as the search button. Other keys are
        /// ignored.
        /// </summary>
        private void GameSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // 切换到全部游戏选项卡
                MainTabControl.SelectedIndex = 1;
                
                // 设置当前分类为全部游戏
                _currentCategory = "2";
                
                // 更新分类按钮样式
                UpdateCategoryButtonStyles();
                
                // 基于当前分类和搜索关键词过滤并搜索游戏
                PerformSearch();
            }
        }

        /// <summary>
        /// Reads `_currentCategory`, so callers must set it first. A code other than "1", "2" or
        /// "3" leaves all three buttons in the unselected style.
        /// </summary>
        private void UpdateCategoryButtonStyles()
        {
            // 重置所有分类按钮样式
            HotGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            HotGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            AllGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            AllGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
            FreeGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF313740"));
            FreeGamesButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));

            // 设置当前分类按钮样式
            switch (_currentCategory)
            {
                // `HotGamesButton` is highlighted for code "1".
                case "1":
                    HotGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                    HotGamesButton.Foreground = Brushes.White;
                    break;
                // `AllGamesButton` is highlighted for code "2", the code both search handlers
                // force.
                case "2":
                    AllGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                    AllGamesButton.Foreground = Brushes.White;
                    break;
                // `FreeGamesButton` is highlighted for code "3".
                case "3":
                    FreeGamesButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                    FreeGamesButton.Foreground = Brushes.White;
                    break;
            }
        }

        // 执行搜索操作
        private void PerformSearch()
        {
            // A blank or whitespace-only search, or the box's placeholder, falls back to the plain category filter.
            if (string.IsNullOrWhiteSpace(SearchText) || SearchText == "搜索游戏...")
            {
                // `FilterGamesByCategory` treats the same blank or placeholder text as no query,
                // so it applies category only.
                FilterGamesByCategory();
                return;
            }
            
            // This check comes after the fallback because `FilterGamesByCategory` has its own null
            // check.
            if (_apiGames == null) return;

            // 基于关键词和当前分类过滤
            string searchQuery = SearchText.ToLower();
            // Same predicate as the search branch of `FilterGamesByCategory`, duplicated here.
            _filteredApiGames = _apiGames.Where(g => 
                g.cd == _currentCategory && 
                (g.title?.ToLower().Contains(searchQuery) == true || 
                 g.alias?.ToLower().Contains(searchQuery) == true)).ToList();

            // 重置页码并更新显示
            _currentApiPage = 1;
            _displayedApiGames.Clear();

            // 加载第一页游戏
            LoadMoreApiGames();
        }

        /// <summary>
        /// The start/stop decision comes from the button's text, not from `IsTimerRunning`. The
        /// text and the flag must therefore stay in step.
        /// </summary>
        private void StartTimerButton_Click(object sender, RoutedEventArgs e)
        {
            // 1. 检查用户是否已登录
            if (!GlobalData.Instance.IsLoggedIn)
            {
                // 未登录，弹出登录窗口
                LoginWindow loginWindow = new LoginWindow();
                loginWindow.Owner = this;
                
                // 显示遮罩层
                MaskLayer.Visibility = Visibility.Visible;
                // After a successful login no request is sent. The button is only restyled to
                // match whatever `IsTimerRunning` now holds, and the user must click again to act.
                if (loginWindow.ShowDialog() == true)
                {
                    if (GlobalData.Instance.IsTimerRunning)
                    {
                        StartTimerButton.Content = "停止计时";
                        StartTimerButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8595E"));
                        StartTimerButton.Foreground = Brushes.White;
                    }
                    else
                    {
                        StartTimerButton.Content = "开始计时";
                        StartTimerButton.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFC107"));
                        StartTimerButton.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF1A1D23")); // 深色背景色
                    }
                    MaskLayer.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // 用户取消登录，隐藏遮罩层
                    MaskLayer.Visibility = Visibility.Collapsed;
                }
                return;
            }

            // 2. 已登录，检查余额和切换状态
            if (StartTimerButton.Content.ToString() == "开始计时")
            {
                // 开始计时：检查余额，余额为0时无法开始
                if (GlobalData.Instance.UserInfo != null)
                {
                    // Unit is seconds per the existing note. If `UserInfo` is null, or `DkTime` is
                    // empty or not an integer, the zero-balance check is skipped and the timer
                    // starts anyway.
                    string dkTime = GlobalData.Instance.UserInfo.DkTime; // 可用游戏时长，单位：秒
                    if (!string.IsNullOrEmpty(dkTime) && int.TryParse(dkTime, out int time))
                    {
                        // "0" or any negative value blocks the start with a warning toast.
                        if (time <= 0)
                        {
                            Toast.Show(ToastType.Warning, "剩余时长为0，请充值");
                            return;
                        }
                    }
                }

                // 发送开始计时请求
                GlobalData.Instance.IsTimerRunning = true;
    

                // The third argument is 1 here and 2 in the stop branch below. The phone number
                // falls back to an empty string when `UserInfo` is null.
                DllApi.SendRequest(5001, GlobalData.SecretKey, 1, 0, GlobalData.Instance.UserInfo?.PhoneNumber ?? "");

                // 禁用按钮，等待请求成功
                StartTimerButton.IsEnabled = false;

                // 启动超时计时器
                _buttonTimeoutTimer.Start();
            }
            else
            {
                // 停止计时：如果正在加速中，弹出确认对话框
                if (GlobalData.Instance.IsAccelerationActive)
                {
                    // 弹出确认提示
                    var result = CustomMessageBox.Show("当前正在加速游戏，确定要停止计时吗？", "停止计时", CustomMessageBoxButton.YesNo, CustomMessageBoxIcon.Question);
                    // Any result other than Yes, including closing the box, leaves the timer
                    // running.
                    if (result != CustomMessageBoxResult.Yes)
                    {
                        // 用户取消，不执行任何操作
                        return;
                    }
                }

                // 发送停止计时请求
                GlobalData.Instance.IsTimerRunning = false;
   
                DllApi.SendRequest(5001, GlobalData.SecretKey, 2, 0, GlobalData.Instance.UserInfo?.PhoneNumber ?? "");

                // 禁用按钮，等待请求成功
                StartTimerButton.IsEnabled = false;

                // 启动超时计时器
                _buttonTimeoutTimer.Start();
            }
        }

        /// <summary>
        /// With `_closeToTray` the close is cancelled and the window only hides. All the cleanup
        /// below is skipped and runs only on a real close.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // 如果用户选择关闭到托盘，则只隐藏窗口
            if (_closeToTray)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            // 清理资源
            if (GlobalData.Instance.AccelerationState == AccelerationState.Running || GlobalData.Instance.IsAccelerationActive)
            {
                // `Task.Run` returns at once, so the rest of the cleanup proceeds while
                // `StopAcceleration` is still running on the pool.
                try
                {
                    // 在后台停止加速
                    Task.Run(async () =>
                    {
                        await AccelerationStopHandler.StopAcceleration();
                    });
                }
                catch (Exception ex)
                {
                    // 静默处理关闭时停止加速失败
                }
            }

            // 释放通知图标资源
            if (_notifyIcon != null)
            {
                // The tray icon is hidden before disposal so it leaves the notification area.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }

            // 释放管道监听器资源
            if (_pipeListener != null)
            {
                try
                {
                    _pipeListener.Dispose();
                }
                catch (Exception ex)
                {
                    // 静默处理管道监听器释放失败
                }
                finally
                {
                    // Clearing the field in finally means a failed dispose is not attempted again.
                    _pipeListener = null;
                }
            }

            // 释放PAC服务器资源
            if (_pacServer != null)
            {
                try
                {
                    _pacServer.Dispose();
                }
                catch (Exception ex)
                {
                    // 静默处理PAC服务器释放失败
                }
                finally
                {
                    // Same pattern as the pipe listener: the field is null after this block
                    // whether or not `Dispose` threw.
                    _pacServer = null;
                }
            }

            // 停止所有计时器
            if (_imageTimer != null)
            {
                // `_imageTimer` is only stopped, while `_progressBackgroundTimer` below is
                // disposed and cleared.
                _imageTimer.Stop();
            }

            if (_progressBackgroundTimer != null)
            {
                _progressBackgroundTimer.Dispose();
                _progressBackgroundTimer = null;
            }

            // 关闭C++线程池
            try
            {
                // Runs last, after the pipe listener and PAC server have been released.
                DllApi.CloseThreadPool(3000);
            }
            catch (Exception ex)
            {
                // 静默处理线程池关闭失败
            }
        }

        // 打开游戏加速窗口
        private void OpenAccelerateWindow(Models.Game game)
        {
            // The window receives only the game's `name` and `imageUrl`.
            var accelerateWindow = new AccelerateWindow(game.name, game.imageUrl)
            {
                Owner = this
            };
            
            // 显示遮罩层
            MaskLayer.Visibility = Visibility.Visible;
            
            accelerateWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // `ShowDialog` blocks until the accelerate window closes. This method does not
            // collapse `MaskLayer` afterwards.
            accelerateWindow.ShowDialog();
        }



        // 处理服务器信息文本点击事件
        private void ServerInfoText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查用户是否已经登录
            if (!GlobalData.Instance.IsLoggedIn)
            {
                // 未登录，弹出登录窗口
                LoginWindow loginWindow = new LoginWindow();
                loginWindow.Owner = this;
                
                // 显示遮罩层
                MaskLayer.Visibility = Visibility.Visible;
                
                // The mask is hidden whatever the login result. The handler then returns, so the
                // accelerate window opens only on a later click.
                loginWindow.ShowDialog();
                
                // 隐藏遮罩层
                MaskLayer.Visibility = Visibility.Collapsed;
                return;
            }

            // 从SuccessPageTitle获取游戏名称
            string gameName = SuccessPageTitle.Text;
            // The game is identified by the text currently shown in `SuccessPageTitle`. Empty text
            // does nothing.
            if (string.IsNullOrEmpty(gameName))
            {
                return;
            }

            try
            {
                // 读取游戏列表
                string json = ConfigManager.ReadGamesJson();
                // A null result or missing `games` list throws on the next line, and the catch
                // swallows it.
                var gamesData = JsonConvert.DeserializeObject<GameList>(json);

                // 查找匹配的游戏
                var selectedGame = gamesData.games.FirstOrDefault(g => g.name == gameName);
                // The name must equal the title exactly and case-sensitively. Otherwise nothing
                // opens.
                if (selectedGame != null)
                {
                    // 打开加速窗口
                    OpenAccelerateWindow(selectedGame);
                }
            }
            catch (Exception ex)
            {
                // 静默处理打开游戏配置失败
            }
        }
    }
}
