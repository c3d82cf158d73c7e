using System;
using System.Linq;
using System.Web.Mvc;
using PicApp1.Models;
using System.Diagnostics;
using System.Text;
using PicApp1.Models.SqlHelpers;
using System.Data.SqlTypes;


namespace PicApp1.Controllers
{
    /// <summary>
    /// Actions fill ViewBag values for the shared Index view; ShowFullGallery and
    /// GalleryOpenImageApi are the strings "True" or "False", not bools.
    /// </summary>
    public class GalleryController : Controller
    {
        //
        // GET: /Gallery/
        public ActionResult Index()
        {
            // The plain gallery has no event, so its name is empty, its id is 0 and the full
            // gallery is shown.
            ViewBag.EventName = "";
            ViewBag.ShowFullGallery = "True";
            ViewBag.EventID = 0;
            return View();
        }

        //version 1.1 open graph, it will show 1 image and n used on the page
        public ActionResult GalleryByEventId(int eventId)
        {
            //get event name
            var db = new PicupEntities();
            var albumEvent = db.Events.FirstOrDefault(e => e.EventId == eventId);
            ViewBag.EventName = albumEvent.EventName;

            //get first image, if no first image default image
            var firstPic = db.Pics.Where(e => e.EventId_FK == eventId).FirstOrDefault();
            string imageurlm = "http://www.sharedalbums.example/content/icon.png";
            if (firstPic != null)
            {
                 imageurlm = firstPic.MidQLink;
            }
            ViewBag.Imageurl = "http://storage.sharedalbums.example/" + imageurlm;

            ViewBag.URL = "http://web.sharedalbums.example/Gallery/GalleryOpenImageApi?eventId=" + eventId + "&imageurl=" + imageurlm;
            
            //hardcode that we do not show the full gallery here
            ViewBag.ShowFullGallery = "False"; // since this is the album page level, we only show one image

            ViewBag.GalleryOpenImageApi = "False";

            ViewBag.EventID = eventId;
        
            ViewBag.URL = "http://web.sharedalbums.example/Gallery/GalleryOpenImageApi?eventId=" + eventId;

            //get the list of users
            IQueryable<Pic> queryUsers = db.Pics.Where(p => p.EventId_FK == eventId);
            // Distinct runs on the user ids in the query. The User objects are built in memory
            // after ToList, one for each user who uploaded to the event.
            var users = queryUsers.Select(p => p.UserId).Distinct().ToList().Select(id => new User { UserId = id }).ToList();

            //get event name
            ViewBag.EventName = albumEvent.EventName;
            // The album page reuses the Index view, with the uploaders as its model.
            return View("Index", users);

        }

        //version 1.1 open graph, it will show 1 image used by facebook only
        public String GalleryFacebookImageThumbApi(int eventId, string imageurl)
        {
            // Returns the Open Graph meta tags as a plain string, not a view.
            var db = new PicupEntities();

            //if in the lookup is done by eventid
            if (string.IsNullOrEmpty(imageurl))
            {
                // With no imageurl given, the event's first picture (MidQLink) is used, or the
                // icon when the event has none.
                var firstPic = db.Pics.Where(e => e.EventId_FK == eventId).FirstOrDefault();
                imageurl = "http://www.sharedalbums.example/content/icon.png";
                if (firstPic != null)
                {
                     imageurl = firstPic.MidQLink;
                }
            }

            string message = string.Format("eventId={0} imageurl={1}", eventId, imageurl);
            Trace.TraceInformation(message);

            //configure viewbag
            ViewBag.ShowFullGallery = "False";  //this will show one image and n with a link to the album page
            ViewBag.GalleryOpenImageApi = "True";
            ViewBag.EventID = eventId;

            ViewBag.Imageurl = imageurl;

            //get imageurl and event name we will need it for the facebook share and build the open graph headers
            var albumEvent = db.Events.FirstOrDefault(e => e.EventId == eventId);
            ViewBag.EventName = albumEvent.EventName;
            string urlthumb = "http://storage.sharedalbums.example/uploadedimages/" + imageurl;

            StringBuilder sb = new StringBuilder();
            // Every content value is attribute-encoded, because imageurl comes from the query
            // string and the event name from the database.
            sb.AppendLine("<meta property='og:url' content='" + System.Web.HttpUtility.HtmlAttributeEncode("http://web.sharedalbums.example/Gallery/GalleryOpenImageApi?eventId=" + eventId + "&imageurl=" + imageurl) + "'>");
            sb.AppendLine("<meta property='og:title' content='" + System.Web.HttpUtility.HtmlAttributeEncode(albumEvent.EventName) + "'>");
            sb.AppendLine("<meta property='og:description' content=' Location Based Shared Albums'>");
            sb.AppendLine("<meta property='og:image' content='" + System.Web.HttpUtility.HtmlAttributeEncode(urlthumb) + "'>");
            sb.AppendLine("<meta property='og:site_name' content='TelvoTix - Location Based Shared Albums'>");
            return sb.ToString();

        }

        //version 1.1 show one image and n within an album open graph share
        public ActionResult GalleryOpenImageApi(int eventId, string imageurl)
        {
            // Like the thumb API, but the fallback picture uses ThumbLink, and the result is the
            // Index view with the event's uploaders.
            var db = new PicupEntities();

            //if in the lookup is done by eventid
            if (string.IsNullOrEmpty(imageurl))
            {
                var firstPic = db.Pics.Where(e => e.EventId_FK == eventId).FirstOrDefault();
                imageurl = "http://www.sharedalbums.example/content/icon.png";
                if (firstPic != null)
                {
                    imageurl = firstPic.ThumbLink;
                }
            }

            var albumEvent = db.Events.FirstOrDefault(e => e.EventId == eventId);
            ViewBag.EventName = albumEvent.EventName;

            ViewBag.ShowFullGallery = "False";  //this will go in and load one image and n
            ViewBag.GalleryOpenImageApi = "True";
            ViewBag.EventID = eventId;
            
            string imageurlm = "http://storage.sharedalbums.example/" + imageurl;

            //assign the image on the selected one
            ViewBag.Imageurl = imageurlm;

            //assign the url
            ViewBag.URL = "http://web.sharedalbums.example/Gallery/GalleryOpenImageApi?eventId=" + eventId + "&imageurl=" + imageurl;

            //query all the userid of this album
            IQueryable<Pic> queryUsers = db.Pics.Where(p => p.EventId_FK == eventId);
            var users = queryUsers.Select(p => p.UserId).Distinct().ToList().Select(id => new User { UserId = id }).ToList();

            //get the location
            var query = 
                from e in db.Events
                join l in db.Locations on e.LocationId_FK equals l.LocationId
                where e.EventId == eventId
                select l;

            // Events without a joined location leave LocationLat and LocationLon unset.
            var location = query.FirstOrDefault();
            if (location != null)
            {
                // A GpsLocation_Bin that fails to convert is only traced, so the page still
                // renders, without coordinates.
                try
                {
                    //send it as another viewbag
                    SqlConverter.LatLong latLong = SqlConverter.LatLong.FromSqlBytes(location.GpsLocation_Bin);
                    ViewBag.LocationLat = latLong.Lat;
                    ViewBag.LocationLon = latLong.Long;
                }
                catch (Exception ex)
                {
                    Trace.TraceInformation(ex.ToString());
                }
            }
            return View("Index", users);
        }
    }
}
