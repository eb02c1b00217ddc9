/*
 * Drives a photo mosaic from a WPF window: it builds colour maps from a target image, watches a
 * drop folder for new photos, places each photo in a grid cell, renders each finished tile
 * (printing and copying it when enabled) and saves the project. Run hands setup to RunNormal on a
 * background thread, which builds the maps, loads cached colour profiles, starts the folder
 * watchers and then starts two background loops: CreatePlacedTiles assigns drop-folder photos to
 * cells, and CreateFinalTiles renders placed cells in PlaceOrder sequence until all are handled.
 * The run mode on MosaicWallConfig.Settings is the shared state that steers both loops: NORMAL
 * keeps them going; Stop sets FROM_POOL and Clear and New set NONE, which make them return;
 * COMPLETE is set once the last cell is handled. Work that touches controls goes to the UI thread
 * through Dispatcher.Invoke. The drop watcher only wakes the placement loop early, while the pool
 * watcher adds photos straight to poolPhotos.
 */
using PhotoLib;
using MosaicWallShared;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using Swordfish.NET.Collections;

namespace MosaicWall
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Members

        /// <summary>
        /// Count of photos the placement loop has put into the mosaic. It only numbers the "Placed
        /// tile" log lines, and ClearMosaic resets it to zero.
        /// </summary>
        int numTilesPlaced = 0;
        /// <summary>
        /// The home page, matching curControl set in the constructor.
        /// </summary>
        int curSelection = ToolPickerControl.TOOLPICKER_HOME;

		/// <summary>
		/// Pool photos with thumbnails and colours. LoadTiles fills it from the colordb.xml cache
		/// and the pool folder, the pool watcher adds to it, and HomeControl_AutoPrintHandler hands
		/// it to FillRandomTile. It is volatile because LoadTiles can replace the whole collection
		/// from a background thread.
		/// </summary>
		public volatile ConcurrentObservableCollection<ImageInfo> poolPhotos = new ConcurrentObservableCollection<ImageInfo>();
        /// <summary>
        /// Drop-folder photos. LoadFilesForFolder adds them as path-only entries, CreatePlacedTiles
        /// scans them on each pass, and LoadTiles may replace the whole list with the cached one.
        /// </summary>
        public volatile ConcurrentObservableCollection<ImageInfo> eventPhotos = new ConcurrentObservableCollection<ImageInfo>();

        /// <summary>
        /// The page now shown. ToolPicker_SelectionMadeHandler hides it before showing the next
        /// one; the constructor sets it to homeControl before that handler can run.
        /// </summary>
        UserControl curControl = null;

        #endregion

        #region FileWatching

        /// <summary>
        /// Watches the drop folder. Its Created event only wakes the placement loop, which then
        /// rescans the folder itself.
        /// </summary>
        FileSystemWatcher eventWatcher = new FileSystemWatcher();
        /// <summary>
        /// Watches the pool folder. Its Created event adds each new pool photo straight to
        /// poolPhotos.
        /// </summary>
        FileSystemWatcher poolWatcher = new FileSystemWatcher();

        /// <summary>
        /// Printer choice kept for the session. It stays null until the user confirms a print
        /// dialog, and PrintTile asks again whenever it is null.
        /// </summary>
        PrintDialog printDialog = null;

        /// <summary>
        /// Wires the tool picker, both watchers, the buttons, the mosaic control and the settings
        /// page. Both watchers stay idle until StartWatchingFiles, and homeControl is the first
        /// page shown.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            curControl = homeControl;
         
            toolPicker.SelectionMadeHandler += ToolPicker_SelectionMadeHandler;

            // A 64000-byte buffer, larger than the 8 KB default, lets more change notifications
            // queue before the watcher overflows and drops them when many photos arrive at once.
            eventWatcher.InternalBufferSize = 64000;
            // The watch paths are only set later, so raising stays off until StartWatchingFiles
            // assigns them.
            eventWatcher.EnableRaisingEvents = false;

            poolWatcher.InternalBufferSize = 64000;
            poolWatcher.EnableRaisingEvents = false;

            // Both handlers are raised on thread-pool threads, not the UI thread. They therefore
            // only set a flag or add to a concurrent collection, and touch no controls.
            eventWatcher.Created += new FileSystemEventHandler(Event_Created);
            poolWatcher.Created += new FileSystemEventHandler(Pool_Created);

			// The run panel only appears once a run starts (RunNormalAsync) or the mosaic
			// completes (MosaicCompleted).
			runPanel.Visibility = System.Windows.Visibility.Collapsed;

            buttonRunFromPool.Click += ButtonRunFromPool_Click;
            buttonRun.Click += ButtonRun_Click;

            mosaicControl.TileSelectedEvent += MosaicControl_TileSelectedEvent;
            homeControl.AutoPrintHandler += HomeControl_AutoPrintHandler;

            settings.SetupPrinterHandler += Settings_SetupPrinterHandler;
            settings.buttonClear.Click += ButtonClear_Click;
            settings.buttonNewConfig.Click += ButtonNew_Click;
            settings.buttonBrowseConfig.Click += ButtonLoad_Click;

            Loaded += MainWindow_Loaded;
        }
      
		/// <summary>
		/// On startup the settings are forced to the idle mode and the mosaic is emptied, so the
		/// app starts idle whatever mode the settings carried.
		/// </summary>
		void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			MosaicWallConfig config = MosaicWallConfig.Settings;
			config.RunMode = MosaicWallConfig.RUN_MODE_NONE;

            ClearMosaic();
        }

        /// <summary>
        /// Replaces the kept printer only when the user presses OK; cancelling keeps any earlier
        /// choice.
        /// </summary>
        void Settings_SetupPrinterHandler()
        {
            PrintDialog pDialog = new PrintDialog();

            if (pDialog.ShowDialog().GetValueOrDefault())
            {
                printDialog = pDialog;
            }
        }

        /// <summary>
        /// Asks the mosaic to fill a tile from the pool photos and logs the row and column it
        /// returned. A null result is logged as an error, and the message points to an empty pool
        /// folder.
        /// </summary>
        void HomeControl_AutoPrintHandler()
        {
			var tile = MosaicWallConfig.Settings.Mosaic.FillRandomTile(poolPhotos);

			if (tile != null)
				logs.LogMessage("Timer created tile: R" + tile.Row + " C" + tile.Col, null);
			else
				logs.LogMessage("ERROR: Timer tried to create tile and failed. Make sure there are images in the pool folder.", null);
        }

        /// <summary>
        /// Clicking a tile asks for confirmation and then prints the tile's thumbnail file. A null
        /// tile or a No answer does nothing.
        /// </summary>
        void MosaicControl_TileSelectedEvent(object sender, Photo tile)
        {
            if (tile == null)
                return;

            MessageBoxResult result = MessageBox.Show("Print Tile?", "Confirm Print", MessageBoxButton.YesNo);

            if (result == MessageBoxResult.No)
                return;

            PrintTile(tile.ThumbImage);
        }

        /// <summary>
        /// Prints one image file as a single page sized to the printable area. The image is turned
        /// a quarter turn when the photo and the page differ in orientation.
        /// </summary>
        void PrintTile(string tilePath)
        {
            // The first print, or the first print after a cancel, shows the dialog. Cancelling
            // sets it back to null and prints nothing.
            if (printDialog == null)
            {
                printDialog = new PrintDialog();

                if (!printDialog.ShowDialog().GetValueOrDefault())
                {
                    printDialog = null;
                    return;
                }
            }

            Grid page = new Grid();
            System.Windows.Controls.Image img = new System.Windows.Controls.Image();
            img.Stretch = Stretch.Uniform;
            img.HorizontalAlignment = HorizontalAlignment.Center;
            img.VerticalAlignment = VerticalAlignment.Center;
            Thickness margin = new Thickness(0, 0, 0, 0);
            page.Margin = margin;

			// With UriKind.Absolute the Uri constructor throws for a relative path, so callers
			// must pass full paths.
			img.Source = new BitmapImage(new Uri(tilePath, UriKind.Absolute));
            page.Children.Add(img);

            // Only a strictly wider source counts as landscape, so a square photo is treated as
            // portrait.
            bool photoLandscape = (img.Source.Width > img.Source.Height);
            bool printPageLandscape = (printDialog.PrintableAreaWidth > printDialog.PrintableAreaHeight);

            // Example: a 1200 × 800 photo on an 816 × 1056 portrait page is a mismatch, so h =
            // 1056 and w = 816. The image box is made 1056 wide and 816 tall, and the 90° layout
            // rotation turns it into 816 × 1056, so the landscape photo fills the page sideways.
            if (photoLandscape != printPageLandscape)
            {
                int h = (int)printDialog.PrintableAreaHeight- (int)margin.Top - (int)margin.Bottom;
                int w = (int)printDialog.PrintableAreaWidth - (int)margin.Right - (int)margin.Left;

                int photoWidth = (int)img.Source.Width;
                int photoHeight = (int)img.Source.Height;

                ImageHelper.AspectResize(ref photoWidth, ref photoHeight, h, w);

                // Width and height are swapped on purpose, because the box is sized for the
                // rotated result. With zero margins, the subtractions above change nothing.
                img.Height = w;
                img.Width = h;

                // Landscape
                img.LayoutTransform = new RotateTransform(90, h / 2, w / 2); // rotation
            }

            // The grid is never placed in a window. It must be measured and arranged by hand at
            // the printable size, or it would have no layout when printed.
            page.Measure(new System.Windows.Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight));
            page.Arrange(new Rect(new System.Windows.Point(0, 0), new System.Windows.Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight)));

			// The print job is sent with an empty description.
			printDialog.PrintVisual(page, "");

			printDialog.PrintQueue.Priority = 99;
		}

        /// <summary>
        /// Clears the current mosaic after a Yes answer; No and Cancel do nothing. It ends the run,
        /// empties the model, deletes generated files and then shows the start controls again.
        /// </summary>
        private void ButtonClear_Click(object sender, RoutedEventArgs e)
		{
			MosaicWallConfig project = MosaicWallConfig.Settings;

			if (MessageBox.Show("Are you sure?  This will clear all tiles + temp files and restart this mosaic from the beginning.",
				"Are you sure?", MessageBoxButton.YesNoCancel) == MessageBoxResult.Yes)
			{
				// Setting NONE first makes the placement and rendering threads stop at their next
				// mode check.
				project.RunMode = MosaicWallConfig.RUN_MODE_NONE;

				ClearMosaic();

				// Each folder is cleared only when its setting is not blank. A failed delete is
				// logged and does not stop the remaining folders from being cleared.
				if (!string.IsNullOrWhiteSpace(project.FinalTileFolder))
				{
					logs.LogMessage("Cleared: " + project.FinalTileFolder, null);
					if (!ClassIO.DeleteFiles(project.FinalTileFolder, "*.*"))
						logs.LogMessage("Error: some files not cleared.", null);
				}

				if (!string.IsNullOrWhiteSpace(project.PoolFolder))
				{
					logs.LogMessage("Cleared thumbs for: " + project.PoolFolder, null);
					// For the pool and drop folders, only the thumbs subfolders are emptied; that
					// subfolder is also where LoadTiles looks for colordb.xml. The photos
					// themselves are left in place.
					if (!ClassIO.DeleteFiles(System.IO.Path.Combine(project.PoolFolder, "thumbs"), "*.*"))
						logs.LogMessage("Error: some files not cleared.", null);
				}

				if (!string.IsNullOrWhiteSpace(project.FolderToWatch))
				{
					logs.LogMessage("Cleared thumbs for: " + project.FolderToWatch, null);
					if (!ClassIO.DeleteFiles(System.IO.Path.Combine(project.FolderToWatch, "thumbs"), "*.*"))
						logs.LogMessage("Error: some files not cleared.", null);
				}

				if (!string.IsNullOrWhiteSpace(project.MosaicVideoFolder))
				{
					logs.LogMessage("Cleared: " + project.MosaicVideoFolder, null);
					if (!ClassIO.DeleteFiles(project.MosaicVideoFolder, "*.*"))
						logs.LogMessage("Error: some files not cleared.", null);
				}

				if (!string.IsNullOrWhiteSpace(project.MosaicFrameFolder))
				{
					logs.LogMessage("Cleared: " + project.MosaicFrameFolder, null);
					if (!ClassIO.DeleteFiles(project.MosaicFrameFolder, "*.*"))
						logs.LogMessage("Error: some files not cleared.", null);
				}

				// Goes through SaveProject, which writes the project only when CheckSimpleSettings
				// passes.
				SaveProject();
                UserMessage("Mosaic cleared... run again to create.");
                buttonRun.Visibility = System.Windows.Visibility.Visible;
                buttonStop.Visibility = System.Windows.Visibility.Visible;
                runPanel.Visibility = System.Windows.Visibility.Collapsed;
                startPanel.Visibility = System.Windows.Visibility.Visible;
                homeControl.simpleSettings.Visibility = Visibility.Visible;
            }
		}

        /// <summary>
        /// Resets the model, the on-screen mosaic, the counter and both photo lists, unlocks the
        /// folder and name settings, and stops both watchers. It does not change the run mode, so
        /// callers set that themselves.
        /// </summary>
        public void ClearMosaic()
        {
            MosaicWallConfig.Settings.Mosaic.Clear();
            mosaicControl.Clear();

            logs.LogMessage("Event cleared.", null);

            numTilesPlaced = 0;
            poolPhotos.Clear();
            eventPhotos.Clear();

            settings.panelFolders.IsEnabled = true;
            settings.panelNames.IsEnabled = true;

            StopWatchingFiles();
        }

        /// <summary>
        /// Linear search for an exact, case-sensitive OriginalPath match. Callers pass lowercased
        /// paths, matching the lowercased OriginalPath that GetPhotoInfo and LoadFilesForFolder
        /// store, so "A.JPG" and "a.jpg" count as the same photo.
        /// </summary>
        public bool CheckIfPhotoExists(ConcurrentObservableCollection<ImageInfo> photoList, string filePath)
        {
            foreach (ImageInfo info in photoList)
            {
                if (info.OriginalPath == filePath)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Points the watchers at the configured folders and enables them. It returns false only
        /// when the drop folder cannot be validated, and in that case the pool watcher is not
        /// started here either.
        /// </summary>
        public bool StartWatchingFiles()
        {
            string watchPath = "";

            // Every file type raises events. Pool_Created filters by extension through
            // PhotoCreated, while Event_Created only wakes the placement loop, which filters
            // during its own scan.
            eventWatcher.Filter = "*.*";
            poolWatcher.Filter = "*.*";

            watchPath = MosaicWallConfig.Settings.FolderToWatch;

            if (!ClassIO.ValidatePath(watchPath, "Watch Folder", true))
            {
                MessageBox.Show("Could not create or open watch folder:\n" + watchPath);
                return false;
            }

            eventWatcher.Path = watchPath;
            eventWatcher.EnableRaisingEvents = true;

            // The pool folder is optional. If it cannot be validated, the user is only warned, the
            // pool is not watched and watching of the watch folder still starts.
            if (MosaicWallConfig.Settings.PoolFolder != "")
            {
                watchPath = MosaicWallConfig.Settings.PoolFolder;

                if (!ClassIO.ValidatePath(watchPath, "Pool Folder", true))
                {
                    MessageBox.Show("Could not create or open pool folder:\n" + watchPath);
                }
                else
                {
                    poolWatcher.Path = watchPath;
                    poolWatcher.EnableRaisingEvents = true;
                }
            }

            return true;
        }

        public void StopWatchingFiles()
        {
            eventWatcher.EnableRaisingEvents = false;
            poolWatcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Runs on a watcher thread and adds the new file to poolPhotos when it is a stable photo
        /// that is not already listed.
        /// </summary>
        void Pool_Created(object sender, FileSystemEventArgs e)
        {
            PhotoCreated(e.FullPath, poolPhotos);
        }

        /// <summary>
        /// Shared between the drop watcher and CreatePlacedTiles. The loop sets it true before
        /// waiting, and the watcher sets it false to cut that wait short.
        /// </summary>
        bool placeThreadSleeping = true;

        /// <summary>
        /// No file work happens here, because the placement loop rescans the whole drop folder once
        /// woken. A duplicate event only causes an extra scan, and a missed one delays pickup until
        /// the next 5 s rescan.
        /// </summary>
        void Event_Created(object sender, FileSystemEventArgs e)
        {
            placeThreadSleeping = false;
		}

        /// <summary>
        /// Compares against lowercase extensions that include the dot, so callers must lowercase
        /// first. ".JPG" only matches after ToLower, and ".bmp" or ".tif" are rejected.
        /// </summary>
        bool IsPhotoExtension(string ext)
        {
            if (ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".png")
                return true;

            return false;
        }

        /// <summary>
        /// Path.GetExtension returns an empty string for a name without an extension, and that name
        /// is then rejected.
        /// </summary>
        bool IsMediaSupported(string file)
        {
            string ext = Path.GetExtension(file).ToLower();

            return IsPhotoExtension(ext);
        }

        #endregion

        #region Color Map

        /// <summary>
        /// Adds one photo to photoList unless it is already listed, is not a supported image, or is
        /// not stable within the poll. It returns the new entry or null, and it logs any exception
        /// instead of throwing.
        /// </summary>
        ImageInfo PhotoCreated(string fileName, ConcurrentObservableCollection<ImageInfo> photoList)
        {
            ImageInfo retinfo = null;

            try
            {
                if (CheckIfPhotoExists(photoList, fileName.ToLower()))
                    return null;

                // The extension test comes first, so non-images are rejected without waiting on
                // the file. A file still being copied is skipped and not retried here;
                // LoadThumbsForFolder can add it during a later LoadTiles.
                if (!IsMediaSupported(fileName) || !ClassIO.PollForStableFile(fileName, 3))
                    return null;

                retinfo = GetPhotoInfo(fileName);

                if (retinfo != null)
                    photoList.Add(retinfo);

            }
            catch (Exception e)
            {
                logs.LogMessage("Photo created: " + e.Message, null);
            }

            return retinfo;
        }

        #endregion
        /// <summary>
        /// Returns the path of a copy of the tile's original photo, scaled to the tile size and
        /// tinted toward the target colours of its cell. It returns null when the tile is null or
        /// the photo cannot be read.
        /// </summary>
        public string CreateTintedTile(Mosaic m, MosaicTile tile)
        {
            if (tile == null)
                return null;

            string tintedFilename = null;
            Bitmap bmpTile = null;

            // Makes up to 5 attempts and sleeps 250 ms after each failure, including the last one,
            // so an unreadable photo costs about 1.25 s before the method gives up.
            for (int i = 0; i < 5 && bmpTile == null; i++)
            {
                try
                {
                    // Bitmap(Image, int, int) draws into a new bitmap. Disposing tmp therefore
                    // releases the file lock on the original while bmpTile stays usable.
                    using (Bitmap tmp = new Bitmap(tile.OriginalPath))
                    {
                        bmpTile = new Bitmap(tmp, MosaicWallConfig.Settings.MaxTileWidth, MosaicWallConfig.Settings.MaxTileHeight);
                    }
                }
                catch (Exception e)
                {
                    logs.LogMessage("Exception reading tile: " + e.Message, null);
                }

                if (bmpTile == null)
                    Thread.Sleep(250);
            }

            if (bmpTile == null)
                return null;

            using (bmpTile)
            {
                // Grab the target color and tint the image
                if (MosaicWallConfig.Settings.UseQuadTinting)
                {
                    // average quadrants so image is blended better
                    int curCol = tile.Col * 2;
                    int curRow = tile.Row * 2;

                    // The colour map holds a 2 × 2 block per tile and is indexed [column, row].
                    // The tile at Row 3, Col 5 reads [10,6], [11,6], [10,7] and [11,7] as its four
                    // quadrants.
                    ImageUtil.HLSRGB hslTL = MosaicWallConfig.Settings.Mosaic.ColorMap[curCol, curRow].hsl;
                    ImageUtil.HLSRGB hslTR = MosaicWallConfig.Settings.Mosaic.ColorMap[curCol + 1, curRow].hsl;
                    ImageUtil.HLSRGB hslBL = MosaicWallConfig.Settings.Mosaic.ColorMap[curCol, curRow + 1].hsl;
                    ImageUtil.HLSRGB hslBR = MosaicWallConfig.Settings.Mosaic.ColorMap[curCol + 1, curRow + 1].hsl;

                    ImageUtil.QuadTint(bmpTile, hslTL, hslTR, hslBL, hslBR);
                }
                else
                {
                    // single index for overall cell
                    System.Windows.Media.Color targetColor = m.GetTileTargetColor(tile);
                    // Only the RGB bytes of the target colour are used; its alpha is ignored.
                    ImageUtil.Tint(bmpTile, targetColor.R, targetColor.G, targetColor.B);
                }

                // Save the file.
                tintedFilename = Path.Combine(MosaicWallConfig.Settings.ColorOverlayFolder,
                    m.SourceTileRoot + "_tinted_" + tile.Row + "_" + tile.Col + ".jpg");

                // The saved JPEG is tagged at 96 dpi whatever the source resolution was.
                bmpTile.SetResolution(96, 96);
                bmpTile.Save(tintedFilename, ImageFormat.Jpeg);
            }

            return tintedFilename;
        }

        /// <summary>
        /// Renders the tile at zero-based grid column x and row y. It returns true only when it
        /// made a new final image. It returns false when the photo is missing or unstable, when the
        /// tile was already rendered, or when an exception was logged.
        /// </summary>
        public bool CreateFinalTile(int x, int y)
        {
            try
            {
                Mosaic m = MosaicWallConfig.Settings.Mosaic;
                MosaicWallConfig config = MosaicWallConfig.Settings;

                // Tiles are stored row by row: on a grid 20 tiles wide, x = 3 and y = 2 give index
                // 43, which is labelled "R3 C4".
                int idx = x + (y * m.NumTilesX);
                MosaicTile tstTile = m.Tiles[idx];

                int row = y + 1;
                int col = x + 1;

                // This per-cell file in ColorOverlayFolder is named with the zero-based y first
                // and then x: SourceTileRoot followed by _2_3.jpg for the example above.
                string curFile = Path.Combine(MosaicWallConfig.Settings.ColorOverlayFolder,
                    m.SourceTileRoot + "_" + y + "_" + x + ".jpg");

                string textOverlay = "R" + row + " C" + col;

                // CreateFinalTiles uses the same File.Exists test to advance past a cell whose
                // original is gone, so that cell is left without a final image.
                if (!File.Exists(tstTile.OriginalPath))
                {
                    logs.LogMessage("Tile " + tstTile.OriginalPath + " does not exist yet", null);
                    return false;
                }

                // This poll is given 10, while PhotoCreated uses 3. An unstable photo returns
                // false here and is tried again on the next sweep.
                if (!ClassIO.PollForStableFile(tstTile.OriginalPath, 10))
                {
                    logs.LogMessage("Tile " + tstTile.OriginalPath + " did not stabilize", null);
                    return false;
                }

                // An empty ImagePath means the tile has not been rendered yet. Setting ImagePath
                // below is what marks the tile as done for CreateFinalTiles.
                if (string.IsNullOrEmpty(tstTile.ImagePath))
                {
                    string niceName = "ROW_" + row + "_COL_" + col;
                    string destFile = Path.Combine(config.FinalTileFolder, niceName + ".jpg");
                    // The tinted copy is made before the UI work, so the tinting and its retries
                    // run on this worker thread. It is null if the photo could not be read.
                    string tintedFile = CreateTintedTile(m, tstTile);

                    // 1. Create the original image
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Dispatcher.Invoke blocks this worker until the UI thread finishes, so
                        // destFile exists before the copies below are made. This lookup reads the
                        // same 2 × 2 colour-map block as CreateTintedTile, taking RGB colours
                        // instead of HLS values.
                        int mapX = tstTile.Col * 2;
                        int mapY = tstTile.Row * 2;

                        System.Windows.Media.Color colTL = MosaicWallConfig.Settings.Mosaic.ColorMap[mapX, mapY].color;
                        System.Windows.Media.Color colTR = MosaicWallConfig.Settings.Mosaic.ColorMap[mapX + 1, mapY].color;
                        System.Windows.Media.Color colBL = MosaicWallConfig.Settings.Mosaic.ColorMap[mapX, mapY + 1].color;
                        System.Windows.Media.Color colBR = MosaicWallConfig.Settings.Mosaic.ColorMap[mapX + 1, mapY + 1].color;

                        // Passes ProcessTile the ColorOverlayFolder file for this cell, the tinted
                        // copy, the four quadrant colours, the "R3 C4" label and the configured
                        // opacities, tile size and font size. ProcessTile writes destFile.
                        Mosaic.ProcessTile(curFile, config.TargetOpacity, destFile, textOverlay, config.TextOverlayOpacity,
                            config.MaxTileWidth, config.MaxTileHeight,
                            0, 90,
                            tintedFile, config.OverlayOpacity,
                            colTL, colTR, colBL, colBR, 
                            config.ColorOverlayOpacity, 
                            config.TextOverlayFontSize);

                        // Setting ImagePath marks the tile as rendered and lets CreateFinalTiles
                        // move on to the next PlaceOrder.
                        tstTile.ImagePath = destFile;
                        mosaicControl.SwapInNewTile(tstTile);
                        m.UpdateTile(x, y);

                        // With frames enabled, a snapshot of the whole mosaic is saved after every
                        // tile, for example mosaic_frame_r_3_c_4.png.
                        if (config.UseMosaicFrame)
                        {
                            string destFileFrame = Path.Combine(config.MosaicFrameFolder, "mosaic_frame_r_" + row + "_c_" + col + ".png");
                            m.SaveMosaicImage(destFileFrame);
                        }

                        // Marked as displayed so that the branch for already-rendered tiles does
                        // not refresh it again.
                        tstTile.displayUpdated = true;
                        logs.LogMessage("Created tile " + textOverlay + " using " + tstTile.OriginalPath + " # uses: " + tstTile.ImageInfo.TimesUsed, null);

                        // Counted for every rendered tile, whether or not printing is enabled.
                        m.NumTilesPrinted++;

                        // Printing runs here on the UI thread. The first print may open the print
                        // dialog while this worker waits inside Invoke.
                        if (MosaicWallConfig.Settings.UsePrinter)
                        {
                            PrintTile(tstTile.ImagePath);
                        }
                    }));

                    Thread.Sleep(10);

                    // create the video tile (filename + video folder)
                    if (MosaicWallConfig.Settings.UseMosaicVideo)
                    {
                        // File.Copy without overwrite throws when the target already exists, so
                        // existing targets are deleted first. The video folder gets the final tile
                        // and the untouched original side by side, as ROW_3_COL_4.jpg and
                        // ROW_3_COL_4_original.jpg.
                        string mosaicVideoFileName = Path.Combine(MosaicWallConfig.Settings.MosaicVideoFolder, niceName + ".jpg");

                        if (File.Exists(mosaicVideoFileName))
                            File.Delete(mosaicVideoFileName);

                        File.Copy(destFile, mosaicVideoFileName);

                        string originalVideoFileName = Path.Combine(MosaicWallConfig.Settings.MosaicVideoFolder, niceName + "_original.jpg");

                        if (File.Exists(originalVideoFileName))
                            File.Delete(originalVideoFileName);

                        File.Copy(tstTile.OriginalPath, originalVideoFileName);
                    }

                    return true;
                }
                else
                {
                    // if we're loading a project, it doesn't display until we click on it or add a new photo
                    if (!tstTile.displayUpdated)
                    {
                        // For a tile that already has ImagePath, only the display is refreshed,
                        // once per run of CreateFinalTiles. The method then falls through and
                        // returns false.
                        tstTile.displayUpdated = true;

                        Dispatcher.Invoke(new Action(() =>
                        {
                            m.UpdateTile(x, y);
                        }));
                    }
                }
            }
            catch (Exception e)
            {
                // When the exception happens before ImagePath is set, the cell keeps no final
                // image and is tried again on the next sweep.
                logs.LogMessage("Exception in CreateFinalTile: " + e.Message, null);
            }

            return false;
        }

        /// <summary>
        /// Runs on the UI thread and blocks the caller until it finishes. It marks the run
        /// complete, stops watching, writes the full-size mosaic image and saves, then swaps the
        /// start controls for the run panel.
        /// </summary>
        public void MosaicCompleted()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // Setting COMPLETE ends the while loop in CreateFinalTiles and makes SaveProject
                // skip its "saved" message.
                MosaicWallConfig.Settings.RunMode = MosaicWallConfig.RUN_MODE_COMPLETE;
                StopWatchingFiles();

                // The full-size image is written to EventFolder as ConfigName_fullsize.jpg, and
                // any earlier copy is deleted first. A failure is logged, and the run is still
                // marked complete.
                string mosaicFullSizeFile = Path.Combine(MosaicWallConfig.Settings.EventFolder, MosaicWallConfig.Settings.ConfigName + "_fullsize.jpg");

                try
                {
                    UserMessage("Mosaic Filled. Creating final image...");

                    if (File.Exists(mosaicFullSizeFile))
                        File.Delete(mosaicFullSizeFile);

                    MosaicWallConfig.Settings.Mosaic.UpdateVisual();
                    MosaicWallConfig.Settings.Mosaic.SaveMosaicImage(mosaicFullSizeFile);
                }
                catch (Exception saveVisEx)
                {
                    logs.LogMessage("Error creating fullsize image: " + saveVisEx.Message, null);
                }

                UserMessage("Mosaic Complete!");
                SaveProject();

                buttonRun.Visibility = System.Windows.Visibility.Collapsed;
                buttonStop.Visibility = System.Windows.Visibility.Collapsed;

                runPanel.Visibility = System.Windows.Visibility.Visible;
                startPanel.Visibility = System.Windows.Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Starts CreatePlacedTiles on a background thread, which does not keep the process alive
        /// after the window closes.
        /// </summary>
        public void CreatePlacedTilesAsync()
        {
            new Thread(new ThreadStart(CreatePlacedTiles))
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Placement loop. It repeatedly rescans the drop folder and, for each photo not yet in a
        /// tile, builds a thumbnail and average colour and asks the mosaic to place it. It then
        /// waits for a new file or for 5 s.
        /// </summary>
        public void CreatePlacedTiles()
        {
            Mosaic m = MosaicWallConfig.Settings.Mosaic;
            MosaicWallConfig p = MosaicWallConfig.Settings;

            // 500 waits of 10 ms each.
            int maxSleeps = 500;

            int totalTiles = p.NumTilesY * p.NumTilesX;

            // The loop also ends once PlaceOrder reaches the tile count, for example 300 on a 20 ×
            // 15 grid, since there are no free cells left. The run mode is read from the current
            // project, so Stop, Clear, New and Load all end this thread before the next Run starts
            // another.
            while (MosaicWallConfig.Settings.RunMode != MosaicWallConfig.RUN_MODE_COMPLETE &&
                MosaicWallConfig.Settings.RunMode != MosaicWallConfig.RUN_MODE_FROM_POOL &&
                MosaicWallConfig.Settings.RunMode != MosaicWallConfig.RUN_MODE_NONE &&
                p.PlaceOrder < totalTiles)
            {
                // Only new files get path-only entries and existing entries are kept, so each pass
                // walks every known photo.
                LoadFilesForFolder(eventPhotos, p.FolderToWatch.ToLower());
                
                try
                {
                    foreach (ImageInfo ii in eventPhotos)
                    {
                        // A photo counts as placed when some tile's ImageInfo has an OriginalPath
                        // equal to ii.Path. A photo that is still unplaced is thumbnailed again on
                        // every pass until placement succeeds.
                        MosaicTile tstTile = m.Tiles.Where(t => t.ImageInfo != null && t.ImageInfo.OriginalPath == ii.Path).FirstOrDefault();

                        if (tstTile == null)
                        {
                            ImageInfo imgInfo = null;

                            // wait for file
                            if (ClassIO.PollForStableFile(ii.Path, 3))
                            {
                                // The thumbnail is made at the tile size. An empty ThumbImage
                                // means it failed, and imgInfo then stays null.
                                Photo ph = new Photo();

                                ph.FullPath = ii.Path;

                                ph.GetThumbnail(MosaicWallConfig.Settings.MaxTileWidth, MosaicWallConfig.Settings.MaxTileHeight, true, 0);

                                if (ph.ThumbImage != "")
                                {
                                    using (Bitmap bmp = new Bitmap(ph.ThumbImage))
                                    {
                                        imgInfo = ImageProcessing.ImageProcessing.GetAverageColor(bmp, ph.ThumbImage.ToLower());
                                        // OriginalPath is set to ii.Path, the value the tile
                                        // lookup above compares against. Once a tile holds this
                                        // ImageInfo, the photo is skipped on later passes.
                                        imgInfo.OriginalPath = ii.Path;
                                    }
                                }
                            }

                            // The mode is checked again for each photo, so Stop or Clear halts
                            // placement in the middle of a pass. A photo skipped here is picked up
                            // on a later pass.
                            if (MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_NORMAL && imgInfo != null)
                            {
                                UserMessage("Placing " + System.IO.Path.GetFileNameWithoutExtension(imgInfo.OriginalPath) + " into the Mosaic...");

                                // A null result is only logged; the photo stays unplaced and is
                                // tried again on the next pass.
                                tstTile = MosaicWallConfig.Settings.Mosaic.PlaceImageInMosaic(imgInfo);

                                if (tstTile != null)
                                {
                                    numTilesPlaced++;
                                    logs.LogMessage("Placed tile #" + numTilesPlaced + " into (R" + tstTile.Row + " C" + tstTile.Col + ") " + tstTile.ImagePath, null);
                                }
                                else
                                    logs.LogMessage("Could not place " + ii.OriginalPath, null);

                                // needed to ensure we actually have unique images placed in the mosaic
                                Thread.Sleep(3);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The pass is tried again after the wait below.
                    logs.LogMessage("Exception placing photos: " + e.Message, null);
                }

                // scan for more images periodically
                int count = 0;

                // A Created event that arrived during the scan above is overwritten here, so that
                // file waits for the next scan.
                placeThreadSleeping = true;

                // Waits up to 500 × 10 ms = 5 s before rescanning. Event_Created clears
                // placeThreadSleeping, which ends the wait early when a file lands in the drop
                // folder. Leaving the normal run mode ends it too, so the thread is gone before the
                // next Run starts another.
                while (placeThreadSleeping && count < maxSleeps && MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_NORMAL)
                {
                    count++;
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Rendering loop. It sweeps the grid over and over and renders placed tiles strictly in
        /// PlaceOrder sequence. After a sweep that produced a tile it saves the project, and it
        /// calls MosaicCompleted once every cell has been handled.
        /// </summary>
        public void CreateFinalTiles()
        {
            Mosaic m = MosaicWallConfig.Settings.Mosaic;
            MosaicWallConfig p = MosaicWallConfig.Settings;

            // The mosaic visual is built at the full photo size before any tile is rendered into
            // it.
            m.CreateVisual(p.MaxPhotoWidth, p.MaxPhotoHeight);
            
            // set all images to require update, so when loading projects we can visual show image in image grid
            foreach (MosaicTile tile in m.Tiles)
            {
                tile.displayUpdated = false;
            }

            // The PlaceOrder value of the next tile to render; it only ever moves forward.
            int tileCounter = 0;

            // p is the settings object captured at the start. The mode checks inside the sweep
            // read MosaicWallConfig.Settings instead, so a New that replaces the settings still
            // ends this loop through the NONE check.
            while (p.RunMode != MosaicWallConfig.RUN_MODE_COMPLETE)
            {
                bool updateMosaic = false;

                // go through each tile on the mosaic image
                for (int x = 0; x < m.NumTilesX; x++)
                {
                    for (int y = 0; y < m.NumTilesY; y++)
                    {
                        // The sweep goes column by column (x outer), so grid order does not match
                        // PlaceOrder. If PlaceOrder 0 is at (3,2) and PlaceOrder 1 is at (1,0),
                        // one sweep renders (3,2) and the next sweep picks up (1,0).
                        int idx = x + y * m.NumTilesX;
                        MosaicTile tstTile = m.Tiles[idx];

                        if (tstTile != null && tstTile.ImageInfo != null)
                        {
                            // Only the tile whose PlaceOrder equals tileCounter is handled; all
                            // other tiles wait, even if their photo is ready.
                            if (tileCounter == tstTile.PlaceOrder)
                            {
                                if (CreateFinalTile(x, y))
                                {
                                    updateMosaic = true;
                                }

                                // Advances once the tile has its rendered image, made now or
                                // already finished in a loaded project (CreateFinalTile returns
                                // false for those). A photo not yet stable, or a render that
                                // failed, is tried again on the next sweep; a photo no longer on
                                // disk is passed over.
                                if (!string.IsNullOrEmpty(tstTile.ImagePath) || !File.Exists(tstTile.OriginalPath))
                                    tileCounter++;
                            }

                            // Sleep(0) yields the processor between placed cells. Apart from that,
                            // the sweep runs with no delay, even when nothing is ready.
                            Thread.Sleep(0);
                        }

                        // Stop (FROM_POOL), Clear or New (NONE) end the thread at the next cell.
                        if (MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_FROM_POOL ||
                            MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_NONE)
                        {
                            return;
                        }
                    }
                }

                Thread.Sleep(0);

                // Example: on a 20 × 15 grid, completion needs tileCounter to reach 300.
                // MosaicCompleted sets COMPLETE synchronously, so the while condition fails after
                // this pass, but a pending save still runs first.
                if (tileCounter == (m.NumTilesX * m.NumTilesY))
                {
                    MosaicCompleted();
                }

                if (updateMosaic)
                    SaveProject();
            }
        }

        /// <summary>
        /// Starts CreateFinalTiles on a background thread, like CreatePlacedTilesAsync.
        /// </summary>
        public void CreateFinalTilesAsync()
        {
		  new Thread(new ThreadStart(CreateFinalTiles))
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Adds a full entry, with thumbnail and colours from GetPhotoInfo, for each photo file in
        /// the folder that is not already in photoList. Because this is slow, it stops as soon as
        /// the run mode becomes NONE, and a file that fails is logged and skipped.
        /// </summary>
        public void LoadThumbsForFolder(ConcurrentObservableCollection<ImageInfo> photoList, string folder, int rotation)
        {
            if (!Directory.Exists(folder))
            {
                logs.LogMessage(folder + " doesn't exist", null);
                return;
            }

            logs.LogMessage("Loading thumbs for folder: " + folder, null);

            foreach (string file in Directory.GetFiles(folder))
            {
                if (MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_NONE)
                {
                    logs.LogMessage("Cannot load thumbs, app not in running mode: " + folder, null);
                    return;
                }

                // The lowercased path is compared because the stored OriginalPath values are
                // lowercase.
                if (!CheckIfPhotoExists(photoList, file.ToLower()))
                {
                    string ext = Path.GetExtension(file).ToLower();

                    if (IsPhotoExtension(ext))
                    {
                        try
                        {
                            ImageInfo curInfo = GetPhotoInfo(file);

                            if (curInfo != null)
                            {
                                photoList.Add(curInfo);
                            }
                        }
                        catch (Exception)
                        {
                            // if directory was cleared while starting up, or file doesn't exist anymore, ignore
                            logs.LogMessage("Cannot load thumb: " + Path.GetFileName(file), null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The photo's thumbnail and the average colours of its quadrants; null when no thumbnail
        /// could be made.
        /// </summary>
        ImageInfo GetPhotoInfo(string file)
        {
            ImageInfo curInfo = null;

            Photo ph = new Photo();
            ph.FullPath = file;
            // The file's last write time is recorded on the photo before the thumbnail is made.
            ph.FileTimeStamp = File.GetLastWriteTime(file);
            ph.GetThumbnail(MosaicWallConfig.Settings.MaxTileWidth, MosaicWallConfig.Settings.MaxTileHeight, true, 0);

            if (ph.ThumbImage != "")
            {
                using (Bitmap bmp = new Bitmap(ph.ThumbImage))
                {
                    curInfo = ImageProcessing.ImageProcessing.GetAverageColor(bmp, ph.ThumbImage.ToLower());
                    // OriginalPath is stored lowercased so that CheckIfPhotoExists matches the
                    // lowercased paths callers pass.
                    curInfo.OriginalPath = ph.FullPath.ToLower();
                }
            }

            return curInfo;
        }

        /// <summary>
        /// Adds cheap path-only entries for listed-for-the-first-time photo files larger than 1024
        /// bytes. No thumbnail or colour is computed here; CreatePlacedTiles does that later. It
        /// stops when the run mode becomes NONE.
        /// </summary>
        public void LoadFilesForFolder(ConcurrentObservableCollection<ImageInfo> photoList, string folder)
        {
            if (!Directory.Exists(folder))
            {
                logs.LogMessage(folder + " doesn't exist", null);
                return;
            }

            logs.LogMessage("Loading files for folder: " + folder, null);

            foreach (string file in Directory.GetFiles(folder))
            {
				if (MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_NONE)
				{
					logs.LogMessage("Cannot load files, app not in running mode: " + folder, null);
					return;
				}

				if (!CheckIfPhotoExists(photoList, file.ToLower()))
                {
                    string ext = Path.GetExtension(file).ToLower();

                    if (IsPhotoExtension(ext))
                    {
                        try
                        {
                            // Both the constructor argument and OriginalPath are lowercased,
                            // matching the lowercase paths that CheckIfPhotoExists compares.
                            ImageInfo curInfo = new ImageInfo(file.ToLower()) { OriginalPath = file.ToLower() };

                            // Reading that shares only reading throws while another process is
                            // still writing the file, while read-only files open. The catch
                            // below logs it, and the file is tried again on the next scan. Files
                            // of 1024 bytes or less are skipped until they grow.
                            using (System.IO.FileStream thumbFile = System.IO.File.Open(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                            {
                                if (thumbFile.CanRead && thumbFile.Length > 1024)
                                {
                                    photoList.Add(curInfo);
                                }
                            }


                        }
                        catch (Exception)
                        {
                            // if directory was cleared while starting up, or file doesn't exist anymore, ignore
                            logs.LogMessage("Waiting to load file: " + Path.GetFileName(file), null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads cached colour profiles before a run. In normal mode the drop folder's colordb.xml
        /// replaces eventPhotos; then the pool cache replaces poolPhotos, new pool photos are added
        /// and the pool cache is rewritten.
        /// </summary>
        public void LoadTiles()
        {
            MosaicWallConfig config = MosaicWallConfig.Settings;

            // Only a normal run loads anything; RunNormal sets that mode before it calls this
            // method.
            if (config.RunMode == MosaicWallConfig.RUN_MODE_NONE || config.RunMode == MosaicWallConfig.RUN_MODE_FROM_POOL)
                return;

            #region Start with WATCH path, we load these images first
            if (MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_NORMAL)
            {
				logs.LogMessage("Loading watch folder color profiles ", null);

				string cDBFile = Path.Combine(config.FolderToWatch, "thumbs", "colordb.xml");

                if (File.Exists(cDBFile))
                {
                    ConcurrentObservableCollection<ImageInfo> obj = ClassIO.ReadClassFile(cDBFile, typeof(ConcurrentObservableCollection<ImageInfo>)) as ConcurrentObservableCollection<ImageInfo>;

                    if (obj != null)
                    {
                        // The cached collection replaces the field rather than merging into it, so
                        // earlier entries in eventPhotos are dropped.
                        eventPhotos = obj;
                    }
                }
            }
            #endregion

            #region Pool folder, slower to load, so we do this last

            // Checked again because Stop or Clear may have changed the mode on the UI thread while
            // the first cache was being read.
            if (MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_NONE ||
                MosaicWallConfig.Settings.RunMode == MosaicWallConfig.RUN_MODE_FROM_POOL)
                return;

            if (config.PoolFolder.Trim() != "")
            {
				logs.LogMessage("Loading pool folder color profiles ", null);

				string cDBFile = Path.Combine(config.PoolFolder, "thumbs", "colordb.xml");

                 if (File.Exists(cDBFile))
                {
                    ConcurrentObservableCollection<ImageInfo> obj = ClassIO.ReadClassFile(cDBFile, typeof(ConcurrentObservableCollection<ImageInfo>)) as ConcurrentObservableCollection<ImageInfo>;

                    if (obj != null)
                    {
                        poolPhotos = obj;
                    }
                }

				// Files the cache already listed are skipped by path, so only new pool photos get
				// thumbnails here.
				LoadThumbsForFolder(poolPhotos, config.PoolFolder.ToLower(), 0);
                
				if (poolPhotos.Count > 0)
				{
					// The cache is written even when cDBFile did not exist before, and it is
					// skipped only when the pool is empty.
					ClassIO.WriteClassFile(cDBFile, poolPhotos, typeof(ConcurrentObservableCollection<ImageInfo>));
				}
			}
            #endregion
        }

        #region Window

        /// <summary>
        /// Closing the window saves the project, as long as the settings pass CheckSimpleSettings.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveProject();
        }

        #endregion

        #region Mosaic Manipulation

        /// <summary>
        /// Builds the colour maps for a fresh mosaic. It acts only in NONE mode, so a stopped or
        /// loaded project keeps its existing maps when Run is pressed again.
        /// </summary>
        public void CreateColorMap()
        {
            MosaicWallConfig config = MosaicWallConfig.Settings;

            if (config.RunMode == MosaicWallConfig.RUN_MODE_NONE)
            {
                UserMessage("Creating color map...");

                // A copy of MosaicInputImage, sized by MaxPhotoWidth and MaxPhotoHeight, is
                // written to EventFolder as ConfigName.jpg, replacing any earlier copy. That file
                // becomes the mosaic's InputImage.
                string mosaicFilename = Path.Combine(config.EventFolder, config.ConfigName + ".jpg");

                if (File.Exists(mosaicFilename))
                    File.Delete(mosaicFilename);

                // ProcessImage runs on the UI thread through a blocking Invoke, so the file exists
                // before CreateMaps reads it.
                Dispatcher.Invoke(new Action(() => {
                    ImageHelper.ProcessImage(config.MosaicInputImage, 
                        mosaicFilename, config.MaxPhotoWidth, config.MaxPhotoHeight, 0, 100, false, null, "");
                }));
             
                config.Mosaic.InputImage = mosaicFilename;
                
                // The maps are built for NumTilesX × NumTilesY tiles of MaxTileWidth ×
                // MaxTileHeight. If building fails, the user is told and the method returns.
                if (!config.Mosaic.CreateMaps(config.ColorOverlayFolder, config.MaxPhotoWidth, config.MaxPhotoHeight, config.MaxTileWidth, config.MaxTileHeight, config.NumTilesX, config.NumTilesY))
                {
                    UserMessage("Could not create map from target file: " + config.MosaicInputImage);
                    return;
                }
            }
        }
        #endregion

        #region Main Mosaic Run Function

        /// <summary>
        /// Validates the home-page settings and returns false at the first failure, after telling
        /// the user and checking the home button. Run uses it, and so does every call to
        /// SaveProject.
        /// </summary>
        public bool CheckSimpleSettings()
        {
			// Directory.Exists is false for a null or empty path. A blank EventFolder therefore
			// fails here with the "Project Folder" message, before the blank-field check below.
			if (!Directory.Exists(MosaicWallConfig.Settings.EventFolder))
			{
				MessageBox.Show("Can not find Project Folder!");
				toolPicker.buttonHome.IsChecked = true;
				return false;
			}

			if (string.IsNullOrWhiteSpace(MosaicWallConfig.Settings.MosaicName) ||
                string.IsNullOrWhiteSpace(MosaicWallConfig.Settings.EventFolder) ||
                MosaicWallConfig.Settings.MosaicWidth == 0 ||
                MosaicWallConfig.Settings.MosaicHeight == 0)
            {
                MessageBox.Show("Make sure all settings on the home page are set.");
                toolPicker.buttonHome.IsChecked = true;
                return false;
            }

            // Width and height must both be even: 800 × 600 passes, and 801 × 600 fails.
            if (MosaicWallConfig.Settings.MosaicWidth % 2 != 0 || MosaicWallConfig.Settings.MosaicHeight % 2 != 0)
            {
                MessageBox.Show("Mosaic height and width must be even.");
                toolPicker.buttonHome.IsChecked = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Run setup on a background thread, in a fixed order. The colour map is built while the
        /// mode is still NONE. The mode is then set to NORMAL so that LoadTiles and the two loops
        /// do not return at once. The watchers start before the loops.
        /// </summary>
        public void RunNormal()
        {
            MosaicWallConfig config = MosaicWallConfig.Settings;

            // InInit stays true for all of setup and is cleared at the end.
            MosaicWallConfig.InInit = true;

            CreateColorMap();

            config.RunMode = MosaicWallConfig.RUN_MODE_NORMAL;

            UserMessage("Creating Mosaic...");

            mosaicControl.LoadThumbs();

            UserMessage("Loading Pool...");

            LoadTiles();

            UserMessage("Watching for event photos...");

            StartWatchingFiles();

            // Both loops run at the same time: placement assigns cells, and rendering follows
            // behind in PlaceOrder sequence.
            CreatePlacedTilesAsync();

            CreateFinalTilesAsync();

            SaveProject();

            MosaicWallConfig.InInit = false;
        }

        /// <summary>
        /// UI-thread half of Run. It switches to the run panel and home page, records the start
        /// time and creates the folders and grid. It then starts RunNormal on a background thread.
        /// </summary>
        public void RunNormalAsync()
        {
            startPanel.Visibility = System.Windows.Visibility.Collapsed;
            // Hidden rather than collapsed, so the control keeps its layout space while the run
            // starts.
            mosaicControl.Visibility = System.Windows.Visibility.Hidden;

            // secondary mode of operation
            runPanel.Visibility = System.Windows.Visibility.Visible;

            homeControl.simpleSettings.Visibility = System.Windows.Visibility.Collapsed;
            toolPicker.buttonHome.IsChecked = true;

            MosaicWallConfig.Settings.EventStartTime = DateTime.Now;

            // Runs before the thread starts, so every output folder and grid.png exist before any
            // tile is written.
            AutoCreateFolders();

            new Thread(new ThreadStart(RunNormal))
            {
                IsBackground = true
            }.Start();
        }
        #endregion        
        
        #region Buttons

        /// <summary>
        /// Run is refused unless CheckSimpleSettings passes.
        /// </summary>
        private void ButtonRun_Click(object sender, RoutedEventArgs e)
        {
            if (CheckSimpleSettings())
            {
                RunNormalAsync();
            }
        }

        /// <summary>
        /// Creates every configured output folder that is missing and then rebuilds grid.png. If
        /// EventFolder itself is missing, it only shows a message and does nothing else.
        /// </summary>
        public void AutoCreateFolders()
        {
            MosaicWallConfig config = MosaicWallConfig.Settings;

            string eventPath = config.EventFolder;

			if (!Directory.Exists(eventPath))
			{
                MessageBox.Show("Event folder does not exist:\n\n" + eventPath);
                return;
			}

            CreateFolder(config.FinalTileFolder);
            CreateFolder(config.FolderToWatch);
            CreateFolder(config.MosaicFrameFolder);
            CreateFolder(config.PoolFolder);
            CreateFolder(config.MosaicVideoFolder);
            CreateFolder(config.ColorOverlayFolder);

            CreateGrid();
        }

        /// <summary>
        /// Rebuilds EventFolder/grid.png from the mosaic at the full photo size. Any failure is
        /// logged, not thrown.
        /// </summary>
        public void CreateGrid()
        {
            try
            {
                Mosaic m = MosaicWallConfig.Settings.Mosaic;
                MosaicWallConfig p = MosaicWallConfig.Settings;

                // create the grid.png
                string filename = Path.Combine(p.EventFolder, "grid.png");

                if (File.Exists(filename))
                    File.Delete(filename);

                m.CreateGrid(filename, p.MaxPhotoWidth, p.MaxPhotoHeight);
            }
            catch (Exception ex)
            {
                logs.LogMessage("Problem creating grid image: "+ex.Message, null);
            }
        }

        /// <summary>
        /// Blank names are ignored and existing folders are left as they are.
        /// </summary>
        public void CreateFolder(string folder)
        {
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }
        
        #endregion

        #region Internal Functions

        /// <summary>
        /// Shows a status line on the home page and logs it. Invoke lets background threads call
        /// this method and blocks them until the UI thread has shown the message.
        /// </summary>
        public void UserMessage(string msg)
        {
			Dispatcher.Invoke(new Action(() =>
			{
				homeControl.textLoading.Text = msg;

				logs.LogMessage(msg, null);
			}));
        }

        /// <summary>
        /// Only brings the home page forward.
        /// </summary>
        private void ButtonRunFromPool_Click(object sender, RoutedEventArgs e)
        {
            toolPicker.buttonHome.IsChecked = true;
        }

        /// <summary>
        /// Swaps the visible page for the tool picker's choice and always reports the selection as
        /// handled. An unknown value leaves every page hidden while curControl keeps its old value.
        /// </summary>
        private bool ToolPicker_SelectionMadeHandler(int selection)
        {
            // The current page is hidden first. TOOLPICKER_CLOSE shuts the app down and leaves no
            // page shown.
            curControl.Visibility = Visibility.Collapsed;

            switch  (selection)
            {
                // settings page
                case ToolPickerControl.TOOLPICKER_SETTINGS:
                    curControl = settings;
                    curControl.Visibility = Visibility.Visible;
                    break;
                // home page
                case ToolPickerControl.TOOLPICKER_HOME:
                    curControl = homeControl;
                    curControl.Visibility = Visibility.Visible;
                    break;
                // logs
                case ToolPickerControl.TOOLPICKER_LOGS:
                    curControl = logs;
                    curControl.Visibility = Visibility.Visible;
                    break;
                // mosaic
                case ToolPickerControl.TOOLPICKER_EXPLORE:
                    // The mosaic page is shown by its own fade-in rather than by setting
                    // Visibility here.
                    curControl = mosaicControl;
                    mosaicControl.FadeIn();
                    break;
                case ToolPickerControl.TOOLPICKER_CLOSE:
                    Application.Current.Shutdown();
                    break;
            }

            // Updated even for CLOSE and for unknown values.
            curSelection = selection;
            return true;
        }

        /// <summary>
        /// Stop makes both run loops exit, stops the watchers and saves the project, so Run can
        /// later resume from the saved state.
        /// </summary>
        private void buttonStop_Click(object sender, RoutedEventArgs e)
        {
            homeControl.simpleSettings.Visibility = Visibility.Visible;
            runPanel.Visibility = System.Windows.Visibility.Collapsed;

            // Because the mode is no longer NONE, the next Run skips CreateColorMap and keeps the
            // existing maps.
            MosaicWallConfig.Settings.RunMode = MosaicWallConfig.RUN_MODE_FROM_POOL;
        
            startPanel.Visibility = System.Windows.Visibility.Visible;

            StopWatchingFiles();

            SaveProject();
        }

        /// <summary>
        /// Opens the drop folder in Explorer, passing the folder path twice.
        /// </summary>
        private void ButtonOpenDrop_Click(object sender, RoutedEventArgs e)
        {
            string dropFolder = MosaicWallConfig.Settings.FolderToWatch;
            ProcessUtil.LaunchUserShell("explorer.exe", dropFolder, dropFolder);
        }
            
        /// <summary>
        /// Rebinds the settings page and the home-page settings to the current
        /// MosaicWallConfig.Settings. This is needed whenever that object is replaced, as New and
        /// Load do.
        /// </summary>
        private void ResetSettings()
        {
            MosaicWallConfig config = MosaicWallConfig.Settings;

            settings.DataContext = config;
            homeControl.simpleSettings.DataContext = config;
        }

        /// <summary>
        /// Saves the project, shows Run and makes sure the folders and grid exist.
        /// </summary>
        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            SaveProject();
            buttonRun.Visibility = System.Windows.Visibility.Visible;
            AutoCreateFolders();
        }

        /// <summary>
        /// Saves to EventFolder/ConfigName.mw_proj, for example MyWall.mw_proj. Nothing is written
        /// if CheckSimpleSettings fails, and the success message is left out once the mosaic is
        /// complete.
        /// </summary>
        private void SaveProject()
        {
            if (CheckSimpleSettings())
            {
                string fileName = System.IO.Path.Combine(MosaicWallConfig.Settings.EventFolder,
                    MosaicWallConfig.Settings.ConfigName + ".mw_proj");

                // autosaves into the mosaic folder
                if (!MosaicWallConfig.Settings.Save(fileName, true))
                    UserMessage("Could not save " + fileName);
                else if (MosaicWallConfig.Settings.RunMode != MosaicWallConfig.RUN_MODE_COMPLETE)
                    UserMessage(MosaicWallConfig.Settings.ConfigName + " mosaic project file saved.");
            }
        }

        /// <summary>
        /// Save As starts in the folder of the first entry in the recent-config list and shows Run
        /// after saving.
        /// </summary>
        private void ButtonSaveAs_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog ofd = new System.Windows.Forms.SaveFileDialog();

            if (MosaicWallConfig.LastList.ConfigList.Count > 0)
            {
                var lastItem = MosaicWallConfig.LastList.ConfigList[0];

                if (lastItem != null)
                    ofd.InitialDirectory = System.IO.Path.GetDirectoryName(lastItem.ConfigFilename);
            }

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                MosaicWallConfig.Settings.Save(ofd.FileName, true);
                buttonRun.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Starts a new project: a fresh settings object replaces the current one, the UI is
        /// rebound, the mosaic is emptied and the mode is set to NONE. Because the run loops read
        /// MosaicWallConfig.Settings, this also makes any running loops exit.
        /// </summary>
        private void ButtonNew_Click(object sender, RoutedEventArgs e)
        {
            MosaicWallConfig.Settings = new MosaicWallConfig();
            ResetSettings();
            ClearMosaic();

            StopWatchingFiles();

            MosaicWallConfig.Settings.RunMode = MosaicWallConfig.RUN_MODE_NONE;
            toolPicker.buttonHome.IsChecked = true;
        }

        /// <summary>
        /// The open dialog starts in the folder of the first recent config. If
        /// MosaicWallConfig.Load returns null, nothing changes.
        /// </summary>
        private void ButtonLoad_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();

            if (MosaicWallConfig.LastList.ConfigList.Count > 0)
            {
                var lastItem = MosaicWallConfig.LastList.ConfigList[0];

                if (lastItem != null)
                    ofd.InitialDirectory = System.IO.Path.GetDirectoryName(lastItem.ConfigFilename);
            }
             
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                MosaicWallConfig project = MosaicWallConfig.Load(ofd.FileName);

                if (project != null)
                {
                    // Empties the previous mosaic before the loaded one is shown.
                    ClearMosaic();

					// The switch reads MosaicWallConfig.Settings.RunMode. A complete project loads
					// its tiles and hides Run. A normal or stopped project has FROM_POOL set on
					// the returned project, loads its tiles and shows Run so it can resume. An
					// unstarted project shows Run and hides the mosaic.
					switch (MosaicWallConfig.Settings.RunMode)
                    {
                        case MosaicWallConfig.RUN_MODE_COMPLETE:
                            mosaicControl.LoadTilesAsync();
                            UserMessage("Mosaic Completed.");
                            buttonRun.Visibility = System.Windows.Visibility.Collapsed;
                            break;
                        case MosaicWallConfig.RUN_MODE_NORMAL:
                        case MosaicWallConfig.RUN_MODE_FROM_POOL:
                            project.RunMode = MosaicWallConfig.RUN_MODE_FROM_POOL;
                            mosaicControl.LoadTilesAsync();
                            buttonRun.Visibility = System.Windows.Visibility.Visible;
                            UserMessage("Mosaic loaded and ready to run.");
                            break;
                        case MosaicWallConfig.RUN_MODE_NONE:
                            buttonRun.Visibility = System.Windows.Visibility.Visible;
                            mosaicControl.Visibility = System.Windows.Visibility.Collapsed;
                            break;
                    }

                    // Rebinds the pages to the current settings.
                    ResetSettings();
                 }
            }
        }

        #endregion
    }
}
