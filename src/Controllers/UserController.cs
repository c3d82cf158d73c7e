using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using PicApp1.Models;
using System.Data.Entity.Core.Objects;
using Newtonsoft.Json;
using System.Diagnostics;

namespace PicApp1.Controllers
{
    public class UserController : Controller
    {
        public ActionResult Profile(string userID)
        {
            // userID must be numeric: long.Parse throws on null or other text.
            long UID = long.Parse(userID);

            List<UserEventByLocationsResult> result;

            using (PicupEntities db = new PicupEntities())
            {
                result = db.Pics.Where(pp => pp.UserId.Equals(userID))     // pics by current user
                    .DistinctBy(pic => pic.EventId_FK)                     // select pic per event
                    .Join(db.Events,                                       // join to events
                          p => p.EventId_FK,						       // pic event id to event id
                          e => e.EventId,
                          (p, e) => new { p, e })
                    .Join(db.Locations,                                    // join to locations to get the location name
                          e => e.e.LocationId_FK,
                          l => l.LocationId,
                          (e, l) => new { e, l })
                    .GroupBy(e => new EventKey { LocationName = e.l.LocationName }, //  group locations by city
                             e => new EventProjection
                             {                                             // list of events ordered by city
                                 EventId = e.e.e.EventId,
                                 EventName = e.e.e.EventName,
                                 EventPictureLink = e.e.p.ThumbLink
                             })
                    .Select(g => new UserEventByLocationsResult { EventKey = g.Key, Events = g })
                    .ToList();

                // reverse the order to show the latest events from the latest city first
                result.Reverse();
            }

            return View(result);
        }

        /// <summary>
        /// Only traces the arguments and always answers "OK"; nothing is stored.
        /// </summary>
        public string Login(string userID, string email, string fullName, string platform)
        {
            Trace.TraceWarning(string.Format("userId={0}, email={1}, fullName={2} platform={3} time={4}", 
                userID, email, fullName, platform, DateTime.Now));
            return "OK";
        }

        /// <summary>
        /// Returns JSON for the events the user owns (tempOwnerId) or has posted pictures to.
        /// </summary>
        public string UserEvents(string userID)
        {
            // get all events that user has created and joined
            string response;
            using (PicupEntities db = new PicupEntities())
            {
                var ownedEvents = (from e in db.Events
                                   where e.tempOwnerId == userID
                                   join l in db.Locations on e.LocationId_FK equals l.LocationId
                                   select new EventsResult
                                   {
                                       EventId = e.EventId,
                                       EventName = e.EventName,
                                       StartDate = e.StartDate,
                                       EndDate = e.EndDate,
                                       ThumbLink = "",
                                       LocationId = l.LocationId,
                                       LocationName = l.LocationName
                                   }).ToList();

                // events the user has posted pictures to
                var joinedEvents = db.Pics.Where(pp => pp.UserId == userID)
                    .DistinctBy(pic => pic.EventId_FK)
                    .Join(db.Events,
                          p => p.EventId_FK,
                          e => e.EventId,
                          (p, e) => new { p, e })
                    .Join(db.Locations,
                          e => e.e.LocationId_FK,
                          l => l.LocationId,
                          (e, l) => new EventsResult
                          {
                              EventId = e.e.EventId,
                              EventName = e.e.EventName,
                              StartDate = e.e.StartDate,
                              EndDate = e.e.EndDate,
                              LocationId = l.LocationId,
                              ThumbLink = e.p.ThumbLink,
                              LocationName = l.LocationName
                          })
                    .Distinct()
                    .ToList();

                // Union keeps joinedEvents first, and Distinct keeps the first entry for each
                // EventId. An event that is both owned and joined therefore keeps the joined
                // entry, which has a thumbnail.
                var userEvents = joinedEvents.Union(ownedEvents)
                                             .Distinct(new EventsComparer())
                                             .OrderBy(e => e.EventId)
                                             .ToList();

                // latest events first
                userEvents.Reverse();

                response = JsonConvert.SerializeObject(userEvents);
            }

            return response;
        }
    }      
}

/// <summary>
/// Treats two results as the same event when their EventId matches.
/// </summary>
class EventsComparer : IEqualityComparer<EventsResult>
{
    public bool Equals(EventsResult x, EventsResult y)
    {
        // Check whether the compared objects reference the same data.
        if (Object.ReferenceEquals(x, y)) return true;

        // Check whether any of the compared objects is null.
        if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
            return false;

        return x.EventId == y.EventId;
    }

    public int GetHashCode(EventsResult eventres)
    {
        // Check whether the object is null
        if (Object.ReferenceEquals(eventres, null)) return 0;

        // Get hash code for the Event field.
        int hashEventId = eventres.EventId == 0 ? 0 : eventres.EventId.GetHashCode();

        // Get hash code for the Name field.
        int hashEventName = eventres.EventName.GetHashCode();

        // Calculate the hash code for the event.
        return hashEventId ^ hashEventName;
    }
}

/// <summary>
/// The scope is on the location name because that is where we want pics groupped by
/// </summary>
public class EventKey
{
    public string LocationName { get; set; }

    /// <summary>
    /// Keys match on ordinal LocationName equality; two null names are equal and hash to 0.
    /// </summary>
    public override bool Equals(object obj)
    {
        var other = obj as EventKey;
        return other != null && other.LocationName == LocationName;
    }

    public override int GetHashCode()
    {
        return LocationName == null ? 0 : LocationName.GetHashCode();
    }
}

/// <summary>
/// The remainder of the event info to be grouped by the location name.
/// </summary>
public class EventProjection
{
    public int EventId { get; set; }
    public string EventName { get; set; }
    public string EventPictureLink { get; set; }
}

/// <summary>
/// One result per group
/// </summary>
public class UserEventByLocationsResult
{
    public EventKey EventKey { get; set; }
    /// <summary>
    /// The group itself; enumerating it gives the events of that location.
    /// </summary>
    public System.Linq.IGrouping<EventKey, EventProjection> Events { get; set; }
}
