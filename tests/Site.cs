/*
 * Drives the running site over HTTP and reads its PostgreSQL database directly, so a test can act
 * as a client and then check what was stored. Send builds every request. Get and Post wrap Send
 * and throw on a non-success status. CreateEvent and Upload post the site's forms with fixed field
 * values, and Upload sends a JPEG that Jpeg builds in memory. Scalar runs one parameterised query
 * on a fresh connection.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Web.Script.Serialization;
    using Npgsql;

    /// <summary>The running site, as the Android app and browsers call it.</summary>
    public static class Site
    {
        public const string Address = "http://127.0.0.1:8080/";
        /// <summary>
        /// Resolves the site's source folder two levels above the test output directory; stored
        /// image links are read relative to it.
        /// </summary>
        public static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "src"));
        /// <summary>
        /// Redirects are not followed, so a test can read a 302 and its Location header. Cookies
        /// are not kept, so the only cookie sent is the one Send adds. One client serves every
        /// call.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(Address) };

        /// <summary>
        /// A request without form content is a GET, and one with content is a POST; the call blocks
        /// until the response arrives.
        /// </summary>
        public static HttpResponseMessage Send(string path, HttpContent form = null, string userAgent = null, string cookie = null)
        {
            var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, path) { Content = form };
            // TryAddWithoutValidation accepts user agent strings that strict header parsing would
            // reject.
            if (userAgent != null) request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            if (cookie != null) request.Headers.Add("Cookie", cookie);
            return Client.SendAsync(request).Result;
        }

        public static string Get(string path)
        {
            var response = Send(path);
            var text = response.Content.ReadAsStringAsync().Result;
            // Only 2xx counts as success, so a redirect also throws here; the message carries the
            // path, the status code and the body.
            if (!response.IsSuccessStatusCode) throw new HttpRequestException(path + ": " + (int)response.StatusCode + " " + text);
            return text;
        }

        public static string Post(string path, params string[] fields)
        {
            // fields alternate name and value. With an odd count the last name is dropped, so five
            // strings give two pairs.
            var pairs = Enumerable.Range(0, fields.Length / 2).Select(i => new KeyValuePair<string, string>(fields[2 * i], fields[2 * i + 1]));
            var response = Send(path, new FormUrlEncodedContent(pairs));
            var text = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode) throw new HttpRequestException(path + ": " + (int)response.StatusCode + " " + text);
            return text;
        }

        /// <summary>
        /// JSON objects come back as dictionaries and arrays as object[], which is why callers cast
        /// the result to object[].
        /// </summary>
        public static dynamic Json(string text)
        {
            return new JavaScriptSerializer().DeserializeObject(text);
        }

        public static string Unique(string name)
        {
            // Eight hex characters of a new GUID keep names from clashing between runs against the
            // same database.
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Creates an event at a location of its own (or the named one) and answers its id.</summary>
        public static int CreateEvent(string eventName, double lat, double lon, string location = null, string userId = "4242")
        {
            // The site answers with the new event's id as plain text. "R" keeps the coordinates
            // round-trippable. Without a location name, each event gets a place of its own.
            return int.Parse(Post("Events/CreateNewEvent", "userID", userId, "eventName", eventName, "eventStartDateTime", "1700000000000",
                "eventEndtDateTime", "1700003600000", "placeLat", lat.ToString("R"), "placeLong", lon.ToString("R"), "locationID", location ?? Unique("Place")));
        }

        /// <summary>Uploads a width x height JPEG whose EXIF orientation is the one given; answers the response.</summary>
        public static HttpResponseMessage Upload(int eventId, string userId, int width = 640, int height = 480, int orientation = 1, string lat = "32.1", string lon = "34.8")
        {
            var form = new MultipartFormDataContent();
            // lat and lon are passed as strings, exactly as the form field values are sent.
            foreach (var field in new Dictionary<string, string> { { "lat", lat }, { "lon", lon }, { "alt", "12" }, { "heading", "90" }, { "userid", userId }, { "eventid", eventId.ToString() }, { "place", "Harbour" }, { "eventLabel", "x" } })
            {
                form.Add(new StringContent(field.Value), field.Key);
            }
            var image = new ByteArrayContent(Jpeg(width, height, orientation));
            image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
            // The image goes in the file part, with a JPEG content type and a file name.
            form.Add(image, "file", "photo.jpg");
            return Send("Upload/UploadFile", form);
        }

        private static byte[] Jpeg(int width, int height, int orientation)
        {
            var stream = new MemoryStream();
            // A blank bitmap of the requested size, encoded as JPEG.
            using (var bitmap = new Bitmap(width, height)) bitmap.Save(stream, ImageFormat.Jpeg);
            var jpeg = stream.ToArray();
            // an APP1 segment: "Exif", a little-endian TIFF header and one IFD entry, 0x0112 orientation (SHORT)
            var exif = new byte[] { 0xFF, 0xE1, 0, 34, 0x45, 0x78, 0x69, 0x66, 0, 0, 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, (byte)orientation, 0, 0, 0, 0, 0, 0, 0 };
            // The segment goes right after the two-byte start-of-image marker, so it is the first
            // segment a reader meets.
            return jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray();
        }

        public static object Scalar(string sql, params object[] values)
        {
            // Each call opens and disposes its own connection.
            using (var connection = new NpgsqlConnection("Host=127.0.0.1;Database=picup;Username=picup;Password=picup"))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                // Values bind to @p0, @p1 and so on, in order. ExecuteScalar answers the first
                // column of the first row, so count(*) comes back as a long.
                for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("p" + i, values[i]);
                return command.ExecuteScalar();
            }
        }
    }
}
