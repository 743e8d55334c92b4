using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace GarvaRen
{
    public static class ClsGeneral
    {
        private static long lastUniqueId = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;

        /// <summary>
        /// The encoding the program and its central services agree on: Base64 of the UTF-8 text.
        /// </summary>
        public static string EncodePassword(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string DecodePassword(string encoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        public static bool IsNumeric(string value)
        {
            double number;
            return double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out number);
        }

        public static bool IsNonZeroNumeric(string value)
        {
            return IsNumeric(value) && Convert.ToDouble(value) != 0;
        }

        public static bool IsDateValid(string value)
        {
            DateTime date;
            return DateTime.TryParse(value, out date);
        }

        /// <summary>
        /// A number no other call in this run returns: the start time in seconds, counted up.
        /// </summary>
        public static long GenerateUniqueIntegerID()
        {
            return Interlocked.Increment(ref lastUniqueId);
        }

        /// <summary>
        /// Pads the text on the left with pad until it is at least length characters long.
        /// </summary>
        public static string AddStringToLeft(this string text, int length, string pad)
        {
            while (text.Length < length)
            {
                text = pad + text;
            }
            return text;
        }
    }
}
