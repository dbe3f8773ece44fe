/*
 * Two plain list items that can be selected: one holds a game name, the other a server's display
 * name alongside its original name.
 */
namespace CallaRio
{
    public class GameNameItem
    {
        public string GameName { get; set; }
        public bool IsSelected { get; set; }
    }
    
    public class GameServerItem
    {
        public string ServerName { get; set; }           // 显示用的服务器名称（已去掉序号）
        public string ServerNameOriginal { get; set; }   // 原始的服务器名称（包含序号）
        public bool IsSelected { get; set; }
    }
}
