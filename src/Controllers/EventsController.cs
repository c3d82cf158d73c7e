/*
 * Handles event requests as an MVC controller. It creates events, reusing a location when one with
 * the same name already exists and inserting one otherwise. It counts events near a point or
 * across all locations, searches events by name, lists events grouped by location, returns an
 * event's pictures, and lists the events a user has pictures in. Each public action opens its own
 * PicupEntities context in a using block, runs its queries and serializes the result before the
 * context is disposed. A private helper reads a user profile over HTTP from the Facebook Graph
 * API.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using PicApp1.Models;
using System.Data.Entity.SqlServer;
using System.Data.Entity.Core.Objects;
using System.Collections.Generic;
using PicApp1;
using DataAccess;
using Newtonsoft.Json;
using System.Diagnostics;
using PicApp1.Models.SqlHelpers;

namespace PicApp1.Controllers
{
    public class EventsController : Controller
    {
        //
        // GET: /Event/CreateNewEvent

        public String CreateNewEvent(String userID, String eventName, String eventStartDateTime, String eventEndtDateTime,
            String placeLat, String placeLong, String locationID)
        {
            Trace.TraceInformation("================ Create New Event =============" + Environment.NewLine);
            Trace.TraceInformation("================ Received params =============" + Environment.NewLine);
            Trace.TraceInformation("userID: " + userID);
            Trace.TraceInformation("eventName: " + eventName);
            Trace.TraceInformation("eventStartDateTime: " + eventStartDateTime);
            Trace.TraceInformation("eventEndtDateTime: " + eventEndtDateTime);
            Trace.TraceInformation("placeLat: " + placeLat);
            Trace.TraceInformation("placeLong: " + placeLong);
            Trace.TraceInformation("locationID: " + locationID);
            Event currentEvent;
            Location currentLocation;
            Double latitudeParsed;
            Double longitudeParsed;
            long userIDParsed;
            long eventStartDateTimeParsed;
            long eventEndDateTimeParsed;

            // The start and end arrive as milliseconds since the Unix epoch; a value that fails to
            // parse stays 0 and becomes 1970-01-01 00:00:00 UTC.
            long.TryParse(eventStartDateTime, out eventStartDateTimeParsed);
            long.TryParse(eventEndtDateTime, out eventEndDateTimeParsed);

            
            // Adds the milliseconds as ticks, at 10,000 ticks per millisecond, to the epoch; for
            // example 1000 adds 10,000,000 ticks and gives 1970-01-01 00:00:01 UTC.
            var epochTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
            DateTime eventStartTime = new DateTime(epochTicks + eventStartDateTimeParsed * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            DateTime eventEndTime = new DateTime(epochTicks + eventEndDateTimeParsed * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            Trace.TraceInformation("eventStartDateTimeParesd: " + eventStartTime.ToString());

            // An unparsable userID leaves OwnerId at 0, while the raw string is still stored in
            // tempOwnerId. Unparsable coordinates become 0.
            long.TryParse(userID, out userIDParsed);
            Double.TryParse(placeLat, out latitudeParsed);
            Double.TryParse(placeLong, out longitudeParsed);


            using (PicupEntities db = new PicupEntities())
            {
                currentEvent = new Event
                {
                    EventName = eventName,
                    StartDate = eventStartTime,
                    EndDate = eventEndTime,
                    OwnerId = userIDParsed,
                    tempOwnerId = userID
                };

                //find existing location or create new location
                currentLocation = db.Locations.FirstOrDefault
                (l => l.LocationName == locationID);

                // Locations are matched only by name equal to locationID, so an existing match is
                // reused and the lat/long sent with this request are ignored.
                if (currentLocation != null)
                {
                    //location exist in db, use that id
                    currentEvent.LocationId_FK = currentLocation.LocationId;
                }
                else
                {
                    // Packs the parsed coordinates into the byte form kept in GpsLocation_Bin.
                    SqlConverter.LatLong p = default(SqlConverter.LatLong);
                    p.Lat = latitudeParsed;
                    p.Long = longitudeParsed;
                    //create new lcoation entry
                    Location newLocation = new Location
                    {
                        LocationName = locationID,
                        GpsLocation_Bin = p.ToSqlBytes() 
                    };
                    db.Locations.AddObject(newLocation);
                    db.SaveChanges();//update the db so we can use the id generated
                    currentEvent.LocationId_FK = newLocation.LocationId;
                }

                //create new event in DB
                db.Events.AddObject(currentEvent);
                //save changes
                db.SaveChanges();

                //return newly created id
                return currentEvent.EventId.ToString();
            }
        }


        /// <summary>
        /// Decodes the stored bytes and compares both coordinates with exact double equality, so
        /// values that differ only by rounding do not match.
        /// </summary>
        private static bool CompareBinLocation(Double longitudeParsed, Double latitudeParsed, Location l)
        {
            SqlConverter.LatLong l1 = SqlConverter.LatLong.FromSqlBytes(l.GpsLocation_Bin);

            return l1.Lat == latitudeParsed && SqlConverter.LatLong.FromSqlBytes(l.GpsLocation_Bin).Long == longitudeParsed;
        }

        /// <summary>
        /// Returns a JSON object whose data field holds an event count as a string.
        /// </summary>
        public JsonResult IsEventNearYou(String userID, String lat, String lon, String onlyInLocation, String radius)
        {
            bool oneLocation = true;
            // TryParse sets oneLocation to false when onlyInLocation is missing or not
            // "true"/"false", so the initial true does not survive bad input.
            Boolean.TryParse(onlyInLocation, out oneLocation);
            bool radiusHasValue = false;
            bool latHasValue = false;
            bool lonHasValue = false;
            int radiusParsed;
            radiusHasValue = int.TryParse(radius, out radiusParsed);
            Double latitudeParsed = 0;
            latHasValue = Double.TryParse(lat, out latitudeParsed);
            Double longitudeParsed = 0;
            lonHasValue = Double.TryParse(lon, out longitudeParsed);
            // The radius search runs only when all four inputs parse. For example "True", "5",
            // "32.1", "34.8" take this branch, and a missing radius falls through to the count
            // over all locations.
            if (oneLocation && radiusHasValue && latHasValue && lonHasValue)
            {
                using (var dbfind = new PicupEntities())
                {
                    // The count is the number of rows that the context's GetEventsInRadius returns
                    // for this point and radius.
                    List<EventsInRadius> lst = dbfind.GetEventsInRadius(latitudeParsed, longitudeParsed, radiusParsed).ToList();
                    return Json(new { data = lst.Count.ToString() });
                }
            }
            else
            {
                using (PicupEntities db = new PicupEntities())
                {
                    // The inner join with Locations drops events with no matching location. The
                    // group join into pic keeps events that have no pictures and takes ThumbLink
                    // from the first picture.
                    var objeventsCountAtLocation =
                        from l in db.Locations
                        join e in db.Events
                        on l.LocationId equals e.LocationId_FK
                        join p in db.Pics
                        on e.EventId equals p.EventId_FK into pic
                        select new
                        {
                            EventId = e.EventId,
                            EventName = e.EventName,
                            StartDate = e.StartDate,
                            EndDate = e.EndDate,
                            LocationId = l.LocationId,
                            ThumbLink = pic.FirstOrDefault().ThumbLink,
                            LocationName = l.LocationName
                        };
                    // Distinct runs over the whole projected row before the rows are counted in
                    // memory.
                    return Json(new { data = objeventsCountAtLocation.Distinct().ToList().Count.ToString() });
                }
            }
        }





        public String FindByName(String str)
        {

            using (PicupEntities db = new PicupEntities())
            {
                // Matches event names that contain str anywhere. The result is serialized with
                // Json.NET and returned as a raw string instead of a JsonResult.
                var events = db.Events.Where(e => e.EventName.Contains(str)).ToList<Event>();
                return JsonConvert.SerializeObject(events);
            }
        }


        public JsonResult GetAllLocationsEvents()
        {


            using (PicupEntities db = new PicupEntities())
            {
                // Groups event names by location name. Because the key is an anonymous object,
                // each LocationName in the output is itself an object with a LocationName
                // property. Events holds the group's {EventName} items.
                var objevents =
             from l in db.Locations
             join e in db.Events
             on l.LocationId equals e.LocationId_FK
             group new { EventName = e.EventName } by new { LocationName = l.LocationName } into g
             select new
             {
                 LocationName = g.Key,
                 Events = g
             };
                return Json(objevents.ToList());
            }


        }

        public JsonResult GetAllEvents()
        {

            using (PicupEntities db = new PicupEntities())
            {
                var objevents =
                    from e in db.Events
                    select new
                    {
                        EventId = e.EventId,
                        EventName = e.EventName
                    };


                return Json(objevents.ToList());
            }


        }
        public JsonResult GetEventPictures(String eventId)
        {
            // Int32.Parse throws on a missing or non-numeric eventId, so bad input ends the
            // request with an exception.
            int eventID = Int32.Parse(eventId);

            using (PicupEntities db = new PicupEntities())
            {
                var objevents =
                    from e in db.Events
                    join p in db.Pics
                    on e.EventId equals p.EventId_FK
                    select new
                    {
                        e,
                        p
                    };
                // Filters the joined rows to one event and keeps at most 12 pictures. With no
                // ordering, the database decides which 12 are returned.
                IQueryable<Pic> pics = objevents.Where(eventPic => (eventPic.e.EventId == eventID)).Select(eventPic => eventPic.p)
                     .Take(12);
                return Json(pics.ToList());
            }


        }
        public JsonResult GetEventsForFacebookId(String fId)
        {
            // Int64.Parse throws on a non-numeric fId, so only numeric ids reach the query.
            long fIdLong = Int64.Parse(fId);
            using (PicupEntities db = new PicupEntities())
            {
                // Picture owners are matched on the string form of the id.
                var pics = db.Pics.Where(u => u.UserId.Equals(fId));
                // The join yields one row per matching picture, so an event appears once for each
                // picture the user has in it.
                var objevents =
                    from e in db.Events
                    join p in pics
                    on e.EventId equals p.EventId_FK
                    select new
                    {
                        EventName = e.EventName,
                        EventId = e.EventId
                    };
                return Json(objevents.ToList());
            }


        }

        /// <summary>
        /// Requests the public Graph profile for userId and deserializes it into a FacebookUser.
        /// Any failure in the request, the read or the parse returns a FacebookUser with only id
        /// set.
        /// </summary>
        private FacebookUser GetFacebookDetails(String userId)
        {
            try
            {
                Trace.TraceInformation("==============GetFacebookDetails==================" + Environment.NewLine);
                System.Web.Script.Serialization.JavaScriptSerializer jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                System.Net.WebRequest request = System.Net.WebRequest.Create("http://graph.facebook.com/" + userId);
                System.Net.WebResponse response = request.GetResponse();
                System.IO.Stream data = response.GetResponseStream();

                // retrieve the output from HTTP request
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Reads the response in 8192-byte chunks until Read returns 0. Each chunk is
                // decoded as ASCII, so non-ASCII bytes do not keep their characters.
                byte[] buf = new byte[8192];
                string tempString = null;
                int count = 0;
                do
                {
                    count = data.Read(buf, 0, buf.Length);
                    if (count != 0)
                    {
                        tempString = System.Text.Encoding.ASCII.GetString(buf, 0, count);
                        sb.Append(tempString);
                    }
                }
                while (count > 0);
                FacebookUser objFacebookUser = jsonSerializer.Deserialize<FacebookUser>(sb.ToString());
                // Sets link to the profile picture URL for the same id. If this assignment throws,
                // the exception is swallowed and the user is returned without a link.
                try
                {
                    objFacebookUser.link = String.Format("https://graph.facebook.com/{0}/picture", userId);
                }
                catch (Exception)
                {
                }

                return objFacebookUser;
            }
            catch (Exception)
            {
            }


            return new FacebookUser { id = userId };
        }

    }
}
