/*
 * Builds a photo mosaic grid and fills its cells with library images. CreateMaps samples the input
 * picture into a color map holding a 2x2 block of cells per tile, and creates one empty MosaicTile
 * per grid cell. PlaceImageInMosaic, FillRandomTile and FillMosaicTile then assign images to cells
 * by comparing each image's four quadrant averages with a cell's four colors, and each placement
 * takes the next number from the shared MosaicWallConfig.Settings.PlaceOrder counter. ProcessTile
 * renders one tile to a JPEG from stacked WPF layers. A separate GDI+ composite is created by
 * CreateVisual, receives drawn tiles through UpdateTile, and is exported by UpdateVisual or
 * SaveMosaicImage; Clear releases it.
 */
using Swordfish.NET.Collections;
using System;
using System.Windows.Media.Imaging;
using ImageProcessing;
using Newtonsoft.Json;
using System.IO;
using System.Collections.Generic;
using System.Windows.Media;
using PhotoLib;
using System.Windows.Controls;
using System.Linq;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using Brushes = System.Windows.Media.Brushes;
using Graphics = System.Drawing.Graphics;
using Color = System.Windows.Media.Color;
using Point = System.Drawing.Point;
using Font = System.Drawing.Font;
using Bitmap = System.Drawing.Bitmap;
using Pen = System.Drawing.Pen;
using GraphicsUnit = System.Drawing.GraphicsUnit;
using TextBlock = System.Windows.Controls.TextBlock;
using WindowsSize = System.Windows.Size;

namespace MosaicWallShared
{
    public class Mosaic
    {
        public Mosaic()
        {
            

        }

        /// <summary>
        /// Backing field for Image, which UpdateVisual fills with a WPF copy of the composite.
        /// </summary>
        private BitmapSource image;

        /// <summary>
        /// JsonIgnore keeps the bitmap out of Newtonsoft serialization, so a deserialized mosaic
        /// starts with Image null.
        /// </summary>
        [JsonIgnore]
        public BitmapSource Image { get => image; set => image = value; }
        
        /// <summary>
        /// Flattened grid in row-major order: the tile at column x, row y sits at index x + y *
        /// NumTilesX, so with NumTilesX = 10 the cell at column 3, row 2 is index 23. The methods
        /// here index it without bounds checks, so it must hold NumTilesX * NumTilesY entries, as
        /// CreateMaps creates.
        /// </summary>
        public ConcurrentObservableCollection<MosaicTile> Tiles { get; set; }
        
        /// <summary>
        /// Path of the picture the mosaic reproduces; CreateMaps returns false if it is empty or
        /// the file does not exist.
        /// </summary>
        public string InputImage { get; set; }
        /// <summary>
        /// Sampled colors at twice the grid resolution in each direction, first index horizontal:
        /// tile (col, row) owns cells 2*col to 2*col+1 across and 2*row to 2*row+1 down.
        /// Color-matched placement, FillMosaicTile and GetTileTargetColor read it, so CreateMaps
        /// must have succeeded first.
        /// </summary>
        public ColorMapElement[,] ColorMap { get; set; }

        // NumTilsX and Y refer to the number of destination tiles in the final mosaic
        public int NumTilesX { get; set; }
        public int NumTilesY { get; set; }

        /// <summary>
        /// Reset to 0 by Clear; nothing else in this class changes it.
        /// </summary>
        public int NumTilesPrinted { get; set; }

        /// <summary>
        /// Per-tile output size in pixels, recorded by CreateMaps and passed on to
        /// CreateMapAndTiles.
        /// </summary>
        public int OutputTileSizeX { get; set; }
        public int OutputTileSizeY { get; set; }
        public string SourceTileFolder { get; set; }
        /// <summary>
        /// Input file name without directory or extension; for example, beach.jpg gives beach. It
        /// is passed with SourceTileFolder to CreateMapAndTiles.
        /// </summary>
        public string SourceTileRoot { get; set; }


        /// <summary>
        /// Releases the dynamic composite and resets the printed count; the tile list and color map
        /// are left as they are.
        /// </summary>
        public void Clear()
        {
            // destroy the dynamic composite image
            rollingGraphics?.Dispose();
            rollingSource?.Dispose();
            // Nulling the bitmap makes UpdateTile, SaveMosaicImage and UpdateVisual return early;
            // rollingGraphics is disposed but not nulled, and CreateVisual replaces both.
            rollingSource = null;
            NumTilesPrinted = 0;
        }

        /// <summary>
        /// Leaves an empty list, so the per-index methods need CreateMaps to fill it again before
        /// use.
        /// </summary>
        public void ClearTiles()
        {
            this.Tiles = new ConcurrentObservableCollection<MosaicTile>();
        }

        /// <summary>
        /// A numX or numY of 0 keeps the current NumTilesX or NumTilesY, so a caller can change
        /// only the output tile size. Returns false with the tile list untouched when the input
        /// path is empty or the file does not exist. It also returns false when CreateMapAndTiles
        /// gives back null, but by then the tile list has already been rebuilt.
        /// </summary>
        public bool CreateMaps(string colorOverlayFolder, int masterSizeX, int masterSizeY, int outSizeX, int outSizeY, int numX = 0, int numY = 0)
        {
            if (numX != 0)
            {
                NumTilesX = numX;
            }
            if (numY != 0)
            {
                NumTilesY = numY;
            }

            // Grid and tile sizes are stored before the input checks, so they change even when the
            // call returns false.
            OutputTileSizeX = outSizeX;
            OutputTileSizeY = outSizeY;

            // if the visual image path is empty, we can't proceed. Quit and go back to the client.
            if (string.IsNullOrEmpty(this.InputImage))
            {
                return false;
            }

            // if the tvisual image path doesn't exist, we can't proceed. Quit and go back to the client.

            if (!File.Exists(this.InputImage))
            {
                return false;
            }
            
            // Disposing both bitmaps at the end of the using blocks releases their GDI+ resources
            // and the lock GDI+ keeps on the input file.
            using (var bmp = new System.Drawing.Bitmap(InputImage))
            {
                // in this case, we actually want to resize the visual image - it will be resolved twice the resolution of the mosaic image.
                // there are NumTilesX * 2 mosaic maps per tileMap we use, and we probably only want that resolution, 
                // so we need to calculate the size of the subrects necessary to achieve that.
              
                using (var resized = new System.Drawing.Bitmap(bmp, MosaicWallConfig.Settings.MaxPhotoWidth, MosaicWallConfig.Settings.MaxPhotoHeight))
                {
                    SourceTileRoot = System.IO.Path.GetFileNameWithoutExtension(InputImage);
                    SourceTileFolder = colorOverlayFolder;
                
                    if (!Directory.Exists(SourceTileFolder))
                    {
                        Directory.CreateDirectory(SourceTileFolder);
                    }

                    // CreateMapAndTiles receives the bitmap already resized to the configured
                    // maximum photo size, together with the output tile size and the grid counts.
                    this.ColorMap = ImageProcessing.ImageProcessing.CreateMapAndTiles(SourceTileRoot, SourceTileFolder, resized, outSizeX, outSizeY, NumTilesX, NumTilesY);
                    // One empty tile per grid cell, so later index lookups stay within NumTilesX *
                    // NumTilesY. Placing starts again at the first of them.
                    int numTiles = NumTilesX * NumTilesY;
                    // PlaceOrder lives in shared settings, so resetting it here restarts the
                    // numbering for every placing method.
                    MosaicWallConfig.Settings.PlaceOrder = 0;
                    this.Tiles = new ConcurrentObservableCollection<MosaicTile>();
                    for (int i = 0; i < numTiles; i++)
                    {
                        this.Tiles.Add(new MosaicTile());

                    }
                }
            }
            if (this.ColorMap == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs each tile's target color, visiting all rows of one column before the next; it reads
        /// ColorMap, so it needs a successful CreateMaps.
        /// </summary>
        public void PrintMap()
        {
            for (int x = 0; x < NumTilesX; x++)
            {
                for (int y = 0; y < NumTilesY; y++)
                {
                    // take 4 map entries containing an image and average their color
                    Color c = GetTileTargetColor(new MosaicTile { Row = y, Col = x });
                    ClassIO.Log(string.Format("Map R{0} C{1}: {2}", y, x, c));
                }
            }
        }

        /// <summary>
        /// Place an image into the Mosaic.Tiles list. Uses one of two possible algorithms: direct color 
        /// match or any free tile.
        /// </summary>
        /// <param name="ii"></param>
        /// <returns>MosaicTile - if not null, tile info added to Mosaic.Tiles; null means no tiles can be filled</returns>
        public MosaicTile PlaceImageInMosaic(ImageInfo ii)
        {
            // The tile record is built before a cell is chosen and is discarded when no cell is
            // free.
            MosaicTile mt = new MosaicTile();
            mt.OriginalPath = ii.Path;
            mt.ImageInfo = ii; // optimization - know the image info of the chosen index
            // The shared counter advances even when null is returned, so place numbers can skip
            // values.
            mt.PlaceOrder = MosaicWallConfig.Settings.PlaceOrder;
            MosaicWallConfig.Settings.PlaceOrder++;

            // find all tiles that can still be filled.
            double minMatch = 1000f;
            List<TileCandidate> freeTiles = new List<TileCandidate>();
            for (int x = 0; x < NumTilesX; x++)
            {
                for (int y = 0; y < NumTilesY; y++)
                {
                    int index = x + (y * NumTilesX);
                    // A cell counts as free here when its OriginalPath is null or empty.
                    if (string.IsNullOrEmpty(Tiles[index].OriginalPath))
                    {
                        TileCandidate tc = new TileCandidate();
                        tc.index = index;
                        // Without the color matcher, every free cell is a candidate, and the pick
                        // below is uniform among them.
                        if (MosaicWallConfig.Settings.UseColorMatcher == false)
                        {
                            freeTiles.Add(tc);
                        }
                        else
                        {
                            // Doubling maps the tile to its 2x2 block of color cells; tile column
                            // 3, row 2 reads cells 6–7 across and 4–5 down.
                            int mapXZero = x * 2;
                            int mapYZero = y * 2;

                            var cTL = this.ColorMap[mapXZero, mapYZero];
                            var cTR = this.ColorMap[mapXZero + 1, mapYZero];
                            var cBL = this.ColorMap[mapXZero, mapYZero + 1];
                            var cBR = this.ColorMap[mapXZero + 1, mapYZero + 1];

                            // Each of the image's quadrant averages is compared with the matching
                            // color cell, and the four distances are averaged into one score per
                            // cell.
                            double cTLdist = ColorFormulas.Compare(ii.AverageTL, cTL.color);
                            double cTRdist = ColorFormulas.Compare(ii.AverageTR, cTR.color);
                            double cBLdist = ColorFormulas.Compare(ii.AverageBL, cBL.color);
                            double cBRdist = ColorFormulas.Compare(ii.AverageBR, cBR.color);
                            double cmpAvg = cBLdist + cBRdist + cTLdist + cTRdist;
                            cmpAvg /= 4;
                            tc.matchPercent = cmpAvg;
                            // A candidate is added only if it is at or below the best score so
                            // far, which starts at 1000, so a cell scoring above 1000 is never
                            // considered. The list can still hold earlier, worse scores, and the
                            // pass below removes them. For scores 5, 3, 3, 7 in scan order, 5 and
                            // both 3s are added and 7 is not.
                            if (cmpAvg < minMatch)
                            {
                                minMatch = cmpAvg;
                                freeTiles.Add(tc);
                            }
                            else if (cmpAvg == minMatch)
                            {
                                freeTiles.Add(tc);
                            }
                        }
                    }
                }
            }

            // After pruning, only the cells tied at the lowest score remain; in the example above
            // the 5 is removed and one of the two 3s gets picked.
            if (MosaicWallConfig.Settings.UseColorMatcher == true)
            {
                // minMatch is the threshold, but we're not finished
                List<TileCandidate> toRemove = new List<TileCandidate>();
                foreach (TileCandidate tc in freeTiles)
                {
                    if (tc.matchPercent > minMatch)
                    {
                        toRemove.Add(tc);
                    }
                }

                // Removal runs as a second loop because a List cannot be changed while foreach is
                // enumerating it.
                foreach (TileCandidate tc in toRemove)
                {
                    freeTiles.Remove(tc);
                }
            }
           
            // The list is empty, and null is returned, when every cell is filled or when no free
            // cell scored 1000 or below.
            if (freeTiles.Count != 0)
            {
                // out of tiles that remain to be filled, get one randomly then assign the image
                // correct place will have occured
                Random random = new Random();
                // Random.Next(max) excludes max, so every candidate can be picked.
                int n = random.Next(freeTiles.Count);

                // Row and column come back from the flat index: with NumTilesX = 10, index 23
                // gives row 2 and column 3.
                int index = freeTiles[n].index;
                mt.Row = index / this.NumTilesX;
                mt.Col = index - (mt.Row * this.NumTilesX);
                // The record replaces the tile at that index; ii.TimesUsed is not changed here,
                // unlike in GetBestImageIndex.
                this.Tiles[index] = mt;
                return mt;
                
            }
            return null;
        }




        /// <summary>
        /// Picks a random unfilled cell and fills it with the best-matching library image. A cell
        /// counts as unfilled when its entry is null or has no ImageInfo. Returns null when the
        /// library is empty or no cell is unfilled.
        /// </summary>
        public MosaicTile FillRandomTile(ConcurrentObservableCollection<ImageInfo> library)
        {
            if (library.Count == 0)
            {
                return null;
            }

            List<int> unusedTiles = new List<int>();
            
            for (int x = 0; x < NumTilesX; x++)
            {
                for (int y = 0; y < NumTilesY; y++)
                {
                    int index = x + (y * NumTilesX);
                    if (Tiles[index] == null || Tiles[index].ImageInfo == null)
                    {
                        unusedTiles.Add(index);
                    }
                }
            }

            if (unusedTiles.Count == 0)
            {
                return null;
            }

            int n = new Random().Next(unusedTiles.Count);
            return this.FillMosaicTile(unusedTiles[n], library);


        }


        /// <summary>
        /// Calls FillRandomTile once for each cell that was unfilled before the loop. With a
        /// non-empty library each call fills one cell, because GetBestImageIndex then never returns
        /// -1.
        /// </summary>
        public void FillMosiacFromList(ConcurrentObservableCollection<ImageInfo> library)
        {
            int unusedTiles = 0;

            for (int x = 0; x < NumTilesX; x++)
            {
                for (int y = 0; y < NumTilesY; y++)
                {
                    int index = x + (y * NumTilesX);
                    if (Tiles[index] == null || Tiles[index].ImageInfo == null)
                    {
                        unusedTiles++;
                    }
                }
            }

            if (unusedTiles == 0)
            {
                return;
            }

            for ( int i=0;i<unusedTiles;i++)
            {
                FillRandomTile(library);
                // Each fill is followed by a 100 ms pause on the calling thread, so 200 empty
                // cells take at least 20 seconds.
                System.Threading.Thread.Sleep(100);
            }
        }


        /// <summary>
        /// Fills the cell at a flat index with the closest library image, counting that image's use
        /// and taking the next shared place number. It overwrites whatever tile is there and sets
        /// OriginalPath but not ImagePath.
        /// </summary>
        protected MosaicTile FillMosaicTile(int index, ConcurrentObservableCollection<ImageInfo> library)
        {
            MosaicTile mt = new MosaicTile();
            int row = index / this.NumTilesX;
            int col = index - (row * this.NumTilesX);

            int mapXZero = col * 2;
            int mapYZero = row * 2;

            // The locals for the two top corners hold each other's cells, and the call below
            // passes them in swapped order again. As a result, GetBestImageIndex's top-left
            // parameter receives ColorMap[mapXZero, mapYZero] and its top-right receives
            // ColorMap[mapXZero + 1, mapYZero], the same cells GetTileTargetColor uses.
            var cTL = this.ColorMap[mapXZero + 1, mapYZero];
            var cTR = this.ColorMap[mapXZero, mapYZero];
            var cBR = this.ColorMap[mapXZero + 1, mapYZero + 1];
            var cBL = this.ColorMap[mapXZero, mapYZero + 1];

            int imageIndex = GetBestImageIndex(library, cTR, cTL, cBL, cBR);
            // GetBestImageIndex returns -1 only for an empty library.
            if (imageIndex == -1)
            {
                // just no images left.
                return null;
            }
            mt.OriginalPath = library[imageIndex].Path;
            mt.ImageInfo = library[imageIndex];
            mt.Row = row;
            mt.Col = col;
            mt.PlaceOrder = MosaicWallConfig.Settings.PlaceOrder;
            MosaicWallConfig.Settings.PlaceOrder++;
            this.Tiles[index] = mt;
            return mt;

        }


        /// <summary>
        /// Returns the index of the image whose four quadrant averages are closest, on average, to
        /// the four given cells, skipping images already used MaxImageReuses times. Ties keep the
        /// earliest index because the comparison is strict. If every image is at its limit, a
        /// random index from the whole library is used, so that image goes past the limit. Either
        /// way the chosen image's TimesUsed is incremented. An empty library gives -1 and changes
        /// nothing.
        /// </summary>
        public int GetBestImageIndex(ConcurrentObservableCollection<ImageInfo> library, ColorMapElement cTL, ColorMapElement cTR, ColorMapElement cBL, ColorMapElement cBR)
        {
            if (library.Count == 0)
            {
                return -1;
            }
            double dist = Double.MaxValue;
            int indexOf = -1;

            for (int n = 0; n < library.Count(); n++)
            {
                var c = library[n];
                if (c.TimesUsed < MosaicWallConfig.Settings.MaxImageReuses)
                {
                    double cblDist = ColorFormulas.Compare(c.AverageBL, cBL.color);
                    double cbrDist = ColorFormulas.Compare(c.AverageBR, cBR.color);
                    double ctlDist = ColorFormulas.Compare(c.AverageTL, cTL.color);
                    double ctrDist = ColorFormulas.Compare(c.AverageTR, cTR.color);

                    double cmpAvg = cblDist + cbrDist + ctlDist + ctrDist;
                    cmpAvg /= 4;

                    if (cmpAvg < dist)
                    {
                        dist = cmpAvg;
                        indexOf = n;
                    }
                }
            }
            if (indexOf == -1)
            {
                // no matches, so just go with a random choice.
                Random r = new Random();
                indexOf = r.Next(library.Count);
            }
            // it's okay if this overshoots about 10 or 15% so we don't need locks
            library[indexOf].TimesUsed = library[indexOf].TimesUsed + 1;

            return indexOf;
        }

        /// <summary>
        /// Scores each image by one averaged color per side instead of four quadrant comparisons.
        /// For each channel it takes the absolute difference between the image's quadrant mean and
        /// the target cells' mean, sums the three, and divides by 765 to get a value from 0 to 1; a
        /// difference of 51 in red only gives about 0.067. It ignores TimesUsed, counts nothing,
        /// and returns 0 for an empty library.
        /// </summary>
        private static int GetBestImageIndexByAverage(ConcurrentObservableCollection<ImageInfo> library, ColorMapElement cTL, ColorMapElement cTR, ColorMapElement cBL, ColorMapElement cBR)
        {
            double dist = Double.MaxValue;
            int indexOf = 0;
            for (int n = 0; n < library.Count(); n++)
            {
                Color[] avgs = new Color[4];
                avgs[0] = library[n].AverageTL;
                avgs[1] = library[n].AverageTR;
                avgs[2] = library[n].AverageBL;
                avgs[3] = library[n].AverageBR;

                // Sums are kept here and divided by 4 below; integer division truncates, so reds
                // of 10, 20, 30 and 41 average to 25.
                int r = (avgs[0].R + avgs[1].R + avgs[2].R + avgs[3].R);
                int g = (avgs[0].G + avgs[1].G + avgs[2].G + avgs[3].G);
                int b = (avgs[0].B + avgs[1].B + avgs[2].B + avgs[3].B);

                int rr = (cTL.color.R + cTR.color.R + cBL.color.R + cBR.color.R) / 4;
                int gg = (cTL.color.G + cTR.color.G + cBL.color.G + cBR.color.G) / 4;
                int bb = (cTL.color.B + cTR.color.B + cBL.color.B + cBR.color.B) / 4;

                r = Math.Abs(rr - (r / 4));
                g = Math.Abs(gg - (g / 4));
                b = Math.Abs(bb - (b / 4));

                double d = r + g + b;
                d = d / (3 * 255);
                if (d < dist)
                {
                    dist = d;
                    indexOf = n;
                }
            }

            return indexOf;
        }

        /// <summary>
        /// Averages the tile's 2x2 color cells per channel with integer division, so reds of 10,
        /// 20, 30 and 41 give 25. Only R, G and B are set, so the alpha byte keeps the struct
        /// default of 0.
        /// </summary>
        public System.Windows.Media.Color GetTileTargetColor(MosaicTile tile)
        {
            int mapXZero = tile.Col * 2;
            int mapYZero = tile.Row * 2;

            Color cTL = this.ColorMap[mapXZero, mapYZero].color;
            Color cTR = this.ColorMap[mapXZero + 1, mapYZero].color;
            Color cBL = this.ColorMap[mapXZero, mapYZero + 1].color;
            Color cBR = this.ColorMap[mapXZero + 1, mapYZero + 1].color;

            var r = (cTL.R + cTR.R + cBL.R + cBR.R) / 4;
            var g = (cTL.G + cTR.G + cBL.G + cBR.G) / 4;
            var b = (cTL.B + cTR.B + cBL.B + cBR.B) / 4;

            return new System.Windows.Media.Color() { R = (byte)r, G = (byte)g, B = (byte)b };
        }

        /// <summary>
        /// Loads an image file as a WPF Image element, rotated by the given degrees and stretched
        /// to fill sizeX by sizeY. Opacity is given in percent, so 40 becomes 0.4. Any exception
        /// during loading or rotating yields null.
        /// </summary>
        public static Image LoadLayer(string filename, int opacity, int sizeX, int sizeY, int rotation = 0)
        {
            try
            {
                TransformedBitmap tb = new TransformedBitmap();

                BitmapImage bmpImage = new BitmapImage();
                bmpImage.BeginInit();
                // OnLoad reads the whole file at EndInit, so the image stays usable and the file
                // is not held open afterwards.
                bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                bmpImage.UriSource = new Uri(filename, UriKind.RelativeOrAbsolute);
                bmpImage.EndInit();

                // TransformedBitmap applies the rotation to the pixels and accepts only multiples
                // of 90 degrees, which ProcessTile enforces before calling here.
                tb.BeginInit();
                tb.Source = bmpImage;
                RotateTransform rt = new RotateTransform(rotation);
                tb.Transform = rt;
                tb.EndInit();

                Image img = new Image()
                {
                    Width = sizeX,
                    Height = sizeY,
                    Stretch = System.Windows.Media.Stretch.Fill,
                    Source = tb,
                    Opacity = opacity / 100.0
                };
                return img;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Renders one output tile to a JPEG at outPath by stacking layers on a white canvas: the
        /// optional overlay image, the main tile, four translucent color quadrants and an optional
        /// text label, each later layer drawn over earlier ones. Opacities are percentages, and an
        /// image or color layer whose opacity is 0 or less is skipped. The text is added whenever
        /// it is non-blank. It creates WPF elements, so it must run on an STA thread.
        /// </summary>
        public static void ProcessTile(string targetTile, int targetOpacity, string outPath,
            string textOverlay, int textOpacity, int sizeX, int sizeY, int rotation, int quality,
            string overlay, int overlayOpacity,
            Color cUL, Color cUR, Color cBL, Color cBR, int colorOverlayOpacity, int textOverlayFontSize)
        {
            // A rotation such as 45 falls back to 0, because LoadLayer's TransformedBitmap takes
            // only right angles; 270 and -90 pass.
            if (rotation % 90 != 0) // must be multiple of 90
            {
                rotation = 0;
            }

            Canvas c = new Canvas();
            c.Height = sizeY;
            c.Width = sizeX;
            c.Background = Brushes.White;

            Image imgTile = null;
            Image imgOverlay = null;

            // add bg overlay image if we specified one
            if (!string.IsNullOrWhiteSpace(overlay) && File.Exists(overlay) && overlayOpacity > 0)
            {
                imgOverlay = LoadLayer(overlay, overlayOpacity, sizeX, sizeY, rotation);
                if (imgOverlay != null)
                {
                    c.Children.Add(imgOverlay);
                }
            }

            if (targetOpacity > 0)
            {
                // main image add before all the coloroverlays
                imgTile = LoadLayer(targetTile, targetOpacity, sizeX, sizeY, rotation);
                if (imgTile != null)
                {
                    c.Children.Add(imgTile);
                }
            }

            // add color overlays
            if (colorOverlayOpacity > 0)
            {
                // layout of mosaic tile overlays must match layout of tile
                // subrects (2x2 each) and recalcs from the original sample
                // image we stored in colormap (each cell of which contains a tile worth)

                var halfX = sizeX / 2;
                // These are integer halves: with sizeX 101 each quadrant is 50 wide, so the
                // rightmost pixel column gets no color tint.
                var halfY = sizeY / 2;

                var rectUL = new Canvas();
                rectUL.Background = new SolidColorBrush(cUL);
                rectUL.Margin = new System.Windows.Thickness(0);
                Canvas.SetLeft(rectUL, 0);
                Canvas.SetTop(rectUL, 0);
                rectUL.Width = halfX;
                rectUL.Height = halfY;
                // Each quadrant's own opacity lets the layers below show through; a value of 30
                // gives 0.3.
                rectUL.Opacity = (float)colorOverlayOpacity / 100f;
                c.Children.Add(rectUL);

                var rectUR = new Canvas();
                rectUR.Background = new SolidColorBrush(cUR);
                Canvas.SetLeft(rectUR, halfX);
                Canvas.SetTop(rectUR, 0);
                rectUR.Margin = new System.Windows.Thickness(0);
                rectUR.Width = halfX;
                rectUR.Height = halfY;
                rectUR.Opacity = (float)colorOverlayOpacity / 100f;
                c.Children.Add(rectUR);

                var rectBL = new Canvas();
                rectBL.Background = new SolidColorBrush(cBL);
                Canvas.SetTop(rectBL, halfY);
                Canvas.SetLeft(rectBL, 0);
                rectBL.Margin = new System.Windows.Thickness(0);
                rectBL.Width = halfX;
                rectBL.Height = halfY;
                rectBL.Opacity = (float)colorOverlayOpacity / 100f;
                c.Children.Add(rectBL);

                var rectBR = new Canvas();
                rectBR.Background = new SolidColorBrush(cBR);
                Canvas.SetLeft(rectBR, halfX);
                rectBR.Margin = new System.Windows.Thickness(0);
                Canvas.SetTop(rectBR, halfY);
                rectBR.Width = halfX;
                rectBR.Height = halfY;
                rectBR.Opacity = (float)colorOverlayOpacity / 100f;
                c.Children.Add(rectBR);
            }

            if (!string.IsNullOrWhiteSpace(textOverlay))
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Text = textOverlay;
                // The setting gets an FF alpha prefix, so a six-digit RRGGBB value becomes an
                // opaque #FFRRGGBB.
                textBlock.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF" + MosaicWallConfig.Settings.TextOverlayColor));
                textBlock.FontSize = textOverlayFontSize;
                textBlock.Opacity = textOpacity / 100.0f;
                textBlock.Margin = new System.Windows.Thickness(15);
                textBlock.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                textBlock.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                textBlock.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 0, Color = System.Windows.Media.Colors.Gray, ShadowDepth = 1.5 };

                c.Children.Add(textBlock);
            }

            // The canvas is never shown in a window, so Measure and Arrange must run here to lay
            // it out; without them RenderTargetBitmap would capture an unsized, empty canvas.
            WindowsSize size = new WindowsSize(sizeX, sizeY);
            c.Measure(size);
            c.Arrange(new System.Windows.Rect(0, 0, sizeX, sizeY));

            // FileMode.Create overwrites any existing file at outPath.
            using (FileStream fs = new FileStream(outPath, System.IO.FileMode.Create))
            {
                // At 96 DPI one WPF unit equals one pixel, so the bitmap is exactly sizeX by sizeY
                // pixels.
                RenderTargetBitmap rtb = new RenderTargetBitmap(sizeX,
                sizeY,
                96,
                96,
                PixelFormats.Default);
                rtb.Render(c);

                JpegBitmapEncoder enc = new JpegBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                // JpegBitmapEncoder accepts a QualityLevel from 1 to 100.
                enc.QualityLevel = quality;
                enc.Save(fs);
            }

            // Detaching the children and clearing the Image sources drops references to the
            // decoded bitmaps once the file is written.
            c.Children.Clear();
            c = null;
            if (imgTile != null)
            {
                imgTile.Source = null;
            }
            if (imgOverlay != null)
            {
                imgOverlay.Source = null;
            }
        }

        // for dynamic - start

        Size tileSize;
        /// <summary>
        /// GDI+ objects for the dynamic composite, both created by CreateVisual; tileSize above
        /// holds one cell's pixel size within it.
        /// </summary>
        Graphics rollingGraphics;
        Bitmap rollingSource;


        /// <summary>
        /// Redraws the cell at column x, row y onto the composite; it does nothing before
        /// CreateVisual or after Clear.
        /// </summary>
        public void UpdateTile(int x, int y)
        {
            if (rollingSource == null)
            {
                return;
            }
            UpdateTileInternal(x, y);
        }

        /// <summary>
        /// Writes the composite as a PNG; it does nothing before CreateVisual, after Clear, or when
        /// the filename is blank.
        /// </summary>
        public void SaveMosaicImage(string filename)
        {
            if ( rollingSource == null || string.IsNullOrWhiteSpace ( filename )) 
            {
                return;
            }
            rollingSource.Save (filename , System.Drawing.Imaging.ImageFormat.Png );
        }

        /// <summary>
        /// Draws the cell's image file, taken from ImagePath rather than OriginalPath, scaled into
        /// its slot on the composite. A missing tile, path or file leaves the slot unchanged, and
        /// load or draw errors are swallowed.
        /// </summary>
        private void UpdateTileInternal(int x, int y)
        {
            int index = x + (y * NumTilesX);
            if (Tiles[index] == null || Tiles[index].ImagePath == null)
            {
                return;
            }
            if (!File.Exists(Tiles[index].ImagePath))
            {
                return;
            }
            try
            {
                using (System.Drawing.Image tileImage = System.Drawing.Image.FromFile(Tiles[index].ImagePath))
                {
                    // The slot's origin is the column and row times the cell size; with 33-pixel
                    // cells, column 2 starts at x = 66.
                    var rectDest = new Rectangle(x * tileSize.Width, y * tileSize.Height, tileSize.Width, tileSize.Height);
                    var rectSource = new Rectangle(0, 0, tileImage.Width, tileImage.Height);

                    rollingGraphics.DrawImage(tileImage, rectDest, rectSource, GraphicsUnit.Pixel);
                }
            }
            catch (Exception)
            {

            }
        }
        
        /// <summary>
        /// Starts a new black composite of the given size and discards any previous one. Cell sizes
        /// are truncated to whole pixels, so with 1000 pixels and 30 columns each cell is 33 wide
        /// and a 10-pixel strip on the right stays black. NumTilesX and NumTilesY must be set and
        /// nonzero.
        /// </summary>
        public void CreateVisual(int imageSizeX, int imageSizeY)
        {
            // The previous composite, if any, is released first.
            rollingGraphics?.Dispose();
            rollingSource?.Dispose();
            rollingSource = new Bitmap(imageSizeX, imageSizeY);
            tileSize.Width = (int)((double)imageSizeX / (double)NumTilesX);
            tileSize.Height = (int)((double)imageSizeY / (double)NumTilesY);
            rollingGraphics = Graphics.FromImage(rollingSource);
            rollingGraphics.FillRectangle(System.Drawing.Brushes.Black, 0, 0, imageSizeX, imageSizeY);
        }

        public void UpdateVisual()
        {
            if (rollingSource == null)
            {
                return;
            }
            // Converts the GDI+ composite to a WPF bitmap and stores it in Image.
            Image = PhotoLib.ImageHelper.ToWpfBitmap(rollingSource, null);
        }

        /// <summary>
        /// Writes a debug PNG labelled with one-based "R&lt;row&gt; C&lt;col&gt;" cells. Any
        /// exception is swallowed, and in that case no file is written. The drawing objects are
        /// released either way.
        /// </summary>
        public void CreateGrid(string filename, int imageSizeX, int imageSizeY)
        {
            // Declared outside the try so that finally can dispose whatever was created before a
            // failure.
            Bitmap bmp = null;
            Graphics gridGraphics = null;
            Pen gPen = null;
            try
            {
                // This local shadows the field, so drawing a grid leaves the composite's cell size
                // untouched.
                Size tileSize;
                tileSize = new Size();
                bmp = new Bitmap(imageSizeX, imageSizeY);
                bmp.SetResolution(100f, 100f);
                tileSize.Width = (int)((double)imageSizeX / (double)NumTilesX);
                tileSize.Height = (int)((double)imageSizeY / (double)NumTilesY);

                gridGraphics = Graphics.FromImage(bmp);
                gridGraphics.FillRectangle(System.Drawing.Brushes.Black, 0, 0, imageSizeX, imageSizeY);

                using (Font font = new Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, 14, System.Drawing.FontStyle.Regular))
                {
                    // The loops are one-based so the top-left label reads R1 C1; left and top
                    // subtract 1 to get pixel positions.
                    for (int y = 1; y <= this.NumTilesY; y++)
                    {
                        for (int x = 1; x <= this.NumTilesX; x++)
                        {
                            string text = "R" + y.ToString() + " C" + x.ToString();

                            var left = (x - 1) * tileSize.Width;
                            var top = (y - 1) * tileSize.Height;

                            // Measuring with the cell width as the layout limit lets long labels
                            // wrap, and the measured size is used to center the text in its cell.
                            var size = gridGraphics.MeasureString(text, font, tileSize.Width);

                            Point p1 = new Point();
                            p1.X = (int)(left + (float)tileSize.Width / 2.0 - size.Width / 2.0);
                            p1.Y = (int)(top + (float)tileSize.Height / 2.0 - size.Height / 2.0);
                            gridGraphics.DrawString(text, font, System.Drawing.Brushes.White, p1);

                        }
                    }
                }

                gPen = new Pen(System.Drawing.Brushes.White, 2f);
                Point pLeft = new Point();
                Point pRight = new Point();
                // Lines start at 0 and stop before the last boundary, so the right and bottom
                // edges come only from the border rectangle drawn below.
                for (int y = 0; y < this.NumTilesY; y++)
                {
                    pRight.X = imageSizeX;
                    pRight.Y = y * tileSize.Height;
                    pLeft.X = 0;
                    pLeft.Y = y * tileSize.Height;
                    gridGraphics.DrawLine(gPen, pLeft, pRight);
                }

                Point pTop = new Point();
                Point pBottom = new Point();
                for (int x = 0; x < this.NumTilesX; x++)
                {
                    pTop.X = x * tileSize.Width;
                    pTop.Y = 0;
                    pBottom.X = x * tileSize.Width;
                    pBottom.Y = imageSizeY;
                    gridGraphics.DrawLine(gPen, pTop, pBottom);
                }

                gridGraphics.DrawRectangle(gPen, 0, 0, imageSizeX, imageSizeY);

                bmp.Save(filename, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch (Exception)
            {

            }
            finally
            {
                gPen?.Dispose();
                gridGraphics?.Dispose();
                bmp?.Dispose();
            }
       }

        // for Dynamic - end

        public class TileCandidate
        {
            public TileCandidate()
            {

            }
            /// <summary>
            /// Flat index into Tiles of a free cell.
            /// </summary>
            public int index;
            /// <summary>
            /// Average of the four quadrant distances for this cell; it is set only when the color
            /// matcher is on and otherwise stays 0.
            /// </summary>
            public double matchPercent;
        }

    }
}
