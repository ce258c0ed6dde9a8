using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LogisticalApp.Tests
{
    /// <summary>sqLite, on a new file database with SpatiaLite loaded.</summary>
    public class GISTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own database file.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sqlite");
        private readonly GIS gis = new GIS();

        public GISTests()
        {
            gis.Init($"Data Source={file}");
            gis.RunNonQuery("CREATE TABLE places (name TEXT, geo BLOB)");
        }

        public void Dispose()
        {
            // The connection is disposed first, so that it no longer holds the file when the file
            // is deleted.
            gis.Dispose();
            File.Delete(file);
        }

        [Fact]
        public void InitAgainOpensTheExistingFileInPlaceOfTheFirstConnection()
        {
            gis.RunNonQuery("INSERT INTO places (name) VALUES ('kept')");

            // The row written before must still be there, so a second Init opens the file rather
            // than recreating it.
            gis.Init($"Data Source={file}");

            Assert.Equal("kept", (string)JArray.Parse(gis.RunQuery("SELECT name FROM places"))[0]["name"]);
        }

        [Fact]
        public void RunQueryGivesRowsAsIndentedJson()
        {
            gis.RunNonQuery("INSERT INTO places VALUES ('a', MakePoint(1.5, 2, 4326))");

            // The expected text is written with \r\n and mapped to Environment.NewLine, so the
            // check holds on either line ending.
            Assert.Equal("[\r\n  {\r\n    \"name\": \"a\",\r\n    \"wkt\": \"POINT(1.5 2)\",\r\n    \"srid\": 4326\r\n  }\r\n]".Replace("\r\n", Environment.NewLine),
                gis.RunQuery("SELECT name, AsText(geo) AS wkt, Srid(geo) AS srid FROM places"));
            // No rows gives "[]", not an empty string.
            Assert.Equal("[]", gis.RunQuery("SELECT name FROM places WHERE name = 'none'"));
        }

        [Fact]
        public void RunGeoQueryMakesFeaturesOfTheSixTypesAndDropsOthers()
        {
            // GeometryCollection must stay last: Take(6) expects the other six types as features,
            // in insert order, with it dropped.
            var shapes = new[]
            {
                ("Point", "POINT(1 2)"),
                ("LineString", "LINESTRING(0 0, 1 1)"),
                ("Polygon", "POLYGON((0 0, 1 0, 1 1, 0 0))"),
                ("MultiPoint", "MULTIPOINT(0 0, 1 1)"),
                ("MultiLineString", "MULTILINESTRING((0 0, 1 1), (2 2, 3 3))"),
                ("MultiPolygon", "MULTIPOLYGON(((0 0, 1 0, 1 1, 0 0)))"),
                ("GeometryCollection", "GEOMETRYCOLLECTION(POINT(1 1))"),
            };
            foreach (var (name, wkt) in shapes)
            {
                gis.RunNonQuery($"INSERT INTO places VALUES ('{name}', GeomFromText('{wkt}'))");
            }

            var collection = JObject.Parse(gis.RunGeoQuery("SELECT name, GeometryType(geo) AS geomtype, AsGeoJSON(geo) AS geometry, geo FROM places"));

            Assert.Equal("FeatureCollection", (string)collection["type"]);
            var features = collection["features"].ToArray();
            Assert.Equal(shapes.Take(6).Select(shape => shape.Item1), features.Select(feature => (string)feature["geometry"]["type"]));
            foreach (var feature in features)
            {
                var name = (string)feature["properties"]["name"];
                Assert.Equal("Feature", (string)feature["type"]);
                // Only name becomes a property; geomtype, geometry and the raw geo column do not.
                Assert.Equal(new[] { "name" }, ((JObject)feature["properties"]).Properties().Select(property => property.Name));
                // Each feature's coordinates must match SpatiaLite's own AsGeoJSON for the same
                // row.
                var geometry = JObject.Parse((string)JArray.Parse(gis.RunQuery($"SELECT AsGeoJSON(geo) AS g FROM places WHERE name = '{name}'"))[0]["g"]);
                Assert.True(JToken.DeepEquals(geometry["coordinates"], feature["geometry"]["coordinates"]), name);
            }
        }

        [Fact]
        public void RunGeoQueryWithNoRowsGivesAnEmptyCollection()
        {
            // With no rows there is still a FeatureCollection, with an empty features array.
            var collection = JObject.Parse(gis.RunGeoQuery("SELECT GeometryType(geo) AS geomtype, AsGeoJSON(geo) AS geometry FROM places"));

            Assert.Equal("FeatureCollection", (string)collection["type"]);
            Assert.Empty(collection["features"]);
        }
    }
}
