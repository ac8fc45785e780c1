using System;
using Autodesk.Revit.DB;
using MivoTix.Revit.Link;

namespace MivoTix.Revit.Addin;

/// <summary>
/// The active document, as it was last seen.
///
/// An "info" request is answered on the connector's worker thread, but a Revit
/// database may only be read on Revit's main thread. So the answer is what the
/// last event said, not a live read.
/// </summary>
internal sealed class DocumentWatch
{
    private readonly string _revitYear;

    // Read on the worker thread, written on Revit's. A snapshot is swapped in one
    // step, so a worker thread can never read two different documents.
    private volatile Snapshot _now;

    public DocumentWatch(string revitYear)
    {
        _revitYear = revitYear;
        // Starts with no document until the first view is activated.
        _now = new Snapshot(null, LinkStates.NoDocument, "", "");
    }

    public LinkInfo Info(bool busy)
    {
        var now = _now;
        return new LinkInfo
        {
            AddinVersion = App.Version,
            RevitVersion = _revitYear,
            State = busy && now.State == LinkStates.Ready ? LinkStates.Busy : now.State,
            Document = now.Title,
            Units = now.Units,
        };
    }

    /// <summary>Called for every document switch, on Revit's main thread.</summary>
    public void Update(Document? doc)
    {
        // A document Revit has already released reads as no document instead of throwing on Title.
        if (doc is null || !doc.IsValidObject)
        {
            _now = new Snapshot(null, LinkStates.NoDocument, "", "");
            return;
        }

        var state = doc.IsFamilyDocument ? LinkStates.Family
            : doc.IsReadOnly ? LinkStates.ReadOnly
            : LinkStates.Ready;

        _now = new Snapshot(doc, state, doc.Title, LengthUnits(doc));
    }

    public void Closing(Document doc)
    {
        // Only the watched document clears the snapshot; closing a background document leaves it
        // alone.
        if (Equals(_now.Doc, doc))
            _now = new Snapshot(null, LinkStates.NoDocument, "", "");
    }

    public void Renamed(Document doc)
    {
        // Save As changes the title, so the snapshot is rebuilt only when it is the watched
        // document.
        if (Equals(_now.Doc, doc)) Update(doc);
    }

    public void Touched(Document doc)
    {
        // Only a changed title of the watched document triggers a new snapshot.
        if (Equals(_now.Doc, doc) && _now.Title != doc.Title)
            Update(doc);
    }

    private static string LengthUnits(Document doc)
    {
        try
        {
            var unit = doc.GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
            return LabelUtils.GetLabelForUnit(unit);
        }
        catch (Exception e) when (e is Autodesk.Revit.Exceptions.ApplicationException or InvalidOperationException)
        {
            // An empty string means the units could not be read; the rest of the snapshot still
            // stands.
            return "";
        }
    }

    /// <summary>
    /// Immutable, so a swapped-in snapshot is never changed halfway while a worker reads it.
    /// </summary>
    private sealed record Snapshot(Document? Doc, string State, string Title, string Units);
}
