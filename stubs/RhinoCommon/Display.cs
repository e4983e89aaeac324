// Stand-in for Rhino's display (Rhino.Display, Rhino.UI): one parallel top viewport of 800 x 600
// pixels, conduits and mouse callbacks. Nothing is rasterised: a frame records what was drawn.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>The enabled conduits or callbacks, in the order they were enabled.</summary>
    sealed class EnabledSet<T>
    {
        readonly List<T> _items = new();
        public bool Contains(T item) { lock (_items) return _items.Contains(item); }
        public T[] Snapshot() { lock (_items) return _items.ToArray(); }

        public void Set(T item, bool on)
        {
            lock (_items)
            {
                _items.Remove(item);
                if (on) _items.Add(item);
            }
        }
    }

    public enum PointStyle { Simple, X, RoundSimple }

    public class DisplayPipelineAttributes
    {
        public bool ShadingEnabled { get; set; } = true;
    }

    public class DisplayModeDescription
    {
        public string EnglishName { get; init; }
        public DisplayPipelineAttributes DisplayAttributes { get; init; }

        /// <summary>Shaded, Rendered, Raytraced, Ghosted or Wireframe (the one with shading off).</summary>
        public static DisplayModeDescription FindByName(string englishName) =>
            new[] { "Shaded", "Rendered", "Raytraced", "Ghosted", "Wireframe" }.Contains(englishName)
                ? new DisplayModeDescription
                {
                    EnglishName = englishName,
                    DisplayAttributes = new DisplayPipelineAttributes { ShadingEnabled = englishName != "Wireframe" },
                }
                : null;
    }

    public class DisplayMaterial
    {
        /// <summary>
        /// The colour is dropped here, unlike Rhino, where it becomes the material's diffuse
        /// colour; DrawMeshShaded records only the mesh, so shaded draws cannot be told apart by
        /// colour.
        /// </summary>
        public DisplayMaterial(Color diffuse) { }
    }

    /// <summary>Records what one frame drew: each mesh with the call used, and counts of the rest.</summary>
    public class DisplayPipeline
    {
        readonly object _lock = new();
        readonly List<(string Call, Mesh Mesh)> _meshes = new();
        internal DisplayPipeline(RhinoViewport vp) { Viewport = vp; }

        public RhinoViewport Viewport { get; }
        public DisplayPipelineAttributes DisplayPipelineAttributes => Viewport.DisplayMode?.DisplayAttributes;
        public IReadOnlyList<(string Call, Mesh Mesh)> DrawnMeshes { get { lock (_lock) return _meshes.ToList(); } }
        public int Lines { get; private set; }
        public int Circles { get; private set; }
        public int Points { get; private set; }
        public int Polylines { get; private set; }

        internal void Clear()
        {
            lock (_lock) { _meshes.Clear(); Lines = Circles = Points = Polylines = 0; }
        }

        void Mesh(string call, Mesh m) { lock (_lock) _meshes.Add((call, m)); }
        public void DrawMeshFalseColors(Mesh mesh) => Mesh("DrawMeshFalseColors", mesh);
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Mesh("DrawMeshShaded", mesh);
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { lock (_lock) Lines++; }
        public void DrawCircle(Circle circle, Color color, int thickness) { lock (_lock) Circles++; }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { lock (_lock) Points++; }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { lock (_lock) Polylines++; }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport vp, RhinoDoc doc) { Viewport = vp; RhinoDoc = doc; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display => Viewport.Pipeline;
        public RhinoDoc RhinoDoc { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoViewport vp, RhinoDoc doc) : base(vp, doc) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box)
        {
            var b = BoundingBox;
            b.Union(box);
            BoundingBox = b;
        }
    }

    public abstract class DisplayConduit
    {
        static readonly EnabledSet<DisplayConduit> All = new();
        public bool Enabled { get => All.Contains(this); set => All.Set(this, value); }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }

        /// <summary>One frame: every enabled conduit, in the order they were enabled.</summary>
        internal static void DrawFrame(RhinoViewport vp, RhinoDoc doc)
        {
            var conduits = All.Snapshot();
            // Nothing reads the box the conduits build once they have run, while Rhino uses it to
            // widen the view's clipping range so conduit geometry is not clipped.
            var box = new CalculateBoundingBoxEventArgs(vp, doc);
            foreach (var c in conduits) c.CalculateBoundingBox(box);
            var e = new DrawEventArgs(vp, doc);
            foreach (var c in conduits) c.PostDrawObjects(e);
            foreach (var c in conduits) c.DrawForeground(e);
        }
    }

    public class RhinoView
    {
        readonly RhinoDoc _doc;
        internal RhinoView(RhinoDoc doc)
        {
            _doc = doc;
            ActiveViewport = new RhinoViewport(doc);
        }

        public RhinoViewport ActiveViewport { get; }
        public DisplayPipeline DisplayPipeline => ActiveViewport.Pipeline;

        public void Redraw()
        {
            lock (ActiveViewport.Pipeline)
            {
                ActiveViewport.Pipeline.Clear();
                DisplayConduit.DrawFrame(ActiveViewport, _doc);
            }
        }
    }

    /// <summary>A parallel top view: camera looking down -Z, pixel x along world X, pixel y along -Y.</summary>
    public class RhinoViewport
    {
        readonly RhinoDoc _doc;
        Point3d _target = Point3d.Origin;
        double _pixelsPerUnit = 1, _cameraHeight = 1000;

        internal RhinoViewport(RhinoDoc doc)
        {
            _doc = doc;
            Pipeline = new DisplayPipeline(this);
        }

        internal DisplayPipeline Pipeline { get; }
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>
        /// Always 800 by 600 here, whereas Rhino reports the viewport's real client size, which
        /// changes as the window is resized.
        /// </summary>
        public Size Size => new(800, 600);
        public DisplayModeDescription DisplayMode { get; set; } = DisplayModeDescription.FindByName("Shaded");
        public Point3d CameraLocation => new(_target.X, _target.Y, _cameraHeight);
        /// <summary>
        /// The camera always looks straight down and the construction plane is always world XY,
        /// unlike Rhino, where both follow the viewport's own camera and active construction plane.
        /// </summary>
        public Vector3d CameraDirection => -Vector3d.ZAxis;
        public Vector3d CameraZ => Vector3d.ZAxis;
        public Plane ConstructionPlane() => Plane.WorldXY;

        public Point2d WorldToClient(Point3d p) =>
            new(Size.Width / 2.0 + (p.X - _target.X) * _pixelsPerUnit, Size.Height / 2.0 - (p.Y - _target.Y) * _pixelsPerUnit);

        /// <summary>The world point on the construction plane under a pixel.</summary>
        internal Point3d ClientToWorld(double x, double y) =>
            new(_target.X + (x - Size.Width / 2.0) / _pixelsPerUnit, _target.Y - (y - Size.Height / 2.0) / _pixelsPerUnit, 0);

        /// <summary>The vertical line through a pixel, from the camera's height down past everything.</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            var p = ClientToWorld(screenX, screenY);
            worldLine = new Line(new Point3d(p.X, p.Y, _cameraHeight), new Point3d(p.X, p.Y, _cameraHeight - 2 * _cameraHeight - 1e6));
            return true;
        }

        /// <summary>Frames the view on all visible objects, with a margin.</summary>
        public bool ZoomExtents()
        {
            var box = BoundingBox.Empty;
            foreach (var o in _doc.Objects) if (!o.IsHidden) box.Union(o.Geometry.GetBoundingBox(true));
            if (!box.IsValid) return false;
            _target = box.Center;
            var d = box.Diagonal;
            double w = Math.Max(d.X, 1e-6), h = Math.Max(d.Y, 1e-6);
            _pixelsPerUnit = 0.9 * Math.Min(Size.Width / w, Size.Height / h);
            _cameraHeight = box.Max.Z + Math.Max(d.Length, 1.0);
            return true;
        }
    }
}

namespace Rhino.UI
{
    using Rhino.Display;

    public enum MouseButton { None, Left, Right, Middle }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(Rhino.Display.RhinoView view, MouseButton button, System.Drawing.Point point)
        {
            View = view; MouseButton = button; ViewportPoint = point;
        }
        public Rhino.Display.RhinoView View { get; }
        public MouseButton MouseButton { get; }
        public System.Drawing.Point ViewportPoint { get; }
        /// <summary>
        /// Cancel is never read in this stub: Send goes on to the next callback whatever a handler
        /// sets, while Rhino uses it to keep the event from its own processing.
        /// </summary>
        public bool Cancel { get; set; }
    }

    public abstract class MouseCallback
    {
        static readonly EnabledSet<MouseCallback> All = new();
        public bool Enabled { get => All.Contains(this); set => All.Set(this, value); }

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }

        /// <summary>Hands one mouse event (0 down, 1 move, 2 up) to every enabled callback.</summary>
        internal static void Send(int kind, Rhino.Display.RhinoView view, System.Drawing.Point point)
        {
            foreach (var cb in All.Snapshot())
            {
                // Every event reports the left button, unlike Rhino, which reports the button
                // actually involved.
                var e = new MouseCallbackEventArgs(view, MouseButton.Left, point);
                if (kind == 0) cb.OnMouseDown(e);
                else if (kind == 1) cb.OnMouseMove(e);
                else cb.OnMouseUp(e);
            }
        }
    }
}
