namespace PicApp1.Models.SqlHelpers
{
    using System;
    using System.IO;

    public static class SqlConverter
    {
        /// <summary>
        /// A point as the bytes kept in the GpsLocation_Bin columns: well-known binary (WKB), little-endian,
        /// x the longitude and y the latitude, so that PostGIS reads the same bytes.
        /// </summary>
        public struct LatLong
        {
            public double Lat { get; set; }
            public double Long { get; set; }

            public byte[] ToSqlBytes()
            {
                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write((byte)1);   // little-endian
                    writer.Write(1u);        // point
                    writer.Write(Long);
                    writer.Write(Lat);
                    writer.Flush();
                    return stream.ToArray();
                }
            }

            public static LatLong FromSqlBytes(byte[] bytes)
            {
                return new LatLong { Long = BitConverter.ToDouble(bytes, 5), Lat = BitConverter.ToDouble(bytes, 13) };
            }
        }
    }
}
