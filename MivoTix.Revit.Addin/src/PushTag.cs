using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace MivoTix.Revit.Addin;

/// <summary>
/// Marks every element a MivoTix push placed, so a later push can find and
/// remove them by schema rather than by what a person happens to have selected.
/// </summary>
internal static class PushTag
{
    private const string PushField = "PushId";

    // Fixed id rather than a generated one, so an old push is found again after a
    // restart or an add-in update. Do not change: existing models carry it.
    private static readonly Guid SchemaId = new("6e1d2c1a-7f3b-4d8e-9b2a-5c4f1e0d9a37");

    private static Schema GetSchema()
    {
        // The schema is created once per session and then found again by its fixed id.
        var existing = Schema.Lookup(SchemaId);
        if (existing is not null)
        {
            return existing;
        }

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("MivoTixPush");
        builder.SetDocumentation("Member placed by a MivoTix push from Mivotix Desktop Connector.");
        // Public read and write access lets any add-in read or strip these tags.
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField(PushField, typeof(string));
        return builder.Finish();
    }

    public static void Apply(Element element, string pushId)
    {
        var schema = GetSchema();
        var entity = new Entity(schema);
        entity.Set(schema.GetField(PushField), pushId);
        // Setting the entity replaces any earlier tag on the element, so each element carries the
        // latest push id.
        element.SetEntity(entity);
    }

    /// <summary>Delete everything earlier pushes placed; leaves everything else alone.</summary>
    public static int DeleteEarlier(Document doc)
    {
        // Without the schema no element can carry the tag, so there is nothing to delete.
        if (Schema.Lookup(SchemaId) is null)
        {
            return 0; // never pushed here
        }

        // Members are framing instances and their analytical counterparts are
        // their own class, so both are collected.
        var filter = new ExtensibleStorageFilter(SchemaId);
        var instances = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilyInstance))
            .OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WherePasses(filter)
            .ToElementIds();
        var analytical = new FilteredElementCollector(doc)
            .OfClass(typeof(AnalyticalMember))
            .WherePasses(filter)
            .ToElementIds();
        var doomed = instances.Concat(analytical).ToList();
        if (doomed.Count > 0)
        {
            doc.Delete(doomed);
        }

        // Only physical members are counted; deleted analytical members are not included.
        return instances.Count;
    }
}
