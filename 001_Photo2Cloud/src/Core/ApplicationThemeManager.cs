using System.Windows;
namespace Photo2Cloud.Core
{
    public class ApplicationThemeManager
    {
        /// <summary>
        /// Gets the type of the theme.
        /// </summary>
        /// <value>The type of the theme.</value>
        public static ApplicationTheme Theme
        {
            get
            {
                // Only the background's red channel decides: 255 means Light, anything else Dark.
                return (Application.Current.Host.Background.R == 255) ? ApplicationTheme.Light : ApplicationTheme.Dark;
            }
        }
    }
}
