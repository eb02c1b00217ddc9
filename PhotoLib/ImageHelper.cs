/*
 * Static helpers that load, rotate, resize, crop, watermark and re-encode photos, and convert
 * between WPF bitmaps and System.Drawing images. Both ProcessImage overloads follow the same path:
 * decode the input fully, rotate it with a TransformedBitmap, size the output with AspectResize
 * (always in the second overload, optionally in the first), stack the layers in a Grid, lay it
 * out, render it at 96 DPI and save it as JPEG. The thumbnail methods keep generated files in a
 * destination folder and rebuild one only when it is missing or older than its source. The
 * conversion helpers move pixels through in-memory PNG or BMP streams.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;
using PixelFormats = System.Windows.Media.PixelFormats;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace PhotoLib
{
    public static class ImageHelper
    {
        /// <summary>
        /// Renders the element at its current ActualWidth and ActualHeight, truncated to whole
        /// pixels at 96 DPI, so it must already have been laid out. FileMode.Create overwrites an
        /// existing file, and quality goes straight to JpegBitmapEncoder.QualityLevel, which
        /// accepts 1 to 100.
        /// </summary>
        public static void SaveVisual(string path, FrameworkElement img, int quality)
        {
            using (var fileStream = new FileStream(path, FileMode.Create))
            {
                var encoder = new JpegBitmapEncoder {QualityLevel = quality};
                var bitmap = new RenderTargetBitmap((int)img.ActualWidth, (int)img.ActualHeight, 96, 96,
                    PixelFormats.Default);
                bitmap.Render(img);
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(fileStream);
            }
        }

        /// <summary>
        /// Encodes an existing frame as a single-frame JPEG with no rendering step; both thumbnail
        /// methods save through it with quality 87.
        /// </summary>
        public static void SaveBitmapFrame(string path, BitmapFrame img, int quality)
        {
            using (var fileStream = new FileStream(path, FileMode.Create))
            {
                var encoder = new JpegBitmapEncoder {QualityLevel = quality};
                encoder.Frames.Add(img);
                encoder.Save(fileStream);
            }
        }

        /// <summary>
        /// Any exception is caught and logged, so the caller gets no signal of failure. Without
        /// aspectResize the photo is stretched to exactly maxX by maxY whatever its shape; the
        /// default empty watermarkPath fails File.Exists and adds no watermark.
        /// </summary>
        public static void ProcessImage(string inPath, string outPath, int maxX, int maxY, int rotation, int quality,
            bool aspectResize = false, Effect effect = null, string watermarkPath = "")
        {
            try
            {
                if (rotation%90 != 0) //if rotation is not factor of 90 make it 0
                {
                    rotation = 0;
                }

                TransformedBitmap tb = new TransformedBitmap(); //this will store and manipulate original image
                BitmapImage btm = new BitmapImage();

                btm.BeginInit();
                btm.UriSource = new Uri(inPath, UriKind.RelativeOrAbsolute);
                // OnLoad decodes the whole file during EndInit, so the input file is not kept open
                // after this.
                btm.CacheOption = BitmapCacheOption.OnLoad;
                btm.EndInit();

                tb.BeginInit();
                tb.Source = btm;
                // TransformedBitmap accepts only right-angle transforms, which is why other angles
                // are reset to 0 above.
                RotateTransform rt = new RotateTransform(rotation);
                tb.Transform = rt;
                tb.EndInit();

                // Width and Height are in device-independent units and already include the
                // rotation, so a 4000x3000 photo at 96 DPI rotated by 90 gives 3000 by 4000.
                var sizeX = (int) tb.Width;
                var sizeY = (int) tb.Height;

                if (aspectResize)
                {
                    AspectResize(ref sizeX, ref sizeY, maxX, maxY);
                }
                else
                {
                    sizeX = maxX;
                    sizeY = maxY;
                }

                // Grid children are drawn in the order they are added, so each later layer is
                // painted over the photo.
                Grid grid = new Grid(); //we're rendering image + watermark in a grid
                Image image = new Image
                {
                    Width = sizeX,
                    Height = sizeY,
                    Stretch = Stretch.Fill,
                    Source = tb
                };
                if (effect != null)
                {
                    image.Effect = effect;
                }
                grid.Children.Add(image);

                // The watermark is stretched over the whole output; DecodePixelWidth decodes it at
                // the output width instead of its full size.
                if (File.Exists(watermarkPath)) //if watermark path is specified
                {
                    Image watermark = new Image
                    {
                        Width = sizeX,
                        Height = sizeY,
                        Stretch = Stretch.Fill
                    };

                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // The single-argument Uri constructor needs an absolute path, hence
                    // GetFullPath.
                    bi.UriSource = new Uri(Path.GetFullPath(watermarkPath));
                    bi.DecodePixelWidth = sizeX;
                    bi.EndInit();
                    watermark.Source = bi;
                    grid.Children.Add(watermark);
                }

                // The grid is never placed in a window, so without an explicit Measure and Arrange
                // its children would have no size when rendered.
                grid.Measure(new Size(sizeX, sizeY));
                grid.Arrange(new Rect(0, 0, sizeX, sizeY));

                using (var fileStream = new FileStream(outPath, FileMode.Create))
                {
                    //the original rotated image will be drawn
                    var encoder = new JpegBitmapEncoder {QualityLevel = quality};
                    // At 96 DPI one device-independent unit is one pixel, so the bitmap matches
                    // the layout size exactly.
                    var bitmap = new RenderTargetBitmap(sizeX, sizeY, 96, 96,
                        PixelFormats.Default);
                    bitmap.Render(grid);
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(fileStream);
                }

                // Drops the references the Image and the TransformedBitmap hold to the decoded
                // photo.
                image.Source = null;
                tb.Source = null;
            }
            catch (Exception e)
            {
                // No output file is written; the reason goes to the log.
                ClassIO.Log("ProcessImage " + inPath + ": " + e.Message);
            }
        }

        /// <summary>
        /// Unlike the first overload, this one always keeps the aspect ratio, resolves the effect
        /// by name and has no try/catch, so load and save errors reach the caller. Layers go photo,
        /// watermark image, overlay, then text, each drawn over the last.
        /// </summary>
        public static void ProcessImage(string inPath, string outPath, string watermarkText, int maxX, int maxY,
            int rotation, int quality, string effect, FrameworkElement overlay = null, string watermarkPath = null)
        {
            if (rotation%90 != 0) //if rotation is not factor of 90 make it 0
            {
                rotation = 0;
            }

            TransformedBitmap tb = new TransformedBitmap(); //this will store and manipulate original image
            BitmapImage btm = new BitmapImage();

            btm.BeginInit();
            btm.CacheOption = BitmapCacheOption.OnLoad;
            btm.UriSource = new Uri(inPath, UriKind.RelativeOrAbsolute);
            btm.EndInit();

            tb.BeginInit();
            tb.Source = btm;
            RotateTransform rt = new RotateTransform(rotation);
            tb.Transform = rt;
            tb.EndInit();

            var sizeX = (int) tb.Width;
            var sizeY = (int) tb.Height;

            AspectResize(ref sizeX, ref sizeY, maxX, maxY);

            Grid grid = new Grid(); //we're rendering image + watermark in a grid
            Image image = new Image
            {
                Width = sizeX,
                Height = sizeY,
                Stretch = Stretch.Fill,
                Source = tb
            };
            Effect eff = null;
            // When CreateFromName returns null, eff stays null and the photo is drawn without an
            // effect.
            IEffect iEffect = EffectBase.CreateFromName(effect);
            if (iEffect != null)
            {
                eff = iEffect.Effect;
            }

            image.Effect = eff;
            grid.Children.Add(image);

            if (!string.IsNullOrWhiteSpace(watermarkPath) && File.Exists(watermarkPath)) //if watermark path is specified
            {
                Image watermark = new Image
                {
                    Width = sizeX,
                    Height = sizeY,
                    Stretch = Stretch.Fill
                };

                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(Path.GetFullPath(watermarkPath));
                bi.DecodePixelWidth = sizeX;
                bi.EndInit();
                watermark.Source = bi;
                grid.Children.Add(watermark);
            }

            if (overlay != null) //if an overlay element is present
            {
                // The Viewbox scales the overlay uniformly to fit the output. A WPF element can
                // have only one parent, so the overlay must not already be attached elsewhere.
                Viewbox vb = new Viewbox {Child = overlay};
                grid.Children.Add(vb);
            }

            if (!string.IsNullOrWhiteSpace(watermarkText)) //if watermark text is supplied
            {
                // Half-transparent black text with a zero-blur white shadow, turned 35 degrees
                // about its centre, so it stays legible on dark and light areas alike.
                TextBlock textBlock = new TextBlock
                {
                    Text = watermarkText,
                    Foreground = Brushes.Black,
                    Opacity = 0.5,
                    RenderTransform = new RotateTransform {Angle = 35},
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    Effect =
                        new DropShadowEffect
                        {
                            BlurRadius = 0,
                            Color = Colors.White,
                            ShadowDepth = 0.5
                        }
                };

                // The Viewbox scales the text to fill the output less a 20-unit margin, so font
                // size follows the output size rather than a fixed value.
                Viewbox vb = new Viewbox
                {
                    Margin = new Thickness(20),
                    Child = textBlock
                };
                grid.Children.Add(vb);
            }

            grid.Measure(new Size(sizeX, sizeY));
            grid.Arrange(new Rect(0, 0, sizeX, sizeY));

            using (var fileStream = new FileStream(outPath, FileMode.Create))
            {
                //the original rotated image will be drawn
                var encoder = new JpegBitmapEncoder {QualityLevel = quality};
                var bitmap = new RenderTargetBitmap(sizeX, sizeY, 96, 96,
                    PixelFormats.Default);
                bitmap.Render(grid);
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(fileStream);
            }

            image.Source = null;
            tb.Source = null;
        }

        /// <summary>
        /// Returns the thumbnail path, or an empty string if anything throws. The thumbnail is
        /// named prefix plus the source file name, so sources with the same name in different
        /// folders share one path. With createThumbs false, the path is returned without checking
        /// that the file exists.
        /// </summary>
        public static string GetThumbnail(string fileName, int maxX, int maxY, int rotation, bool createThumbs,
            string destFolder, bool ignoreRotation, string thumbNamePrefix = "")
        {
            try
            {
                string destPath = destFolder;

                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }

                var thumbname = Path.Combine(destPath, thumbNamePrefix + Path.GetFileName(fileName));

                bool reset = false;
                // A thumbnail counts as stale when the source was written after it, compared in
                // UTC.
                if ((File.Exists(thumbname) && File.GetLastWriteTimeUtc(fileName) > File.GetLastWriteTimeUtc(thumbname)))
                {
                    reset = true;
                }

                if ((!File.Exists(thumbname) || reset) && createThumbs)
                {
                    // Reading the file into memory keeps the source file closed while decoding.
                    // With BitmapCacheOption.None the frame decodes lazily from this stream, so
                    // the thumbnail must be saved before the using block ends.
                    using (var stream = new MemoryStream(File.ReadAllBytes(fileName)))
                    {
                        BitmapDecoder decoder = BitmapDecoder.Create(stream,
                            BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.None);

                        var frame = decoder.Frames[0];
                        // These are device-independent sizes; AspectResize only needs their ratio,
                        // and the DPI factor below turns the result into a pixel scale.
                        var originalWidth = (int) frame.Width;
                        var originalHeight = (int) frame.Height;
                        int sizeX = originalWidth;
                        int sizeY = originalHeight;
                        AspectResize(ref sizeX, ref sizeY, maxX, maxY);
                        // The scale on a TransformedBitmap works on pixels, so
                        // sizeX/Width*(96/DpiX) equals sizeX/PixelWidth. For a 3000-pixel-wide
                        // image at 300 DPI, Width is 960, and fitting it to 200 gives
                        // 200/960*0.32, about 0.0667, which yields 200 pixels.
                        var scaleX = sizeX/frame.Width*(96/frame.DpiX);
                        var scaleY = sizeY/frame.Height*(96/frame.DpiY);

                        TransformGroup group = new TransformGroup();
                        group.Children.Add(new ScaleTransform(scaleX, scaleY));
                        // Rotation is added after scaling and is skipped when ignoreRotation is
                        // set, when it is a whole turn, or when it is not a right angle, which
                        // TransformedBitmap would reject; -90 still rotates.
                        if (!ignoreRotation && rotation%360 != 0 && rotation%90 == 0)
                        {
                            group.Children.Add(new RotateTransform(rotation));
                        }

                        TransformedBitmap transformedBitmap = new TransformedBitmap(frame, group);

                        SaveBitmapFrame(thumbname, BitmapFrame.Create(transformedBitmap),87);
                    }
                }

                return thumbname;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Works like GetThumbnail but always builds a missing or stale thumbnail, ignores
        /// rotation, and crops to a centred square before scaling.
        /// </summary>
        public static string GetCroppedThumbnail(string fileName, int maxX, int maxY, string destFolder,
            string thumbNamePrefix = "")
        {
            try
            {
                string destPath = destFolder;

                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }

                var thumbname = Path.Combine(destPath, thumbNamePrefix + Path.GetFileName(fileName));

                bool reset = false;
                if ((File.Exists(thumbname) && File.GetLastWriteTimeUtc(fileName) > File.GetLastWriteTimeUtc(thumbname)))
                {
                    reset = true;
                }

                if ((!File.Exists(thumbname) || reset))
                {
                    using (var stream = new MemoryStream(File.ReadAllBytes(fileName)))
                    {
                        BitmapDecoder decoder = BitmapDecoder.Create(stream,
                            BitmapCreateOptions.PreservePixelFormat,
                            BitmapCacheOption.None);

                        var frame = decoder.Frames[0];
                        var originalWidth = frame.PixelWidth;
                        var originalHeight = frame.PixelHeight;

                        int offsetX = 0;
                        int offsetY = 0;

                        // Takes a centered square from the longer dimension. For example,
                        // 4000x3000 gives offsetX 499 and a 3000x3000 square. The half is rounded
                        // up, so a difference of one pixel gives 0, not -1.
                        if (originalWidth > originalHeight)
                        {
                            offsetX = (originalWidth - originalHeight + 1)/2;
                            offsetX--;
                            originalWidth = originalHeight;
                        }
                        else if (originalHeight > originalWidth)
                        {
                            offsetY = (originalHeight - originalWidth + 1)/2;
                            offsetY--;
                            originalHeight = originalWidth;
                        }

                        // CroppedBitmap takes its rectangle in pixels, matching the PixelWidth and
                        // PixelHeight used above.
                        CroppedBitmap cb = new CroppedBitmap(frame,
                            new Int32Rect(offsetX, offsetY, originalWidth, originalHeight));
                        var newSizeX = originalWidth;
                        var newSizeY = originalHeight;
                        // For a square input AspectResize returns a square of the smaller limit:
                        // 3000 by 3000 with limits 200 by 150 gives 150 by 150.
                        AspectResize(ref newSizeX, ref newSizeY, maxX, maxY);

                        // The cast avoids integer division, which would give 0 for any reduction;
                        // 150/3000 becomes 0.05.
                        var scaleX = (double) newSizeX/originalWidth;
                        var scaleY = (double) newSizeY/originalHeight;

                        TransformedBitmap transformedBitmap = new TransformedBitmap(cb, new ScaleTransform(scaleX, scaleY));
                        SaveBitmapFrame(thumbname, BitmapFrame.Create(transformedBitmap), 87);
                    }
                }

                return thumbname;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Decodes the whole file from a memory copy, so the file is not held open, and freezes the
        /// result so it can be used from any thread. Any failure returns null.
        /// </summary>
        public static ImageSource GetClone(string fileName)
        {
            BitmapImage image = null;
            try
            {
                var memoryStream = new MemoryStream(File.ReadAllBytes(fileName));
                image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = memoryStream;
                image.EndInit();
                image.Freeze();
            }
            catch (Exception)
            {
                image = null;
            }

            return image;
        }

        /// <summary>
        /// Only PNG files decode here; any other format or error returns null.
        /// </summary>
        public static ImageSource GetThumbnailClonePNG(string fileName, int maxX, int maxY)
        {
            try
            {
                // OnLoad decodes the whole image before the stream is closed, so the file stays
                // free. The frame is then scaled to fit maxX by maxY.
                using (var p = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var pngDecoder = new PngBitmapDecoder(p, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    var frame = pngDecoder.Frames[0];
                    int sizeX = frame.PixelWidth;
                    int sizeY = frame.PixelHeight;
                    AspectResize(ref sizeX, ref sizeY, maxX, maxY);
                    // Resize turns these pixel sizes into scale factors using the frame's DPI, so
                    // pixel sizes are the right input.
                    return frame.Resize(sizeX, sizeY);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Passes the pixels through an in-memory BMP. The caller owns the returned GDI+ Bitmap and
        /// should dispose it.
        /// </summary>
        public static Bitmap _bitmapFromSource(BitmapSource bitmapsource)
        {
            Bitmap bitmap;
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapsource));
                enc.Save(outStream);
                // GDI+ reads from a bitmap's stream for as long as the bitmap lives, so the result
                // is a copy that does not need outStream.
                using (Bitmap streamed = new Bitmap(outStream))
                {
                    bitmap = new Bitmap(streamed);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Scales sizeX by sizeY to the largest size that fits within maxX by maxY keeping the
        /// ratio, enlarging small images as well. 4000x3000 into 800x800 gives 800x600; into
        /// 800x300 the first try gives height 600, too tall, so height becomes 300 and width 400. A
        /// zero size yields exactly maxX by maxY.
        /// </summary>
        public static void AspectResize(ref int sizeX, ref int sizeY, int maxX, int maxY)
        {
            if (sizeX == 0 || sizeY == 0)
            {
                sizeX = maxX;
                sizeY = maxY;
                return;
            }

            double newX, newY; //use double here to avoid rounding
            if (sizeX > sizeY)
            {
                newX = maxX;
                newY = sizeY*(newX/sizeX);
                if (newY > maxY)
                {
                    newY = maxY;
                    newX = sizeX*(newY/sizeY);
                }
            }
            else
            {
                newY = maxY;
                newX = sizeX*(newY/sizeY);
                if (newX > maxX)
                {
                    newX = maxX;
                    newY = sizeY*(newX/sizeX);
                }
            }

            // Keeps extreme ratios at least one pixel: 10000x1 into 100x100 would give a height of
            // 0.01, raised to 1.
            if (newX < 1)
            {
                newX = 1;
            }

            if (newY < 1)
            {
                newY = 1;
            }

            // The cast truncates, so results can fall up to one pixel short of the exact ratio.
            sizeX = (int) newX;
            sizeY = (int) newY;
        }

        /// <summary>
        /// The photo only supplies the output size, taken from its device-independent Width and
        /// Height; it is not drawn unless it is also among the drawings.
        /// </summary>
        public static BitmapFrame Draw(this BitmapFrame photo, params Drawing[] drawings)
        {
            return Draw(photo, (int) photo.Width, (int) photo.Height, drawings);
        }

        /// <summary>
        /// Drawings are composed in array order, later ones on top, onto a width by height canvas
        /// at 96 DPI; anything outside the canvas is cut off. HighQuality scaling applies to images
        /// scaled inside the group.
        /// </summary>
        public static BitmapFrame Draw(this BitmapFrame photo, int width, int height, params Drawing[] drawings)
        {
            var group = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(group, BitmapScalingMode.HighQuality);

            foreach (var dr in drawings)
                group.Children.Add(dr);

            var drawingVisual = new DrawingVisual();
            DrawingContext dc = drawingVisual.RenderOpen();
            dc.DrawDrawing(group);
            // Content written to a DrawingContext reaches the visual only once it is closed, so
            // Close must come before Render.
            dc.Close();

            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);
            target.Render(drawingVisual);

            return BitmapFrame.Create(target);
        }

        public static BitmapFrame ReadBitmapFrame(MemoryStream photoStream)
        {
            // With BitmapCacheOption.None the frame reads pixels from the stream when needed, so
            // the stream must stay open while the frame is used.
            return BitmapDecoder.Create(photoStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None)
                .Frames[0];
        }

        /// <summary>
        /// Scale factors are computed from device-independent sizes and DPI so they act on pixels:
        /// 1200 pixels at 72 DPI has Width 1600, and width 600 gives 600/1600*96/72, which is 0.5.
        /// offsetX and offsetY are passed as the centre of the ScaleTransform.
        /// </summary>
        public static BitmapFrame Resize(this BitmapFrame photo, int width, int height, double offsetX, double offsetY)
        {
            return
                BitmapFrame.Create(new TransformedBitmap(photo,
                    new ScaleTransform(width/photo.Width*96/photo.DpiX,
                        height/photo.Height*96/photo.DpiY, offsetX, offsetY)));
        }

        public static BitmapFrame Resize(this BitmapFrame photo, int width, int height)
        {
            return Resize(photo, width, height, 0d, 0d);
        }

        /// <summary>
        /// Encodes as PNG, so the bytes keep every pixel and any alpha channel.
        /// </summary>
        public static byte[] ToByteArray(this BitmapFrame targetFrame)
        {
            byte[] bytes = null;

            using (var ms = new MemoryStream())
            {
                BitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(targetFrame);
                encoder.Save(ms);
                bytes = ms.ToArray();
            }


            return bytes;
        }

        public static void EXIFRotateImage(System.Drawing.Image img)
        {
            // Values 1 to 8 of the EXIF Orientation tag map to the standard flip and rotate
            // combinations, and any other value leaves the pixels as they are.
            if (Array.IndexOf(img.PropertyIdList, ImageUtil.ExifOrientationId) > -1)
            {
                // Only the first byte of the tag value is read as the orientation number.
                var orientation = (int) img.GetPropertyItem(ImageUtil.ExifOrientationId).Value[0];
                switch (orientation)
                {
                    case 1:
                        // No rotation required.
                        break;
                    case 2:
                        img.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        break;
                    case 3:
                        img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        break;
                    case 4:
                        img.RotateFlip(RotateFlipType.Rotate180FlipX);
                        break;
                    case 5:
                        img.RotateFlip(RotateFlipType.Rotate90FlipX);
                        break;
                    case 6:
                        img.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        break;
                    case 7:
                        img.RotateFlip(RotateFlipType.Rotate270FlipX);
                        break;
                    case 8:
                        img.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        break;
                }

                // The tag is removed after the pixels are turned, including for values outside 1
                // to 8, so later readers do not apply the orientation a second time.
                img.RemovePropertyItem(ImageUtil.ExifOrientationId);
            }
        }

        /// <summary>
        /// PNG keeps transparency through the conversion; when saveFile is given the same bitmap is
        /// also written there as a PNG.
        /// </summary>
        public static BitmapSource ToWpfBitmap(this Bitmap bitmap, string saveFile = null)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                if (saveFile != null)
                    bitmap.Save(saveFile, ImageFormat.Png);
                // Save leaves the position at the end, and decoding must start from the first
                // byte.
                stream.Position = 0;

                var result = new BitmapImage();
                result.BeginInit();
                // According to MSDN, "The default OnDemand cache option retains access to the stream until the image is needed."
                // Force the bitmap to load right now so we can dispose the stream.
                result.CacheOption = BitmapCacheOption.OnLoad;
                result.StreamSource = stream;
                result.EndInit();
                result.Freeze();
                return result;
            }
        }

        /// <summary>
        /// Re-encodes the writeable bitmap as PNG and decodes it into a frozen BitmapImage that no
        /// longer depends on the original.
        /// </summary>
        public static BitmapImage ToBitmapImage(this WriteableBitmap wbm)
        {
            BitmapImage bmImage = new BitmapImage();
            using (MemoryStream stream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wbm));
                encoder.Save(stream);
                // The encoder leaves the position at the end; rewinding lets the decoder read from
                // the start.
                stream.Position = 0;
                bmImage.BeginInit();
                bmImage.CacheOption = BitmapCacheOption.OnLoad;
                bmImage.StreamSource = stream;
                bmImage.EndInit();
                bmImage.Freeze();
            }

            return bmImage;
        }

        /// <summary>
        /// Goes through BMP, so transparency is not kept. OnLoad finishes decoding in EndInit, so
        /// disposing the stream on return is fine; the result is not frozen, unlike the other
        /// converters, so it belongs to the thread that created it.
        /// </summary>
        public static BitmapSource GetBitmapFromImage(System.Drawing.Image theImage)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                theImage.Save(ms, ImageFormat.Bmp);
                ms.Seek(0, SeekOrigin.Begin);
                BitmapImage bmi = new BitmapImage();
                bmi.BeginInit();
                bmi.CacheOption = BitmapCacheOption.OnLoad;
                bmi.StreamSource = ms;
                bmi.EndInit();
                return bmi;
            }
        }
    }
}
