/*
 * Checks the per-user views, the JSON list of a user's events and the profile page, each built
 * from events created and pictures uploaded in the test itself.
 */
namespace Tests
{
    using System;
    using System.Linq;
    using Xunit;

    public class UserTests
    {
        [Fact]
        public void UserEvents_AreTheEventsTheUserOwnsOrPostedTo_NewestFirst()
        {
            var userId = (DateTime.UtcNow.Ticks + 2).ToString();
            // The user owns one event, posts twice to an event owned by another id, and has no
            // part in a third.
            var owned = Site.CreateEvent(Site.Unique("Owned"), 1, 1, userId: userId);
            var joined = Site.CreateEvent(Site.Unique("Joined"), 1, 1, userId: "999");
            Site.CreateEvent(Site.Unique("Other"), 1, 1, userId: "999");
            Site.Upload(joined, userId, 40, 30);
            Site.Upload(joined, userId, 40, 30);

            var events = ((object[])Site.Json(Site.Post("User/UserEvents", "userID", userId))).Cast<dynamic>().ToList();
            // Two uploads still give one entry for the joined event, and the event created later
            // comes first.
            Assert.Equal(new[] { joined, owned }, events.Select(e => (int)e["EventId"]));
            Assert.StartsWith("uploadedimages/small-image-", (string)events[0]["ThumbLink"]);
        }

        [Fact]
        public void Profile_ShowsTheUsersEventsGroupedByLocation()
        {
            var userId = (DateTime.UtcNow.Ticks + 3).ToString();
            string place = Site.Unique("City"), name = Site.Unique("Festival"), second = Site.Unique("Fair");
            Site.Upload(Site.CreateEvent(name, 1, 1, place), userId, 40, 30);
            Site.Upload(Site.CreateEvent(second, 1, 1, place), userId, 40, 30);

            var page = Site.Get("User/Profile?userID=" + userId);
            // Splitting on the heading leaves exactly one piece after it only when the heading
            // appears once, so both events must sit under one location heading.
            Assert.Single(page.Split(new[] { "<h2>" + place + "</h2>" }, StringSplitOptions.None).Skip(1));
            Assert.Contains(name + "</a>", page);
            Assert.Contains(second + "</a>", page);
        }
    }
}
