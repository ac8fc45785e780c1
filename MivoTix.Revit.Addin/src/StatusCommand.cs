using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MivoTix.Revit.Addin;

/// <summary>
/// The ribbon's "MivoTix Link" button: whether a connector can reach this Revit, what it would be
/// told, and the last push. It only reports, so it runs read-only.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class StatusCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var app = App.Current;
        if (app is null)
        {
            message = "The MivoTix add-in did not start in this Revit.";
            return Result.Failed;
        }

        // The same answer a connector's "info" request gets.
        var info = app.Watch.Info(app.Queue.Busy);
        var text = new StringBuilder()
            .AppendLine($"MivoTix add-in {App.Version} in Revit {info.RevitVersion}")
            .AppendLine(app.StartProblem is { } problem
                ? "The connector link did not start: " + problem
                : "Listening on " + app.Server?.PipeName)
            .AppendLine($"Revit: {info.State}" + (info.Document.Length > 0 ? $", {info.Document} ({info.Units})" : ""))
            .AppendLine(app.Server?.LastPushAt is { } at
                ? $"Last push {at:g}: {app.Server.LastPushText}"
                : "No push yet.")
            .Append("Log folder: " + app.Log.Folder);
        TaskDialog.Show("MivoTix Link", text.ToString());
        return Result.Succeeded;
    }
}
