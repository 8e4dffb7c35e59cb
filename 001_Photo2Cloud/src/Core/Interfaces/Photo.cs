/*
 * Holds a photo's name, pixel width and height, byte size, date and the associated media-library
 * Picture.
 */
using System;
using Microsoft.Xna.Framework.Media;

namespace Photo2Cloud.Core.Interfaces
{
    public class Photo 
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Bytes { get; set; }
        public DateTime Date { get; set; }
        public Picture Picture { get; set; }

    }
}
