/*
 * Checks the upload flow end to end. Each test creates an event, posts a generated JPEG through
 * the site, then reads the database and the stored files to see what the upload produced. The
 * tests share one database, so names and user ids are made unique per run. Row counts are compared
 * before and after rather than against fixed totals.
 */
namespace Tests
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using PicApp1.Models.SqlHelpers;
    using Xunit;

    public class UploadTests
    {
        /// <summary>
        /// Links are paths relative to the web root, so the stored files are read from disk; the
        /// using releases the file lock that Image.FromFile holds.
        /// </summary>
        private static Size StoredSize(string link)
        {
            using (var image = Image.FromFile(Path.Combine(Site.WebRoot, link))) return image.Size;
        }

        [Fact]
        public void UploadPage_PostsTheFormToUploadFile()
        {
            var page = Site.Get("Upload/Upload");
            Assert.Contains("action=\"/Upload/UploadFile\"", page);
            Assert.Contains("multipart/form-data", page);
            foreach (var field in new[] { "file", "lat", "lon", "alt", "heading", "userid", "eventid", "place", "eventLabel" })
                Assert.Contains("name=\"" + field + "\"", page);
        }

        [Fact]
        public void UploadFile_StoresThreeTurnedSizes_APicRow_AndOneUserRow()
        {
            // Clock ticks give a user id that no earlier run used. The other tests add 1, 2 or 3,
            // so their ids differ when tests start within the same tick.
            var userId = DateTime.UtcNow.Ticks.ToString();
            var eventId = Site.CreateEvent(Site.Unique("Upload"), 1, 2);

            var response = Site.Upload(eventId, userId, 1200, 900, orientation: 6);
            // A successful upload redirects to the site root, and a second upload by the same user
            // also gets a 302.
            Assert.Equal("/", response.Headers.Location.OriginalString);
            Assert.Equal(302, (int)Site.Upload(eventId, userId).StatusCode);

            // Two uploads by one id still leave a single user row, while both pictures are stored.
            Assert.Equal(1L, Site.Scalar("SELECT count(*) FROM dbo.\"Users\" WHERE \"FacebookId\" = @p0", userId));
            Assert.Equal(2L, Site.Scalar("SELECT count(*) FROM dbo.\"Pics\" WHERE \"EventId_FK\" = @p0 AND \"UserId\" = @p1", eventId, userId));
            // Reads a column of the event's lowest PicId, which is the first upload, the one sent
            // with orientation 6.
            Func<string, string> first = column => (string)Site.Scalar("SELECT \"" + column + "\" FROM dbo.\"Pics\" WHERE \"EventId_FK\" = @p0 ORDER BY \"PicId\" LIMIT 1", eventId);
            Assert.Equal(new Size(900, 1200), StoredSize(first("Link")));       // EXIF orientation 6: turned a quarter
            // The expected sizes keep the turned aspect: 900 x 1200 becomes 600 x 800 for the
            // middle size and 150 x 200 for the thumbnail.
            Assert.Equal(new Size(600, 800), StoredSize(first("MidQLink")));
            Assert.Equal(new Size(150, 200), StoredSize(first("ThumbLink")));
            // The place form field is stored as the description.
            Assert.Equal("Harbour", first("Description"));
            // The location is stored as bytes and decoded with the app's own converter; 32.1 and
            // 34.8 are Upload's defaults.
            var point = SqlConverter.LatLong.FromSqlBytes((byte[])Site.Scalar("SELECT \"GpsLocation_Bin\" FROM dbo.\"Pics\" WHERE \"EventId_FK\" = @p0 LIMIT 1", eventId));
            Assert.Equal(32.1, point.Lat);
            Assert.Equal(34.8, point.Long);
        }

        [Fact]
        public void UploadFile_At404_StoresTheEmptyPoint()
        {
            var eventId = Site.CreateEvent(Site.Unique("Nowhere"), 1, 2);
            // Sends 404 for both coordinates; the stored point must equal a default-constructed
            // LatLong.
            Site.Upload(eventId, "77", lat: "404", lon: "404");

            var point = SqlConverter.LatLong.FromSqlBytes((byte[])Site.Scalar("SELECT \"GpsLocation_Bin\" FROM dbo.\"Pics\" WHERE \"EventId_FK\" = @p0", eventId));
            Assert.Equal(new SqlConverter.LatLong(), point);
        }

        [Fact]
        public void UploadFile_WithoutAFile_StoresNothingAndRedirects()
        {
            var pictures = Site.Scalar("SELECT count(*) FROM dbo.\"Pics\"");
            // A form with only an event id and no file part.
            var response = Site.Send("Upload/UploadFile", new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.StringContent("1"), "eventid" } });
            Assert.Equal("/", response.Headers.Location.OriginalString);
            Assert.Equal(pictures, Site.Scalar("SELECT count(*) FROM dbo.\"Pics\""));
        }

        [Fact]
        public void UploadFile_OfAFileThatIsNoImage_FailsAndStoresNothing()
        {
            var pictures = Site.Scalar("SELECT count(*) FROM dbo.\"Pics\"");
            var form = new System.Net.Http.MultipartFormDataContent { { new System.Net.Http.StringContent("1"), "eventid" } };
            // Three bytes under a JPEG name: the site answers 500, and the count of pictures must
            // not change.
            form.Add(new System.Net.Http.ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "photo.jpg");
            Assert.Equal(500, (int)Site.Send("Upload/UploadFile", form).StatusCode);
            Assert.Equal(pictures, Site.Scalar("SELECT count(*) FROM dbo.\"Pics\""));
        }

        [Fact]
        public void List_LinksEveryStoredBlob_AndEachLinkOpensItsImage()
        {
            var eventId = Site.CreateEvent(Site.Unique("Listed"), 1, 2);
            Site.Upload(eventId, "78");
            var link = (string)Site.Scalar("SELECT \"ThumbLink\" FROM dbo.\"Pics\" WHERE \"EventId_FK\" = @p0", eventId);

            var list = Site.Get("Upload/list");
            // The list page links each blob by the site address plus its stored link.
            Assert.Contains("<a href='" + Site.Address + link + "'>", list);
            var image = Site.Send(link);
            Assert.Equal("image/jpeg", image.Content.Headers.ContentType.MediaType);
            // The default 640 x 480 upload gives a 200 x 150 thumbnail, matching the 150 x 200 of
            // the turned upload in the test above.
            Assert.Equal(new Size(200, 150), Image.FromStream(image.Content.ReadAsStreamAsync().Result).Size);
        }

        [Fact]
        public void EventPictures_AndTheEventsOfAFacebookId_ComeFromTheUploads()
        {
            var userId = (DateTime.UtcNow.Ticks + 1).ToString();
            var eventId = Site.CreateEvent(Site.Unique("Album"), 1, 2);
            // Thirteen small uploads, while the endpoint is expected to answer with twelve of
            // them.
            for (var i = 0; i < 13; i++) Site.Upload(eventId, userId, 40, 30);

            var pictures = ((object[])Site.Json(Site.Post("Events/GetEventPictures", "eventId", eventId.ToString()))).Cast<dynamic>().ToList();
            Assert.Equal(12, pictures.Count);
            Assert.All(pictures, p => Assert.Equal(userId, p["UserId"]));

            var events = ((object[])Site.Json(Site.Post("Events/GetEventsForFacebookId", "fId", userId))).Cast<dynamic>();
            Assert.NotEmpty(events);
            // The fresh user posted only to this event, so each event listed for it must be this
            // one.
            Assert.All(events, e => Assert.Equal(eventId, e["EventId"]));
        }
    }
}
