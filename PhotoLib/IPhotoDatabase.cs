/*
 * Read access to the photo collection, with lookup by path and selection of a newly added photo.
 */
using System;
using System.Collections.Generic;

namespace PhotoLib
{
    public interface IPhotoDatabase
    {
        IEnumerable<Photo> Photos { get; }
        void SelectNewlyAddedPhoto(string path);
        Boolean HasPhotoWithPath(string path);
        int NumberOfPhotos { get; }
    }
}
