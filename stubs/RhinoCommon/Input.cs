// Stand-in for Rhino's command-line input (Rhino.Input, Rhino.Input.Custom): every Get reads typed
// tokens as shared/HOST.md describes: options as Name=Value, objects by name or id, Enter, Esc, Drag.
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Rhino.Input
{
    public enum GetResult { NoResult, Cancel, Nothing, Option, Number, Color, Undo, Miss, Point, Object, ExitRhino }

    public static class RhinoGet
    {
        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            var go = new GetObject { GeometryFilter = filter };
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(acceptNothing);
            go.Get();
            rhObject = go.ObjectCount > 0 ? go.Object(0) : null;
            return go.CommandResult();
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionDouble
    {
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit)
        {
            CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit;
        }
        internal double Lower, Upper;
        public double CurrentValue { get; set; }
    }

    public class OptionInteger
    {
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
        {
            CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit;
        }
        internal int Lower, Upper;
        public int CurrentValue { get; set; }
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue; Off = offValue; On = onValue;
        }
        internal string Off, On;
        public bool CurrentValue { get; set; }
    }

    public class OptionColor
    {
        public OptionColor(Color initialValue) { CurrentValue = initialValue; }
        public Color CurrentValue { get; set; }
    }

    public class CommandLineOption
    {
        public string EnglishName { get; init; }
        public int Index { get; init; }
        public int CurrentListOptionIndex { get; set; } = -1;
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public abstract class GetBaseClass
    {
        sealed class Opt
        {
            public string Name;
            public object Value;
            public List<string> List;
            public CommandLineOption Line;
        }

        readonly List<Opt> _options = new();
        string _prompt = "";
        bool _acceptNothing;
        CommandLineOption _option;
        internal GetResult LastResult = GetResult.NoResult;
        static readonly Regex PixelPoint = new(@"^-?\d+(\.\d+)?,-?\d+(\.\d+)?$");

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        /// <summary>
        /// This does nothing in the stub, whereas in Rhino it lets Enter finish the get. Here what
        /// Enter does depends only on the caller's onEnter handler and on AcceptNothing.
        /// </summary>
        public void AcceptEnterWhenDone(bool enable) { }
        public CommandLineOption Option() => _option;

        public Result CommandResult() => LastResult switch
        {
            GetResult.Cancel => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success,
        };

        int Add(string name, object value, List<string> list = null)
        {
            var opt = new Opt { Name = name, Value = value, List = list, Line = new CommandLineOption { EnglishName = name, Index = _options.Count + 1 } };
            _options.Add(opt);
            return opt.Line.Index;
        }

        public int AddOption(string englishName) => Add(englishName, null);
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => Add(englishName, numberValue);
        /// <summary>
        /// The prompt argument is ignored here, as in the other overloads that take a prompt. Rhino
        /// shows that prompt when the user picks the option to type a value.
        /// </summary>
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt) => Add(englishName, numberValue);
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => Add(englishName, intValue);
        public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt) => Add(englishName, intValue);
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(englishName, toggleValue);
        public int AddOptionColor(string englishName, ref OptionColor colorValue, string prompt) => Add(englishName, colorValue);
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            var list = listValues.ToList();
            int i = Add(englishOptionName, null, list);
            _options[^1].Line.CurrentListOptionIndex = listCurrentIndex;
            return i;
        }

        static string Show(Opt o) => o.List != null ? $"{o.Name}={o.List[o.Line.CurrentListOptionIndex]}" : o.Value switch
        {
            OptionDouble d => FormattableString.Invariant($"{o.Name}={d.CurrentValue}"),
            OptionInteger i => $"{o.Name}={i.CurrentValue}",
            OptionToggle t => $"{o.Name}={(t.CurrentValue ? t.On : t.Off)}",
            OptionColor c => $"{o.Name}={c.CurrentValue.R},{c.CurrentValue.G},{c.CurrentValue.B}",
            _ => o.Name,
        };

        /// <summary>Sets an option from a typed Name=Value (or a plain option's name); null when the token names no option.</summary>
        bool? TrySetOption(string token)
        {
            int eq = token.IndexOf('=');
            string name = eq < 0 ? token : token[..eq], text = eq < 0 ? null : token[(eq + 1)..];
            var o = _options.Find(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (o == null) return null;
            var inv = CultureInfo.InvariantCulture;
            bool ok = false;
            if (text == null) ok = o.Value == null && o.List == null;
            else if (o.List != null)
            {
                int i = o.List.FindIndex(x => x.Equals(text, StringComparison.OrdinalIgnoreCase));
                if (ok = i >= 0) o.Line.CurrentListOptionIndex = i;
            }
            else switch (o.Value)
            {
                case OptionDouble d when double.TryParse(text, NumberStyles.Float, inv, out double v) && v >= d.Lower && v <= d.Upper:
                    d.CurrentValue = v; ok = true; break;
                case OptionInteger n when int.TryParse(text, NumberStyles.Integer, inv, out int v) && v >= n.Lower && v <= n.Upper:
                    n.CurrentValue = v; ok = true; break;
                case OptionToggle t when text.Equals(t.On, StringComparison.OrdinalIgnoreCase) || text.Equals(t.Off, StringComparison.OrdinalIgnoreCase):
                    t.CurrentValue = text.Equals(t.On, StringComparison.OrdinalIgnoreCase); ok = true; break;
                case OptionColor c when ParseColor(text, out var color):
                    c.CurrentValue = color; ok = true; break;
            }
            if (!ok)
            {
                string range = o.Value switch
                {
                    OptionDouble d => FormattableString.Invariant($" (a number from {d.Lower} to {d.Upper})"),
                    OptionInteger n => $" (a whole number from {n.Lower} to {n.Upper})",
                    OptionToggle t => $" ({t.Off} or {t.On})",
                    OptionColor => " (R,G,B)",
                    _ => o.List != null ? $" ({string.Join(", ", o.List)})" : "",
                };
                RhinoApp.WriteLine($"Invalid value for {o.Name}: {token}{range}. {Show(o)} is kept.");
                return false;
            }
            _option = o.Line;
            return true;
        }

        internal static bool ParseColor(string text, out Color color)
        {
            color = Color.Empty;
            var parts = text.Split(',');
            if (parts.Length != 3) return false;
            var c = new int[3];
            for (int i = 0; i < 3; i++)
                if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out c[i]) || c[i] < 0 || c[i] > 255) return false;
            color = Color.FromArgb(c[0], c[1], c[2]);
            return true;
        }

        /// <summary>Prints the prompt and reads tokens until one ends this Get. Tokens that are not
        /// Enter, Esc, Drag or an option go to <paramref name="other"/>, which returns a result or null to read on.</summary>
        internal GetResult Read(Func<string, GetResult?> other, Func<GetResult?> onEnter = null)
        {
            string opts = _options.Count == 0 ? "" : " ( " + string.Join("  ", _options.Select(Show)) + " )";
            RhinoApp.WriteLine($"{_prompt}{opts}:");
            while (true)
            {
                string t = RhinoApp.NextToken();
                if (t == null || t.Equals("Esc", StringComparison.OrdinalIgnoreCase)) return LastResult = GetResult.Cancel;
                if (t.Equals("Enter", StringComparison.OrdinalIgnoreCase))
                    return LastResult = onEnter?.Invoke() ?? (_acceptNothing ? GetResult.Nothing : GetResult.Cancel);
                if (t.Equals("Drag", StringComparison.OrdinalIgnoreCase)) { Drag(); continue; }
                if (HostWords.TryRun(t)) continue;
                var set = TrySetOption(t);
                if (set == true) return LastResult = GetResult.Option;
                if (set == false) continue;
                var r = other?.Invoke(t);
                if (r != null) return LastResult = r.Value;
                if (other == null) RhinoApp.WriteLine($"Unknown option: {t}");
            }
        }

        /// <summary>Left button down at the first pixel, moves through the rest, up at the last, about 15 ms apart.</summary>
        void Drag()
        {
            var pts = new List<Point>();
            for (string t; (t = RhinoApp.NextTokenIf(PixelPoint.IsMatch)) != null;)
            {
                var xy = t.Split(',');
                pts.Add(new Point((int)Math.Round(double.Parse(xy[0], CultureInfo.InvariantCulture)), (int)Math.Round(double.Parse(xy[1], CultureInfo.InvariantCulture))));
            }
            if (pts.Count == 0) { RhinoApp.WriteLine("Drag needs pixel points x,y."); return; }
            var view = RhinoDoc.ActiveDoc.Views.ActiveView;
            for (int i = 0; i < pts.Count; i++)
            {
                if (i > 0) Thread.Sleep(15);
                MouseCallback.Send(i == 0 ? 0 : 1, view, pts[i]);
                (this as GetPoint)?.Move(view.ActiveViewport, pts[i], true);
            }
            Thread.Sleep(15);
            MouseCallback.Send(2, view, pts[^1]);
            (this as GetPoint)?.Move(view.ActiveViewport, pts[^1], false);
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Read(null);
    }

    public class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(RhinoViewport vp, Point3d point, bool leftButtonDown)
        {
            Viewport = vp; Point = point; LeftButtonDown = leftButtonDown;
        }
        public RhinoViewport Viewport { get; }
        public Point3d Point { get; }
        public bool LeftButtonDown { get; }
    }

    public class GetPoint : GetBaseClass
    {
        /// <summary>
        /// This is ignored because the stub has no object snaps at all, while in Rhino it turns
        /// snapping on or off.
        /// </summary>
        public void PermitObjectSnap(bool permit) { }
        /// <summary>
        /// This never returns GetResult.Point, because Read is given no handler for other tokens.
        /// Typed tokens can only set options, end the get, or drive OnMouseMove through Drag,
        /// whereas Rhino returns Point when a location is picked.
        /// </summary>
        public GetResult Get() => Read(null);
        protected virtual void OnMouseMove(GetPointMouseEventArgs e) { }

        internal void Move(RhinoViewport vp, Point pixel, bool leftButtonDown) =>
            OnMouseMove(new GetPointMouseEventArgs(vp, vp.ClientToWorld(pixel.X, pixel.Y), leftButtonDown));
    }

    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> _picked = new();
        GetObjectGeometryFilter _custom;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        /// <summary>
        /// The stub stores this value but never reads it, while in Rhino it allows picking
        /// sub-objects such as faces or edges.
        /// </summary>
        public bool SubObjectSelect { get; set; } = true;
        /// <summary>
        /// This is ignored, and picked objects are always selected with Select(true) here. In Rhino
        /// this setting turns their highlighting on or off.
        /// </summary>
        public void EnableHighlight(bool enable) { }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _custom = filter;
        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => _picked[index];
        public ObjRef[] Objects() => _picked.ToArray();

        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>Objects are picked by name, id or the id's first 8 characters; Enter ends a multiple pick.</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            return Read(token =>
            {
                var o = doc.Objects.FirstOrDefault(x => !x.IsHidden && (x.Attributes.Name == token
                    || x.Id.ToString().Equals(token, StringComparison.OrdinalIgnoreCase)
                    || (token.Length == 8 && x.Id.ToString().StartsWith(token, StringComparison.OrdinalIgnoreCase))));
                if (o == null) { RhinoApp.WriteLine($"Unknown option or object: {token}"); return null; }
                // The custom filter always receives a default ComponentIndex in this stub, while
                // Rhino passes the index of the component that was picked.
                if ((GeometryFilter & o.ObjectType) == 0 || (_custom != null && !_custom(o, o.Geometry, default)))
                {
                    RhinoApp.WriteLine($"{token} cannot be picked here.");
                    return null;
                }
                if (_picked.All(p => p.ObjectId != o.Id)) _picked.Add(new ObjRef(doc, o.Id));
                o.Select(true);
                return maximumNumber > 0 && _picked.Count >= maximumNumber ? GetResult.Object : null;
            }, () => _picked.Count >= minimumNumber && _picked.Count > 0 ? GetResult.Object : null);
        }
    }
}
