// Stand-in for RhinoCommon's document, object attributes and tables (Rhino can't be had here):
// only the members the plug-in calls (../shared/rhino-api.md), kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private uint _undoSerial;

        internal RhinoDoc()
        {
        }

        public static RhinoDoc ActiveDoc { get; internal set; }
        /// <summary>
        /// Fixed at 0.001 with no setter in this stub; in Rhino the tolerance comes from the
        /// document's unit settings and can be set.
        /// </summary>
        public double ModelAbsoluteTolerance { get; } = 0.001;
        public ObjectTable Objects { get; } = new ObjectTable();
        public LayerTable Layers { get; } = new LayerTable();
        public MaterialTable Materials { get; } = new MaterialTable();
        public ViewTable Views { get; } = new ViewTable();

        /// <summary>
        /// Only counts serial numbers and records no changes, so nothing can be undone, unlike
        /// Rhino, where the record lets the user undo what the command changed.
        /// </summary>
        public uint BeginUndoRecord(string description)
        {
            return ++_undoSerial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            return undoRecordSerialNumber == _undoSerial;
        }
    }
}

namespace Rhino.DocObjects
{
    public enum ObjectColorSource
    {
        ColorFromLayer,
        ColorFromObject
    }

    public enum ObjectMaterialSource
    {
        MaterialFromLayer,
        MaterialFromObject
    }

    public enum ObjectType
    {
        AnyObject
    }

    public sealed class ObjectAttributes
    {
        private NameValueCollection _userStrings = new NameValueCollection();

        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) _userStrings.Remove(key);
            else _userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key) => _userStrings[key];

        public NameValueCollection GetUserStrings() => new NameValueCollection(_userStrings);

        internal ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new NameValueCollection(_userStrings);
            return copy;
        }
    }

    public sealed class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; }
        internal GeometryBase Geometry { get; }
    }

    public sealed class ObjRef
    {
        private readonly RhinoDoc _doc;
        private readonly Guid _id;

        internal ObjRef(RhinoDoc doc, Guid id)
        {
            _doc = doc;
            _id = id;
        }

        public RhinoObject Object() => _doc.Objects.Find(_id);
    }

    public sealed class Layer
    {
        public string Name { get; set; }
    }

    public sealed class Material
    {
        public string Name { get; set; }
        public Color DiffuseColor { get; set; }
        public double Transparency { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        /// <summary>The attributes are copied, as Rhino does, so the caller may reuse them.</summary>
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes);

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes);

        public bool Delete(Guid objectId, bool quiet) => _objects.RemoveAll(o => o.Id == objectId) > 0;

        internal RhinoObject Find(Guid id) => _objects.Find(o => o.Id == id);

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry == null || !geometry.IsValid) return Guid.Empty;
            var rhinoObject = new RhinoObject(geometry, (attributes ?? new ObjectAttributes()).Duplicate());
            _objects.Add(rhinoObject);
            return rhinoObject.Id;
        }
    }

    public sealed class LayerTable
    {
        private readonly List<Layer> _layers = new List<Layer> { new Layer { Name = "Default" } };

        public int CurrentLayerIndex { get; set; }
        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];

        public int Find(string layerName, bool ignoreDeletedLayers) =>
            _layers.FindIndex(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The color argument is ignored in this stub; Rhino gives the new layer that color.
        /// </summary>
        public int Add(string layerName, Color layerColor)
        {
            if (string.IsNullOrWhiteSpace(layerName) || Find(layerName, true) >= 0) return -1;
            _layers.Add(new Layer { Name = layerName });
            return _layers.Count - 1;
        }
    }

    public sealed class MaterialTable
    {
        private readonly List<Material> _materials = new List<Material>();

        public int Count => _materials.Count;
        public Material this[int index] => _materials[index];

        public int Add(Material material)
        {
            if (material == null) return -1;
            _materials.Add(material);
            return _materials.Count - 1;
        }
    }

    public sealed class ViewTable
    {
        /// <summary>No viewport here: the host lists the document's objects after each command.</summary>
        public void Redraw()
        {
        }
    }
}
