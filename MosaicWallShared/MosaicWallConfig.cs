/*
 * Holds every setting of a photo-mosaic project and raises PropertyChanged on each property set.
 * Several setters cascade: the mosaic name derives the config name, the event folder sets six
 * subfolders, and the mosaic size in inches sets photo limits and tile counts, which rebuild the
 * Mosaic's tile collection. The static side keeps the current instance in Settings and a
 * recent-project list that is read from lastConfig.json during type initialization. Load and Save
 * move a project to the front of that list, trim it to five entries and persist it, and read or
 * write the project itself as JSON.
 */
using Newtonsoft.Json;
using PhotoLib;
using Swordfish.NET.Collections;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;

namespace MosaicWallShared {

  public class MosaicWallConfig : INotifyPropertyChanged {

    public const int RUN_MODE_NONE = 0;
    public const int RUN_MODE_NORMAL = 1;
    public const int RUN_MODE_COMPLETE = 3;
    public const int RUN_MODE_FROM_POOL = 4;

    #region Private Data
    /// <summary>
    /// Pixels per unit of MosaicWidth and MosaicHeight; those setters multiply by it to get
    /// MaxPhotoWidth and MaxPhotoHeight.
    /// </summary>
    static int MosaicDPI = 200;

    string version = "2.0.2";
    string mosaicName = "";
    string configName = "";
    int fontSize = 24;
    string fontColor = "CDCDCD";
    string mosaicInputImage = "";
    string poolFolder = "";
    string finalTileFolder = "";
    string colorOverlayFolder = "";
    string mosaicFrameFolder = "";
    bool useMosaicVideo = true;
    string mosaicVideoFolder = "";
    string printImageOverlay = "";
    bool useColorMatcher = false;
    bool useMosaicFrame = false;
    bool useQuadTinting = false;
    bool processExistingInput = false;
    bool useCrop = false;
    int mosaicPrintVertSize = 0;
    int mosaicPrintHorizSize = 0;
    int runMode = RUN_MODE_NONE;
    Rect layoutRect;

    int numTilesX = 0;
    int numTilesY = 0;
    /// <summary>
    /// The tile-count setters write through to this object. Replacing it through the Mosaic
    /// property does not copy the current NumTilesX and NumTilesY into the new instance.
    /// </summary>
    volatile Mosaic mosaic = new Mosaic();
    int placeOrder = 0;
    string outputFilePrefix = "";
    int maxViewableImageSize = 1000;
    int maxImageReuses = 5;
    int colorOverlayOpacity = 0;
    string eventFolder = "";
    string folderToWatch = "";
    int textOverlayOpacity = 70;
    int overlayOpacity = 100;
    int tintOverlayOpacity = 50;
    int targetOpacity = 70;
    int maxTileWidth = 400;
    int maxTileHeight = 400;
    int maxPhotoWidth = 1024;
    int maxPhotoHeight = 768;
    int mosaicWidth = 0;
    int mosaicHeight = 0;
    public DateTime eventStartTime = DateTime.MinValue;
    public int eventDuration = 0;
    public DateTime lastSaveTime = DateTime.MinValue;
    bool usePrinter = false;
    bool useTimer = false;
    const int MAX_CONFIG_LIST = 5;

    public bool IsNew = true;
    #endregion

    public string Version { get { return version; } set {  } }
    public string MosaicName {
      get { return mosaicName; }
      set {
        mosaicName = value;
        // Drops every character that is not a letter, digit, space or hyphen, then the spaces, so
        // "My Event #1" becomes ConfigName "MyEvent1". Save uses that name as the default project
        // file name.
        Regex rgx = new Regex("[^a-zA-Z0-9 -]");
        ConfigName = rgx.Replace(mosaicName, "").Replace(" ", "");
        Notify("MosaicName");
      }
    }

    public string ConfigName {
      get { return configName; }
      set {
        configName = value;
        Notify("ConfigName");
      }
    }

    public int RunMode {
      get { return runMode; }
      set {
        runMode = value;
        Notify("RunMode");
      }
    }

    public int TextOverlayFontSize {
      get { return fontSize; }
      set {
        fontSize = value;
        Notify("TextOverlayFontSize");
      }
    }

    public string TextOverlayColor {
      get { return fontColor; }
      set {
        fontColor = value;
        Notify("TextOverlayColor");
      }
    }

    public string MosaicInputImage {
      get { return mosaicInputImage; }
      set {
        mosaicInputImage = value;
        Notify("MosaicInputImage");
      }
    }

    public string PoolFolder {
      get { return poolFolder; }
      set {
        poolFolder = value;
        Notify("PoolFolder");
      }
    }

    public string FinalTileFolder {
      get { return finalTileFolder; }
      set {
        finalTileFolder = value;
        Notify("FinalTileFolder");
      }
    }

    public string ColorOverlayFolder {
      get { return colorOverlayFolder; }
      set {
        colorOverlayFolder = value;
        Notify("ColorOverlayFolder");
      }
    }

    public bool UseColorMatcher {
      get { return useColorMatcher; }
      set {
        useColorMatcher = value;
        Notify("UseColorMatcher");
      }
    }

    public bool UseMosaicFrame {
      get { return useMosaicFrame; }
      set {
        useMosaicFrame = value;
        Notify("UseMosaicFrame");
      }
    }

    public string MosaicFrameFolder {
      get { return mosaicFrameFolder; }
      set {
        mosaicFrameFolder = value;
        Notify("MosaicFrameFolder");
      }
    }

    public bool UseMosaicVideo {
      get { return useMosaicVideo; }
      set {
        useMosaicVideo = value;
        Notify("UseMosaicVideo");
      }
    }

    public string MosaicVideoFolder {
      get { return mosaicVideoFolder; }
      set {
        mosaicVideoFolder = value;
        Notify("MosaicVideoFolder");
      }
    }

    public string PrintImageOverlay {
      get { return printImageOverlay; }
      set {
        printImageOverlay = value;
        Notify("PrintImageOverlay");
      }
    }

    public bool UseQuadTinting {
      get { return useQuadTinting; }
      set {
        useQuadTinting = value;
        Notify("UseQuadTinting");
      }
    }

    public bool ProcessExistingInput {
      get { return processExistingInput; }
      set {
        processExistingInput = value;
        Notify("ProcessExistingInput");
      }
    }

    public bool UseCrop {
      get { return useCrop; }
      set {
        useCrop = value;
        Notify("UseCrop");
      }
    }

    public int MosaicPrintVertSize {
      get { return mosaicPrintVertSize; }
      set {
        mosaicPrintVertSize = value;
        Notify("MosaicPrintVertSize");
      }
    }

    public int MosaicPrintHorizSize {
      get { return mosaicPrintHorizSize; }
      set {
        mosaicPrintHorizSize = value;
        Notify("MosaicPrintHorizSize");
      }
    }
    public Rect LayoutRect {
      get { return layoutRect; }
      set {
        layoutRect = value;
        Notify("LayoutRect");
      }
    }

    public Mosaic Mosaic {
      get { return mosaic; }
      set {
        mosaic = value;
        Notify("Mosaic");
      }
    }

    public string OutputFilePrefix {
      get { return outputFilePrefix; }
      set {
        outputFilePrefix = value;
        Notify("OutputFilePrefix");
      }
    }

    public int MaxViewableImageSize {
      get { return maxViewableImageSize; }
      set {
        maxViewableImageSize = value;
        Notify("MaxViewableImageSize");
      }
    }

    public int MaxImageReuses {
      get { return maxImageReuses; }
      set {
        maxImageReuses = value;
        Notify("MaxImageReuses");
      }
    }

    /// <summary>
    /// Written first, so that loading a project sets the default subfolders before the saved ones
    /// are read.
    /// </summary>
    [JsonProperty(Order = -2)]
    public string EventFolder {
      get { return eventFolder; }
      set {
        // Assigning the same folder again returns before anything is notified, so subfolders that
        // were set by hand keep their values. A new folder overwrites all six; for example,
        // "Party" gives "Party\Watch", "Party\Pool" and so on.
        if (value == eventFolder)
          return;
        eventFolder = value;
        FolderToWatch = Path.Combine(value, "Watch");
        MosaicVideoFolder = Path.Combine(value, "Slideshow");
        MosaicFrameFolder = Path.Combine(value, "Frames");
        PoolFolder = Path.Combine(value, "Pool");
        FinalTileFolder = Path.Combine(value, "Tiles");
        ColorOverlayFolder = Path.Combine(value, "Overlay");
        Notify("EventFolder");
      }
    }

    public string FolderToWatch {
      get { return folderToWatch; }
      set {
        folderToWatch = value;
        Notify("FolderToWatch");
      }
    }

    public int NumTilesX {
      get { return numTilesX; }
      set {
        // The tile collection is rebuilt only when the product of both counts differs from the
        // current tile count and the other count is non-zero. Setting X=5 while Y=0 builds
        // nothing; setting Y=4 afterwards builds 20 fresh tiles. A rebuild discards the existing
        // tiles and their contents. PropertyChanged fires even when the value is unchanged.
        if (numTilesX != value) {
          numTilesX = value;
          int numTiles = numTilesX * numTilesY;

          if (Mosaic.Tiles == null || numTiles != Mosaic.Tiles.Count) {
            if (numTilesY != 0) {
              Mosaic.Tiles = new ConcurrentObservableCollection<MosaicTile>();
              for (int i = 0; i < numTiles; i++) {
                Mosaic.Tiles.Add(new MosaicTile());
              }
            }
          }
          Mosaic.NumTilesX = value;
        }
        Notify("NumTilesX");
      }
    }

    public int NumTilesY {
      get { return numTilesY; }
      set {
        // Mirrors NumTilesX with the roles swapped. Whichever count is set second triggers the
        // rebuild once both are non-zero.
        if (numTilesY != value) {
          numTilesY = value;
          int numTiles = numTilesX * numTilesY;

          if (Mosaic.Tiles == null || numTiles != Mosaic.Tiles.Count) {
            if (numTilesX != 0) {
              Mosaic.Tiles = new ConcurrentObservableCollection<MosaicTile>();
              for (int i = 0; i < numTiles; i++) {
                Mosaic.Tiles.Add(new MosaicTile());
              }
            }
          }
          Mosaic.NumTilesY = value;
        }
        Notify("NumTilesY");
      }
    }

    public int TextOverlayOpacity {
      get { return textOverlayOpacity; }
      set {
        textOverlayOpacity = value;
        Notify("TextOverlayOpacity");
      }
    }

    public int PlaceOrder {
      get { return placeOrder; }
      set {
        placeOrder = value;
        Notify("PlaceOrder");
      }
    }

    public int OverlayOpacity {
      get { return overlayOpacity; }
      set {
        overlayOpacity = value;
        Notify("OverlayOpacity");
      }
    }

    public int ColorOverlayOpacity {
      get { return colorOverlayOpacity; }
      set {
        colorOverlayOpacity = value;
        Notify("ColorOverlayOpacity");
      }
    }

    public int TintOverlayOpacity {
      get { return tintOverlayOpacity; }
      set {
        tintOverlayOpacity = value;
        Notify("TintOverlayOpacity");
      }
    }

    public int TargetOpacity {
      get { return targetOpacity; }
      set {
        targetOpacity = value;
        Notify("TargetOpacity");
      }
    }

    public int MaxTileWidth {
      get { return maxTileWidth; }
      set {
        maxTileWidth = value;
        Notify("MaxTileWidth");
      }
    }

    public int MaxTileHeight {
      get { return maxTileHeight; }
      set {
        maxTileHeight = value;
        Notify("MaxTileHeight");
      }
    }

    public int MaxPhotoWidth {
      get { return maxPhotoWidth; }
      set {
        maxPhotoWidth = value;
        Notify("MaxPhotoWidth");
      }
    }

    public int MaxPhotoHeight {
      get { return maxPhotoHeight; }
      set {
        maxPhotoHeight = value;
        Notify("MaxPhotoHeight");
      }
    }

    public int MosaicWidth {
      get { return mosaicWidth; }
      set {
        mosaicWidth = value;
        // For example, MosaicWidth 10 gives MaxPhotoWidth 10 * 200 = 2000 and NumTilesX 10 / 2 =
        // 5. Integer division drops the remainder, so a width of 11 also gives 5 tiles, and a
        // width of 1 gives 0.
        MaxPhotoWidth = mosaicWidth * MosaicDPI;
        NumTilesX = mosaicWidth / 2;
        Notify("MosaicWidth");
      }
    }

    public int MosaicHeight {
      get { return mosaicHeight; }
      set {
        mosaicHeight = value;
        // Same derivation as MosaicWidth: a height of 8 gives MaxPhotoHeight 1600 and NumTilesY 4.
        // Setting both sizes therefore rebuilds the tile grid through the NumTiles setters.
        MaxPhotoHeight = mosaicHeight * MosaicDPI;
        NumTilesY = mosaicHeight / 2;
        Notify("MosaicHeight");
      }
    }

    public DateTime EventStartTime {
      get { return eventStartTime; }
      set {
        eventStartTime = value;
        Notify("EventStartTime");
      }
    }

    public int EventDuration {
      get { return eventDuration; }
      set {
        eventDuration = value;
        Notify("EventDuration");
      }
    }

    public DateTime LastSaveTime {
      get { return lastSaveTime; }
      set {
        lastSaveTime = value;
        Notify("LastSaveTime");
      }
    }

    public bool UsePrinter {
      get { return usePrinter; }
      set {
        usePrinter = value;
        Notify("UsePrinter");
      }
    }

    public bool UseTimer {
      get { return useTimer; }
      set {
        useTimer = value;
        Notify("UseTimer");
      }
    }

    [Newtonsoft.Json.JsonIgnore]
    public static string AssemblyDirectory {
      get {
        // CodeBase is a file URI. Taking its path and unescaping it turns sequences such as %20
        // back into characters before the directory part is taken.
        UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
        return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
      }
    }


    #region Static Members
    /// <summary>
    /// The recent-project list that is serialized to lastConfig.json. Index 0 is the most recently
    /// loaded or saved project.
    /// </summary>
    public class LastConfigList {
      public List<LastConfigItem> ConfigList = new List<LastConfigItem>();      
    }

    /// <summary>
    /// The default values describe the app-data appConfig.json. LoadLast returns an item with these
    /// defaults when there is no recent list or the list is empty.
    /// </summary>
    public class LastConfigItem {      
      public string ConfigFilename = Path.Combine(ClassIO.AppDataFolder, "appConfig.json");
      public string ConfigDesc = "Default";      
    }

    /// <summary>
    /// The instance the rest of the program reads. Load replaces it, and Save builds its default
    /// file name from it.
    /// </summary>
    public static volatile MosaicWallConfig Settings = new MosaicWallConfig();
    public static bool InInit = false;

    public static volatile LastConfigList LastList = new LastConfigList();
    /// <summary>
    /// Static field initializers run in textual order, so LastList has been created before LoadLast
    /// reassigns it here. Declared above LastList, this initializer's result would be overwritten
    /// by LastList's own initializer.
    /// </summary>
    static LastConfigItem LastSetting = LoadLast();

    public static LastConfigItem LoadLast() {
      LastConfigItem lastItem = null;

      try {
        string lastConfig = Path.Combine(ClassIO.AppDataFolder, "lastConfig.json");
        if(File.Exists(lastConfig)) {
          // If the file does not deserialize to a LastConfigList, LastList starts empty, so the
          // Load and Save As dialogs can still read it.
          LastList = ClassIO.ReadClassFileJSON(lastConfig, typeof(LastConfigList)) as LastConfigList ?? new LastConfigList();
          // A readable but empty list falls back to a default item instead of indexing into an
          // empty list.
          if (LastList == null || LastList.ConfigList.Count == 0)
            lastItem = new LastConfigItem();
          else
            lastItem = LastList.ConfigList[0];
        }
        else
          lastItem = new LastConfigItem();
      }
      catch (Exception e) {
        // Logs the innermost exception's message, since that usually carries the concrete I/O or
        // parse error. In this case lastItem stays null and null is returned.
        while (e.InnerException != null) {
          e = e.InnerException;
        }
        ClassIO.WriteLine(null, string.Format("ERROR: {0}", e.Message), true);
      }

      return lastItem;
    }

    public static void SaveLast() {
      // Keeps only the first MAX_CONFIG_LIST entries, which are the most recent. With 7 entries,
      // RemoveRange(5, 2) drops the two oldest.
      if (LastList.ConfigList.Count > MAX_CONFIG_LIST) {
        LastList.ConfigList.RemoveRange(MAX_CONFIG_LIST, LastList.ConfigList.Count - MAX_CONFIG_LIST);
      }
      
      ClassIO.WriteClassFileJSON(Path.Combine(ClassIO.AppDataFolder, "lastConfig.json"), LastList, LastList.GetType());
    }
    #endregion

    /// <summary>
    /// A null or empty name returns a fresh config without touching Settings or the recent list.
    /// Any other name replaces Settings, even when the file is missing or unreadable.
    /// </summary>
    public static MosaicWallConfig Load(string configFile) {
      MosaicWallConfig loadedConfig = null;

      if (string.IsNullOrEmpty(configFile)) {
        return new MosaicWallConfig();
      }

      try {
        if (File.Exists(configFile)) {
          // A file that deserializes to something other than a MosaicWallConfig yields null
          // through the "as" cast and is treated like a missing file.
          loadedConfig = ClassIO.ReadClassFileJSON(configFile, typeof(MosaicWallConfig)) as MosaicWallConfig;
        }
      }
      catch (Exception e) {
        ClassIO.WriteLine(null, string.Format("Problem loading config: {0}", e.Message), true);
      }

      if (loadedConfig != null) {
        if (LastList == null)
          LastList = new LastConfigList();

        // Entries match only on an exact, case-sensitive path string, so the same file reached
        // through a differently spelled path becomes a second entry.
        LastConfigItem existingItem = LastList.ConfigList.Where(s => s.ConfigFilename == configFile).FirstOrDefault();
        if (existingItem != null) {
          LastList.ConfigList.Remove(existingItem);
        }

        LastList.ConfigList.Insert(0, new LastConfigItem { ConfigFilename = configFile, ConfigDesc = loadedConfig.ConfigName });
        SaveLast();

        // Marks the config as coming from disk. A fresh fallback config keeps IsNew true, and the
        // recent list is not changed for it.
        loadedConfig.IsNew = false;
      }
      else
        loadedConfig = new MosaicWallConfig();

      Settings = loadedConfig;
      return loadedConfig;
    }

    /// <summary>
    /// Returns false when the project file could not be written; the reason is logged. A call made
    /// while a save is under way returns true and leaves the file to that save.
    /// </summary>
    public bool Save(string fileName = "", bool saveLast = true) {
      // Returns true so callers treat the call as handled. The save already running writes the
      // file.
      if (isSaving)
        return true;

      isSaving = true;
      try {
        if (fileName == "") {
          // The default name comes from the static Settings instance, not from this object, and
          // ends in ".mw_proj" inside the event folder.
          fileName = Path.Combine(MosaicWallConfig.Settings.EventFolder, MosaicWallConfig.Settings.ConfigName + @".mw_proj");
        }

        // The saved project goes to the front of the recent list, as a loaded one does.
        if (LastList != null & saveLast) {
          // The recent list is updated and written to disk before the project file, so it holds
          // this entry even if the project write then fails.
          LastList.ConfigList.RemoveAll(s => s.ConfigFilename == fileName);
          LastList.ConfigList.Insert(0, new LastConfigItem { ConfigFilename = fileName, ConfigDesc = ConfigName });
          SaveLast();
        }

        // Set before the write so the saved JSON contains this save's time.
        LastSaveTime = DateTime.Now;
        if (!ClassIO.WriteClassFileJSON(fileName, this, this.GetType()))
          return false;

        // Reached only if the write succeeded. A failed save leaves IsNew unchanged.
        IsNew = false;
        return true;
      }
      catch (Exception e) {
        ClassIO.WriteLine(null, string.Format("Problem saving config: {0}", e.Message), true);
        // An exception from the recent-list update or the write lands here. IsNew keeps its value,
        // and the finally block still clears isSaving.
        return false;
      }
      finally {
        isSaving = false;
      }
    }

    /// <summary>
    /// True only while Save runs. The finally block resets it, so an exception cannot block later
    /// saves.
    /// </summary>
    bool isSaving = false;

    #region INotifyPropertyChanged Members
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises nothing when no handler is attached. Property names are passed as string literals, so
    /// renaming a property means updating its string too.
    /// </summary>
    private void Notify(string propName) {
      if (this.PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propName));
    }
    #endregion
  }
}
