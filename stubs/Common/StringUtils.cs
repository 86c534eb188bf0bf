// Stand-in for the PELDEBEX.Utils.Common library (not available here): string and size helpers.
using System;
using System.Globalization;

namespace PELDEBEX.Utils.Common
{
    public static class StringUtils
    {
        public static bool EqualsInvariant(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>A byte count as B, KB, MB, GB or TB.</summary>
        public static string FormatSize(this long size)
        {
            string[] units = {"B", "KB", "MB", "GB", "TB"};
            double value = size;
            var unit = 0;
            while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            return value.ToString(unit == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }

    public static class AppDirectory
    {
        /// <summary>Folder of the depot files in an archive and in the install folder.</summary>
        public const string PWR = "Depot";
    }
}
