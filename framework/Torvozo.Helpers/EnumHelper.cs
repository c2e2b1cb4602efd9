/*
 * Parses an enum member name into T while refusing numeric text.
 */
using System;

namespace Torvozo.Helpers
{
    public static class EnumHelper
    {
        /// <summary>
        /// Parses a member name (case-insensitive; numbers are refused) of the enum T.
        /// </summary>
        public static bool EnumTryParse<T>(string value, out T result) where T : struct
        {
            result = default(T);
            // Fails for empty text and when T is a struct that is not an enum.
            if (string.IsNullOrEmpty(value) || !typeof(T).IsEnum)
            {
                return false;
            }
            string text = value.Trim();
            // Enum.TryParse also accepts numbers and returns them even when no member has that
            // value, so text starting with a digit or sign is refused. Example: "3" gives false,
            // while " Red " is trimmed and parsed without regard to case.
            if (text.Length == 0 || char.IsDigit(text[0]) || text[0] == '-' || text[0] == '+')
            {
                return false;
            }
            T parsed;
            if (Enum.TryParse<T>(text, true, out parsed))
            {
                result = parsed;
                return true;
            }
            return false;
        }
    }
}
