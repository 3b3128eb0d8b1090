using System;
using System.Linq;
using System.Windows;
using MailChatCore;

namespace MailChat
{
    /// <summary>
    /// 从标签页中弹出的聊天窗口
    /// </summary>
    public class ChatWindow : Window
    {
        public MCChat Chat { get; }

        public ChatWindow(MCChat chat, ChatMessageControl cc)
        {
            Chat = chat;
            Width = 600;
            Height = 500;
            Content = cc;
            SetMark(chat.Mark);
            Activated += (s, e) => MailChatManager.Ins.SetCurrentChat(chat);
        }

        public void SetMark(int mark)
        {
            Title = mark > 0 ? $"{Chat.Id} ({mark})" : Chat.Id;
        }
    }

    public static class ChatPopup
    {
        /// <summary>
        /// 聊天 id 的每个弹出窗口显示未读数
        /// </summary>
        public static void SetMarkToAll(string id, int mark)
        {
            foreach (ChatWindow win in Application.Current.Windows.OfType<ChatWindow>().Where(w => w.Chat.Id == id))
            {
                win.SetMark(mark);
            }
        }
    }
}
