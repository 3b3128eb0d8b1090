using System.Configuration;

namespace Tools
{
    public static class AppSettings
    {
        /// <summary>
        /// App.config 的 appSettings 中的值
        /// </summary>
        public static string GetString(string key) => ConfigurationManager.AppSettings[key];
    }
}

namespace MailChat
{
    /// <summary>
    /// 本用户的设置，取自 App.config
    /// </summary>
    public class MCConfig
    {
        public string Id = Tools.AppSettings.GetString("UserId");
        public string ServerHost = Tools.AppSettings.GetString("ServerHost");
        public int ServerPort = int.Parse(Tools.AppSettings.GetString("ServerPort"));
        /// <summary>
        /// 单聊的联系人 Id，以","分隔
        /// </summary>
        public string[] Contacts = Tools.AppSettings.GetString("Contacts").Split(',');
        /// <summary>
        /// 群聊，以";"分隔，每个为"群Id:管理员1,管理员2"
        /// </summary>
        public string[] Groups = Tools.AppSettings.GetString("Groups").Split(';');
        public bool ShowUnreadChatCountInTaskbarIconBadge = bool.Parse(Tools.AppSettings.GetString("ShowUnreadChatCountInTaskbarIconBadge"));
    }
}
