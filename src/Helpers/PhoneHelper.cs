using System;
using System.Linq;

namespace Brarovo.Front.Api.TallaRel.Helpers
{
    /// <summary>
    /// Brings guest phone numbers to one digit-only form so the same number entered different ways
    /// compares equal.
    /// </summary>
    public static class PhoneHelper
    {
        /// <summary>
        /// Метод для нормализации телефона (8904... => 7904...)
        /// </summary>
        public static string Normalize(string phone)
        {
            if (string.IsNullOrEmpty(phone))
            {
                return string.Empty;
            }

            // Only a number written without a plus gets its leading 8 replaced by 7, so "+86..."
            // keeps its country code.
            if (phone.StartsWith("8"))
            {
                phone = "7" + phone.Substring(1);
            }

            // Drops any leading plus so a "+7" number and a bare "7" number end up identical.
            phone = phone.TrimStart('+');

            phone = phone.Replace(" ", "").Replace("(", "").Replace(")", "").Replace("-", "");

            // A ten-digit number starting with 9 gets the 7 prefix, e.g. "9041234567" becomes
            // "79041234567".
            if (phone.Length == 10 && phone.StartsWith("9"))
            {
                phone = "7" + phone;
            }

            return phone;
        }

        /// <summary>
        /// Метод для получения байтов телефона
        /// </summary>
        public static byte[] GetBytes(string phone)
        {
            var normalizedPhone = Normalize(phone);
            if (string.IsNullOrEmpty(normalizedPhone)) return new byte[0];

            // Packs the number into 8 big-endian bytes. long.Parse throws if anything other than
            // digits remains.
            return BitConverter.GetBytes(long.Parse(normalizedPhone)).Reverse().ToArray();
        }

        /// <summary>
        /// Проверяет, начинается ли номер с '+'
        /// </summary>
        public static bool HasLeadingPlus(string phone)
        {
            if (string.IsNullOrEmpty(phone)) return false;
            return phone.StartsWith("+");
        }
    }
}
