// Stand-in for Rhino's Eto host (Rhino.UI.RhinoEtoApp): a headless Eto platform whose handlers keep
// the values set on them; modal dialogs and colour dialogs read the typed input (shared/HOST.md).
using System.Reflection;
using Eto.Forms;

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        /// <summary>No main window here: dialogs are shown without an owner.</summary>
        public static Window MainWindow => null;

        internal static void Start()
        {
            if (Eto.Platform.Instance != null) return;
            var platform = new HeadlessPlatform();
            Eto.Platform.Initialize(platform);
            _ = new Application(platform);
        }
    }

    sealed class HeadlessPlatform : Eto.Platform
    {
        public override string ID => "Headless";

        public HeadlessPlatform()
        {
            foreach (var t in typeof(Eto.Platform).Assembly.GetTypes())
                if (t.IsInterface && t.IsNestedPublic && t.Name == "IHandler" && !t.ContainsGenericParameters)
                    Add(t, () => HeadlessHandler.Create(t));
        }
    }

    /// <summary>One handler for every Eto widget: properties keep what is set on them; ShowModal and
    /// ShowDialog read typed tokens.</summary>
    public class HeadlessHandler : DispatchProxy
    {
        readonly Dictionary<string, object> _values = new();

        internal static object Create(Type handlerInterface) => Create(handlerInterface, typeof(HeadlessHandler));

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            if (name.StartsWith("set_") && args.Length == 1) { _values[name[4..]] = args[0]; return null; }
            if (name.StartsWith("get_") && args.Length == 0 && _values.TryGetValue(name[4..], out var v)) return v;
            if (name == "Close") _values["Closed"] = true;
            if (name == "ShowModal") ShowModal((Dialog)_values["Widget"]);
            if (name == "ShowDialog") return PickColor();
            var type = method.ReturnType;
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }

        static string Plain(string text) => (text ?? "").TrimEnd('…');

        /// <summary>A button's text (without a trailing …, any case) clicks it; `#2` takes the second of that
        /// text; Esc, or the input running out, closes the dialog with its close box.</summary>
        void ShowModal(Dialog dialog)
        {
            _values.Remove("Closed");
            while (!_values.ContainsKey("Closed"))
            {
                var children = dialog.Children.ToList();
                var buttons = children.OfType<Button>().ToList();
                RhinoApp.WriteLine($"Dialog \"{dialog.Title}\": " + string.Join(" | ", children.OfType<Label>().Select(l => l.Text)));
                RhinoApp.WriteLine("Buttons: " + string.Join(", ", buttons.Select(b => Plain(b.Text))));
                string token = RhinoApp.NextToken();
                if (token == null || token.Equals("Esc", StringComparison.OrdinalIgnoreCase)) { dialog.Close(); break; }
                var parts = token.Split('#');
                int nth = parts.Length == 2 && int.TryParse(parts[1], out int n) ? n : 1;
                var button = buttons.Where(b => Plain(b.Text).Equals(parts[0], StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault();
                if (button == null) { RhinoApp.WriteLine($"No button {token} in this dialog."); continue; }
                typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(button, new object[] { EventArgs.Empty });
            }
        }

        /// <summary>R,G,B answers Ok with that colour; Esc, or the input running out, answers Cancel.</summary>
        DialogResult PickColor()
        {
            RhinoApp.WriteLine("Colour (R,G,B or Esc):");
            while (true)
            {
                string token = RhinoApp.NextToken();
                if (token == null || token.Equals("Esc", StringComparison.OrdinalIgnoreCase)) return DialogResult.Cancel;
                if (Rhino.Input.Custom.GetBaseClass.ParseColor(token, out var c))
                {
                    _values["Color"] = new Eto.Drawing.Color(c.R / 255f, c.G / 255f, c.B / 255f);
                    return DialogResult.Ok;
                }
                RhinoApp.WriteLine($"Not a colour: {token}");
            }
        }
    }
}
