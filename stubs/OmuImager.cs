// Stand-in for Omu.Drawing's Imager, which no registry serves.

namespace Omu.Drawing
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;

    public static class Imager
    {
        /// <summary>The image fitted inside width x height, keeping its proportions; a smaller one is not enlarged
        /// when onlyResizeIfWider is set.</summary>
        public static Image Resize(Image image, int width, int height, bool onlyResizeIfWider)
        {
            var scale = Math.Min((double)width / image.Width, (double)height / image.Height);
            if (onlyResizeIfWider && scale > 1)
            {
                scale = 1;
            }
            var result = new Bitmap(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
            using (var graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, result.Width, result.Height);
            }
            return result;
        }
    }
}
