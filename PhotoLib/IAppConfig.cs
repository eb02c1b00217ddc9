/*
 * Application settings contract: image and photo size limits, two watched-folder paths, two
 * rotation values, event names, terms and performance switches, a read-only CanProcessPhotos flag,
 * and the validation inherited from IValidateSettings.
 */
using System;

namespace PhotoLib
{
    public interface IAppConfig : IValidateSettings
    {
        bool UsePerformance { get; set; }

        int MaxViewableImageSize { get; set; }

        string DetailsFolder { get; set; }

        string FacebookEventName { get; set; }

        bool ThumbnailGenerator { get; set; }

        string EventName { get; set; }

        bool UseTerms { get; set; }

        int ImageRotation { get; set; }

        int ImageRotation2 { get; set; }

        string FolderToWatch { get; set; }

        string FolderToWatch2 { get; set; }

        int MaxPhotoWidth { get; set; }

        int MaxPhotoHeight { get; set; }

        System.Boolean CanProcessPhotos { get; }

        Int32 TextboxFontsize { get; set; }
    }
}
