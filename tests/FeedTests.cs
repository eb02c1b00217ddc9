/*
 * Feeds fixed text to the two feed parsers and checks the podcast object each returns. The checks
 * cover the channel name, which image URIs are kept by the date window, and their order.
 */
using System;
using Xunit;
using PhotoLib;

namespace MosaicWall.Tests
{
    public class FeedTests
    {
        /// <summary>
        /// Two items, one dated before the window used below and one inside it; the channel title
        /// carries a " (Video)" suffix.
        /// </summary>
        const string Rss = @"<?xml version=""1.0""?>
<rss version=""2.0""><channel><title>Wall (Video)</title><link>http://example.com/</link><description>event</description>
<item><title>old</title><link>http://example.com/old.jpg</link><pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate></item>
<item><title>new</title><link>http://example.com/new.jpg</link><pubDate>Wed, 01 May 2024 10:00:00 GMT</pubDate></item>
</channel></rss>";

        [Fact]
        public void ImageFeedParser_KeepsItemsBetweenStartAndEnd()
        {
            // Only the second item's pubDate falls between start and end, so only its link
            // survives. The name expected is "Wall", without the " (Video)" suffix.
            var podcast = ImageFeedParser.ProcessPodcast(Rss, new DateTime(2024, 3, 1), new DateTime(2024, 6, 1));
            Assert.Equal("Wall", podcast.Name);
            Assert.Equal(new[] { new Uri("http://example.com/new.jpg") }, podcast.Images);
        }

        [Fact]
        public void ImageFeedParser_GivesEmptyListForNoFeed()
        {
            // Text with no RSS channel still gives a podcast whose Images collection exists and is
            // empty.
            var podcast = ImageFeedParser.ProcessPodcast("<html><body/></html>", DateTime.MinValue, DateTime.MaxValue);
            Assert.Empty(podcast.Images);
        }

        [Fact]
        public void WebstaInstagramFeedParser_CollectsEachImageUrl()
        {
            // Two img tags with image URLs. The widest date window is passed, and both URLs come
            // back in page order.
            string page = "<img src=\"https://scontent.cdninstagram.com/a.jpg\"><img src=\"https://scontent.cdninstagram.com/b.jpg\">";
            var podcast = WebstaInstagramFeedParser.ProcessPodcast(page, DateTime.MinValue, DateTime.MaxValue);
            Assert.Equal(new[] { new Uri("https://scontent.cdninstagram.com/a.jpg"), new Uri("https://scontent.cdninstagram.com/b.jpg") },
                podcast.Images);
        }
    }
}
