/*
 * Wraps HttpUtility entity decoding and strips tags with a regular expression.
 */
using System.Text.RegularExpressions;
using System.Web;

namespace VIWIS.Utils
{
    public static class HtmlStringTools
    {
        public enum EStripType
        {
            eStripHTML_Tag
        }

        public static string HtmlDecode(string text)
        {
            return HttpUtility.HtmlDecode(text);
        }

        /// <summary>Removes the HTML tags from the text.</summary>
        public static string StripHTML(string text, EStripType stripType)
        {
            // Removes each '<' up to the next '>', so "a<b>c" gives "ac"; an unclosed '<' stays.
            return text == null ? null : Regex.Replace(text, "<[^>]*>", string.Empty);
        }
    }
}
