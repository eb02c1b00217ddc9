namespace MosaicWall
{
    using System;
    using System.Windows.Controls;

    public partial class LogControl : UserControl
    {
      public LogControl()
      {
        InitializeComponent();
      }

      /// <summary>
      /// Adds the time and the message to the list; worker threads call it too.
      /// </summary>
      public void LogMessage(string message, Exception ex)
      {
        string line = DateTime.Now.ToLongTimeString() + "  " + message + (ex != null ? "  " + ex.Message : "");
        Dispatcher.BeginInvoke(new Action(() => this.listLog.Items.Add(line)));
      }
    }
}
