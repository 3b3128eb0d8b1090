using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MailChat;
using Tools;

namespace MailChatCore
{
    /// <summary>
    /// 保存所有聊天，登录服务器，并把服务器发来的命令应用到聊天上
    /// </summary>
    public class MailChatManager
    {
        public static MailChatManager Ins { get; } = new MailChatManager();

        public ObservableCollection<MCChat> Chats { get; } = new ObservableCollection<MCChat>();
        public SockTCP Sock { get; } = new SockTCP();
        public string UserId { get; private set; }

        /// <summary>
        /// 收到窗口抖动
        /// </summary>
        public event EventHandler ShakeReceived;
        /// <summary>
        /// 未读消息总数改变，参数为总数
        /// </summary>
        public event Action<int> BadgeCountChanged;

        public MCChat CurrentChat => Chats.FirstOrDefault(c => c.IsCurrentChat);

        /// <summary>
        /// 连接服务器并以 userId 登录，同时加入各群聊
        /// </summary>
        public void Start(string userId, string host, int port)
        {
            UserId = userId;
            Sock.CommandReceived += Receive;
            Sock.Connect(host, port);
            Sock.Login(userId, Chats.Where(c => c.IsGroup).Select(c => c.Id));
        }

        /// <summary>
        /// 选中的聊天成为当前聊天，其未读数清零
        /// </summary>
        public void SetCurrentChat(MCChat chat)
        {
            foreach (MCChat c in Chats)
            {
                c.IsCurrentChat = c == chat;
            }
            chat.Mark = 0;
        }

        public void RefreshNotifyIconBadgeCount()
        {
            BadgeCountChanged?.Invoke(Chats.Sum(c => c.Mark));
        }

        /// <summary>
        /// 向聊天的接收方发送不带消息编号的命令（输入状态、抖动）
        /// </summary>
        public void SendToChat(MCChat chat, string type, string text)
        {
            Sock.Send(new MCCommand { Type = type, From = UserId, To = chat.ReceiveId, Text = text, Multiple = chat.IsMultiSelection ? "1" : "0" });
        }

        /// <summary>
        /// 向当前聊天发送一条消息（文字、文件或图片）
        /// </summary>
        public void SendToCurrentChat(string messageType, string text, string data = null)
        {
            MCChat chat = CurrentChat;
            if (chat == null) return;
            string outStr;
            CrashReporterHelper.SendCommandToServer(out outStr, chat.ReceiveId, UserId, messageType, text, null, chat.PopQuoteId(), "0", chat.IsMultiSelection ? "1" : "0", data);
        }

        /// <summary>
        /// 应用服务器发来的一条命令
        /// </summary>
        public void Receive(MCCommand command)
        {
            switch (command.Type)
            {
                case Base.AK_OPT_SHAKE:
                    ShakeReceived?.Invoke(this, EventArgs.Empty);
                    return;
                case Base.AK_OPT_TYPING:
                    foreach (MCChat chat in ChatsOf(command))
                    {
                        chat.IsTyping = command.Text == "1";
                    }
                    return;
                case Base.AK_OPT_SENDFILE:
                case Base.AK_OPT_SENDPICTURE:
                    string folder = Base.USER_NET_FOLDERFILES_PATH + Changerequest.GetFileName();
                    Directory.CreateDirectory(folder);
                    command.Text = Path.GetFileName(command.Text);
                    File.WriteAllBytes(Path.Combine(folder, command.Text), Convert.FromBase64String(command.Data));
                    command.Data = null;
                    break;
            }
            foreach (MCChat chat in ChatsOf(command))
            {
                chat.Messages.Add(command);
                if (!chat.IsCurrentChat && command.From != UserId)
                {
                    chat.Mark++;
                }
            }
        }

        /// <summary>
        /// 命令所属的聊天：自己发出的回显属于各接收方，群消息属于群，其余属于发送者
        /// </summary>
        MCChat[] ChatsOf(MCCommand command)
        {
            string[] ids = command.From == UserId
                ? command.To.Split(',')
                : new[] { Chats.Any(c => c.IsGroup && c.Id == command.To) ? command.To : command.From };
            return Chats.Where(c => ids.Contains(c.Id)).ToArray();
        }
    }
}
