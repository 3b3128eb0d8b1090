using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace MailChat
{
    /// <summary>
    /// 消息输入框：@ 提及显示为 "@名字"，在 InputText 中为其标记
    /// </summary>
    public class RichTextBoxEx : RichTextBox
    {
        bool mBlur;

        /// <summary>
        /// 输入后弹出提及列表的字符
        /// </summary>
        public List<string> IntellisenseMarkNames { get; set; }

        /// <summary>
        /// 输入了 IntellisenseMarkNames 中的字符
        /// </summary>
        public event EventHandler IntellisenseMarkTyped;

        /// <summary>
        /// 输入框的文字，提及为其标记
        /// </summary>
        public string InputText
        {
            get
            {
                return string.Join(Environment.NewLine, Document.Blocks.OfType<Paragraph>().Select(p => string.Concat(p.Inlines.Select(InlineText))));
            }
            set
            {
                Document.Blocks.Clear();
                Document.Blocks.Add(new Paragraph(new Run(value)));
            }
        }

        /// <summary>
        /// 模糊并锁定输入框
        /// </summary>
        public bool Blur
        {
            get { return mBlur; }
            set
            {
                mBlur = value;
                IsReadOnly = value;
                Effect = value ? new BlurEffect() : null;
            }
        }

        public void InsertTextInRun(string text)
        {
            Selection.Text = text;
            CaretPosition = Selection.End;
        }

        /// <summary>
        /// 在光标处插入提及（替换刚输入的提及字符）
        /// </summary>
        public void InsertAt(string name, string token)
        {
            string before = CaretPosition.GetTextInRun(LogicalDirection.Backward);
            if (IntellisenseMarkNames != null && IntellisenseMarkNames.Any(m => before.EndsWith(m)))
            {
                new TextRange(CaretPosition.GetPositionAtOffset(-1), CaretPosition).Text = string.Empty;
            }
            // A UI container keeps the mention whole: typed text never joins it.
            InlineUIContainer mention = new InlineUIContainer(new TextBlock { Text = "@" + name.TrimStart('@') }, CaretPosition) { Tag = token };
            CaretPosition = mention.ElementEnd;
            InsertTextInRun(" ");
        }

        /// <summary>
        /// 输入框中的提及：标记 -> 名字
        /// </summary>
        public Dictionary<string, string> GetMentionItems()
        {
            Dictionary<string, string> items = new Dictionary<string, string>();
            foreach (InlineUIContainer mention in Document.Blocks.OfType<Paragraph>().SelectMany(p => p.Inlines).OfType<InlineUIContainer>().Where(i => i.Tag is string))
            {
                items[(string)mention.Tag] = ((TextBlock)mention.Child).Text;
            }
            return items;
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            if (IntellisenseMarkNames != null && IntellisenseMarkNames.Contains(e.Text))
            {
                IntellisenseMarkTyped?.Invoke(this, EventArgs.Empty);
            }
        }

        static string InlineText(Inline inline)
        {
            if (inline is LineBreak) return Environment.NewLine;
            return inline.Tag as string ?? new TextRange(inline.ContentStart, inline.ContentEnd).Text;
        }
    }
}
