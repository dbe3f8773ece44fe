namespace CallaRio.Models
{
    /// <summary>
    /// games.json "games" 列表的一项 / an item of the games.json "games" list
    /// </summary>
    public class Game
    {
        public string name { get; set; }
        public string imageUrl { get; set; }  // 图片文件名，见 ConfigManager.GetImagePath
    }

    /// <summary>
    /// 在线游戏库 data1.js 的一项 / an item of the online catalogue data1.js
    /// </summary>
    public class ApiGame
    {
        public string title { get; set; }
        public string alias { get; set; }
        public string image { get; set; }  // 含 "images/" 的完整地址 / absolute URL containing "images/"
        public string cd { get; set; }     // 分类 "1" "2" "3" / category
    }

    /// <summary>
    /// 专属节点（协议30019） / an exclusive node (reply 30019)
    /// </summary>
    public class ExclusiveNode
    {
        public string game_name { get; set; }
        public string game_qu { get; set; }   // 区服 / server
        public string jd_name { get; set; }
        public string jd_ip { get; set; }
        public string jd_luo { get; set; }    // 路由 / route
        public string jd_time { get; set; }   // 到期时间（unix秒） / expiry, unix seconds

        /// <summary>
        /// MyExclusiveWindow 以 {Binding} 显示 / shown through {Binding} in MyExclusiveWindow
        /// </summary>
        public override string ToString()
        {
            string expiry = long.TryParse(jd_time, out long seconds)
                ? System.DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString("yyyy-MM-dd")
                : jd_time;
            return $"{game_name} - {game_qu} - {jd_name} - 到期 {expiry}";
        }
    }
}
