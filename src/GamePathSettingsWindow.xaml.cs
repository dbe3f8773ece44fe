/*
 * Lets the user view, pick, test-launch and save the executable path for one game in a dialog
 * window. The constructor shows the game name and calls LoadGamePath, which looks up
 * servers[0].game_nodes[name].game_path in the JSON text from ConfigManager.ReadGamesJson and
 * falls back to GlobalData.Instance.GamePath. Browsing and typing change only the text box, and
 * nothing is stored until OK runs SaveGamePath, which rebuilds any missing structure, writes the
 * path under the game's node and writes the whole document back. Test launch reads the text box
 * directly, so an unsaved path can be tried.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace CallaRio
{
    /// <summary>
    /// 游戏路径设置窗口
    /// </summary>
    public partial class GamePathSettingsWindow : Window
    {
        private string _configFilePath;
        /// <summary>
        /// Key into game_nodes for both reading and writing; an empty name from the default
        /// argument is used as-is as a JSON property name.
        /// </summary>
        private string _currentGameName;
        /// <summary>
        /// Set only by LoadGamePath; SaveGamePath reads the text box instead, so this records what
        /// was loaded, not what is saved.
        /// </summary>
        private string _gamePath;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="currentGameName">当前游戏名称</param>
        public GamePathSettingsWindow(string currentGameName = "")
        {
            InitializeComponent();
            _currentGameName = currentGameName;

            // 注册窗口到UI缩放管理器
            UIScaleManager.Instance.RegisterWindow(this);

            // Runs after InitializeComponent because it writes to the named XAML controls.
            InitializeData();
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitializeData()
        {
            GameNameTextBlock.Text = _currentGameName;
            LoadGamePath();
        }

        /// <summary>
        /// 加载游戏路径
        /// </summary>
        private void LoadGamePath()
        {
            try
            {
                // 读取游戏配置
                dynamic jsonObj = JsonConvert.DeserializeObject<dynamic>(ConfigManager.ReadGamesJson());

                // Each level is null-checked so a missing or empty servers array leaves _gamePath
                // null and drops to the fallback instead of throwing; only the first server entry
                // is consulted.
                if (jsonObj != null && jsonObj.servers != null && jsonObj.servers.Count > 0)
                {
                    if (jsonObj.servers[0].game_nodes != null)
                    {
                        // 查找当前游戏的路径配置
                        dynamic gameNodes = jsonObj.servers[0].game_nodes;
                        // Indexing a JObject with an absent key yields null, so an unknown game
                        // skips this block.
                        if (gameNodes[_currentGameName] != null)
                        {
                            // A node without game_path yields an empty string, which the fallback
                            // below treats the same as not found.
                            _gamePath = gameNodes[_currentGameName].game_path ?? "";
                            GamePathTextBox.Text = _gamePath;
                        }
                    }
                }

                // 如果没有找到配置，尝试从GlobalData读取
                if (string.IsNullOrEmpty(_gamePath))
                {
                    // Example: a node whose game_path is "" leaves _gamePath empty, so a non-empty
                    // GlobalData.Instance.GamePath is shown instead.
                    string defaultPath = GlobalData.Instance.GamePath;
                    if (!string.IsNullOrEmpty(defaultPath))
                    {
                        _gamePath = defaultPath;
                        GamePathTextBox.Text = _gamePath;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure is reported here and leaves the text box as it was.
                MessageBox.Show($"加载游戏路径配置失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 保存游戏路径
        /// </summary>
        private void SaveGamePath()
        {
            try
            {
                // 读取现有配置
                dynamic jsonObj;
                // Any failure reading or parsing falls back to a fresh skeleton with one server
                // and empty game_nodes, so the save can still go ahead, and the written file then
                // holds only that skeleton plus this game.
                try
                {
                    jsonObj = JsonConvert.DeserializeObject<dynamic>(ConfigManager.ReadGamesJson());
                }
                catch
                {
                    // 没有配置文件，创建默认配置
                    jsonObj = JsonConvert.DeserializeObject<dynamic>(@"{
                        ""servers"": [
                            {
                                ""game_mo"": 1,
                                ""game_nodes"": {}
                            }
                        ],
                        ""games"": []
                    }");
                }

                // 确保存在servers结构
                if (jsonObj.servers == null || jsonObj.servers.Count == 0)
                {
                    // Replaces an absent or empty servers array with a one-entry array so that
                    // servers[0] below exists.
                    jsonObj.servers = JsonConvert.DeserializeObject<dynamic>(@"[{
                        ""game_mo"": 1,
                        ""game_nodes"": {}
                    }]");
                }

                // 确保game_nodes存在
                if (jsonObj.servers[0].game_nodes == null)
                {
                    jsonObj.servers[0].game_nodes = JsonConvert.DeserializeObject<dynamic>("{}");
                }

                // 更新游戏路径
                dynamic gameNodes = jsonObj.servers[0].game_nodes;
                // The raw, untrimmed text is saved, unlike TestButton_Click, which trims it before
                // use.
                string path = GamePathTextBox.Text;
                if (gameNodes[_currentGameName] != null)
                {
                    gameNodes[_currentGameName].game_path = path;
                }
                else
                {
                    // A new node gets empty server_name and node_name; JsonConvert.ToString quotes
                    // and escapes the path so backslashes and quotes still produce valid JSON,
                    // e.g. C:\Games\a.exe becomes "C:\\Games\\a.exe".
                    gameNodes[_currentGameName] = JsonConvert.DeserializeObject<dynamic>(@"{
                        ""server_name"": """",
                        ""node_name"": """",
                        ""game_path"": " + JsonConvert.ToString(path) + @"
                    }");
                }

                // 保存文件
                ConfigManager.WriteGamesJson(JsonConvert.SerializeObject(jsonObj, Formatting.Indented));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存游戏路径配置失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 标题栏鼠标按下事件
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes a window opened with ShowDialog and reports false, without saving.
            DialogResult = false;
        }

        /// <summary>
        /// 浏览按钮点击事件
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "选择游戏执行文件",
                Filter = "可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*",
                FilterIndex = 1,
                CheckFileExists = true,
                CheckPathExists = true
            };

            // 设置初始目录
            string currentPath = GamePathTextBox.Text;
            if (!string.IsNullOrEmpty(currentPath))
            {
                // Path methods can throw on invalid characters; such text just leaves the dialog
                // at its default folder.
                try
                {
                    // When the text names an existing file, the dialog opens in its folder with it
                    // preselected; when only its folder exists, just the folder is used.
                    if (File.Exists(currentPath))
                    {
                        openFileDialog.InitialDirectory = Path.GetDirectoryName(currentPath);
                        openFileDialog.FileName = Path.GetFileName(currentPath);
                    }
                    else if (Directory.Exists(Path.GetDirectoryName(currentPath)))
                    {
                        openFileDialog.InitialDirectory = Path.GetDirectoryName(currentPath);
                    }
                }
                catch
                {
                    // 忽略路径解析错误
                }
            }

            if (openFileDialog.ShowDialog() == true)
            {
                // Only a confirmed choice replaces the text; cancelling keeps the old path.
                GamePathTextBox.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// 测试启动按钮点击事件
        /// </summary>
        private void TestButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string gamePath = GamePathTextBox.Text?.Trim();

                // 验证路径
                if (string.IsNullOrEmpty(gamePath))
                {
                    CustomMessageBox.Show("游戏路径未设置，请先设置游戏路径", "启动失败",
                        CustomMessageBoxButton.OK, CustomMessageBoxIcon.Warning);
                    return;
                }

                // 检查是否是 URL（如 Steam 链接）
                bool isUrl = gamePath.StartsWith("steam://", StringComparison.OrdinalIgnoreCase) ||
                             gamePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                             gamePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                             gamePath.Contains("://");

                if (!isUrl && !File.Exists(gamePath))
                {
                    CustomMessageBox.Show($"游戏文件不存在：\n{gamePath}\n\n请检查游戏路径设置", "启动失败",
                        CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
                    return;
                }

                // UseShellExecute lets the shell open URLs and executables alike.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = gamePath,
                    UseShellExecute = true
                };

                // 工作目录仅对本地文件有效
                if (!isUrl)
                {
                    // Example: C:\Games\a.exe starts in C:\Games, so relative paths used by the
                    // started process resolve against that folder.
                    startInfo.WorkingDirectory = Path.GetDirectoryName(gamePath);
                }

                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"启动游戏时出错：\n{ex.Message}", "启动失败",
                    CustomMessageBoxButton.OK, CustomMessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 显示消息
        /// </summary>
        private void ShowMessage(string title, string message, MessageBoxImage icon)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, icon);
        }

        /// <summary>
        /// 确定按钮点击事件
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Saving happens before closing; if the save fails, its error box is shown and the
            // dialog still closes with true.
            SaveGamePath();
            DialogResult = true;
        }

        /// <summary>
        /// 取消按钮点击事件
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Same as the close button: closes with false and discards any edit to the path.
            DialogResult = false;
        }
    }
}
