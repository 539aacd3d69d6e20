// Stand-in for AutoCAD's application, documents and editor (Autodesk.AutoCAD.ApplicationServices,
// Autodesk.AutoCAD.EditorInput). One in-memory drawing is the active document; commands are found by
// their CommandMethod/LispFunction attributes and run by SendStringToExecute; prompts take their
// answers from a queue (or a function the host sets); WriteMessage goes to standard output.
// Not AutoCAD: nothing is shown on a screen.
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();
        public static event EventHandler Idle;
        /// <summary>Raised by the host when it has nothing else to do, as AutoCAD raises it.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        /// <summary>
        /// Only CVPORT is answered, and any other name throws, whereas AutoCAD returns the value of
        /// any system variable it defines.
        /// </summary>
        public static object GetSystemVariable(string name) => name.ToUpperInvariant() switch
        {
            "CVPORT" => DocumentManager.MdiActiveDocument?.Database.TileMode == false ? 1 : 2,
            _ => throw new Runtime.Exception(ErrorStatus.InvalidInput, name),
        };
        /// <summary>
        /// The message goes to standard output and nothing waits for the user, unlike AutoCAD,
        /// which shows a modal alert box.
        /// </summary>
        public static void ShowAlertDialog(string message) => Console.Out.WriteLine("[alert] " + message);
        /// <summary>WPF windows cannot be shown by the stand-in; the caller's window type never reaches here on a machine without WPF.</summary>
        public static bool? ShowModalWindow(object window) => throw new PlatformNotSupportedException("The AutoCAD stand-in has no screen to show " + window?.GetType().Name);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static bool? ShowModalWindow(object window) => Core.Application.ShowModalWindow(window);
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
        /// <summary>Opens a new empty drawing and makes it the active document.</summary>
        public Document Add(string name)
        {
            var db = new Database(true, false);
            HostApplicationServices.WorkingDatabase = db;
            return MdiActiveDocument = new Document(db, name);
        }
    }

    /// <summary>
    /// Dispose does nothing here, so a lock has no effect; in AutoCAD the document stays locked
    /// until the lock is disposed.
    /// </summary>
    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public sealed class Document
    {
        internal Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public DocumentLock LockDocument() => new();
        /// <summary>Runs the commands named in the string, one per space- or newline-ended word, after the running command ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => CommandHost.Execute(this, command);
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    using Autodesk.AutoCAD.ApplicationServices;

    /// <summary>The stand-in's command line: the loaded assemblies' commands and LISP functions, by name.</summary>
    public static class CommandHost
    {
        static readonly Dictionary<string, MethodInfo> commands = new(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, MethodInfo> lisp = new(StringComparer.OrdinalIgnoreCase);
        static readonly Queue<string> pending = new();
        static bool running;

        public static void Load(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static); } catch (System.Exception) { continue; }
                foreach (var method in methods)
                {
                    foreach (var a in method.GetCustomAttributes<CommandMethodAttribute>()) commands[a.GlobalName] = method;
                    foreach (var a in method.GetCustomAttributes<LispFunctionAttribute>()) lisp[a.GlobalName] = method;
                }
            }
        }

        public static IEnumerable<string> Commands => commands.Keys;
        public static IEnumerable<string> LispFunctions => lisp.Keys;

        internal static void Execute(Document doc, string text)
        {
            foreach (var word in text.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) pending.Enqueue(word);
            if (running) return;
            while (pending.Count > 0) Run(pending.Dequeue());
        }

        /// <summary>Runs one command now; an unknown name is reported as AutoCAD does.</summary>
        public static void Run(string name)
        {
            if (!commands.TryGetValue(name, out var method)) { Console.Out.WriteLine("\nUnknown command \"" + name.ToUpperInvariant() + "\".  Press F1 for help."); return; }
            running = true;
            try { method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { running = false; }
            while (pending.Count > 0) Run(pending.Dequeue());
        }

        /// <summary>Calls a LISP function with its arguments; null is AutoLISP's nil.</summary>
        public static object InvokeLisp(string name, ResultBuffer args)
        {
            if (!lisp.TryGetValue(name, out var method)) throw new KeyNotFoundException("no function definition: " + name);
            try { return method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), new object[] { args }); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.ApplicationServices;

    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text = "") { Status = status; StringResult = text; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id = default, Point3d picked = default) : base(status) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public sealed class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value = null) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        /// <summary>
        /// UseBasePoint and BasePoint are never read in this stub; AutoCAD draws a rubber-band line
        /// from the base point while the user picks.
        /// </summary>
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    /// <summary>
    /// SingleOnly, AllowDuplicates and RejectObjectsOnLockedLayers are stored but never read by
    /// GetSelection, while AutoCAD applies them to the selection.
    /// </summary>
    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
        public string MessageForRemoval { get; set; } = "\nRemove objects: ";
        public bool SingleOnly { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    public sealed class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values; }
        internal TypedValue[] Values { get; }
        /// <summary>Matches entity type (0) and layer (8) conditions, comma lists and * wildcards; an -4 &lt;OR group passes when any of its conditions does.</summary>
        internal bool Accepts(Entity e)
        {
            bool? Test(TypedValue v) => v.TypeCode switch
            {
                0 => Like(DxfName(e), (string)v.Value),
                8 => Like(e.Layer, (string)v.Value),
                _ => null,
            };
            bool inOr = false, orResult = false, all = true;
            foreach (var v in Values)
            {
                // Group codes other than 0, 8 and -4 return null from Test and are skipped, so
                // they let every entity pass, and only <OR groups are recognised; AutoCAD filters
                // on its other codes too and also supports <AND, <NOT and <XOR groups.
                if (v.TypeCode == -4) { var op = ((string)v.Value).ToUpperInvariant(); if (op == "<OR") { inOr = true; orResult = false; } else if (op == "OR>") { inOr = false; all &= orResult; } continue; }
                var r = Test(v); if (r == null) continue;
                if (inOr) orResult |= r.Value; else all &= r.Value;
            }
            return all;
        }
        static bool Like(string value, string pattern) => pattern.Split(',').Any(p =>
            System.Text.RegularExpressions.Regex.IsMatch(value ?? "", "^" + System.Text.RegularExpressions.Regex.Escape(p.Trim()).Replace("\\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        internal static string DxfName(Entity e) => e switch
        {
            Table => "ACAD_TABLE",
            BlockReference => "INSERT",
            DBPoint => "POINT",
            Polyline => "LWPOLYLINE",
            AttributeDefinition => "ATTDEF",
            AttributeReference => "ATTRIB",
            DBText => "TEXT",
            _ => e.GetType().Name.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Prompts read their answer from <see cref="Answer"/> (by default the next string in <see cref="Answers"/>;
    /// none left cancels, as Esc would). Points are "x,y[,z]"; an empty answer is Enter; entities are a
    /// handle in hex or "last"; a selection is "all" (model space, through the filter) or handles.
    /// </summary>
    public sealed class Editor
    {
        readonly Document document;
        internal Editor(Document document) { this.document = document; }
        public static Queue<string> Answers { get; } = new();
        public static Func<string, string> Answer { get; set; } = prompt => Answers.Count > 0 ? Answers.Dequeue() : null;
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        public void WriteMessage(string message) => Console.Out.Write(message);
        public void WriteMessage(string format, params object[] args) => Console.Out.Write(string.Format(format, args));
        /// <summary>
        /// Regen and UpdateScreen do nothing here, where AutoCAD regenerates and redraws the
        /// display.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }

        string Ask(string message) { var answer = Answer(message); return answer?.Trim(); }
        static bool IsCancel(string answer) => answer == null || answer.Equals("esc", StringComparison.OrdinalIgnoreCase);

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            var answer = Ask(options.Message);
            if (IsCancel(answer)) return new PromptPointResult(PromptStatus.Cancel);
            if (answer.Length == 0) return new PromptPointResult(options.AllowNone ? PromptStatus.None : PromptStatus.Cancel);
            var parts = answer.Split(',').Select(p => double.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new PromptPointResult(PromptStatus.OK, new Point3d(parts[0], parts[1], parts.Length > 2 ? parts[2] : 0));
        }

        /// <summary>
        /// basePoint is ignored, so a corner is read like any other point, with no rubber-band
        /// rectangle as in AutoCAD.
        /// </summary>
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptPointOptions(message));

        IEnumerable<Entity> ModelEntities() => document.Database.ModelSpace.Select(id => id.Target).OfType<Entity>();

        ObjectId Find(string word)
        {
            if (word.Equals("last", StringComparison.OrdinalIgnoreCase)) return ModelEntities().LastOrDefault()?.ObjectId ?? ObjectId.Null;
            long handle = Convert.ToInt64(word, 16);
            return document.Database.Objects.FirstOrDefault(o => o.Handle.Value == handle && !o.IsErased)?.ObjectId ?? ObjectId.Null;
        }

        public PromptEntityResult GetEntity(string message)
        {
            var answer = Ask(message);
            if (IsCancel(answer) || answer.Length == 0) return new PromptEntityResult(PromptStatus.Cancel);
            var id = Find(answer);
            if (id.IsNull) return new PromptEntityResult(PromptStatus.Error);
            Point3d picked;
            try { var e = ((Entity)id.Target).GeometricExtents; picked = e.MinPoint + (e.MaxPoint - e.MinPoint) / 2; } catch (Runtime.Exception) { picked = Point3d.Origin; }
            return new PromptEntityResult(PromptStatus.OK, id, picked);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var answer = Ask(options.MessageForAdding);
            if (IsCancel(answer) || answer.Length == 0) return new PromptSelectionResult(PromptStatus.Cancel);
            var chosen = answer.Equals("all", StringComparison.OrdinalIgnoreCase)
                ? ModelEntities().ToList()
                : answer.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Find).Where(id => !id.IsNull).Select(id => id.Target).OfType<Entity>().ToList();
            var ids = chosen.Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
        public PromptSelectionResult SelectAll(SelectionFilter filter) => GetSelectionOf(ModelEntities().Where(e => filter == null || filter.Accepts(e)));
        PromptSelectionResult GetSelectionOf(IEnumerable<Entity> entities)
        {
            var ids = entities.Select(e => e.ObjectId).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }
    }
}
