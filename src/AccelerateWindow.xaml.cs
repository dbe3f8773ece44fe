/*
 * Lets the user pick a server and then a node for one game. The constructor shows the game,
 * registers the window as CurrentInstance and requests the server list. UpdateGameServers and
 * UpdateGameNodes are the public entry points that fill the two lists, and choosing a server
 * requests that server's nodes. Confirming writes the choice into games.json, copies it to
 * GlobalData and points the owning main window at the game.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CallaRio
{
    /// <summary>
    /// 选择游戏的区服和节点 / choosing a game's server and node
    /// </summary>
    public partial class AccelerateWindow : Window
    {
        /// <summary>
        /// Holds only the most recently built window and is cleared when that window closes, so it
        /// is null while no node window is open.
        /// </summary>
        public static AccelerateWindow CurrentInstance { get; private set; }

        public string CurrentServerName { get; private set; }

        private readonly string _gameName;

        public AccelerateWindow(string gameName, string imageUrl)
        {
            InitializeComponent();
            UIScaleManager.Instance.RegisterWindow(this);
            _gameName = gameName;
            GameTitle.Text = gameName;
            // 与游戏卡片同样读入内存，不占用文件 / read into memory as the game cards are, so the file is not held open
            GameImage.Source = MainWindow.LoadGameImage(imageUrl);

            CurrentInstance = this;
            // The Closed handler both clears CurrentInstance and removes the owner's mask,
            // whichever way the window closes.
            Closed += (s, e) =>
            {
                CurrentInstance = null;
                (Owner as MainWindow)?.HideMaskLayer();
            };

            // 请求区服列表，回复3001 / ask for the server list, answered with 3001
            DllApi.SendRequest(3001, GlobalData.SecretKey, 1, 0, gameName);
        }

        public void UpdateGameServers(List<GameServer> servers)
        {
            ServerList.ItemsSource = servers;
        }

        private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (ServerList.SelectedItem is GameServer server)
                {
                    CurrentServerName = server.game_qu;
                    // Old nodes are cleared before the request so that a previous server's nodes
                    // cannot be confirmed while the new list is pending.
                    NodeListView.Items.Clear();
                    NodeHint.Text = "正在获取节点...";
                    // 请求节点列表，回复3002 / ask for the node list, answered with 3002
                    DllApi.SendRequest(3002, GlobalData.SecretKey, 1, 0, $"{_gameName}({CurrentServerName})");
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Example: jd_name "N1", Delay 35, IsExclusive true shows "【专属】N1    35ms"; Delay -1 shows
        /// "超时". Tag keeps the GameNode that ConfirmButton_Click reads back.
        /// </summary>
        public void UpdateGameNodes(List<GameNode> nodes)
        {
            NodeListView.Items.Clear();
            foreach (var node in nodes)
            {
                string delay = node.Delay < 0 ? "超时" : $"{node.Delay}ms";
                string mark = node.IsExclusive ? "【专属】" : "";
                NodeListView.Items.Add(new ListViewItem { Content = $"{mark}{node.jd_name}    {delay}", Tag = node });
            }
            // An empty list leaves the hint "该区服暂无节点"; any node clears it.
            NodeHint.Text = nodes.Count == 0 ? "该区服暂无节点" : "";
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is saved until both a node item and a server have been chosen.
                if (!((NodeListView.SelectedItem as ListViewItem)?.Tag is GameNode node) || string.IsNullOrEmpty(CurrentServerName))
                {
                    return;
                }

                // 保存到 games.json 的 servers[0].game_nodes[游戏]，保留已有的 game_path 和其他键
                // saved under servers[0].game_nodes[game], keeping a game_path already there and the other keys
                JObject config;
                try
                {
                    config = JObject.Parse(ConfigManager.ReadGamesJson());
                }
                catch (JsonException)
                {
                    // A file that does not parse is replaced by an object holding only an empty
                    // games array, and that is what gets written below.
                    config = new JObject { ["games"] = new JArray() };
                }
                // A missing or empty servers array gets one default entry with game_mo 1.
                if (!(config["servers"] is JArray servers) || servers.Count == 0)
                {
                    servers = new JArray(new JObject { ["game_mo"] = 1, ["game_nodes"] = new JObject() });
                    config["servers"] = servers;
                }
                if (!(servers[0]["game_nodes"] is JObject gameNodes))
                {
                    gameNodes = new JObject();
                    servers[0]["game_nodes"] = gameNodes;
                }
                // Only game_path survives from the old entry; any other keys under this game are
                // replaced by the new object.
                string gamePath = (string)gameNodes[_gameName]?["game_path"] ?? "";
                gameNodes[_gameName] = new JObject
                {
                    ["server_name"] = CurrentServerName,
                    ["node_name"] = node.jd_name,
                    ["game_path"] = gamePath
                };
                ConfigManager.WriteGamesJson(config.ToString(Formatting.Indented));

                // These three values build the node request that the main window's start button
                // sends.
                GlobalData.Instance.CurrentGameName = _gameName;
                GlobalData.Instance.CurrentServerName = CurrentServerName;
                GlobalData.Instance.CurrentNodeName = node.jd_name;

                // 主窗口转到该游戏的加速页，同 MainWindow.GameCard 对已保存节点的处理
                // the main window goes to this game's acceleration page, as MainWindow.GameCard does for a saved node
                if (Owner is MainWindow mainWindow)
                {
                    mainWindow.MainTabControl.SelectedIndex = 2;
                    mainWindow.SuccessPageTitle.Text = _gameName;
                    mainWindow.SuccessPageImage.Source = GameImage.Source;
                    // Any GameMo other than 1 is shown as mode two.
                    string modeText = GlobalData.Instance.GameMo == 1 ? "模式一" : "模式二";
                    mainWindow.ServerInfoText.Text = CurrentServerName + " - " + node.jd_name + " - " + modeText;
                    // Same request and arguments that the main window's start button sends before
                    // its timer warning.
                    DllApi.SendRequest(3001, GlobalData.SecretKey, 31, 0, _gameName + "(" + CurrentServerName + ")", null, -1);
                }

                // Setting DialogResult closes a window opened with ShowDialog, which also runs the
                // Closed handler.
                DialogResult = true;
            }
            catch (Exception ex)
            {
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be held, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}
