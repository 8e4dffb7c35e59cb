/*
 * Supplies view-binding helpers: an MvvmCross visibility converter instance and a static formatter
 * that turns a byte count into a readable size string.
 */
using Cirrious.MvvmCross.Converters.Visibility;
using System.Windows;

namespace Photo2Cloud.Core
{
    public class Converters
    {
        public readonly MvxVisibilityConverter Visibility = new MvxVisibilityConverter();
        /// <summary>
        ///     Converts file size from long to string 
        /// </summary>
        public static string BytesToString(long bytes)
        {
            if (bytes < 1024)
            {
                return string.Format("{0:#,##0} bytes", bytes);
            }
            // Each step divides by 1024 and tries the next unit. For example, 1536 bytes gives
            // 1.5, shown as "1.50 KB".
            double viewBytes = bytes / 1024.0;

            if (viewBytes < 1024.0)
            {
                return string.Format("{0:#,##0.00} KB", viewBytes);
            }
            viewBytes = viewBytes / 1024.0;
            if (viewBytes < 1024.0)
            {
                return string.Format("{0:#,##0.00} MB", viewBytes);
            }
            viewBytes = viewBytes / 1024.0;
            if (viewBytes < 1024.0)
            {
                return string.Format("{0:#,##0.00} GB", viewBytes);
            }

            // Sizes of 1024 GB or more fall through to an empty string.
            return string.Empty;
        }
    }
}
