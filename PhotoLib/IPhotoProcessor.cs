using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace PhotoLib
{
    /// <summary>
    /// the processor can do any amount of work on a photo before it goes into
    /// the photo slideshow. the plugin specifies the templates for its UI as
    /// well as creating the settings object for them
    /// </summary>
    public interface IPhotoProcessor
    {
        /// <summary>
        /// InternalName identifies the extension in code and DisplayName is shown to users.
        /// </summary>
        string InternalName { get; }
        string DisplayName { get; }

        /// <summary>
        /// Used in determining the execution order of the extension
        /// </summary>
        int Order { get; }

        /// <summary>
        /// true if the extension has its own more advanced UI window when the user presses enhance
        /// false if there is no window and processing should happen immediately
        /// </summary>
        Boolean HasOwnEnhanceWindow { get; }

        // called before anything else is called
        void Init(IExtensionSettings settings);

        /// <summary>
        /// Counterpart of Init, for releasing what the extension set up there.
        /// </summary>
        void CleanUp();

        /// <summary>
        /// settings of the extension
        /// </summary>
        IExtensionSettings Settings { get; set; }
        /// <summary>
        /// template for the settings UI
        /// </summary>
        System.Windows.DataTemplate SettingsUI { get; }
        /// <summary>
        /// template displayed to the user while the extension is processing, null for none
        /// </summary>
        System.Windows.DataTemplate ProcessingUI { get; }

        /// <summary>
        /// control that is displayed to the user when the extension is enabled
        /// </summary>
            System.Windows.DataTemplate SimpleSettingUI { get;}

        /// <summary>
        /// icon of the extension
        /// </summary>
        System.Windows.DataTemplate ExtensionIcon { get; }

        /// <summary>
        /// creates a new instance of IExtensionSettings-compatible class
        /// </summary>
        /// <returns></returns>
        IExtensionSettings CreateNewSettings();

        /// <summary>
        /// Notification that the photo list has loaded; OnPhotoListUnloaded below is its
        /// counterpart.
        /// </summary>
        void OnPhotoListLoaded();

        void OnPhotoListUnloaded();

        /// <summary>
        /// invoked when the user activates the extension in full mode
        /// </summary>
        ICommand ExternalWindowCommand { get; }

        /// <summary>
        /// Direct counterpart of ExternalWindowCommand, for callers that invoke the external window
        /// without a command.
        /// </summary>
        void ProcessInExternalWindow();

        /// <summary>
        /// process the current photos
        /// </summary>
        /// <returns>List of modified tags</returns>
        IEnumerable<string> ProcessPhotos();

        /// <summary>
        /// IEnumerable of the processed photos
        /// </summary>
        IEnumerable<Photo> CurrentPhotoSet { get; set; }

        /// <summary>
        /// Input notifications carry no event data, so the extension must read any state it needs
        /// itself.
        /// </summary>
        void OnMouseMoved();

        void OnMouseDown();

        void OnKeyDown();

        /// <summary>
        /// Pause and Resume form a pair; Resume continues work halted by Pause.
        /// </summary>
        void Pause();

        void Resume();
    }
}
