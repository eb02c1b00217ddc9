namespace MosaicWall
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using MosaicWallShared;

    public partial class HomeControl : UserControl
    {
      public delegate void AutoPrintEventHandler();

      /// <summary>
      /// Raised while the timer is on and the mosaic runs, so that pool photos fill the mosaic
      /// over EventDuration minutes.
      /// </summary>
      public event AutoPrintEventHandler AutoPrintHandler;

      /// <summary>
      /// DispatcherTimer ticks on the UI thread, so AutoPrintHandler subscribers run there too.
      /// </summary>
      private DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      private DateTime lastFill = DateTime.Now;

      public HomeControl()
      {
        InitializeComponent();
        this.simpleSettings.DataContext = MosaicWallConfig.Settings;
        this.timer.Tick += new EventHandler(this.Timer_Tick);
        this.timer.Start();
      }

      private void Timer_Tick(object sender, EventArgs e)
      {
        MosaicWallConfig config = MosaicWallConfig.Settings;
        if (!config.UseTimer || config.RunMode != MosaicWallConfig.RUN_MODE_NORMAL || config.EventDuration <= 0)
        {
          // Kept current while auto-fill is off, so the first fill after switching on waits a full
          // interval.
          this.lastFill = DateTime.Now;
          return;
        }
        // Seconds per tile. For example, 60 minutes on a 10 × 6 grid gives 3600 / 60 = 60 s.
        double seconds = config.EventDuration * 60.0 / (config.NumTilesX * config.NumTilesY);
        if ((DateTime.Now - this.lastFill).TotalSeconds >= seconds)
        {
          this.lastFill = DateTime.Now;
          if (AutoPrintHandler != null)
          {
            AutoPrintHandler();
          }
        }
      }
    }
}
