/*
 * Round-trips a point through ToSqlBytes and FromSqlBytes, then has PostGIS decode the same bytes.
 * Its text form lists longitude before latitude.
 */
namespace Tests
{
    using PicApp1.Models.SqlHelpers;
    using Xunit;

    public class LatLongTests
    {
        [Fact]
        public void ThePointsBytesReadBack_AndPostGisReadsTheSamePoint()
        {
            var bytes = new SqlConverter.LatLong { Lat = 32.0853, Long = -34.7818 }.ToSqlBytes();

            var point = SqlConverter.LatLong.FromSqlBytes(bytes);
            Assert.Equal(32.0853, point.Lat);
            Assert.Equal(-34.7818, point.Long);
            Assert.Equal("POINT(-34.7818 32.0853)", Site.Scalar("SELECT ST_AsText(ST_GeomFromWKB(@p0))", bytes));
        }
    }
}
