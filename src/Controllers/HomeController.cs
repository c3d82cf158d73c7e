/*
 * An ASP.NET MVC controller whose actions serve the photo pages from the PicupEntities data
 * context. Index puts Google sign-in settings in ViewBag and, when the query string carries an
 * access token, looks up the user's Google profile. It then loads the pictures of one fixed event,
 * joined with its location. Other actions pass all pictures to gallery, mobile and map views,
 * return picture links as JSON, or group joined event and picture rows into an Events model for
 * DemoIndex and Feeder. No context is kept on the controller; each action that reads data creates
 * its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Entity;
using System.Configuration;
using PicApp1.Models;
using System.Web.Mvc;
using System.Net;
using System.Diagnostics;
using System.IO;
using PicApp1.Models.SqlHelpers;

namespace PicApp1.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Trouble()
        {
            return View("Trouble");
        }

        //
        // GET: /Home/

        public ActionResult Index()
        {           
            Trace.TraceInformation("============= HOME PAGE LOADED ================" + Environment.NewLine);
            // The AppSettings indexer returns null for a missing key, so calling ToString here
            // throws if either Google setting is absent from configuration.
            string client_id = System.Configuration.ConfigurationSettings.AppSettings["google_clientId"].ToString();
            string redirecturi = System.Configuration.ConfigurationSettings.AppSettings["google_RedirectUrl"].ToString();
            ViewBag.Client_ID = client_id;
            ViewBag.Return_url = redirecturi;
            // This runs before the view is returned, so any profile values it puts in ViewBag are
            // available when the view renders.
            GoogleLogin();
            using (PicupEntities db = new PicupEntities())
            {
                // get the pictures of the featured event
                List<GalleryModel> gm = new List<GalleryModel>();
                // These are inner joins, so each picture of the event gives one row, and an event
                // with no pictures or no matching location gives none.
                var q = (from e in db.Events
                         where e.EventId == 888
                         join pic in db.Pics on e.EventId equals pic.EventId_FK
                         join l in db.Locations on e.LocationId_FK equals l.LocationId
                         select new GalleryModel {
                         EventName = e.EventName,
                         EventPlace = l.LocationName,
                         EventTime = e.StartDate,
                         PictureLink = pic.MidQLink
                         }
                         );
                foreach (var item in q.ToList())
                {
                    gm.Add(new GalleryModel { EventName = item.EventName, EventPlace = item.EventPlace, EventTime = item.EventTime, PictureLink = item.PictureLink });
                }
                Trace.TraceInformation("============= Loading 10 pics for home page ================" + Environment.NewLine);
                // There is no orderby, so the rows taken follow the database's return order. With
                // 250 pictures, ViewBag gets the first 10 and the model gets the first 100.
                ViewBag.GalleryModel = gm.Take(10).ToList();
                return View(gm.Take(100).ToList());
            }
        } 
        
        //Check Google Login here
        private void GoogleLogin() 
        { 
            // Without an access_token parameter, the profile fields stay unset in ViewBag.
            if (Request.QueryString["access_token"] != null)
            {
                // The token is appended straight onto the configured URL, so that setting must end
                // exactly where the token belongs.
                string userinfoUrl = System.Configuration.ConfigurationSettings.AppSettings["google_UserinfoUrl"] + Request.QueryString["access_token"];
                WebClient wc = new WebClient();
                // The request is synchronous, and a network or HTTP failure raises a WebException
                // that propagates out of Index.
                Stream ds = wc.OpenRead(userinfoUrl);
                string strResponse;
                using (StreamReader sr = new StreamReader(ds))
                {
                    strResponse = sr.ReadToEnd();
                }
                var userinfo = Newtonsoft.Json.Linq.JObject.Parse(strResponse);
                // A property missing from the JSON casts to null here rather than throwing.
                ViewBag.Email_address = (string)userinfo["email"];
                ViewBag.Google_ID = (string)userinfo["id"];
                ViewBag.firstName = (string)userinfo["given_name"];
                ViewBag.LastName = (string)userinfo["family_name"];
            }
        }

        public ActionResult About()
        {
            PicupEntities mdata = new PicupEntities();
            return View();
        }

        public ActionResult Images()
        {

            PicupEntities mdata = new PicupEntities();
            // Include("Event") loads each picture's event in the same query, so the Gallery view
            // can read it.
            List<Pic> picmodel = mdata.Pics.Include("Event").ToList();
            return View("Gallery", picmodel);
        }


        public string GalleryAll()
        {
            string result;
            using (PicupEntities mdata = new PicupEntities())
            {
                // The inner join drops pictures whose EventId_FK matches no event.
                var all = (from p in mdata.Pics
                           join e in mdata.Events on p.EventId_FK equals e.EventId
                           select new { Link = p.Link, ThumbLink = p.ThumbLink });

                // Serialization enumerates the query, so it has to happen inside the using block,
                // before the context is disposed. The output is a JSON array of objects with Link
                // and ThumbLink.
                result = Newtonsoft.Json.JsonConvert.SerializeObject(all);
            }
            return result;
        }

        public ActionResult ImagesMobile()
        {

            PicupEntities mdata = new PicupEntities();
            List<Pic> picmodel = mdata.Pics.ToList();
            return View("ImagesMobile", picmodel);
        }

        public ActionResult Map()
        {

            PicupEntities mdata = new PicupEntities();
            List<Pic> picmodel = mdata.Pics.ToList();
            foreach (Pic p in picmodel)
            {
                // Location is not read from the database; it is decoded from the stored GPS bytes
                // for each picture before the view renders.
                p.Location = SqlConverter.LatLong.FromSqlBytes(p.GpsLocation_Bin);
            }

            return View("Map", picmodel);
        }

        public ActionResult DemoIndex()
        {
            using (PicupEntities mdata = new PicupEntities())
            {
                Events ev = new Events();
                // we gonna take 10 events
                var q = (from e in mdata.Events.Take(10)
                         join l in mdata.Locations on e.LocationId_FK equals l.LocationId
                         join pic in mdata.Pics on e.EventId equals pic.EventId_FK
                         select new { LocationName = l.LocationName, EventId = e.EventId, EventName = e.EventName, Picture = pic });

                FeederEvent cur_ev = new FeederEvent();
                int cur_evid = 0;
                foreach (var el in q)
                {
                    // A new FeederEvent starts whenever the event id differs from the previous
                    // row's. This grouping relies on each event's rows arriving consecutively. For
                    // example, ids 5, 5, 7 give two events holding two pictures and one picture.
                    if (el.EventId != cur_evid)
                    {
                        cur_evid = el.EventId;
                        cur_ev = new FeederEvent(el.EventId, el.EventName, el.LocationName);
                        cur_ev.AddPicture(el.Picture);
                        ev.AddEvent(cur_ev);
                    }
                    else
                    {
                        cur_ev.AddPicture(el.Picture);
                    }
                }
                return View("DemoIndex", ev);
            }
        }
        public ActionResult Feeder()
        {
            using (PicupEntities mdata = new PicupEntities())
            {
                Events ev = new Events();

                // This is the same grouping as DemoIndex, but over every event that has a location
                // and at least one picture.
                var q = (from e in mdata.Events
                         join l in mdata.Locations on e.LocationId_FK equals l.LocationId
                         join pic in mdata.Pics on e.EventId equals pic.EventId_FK
                         select new { LocationName = l.LocationName, EventId = e.EventId, EventName = e.EventName, Picture = pic });


                FeederEvent cur_ev = new FeederEvent();
                int cur_evid = 0;
                foreach (var el in q)
                {
                    if (el.EventId != cur_evid)
                    {
                        cur_evid = el.EventId;
                        cur_ev = new FeederEvent(el.EventId, el.EventName, el.LocationName);
                        cur_ev.AddPicture(el.Picture);
                        ev.AddEvent(cur_ev);
                    }
                    else
                    {
                        cur_ev.AddPicture(el.Picture);
                    }
                }
                return View("Feeder", ev);
            }
        }
    }
}
