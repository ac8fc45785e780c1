/*
 * Revit loads this as an external application. On startup it builds the log, the document watch
 * and the push queue, hooks four Revit events that keep the watch current, then starts the pipe
 * server and adds a ribbon button. A failure in the link or the ribbon is logged and startup still
 * succeeds, so Revit runs on without the link. Shutdown unhooks the same events and disposes the
 * server. The static Current instance gives the status command the log, queue, server and start
 * problem.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace MivoTix.Revit.Addin;

/// <summary>
/// Starts the local link when Revit opens and stops it when Revit closes.
/// </summary>
public sealed class App : IExternalApplication
{
    /// <summary>The running instance, for the status command.</summary>
    internal static App? Current { get; private set; }

    internal AddinLog Log { get; private set; } = null!;

    internal DocumentWatch Watch { get; private set; } = null!;

    internal PushQueue Queue { get; private set; } = null!;

    internal LinkServer? Server { get; private set; }

    /// <summary>Why the link did not start, or null when it did.</summary>
    internal string? StartProblem { get; private set; }

    public static string Version { get; } =
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    public Result OnStartup(UIControlledApplication application)
    {
        // Current is set first, so the status command can still reach this instance if a later
        // step throws.
        Current = this;
        var revitYear = application.ControlledApplication.VersionNumber;

        Log = new AddinLog(revitYear);
        Log.Info($"MivoTix add-in {Version} starting in Revit {revitYear} ({application.ControlledApplication.VersionBuild})");

        Watch = new DocumentWatch(revitYear);
        Queue = new PushQueue(Log);

        // Revit raises these events on its main thread, so the watch reads each Document there,
        // and the worker threads only see the snapshot it stored.
        application.ViewActivated += OnViewActivated;
        application.ControlledApplication.DocumentClosing += OnDocumentClosing;
        application.ControlledApplication.DocumentSavedAs += OnDocumentSavedAs;
        application.ControlledApplication.DocumentChanged += OnDocumentChanged;

        try
        {
            // The external event lets the queue run a push on Revit's main thread later. The queue
            // is attached before the server exists, so no push can arrive at an unattached queue.
            Queue.Attach(ExternalEvent.Create(Queue), application.MainWindowHandle);
            // The pipe name is built from this Revit's process id.
            Server = new LinkServer(Process.GetCurrentProcess().Id, Watch, Queue, Log);
            Server.Start();
        }
        catch (Exception e)
        {
            // Revit keeps running; the reason is kept for the status command.
            StartProblem = e.Message;
            Log.Error("The connector link could not start", e);
        }

        try
        {
            AddRibbon(application);
        }
        catch (Exception e)
        {
            Log.Error("Ribbon", e);
        }

        // Returned even when the link or ribbon failed; the reason is in StartProblem and the log
        // instead.
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        application.ViewActivated -= OnViewActivated;
        application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
        application.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;
        application.ControlledApplication.DocumentChanged -= OnDocumentChanged;

        // Server stays null when its construction threw during startup.
        Server?.Dispose();
        Log.Info("MivoTix add-in stopped");
        return Result.Succeeded;
    }

    private void OnViewActivated(object? sender, ViewActivatedEventArgs e) =>
        Watch.Update(e.Document);

    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e) =>
        Watch.Closing(e.Document);

    private void OnDocumentSavedAs(object? sender, DocumentSavedAsEventArgs e) =>
        Watch.Renamed(e.Document);

    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e) =>
        Watch.Touched(e.GetDocument());

    private static void AddRibbon(UIControlledApplication application)
    {
        // CreateRibbonTab throws Revit's ArgumentException when the tab already exists; that is
        // ignored so the panel can still be added.
        try { application.CreateRibbonTab("MivoTix"); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { /* already there */ }

        var panel = application.CreateRibbonPanel("MivoTix", "Connector");
        var asm = typeof(App).Assembly.Location;
        var button = new PushButtonData(
            "MivoTixLinkStatus", "MivoTix\nLink", asm, typeof(StatusCommand).FullName!)
        {
            ToolTip = "Shows whether Mivotix Desktop Connector can push truss members from the MivoTix web app into this Revit.",
        };

        var dir = Path.GetDirectoryName(asm) ?? "";
        button.Image = Icon(Path.Combine(dir, "ribbon-16.png"));
        button.LargeImage = Icon(Path.Combine(dir, "ribbon-32.png"));

        panel.AddItem(button);
    }

    private static BitmapImage? Icon(string path)
    {
        // A missing icon file yields null, and the button is added without that image.
        if (!File.Exists(path)) return null;

        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(path, UriKind.Absolute);
        // OnLoad reads the whole file during EndInit so it is not kept open, and Freeze makes the
        // bitmap immutable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
