// Stand-in for Rhino's command and plug-in classes (Rhino.Commands, Rhino.PlugIns) and for RhinoApp,
// with the host's part: loading a plug-in assembly and running typed input (shared/HOST.md).
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);
        static readonly LinkedList<string> Tokens = new();
        static TextReader _reader;
        static int _commandDepth;

        public static event EventHandler EscapeKeyPressed { add { } remove { } }

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Gives pending work its turn; typed input has no key events to pump.</summary>
        public static void Wait() { }

        /// <summary>Loads a plug-in assembly as Rhino does at start-up: the plug-in class is made and
        /// loaded, then every public command class is made and registered by its English name.</summary>
        public static void LoadPlugIn(Assembly assembly)
        {
            Rhino.UI.RhinoEtoApp.Start();
            foreach (var t in assembly.GetExportedTypes().Where(t => !t.IsAbstract && typeof(PlugIn).IsAssignableFrom(t)))
            {
                var plugIn = (PlugIn)Activator.CreateInstance(t);
                string error = null;
                if (plugIn.LoadTime == PlugInLoadTime.AtStartup && plugIn.Load(ref error) != LoadReturnCode.Success)
                    WriteLine($"Unable to load {t.Name}: {error}");
            }
            foreach (var t in assembly.GetExportedTypes().Where(t => !t.IsAbstract && typeof(Command).IsAssignableFrom(t)))
            {
                var cmd = (Command)Activator.CreateInstance(t);
                Commands[cmd.EnglishName] = cmd;
            }
        }

        /// <summary>Puts a line of tokens in front of the input; at the top level they are run at once.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var node = Tokens.First;
            foreach (var t in Split(script))
                if (node == null) Tokens.AddLast(t); else Tokens.AddBefore(node, t);
            if (_commandDepth == 0)
                while (Tokens.Count > 0) Execute(NextToken());
            return true;
        }

        /// <summary>Reads tokens from the reader (standard input) until it ends.</summary>
        public static void RunInput(TextReader reader)
        {
            _reader = reader;
            for (string t; (t = NextToken()) != null;) Execute(t);
        }

        static IEnumerable<string> Split(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        /// <summary>The next typed token, or null when the input has run out.</summary>
        internal static string NextToken()
        {
            while (Tokens.Count == 0)
            {
                string line = _reader?.ReadLine();
                if (line == null) { _reader = null; return null; }
                foreach (var t in Split(line)) Tokens.AddLast(t);
            }
            string first = Tokens.First.Value;
            Tokens.RemoveFirst();
            return first;
        }

        /// <summary>The next token when it matches, else null and the token stays.</summary>
        internal static string NextTokenIf(Func<string, bool> match)
        {
            string t = NextToken();
            if (t == null || match(t)) return t;
            Tokens.AddFirst(t);
            return null;
        }

        static void Execute(string token)
        {
            if (HostWords.TryRun(token)) return;
            if (token.Equals("Enter", StringComparison.OrdinalIgnoreCase) || token.Equals("Esc", StringComparison.OrdinalIgnoreCase)) return;
            if (!Commands.TryGetValue(token, out var cmd)) { WriteLine($"Unknown command: {token}"); return; }
            WriteLine($"Command: {cmd.EnglishName}");
            _commandDepth++;
            try { cmd.Run(RhinoDoc.ActiveDoc); }
            catch (Exception ex) { WriteLine($"{cmd.EnglishName} failed: {ex}"); }
            finally
            {
                // Objects picked during a command are unselected when it ends, as Rhino does by default.
                if (--_commandDepth == 0) RhinoDoc.ActiveDoc.Objects.UnselectAll();
            }
        }
    }
}
