using System;
using System.IO;

namespace MosaicWall.Tests
{
    /// <summary>
    /// A new folder under the temporary folder; the application-data folder, which ClassIO
    /// follows, is pointed under it too.
    /// </summary>
    static class TestFolder
    {
        static TestFolder()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Create());
        }

        public static string Create()
        {
            string path = Path.Combine(Path.GetTempPath(), "MosaicWallTests", Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
