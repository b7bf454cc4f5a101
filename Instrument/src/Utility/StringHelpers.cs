using System.Text.RegularExpressions;

namespace Utility
{
    /// <summary>
    /// Text helpers shared by the instrument library and the program.
    /// </summary>
    public static class StringHelpers
    {
        private static readonly Regex xmlEntity = new Regex("&(lt|gt|quot|apos|amp);");

        /// <summary>
        /// Turns the five XML entities back into their characters, one level per call, so
        /// "&amp;amp;lt;" gives "&amp;lt;" after one call and "&lt;" after two. Null stays null.
        /// </summary>
        public static string XmlUnEscape(string text)
        {
            if (text == null)
            {
                return null;
            }

            return xmlEntity.Replace(text, match =>
            {
                switch (match.Groups[1].Value)
                {
                    case "lt": return "<";
                    case "gt": return ">";
                    case "quot": return "\"";
                    case "apos": return "'";
                    default: return "&";
                }
            });
        }
    }
}
