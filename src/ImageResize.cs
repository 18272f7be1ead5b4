/*
 * Loads an image file with System.Drawing and returns a copy scaled down to fit a target box while
 * keeping its aspect ratio. Images already inside the box keep their size. SUPPORTED_FILE_FILTER
 * is a file-dialog filter string that lists the accepted extensions, PDF among them.
 */
using System;
using System.IO;
using System.Windows.Controls;

namespace lanriNor
{
    public class ImageResize
    {
        public static string SUPPORTED_FILE_FILTER
        {
            get
            {
                return "Image file (*.jpg,*.bmp,*.png,*.tif)|*.jpg;*.bmp;*.png;*.tif" +
                "|JPEG file (*.jpg,*.jpeg)|*.jpg;*.jpeg" +
                "|Bitmap file (*.bmp)|*.bmp" +
                "|PNG file (*.png)|*.png" +
                "|TIFF file (*.tif,*.tiff)|*.tif;*.tiff" +
                "|PDF file (*.pdf)|*.pdf";
            }
        }

        /// <summary>
        /// Returns null when the file does not exist. The returned bitmap is not disposed here.
        /// </summary>
        public static System.Drawing.Bitmap getResizedImage(string psFilePath, int piTargetWidth, int piTargetHeight)
        {
            if (File.Exists(psFilePath))
            {
                System.Drawing.Bitmap loBmpOriginal = new System.Drawing.Bitmap(psFilePath);

                int OriginalWidth = loBmpOriginal.Width;
                int OriginalHeight = loBmpOriginal.Height;

                int NewWidth;
                int NewHeight;

                // Both bounds are inclusive, so a 200x100 image in a 200x100 box is kept as it is.
                // Images are never enlarged.
                if (OriginalHeight <= piTargetHeight && OriginalWidth <= piTargetWidth)
                {
                    NewHeight = OriginalHeight;
                    NewWidth = OriginalWidth;
                }
                else
                {
                    float TargetRatio = (float)piTargetWidth / piTargetHeight;
                    float OriginalRatio = (float)OriginalWidth / OriginalHeight;
                    // The tighter side sets the scale. With a 200x100 box (ratio 2) and a 400x400
                    // image (ratio 1), the height becomes 100 and the width floor(1*100)=100. With
                    // an 800x200 image (ratio 4), the width becomes 200 and the height
                    // floor(200/4)=50.
                    if (TargetRatio > OriginalRatio)
                    {
                        NewHeight = piTargetHeight;
                        NewWidth = (int)Math.Floor(OriginalRatio * piTargetHeight);
                    }
                    else
                    {
                        NewHeight = (int)Math.Floor(piTargetWidth / OriginalRatio);
                        NewWidth = piTargetWidth;
                    }

                    // Clamp so float rounding can never exceed the box, and a very thin image
                    // keeps at least one pixel.
                    NewWidth = NewWidth > piTargetWidth ? piTargetWidth : Math.Max(NewWidth, 1);
                    NewHeight = NewHeight > piTargetHeight ? piTargetHeight : Math.Max(NewHeight, 1);
                }

                System.Drawing.Bitmap _bmpResize = new System.Drawing.Bitmap(NewWidth, NewHeight);
                System.Drawing.Graphics loGraphic = System.Drawing.Graphics.FromImage(_bmpResize);
                // The transparent fill uses the box size, which can be larger than the new bitmap,
                // and drawing is clipped to the bitmap's bounds.
                using (System.Drawing.SolidBrush loBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Transparent))
                    loGraphic.FillRectangle(loBrush, new System.Drawing.Rectangle(0, 0, piTargetWidth, piTargetHeight));

                loGraphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                loGraphic.DrawImage(loBmpOriginal, 0, 0, NewWidth, NewHeight);

                if (loGraphic != null)
                    loGraphic.Dispose();

                if (loBmpOriginal != null)
                    loBmpOriginal.Dispose();

                return _bmpResize;
            }
            else
                return null;
        }
    }
}
