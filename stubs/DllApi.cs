// 替身：原生套接字库（DllApi 背后的 DLL）无法获得，这是它的小型托管替代品，用 System.Net.Sockets 做真实的收发。
// Replacement: the native socket library behind DllApi can't be had; this is a small managed replacement
// that does the real work with System.Net.Sockets. Compiled into the program (see src/CallaRio.csproj).
//
// 帧格式 / frame layout (all integers 32-bit little-endian):
//   every frame      = [int length N][N bytes of payload]
//   request payload  = [int protocol][int key][int functionId][int isEncrypted]
//                      [int textLength][text, UTF-8][int binaryLength][binary bytes]
//   reply payload    = [int protocol][text, UTF-8]
// The key (8876) travels in every request so that the server can check it.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CallaRio
{
    public static class DllApi
    {
        public delegate void OnReceiveDelegate(IntPtr pSender, int dwConnID, IntPtr pData, int iLength);
        public delegate void OnCloseDelegate(IntPtr pClient, int dwConnID, int enOperation, int iErrorCode);
        public delegate void OnConnectDelegate(IntPtr pClient, int dwConnID);
        public delegate void OnReconnectionDelegate(int status);
        public delegate void TaskProcDelegate(IntPtr pTask);

        private static readonly object _sendLock = new object();
        private static readonly BlockingCollection<Action> _tasks = new BlockingCollection<Action>();
        private static TcpClient _client;
        private static NetworkStream _stream;
        private static int _connId;
        private static string _host;
        private static int _port;
        private static OnReceiveDelegate _onReceive;
        private static OnCloseDelegate _onClose;
        private static OnConnectDelegate _onConnect;
        private static Timer _reconnectionTimer;
        private static OnReconnectionDelegate _reconnectionCallback;

        /// <summary>
        /// 连接服务器（仅 TCP，调用方都传 isUDP=false），成功后在后台线程读帧
        /// connects over TCP (callers always pass isUDP false) and reads frames on a background thread
        /// </summary>
        public static bool TcpClientStart(string host, int port, bool isUDP,
            OnReceiveDelegate onReceive, OnCloseDelegate onClose, OnConnectDelegate onConnect, bool isBlock)
        {
            _host = host;
            _port = port;
            _onReceive = onReceive;
            _onClose = onClose;
            _onConnect = onConnect;
            return Connect();
        }

        private static bool Connect()
        {
            try
            {
                var client = new TcpClient();
                client.Connect(_host, _port);
                int connId = Interlocked.Increment(ref _connId);
                lock (_sendLock)
                {
                    _client = client;
                    _stream = client.GetStream();
                }
                _onConnect?.Invoke(IntPtr.Zero, connId);
                var reader = new Thread(() => ReadLoop(client, connId)) { IsBackground = true };
                reader.Start();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private static void ReadLoop(TcpClient client, int connId)
        {
            int errorCode = 0;
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    byte[] payload = ReadExactly(stream, BitConverter.ToInt32(ReadExactly(stream, 4), 0));
                    IntPtr data = Marshal.AllocHGlobal(payload.Length);
                    try
                    {
                        Marshal.Copy(payload, 0, data, payload.Length);
                        _onReceive?.Invoke(IntPtr.Zero, connId, data, payload.Length);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(data);
                    }
                }
            }
            catch (SocketException ex)
            {
                errorCode = ex.ErrorCode;
            }
            catch (Exception ex)
            {
            }
            lock (_sendLock)
            {
                if (_client == client)
                {
                    _client = null;
                    _stream = null;
                }
            }
            client.Close();
            _onClose?.Invoke(IntPtr.Zero, connId, 0, errorCode);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// 每隔 intervalSeconds 调用回调（心跳），连接断开时重连上次的服务器
        /// calls the callback every interval (the heartbeat) and reconnects to the last server when the connection dropped
        /// </summary>
        public static void Echs_TcpClient_ReConnection(int intervalSeconds, int callbackPointer)
        {
            _reconnectionCallback = Marshal.GetDelegateForFunctionPointer<OnReconnectionDelegate>(new IntPtr(callbackPointer));
            _reconnectionTimer?.Dispose();
            _reconnectionTimer = new Timer(_ =>
            {
                try
                {
                    bool connected;
                    lock (_sendLock)
                    {
                        connected = _client != null;
                    }
                    if (!connected)
                    {
                        connected = Connect();
                    }
                    _reconnectionCallback(connected ? 1 : 0);
                }
                catch (Exception ex)
                {
                }
            }, null, intervalSeconds * 1000, intervalSeconds * 1000);
        }

        public static void SendRequest(int protocol, int key, int functionId, int isEncrypted, string jsonData,
            byte[] binaryData = null, int binaryDataLength = -1)
        {
            byte[] text = Encoding.UTF8.GetBytes(jsonData ?? "");
            byte[] binary = binaryData ?? new byte[0];
            int binaryLength = binaryDataLength < 0 ? binary.Length : Math.Min(binaryDataLength, binary.Length);

            var payload = new MemoryStream();
            var writer = new BinaryWriter(payload);
            writer.Write(protocol);
            writer.Write(key);
            writer.Write(functionId);
            writer.Write(isEncrypted);
            writer.Write(text.Length);
            writer.Write(text);
            writer.Write(binaryLength);
            writer.Write(binary, 0, binaryLength);
            writer.Flush();

            byte[] frame = new byte[4 + payload.Length];
            BitConverter.GetBytes((int)payload.Length).CopyTo(frame, 0);
            payload.ToArray().CopyTo(frame, 4);
            lock (_sendLock)
            {
                try
                {
                    _stream?.Write(frame, 0, frame.Length);
                }
                catch (IOException ex)
                {
                }
            }
        }

        public static void StartThreadPool()
        {
            for (int i = 0; i < 4; i++)
            {
                new Thread(() =>
                {
                    foreach (var task in _tasks.GetConsumingEnumerable())
                    {
                        task();
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// 不再接收新任务，最多等待 timeoutMs 让已提交的任务跑完 / takes no new tasks and waits up to timeoutMs for the queued ones
        /// </summary>
        public static void CloseThreadPool(int timeoutMs)
        {
            _tasks.CompleteAdding();
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (_tasks.Count > 0 && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// 复制数据，在线程池上以任务记录指针调用 proc，之后释放内存
        /// copies the data and runs proc on the pool with a pointer to a task record; the memory is freed afterwards
        /// </summary>
        public static void SubmitTask(TaskProcDelegate proc, IntPtr pSender, int connId, IntPtr pData, int length,
            int bufferType, IntPtr wParam, IntPtr lParam)
        {
            var record = new SocketTask { ClientId = connId, DataBuffer = Marshal.AllocHGlobal(length), DataLength = length };
            var bytes = new byte[length];
            Marshal.Copy(pData, bytes, 0, length);
            Marshal.Copy(bytes, 0, record.DataBuffer, length);
            IntPtr pTask = Marshal.AllocHGlobal(Marshal.SizeOf<SocketTask>());
            Marshal.StructureToPtr(record, pTask, false);
            _tasks.Add(() =>
            {
                try
                {
                    proc(pTask);
                }
                finally
                {
                    Marshal.FreeHGlobal(record.DataBuffer);
                    Marshal.FreeHGlobal(pTask);
                }
            });
        }
    }

    /// <summary>
    /// 线程池任务记录 / the task record handed to a task procedure
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SocketTask
    {
        public int ClientId;
        public IntPtr DataBuffer;
        public int DataLength;

        public static SocketTask GetTaskFromPtr(IntPtr pTask)
        {
            return Marshal.PtrToStructure<SocketTask>(pTask);
        }
    }

    /// <summary>
    /// 回复包：协议号（4字节）+ UTF-8 文本 / a reply payload: the protocol as 4 bytes, then the UTF-8 text
    /// </summary>
    public class TcpPacket
    {
        public int Protocol { get; private set; }
        public string AdditionalText { get; private set; }

        public static TcpPacket ParseFromBuffer(IntPtr buffer, int length, int key)
        {
            var bytes = new byte[length];
            Marshal.Copy(buffer, bytes, 0, length);
            return new TcpPacket
            {
                Protocol = BitConverter.ToInt32(bytes, 0),
                AdditionalText = Encoding.UTF8.GetString(bytes, 4, length - 4).Trim('\0')
            };
        }
    }
}
