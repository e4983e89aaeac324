// Stand-in for Rhino's document (RhinoDoc) and its tables: objects, layers, groups, strings,
// render materials, ground plane and undo records, kept in memory.
using System.Collections;
using System.Drawing;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; private set; }
        uint _undoSerial;

        RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Views = new ViewTable(this);
        }

        /// <summary>Makes a fresh, empty document (millimetres) and makes it the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName) => ActiveDoc = new RhinoDoc();

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; } = new();
        public GroupTable Groups { get; } = new();
        public StringTable Strings { get; } = new();
        public RenderMaterialTable RenderMaterials { get; } = new();
        public GroundPlane GroundPlane { get; } = new();
        public ViewTable Views { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        /// <summary>
        /// No undo step is kept here: the serial only counts up, so EndUndoRecord is true just for
        /// the latest serial handed out and nothing can be undone, unlike Rhino.
        /// </summary>
        public uint BeginUndoRecord(string description) => ++_undoSerial;
        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber == _undoSerial;
    }
}

namespace Rhino.Collections
{
    /// <summary>Typed key/value store; a Get with the wrong type or a missing key gives the default.</summary>
    public class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> _items = new();
        public int Count => _items.Count;
        public bool ContainsKey(string key) => _items.ContainsKey(key);
        public void Set(string key, int value) => _items[key] = value;
        public void Set(string key, double value) => _items[key] = value;
        public int GetInteger(string key, int defaultValue) => _items.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public double GetDouble(string key, double defaultValue) => _items.TryGetValue(key, out var v) && v is double d ? d : defaultValue;
        public ArchivableDictionary Clone()
        {
            var c = new ArchivableDictionary();
            foreach (var kv in _items) c._items[kv.Key] = kv.Value;
            return c;
        }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 16, Mesh = 32,
        Extrusion = 0x40000000, PolysrfFilter = 0x200000, SubD = 0x1000000, AnyObject = 0xFFFFFFFF,
    }

    public enum MeshType { Default, Render, Analysis, Preview, Any }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }

    public class ObjectAttributes
    {
        internal readonly Dictionary<string, string> UserStrings = new();
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ArchivableDictionary UserDictionary { get; private set; } = new();
        public ObjectMaterialSource MaterialSource { get; set; }
        public RenderMaterial RenderMaterial { get; set; }
        public bool SetUserString(string key, string value) { UserStrings[key] = value; return true; }
        public string GetUserString(string key) => UserStrings.TryGetValue(key, out var v) ? v : null;

        public ObjectAttributes Duplicate()
        {
            var a = (ObjectAttributes)MemberwiseClone();
            a.UserDictionary = UserDictionary.Clone();
            foreach (var kv in UserStrings) a.UserStrings[kv.Key] = kv.Value;
            return a;
        }

    }

    public class RhinoObject
    {
        internal bool Selected;
        internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Id = id; Geometry = geometry; Attributes = attributes;
        }

        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public bool IsHidden { get; internal set; }
        public ObjectType ObjectType => Geometry switch
        {
            Mesh => ObjectType.Mesh, PolylineCurve => ObjectType.Curve, Extrusion => ObjectType.Extrusion,
            Surface => ObjectType.Surface, Brep => ObjectType.Brep, SubD => ObjectType.SubD, _ => ObjectType.None,
        };
        public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;
        /// <summary>
        /// Selection is a plain flag here: hidden or deleted objects get selected too and the
        /// result is always 1, whereas Rhino refuses objects that cannot be selected and returns 0
        /// for them.
        /// </summary>
        public int Select(bool on) { Selected = on; return 1; }
        public bool CommitChanges() => !IsDeleted;
        /// <summary>
        /// Always empty in this stub, unlike Rhino, which returns the object's cached meshes of the
        /// requested type, such as the render meshes of a Brep.
        /// </summary>
        public Mesh[] GetMeshes(MeshType meshType) => Array.Empty<Mesh>();

        internal static RhinoObject Make(Guid id, GeometryBase g, ObjectAttributes a) => g switch
        {
            Mesh => new MeshObject(id, g, a), SubD => new SubDObject(id, g, a), _ => new RhinoObject(id, g, a),
        };
    }

    public class MeshObject : RhinoObject
    {
        internal MeshObject(Guid id, GeometryBase g, ObjectAttributes a) : base(id, g, a) { }
        public Mesh MeshGeometry => (Mesh)Geometry;
    }

    public class SubDObject : RhinoObject
    {
        internal SubDObject(Guid id, GeometryBase g, ObjectAttributes a) : base(id, g, a) { }
    }

    /// <summary>A reference to a document object by id; it resolves to the object's current geometry.</summary>
    public class ObjRef
    {
        readonly RhinoDoc _doc;
        public ObjRef(RhinoDoc doc, Guid id) { _doc = doc; ObjectId = id; }
        public Guid ObjectId { get; }
        public RhinoObject Object() => _doc.Objects.Find(ObjectId);
        public GeometryBase Geometry() => Object()?.Geometry;
        public Mesh Mesh() => Geometry() as Mesh;
    }

    public class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
    }

    public class Layer
    {
        public string Name { get; set; }
        public int Index { get; internal set; }
        public bool IsVisible { get; set; } = true;
    }

    public class Material
    {
        public string Name { get; set; }
        public Color DiffuseColor { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        internal readonly List<RhinoObject> Live = new();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        Guid Add(GeometryBase g, ObjectAttributes attributes)
        {
            var ro = RhinoObject.Make(Guid.NewGuid(), g, attributes?.Duplicate() ?? new ObjectAttributes());
            Live.Add(ro);
            return ro.Id;
        }

        public Guid AddMesh(Mesh mesh) => AddMesh(mesh, null);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => mesh == null ? Guid.Empty : Add(mesh.DuplicateMesh(), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => Add(new PolylineCurve(points), attributes);

        public RhinoObject Find(Guid id) => Live.Find(o => o.Id == id);
        public RhinoObject FindId(Guid id) => Find(id);

        /// <summary>Puts a new object with the same id and attributes in the old one's place; the old one is deleted.</summary>
        public bool Replace(Guid id, Mesh mesh)
        {
            int i = Live.FindIndex(o => o.Id == id);
            if (i < 0 || mesh == null) return false;
            var old = Live[i];
            old.IsDeleted = true;
            Live[i] = RhinoObject.Make(id, mesh.DuplicateMesh(), old.Attributes);
            Live[i].IsHidden = old.IsHidden;
            return true;
        }

        public bool Replace(ObjRef objref, Mesh mesh) => Replace(objref.ObjectId, mesh);

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            var live = Find(obj.Id);
            if (live == null) return false;
            live.Attributes = newAttributes.Duplicate();
            return true;
        }

        public bool Hide(Guid id, bool ignoreLayerMode)
        {
            var o = Find(id);
            if (o == null || o.IsHidden) return false;
            o.IsHidden = true;
            o.Selected = false;
            return true;
        }

        public bool Show(Guid id, bool ignoreLayerMode)
        {
            var o = Find(id);
            if (o == null || !o.IsHidden) return false;
            o.IsHidden = false;
            return true;
        }

        public int UnselectAll()
        {
            int n = 0;
            foreach (var o in Live) if (o.Selected) { o.Selected = false; n++; }
            return n;
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            Live.Where(o => (settings.ObjectTypeFilter & o.ObjectType) != 0
                            && (o.IsHidden ? settings.HiddenObjects : settings.NormalObjects)).ToList();

        public IEnumerator<RhinoObject> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> _layers = new() { new Layer { Name = "Default", Index = 0 } };
        public int Count => _layers.Count;
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;

        public int Add(Layer layer)
        {
            // Layers here have no parents, so a full path is matched against the bare name only,
            // and an empty or already used name gives -1; in Rhino a full path joins parent layer
            // names with ::.
            if (string.IsNullOrEmpty(layer.Name) || FindByFullPath(layer.Name, -1) >= 0) return -1;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public int FindByFullPath(string layerPath, int notFoundReturnValue) =>
            _layers.Find(l => l.Name == layerPath)?.Index ?? notFoundReturnValue;

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GroupTable
    {
        internal readonly List<List<Guid>> Members = new();
        public int Count => Members.Count;
        public int Add(IEnumerable<Guid> objectIds)
        {
            Members.Add(objectIds.ToList());
            return Members.Count - 1;
        }
    }

    /// <summary>Document text entries addressed by section and entry.</summary>
    public class StringTable
    {
        internal readonly SortedDictionary<string, string> Entries = new(StringComparer.Ordinal);
        public string GetValue(string section, string entry) => Entries.TryGetValue(section + "\\" + entry, out var v) ? v : null;
        public string SetString(string section, string entry, string value)
        {
            string old = GetValue(section, entry);
            Entries[section + "\\" + entry] = value;
            return old;
        }
    }

    public class ViewTable
    {
        readonly RhinoDoc _doc;
        internal ViewTable(RhinoDoc doc)
        {
            _doc = doc;
            ActiveView = new Rhino.Display.RhinoView(doc);
        }

        public Rhino.Display.RhinoView ActiveView { get; }
        public void Redraw() => ActiveView.Redraw();
    }
}

namespace Rhino.Render
{
    public class GroundPlane
    {
        public bool Enabled { get; set; }
        public bool AutoAltitude { get; set; } = true;
        public double Altitude { get; set; }
    }

    public class RenderMaterial
    {
        public string Name { get; set; }
        public string TypeName { get; init; }
        public Material SimulatedMaterial { get; init; }

        /// <summary>Wraps the given material as a basic render material.</summary>
        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) =>
            new() { Name = material.Name, TypeName = "Basic Material", SimulatedMaterial = material };
    }

    /// <summary>No render engine here: no content type can make content.</summary>
    public static class RenderContentType
    {
        public static object NewContentFromTypeId(Guid typeId, RhinoDoc doc) => null;
    }

    public class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly List<RenderMaterial> _items = new();
        public bool Add(RenderMaterial material) { _items.Add(material); return true; }
        public IEnumerator<RenderMaterial> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
