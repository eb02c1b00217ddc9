using System;
using System.IO;

namespace PhotoLib
{
    /// <summary>
    /// A photo file and its thumbnail, kept in a "thumbs" folder beside it.
    /// </summary>
    public class Photo
    {
        public string FullPath { get; set; }
        public DateTime FileTimeStamp { get; set; }
        /// <summary>
        /// Path of the thumbnail; "" when none could be made.
        /// </summary>
        public string ThumbImage { get; set; } = "";

        public void GetThumbnail(int maxX, int maxY, bool createThumbs, int rotation)
        {
            string thumbFolder = Path.Combine(Path.GetDirectoryName(FullPath), "thumbs");
            ThumbImage = ImageHelper.GetThumbnail(FullPath, maxX, maxY, rotation, createThumbs, thumbFolder, false);
        }
    }
}
