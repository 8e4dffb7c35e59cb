/*
 * Names two theme choices; Dark is the enum's default value, zero.
 */
namespace Photo2Cloud.Core
{
    public enum ApplicationTheme
    {
        Dark,
        Light
    }
}
