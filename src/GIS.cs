/*
 * Wraps one shared SQLite connection with the SpatiaLite extension loaded and turns query results
 * into JSON strings. Init must run before any query, since every command is built on the _conn
 * field it sets. RunQuery returns plain rows as an indented JSON array of column-to-value objects,
 * built by Serialize and SerializeRow. RunGeoQuery instead builds a GeoJSON FeatureCollection from
 * rows that carry a geometry as GeoJSON text plus its type name. Dispose closes the connection
 * once, and later calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using GeoJSON.Net.Geometry;
using GeoJSON.Net.Feature;

namespace LogisticalApp
{
    internal class GIS : IDisposable
    {
        SQLiteConnection _conn;
        bool disposed = false;

        /// <summary>
        /// Each call replaces the stored connection with a new one opened from connStr. A previous
        /// connection is closed and disposed first only if it is still open.
        /// </summary>
        public void Init(string connStr)
        {
            // Create a connection with gis features (via extension)
            if (_conn != null && _conn.State == ConnectionState.Open)
            {
                _conn.Close();
                _conn.Dispose();
            }

            _conn = new SQLiteConnection(connStr);
            _conn.Open();

            // SQLite rejects LoadExtension unless extensions are enabled on an open connection, so
            // Open, then EnableExtensions, then LoadExtension must stay in this order.
            _conn.EnableExtensions(true);
            _conn.LoadExtension("mod_spatialite.dll");
        }

        public void RunNonQuery(string query)
        {
            using (var cmd = new SQLiteCommand(query, _conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The reader is drained inside Serialize before it is disposed. Each value keeps the type
        /// the reader returns, so an integer column becomes a JSON number.
        /// </summary>
        public string RunQuery(string query)
        {
            using (var cmd = new SQLiteCommand(query, _conn))
            using (var reader = cmd.ExecuteReader())
            {
                var serializedReader = Serialize(reader);

                var json = JsonConvert.SerializeObject(serializedReader, Formatting.Indented);

                return json;
            }
        }

        public string RunGeoQuery(string query)
        {
            List<Feature> geofeatures = new List<Feature>();

            using (var cmd = new SQLiteCommand(query, _conn))
            using (var reader = cmd.ExecuteReader())
            {
                // A query with no rows still returns a valid, empty FeatureCollection rather than
                // an empty string.
                if (!reader.HasRows)
                {
                    var emptyJSON = JsonConvert.SerializeObject(new FeatureCollection(geofeatures));
                    return emptyJSON;
                }

                var settings = new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                };

                // Every column except geo, geometry and geomtype becomes a feature property. For
                // example, columns id, name, geometry and geomtype give properties id and name.
                var properties = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).Where(x => x != "geo" && x != "geometry" && x != "geomtype").ToList();

                while (reader.Read())
                {
                    // Each row must supply geomtype and geometry columns. The geometry text is
                    // parsed as GeoJSON of the type that geomtype names.
                    var geomtype = Convert.ToString(reader["geomtype"]);

                    var featureProperties = properties.ToDictionary(property => property, property => reader[property]);
                    var geometry = Convert.ToString(reader["geometry"]);

                    // The match is exact and case-sensitive, so a row whose geomtype is none of
                    // these six names, such as "point" or "GEOMETRYCOLLECTION", adds no feature.
                    switch (geomtype)
                    {
                        case "POINT":
                            var point = JsonConvert.DeserializeObject<Point>(geometry, settings);
                            geofeatures.Add(new Feature(point, featureProperties));
                            break;
                        case "LINESTRING":
                            var lineString = JsonConvert.DeserializeObject<LineString>(geometry, settings);
                            geofeatures.Add(new Feature(lineString, featureProperties));
                            break;
                        case "POLYGON":
                            var polygon = JsonConvert.DeserializeObject<Polygon>(geometry, settings);
                            geofeatures.Add(new Feature(polygon, featureProperties));
                            break;
                        case "MULTIPOINT":
                            var multiPoint = JsonConvert.DeserializeObject<MultiPoint>(geometry, settings);
                            geofeatures.Add(new Feature(multiPoint, featureProperties));
                            break;
                        case "MULTILINESTRING":
                            var multiLineString = JsonConvert.DeserializeObject<MultiLineString>(geometry, settings);
                            geofeatures.Add(new Feature(multiLineString, featureProperties));
                            break;
                        case "MULTIPOLYGON":
                            var multiPolygon = JsonConvert.DeserializeObject<MultiPolygon>(geometry, settings);
                            geofeatures.Add(new Feature(multiPolygon, featureProperties));
                            break;
                    }
                }
                var featureCollection = new FeatureCollection(geofeatures);
                var json = JsonConvert.SerializeObject(featureCollection);
                return json;
            }
        }

        /// <summary>
        /// Column names are read once up front and reused for every row, and all rows are loaded
        /// into a list before it is returned.
        /// </summary>
        public IEnumerable<Dictionary<string, object>> Serialize(SQLiteDataReader reader)
        {
            var results = new List<Dictionary<string, object>>();
            var cols = new List<string>();
            for (var i = 0; i < reader.FieldCount; i++)
                cols.Add(reader.GetName(i));

            while (reader.Read())
                results.Add(this.SerializeRow(cols, reader));

            return results;
        }

        private Dictionary<string, object> SerializeRow(IEnumerable<string> cols,
                                                    SQLiteDataReader reader)
        {
            var result = new Dictionary<string, object>();
            // Add throws if the query returns two columns with the same name, for example SELECT
            // a, a.
            foreach (var col in cols)
                result.Add(col, reader[col]);
            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag turns repeat calls into no-ops. The connection is only closed when
        /// called from Dispose(), not from the finalizer, because at finalization the managed
        /// connection may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing && _conn != null)
            {
                _conn.Close();
                _conn.Dispose();
            }

            disposed = true;
        }

        /// <summary>
        /// Reached only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~GIS()
        {
            Dispose(false);
        }
    }
}
