using System.Windows.Media.Imaging;
using System.IO;

namespace Photo2Cloud.Core.Interfaces
{
    /// <summary>
    /// Holds a device album for display, with a thumbnail and a picture count.
    /// </summary>
    public class MediaAlbum 
    {
        
        public MemoryStream ThumbNail { get; set; }
        public string Name { get; set; }
        public int ImageCount { get; set; }

        /// <summary>
        /// A new BitmapImage is built from ThumbNail on every get, read from its start. It returns
        /// null when there is no thumbnail.
        /// </summary>
        public BitmapImage Image
        {
            get
            {
                #region image

                if(ThumbNail==null)
                {
                    return null;
                }
                BitmapImage bmp = new BitmapImage();
                ThumbNail.Seek(0, SeekOrigin.Begin);
                bmp.SetSource(ThumbNail);

                #endregion

                return bmp;
            }
        }
        public string CountString
        {
            get
            {
                // Zero, and any negative count, show the "no pictures" text.
                if (ImageCount > 0)
                {
                    return "[" + ImageCount + " pictures]";
                }
                else
                {
                    return "[No pictures found]";
                }
            }
        }
    }
}
