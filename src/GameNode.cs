namespace CallaRio
{
    /// <summary>
    /// 游戏区服（协议3001） / a game server (reply 3001)
    /// </summary>
    public class GameServer
    {
        public string game_qu { get; set; }  // 区服名，与 ExclusiveNode.game_qu 比较 / compared with ExclusiveNode.game_qu
    }

    /// <summary>
    /// 区服节点（协议3002） / a node of a server (reply 3002)
    /// </summary>
    public class GameNode
    {
        public string jd_name { get; set; }
        public string jd_ip { get; set; }
        public long Delay { get; set; }        // 毫秒，-1 表示超时 / ms, -1 = timed out
        public bool IsExclusive { get; set; }
    }

    /// <summary>
    /// 加速状态，NotStarted 为默认值 / acceleration state, NotStarted is the default
    /// </summary>
    public enum AccelerationState
    {
        NotStarted,
        Accelerating,
        Running
    }

    /// <summary>
    /// 提示类型 / kind of toast
    /// </summary>
    public enum ToastType
    {
        Info,
        Success,
        Warning,
        Error
    }
}
