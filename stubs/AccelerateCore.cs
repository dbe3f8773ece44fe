// 替身：原生加速驱动无法获得（它过滤流量、设置 DNS 代理、代理网页流量、修改路由）。
// 这里只记录被要求做的事并报告成功，不改动本机网络。
// Stand-in: the native acceleration driver can't be had (it filters traffic, sets a DNS proxy, proxies
// web traffic and edits routes). This plain stand-in records what it was asked and reports success;
// it changes nothing on this machine. Compiled into the program (see src/CallaRio.csproj).
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace CallaRio
{
    public static class AccelerateCore
    {
        private static void Record(string call)
        {
            Debug.WriteLine($"[AccelerateCore stand-in] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {call}");
        }

        /// <summary>
        /// 模式一：初始化驱动，0 表示成功 / mode 1: starts the driver, 0 = success
        /// </summary>
        public static int InitializeDriver(int limit1, int limit2, int delayMs, int modeOneSuccess)
        {
            Record($"InitializeDriver({limit1}, {limit2}, {delayMs}, {modeOneSuccess})");
            return 0;
        }

        public static void SetDnsProxy(string nodeUrl)
        {
            Record($"SetDnsProxy({nodeUrl})");
        }

        public static void HtmlProxy(string nodeUrl, string startupTimestamp, string pacText, int limit1, int limit2)
        {
            Record($"HtmlProxy({nodeUrl}, {startupTimestamp}, {pacText?.Length ?? 0} chars, {limit1}, {limit2})");
        }

        /// <summary>
        /// 模式二：网关代理 / mode 2: the gateway proxy
        /// </summary>
        public static bool StartProxy2(string nodeUrl, int limit1)
        {
            Record($"StartProxy2({nodeUrl}, {limit1})");
            return true;
        }

        /// <summary>
        /// 撤销驱动、DNS 代理、网页代理和路由 / undoes the driver, DNS proxy, web proxy and routes
        /// </summary>
        public static void StopAll()
        {
            Record("StopAll()");
        }

        /// <summary>
        /// 本机的稳定标识（注册与 CDK 兑换时发送） / a stable identifier of this machine, sent at registration and CDK redeem
        /// </summary>
        public static string GetHardwareInfo()
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName));
                return BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
    }

    public static class NetworkAdapter
    {
        /// <summary>
        /// 模式二的游戏路由 / the game routes of mode 2
        /// </summary>
        public static void ProcessRoutes(string routes)
        {
            Debug.WriteLine($"[NetworkAdapter stand-in] {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - ProcessRoutes({routes})");
        }
    }
}
