using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry
{
    /// <summary>
    /// Converts canonical QUANELIN geometry into Rhino geometry.
    /// </summary>
    internal interface IRhinoGeometryConverter
    {
        bool CanConvert(string geometryType);
        /// <summary>
        /// The dispatcher is passed in so a converter can hand nested geometry back for conversion.
        /// </summary>
        IList<Brep> Convert(RhinoGeometryConversionContext context, JObject geometry, RhinoGeometryDispatcher dispatcher);
    }
}
