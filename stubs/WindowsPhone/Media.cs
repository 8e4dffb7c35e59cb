// Stand-in for Silverlight's System.Windows.Media (Color) and System.Windows.Media.Imaging (BitmapImage,
// which the view models fill from streams; the stand-in draws nothing, so it keeps no pixels).
using System;
using System.IO;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        None,
        DelayCreation,
        IgnoreImageCache,
        BackgroundCreation
    }

    public abstract class BitmapSource : DependencyObject
    {
        public void SetSource(Stream streamSource)
        {
            if (streamSource == null)
                throw new ArgumentNullException("streamSource");
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapCreateOptions CreateOptions { get; set; }
    }
}
