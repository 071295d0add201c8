// Replacement for the maker's library (Util, MeasurementUnitConverter): a size in bytes as text, in
// decimal units as macOS shows them ("512 bytes", "1.5 KB", "2.3 GB"; one decimal, invariant culture).
using System;
using System.Globalization;

namespace Util
{
    public static class MeasurementUnitConverter
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB", "PB", "EB" };

        public static string ConvertSizeToString(long size)
        {
            if (size < 0)
            {
                return "-" + ConvertSizeToString(size == long.MinValue ? long.MaxValue : -size);
            }
            if (size < 1000)
            {
                return size == 1 ? "1 byte" : size.ToString(CultureInfo.InvariantCulture) + " bytes";
            }
            double value = size;
            var unit = -1;
            while (value >= 1000 && unit < Units.Length - 1)
            {
                value /= 1000;
                unit++;
            }
            // 999.95 KB rounds to "1000 KB": show it as the next unit.
            if (Math.Round(value, 1) >= 1000 && unit < Units.Length - 1)
            {
                value /= 1000;
                unit++;
            }
            return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
        }
    }
}
