// Stand-in for GeoJSON.Net (not served here): Feature and FeatureCollection, written as GeoJSON.
using System.Collections.Generic;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;

namespace GeoJSON.Net.Feature
{
    public class Feature
    {
        public Feature(IGeometryObject geometry, IDictionary<string, object> properties = null)
        {
            Geometry = geometry;
            Properties = properties ?? new Dictionary<string, object>();
        }

        [JsonProperty("type")]
        public string Type => "Feature";

        [JsonProperty("geometry")]
        public IGeometryObject Geometry { get; }

        [JsonProperty("properties")]
        public IDictionary<string, object> Properties { get; }
    }

    public class FeatureCollection
    {
        public FeatureCollection(List<Feature> features)
        {
            Features = features;
        }

        [JsonProperty("type")]
        public string Type => "FeatureCollection";

        [JsonProperty("features")]
        public List<Feature> Features { get; }
    }
}
