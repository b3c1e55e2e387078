/*
 * Parses strings into nullable enum values, returning null rather than throwing, and logs an
 * enum's members.
 */
using System;
using System.Text;

namespace Plugin.AutoClosing.App.Extensions.Order
{
    public static class EnumExtensions
    {
        public static T? ParseToEnum<T>(this string value) where T : struct
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    return default(T?);
                }
                // Enum.Parse accepts member names, case-sensitive, and numeric strings.
                var parsed = (T)Enum.Parse(typeof(T), value);
                // Numeric strings parse to any value, so undefined values are rejected here. A
                // value whose text holds a comma is kept as a flag combination. For an enum
                // defined as 0 to 2, "5" gives 5, which is undefined and prints without a comma,
                // so a warning is logged and null is returned.
                if (!Enum.IsDefined(typeof(T), parsed) && !parsed.ToString().Contains(","))
                {
                    PluginContext.Logger.Warn(value + " is not an underlying value of the T enumeration.");
                    return default(T?);
                }
                return parsed;
            }
            catch
            {
                return default(T?);
            }
        }

        public static void PrintEnum<T>() where T : struct
        {
            try
            {
                StringBuilder sb = new StringBuilder($"Type {typeof(T)} contains: ");
                sb.AppendLine(string.Empty);
                // Key is the position in GetValues order, not the member's underlying value.
                int iter = 0;
                foreach (var parsed in Enum.GetValues(typeof(T)))
                {
                    sb.AppendLine($"Key: {iter}, Value: {parsed};");
                    iter++;
                }
                PluginContext.Logger.Info(sb.ToString());
            }
            catch { }
        }
    }
}
