/*
 * Listens on the loopback address at the given port and answers each connection it reads with the
 * current GamePacTxt as a PAC response, then closes it. StartAsync starts the listener and returns
 * at once while a background loop accepts clients and hands each one to its own task. Dispose
 * stops the listener, which ends that loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CallaRio
{
    /// <summary>
    /// 本地PAC服务：在 127.0.0.1 上以 HTTP 提供 GlobalData.GamePacTxt
    /// serves GlobalData.GamePacTxt over HTTP on 127.0.0.1 as a PAC file, so a browser's proxy setting can point at it
    /// </summary>
    public class PacServer : IDisposable
    {
        private readonly TcpListener _listener;

        public PacServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public Task StartAsync()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
            return Task.CompletedTask;
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception ex)
                {
                    // Stopping the listener makes the pending accept throw, and the loop exits
                    // through this path.
                    return; // 已停止 / stopped
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    // 读到请求头结束 / read up to the end of the request head
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Lines are read until an empty one, which is the blank line ending the HTTP
                    // headers, or until end of stream. The request line and headers are ignored.
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    // A null PAC text yields an empty body with Content-Length 0.
                    byte[] body = Encoding.UTF8.GetBytes(GlobalData.Instance.GamePacTxt ?? "");
                    // Content-Length counts the UTF-8 bytes rather than the characters, so
                    // non-ASCII text in the PAC is measured correctly.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig\r\n" +
                        $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
