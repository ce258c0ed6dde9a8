// Stand-in for GeoJSON.Net (not served here): the six geometry types, read by Newtonsoft.Json from
// GeoJSON text and written back with their type and their coordinates as read.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net.Geometry
{
    public interface IGeometryObject
    {
    }

    public abstract class GeometryObject : IGeometryObject
    {
        /// <summary>The GeoJSON type, which is the class's name.</summary>
        [JsonProperty("type", Order = 0)]
        public string Type => GetType().Name;

        [JsonProperty("coordinates", Order = 1)]
        public JToken Coordinates { get; set; }
    }

    public class Point : GeometryObject
    {
    }

    public class LineString : GeometryObject
    {
    }

    public class Polygon : GeometryObject
    {
    }

    public class MultiPoint : GeometryObject
    {
    }

    public class MultiLineString : GeometryObject
    {
    }

    public class MultiPolygon : GeometryObject
    {
    }
}
