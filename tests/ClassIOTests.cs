/*
 * Exercises PhotoLib's ClassIO helpers and CachedEmailList against real files in fresh temporary
 * folders made by TestFolder.Create. It covers a JSON and XML round trip of a small class, null
 * reads for empty or absent paths, polling a file that has already settled, and emptying a folder.
 * The last test saves the static email list, clears it in memory and loads it back.
 */
using System.IO;
using Xunit;
using PhotoLib;

namespace MosaicWall.Tests
{
    public class ClassIOTests
    {
        /// <summary>
        /// A public type with public fields, so both the JSON and the XML serializer see Name and
        /// Count.
        /// </summary>
        public class Sample
        {
            public string Name;
            public int Count;
        }

        [Fact]
        public void ClassFiles_RoundTripInJsonAndXml()
        {
            string folder = TestFolder.Create();
            var sample = new Sample { Name = "wall", Count = 3 };
            string json = Path.Combine(folder, "sample.json");
            Assert.True(ClassIO.WriteClassFileJSON(json, sample, typeof(Sample)));
            // The folder "none" is never created, so this write fails and reports false rather
            // than throwing.
            Assert.False(ClassIO.WriteClassFileJSON(Path.Combine(folder, "none", "sample.json"), sample, typeof(Sample)));
            var readJson = (Sample)ClassIO.ReadClassFileJSON(json, typeof(Sample));
            Assert.Equal("wall", readJson.Name);
            Assert.Equal(3, readJson.Count);

            string xml = Path.Combine(folder, "sample.xml");
            ClassIO.WriteClassFile(xml, sample, typeof(Sample));
            var readXml = (Sample)ClassIO.ReadClassFile(xml, typeof(Sample));
            Assert.Equal("wall", readXml.Name);
            Assert.Equal(3, readXml.Count);
        }

        [Fact]
        public void ReadClassFile_GivesNullForNoFile()
        {
            string missing = Path.Combine(TestFolder.Create(), "missing.xml");
            // An empty path and a path to a file that was never written both give null, in both
            // formats.
            Assert.Null(ClassIO.ReadClassFile("", typeof(Sample)));
            Assert.Null(ClassIO.ReadClassFile(missing, typeof(Sample)));
            Assert.Null(ClassIO.ReadClassFileJSON("", typeof(Sample)));
            Assert.Null(ClassIO.ReadClassFileJSON(missing, typeof(Sample)));
        }

        [Fact]
        public void PollForStableFile_TrueWhenSettledFalseWhenMissing()
        {
            string folder = TestFolder.Create();
            string file = Path.Combine(folder, "photo.jpg");
            // The file is written and closed before polling, so its size no longer changes while
            // it is polled.
            File.WriteAllText(file, "settled");
            Assert.True(ClassIO.PollForStableFile(file, 2));
            // A file that never appears gives false.
            Assert.False(ClassIO.PollForStableFile(Path.Combine(folder, "none.jpg"), 1));
        }

        [Fact]
        public void DeleteFiles_EmptiesFolder()
        {
            string folder = TestFolder.Create();
            File.WriteAllText(Path.Combine(folder, "a.jpg"), "a");
            File.WriteAllText(Path.Combine(folder, "b.jpg"), "b");
            // "*.*" matches both files; the folder itself stays, and only its files are checked to
            // be gone.
            Assert.True(ClassIO.DeleteFiles(folder, "*.*"));
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void CachedEmailList_SaveThenLoadRestoresEntries()
        {
            // Called only so TestFolder's static constructor has set XDG_CONFIG_HOME under the
            // temporary folder before the list is saved.
            TestFolder.Create();
            // The list is static and shared across tests, so it is cleared first. The second Clear
            // before Load proves that the entry checked afterwards came back from disk.
            CachedEmailList.cachedEmails.Clear();
            CachedEmailList.cachedEmails.Add(new CachedEmail { fileName = "p1.jpg", emails = "a@b.c", sent = true });
            CachedEmailList.Save();
            CachedEmailList.cachedEmails.Clear();
            CachedEmailList.Load();
            var entry = Assert.Single(CachedEmailList.cachedEmails);
            Assert.Equal("p1.jpg", entry.fileName);
            Assert.Equal("a@b.c", entry.emails);
            Assert.True(entry.sent);
        }
    }
}
