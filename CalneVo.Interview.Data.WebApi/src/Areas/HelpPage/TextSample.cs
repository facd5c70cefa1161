using System;

namespace CalneVo.Interview.Data.WebApi.Areas.HelpPage
{
    /// <summary>A sample shown as plain text on the help page.</summary>
    public class TextSample
    {
        public TextSample(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            Text = text;
        }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
