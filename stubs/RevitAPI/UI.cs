// Stands in for Revit's UI API (RevitAPIUI.dll): the add-in entry points, external events and the ribbon
// members that the MivoTix add-in calls. The ribbon is not drawn (Revit's needs WPF); TaskDialog prints to the
// console. The host-side members (Activate, Close, SaveAs, RunRaisedEvents) are what Revit itself does, for the
// stand-in Revit program and the tests. See README, "Stand-ins".
using System;
using System.Collections.Concurrent;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI.Events
{
    public sealed class ViewActivatedEventArgs(Document document) : EventArgs
    {
        public Document Document => document;
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Raise queues the handler; the host runs it on its own thread when it is idle.</summary>
    public sealed class ExternalEvent
    {
        private static readonly ConcurrentQueue<ExternalEvent> Raised = new();
        private readonly IExternalEventHandler _handler;
        private int _pending;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public ExternalEventRequest Raise()
        {
            if (Interlocked.Exchange(ref _pending, 1) == 1) return ExternalEventRequest.Pending;
            Raised.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        internal static void RunRaised(UIApplication app)
        {
            while (Raised.TryDequeue(out var raised))
            {
                Interlocked.Exchange(ref raised._pending, 0);
                raised._handler.Execute(app);
            }
        }
    }

    public sealed class ExternalCommandData(UIApplication application)
    {
        public UIApplication Application => application;
    }

    public sealed class UIDocument(Document document)
    {
        public Document Document => document;
    }

    public sealed class UIApplication(Application application)
    {
        public Application Application => application;
        public UIDocument? ActiveUIDocument { get; private set; }
        /// <summary>
        /// Gives a zero handle in this stub, where Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<ViewActivatedEventArgs>? ViewActivated;

        public void Activate(Document document)
        {
            ActiveUIDocument = new UIDocument(document);
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document));
        }

        public void Close(Document document)
        {
            application.Closing(document);
            document.IsValidObject = false;
            if (ActiveUIDocument?.Document == document) ActiveUIDocument = null;
        }

        public void SaveAs(Document document, string title)
        {
            document.Title = title;
            application.SavedAs(document);
        }

        public void RunRaisedEvents() => ExternalEvent.RunRaised(this);
    }

    public sealed class UIControlledApplication(UIApplication app)
    {
        public Application ControlledApplication => app.Application;
        public IntPtr MainWindowHandle => app.MainWindowHandle;

        public event EventHandler<ViewActivatedEventArgs>? ViewActivated
        {
            add => app.ViewActivated += value;
            remove => app.ViewActivated -= value;
        }

        public void CreateRibbonTab(string tabName) { }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => new();
    }

    public sealed class RibbonPanel
    {
        /// <summary>
        /// Adds nothing and returns nothing here, where Revit's AddItem places the button on the
        /// panel and returns the ribbon item it made.
        /// </summary>
        public void AddItem(PushButtonData item) { }
    }

    public sealed class PushButtonData
    {
        /// <summary>
        /// All four arguments are dropped here; Revit keeps them to build the button and to load
        /// the command class when it is clicked.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) { }

        public string ToolTip { get; set; } = "";
        public object? Image { get; set; }
        public object? LargeImage { get; set; }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Returns nothing here, where Revit's Show opens a modal dialog and returns the chosen
        /// button as a TaskDialogResult.
        /// </summary>
        public static void Show(string title, string mainInstruction) =>
            Console.WriteLine($"[{title}]{Environment.NewLine}{mainInstruction}");
    }
}
