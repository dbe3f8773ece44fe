// 替身：后端（登录与计费服务）无法获得，这是一个简单的替身服务器。
// Stand-in: the backend (a sign-in and billing service) can't be had; this is a plain stand-in.
// It listens on 127.0.0.1 only: the frame protocol (see stubs/DllApi.cs) on the TCP port (8848 unless the
// first argument says otherwise) and, on the HTTP port (80 unless the second argument says otherwise), what the
// program fetches from api.games.example and api.gamespeed.example. Games, servers, nodes, routes and prices
// come from data.json beside it. It stays unpaid: accounts live in memory, every account has no monthly card
// and zero paid time, a payment never completes, no CDK is valid and no game is free.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CallaRio.StandInServer
{
    public class Account
    {
        public string Phone { get; set; }
        public string Password { get; set; }
    }

    public static class Program
    {
        private const int SecretKey = 8876;
        private static readonly ConcurrentDictionary<string, Account> Accounts = new ConcurrentDictionary<string, Account>();
        private static readonly ConcurrentDictionary<string, string> SmsCodes = new ConcurrentDictionary<string, string>();
        private static readonly Random Random = new Random();
        private static JObject _data;

        public static void Main(string[] args)
        {
            int tcpPort = args.Length > 0 ? int.Parse(args[0]) : 8848;
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 80;
            _data = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));

            var tcp = new TcpListener(IPAddress.Loopback, tcpPort);
            tcp.Start();
            var http = new TcpListener(IPAddress.Loopback, httpPort);
            http.Start();
            Console.WriteLine($"stand-in server: frames on 127.0.0.1:{tcpPort}, HTTP on 127.0.0.1:{httpPort}");

            Task.Run(() => AcceptLoop(http, ServeHttp));
            AcceptLoop(tcp, ServeClient).Wait();
        }

        private static async Task AcceptLoop(TcpListener listener, Action<TcpClient> serve)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => serve(client));
            }
        }

        // ---- 帧协议 / the frame protocol ----

        private static void ServeClient(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var reader = new BinaryReader(new MemoryStream(ReadExactly(stream, BitConverter.ToInt32(ReadExactly(stream, 4), 0))));
                        int protocol = reader.ReadInt32();
                        int key = reader.ReadInt32();
                        int functionId = reader.ReadInt32();
                        reader.ReadInt32(); // isEncrypted
                        string text = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                        string binary = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32()));
                        if (key != SecretKey)
                        {
                            Console.WriteLine($"dropped {protocol}/{functionId}: wrong key {key}");
                            continue;
                        }
                        Console.WriteLine($"<- {protocol}/{functionId} {text} {binary}");
                        foreach (var (replyProtocol, replyText) in Handle(protocol, functionId, text))
                        {
                            Console.WriteLine($"-> {replyProtocol} {replyText}");
                            Send(stream, replyProtocol, replyText);
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
                {
                    Console.WriteLine("connection closed");
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }

        private static void Send(Stream stream, int protocol, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(4 + body.Length);
            writer.Write(protocol);
            writer.Write(body);
            writer.Flush();
            stream.Write(frame.ToArray());
        }

        /// <summary>
        /// 一个请求的回复（可能没有） / the replies to one request, possibly none
        /// </summary>
        public static IEnumerable<(int, string)> Handle(int protocol, int functionId, string text)
        {
            switch ((protocol, functionId))
            {
                case (2001, 1): // 登录 "phone@password"
                case (8888, 10): // 刷新账户 "phone@password"
                {
                    var (phone, rest) = Split(text, '@');
                    if (Accounts.TryGetValue(phone, out var account) && account.Password == rest)
                    {
                        return Reply(2001, UserJson(account));
                    }
                    return protocol == 2001 ? Reply(20011, "") : Reply();
                }
                case (2001, 2): // 注册 "phone@password#code$hw*hw"；密码后的部分从右边取 / what follows the password is taken from the right
                {
                    var (phone, rest) = Split(text, '@');
                    var (password, codePart) = Split(rest, '#', true);
                    var (code, _) = Split(codePart, '$');
                    if (Accounts.ContainsKey(phone))
                    {
                        return Reply(20023, "");
                    }
                    if (!SmsCodes.TryGetValue(phone, out var issued) || issued != code)
                    {
                        return Reply(2002, "");
                    }
                    Accounts[phone] = new Account { Phone = phone, Password = password };
                    SmsCodes.TryRemove(phone, out _);
                    return Reply(2001, UserJson(Accounts[phone])); // 注册即登录 / a new account is logged in
                }
                case (2001, 3): // 短信验证码：无法发短信，打印在控制台 / SMS code: printed here, no SMS can be sent
                {
                    string code = Random.Next(100000, 1000000).ToString();
                    SmsCodes[text] = code;
                    Console.WriteLine($"SMS code for {text}: {code}");
                    return Reply();
                }
                case (2001, 4): // 重置密码 "phone@newPassword#code"
                {
                    var (phone, rest) = Split(text, '@');
                    var (password, code) = Split(rest, '#', true);
                    if (Accounts.TryGetValue(phone, out var account) && SmsCodes.TryGetValue(phone, out var issued) && issued == code)
                    {
                        account.Password = password;
                        SmsCodes.TryRemove(phone, out _);
                        return Reply(2014, "");
                    }
                    return Reply();
                }
                case (3001, 1): // 区服列表 "game"
                    return Reply(3001, Json(GameServers(text)));
                case (3002, 1): // 节点列表 "game(server)"
                {
                    var (game, server) = GameAndServer(text);
                    return Reply(3002, Json(_data["games"]?[game]?["servers"]?[server] ?? new JArray()));
                }
                case (3001, 31): // 游戏信息
                    return Reply(30031, Json(_data["games"]?[GameAndServer(text).Item1]?["info"] ?? new JObject()));
                case (3001, 32): // 游戏路由
                    return Reply(30032, Json(_data["games"]?[GameAndServer(text).Item1]?["route"] ?? new JObject()));
                case (3001, 5): // 在普通节点上启动 "node@game(server)"
                case (3001, 8): // 在专属节点上启动 "node"
                {
                    var nodeUrl = _data["node_urls"]?[Split(text, '@').Item1];
                    return nodeUrl != null ? Reply(3005, Json(nodeUrl)) : Reply(30051, "");
                }
                case (3001, 9): // 专属节点：未付费账户没有 / exclusive nodes: an unpaid account has none
                    return Reply(30019, "[]");
                case (3001, 38): // 免费游戏 / free games
                    return Reply(30038, Json(new JArray(_data["free_games"].Select(g => new JObject { ["game_name"] = g }))));
                case (3001, 92): // 可购买专享的游戏 / games with exclusive nodes for sale
                    return Reply(300192, Json(_data["exclusive_games"]));
                case (8001, 3): // 价格 / prices
                    return Reply(8003, Json(_data["prices"]));
                case (8888, 1): // 支付宝订单 / Alipay order
                case (8888, 2): // 微信订单：支付永远不会完成 / WeChat order; the payment never completes
                    return Reply(8888, (string)_data["payment_url"] + Split(text, '#').Item2);
                case (5001, 1): // 开始计时：没有剩余时长 / start the timer: there is no paid time
                    return Reply(5004, "");
                case (5001, 2): // 停止计时 / stop the timer
                    return Reply(5002, "");
                default: // 4001/1 CDK（无有效）、2001/9 退出、9001/1 心跳、9001/9 反馈：无回复
                    return Reply();
            }
        }

        private static IEnumerable<(int, string)> Reply(params (int, string)[] replies)
        {
            return replies;
        }

        private static IEnumerable<(int, string)> Reply(int protocol, string text)
        {
            return new[] { (protocol, text) };
        }

        private static string Json(JToken token)
        {
            return token.ToString(Formatting.None);
        }

        private static JArray GameServers(string game)
        {
            var servers = _data["games"]?[game]?["servers"] as JObject;
            return new JArray((servers?.Properties() ?? Enumerable.Empty<JProperty>()).Select(p => new JObject { ["game_qu"] = p.Name }));
        }

        private static (string, string) Split(string text, char separator, bool fromRight = false)
        {
            int at = fromRight ? text.LastIndexOf(separator) : text.IndexOf(separator);
            return at < 0 ? (text, "") : (text.Substring(0, at), text.Substring(at + 1));
        }

        private static (string, string) GameAndServer(string text)
        {
            var (game, server) = Split(text, '(');
            return (game, server.TrimEnd(')'));
        }

        private static string UserJson(Account account)
        {
            return Json(new JObject
            {
                ["phone"] = account.Phone,
                ["password"] = account.Password,
                ["user_name"] = account.Phone,
                ["expiry_time"] = "0",
                ["dk_time"] = "0",
                ["dj_time"] = "0"
            });
        }

        // ---- HTTP：游戏库、图片和PAC / the catalogue, its images and the PAC text ----

        private static void ServeHttp(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string path = (reader.ReadLine() ?? "").Split(' ').ElementAtOrDefault(1) ?? "/";
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    string imagePath = Path.Combine(AppContext.BaseDirectory, "images", Path.GetFileName(path));
                    byte[] body;
                    string type = "text/plain; charset=utf-8";
                    if (path == "/all_game/data1.js")
                    {
                        body = Encoding.UTF8.GetBytes(Json(_data["catalogue"]));
                        type = "application/json; charset=utf-8";
                    }
                    else if (path == "/game_pac/pac.txt")
                    {
                        body = Encoding.UTF8.GetBytes((string)_data["pac"]);
                    }
                    else if (path.StartsWith("/images/") && File.Exists(imagePath))
                    {
                        body = File.ReadAllBytes(imagePath);
                        type = "image/png";
                    }
                    else
                    {
                        WriteHttp(stream, "404 Not Found", type, new byte[0]);
                        return;
                    }
                    WriteHttp(stream, "200 OK", type, body);
                }
                catch (IOException ex)
                {
                }
            }
        }

        private static void WriteHttp(Stream stream, string status, string type, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head);
            stream.Write(body);
        }
    }
}
