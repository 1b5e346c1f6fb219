/*
 * Maps a LogLevel to a SolidColorBrush for a WPF binding. The converter parameter "Fg" picks the
 * foreground colour, and any other parameter, including none, picks the background. Each level
 * pairs a darker text colour with a light fill. A value that is not a LogLevel leaves the target
 * as it is, and ConvertBack never writes anything back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Tools.CQ.LI.Logging;

namespace Tools.CQ.LI.Controls
{
    /// <summary>
    /// 日志级别 → 颜色的值转换器。
    /// 在 XAML 中作为前景色（参数 "Fg"）或背景色使用。
    /// 颜色取自 Material Design 调色板，适用于白色或浅色背景。
    /// </summary>
    public class LogLevelBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding.DoNothing, rather than null, makes WPF keep the target's current value, so a
            // null or a value of another type leaves the existing brush in place.
            if (!(value is LogLevel level))
                return Binding.DoNothing;

            // Only the exact, case-sensitive string "Fg" counts; "fg" or a non-string parameter
            // falls through to the background brush.
            bool isFg = parameter is string s && s == "Fg";

            // A new brush is created on every call, so each bound element gets its own instance.
            switch (level)
            {
                case LogLevel.Debug:
                    return isFg
                        ? new SolidColorBrush(Color.FromRgb(117, 117, 117))   // Grey 600 — 前景
                        : (new SolidColorBrush(Color.FromRgb(245, 245, 245)));// Grey 100 — 背景

                case LogLevel.Info:
                    return isFg
                        ? new SolidColorBrush(Color.FromRgb(21, 101, 192))    // Blue 800
                        : (new SolidColorBrush(Color.FromRgb(227, 242, 253))); // Blue 50

                case LogLevel.Warn:
                    return isFg
                        ? new SolidColorBrush(Color.FromRgb(230, 81, 0))      // Orange 900
                        : (new SolidColorBrush(Color.FromRgb(255, 243, 224))); // Orange 50

                case LogLevel.Error:
                    return isFg
                        ? new SolidColorBrush(Color.FromRgb(183, 28, 28))     // Red 900
                        : (new SolidColorBrush(Color.FromRgb(255, 235, 238))); // Red 50

                case LogLevel.Fatal:
                    return isFg
                        ? new SolidColorBrush(Color.FromRgb(136, 0, 136))     // 紫色
                        : (new SolidColorBrush(Color.FromRgb(252, 228, 236))); // Pink 50

                // A level outside the five named ones gets black text on a transparent background.
                default:
                    return isFg ? (new SolidColorBrush(Colors.Black)) : (new SolidColorBrush(Colors.Transparent));
            }
        }

        /// <summary>
        /// Returning Binding.DoNothing means a two-way binding never pushes a brush back into the
        /// source level.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
