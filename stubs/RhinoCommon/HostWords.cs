// Stand-in host words (shared/HOST.md): `List` prints the document, `Draw` redraws and prints what the frame drew.
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    static class HostWords
    {
        /// <summary>Runs List or Draw (any case), anywhere in the input; false for other tokens.</summary>
        internal static bool TryRun(string token)
        {
            if (token.Equals("List", StringComparison.OrdinalIgnoreCase)) List(RhinoDoc.ActiveDoc);
            else if (token.Equals("Draw", StringComparison.OrdinalIgnoreCase)) Draw(RhinoDoc.ActiveDoc);
            else return false;
            return true;
        }

        internal static void List(RhinoDoc doc)
        {
            foreach (var o in doc.Objects)
            {
                var a = o.Attributes;
                string name = string.IsNullOrEmpty(a.Name) ? o.Id.ToString() : $"{a.Name} ({o.Id})";
                string geometry = o.Geometry switch
                {
                    Mesh m => $"{m.Vertices.Count} vertices, {m.Faces.Count} faces, {m.VertexColors.Count} colours",
                    PolylineCurve c => $"{c.Points.Count} points",
                    _ => "",
                };
                string hidden = o.IsHidden ? " hidden" : "";
                RhinoApp.WriteLine($"{name}: {o.ObjectType}{hidden}, layer \"{doc.Layers[a.LayerIndex]?.Name}\", {geometry}");
                if (a.RenderMaterial != null) RhinoApp.WriteLine($"  material: {a.RenderMaterial.Name} ({a.RenderMaterial.TypeName})");
                for (int g = 0; g < doc.Groups.Count; g++)
                    if (doc.Groups.Members[g].Contains(o.Id)) RhinoApp.WriteLine($"  group #{g}");
                foreach (var kv in a.UserStrings) RhinoApp.WriteLine($"  user string {kv.Key} = {kv.Value}");
                foreach (var kv in a.UserDictionary) RhinoApp.WriteLine(FormattableString.Invariant($"  dictionary {kv.Key} = {kv.Value}"));
            }
            RhinoApp.WriteLine("Document strings:");
            foreach (var kv in doc.Strings.Entries) RhinoApp.WriteLine($"  {kv.Key} = {kv.Value}");
        }

        internal static void Draw(RhinoDoc doc)
        {
            doc.Views.Redraw();
            var dp = doc.Views.ActiveView.DisplayPipeline;
            foreach (var (call, mesh) in dp.DrawnMeshes) RhinoApp.WriteLine($"{call}: mesh of {mesh.Vertices.Count} vertices");
            RhinoApp.WriteLine($"lines {dp.Lines}, circles {dp.Circles}, points {dp.Points}, polylines {dp.Polylines}");
        }
    }
}
