/*
 * Accepts an uploaded image, corrects its orientation from EXIF data, and stores three JPEG blobs
 * under names sharing one GUID: the full image, a copy resized with 200 by 200 arguments, and one
 * resized with 800 by 800. It then records a Pic row pointing at the three blob paths. The
 * constructor prepares the blob client and a publicly readable container that UploadFile and list
 * depend on; if that setup throws, both fields stay null. Before saving the Pic, UploadFile adds a
 * User row for the posted Facebook id when none exists. ToStream and RotateImage encode images
 * into rewound memory streams that the uploads read from the start.
 */
namespace PicUp.Controllers
{
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using Microsoft.WindowsAzure;
    using Microsoft.WindowsAzure.StorageClient;
    using System.Data.Services.Client;
    using System.IO;
    using System.Drawing;
    using PicApp1.Models;
    using System.Text;
    using System.Drawing.Drawing2D;
    using PicApp1.Models.SqlHelpers;

    public class UploadController : Controller
    {
        /// <summary>
        /// Created by the constructor; blob names passed to it begin with the container name, so
        /// the client resolves them into the uploadedimages container.
        /// </summary>
        private CloudBlobClient _blobStorage;
        /// <summary>
        /// Container handle that list uses to enumerate uploaded blobs.
        /// </summary>
        private CloudBlobContainer _container;

        public UploadController()
        {
            // A freshly constructed controller always has this field null, so setup runs on every
            // construction.
            if (_blobStorage == null)
            {
                System.Diagnostics.Trace.TraceInformation("================ _blobStorage == null =============" + Environment.NewLine);

                try
                {
                    // Setup blob storage
                    var account = CloudStorageAccount.Parse(CloudConfigurationManager.GetSetting("StorageConnectionString"));
                    _blobStorage = account.CreateCloudBlobClient();
                    // create the container if it doesn't exist.
                    _container = _blobStorage.GetContainerReference("uploadedimages");
                    // Creating the container when it is missing lets the first upload to a new
                    // storage account succeed.
                    _container.CreateIfNotExist();

                    var permissions = _container.GetPermissions();
                    // Container-level public access lets anyone read and list the blobs, which is
                    // what allows files to be served straight from blob storage.
                    permissions.PublicAccess = BlobContainerPublicAccessType.Container;
                    _container.SetPermissions(permissions);
                }
                catch (Exception ex)
                {
                    // Setup failures are only traced, so the controller is still built and later
                    // calls that use the fields throw at that point.
                    System.Diagnostics.Trace.TraceInformation("========================================" + Environment.NewLine);
                    System.Diagnostics.Trace.TraceInformation(" --> Ctor --> UploadController");
                    System.Diagnostics.Trace.TraceInformation(ex.ToString());
                    if (ex.InnerException != null)
                    {
                        System.Diagnostics.Trace.TraceInformation(ex.InnerException.ToString());
                    }
                    System.Diagnostics.Trace.TraceInformation("========================================" + Environment.NewLine);
                }
            }
        }

        // We only store the path in the database. File downloads are served direct from blob storage.
        public ActionResult UploadFile(HttpPostedFileBase file, string lat, string lon, string alt, string heading, string userid, string eventid, string place, string eventLabel)
        {
            System.Diagnostics.Trace.TraceInformation("============= UploadFile STARTED ================" + Environment.NewLine);

            try
            {
                // Every form field arrives as a string and is traced raw before any parsing.
                string extrafields = string.Format("lat={0} lon={1} alt={2} heading={3} userid={4} eventid={5} place={6} eventLabel={7}", lat, lon, alt, heading, userid, eventid, place, eventLabel);
                System.Diagnostics.Trace.TraceInformation(extrafields);


                if (file == null)
                {
                    System.Diagnostics.Trace.TraceInformation("File is null");
                }

                System.Diagnostics.Trace.TraceInformation(Request.ContentType);

                // Falls back to the first posted file when model binding found no part named file,
                // so clients that use another field name still work.
                if (file == null && Request.Files.Count > 0 && Request.Files[0] != null)
                {
                    System.Diagnostics.Trace.TraceInformation(Request.Files[0].FileName);
                    System.Diagnostics.Trace.TraceInformation(Request.Files[0].ContentLength.ToString());
                    file = Request.Files[0];
                }

                // A missing or empty file skips all storage and database work, and the action
                // still redirects to Home as it does on success.
                if (file != null && file.ContentLength > 0)
                {
                    System.Diagnostics.Trace.TraceInformation("============= file != null && file.ContentLength > 0 ================" + Environment.NewLine);

                    System.Diagnostics.Trace.TraceInformation(file.ContentLength.ToString());


                    // GetFileName strips any directory part the client sent; only the extension is
                    // used further on.
                    var fileName = Path.GetFileName(file.FileName);

                    System.Diagnostics.Trace.TraceInformation(string.Format("FileName fomr client : {0}", fileName));

                    if (fileName != null)
                    {
                        System.Diagnostics.Trace.TraceInformation("============= fileName != null================" + Environment.NewLine);

                        var uploadPath = Path.GetTempFileName(); // Mono's System.Drawing reads the EXIF orientation only from a file
                        file.SaveAs(uploadPath);
                        var orginalImage = new Bitmap(uploadPath);

                        //image rotation - if the picture is rotated - we want to get the orginal rotated bitmap
                        var orginalImageStream = RotateImage(orginalImage);
                        System.IO.File.Delete(uploadPath);
                        System.Diagnostics.Trace.TraceInformation("============= Rotate image before save - OK ================" + Environment.NewLine);


                        // One GUID ties the full, small and mid blobs together; for example a
                        // client name photo.png yields uploadedimages/image-{guid}.png,
                        // small-image-{guid}.png and mid-image-{guid}.png.
                        var uniqueBlobName = Guid.NewGuid().ToString();
                        var blobAddressUri = string.Format("uploadedimages/image-{0}{1}", uniqueBlobName, Path.GetExtension(fileName));

                        //think of this as a blob handle (to work with in azure)
                        var blob = _blobStorage.GetBlockBlobReference(blobAddressUri);
                        blob.Properties.ContentType = file.ContentType;

                        // The rotated JPEG stream is decoded once, and this image is the source
                        // for the full upload and both resized copies, so all three share the
                        // corrected orientation.
                        var streamOrginalBitmap = Bitmap.FromStream(orginalImageStream);
                        var orginalBitmapStream = ToStream(streamOrginalBitmap, System.Drawing.Imaging.ImageFormat.Jpeg);

                        blob.UploadFromStream(orginalBitmapStream);
                        System.Diagnostics.Trace.TraceInformation("============= Big (Org size) image save - OK ================" + Environment.NewLine);


                        System.Diagnostics.Trace.TraceInformation("file saved");

                        //! create small version      
                        var smallBitmap = Omu.Drawing.Imager.Resize(streamOrginalBitmap, 200, 200, true);

                        var uniqueBlobNamesmall = string.Format("uploadedimages/small-image-{0}{1}", uniqueBlobName, Path.GetExtension(fileName));
                        var blobsmall = _blobStorage.GetBlockBlobReference(uniqueBlobNamesmall);
                        blobsmall.Properties.ContentType = file.ContentType;

                        var smallBitmapStream = ToStream(smallBitmap, System.Drawing.Imaging.ImageFormat.Jpeg);


                        blobsmall.UploadFromStream(smallBitmapStream);
                        System.Diagnostics.Trace.TraceInformation("============= Small image save - OK ================" + Environment.NewLine);

                        //! create mid version      
                        var midBitmap = Omu.Drawing.Imager.Resize(streamOrginalBitmap, 800, 800, true);

                        // The mid blob follows the same naming and content-type scheme as the
                        // small one, built from the 800 by 800 resize.
                        var uniqueBlobNameMid = string.Format("uploadedimages/mid-image-{0}{1}", uniqueBlobName, Path.GetExtension(fileName));
                        var blobMid = _blobStorage.GetBlockBlobReference(uniqueBlobNameMid);
                        blobMid.Properties.ContentType = file.ContentType;

                        var midBitmapStream = ToStream(midBitmap, System.Drawing.Imaging.ImageFormat.Jpeg);

                        blobMid.UploadFromStream(midBitmapStream);
                        System.Diagnostics.Trace.TraceInformation("============= Mid image save - OK ================" + Environment.NewLine);


                        // The context is disposed in the finally block whether or not the saves
                        // succeed; exceptions still propagate to the outer catch.
                        var entities = new PicApp1.Models.PicupEntities();

                        try
                        {
                            // Save pic to DB and id 
                            var pic = new Pic();
                            pic.DateTaken = DateTime.Now;
                            pic.Description = "test";

                            int eventIdInt = 0;
                            // A missing or unparsable eventid leaves eventIdInt at 0, which is
                            // then stored as the event key.
                            int.TryParse(eventid, out eventIdInt);

                            pic.EventId_FK = eventIdInt;


                            pic.ThumbLink = uniqueBlobNamesmall;
                            pic.MidQLink = uniqueBlobNameMid;
                            pic.Link = blobAddressUri;

                            System.Diagnostics.Trace.TraceInformation(string.Format("uniqueBlobNamesmall={0}", uniqueBlobNamesmall));
                            System.Diagnostics.Trace.TraceInformation(string.Format("uniqueBlobNameMid={0}", uniqueBlobNameMid));
                            System.Diagnostics.Trace.TraceInformation(string.Format("uniqueBlobName={0}", blobAddressUri));

                            #region check user and update or add user by fbid
                            double latBig = 0;
                            double lonBig = 0;

                            double altBig = 0;
                            double headingBig = 0;

                            // Unparsable coordinates, altitude or heading stay 0 instead of
                            // failing the upload.
                            double.TryParse(lat, out latBig);
                            double.TryParse(lon, out lonBig);

                            double.TryParse(alt, out altBig);
                            double.TryParse(heading, out headingBig);


                            Int64 userIdInt = 0;
                            Int64.TryParse(userid, out userIdInt);
                            // A userid of 0, or one that doesn't parse, skips the user lookup but
                            // is still stored as the pic's user key below.
                            if (userIdInt != 0)
                            {
                                // Converting to a local string first means the query compares
                                // against a plain value that the entity query can translate.
                                string facebookId = userIdInt.ToString();
                                if (entities.Users.Where(u => u.FacebookId != null && u.FacebookId == facebookId).Count() == 0)
                                {
                                    System.Diagnostics.Trace.TraceInformation(string.Format("Adding new user to DB with userid={0}", userIdInt));

                                    // If none add the user
                                    var user = new PicApp1.Models.User() { FacebookId = userIdInt.ToString() };

                                    entities.Users.AddObject(user);
                                    // Saved right away, so the user row exists before the pic is
                                    // written in a second SaveChanges.
                                    entities.SaveChanges();

                                    System.Diagnostics.Trace.TraceInformation("USER ADDED OK");

                                }
                            }
                            #endregion

                            pic.UserId_FK = userIdInt;
                            pic.UserId = userid;

                            var sqlGPSvar = new SqlConverter.LatLong();
                            // If either coordinate equals 404, the default LatLong is kept; for
                            // example lat 12.5 with lon 404 stores the default, while input that
                            // fails to parse becomes 0 and is stored as that coordinate.
                            if (latBig != 404 && lonBig != 404)
                            {
                                sqlGPSvar = new SqlConverter.LatLong() { Lat = latBig, Long = lonBig };
                            }

                            pic.GpsLocation_Bin = sqlGPSvar.ToSqlBytes();
                            pic.Altitude = altBig;
                            pic.Heading = headingBig;

                            // Overwrites the description set above with the posted place text.
                            pic.Description = place;

                            entities.Pics.AddObject(pic);
                            entities.SaveChanges();

                            System.Diagnostics.Trace.TraceInformation("============ DONE SaveChanges ok - saved to DB  ===================" + Environment.NewLine);

                        }
                        finally
                        {
                            if (entities != null)
                            {
                                entities.Dispose();
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure in image handling, blob upload or database work returns 500; blobs
                // uploaded before the failure are not removed.
                System.Diagnostics.Trace.TraceInformation("============ ERROR UPLOADING  ===================" + Environment.NewLine);
                System.Diagnostics.Trace.TraceInformation(ex.ToString());
                return new HttpStatusCodeResult(500);
            }

            return RedirectToAction("Index", "Home");
        }

        public string list()
        {
            // Flat listing returns every blob in the container, including those with
            // slash-separated names, as one sequence instead of virtual directories.
            var resultSegment =
                _container.ListBlobs(new BlobRequestOptions() { UseFlatBlobListing = true, BlobListingDetails = BlobListingDetails.All });

            var sb = new StringBuilder();
            foreach (var blb in resultSegment)
            {
                sb.AppendLine("<a href='" + blb.Uri + "'>" + blb.Uri + "</a></br>");
            }

            return sb.ToString();
        }

        public static Stream ToStream(Image image, System.Drawing.Imaging.ImageFormat format)
        {
            var stream = new MemoryStream();
            image.Save(stream, format);
            // Rewinding is required, because otherwise the reader would start at the end of the
            // stream and get no bytes; the caller owns and disposes the stream.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Reads the EXIF orientation property, applies the matching rotate or flip to the image in
        /// place, and returns the result encoded as JPEG in a rewound memory stream.
        /// </summary>
        private static Stream RotateImage(Image image)
        {
            var rotateFlipType = RotateFlipType.RotateNoneFlipNone;
            foreach (var property in image.PropertyItems)
            {
                // Only the orientation property matters; other properties are ignored, and a
                // missing one leaves the image unrotated.
                if (property.Id == 0x0112)
                {
                    // The first byte of the value is taken as the orientation code 1 to 8; any
                    // other code matches no case and leaves RotateNoneFlipNone. For example code 6
                    // turns the image 90 degrees clockwise.
                    int orientationValue = property.Value[0];
                    switch (orientationValue)
                    {
                        case 1:
                            rotateFlipType = RotateFlipType.RotateNoneFlipNone; //No rotation required.
                            break;
                        case 2:
                            rotateFlipType = RotateFlipType.RotateNoneFlipX;
                            break;
                        case 3:
                            rotateFlipType = RotateFlipType.Rotate180FlipNone;
                            break;
                        case 4:
                            rotateFlipType = RotateFlipType.Rotate180FlipX;
                            break;
                        case 5:
                            rotateFlipType = RotateFlipType.Rotate90FlipX;
                            break;
                        case 6:
                            rotateFlipType = RotateFlipType.Rotate90FlipNone;//90 rotation
                            break;
                        case 7:
                            rotateFlipType = RotateFlipType.Rotate270FlipX;
                            break;
                        case 8:
                            rotateFlipType = RotateFlipType.Rotate270FlipNone;//270 rotation
                            break;
                    }
                }
            }

            // RotateFlip changes the image object itself, so the caller's bitmap is also rotated
            // after this call.
            image.RotateFlip(rotateFlipType);

            {
                var ms = new System.IO.MemoryStream();
                // The output is JPEG whatever format the upload had.
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                ms.Position = 0;
                return ms;
            }
        }

        public ActionResult Upload()
        {
            return View();
        }

    }
}
