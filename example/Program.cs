// The host's part, as Rhino plays it: load the plug-in, import OBJ files as mesh objects named after
// the file, frame the view on them, then run typed input from standard input (shared/HOST.md).
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

var doc = RhinoDoc.Create(null);
RhinoApp.LoadPlugIn(typeof(WoollyRhino.WoollyRhinoPlugIn).Assembly);

foreach (var path in args)
{
    var mesh = new Mesh();
    // A name not found here is looked for beside the program, where the example's base.obj is copied.
    foreach (var line in File.ReadLines(File.Exists(path) ? path : Path.Combine(AppContext.BaseDirectory, path)))
    {
        var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length >= 4 && f[0] == "v")
            mesh.Vertices.Add(double.Parse(f[1], CultureInfo.InvariantCulture), double.Parse(f[2], CultureInfo.InvariantCulture), double.Parse(f[3], CultureInfo.InvariantCulture));
        else if (f.Length >= 4 && f[0] == "f")
        {
            var v = f.Skip(1).Select(s => int.Parse(s.Split('/')[0]) - 1).ToArray();
            if (v.Length == 3) mesh.Faces.AddFace(v[0], v[1], v[2]); else mesh.Faces.AddFace(v[0], v[1], v[2], v[3]);
        }
    }
    mesh.Normals.ComputeNormals();
    doc.Objects.AddMesh(mesh, new ObjectAttributes { Name = Path.GetFileNameWithoutExtension(path) });
    RhinoApp.WriteLine($"Imported {path}: {mesh.Vertices.Count} vertices, {mesh.Faces.Count} faces.");
}
doc.Views.ActiveView.ActiveViewport.ZoomExtents();
RhinoApp.RunInput(Console.In);
