/*
 * Builds an email body twice in parallel: as HTML with <br /> line ends and as plain text.
 * ToString gives the plain text, and ToUriString gives it with line breaks escaped for a mailto
 * body. ToHtmlString gives the HTML. Text is inserted into the HTML without escaping.
 */
using System.Text;

namespace CalroLia.Features.Email
{
    public class TextBuilder
    {
        private readonly StringBuilder _htmlSb;
        private readonly StringBuilder _plainSb;

        public TextBuilder()
        {
            _htmlSb = new StringBuilder();
            _plainSb = new StringBuilder();
            Initialise();
        }

        public void Initialise()
        {
        }

        public void AddBoldLine(string text)
        {
            _htmlSb.AppendLine($"<b>{text}</b><br />");
            _plainSb.AppendLine(text);
        }

        public void AddRegularLine(string text)
        {
            // Null or empty text adds nothing to either builder; AddBlankLine is the way to add an
            // empty line.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _htmlSb.AppendLine($"{text}<br />");
            _plainSb.AppendLine(text);
        }

        public void AddBlankLine()
        {
            _htmlSb.AppendLine("<br />");
            _plainSb.AppendLine(string.Empty);
        }

        public override string ToString()
        {
            return _plainSb.ToString();
        }

        //https://social.msdn.microsoft.com/Forums/office/en-US/a16607e0-0afb-4bff-ae5d-eba65bd8720b/mailto-operation-working-only-for-few-few-chracters-using-outlook-express?forum=Vsexpressvcs
        //https://stackoverflow.com/questions/35934506/create-mailto-link-with-new-line-for-email-body
        public string ToUriString()
        {
            // On Windows, AppendLine ends each line with CRLF, so "Hi" then "Bye" gives
            // "Hi%0D%0ABye%0D%0A". Other characters are not escaped.
            return _plainSb.ToString().Replace("\r\n", "%0D%0A");
        }

        public string ToHtmlString()
        {
            return _htmlSb.ToString();
        }
    }
}
