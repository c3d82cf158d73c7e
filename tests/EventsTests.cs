/*
 * Tests that drive the running site over HTTP through the Site helpers and then check its JSON
 * answers and the rows it leaves in PostgreSQL. Several of them count events before and after
 * creating one, so other tests adding events at the same time would change those counts. The
 * assembly attribute therefore runs the test classes one after another.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using PicApp1.Models;
    using Xunit;

    public class EventsTests
    {
        /// <summary>
        /// Gives each run a different spot on the map, so events left by earlier runs are unlikely
        /// to fall inside the radii checked there.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>
        /// Posts as user 1 and returns the answer's "data" member, a count that the callers parse
        /// with int.Parse.
        /// </summary>
        private static string NearYou(double lat, double lon, string onlyInLocation, string radius)
        {
            return Site.Json(Site.Post("Events/IsEventNearYou", "userID", "1", "lat", lat.ToString("R"), "lon", lon.ToString("R"), "onlyInLocation", onlyInLocation, "radius", radius))["data"];
        }

        [Fact]
        public void CreateNewEvent_ReusesALocationOfTheSameName_AndGetAllLocationsEventsGroupsThem()
        {
            string place = Site.Unique("Place"), first = Site.Unique("First"), second = Site.Unique("Second");
            // The two events get different ids but are given the same place name.
            Assert.NotEqual(Site.CreateEvent(first, 31.5, 34.5, place), Site.CreateEvent(second, 10, 10, place));

            // Exactly one Locations row is expected for the name, so the second event reused the
            // first one's location.
            Assert.Equal(1L, Site.Scalar("SELECT count(*) FROM dbo.\"Locations\" WHERE \"LocationName\" = @p0", place));
            var group = ((object[])Site.Json(Site.Post("Events/GetAllLocationsEvents"))).Cast<dynamic>().Single(g => g["LocationName"]["LocationName"] == place);
            Assert.Equal(new[] { first, second }, ((object[])group["Events"]).Cast<dynamic>().Select(e => (string)e["EventName"]).OrderBy(n => n));
        }

        [Fact]
        public void IsEventNearYou_InLocation_CountsTheEventsWithinTheRadiusInMetres()
        {
            // Random.Next(-60, 60) gives -60 to 59, so with NextDouble added the latitude lies in
            // [-60, 60) and the longitude in [-170, 170). The counts are taken first, so only the
            // difference made by the new event is asserted.
            double lat = Random.Next(-60, 60) + Random.NextDouble(), lon = Random.Next(-170, 170) + Random.NextDouble();
            string within5000 = NearYou(lat, lon, "true", "5000"), within500 = NearYou(lat, lon, "true", "500");

            Site.CreateEvent(Site.Unique("Near"), lat + 0.009, lon);   // about 1 km north

            // 0.009 degrees of latitude is about 111 km × 0.009 ≈ 1 km. That is inside 5000 m, so
            // the count grows by one, and outside 500 m, so the next count stays unchanged.
            Assert.Equal(int.Parse(within5000) + 1, int.Parse(NearYou(lat, lon, "true", "5000")));
            Assert.Equal(within500, NearYou(lat, lon, "true", "500"));
        }

        [Fact]
        public void IsEventNearYou_NotInLocation_CountsTheEventsThatHaveALocation()
        {
            // With onlyInLocation false the point and radius do not limit the count. An event at
            // (1, 1), far more than 500 m from (0, 0), is still counted.
            var before = int.Parse(NearYou(0, 0, "false", "500"));
            Site.CreateEvent(Site.Unique("Anywhere"), 1, 1);
            Assert.Equal(before + 1, int.Parse(NearYou(0, 0, "false", "500")));
        }

        [Fact]
        public void FindByName_AnswersTheEventsWhoseNameContainsTheText()
        {
            var name = Site.Unique("Wedding_100%");
            var id = Site.CreateEvent(name, 5, 5);

            // Searches with part of the name, dropping its first eight characters, and expects
            // exactly the one event created here.
            var found = (object[])Site.Json(Site.Post("Events/FindByName", "str", name.Substring(8)));
            Assert.Equal(id, ((dynamic)found.Single())["EventId"]);
            // the text is matched as it is: '_' and '%' are no wildcards
            Assert.Empty((object[])Site.Json(Site.Post("Events/FindByName", "str", "Wedding_1_0% " + name.Substring(13))));
        }

        [Fact]
        public void GetAllEvents_AnswersTheIdAndNameOfEveryEvent()
        {
            var name = Site.Unique("Concert");
            var id = Site.CreateEvent(name, 6, 6);
            Assert.Contains(((object[])Site.Json(Site.Post("Events/GetAllEvents"))).Cast<dynamic>(), e => e["EventId"] == id && e["EventName"] == name);
        }

        [Fact]
        public void AnEventSentAndReceived_KeepsItsState_AndTracksThePicturesAddedToIt()
        {
            // Sends a new Event through DataContractSerializer the way a client would, then reads
            // it back.
            var serializer = new DataContractSerializer(typeof(Event));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new Event { EventName = "Sent" });
            stream.Position = 0;
            var received = (Event)serializer.ReadObject(stream);

            // A new tracker starts as Added, and the deserializing flag lets the sent State be
            // written back even while tracking is off.
            Assert.Equal(ObjectState.Added, received.ChangeTracker.State);
            var picture = new Pic();
            // Tracking must be on before the add. Adding to Pics is expected to set the picture's
            // Event back to the same instance.
            received.StartTracking().Pics.Add(picture);
            Assert.Same(received, picture.Event);
        }
    }
}
