using System;
using System.IO;
using MailChatCore;

namespace MailChat
{
    /// <summary>
    /// 全局常量与状态
    /// </summary>
    public static class Base
    {
        #region 界面文字
        public const string NET_NO_CONNECT = "网络未连接";
        public const string NOT_EXIST_CONTACTS = "联系人不存在";
        public const string MSG_NET_NO_CONNECT_OR_NO_EXISTS_CONTACTS = "网络未连接或联系人不存在";
        public const string MCHAT_NO_ALLOW_SEND_MSG = "当前不允许发送消息";
        public const string STR_WILDCARD_FILE = "所有文件(*.*)|*.*";
        public const string STR_WILDCARD_PICTURE = "图片(*.png;*.jpg;*.gif;*.bmp)|*.png;*.jpg;*.gif;*.bmp";

        /// <summary>
        /// The client's hidden strings stay hidden: the key is given back as it is.
        /// </summary>
        public static string NCGS(string key) => key;
        #endregion

        #region 命令类型
        public const string AK_OPT_LOGIN = "LOGIN";
        public const string AK_OPT_SENDMESSAGE = "SENDMESSAGE";
        public const string AK_OPT_SENDFILE = "SENDFILE";
        public const string AK_OPT_SENDPICTURE = "SENDPICTURE";
        public const string AK_OPT_TYPING = "TYPING";
        public const string AK_OPT_SHAKE = "SHAKE";
        public const string AK_OPT_NOTDISTURB = "NOTDISTURB";
        #endregion

        /// <summary>
        /// 没有引用
        /// </summary>
        public const string NULL_VALUE = "0";
        public const string ALL_MEMBERS = "all";
        public const string USERNICKNAME_TAG = "helper";
        public const string XML_EXTENSION = ".xml";
        public static readonly string STRTEMPFOLDERPATH = Path.Combine(Path.GetTempPath(), "MailChat");

        /// <summary>
        /// 本用户的文件夹，以分隔符结尾
        /// </summary>
        public static string USER_NET_FOLDERFILES_PATH => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Users", MailChatManager.Ins.UserId) + Path.DirectorySeparatorChar;

        public static bool IsConnected => MailChatManager.Ins.Sock.IsConnected;

        /// <summary>
        /// 消息在线路上的形式：换行统一为 "\n"
        /// </summary>
        public static string ConvertMessageCode(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
    }
}
