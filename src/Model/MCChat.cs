using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using MailChatCore;
using Tools;

namespace MailChat
{
    /// <summary>
    /// 一个聊天：单聊（Id 为对方的用户 Id）或群聊（Id 为群 Id，mGroup 不为空）
    /// </summary>
    public class MCChat : INotifyPropertyChanged
    {
        public const string IS_TYPING_PROPERTY_NAME = "IsTyping";
        public const string IS_CURRENT_CHAT_PROPERTY_NAME = "IsCurrentChat";
        public const string BOX_BACKGROUND_PROPERTY_NAME = "BoxBackground";
        public const string MARK_PROPERTY_NAME = "Mark";
        public const string QUOTE_ID_PROPERTY_NAME = "QuoteId";

        public event PropertyChangedEventHandler PropertyChanged;

        bool mIsTyping;
        bool mIsCurrentChat;
        string mBoxBackground = string.Empty;
        int mMark;
        string mQuoteId = Base.NULL_VALUE;

        public string Id { get; set; }
        public string ClientId { get; set; }
        public MCGroup mGroup;
        public bool IsGroup => mGroup != null;
        public ObservableCollection<UserGroup> Admins { get; } = new ObservableCollection<UserGroup>();
        public bool ReceiveUserIsExist { get; set; } = true;
        public bool NotDisturb { get; set; }

        /// <summary>
        /// 主窗口列表中勾选的聊天（多选发送时的接收方）
        /// </summary>
        public bool IsChecked { get; set; }
        public bool IsMultiSelection { get; set; }
        public IEnumerable<MCChat> SelectionChats => MailChatManager.Ins.Chats.Where(c => c.IsChecked);

        /// <summary>
        /// 收到和发出的消息
        /// </summary>
        public ObservableCollection<MCCommand> Messages { get; } = new ObservableCollection<MCCommand>();

        /// <summary>
        /// 发送的目标：多选时为所选聊天的 Id，以","分隔
        /// </summary>
        public string ReceiveId => IsMultiSelection ? string.Join(",", SelectionChats.Select(c => c.Id)) : Id;

        public bool IsTyping { get { return mIsTyping; } set { Set(ref mIsTyping, value); } }
        public bool IsCurrentChat { get { return mIsCurrentChat; } set { Set(ref mIsCurrentChat, value); } }
        public string BoxBackground { get { return mBoxBackground; } set { Set(ref mBoxBackground, value); } }
        /// <summary>
        /// 未读消息数
        /// </summary>
        public int Mark { get { return mMark; } set { Set(ref mMark, value); } }
        public string QuoteId { get { return mQuoteId; } set { Set(ref mQuoteId, value); } }

        /// <summary>
        /// 群聊中禁言（全员禁言，或本人的禁言时间未到）时为 false
        /// </summary>
        public bool PublishMessageBtnCanClick => !IsGroup || (mGroup.uginfo != null
            ? mGroup.uginfo.SpeechTime <= MELBEVIKTimer.DateTimeToUniversalTime(DateTime.Now)
            : mGroup.AllBanned != "1");

        /// <summary>
        /// 取出待发送的引用，引用只随一条消息发出
        /// </summary>
        public string PopQuoteId()
        {
            string quoteId = QuoteId;
            QuoteId = Base.NULL_VALUE;
            return quoteId;
        }

        /// <summary>
        /// 把本聊天的免打扰设置发给服务器
        /// </summary>
        public void SendNotDisturb()
        {
            MailChatManager.Ins.Sock.Send(new MCCommand { Type = Base.AK_OPT_NOTDISTURB, From = MailChatManager.Ins.UserId, To = Id, Text = NotDisturb ? "1" : "0" });
        }

        public override string ToString() => Id;

        void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// 群信息
    /// </summary>
    public class MCGroup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        string mAllBanned = "0";
        UserGroup mUginfo;

        /// <summary>
        /// "1" 为全员禁言
        /// </summary>
        public string AllBanned { get { return mAllBanned; } set { mAllBanned = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllBanned))); } }
        /// <summary>
        /// 本人在群中的信息，没有时为 null
        /// </summary>
        public UserGroup uginfo { get { return mUginfo; } set { mUginfo = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(uginfo))); } }
    }

    /// <summary>
    /// 群成员
    /// </summary>
    public class UserGroup
    {
        public string UserId { get; set; }
        public string RemarkName { get; set; }
        /// <summary>
        /// 禁言到此时间（UTC）为止
        /// </summary>
        public DateTime SpeechTime { get; set; }
    }
}
