/*
 * Supplies a list of points for an image of the given width and height.
 */
using System.Collections.Generic;
using System.Drawing;

namespace SmartPaletteQuantizer.PathProviders
{
    public interface IPathProvider
    {
        IList<Point> GetPointPath(int width, int height);
    }
}
