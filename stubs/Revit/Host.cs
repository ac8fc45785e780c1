// Stands in for the Revit program, which doesn't run here, and plays its part for an add-in and nothing more:
// loads the add-in through its .addin manifest, calls OnStartup and OnShutdown, opens projects, raises the
// document events, runs ribbon commands by class name, and runs raised external events on its main thread,
// as Revit's idle loop does. Commands are read one a line from standard input; see README.
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Revit;

public static class Host
{
    public static void Main(string[] args)
    {
        var manifest = Path.GetFullPath(args.Length > 0 ? args[0] : "MivoTix.addin");
        var addin = XElement.Load(manifest).Element("AddIn")!;
        var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest)!, (string)addin.Element("Assembly")!));
        var application = (IExternalApplication)assembly.CreateInstance((string)addin.Element("FullClassName")!)!;

        var ui = new UIApplication(new Application("2025"));
        var startup = new UIControlledApplication(ui);
        Console.WriteLine($"{application.GetType().FullName}.OnStartup: {application.OnStartup(startup)}");
        ui.Activate(NewProject(ui.Application, "Project1"));
        Console.WriteLine($"Revit 2025 stand-in, process id {Environment.ProcessId}. Commands: new <title>, saveas <title>, close, command <class>, quit");

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            while (Console.ReadLine() is { } typed) lines.Add(typed);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (true)
        {
            ui.RunRaisedEvents();
            if (!lines.TryTake(out var line, 50))
            {
                if (lines.IsCompleted) break;
                continue;
            }

            var words = line.Trim().Split(' ', 2);
            var rest = words.Length > 1 ? words[1] : "";
            var doc = ui.ActiveUIDocument?.Document;
            if (words[0] == "quit") break;
            else if (words[0] == "new") ui.Activate(NewProject(ui.Application, rest));
            else if (words[0] == "saveas" && doc is not null) ui.SaveAs(doc, rest);
            else if (words[0] == "close" && doc is not null) ui.Close(doc);
            else if (words[0] == "command") Run(assembly, rest, ui);
            else Console.WriteLine("Commands: new <title>, saveas <title>, close, command <class>, quit");
        }

        Console.WriteLine($"{application.GetType().FullName}.OnShutdown: {application.OnShutdown(startup)}");
    }

    /// <summary>A new project as the stand-in's template makes it: two levels, feet, and the framing family "I".</summary>
    public static Document NewProject(Application application, string title)
    {
        var doc = new Document(application, title);
        Level.Create(doc, 0).Name = "Level 1";
        Level.Create(doc, 10).Name = "Level 2";
        var units = new Units();
        units.SetFormatOptions(SpecTypeId.Length, new FormatOptions(UnitTypeId.Feet));
        doc.SetUnits(units);
        doc.LoadFamily(Path.Combine(AppContext.BaseDirectory, "I.rfa"), out _);
        return doc;
    }

    /// <summary>Runs a command as its ribbon button would; Revit runs none without its Transaction attribute.</summary>
    private static void Run(Assembly assembly, string name, UIApplication ui)
    {
        var type = assembly.GetType(name);
        if (type?.GetCustomAttribute<TransactionAttribute>() is null || Activator.CreateInstance(type) is not IExternalCommand command)
        {
            Console.WriteLine($"No command {name} in {assembly.GetName().Name}.");
            return;
        }

        var message = "";
        var result = command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        Console.WriteLine($"{name}: {result} {message}".TrimEnd());
    }
}
