/*
 * Settings contract for an extension: an ID, access to the app configuration, validation and
 * property-change notification.
 */
using System.ComponentModel;

namespace PhotoLib
{
    // the interface for extension settings
    public interface IExtensionSettings : IValidateSettings, INotifyPropertyChanged
    {
        string ID { get; }

        IAppConfig AppConfig { get; set; }

        bool CanProcessPhotos { get; }
    }
}
