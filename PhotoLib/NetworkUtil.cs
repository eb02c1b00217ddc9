/*
 * Returns true when an HTTP read of a public site opens. Any exception, such as a timeout or DNS
 * failure, gives false.
 */
using System.ServiceModel.Syndication;
using System.Xml.Serialization;
using System.Net;

namespace PhotoLib
{
  public static class NetworkUtil
  {
    public static bool CheckForInternetConnection()
    {
      try
      {
        using (var client = new WebClient())
        {
          using (client.OpenRead("http://www.google.com"))
          {
            return true;
          }
        }
      }
      catch
      {
        return false;
      }
    }
  }
}
