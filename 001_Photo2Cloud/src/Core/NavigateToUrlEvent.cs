/*
 * Callback signature that passes a Uri along with its sender.
 */
using System;

namespace Photo2Cloud.Core
{
    public delegate void NavigateToUrlHandler(object sender, Uri uri);
}
