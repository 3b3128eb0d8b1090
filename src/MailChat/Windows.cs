using System;
using System.Windows;
using System.Windows.Controls;
using MailChatCore;

namespace MailChat
{
    public static class MessageWindow
    {
        public static void ShowMessage(string text, MessageBoxImage image)
        {
            MessageBox.Show(text, "MailChat", MessageBoxButton.OK, image);
        }
    }

    /// <summary>
    /// 表情选择窗口
    /// </summary>
    public class EmojiWindow : Window
    {
        /// <summary>
        /// 最近选中的表情
        /// </summary>
        public static string mSelectedEmojiInsertTag;

        public event EventHandler SelectedEmojiChanged;

        public EmojiWindow()
        {
            Title = "表情";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WrapPanel panel = new WrapPanel { Width = 200 };
            foreach (string emoji in new[] { "😀", "😂", "😊", "😍", "😢", "😡", "👍", "👏", "🙏", "🎉" })
            {
                Button button = new Button { Content = emoji, FontSize = 20, Width = 40 };
                button.Click += (s, e) =>
                {
                    mSelectedEmojiInsertTag = emoji;
                    SelectedEmojiChanged?.Invoke(this, EventArgs.Empty);
                };
                panel.Children.Add(button);
            }
            Content = panel;
        }
    }

    /// <summary>
    /// 显示从二维码读出的内容，可发送到当前聊天
    /// </summary>
    public class SendCardWindow : Window
    {
        public SendCardWindow(string text)
        {
            Title = "二维码内容";
            SizeToContent = SizeToContent.WidthAndHeight;
            Button btnSend = new Button { Content = "发送到当前聊天" };
            btnSend.Click += (s, e) =>
            {
                MailChatManager.Ins.SendToCurrentChat(Base.AK_OPT_SENDMESSAGE, text);
                Close();
            };
            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 });
            panel.Children.Add(btnSend);
            Content = panel;
        }
    }

    /// <summary>
    /// 一个聊天的消息记录窗口，同时只开一个
    /// </summary>
    public class ChatMessageLogWindow : Window
    {
        public static event EventHandler IsShowChanged;

        static ChatMessageLogWindow sWindow;

        public static bool IsShow => sWindow != null;

        readonly ListBox mMessages = new ListBox();

        ChatMessageLogWindow()
        {
            Width = 400;
            Height = 500;
            Content = mMessages;
            Closed += (s, e) =>
            {
                sWindow = null;
                IsShowChanged?.Invoke(null, EventArgs.Empty);
            };
        }

        /// <summary>
        /// 打开着的记录窗口显示 chat 的消息
        /// </summary>
        public static void RefreshShow(MCChat chat)
        {
            if (sWindow == null) return;
            sWindow.Title = "消息记录 - " + chat.Id;
            sWindow.mMessages.ItemsSource = chat.Messages;
        }

        /// <summary>
        /// 关闭打开着的记录窗口，或为 chat 打开
        /// </summary>
        public static void Switch(MCChat chat)
        {
            if (sWindow != null)
            {
                sWindow.Close();
                return;
            }
            sWindow = new ChatMessageLogWindow();
            RefreshShow(chat);
            sWindow.Show();
            IsShowChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
