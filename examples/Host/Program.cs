// The host's part, done as the CAD program does it for a plug-in: create the plug-in, load it,
// create one instance of each command, then run the commands named on the command line in the
// active document, printing each command's result and then the document's objects.
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

var assembly = Assembly.Load("LorleLix");
var plugIn = (PlugIn)Activator.CreateInstance(assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(PlugIn))))!;
if (plugIn.Load(out var errorMessage) != LoadReturnCode.Success)
{
    Console.Error.WriteLine($"The plug-in did not load: {errorMessage}");
    return 1;
}

var commands = assembly.GetTypes()
    .Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract)
    .Select(t => (Command)Activator.CreateInstance(t)!)
    .ToList();
Console.WriteLine($"Commands: {string.Join(", ", commands.Select(c => c.EnglishName).OrderBy(n => n))}");

while (Console.ReadLine() is { } line && line.Trim().Length > 0)
{
    if (!RhinoApp.RunScript(line, true))
    {
        continue;
    }

    Console.WriteLine($"Result: {Command.LastCommandResult}");
    var position = 1;
    foreach (var obj in RhinoDoc.ActiveDoc.Objects)
    {
        var box = obj.Geometry.GetBoundingBox(true);
        Console.WriteLine($"  {position++} {obj.Id} {obj.ObjectType} [{box.Min}] to [{box.Max}] {obj.Attributes.Name}");
    }
}

return 0;
