/*
 * Fetches the site's pages over HTTP and checks that they show the data set up here, such as
 * events, uploaded pictures and GPS points. Some tests insert rows or upload pictures first. It
 * also checks how a new session is sent on by its user agent, and how the home page shows a Google
 * user when given an access token.
 */
namespace Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using Xunit;

    public class PagesTests
    {
        /// <summary>
        /// An Android phone's user agent, which the site treats as mobile. The desktop one below is
        /// not.
        /// </summary>
        private const string Android = "Mozilla/5.0 (Linux; Android 14; Pixel 8) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Mobile Safari/537.36";
        private const string Desktop = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";

        [Fact]
        public void Home_WithoutAToken_OffersTheSignIn_AndWithOne_ShowsTheGoogleUser()
        {
            // the featured event 888, made here when the database has none
            Site.Scalar("INSERT INTO dbo.\"Events\" VALUES (888, 'Featured', now(), now(), 1, '1', @p0) ON CONFLICT DO NOTHING;" +
                "SELECT setval(pg_get_serial_sequence('dbo.\"Events\"', 'EventId'), (SELECT max(\"EventId\") FROM dbo.\"Events\"))",
                Site.Scalar("SELECT \"LocationId_FK\" FROM dbo.\"Events\" WHERE \"EventId\" = @p0", Site.CreateEvent(Site.Unique("Any"), 1, 1)));
            // The picture is uploaded to event 888, which the home page features. The newest
            // picture's MidQLink is what the home page is expected to show.
            Site.Upload(888, "88", 40, 30);
            var mid = (string)Site.Scalar("SELECT \"MidQLink\" FROM dbo.\"Pics\" WHERE \"EventId_FK\" = 888 ORDER BY \"PicId\" DESC LIMIT 1");

            Assert.Contains("Sign in with Google", Site.Get(""));
            Assert.Contains("<img src=\"/" + mid + "\" alt=\"Featured\" />", Site.Get(""));
            Assert.Contains("client_id=picup-web.apps.googleusercontent.example", Site.Get("Home/Index"));

            var alice = Site.Get("?access_token=alice");
            var bob = Site.Get("?access_token=bob");
            Assert.Contains("Signed in as Alice Tester (alice@gmail.example, Google id 10", alice);
            Assert.Contains("Signed in as Bob Tester (bob@gmail.example, Google id 10", bob);
            Assert.Contains("Signed in as David Tester (david@gmail.example, Google id 10", Site.Get("?access_token=david"));
        }

        [Fact]
        public void InformationPages_Open()
        {
            foreach (var page in new[] { "Home/Trouble", "Home/About", "Share/Download", "Support/Index", "Gallery/Index" })
                Assert.Contains("<h1>", Site.Get(page));
        }

        [Fact]
        public void PicturePages_ShowTheUploadedPictures()
        {
            var name = Site.Unique("Picnic");
            var eventId = Site.CreateEvent(name, 1, 1, Site.Unique("Park"));
            // A single upload to a new event, so the Scalar below finds exactly its one thumbnail.
            Site.Upload(eventId, "31", 40, 30, lat: "45.25", lon: "7.5");
            var thumb = (string)Site.Scalar("SELECT \"ThumbLink\" FROM dbo.\"Pics\" WHERE \"EventId_FK\" = @p0", eventId);

            foreach (var page in new[] { "Home/Images", "Home/Map", "Home/Feeder" })
                Assert.Contains("/" + thumb, Site.Get(page));
            // The mobile page links the mid-size file, whose name has "mid-" where the thumbnail's
            // has "small-". GalleryAll links the full picture, whose name has neither prefix.
            Assert.Contains("/" + thumb.Replace("small-", "mid-"), Site.Get("Home/ImagesMobile"));
            Assert.Contains("<td>45.25</td><td>7.5</td>", Site.Get("Home/Map"));
            Assert.Contains(name, Site.Get("Home/Images"));
            Assert.Contains(((object[])Site.Json(Site.Get("Home/GalleryAll"))).Cast<dynamic>(), p => p["ThumbLink"] == thumb && p["Link"] == thumb.Replace("small-", ""));
        }

        [Fact]
        public void DemoIndex_ShowsTheFirstTenEventsWithTheirPictures()
        {
            Site.CreateEvent(Site.Unique("Opening"), 1, 1);
            // The lowest EventId is among the first ten events that DemoIndex lists, so its newest
            // picture must show there.
            var first = (int)Site.Scalar("SELECT min(\"EventId\") FROM dbo.\"Events\"");
            Site.Upload(first, "61", 40, 30);
            var thumb = (string)Site.Scalar("SELECT \"ThumbLink\" FROM dbo.\"Pics\" WHERE \"EventId_FK\" = @p0 ORDER BY \"PicId\" DESC LIMIT 1", first);

            var page = Site.Get("Home/DemoIndex");
            Assert.Contains("eventId=" + first + "\"", page);
            Assert.Contains("/" + thumb, page);
        }

        [Fact]
        public void GalleryPages_ShowTheAlbum_ItsContributors_AndItsOpenGraphTags()
        {
            var name = Site.Unique("Regatta");
            var eventId = Site.CreateEvent(name, 43.5, 16.25);
            Site.Upload(eventId, "51", 40, 30);
            Site.Upload(eventId, "52", 40, 30);
            // Contributor "51" uploads twice, yet the album's list is expected to name each
            // contributor once: "51" and "52".
            Site.Upload(eventId, "51", 40, 30);
            var mid = (string)Site.Scalar("SELECT \"MidQLink\" FROM dbo.\"Pics\" WHERE \"EventId_FK\" = @p0 ORDER BY \"PicId\" LIMIT 1", eventId);

            var album = Site.Get("Gallery/GalleryByEventId?eventId=" + eventId);
            Assert.Contains("<h1>" + name + "</h1>", album);
            Assert.Contains(mid, album);
            // Each list item starts with its two-character contributor, which is read after
            // splitting the page on "<li>".
            Assert.Equal(new[] { "51", "52" }, album.Split(new[] { "<li>" }, StringSplitOptions.None).Skip(1).Select(s => s.Substring(0, 2)).OrderBy(s => s));

            var picture = Site.Get("Gallery/GalleryOpenImageApi?eventId=" + eventId + "&imageurl=" + mid);
            Assert.Contains("Location: 43.5, 16.25", picture);
            Assert.Contains("<li>52</li>", picture);

            var tags = Site.Get("Gallery/GalleryFacebookImageThumbApi?eventId=" + eventId);
            Assert.Contains("<meta property='og:title' content='" + name + "'>", tags);
            // The og tags hold the link HTML-encoded, so the expected text is encoded the same
            // way.
            Assert.Contains(WebUtility.HtmlEncode(mid), tags);
        }

        [Fact]
        public void NewMobileSessions_AreSentToTheDownloadPageOrTheEventsGallery_OthersAreNot()
        {
            // A mobile request with no session is redirected: to the download page, or to the
            // event's gallery when eventid is given. forceDesktop and desktop agents get the page
            // itself.
            Assert.Equal("/Share/Download?area=mobile", Site.Send("Home/About", userAgent: Android).Headers.Location.OriginalString);
            Assert.Equal("/Gallery/Index/7?area=mobile", Site.Send("Home/About?eventid=7", userAgent: Android).Headers.Location.OriginalString);
            Assert.Equal(HttpStatusCode.OK, Site.Send("Home/About?forceDesktop=true", userAgent: Android).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Site.Send("Home/About", userAgent: Desktop).StatusCode);

            // The session cookie from a desktop request makes a later Android request an existing
            // session, which is not redirected.
            var session = Site.Send("Home/About", userAgent: Desktop).Headers.GetValues("Set-Cookie").First().Split(';')[0];
            Assert.Equal(HttpStatusCode.OK, Site.Send("Home/About", userAgent: Android, cookie: session).StatusCode);
        }
    }
}
