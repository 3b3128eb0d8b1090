using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MailChat;

namespace MailChatControl
{
    public static class MCUtil
    {
        /// <summary>
        /// 图片作为输入框的背景
        /// </summary>
        public static void SetBoxLoadImage(Bitmap image, RichTextBoxEx box)
        {
            BitmapImage source = new BitmapImage();
            using (MemoryStream stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.StreamSource = stream;
                source.EndInit();
            }
            box.Background = new ImageBrush(source);
        }

        public static void SetBoxLoadImage(string path, RichTextBoxEx box)
        {
            using (Bitmap image = new Bitmap(path))
            {
                SetBoxLoadImage(image, box);
            }
        }
    }
}
