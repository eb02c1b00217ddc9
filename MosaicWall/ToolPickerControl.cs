/*
 * Tool strip that reports the picked tool as one of the TOOLPICKER_* codes through
 * SelectionMadeHandler and controls its host window. The Settings and Home handlers also set
 * opacities so whichever of the two was chosen stands out. Dragging on the grid moves the window,
 * and two taps or presses within 500 ms toggle between maximized and restored, tracked by the
 * touched flag and the time field.
 */
namespace MosaicWall
{
    using MosaicWallShared;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    public partial class ToolPickerControl : UserControl
    {
      public delegate bool SelectionEventHandler(int selection);
      public event SelectionEventHandler SelectionMadeHandler;
      public const int TOOLPICKER_SETTINGS = 0;
      public const int TOOLPICKER_HOME = 1;
      public const int TOOLPICKER_EXPLORE = 2;
      public const int TOOLPICKER_LOGS = 3;
      public const int TOOLPICKER_CLOSE = 4;

      /// <summary>
      /// Set when a first tap is waiting for a second one.
      /// </summary>
      private bool touched = false;
      /// <summary>
      /// Time of the pending first tap.
      /// </summary>
      private DateTime time;

      /// <summary>
      /// Returns true even with no subscribers, and ignores the bool the handler returns.
      /// </summary>
      public bool SelectionMade(int selection)
      {
        if (SelectionMadeHandler != null)
        {
          SelectionMadeHandler(selection);
        }
        return true;
      }

      public ToolPickerControl()
      {
        InitializeComponent();
      }

      private void ButtonSettings_Checked(object sender, RoutedEventArgs e)
      {
        this.SelectionMade(TOOLPICKER_SETTINGS);
        // The null checks guard against the button fields not being assigned yet when a Checked
        // event fires.
        if (this.buttonSettings != null)
        {
          this.buttonSettings.Background = Brushes.Transparent;
          this.buttonSettings.Opacity = 1.0;
        }

        if (this.buttonHome != null)
        {
          this.buttonHome.Opacity = 0.8;
        }
      }

      private void buttonLogs_Click(object sender, RoutedEventArgs e)
      {
        this.SelectionMade(TOOLPICKER_LOGS);
      }

      private void buttonClose_Click(object sender, RoutedEventArgs e)
      {
        this.SelectionMade(TOOLPICKER_CLOSE);
      }

      public Window Window
      {
        // Looked up on each access; gives null when the control is not inside a window.
        get { return Window.GetWindow(this); }
      }

      internal void AdjustWindowSize()
      {
        // Toggles: a maximized window is restored, and any other state is maximized.
        if (Window.WindowState == WindowState.Maximized)
          SystemCommands.RestoreWindow(Window);
        else
          SystemCommands.MaximizeWindow(Window);
      }

      private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
      {
        // DragMove runs only for the left button, but every button press still counts as a tap
        // below.
        if (e.ChangedButton == MouseButton.Left)
          this.Window.DragMove();

        Touched();
      }

      private void buttonHome_Checked(object sender, RoutedEventArgs e)
      {
        this.SelectionMade(TOOLPICKER_HOME);
        if (this.buttonHome != null)
        {
          this.buttonHome.Opacity = 1.0;
        }
        if (this.buttonSettings != null)
        {
          this.buttonSettings.Opacity = 0.8;
        }

      }

      private void buttonMosaic_Checked(object sender, RoutedEventArgs e)
      {
        this.SelectionMade(TOOLPICKER_EXPLORE);
      }

      /// <summary>
      /// Example: a tap at 0 ms arms the flag; a second at 300 ms is within 0 + 500, so the size
      /// toggles and the flag resets. A second at 700 ms is too late and becomes a new first tap.
      /// </summary>
      private void Touched()
      {
        if (touched)
        {
          if (time.AddMilliseconds(500) > DateTime.Now)
          {
            touched = false;
            AdjustWindowSize();
            return;
          }
        }
        this.time = DateTime.Now;
        this.touched = true;
      }

      private void Rectangle_TouchDown(object sender, TouchEventArgs e)
      {
        Touched();
      }

      private void ButtonMin_Click(object sender, RoutedEventArgs e)
      {
        SystemCommands.MinimizeWindow(Window);
      }

      private void ButtonMax_Click(object sender, RoutedEventArgs e)
      {
        AdjustWindowSize();
      }
    }
}
