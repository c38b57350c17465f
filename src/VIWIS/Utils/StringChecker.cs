using System.Text.RegularExpressions;

namespace VIWIS.Utils
{
    public static class StringChecker
    {
        /// <summary>
        /// Replaces every character except A-Z, a-z, 0-9, '.', '_' and '-' with the replacement.
        /// </summary>
        public static string SafeFileNameString(string name, char replacement)
        {
            return Regex.Replace(name, "[^A-Za-z0-9._-]", replacement.ToString());
        }
    }
}
