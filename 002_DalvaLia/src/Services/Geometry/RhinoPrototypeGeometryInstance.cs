/*
 * Holds one prototype-backed instance: the element to draw, its world transform, and the
 * occurrence and prototype-root ids, with no validation.
 */
using DalvaLia.Models;
using Rhino.Geometry;

namespace DalvaLia.Services.Geometry
{
    /// <summary>
    /// Represents one prototype-backed Rhino instance.
    /// </summary>
    internal sealed class RhinoPrototypeGeometryInstance
    {
        public QuanelinElementDto SourceElement { get; set; }
        public Transform WorldTransform { get; set; }
        public string OccurrenceId { get; set; }
        public string PrototypeRootId { get; set; }
    }
}
