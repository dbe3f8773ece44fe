using System.Collections.Generic;

namespace CallaRio
{
    /// <summary>
    /// 服务器广告项
    /// </summary>
    public class AdItem
    {
        /// <summary>
        /// 广告图片路径或URL
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// 广告标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 广告链接URL
        /// </summary>
        public string Url { get; set; }
    }

    /// <summary>
    /// 游戏列表数据模型
    /// </summary>
    public class GameList
    {
        /// <summary>
        /// 服务器广告列表，支持字符串和对象格式
        /// </summary>
        public List<object> servers { get; set; }

        /// <summary>
        /// 游戏列表
        /// </summary>
        public List<Models.Game> games { get; set; }

        /// <summary>
        /// Both lists start empty, so JSON that omits either key still deserializes into empty
        /// lists rather than null.
        /// </summary>
        public GameList()
        {
            // Entries stay untyped: Newtonsoft yields a string for plain text and a JObject for an
            // item, so readers must check each entry's type.
            servers = new List<object>();
            games = new List<Models.Game>();
        }

    }
}
