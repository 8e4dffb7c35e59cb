/*
 * Callback signature that passes an error message string along with its sender.
 */
namespace Photo2Cloud.Core
{
    public delegate void ProviderErrorHandler(object sender, string errorMessage);
}
