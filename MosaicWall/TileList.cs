namespace MosaicWall
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using MosaicWallShared;
    using PhotoLib;

    /// <summary>
    /// The Mosaic page: a grid of NumTilesY rows by NumTilesX columns, each cell showing its
    /// tile's target part until the tile is done.
    /// </summary>
    public partial class TileList : UserControl
    {
      public delegate void TileSelectedEventHandler(object sender, Photo tile);

      /// <summary>
      /// Raised by a click on a cell, with null while the cell's tile is not done.
      /// </summary>
      public event TileSelectedEventHandler TileSelectedEvent;

      public TileList()
      {
        InitializeComponent();
      }

      /// <summary>
      /// Builds the grid; called on a worker thread.
      /// </summary>
      public void LoadThumbs()
      {
        Dispatcher.Invoke(new Action(this.BuildGrid));
      }

      /// <summary>
      /// Builds the grid after a project is loaded, without holding up the caller.
      /// </summary>
      public void LoadTilesAsync()
      {
        Dispatcher.BeginInvoke(new Action(this.BuildGrid));
      }

      private void BuildGrid()
      {
        Clear();
        Mosaic m = MosaicWallConfig.Settings.Mosaic;
        this.tileGrid.Rows = m.NumTilesY;
        this.tileGrid.Columns = m.NumTilesX;
        for (int row = 0; row < m.NumTilesY; row++)
        {
          for (int col = 0; col < m.NumTilesX; col++)
          {
            MosaicTile tile = m.Tiles[col + row * m.NumTilesX];
            bool done = tile != null && !string.IsNullOrEmpty(tile.ImagePath);
            Image img = new Image
            {
              Name = "tile_" + row + "_" + col,
              Stretch = Stretch.Fill,
              Source = ImageHelper.GetClone(done ? tile.ImagePath
                : Path.Combine(m.SourceTileFolder ?? "", m.SourceTileRoot + "_" + row + "_" + col + ".jpg"))
            };
            img.MouseLeftButtonUp += new MouseButtonEventHandler(this.Tile_MouseLeftButtonUp);
            this.tileGrid.Children.Add(img);
            if (done)
              tile.tileListDisplayImage = img;
          }
        }
      }

      /// <summary>
      /// Shows the tile's rendered image in its cell, fading it in the first time.
      /// </summary>
      public void SwapInNewTile(MosaicTile tile)
      {
        Image img = (Image)this.tileGrid.Children[tile.Col + tile.Row * this.tileGrid.Columns];
        img.Source = ImageHelper.GetClone(tile.ImagePath);
        tile.tileListDisplayImage = img;
        if (tile.shouldAnimate)
        {
          new AnimationFade(null, img, 0, 1, 1000);
          tile.shouldAnimate = false;
        }
      }

      public void Clear()
      {
        // The cells' names were registered for their fades; new cells reuse them.
        foreach (FrameworkElement cell in this.tileGrid.Children)
        {
          if (this.tileGrid.FindName(cell.Name) != null)
            this.tileGrid.UnregisterName(cell.Name);
        }
        this.tileGrid.Children.Clear();
      }

      public void FadeIn()
      {
        this.Visibility = Visibility.Visible;
        new AnimationFade(null, this, 0, 1, 500);
      }

      private void Tile_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
      {
        int index = this.tileGrid.Children.IndexOf((UIElement)sender);
        MosaicTile tile = MosaicWallConfig.Settings.Mosaic.Tiles[index];
        Photo photo = null;
        if (tile != null && !string.IsNullOrEmpty(tile.ImagePath))
          photo = new Photo { ThumbImage = tile.ImagePath };
        if (TileSelectedEvent != null)
        {
          TileSelectedEvent(this, photo);
        }
      }
    }
}
