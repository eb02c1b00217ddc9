/*
 * Two parsers turn downloaded feed text into a Podcast whose Images list holds URLs. The first
 * scans the raw text for a fixed CDN prefix and ignores its date range. The second detects Atom or
 * RSS with the syndication formatters, copies the feed metadata and keeps links only from items
 * published within start and end.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Syndication;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace PhotoLib
{
  public static class WebstaInstagramFeedParser
  {
    public static Podcast ProcessPodcast(string xml, DateTime start, DateTime end)
    {
      Podcast p = new Podcast();
      p.Images = new List<Uri>();
      int pos = 0;
      while (pos != -1)
      {
        var foundUri = xml.IndexOf("https://scontent.cdninstagram.com/", pos);
        if (foundUri != -1)
        {
          // Each URL is cut at the next double quote after its prefix.
          var closeQuote = xml.IndexOf("\"", foundUri);
          // A URL with no closing quote is cut off, so the scan ends there.
          if (closeQuote == -1)
            break;
          var uriStr = xml.Substring(foundUri, closeQuote - foundUri);
          var uri = new Uri(uriStr);
          p.Images.Add(uri);
          // Resuming at the quote skips the URL just taken. For example, a prefix at 40 and a
          // quote at 95 give a 55-character URL, and the next search starts at 95.
          pos = closeQuote;
          continue;
        }
        else
          pos = -1;
      }
      return p;
    }
  }

  public static class ImageFeedParser
  {

    public static Podcast ProcessPodcast(string xml, DateTime start, DateTime end)
    {
      SyndicationFeedFormatter lastSyndicationFeed = null;
      Atom10FeedFormatter atomFormatter = new Atom10FeedFormatter();
      Rss20FeedFormatter rssFormatter = new Rss20FeedFormatter();
      XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
      Podcast newPodcast = new Podcast();
      newPodcast.Images = new List<Uri>();

      xmlReaderSettings.ConformanceLevel = ConformanceLevel.Auto;
      xmlReaderSettings.IgnoreProcessingInstructions = true;
      xmlReaderSettings.IgnoreComments = true;

      XmlReader input = XmlReader.Create(new StringReader(xml), xmlReaderSettings);

      try
      {
        // CanRead only inspects the root element, so whichever formatter matches can still read
        // from the same reader.
        if (atomFormatter.CanRead(input))
        {
          lastSyndicationFeed = atomFormatter;
        }
        else if (rssFormatter.CanRead(input))
        {
          lastSyndicationFeed = rssFormatter;
        }
      }
      catch (Exception)
      {
        // A reader error during detection yields an empty Podcast instead of an exception.
        return newPodcast;
      }

      if (lastSyndicationFeed == null)
      {
        // Text that is neither Atom nor RSS also gives the empty result.
        return newPodcast;
      }
      bool success = false;
      // Trap for bad RSS formatting
      try
      {
        lastSyndicationFeed.ReadFrom(input);
        success = true;
      }
      catch (Exception e)
      {
        // e.InnerException:  "There is an error in XML document (12, 13)"
        var msg = e.InnerException;

      }
      input.Close();
      // After a read failure, only the empty Images list comes back.
      if (success)
      {
        if (lastSyndicationFeed.Feed.Description != null)
        {
          newPodcast.Description = lastSyndicationFeed.Feed.Description.Text.Trim();
        }
        if (lastSyndicationFeed.Feed.ImageUrl == null)
        {
          newPodcast.ImageURL = null;
        }
        else
        {
          newPodcast.ImageURL = lastSyndicationFeed.Feed.ImageUrl.AbsoluteUri;
        }

        if (lastSyndicationFeed.Feed.Copyright == null)
        {
          newPodcast.Copyright = null;
        }
        else
        {
          newPodcast.Copyright = lastSyndicationFeed.Feed.Copyright.Text;
        }
        if (lastSyndicationFeed.Feed.LastUpdatedTime.DateTime == DateTime.MinValue)
        {
          newPodcast.LastUpdated = DateTime.MinValue; // mark failed parsing?
        }
        else
        {
          newPodcast.LastUpdated = lastSyndicationFeed.Feed.LastUpdatedTime.DateTime;
        }
        if (lastSyndicationFeed.Feed.Title != null)
        {
          // For example, the title "Shots (Video)" becomes "Shots".
          newPodcast.Name = lastSyndicationFeed.Feed.Title.Text.Replace("(Video)", "").Replace("(video)", "").Trim();
        }
        foreach (SyndicationItem item in lastSyndicationFeed.Feed.Items)
        {
          // Both bounds are inclusive, so an item dated exactly start or end is kept. Every link
          // of a kept item is added, not only image links.
          if ((item.PublishDate < start) || (item.PublishDate > end))
            continue;
          {
            foreach (SyndicationLink l in item.Links)
            {
              if (l.Uri != null)
              {
                newPodcast.Images.Add(l.Uri);
              }
            }
          }
        }
      }
      return newPodcast;
    }
  }
}
