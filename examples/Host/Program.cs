// Example host: does AutoCAD's part on the stand-in (stubs/AutoCAD) and no more. It opens one drawing
// (empty, or read from a file in the stand-in's plain-text format with --drawing), loads the plug-in,
// calls PluginEntry.Initialize and raises Idle, then runs each command named on its command line, or
// else each line of standard input. A line "(NAME)" calls a LISP function and prints its answer.
// Prompts take the next line of standard input (an empty line is Enter; end of input cancels).
// After each command it prints the entities that the command added to model space.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

var arguments = args.ToList();
var doc = AcApplication.DocumentManager.Add("Drawing1.dwg");
var at = arguments.IndexOf("--drawing");
if (at >= 0) { doc.Database.ReadDwgFile(arguments[at + 1], FileOpenMode.OpenForReadAndAllShare, false, null); arguments.RemoveRange(at, 2); }
Editor.Answer = prompt => { var line = Console.In.ReadLine(); Console.Out.WriteLine(prompt.TrimStart('\n') + (line ?? "*Cancel*")); return line; };

var plugin = typeof(Valbeno.OfficeTools.PluginEntry).Assembly;
CommandHost.Load(plugin);
new Valbeno.OfficeTools.PluginEntry().Initialize();
try { AcApplication.RaiseIdle(); }
catch (System.Exception e) { Console.Out.WriteLine("[host] ribbon not built: " + e.GetType().Name + ": " + e.Message); }

IEnumerable<string> Lines() { string line; while ((line = Console.In.ReadLine()) != null) yield return line; }
var modelHandles = Model().Select(e => e.Handle).ToHashSet();
foreach (var raw in arguments.Count > 0 ? arguments : Lines())
{
    var command = raw.Trim();
    if (command.Length == 0) continue;
    Console.Out.WriteLine("Command: " + command);
    try
    {
        if (command.StartsWith('('))
        {
            var answer = CommandHost.InvokeLisp(command.Trim('(', ')').Trim(), new ResultBuffer());
            Console.Out.WriteLine(answer == null ? "nil" : answer is true ? "T" : answer.ToString());
        }
        else CommandHost.Run(command);
    }
    catch (System.Exception e) { Console.Out.WriteLine("\n[host] " + command + " failed: " + e.GetType().Name + ": " + e.Message); }
    Console.Out.WriteLine();
    foreach (var entity in Model().Where(e => modelHandles.Add(e.Handle)))
        Console.Out.WriteLine("  added " + entity.GetType().Name + " " + entity.Handle + " on " + entity.Layer);
}

List<Entity> Model()
{
    using var tr = doc.Database.TransactionManager.StartTransaction();
    var blocks = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
    var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
    return model.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
}
