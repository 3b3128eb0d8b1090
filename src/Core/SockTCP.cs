using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MailChatCore;
using Newtonsoft.Json;

namespace MailChat
{
    /// <summary>
    /// 线路上的一条命令（一行 JSON）
    /// </summary>
    public class MCCommand
    {
        public string Type { get; set; }
        /// <summary>
        /// 服务器给消息的编号
        /// </summary>
        public string Id { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Text { get; set; }
        public Dictionary<string, string> Ats { get; set; }
        public string QuoteId { get; set; }
        public string InfoId { get; set; }
        public string Multiple { get; set; }
        /// <summary>
        /// 文件内容（Base64）
        /// </summary>
        public string Data { get; set; }

        public string ToLine() => JsonConvert.SerializeObject(this, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        public override string ToString() => From + ": " + Text;
    }

    /// <summary>
    /// 与服务器的 TCP 连接，一行一条命令
    /// </summary>
    public class SockTCP
    {
        /// <summary>
        /// 连接状态改变，在创建连接的线程（界面线程）上触发
        /// </summary>
        public event EventHandler IsConnectedChanged;
        public event Action<MCCommand> CommandReceived;

        public bool IsConnected { get; private set; }

        SynchronizationContext mContext;
        StreamWriter mWriter;

        public void Connect(string host, int port)
        {
            mContext = SynchronizationContext.Current;
            TcpClient client = new TcpClient(host, port);
            mWriter = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            SetConnected(true);
            new Thread(() => ReadLoop(reader)) { IsBackground = true }.Start();
        }

        public void Login(string userId, IEnumerable<string> groups)
        {
            Send(new MCCommand { Type = Base.AK_OPT_LOGIN, From = userId, Text = string.Join(",", groups) });
        }

        /// <summary>
        /// 未连接时不发送，返回 false
        /// </summary>
        public bool Send(MCCommand command)
        {
            if (!IsConnected) return false;
            lock (mWriter)
            {
                mWriter.WriteLine(command.ToLine());
            }
            return true;
        }

        void ReadLoop(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    MCCommand command = JsonConvert.DeserializeObject<MCCommand>(line);
                    Post(() => CommandReceived?.Invoke(command));
                }
            }
            catch (IOException)
            {
                // 连接被断开
            }
            Post(() => SetConnected(false));
        }

        void SetConnected(bool connected)
        {
            IsConnected = connected;
            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
        }

        void Post(Action action)
        {
            if (mContext == null)
                action();
            else
                mContext.Post(_ => action(), null);
        }
    }

    public static class CrashReporterHelper
    {
        /// <summary>
        /// 由参数组成一条命令，写到服务器连接上；outStr 为这条命令
        /// </summary>
        public static bool SendCommandToServer(out string outStr, string toId, string sendName, string messageType, string messages, Dictionary<string, string> ats, string quoteId, string infoid, string multiple, string data = null)
        {
            MCCommand command = new MCCommand { Type = messageType, From = sendName, To = toId, Text = messages, Ats = ats, QuoteId = quoteId, InfoId = infoid, Multiple = multiple, Data = data };
            outStr = command.ToLine();
            return MailChatManager.Ins.Sock.Send(command);
        }
    }
}
