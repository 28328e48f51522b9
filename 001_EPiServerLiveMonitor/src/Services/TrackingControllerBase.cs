using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using EPiServer.Logging.Compatibility;
using EPiServer.ServiceLocation;

namespace EPiServer.LiveMonitor.Services
{
  [Authorize(Roles = "Everyone")]
  public class TrackingControllerBase : Controller
  {
    private static readonly byte[] _transparentGiF = new byte[]
    {
        (byte) 71,
        (byte) 73,
        (byte) 70,
        (byte) 56,
        (byte) 57,
        (byte) 97,
        (byte) 1,
        (byte) 0,
        (byte) 1,
        (byte) 0,
        (byte) 240,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 33,
        (byte) 249,
        (byte) 4,
        (byte) 1,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 44,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 0,
        (byte) 1,
        (byte) 0,
        (byte) 1,
        (byte) 0,
        (byte) 0,
        (byte) 2,
        (byte) 2,
        (byte) 68,
        (byte) 1,
        (byte) 0,
        (byte) 59
    };

    /// <summary>
    /// Returns a 1x1 image so no error image is rendered to the user.
    /// </summary>
    [OutputCache(VaryByParam = "*", Duration = 0, NoStore = true)]
    protected virtual ActionResult ReturnTransparentGifImage()
    {
      // Don't cache the result.
      var cache = Response.Cache;
      cache.SetValidUntilExpires(false);
      cache.SetCacheability(HttpCacheability.NoCache);
      cache.SetRevalidation(HttpCacheRevalidation.ProxyCaches);
      cache.SetProxyMaxAge(TimeSpan.Zero);
      cache.SetExpires(DateTime.UtcNow.AddMonths(-1));
      cache.AppendCacheExtension("private");
      cache.AppendCacheExtension("no-cache=Set-Cookie");
      return new FileStreamResult(new MemoryStream(_transparentGiF), "image/gif");
    }
  }
}
