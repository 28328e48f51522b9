/*
 * Base controller for tracking endpoints, open to the Everyone role, whose helper answers a
 * request with a GIF image held in a static byte array. The headers it sets forbid browser and
 * proxy caching, so every page load that references the image reaches the server again.
 */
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
    /// <summary>
    /// Served as is with content type image/gif. Each response wraps this shared array in a new
    /// MemoryStream, so the array must never be altered.
    /// </summary>
    private static readonly byte[] _transparentGif = new byte[]
    {
        71,
        73,
        70,
        56,
        57,
        97,
        1,
        0,
        1,
        0,
        240,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        0,
        33,
        249,
        4,
        1,
        0,
        0,
        0,
        0,
        44,
        0,
        0,
        0,
        0,
        1,
        0,
        1,
        0,
        0,
        2,
        2,
        68,
        1,
        0,
        59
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
      // An expiry a month in the past makes any cache treat the response as already stale.
      cache.SetExpires(DateTime.UtcNow.AddMonths(-1));
      cache.AppendCacheExtension("private");
      cache.AppendCacheExtension("no-cache=Set-Cookie");
      return new FileStreamResult(new MemoryStream(_transparentGif), "image/gif");
    }
  }
}
