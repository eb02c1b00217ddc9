/*
 * Settings page bound to the shared MosaicWallConfig.Settings instance, where browse buttons fill
 * path text boxes or set the target image from file and folder dialogs. Each time the page is
 * shown it rebinds to the settings and enables or locks the folder panel, the name panel and the
 * Clear button by the config's RunMode. Each time it is hidden it saves those settings. New and
 * Load swap the shared instance, so the DataContext is cleared and reassigned to make the bindings
 * read it again. Printer setup is handed to whatever code subscribed to SetupPrinterHandler.
 */
namespace MosaicWall
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using MosaicWallShared;
    using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
    using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
    using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
    using DialogResult = System.Windows.Forms.DialogResult;

    public partial class SettingsControl : UserControl
    {
      /// <summary>
      /// Shown in labelVersion when the control is built.
      /// </summary>
      public static string Version = "BETA v2.0.8";
      public delegate void SetupPrinterEventHandler();

      public event SetupPrinterEventHandler SetupPrinterHandler;

      public void SetupPrinter()
      {
        // With no subscribers the event is null, so the check keeps the button from throwing.
        if (SetupPrinterHandler != null)
        {
          SetupPrinterHandler();
        }
      }

      public SettingsControl()
      {
        InitializeComponent();
        // Binding here covers the time before the first visibility change, which rebinds anyway.
        this.DataContext = MosaicWallConfig.Settings;
        // Showing and hiding the page, not a button, drives the lock and save logic below.
        this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(this.SettingsControl_IsVisibleChanged);
        this.labelVersion.Content = Version;
      }

      private void SettingsControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
      {
        MosaicWallConfig mosaicWallConfig = MosaicWallConfig.Settings;
        // IsVisible already holds the new state when this handler runs.
        if (this.IsVisible)
        {
          //Disable things that can not be modified in "Mosaic" mode.
          this.DataContext = mosaicWallConfig;
          // Only a mosaic not started lets folders and names be edited. A stopped or completed
          // one still allows Clear, and a running one locks all three.
          if (mosaicWallConfig.RunMode == MosaicWallConfig.RUN_MODE_NONE)
          {
            this.panelFolders.IsEnabled = true;
            this.panelNames.IsEnabled = true;
            this.buttonClear.IsEnabled = true;
          }
          else
          {
            this.panelFolders.IsEnabled = false;
            this.panelNames.IsEnabled = false;

            if ((mosaicWallConfig.RunMode == MosaicWallConfig.RUN_MODE_FROM_POOL) || (mosaicWallConfig.RunMode == MosaicWallConfig.RUN_MODE_COMPLETE))
              this.buttonClear.IsEnabled = true;
            else
              this.buttonClear.IsEnabled = false;
          }
        }
        else
        {
          // Hiding the page saves the shared settings, so edits survive without pressing Save.
          mosaicWallConfig.Save("", true);

        }
      }

      private void buttonBrowseImage1_Click(object sender, RoutedEventArgs e)
      {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        // A cancelled dialog leaves the text box and its value untouched, as in each browse
        // handler here.
        if (DialogResult.OK != folderBrowserDialog.ShowDialog())
          return;
        this.textBoxWatchFolder1.Text = folderBrowserDialog.SelectedPath;
      }

      private void buttonBrowseEvent_Click(object sender, RoutedEventArgs e)
      {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        if (DialogResult.OK != folderBrowserDialog.ShowDialog())
          return;
        this.textBoxEventFolder.Text = folderBrowserDialog.SelectedPath;
      }

      private void buttonBrowseTargetImage_Click(object sender, RoutedEventArgs e)
      {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        // The file dialog opens in the watch folder.
        openFileDialog.InitialDirectory = MosaicWallConfig.Settings.FolderToWatch;
        if (DialogResult.OK != openFileDialog.ShowDialog())
          return;
        // Unlike the folder buttons, this writes the config property directly instead of a text
        // box.
        MosaicWallConfig.Settings.MosaicInputImage = openFileDialog.FileName;
      }

      private void buttonNewConfig_Click(object sender, RoutedEventArgs e)
      {
        MosaicWallConfig.Settings = new MosaicWallConfig();
        // Clearing the DataContext first makes every binding re-read, even if the reference
        // assigned next is the same object as before.
        this.DataContext = null;
        this.DataContext = MosaicWallConfig.Settings;
      }

      private void buttonBrowseConfig_Click(object sender, RoutedEventArgs e)
      {
        OpenFileDialog openFileDialog = new OpenFileDialog();
        // A cancelled dialog or a null result from Load returns early without rebinding.
        if (!(DialogResult.OK == openFileDialog.ShowDialog()) || MosaicWallConfig.Load(openFileDialog.FileName) == null)
          return;
        this.DataContext = null;
        this.DataContext = MosaicWallConfig.Settings;
      }

      private void buttonSaveConfig_Click(object sender, RoutedEventArgs e)
      {
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        // With no recent project, or a null entry, the dialog opens at its default folder.
        if (MosaicWallConfig.LastList.ConfigList.Count > 0)
        {
          // Index 0 of the recent list gives the starting folder for the dialog.
          MosaicWallConfig.LastConfigItem lastConfigItem = MosaicWallConfig.LastList.ConfigList[0];
          if (lastConfigItem != null)
            saveFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(lastConfigItem.ConfigFilename);
        }
        if (DialogResult.OK != saveFileDialog.ShowDialog())
          return;
        // Writes the current shared settings to the chosen path.
        MosaicWallConfig.Settings.Save(saveFileDialog.FileName, true);
      }

      private void buttonBrowsePool_Click(object sender, RoutedEventArgs e)
      {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        if (DialogResult.OK != folderBrowserDialog.ShowDialog())
          return;
        this.textBoxPoolFolder.Text = folderBrowserDialog.SelectedPath;
      }

      private void buttonBrowseTileOutput_Click(object sender, RoutedEventArgs e)
      {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        if (DialogResult.OK != folderBrowserDialog.ShowDialog())
          return;
        this.textBoxTileOutputFolder.Text = folderBrowserDialog.SelectedPath;
      }

      private void buttonBrowseMosaicVideo_Click(object sender, RoutedEventArgs e)
      {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        if (DialogResult.OK != folderBrowserDialog.ShowDialog())
          return;
        this.textBoxMosaicVideoFolder.Text = folderBrowserDialog.SelectedPath;
      }

      private void buttonBrowseMosaicFrame_Click(object sender, RoutedEventArgs e)
      {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        if (DialogResult.OK != folderBrowserDialog.ShowDialog())
          return;
        this.textBoxMosaicFrameFolder.Text = folderBrowserDialog.SelectedPath;
      }

      private void buttonSetPrinter_Click(object sender, RoutedEventArgs e)
      {
        // The button just raises SetupPrinterHandler; the printer work happens in its subscribers.
        this.SetupPrinter();
      }

    }
}
