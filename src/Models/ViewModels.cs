// The view models that the controllers fill.

namespace PicApp1.Models
{
    using System;
    using System.Collections.Generic;

    /// <summary>One picture of the home page's featured event.</summary>
    public class GalleryModel
    {
        public string EventName { get; set; }
        public string EventPlace { get; set; }
        public DateTime EventTime { get; set; }
        public string PictureLink { get; set; }
    }

    /// <summary>The events of the feeder pages, each with its pictures.</summary>
    public class Events
    {
        public List<FeederEvent> Items = new List<FeederEvent>();

        public void AddEvent(FeederEvent feederEvent)
        {
            Items.Add(feederEvent);
        }
    }

    public class FeederEvent
    {
        public int EventId { get; set; }
        public string EventName { get; set; }
        public string LocationName { get; set; }
        public List<Pic> Pictures = new List<Pic>();

        public FeederEvent()
        {
        }

        public FeederEvent(int eventId, string eventName, string locationName)
        {
            EventId = eventId;
            EventName = eventName;
            LocationName = locationName;
        }

        public void AddPicture(Pic picture)
        {
            Pictures.Add(picture);
        }
    }

    /// <summary>An event of a user, as User/UserEvents answers it.</summary>
    public class EventsResult
    {
        public int EventId { get; set; }
        public string EventName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public string ThumbLink { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
    }
}
