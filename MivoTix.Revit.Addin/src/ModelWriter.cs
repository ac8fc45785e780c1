/*
 * Places a payload's members into the active Revit project as structural framing, all inside one
 * transaction, and sends progress replies through a callback. Write checks the document, deletes
 * earlier tagged pushes in replace mode and resolves section types. It then picks a reference
 * level and creates each instance, falling back between beam and brace. After a regeneration it
 * turns vertical members using geometry read back from the model, and it can add associated
 * analytical members. Any exception rolls the transaction back and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MivoTix.Revit.Link;

namespace MivoTix.Revit.Addin;

/// <summary>
/// Writes one payload into the active project as structural framing family
/// instances, inside a single transaction. In replace mode it first deletes what
/// earlier pushes placed; append mode leaves the model's existing elements alone.
/// </summary>
internal sealed partial class ModelWriter
{
    private readonly UIApplication _app;
    /// <summary>
    /// Progress callback; every step reply, including the final one after commit, goes through it.
    /// </summary>
    private readonly Action<LinkReply> _send;
    private readonly AddinLog _log;

    /// <summary>Shorter members are skipped rather than placed at zero length.</summary>
    private const double MinLength = 1e-3;

    public ModelWriter(UIApplication app, Action<LinkReply> send, AddinLog log)
    {
        _app = app;
        _send = send;
        _log = log;
    }

    public LinkResult Write(LinkPush push)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Problems with the document are thrown as LinkException before any transaction exists, so
        // there is nothing to roll back.
        var target = _app.ActiveUIDocument?.Document
            ?? throw new LinkException(LinkErrors.NoDocument, "No project is open in Revit.");
        if (target.IsFamilyDocument)
        {
            throw new LinkException(LinkErrors.NoDocument, "A family is open in Revit. Open a project to push into.");
        }
        if (target.IsReadOnly)
        {
            throw new LinkException(LinkErrors.NoDocument, target.Title + " is read-only.");
        }

        var result = new LinkResult { Document = target.Title };
        // Maps section names to payload sections with ordinal matching; duplicate names make
        // ToDictionary throw here, still outside the transaction.
        var sources = push.Sections.ToDictionary(s => s.Name, StringComparer.Ordinal);

        using var transaction = new Transaction(
            target, string.IsNullOrEmpty(push.ProjectName) ? "MivoTix push" : "MivoTix push: " + push.ProjectName);
        var options = transaction.GetFailureHandlingOptions();
        // Failures Revit raises while the transaction runs or commits are sorted into the result's
        // own warning and error lists.
        options.SetFailuresPreprocessor(new FailureCollector(result.Warnings, result.Errors));
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        transaction.Start();

        var placed = new List<Placed>();
        try
        {
            // Only the exact string "replace" deletes; any other mode value appends.
            if (push.Mode == "replace")
            {
                // Runs inside this transaction, so a rollback also brings back the deleted
                // elements. The count covers framing instances only, not analytical members.
                result.Deleted = PushTag.DeleteEarlier(target);
            }

            // The resolver reports how many sections it has handled as it goes.
            _send(LinkReply.Step("sections", 0, push.Sections.Count));
            var symbols = new SectionResolver(target, _app.Application.VersionNumber, result.Warnings)
                .Resolve(push.Sections, done => _send(LinkReply.Step("sections", done, push.Sections.Count)));
            // Counts distinct types by UniqueId, so two section names resolved to the same type
            // count once.
            result.Sections = symbols.Values.Select(s => s.UniqueId).Distinct().Count();

            target.Regenerate();
            // The lowest end elevation of any member chooses the level; see ReferenceLevel.
            var level = ReferenceLevel(target, push.Members.Min(m => Math.Min(m.Start[2], m.End[2])));

            for (var i = 0; i < push.Members.Count; i++)
            {
                var m = push.Members[i];
                var start = new XYZ(m.Start[0], m.Start[1], m.Start[2]);
                var end = new XYZ(m.End[0], m.End[1], m.End[2]);
                if (start.DistanceTo(end) < MinLength)
                {
                    // Recorded as an error, so Ok ends false even when every other member is
                    // placed.
                    result.Errors.Add("Member " + m.Mark + " has no length and was left out.");
                    continue;
                }

                // Create adds its own error when both structural types fail, so a null needs no
                // further message here.
                var instance = Create(target, Line.CreateBound(start, end), symbols[m.Section], level, m, result.Errors);
                if (instance is null)
                {
                    continue;
                }

                var axis = (end - start).Normalize();
                // Treats the member as vertical when its axis is within about 0.08 degrees of Z,
                // since acos(1 - 1e-6) is about 0.0014 rad.
                var vertical = Math.Abs(axis.Z) > 1.0 - 1e-6;
                Setup(instance, m, vertical, push.PushId);
                placed.Add(new Placed(instance, m, sources[m.Section], axis, vertical));
                // Sends a step at index 0, 20, 40 and so on; skipped members still advance the
                // index, and the reply after the loop reports completion.
                if (i % 20 == 0)
                {
                    _send(LinkReply.Step("frames", i, push.Members.Count));
                }
            }
            _send(LinkReply.Step("frames", push.Members.Count, push.Members.Count));

            // Bounding boxes are read in OrientVerticals, so the new instances must be regenerated
            // first.
            target.Regenerate();
            OrientVerticals(placed);

            if (push.Analytical)
            {
                result.Analytical = Analytical(target, placed, symbols, push.PushId, result.Warnings);
            }

            _send(LinkReply.Step("refresh", 0, 1));
            // Failure handling can still turn the commit into a rollback, which shows up only as a
            // status other than Committed.
            var status = transaction.Commit();
            if (status != TransactionStatus.Committed)
            {
                result.Errors.Insert(0, "Revit rolled the push back; nothing was placed.");
                result.Members = result.Analytical = result.Deleted = 0;
            }
            else
            {
                result.Members = placed.Count;
            }
        }
        catch
        {
            // Commit may already have ended the transaction, so rolling back is only tried while
            // it is still open.
            if (transaction.HasStarted() && !transaction.HasEnded())
            {
                transaction.RollBack();
            }
            throw;
        }

        result.Ok = result.Errors.Count == 0 && result.Members > 0;
        result.DurationMs = watch.ElapsedMilliseconds;
        _send(LinkReply.Step("refresh", 1, 1));
        return result;
    }

    private static Level ReferenceLevel(Document doc, double minZ)
    {
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation).ToList();
        if (levels.Count == 0)
        {
            throw new LinkException(LinkErrors.PayloadInvalid, "The project has no level. Add a level, then push again.");
        }
        // Takes the highest level at or below minZ. For example, with levels at 0 and 10, minZ 4
        // gives level 0, and minZ -2, below every level, falls back to the lowest level, 0.
        return levels.LastOrDefault(l => l.Elevation <= minZ + 1e-6) ?? levels[0];
    }

    /// <summary>
    /// Create the framing instance, falling back to the other structural type
    /// when the family rejects the requested one.
    /// </summary>
    private FamilyInstance? Create(
        Document doc, Line line, FamilySymbol type, Level level, LinkMember m, List<string> errors)
    {
        // A "web" member tries Brace first; every other role tries Beam first, then the other
        // type.
        var preferred = m.Role == "web" ? StructuralType.Brace : StructuralType.Beam;
        foreach (var kind in new[] { preferred, preferred == StructuralType.Beam ? StructuralType.Brace : StructuralType.Beam })
        {
            try
            {
                return doc.Create.NewFamilyInstance(line, type, level, kind);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException e)
            {
                // A failure on the preferred type is silent; only the fallback's failure is
                // reported, with its message.
                if (kind != preferred)
                {
                    errors.Add("Member " + m.Mark + " could not be placed: " + e.Message);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Turn each vertical member so its depth follows the payload's depth direction.
    ///
    /// Which axis Revit's zero rotation lines up with is read back from the
    /// geometry: the first vertical member whose section and bounding box are both
    /// clearly non-square tells whether the section's depth runs along X or Y.
    /// </summary>
    private void OrientVerticals(List<Placed> placed)
    {
        var verticals = placed.Where(p => p.Vertical).ToList();
        if (verticals.Count == 0)
        {
            return;
        }

        // Stays X when no vertical member is clearly non-square in both section and box.
        var faces = XYZ.BasisX;
        foreach (var v in verticals)
        {
            var (sh, sb) = (v.Section.H, v.Section.Bf);
            // A 10% test: H 300 and Bf 200 differ by 100, more than 30, so that member is used.
            if (Math.Abs(sh - sb) < 0.1 * Math.Max(sh, sb))
            {
                continue; // a near-square section reads the same either way round
            }
            var box = v.Instance.get_BoundingBox(null); // world coordinates, rotation included
            if (box is null)
            {
                continue;
            }

            var bx = box.Max.X - box.Min.X;
            var by = box.Max.Y - box.Min.Y;
            if (Math.Abs(bx - by) < 0.05 * Math.Max(bx, by))
            {
                continue; // the box is too close to square to tell
            }

            // When the box is longer in X and the section is deeper than it is wide, zero rotation
            // already puts depth along X; a mismatch means it runs along Y.
            faces = bx > by == (sh > sb) ? XYZ.BasisX : XYZ.BasisY;
            break;
        }

        _log.Info(
            "Vertical members: Revit zero rotation along "
            + (faces.IsAlmostEqualTo(XYZ.BasisX) ? "X" : "Y"));
        foreach (var v in verticals)
        {
            var depth = new XYZ(v.Member.DepthDir[0], v.Member.DepthDir[1], v.Member.DepthDir[2]);
            // A zero depth direction leaves that member's rotation as placed.
            if (depth.GetLength() < 1e-9)
            {
                continue;
            }
            // Signed angle about the member's own axis from Revit's zero onto the
            // member's depth direction.
            var radians = Math.Atan2(faces.CrossProduct(depth).DotProduct(v.Axis), faces.DotProduct(depth));
            SetRotation(v.Instance, radians);
        }
    }

    /// <summary>
    /// An analytical member per placed one, associated with it and sharing its
    /// section type, cross-section rotation and end releases.
    /// </summary>
    private static int Analytical(
        Document doc, List<Placed> placed, Dictionary<string, FamilySymbol> types, string pushId, List<string> warnings)
    {
        var association = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(doc);
        var count = 0;
        foreach (var p in placed)
        {
            try
            {
                // Members without a curve location are skipped with no warning and are not
                // counted.
                if (p.Instance.Location is not LocationCurve { Curve: { } curve })
                {
                    continue;
                }

                var member = AnalyticalMember.Create(doc, curve);
                member.SectionTypeId = types[p.Member.Section].Id;
                // Only "chord" becomes a beam role here, while Create prefers Brace only for
                // "web"; any other role is a brace in the analytical model.
                member.StructuralRole = p.Member.Role == "chord"
                    ? AnalyticalStructuralRole.StructuralRoleBeam
                    : AnalyticalStructuralRole.StructuralRoleBrace;
                // Copies the bend angle SetRotation wrote, defaulting to 0 when the parameter is
                // absent.
                member.CrossSectionRotation = p.Instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE)?.AsDouble() ?? 0;
                // The first argument true selects the start end and false the end.
                member.SetReleaseType(true, p.Member.PinnedStart ? ReleaseType.Pinned : ReleaseType.Fixed);
                member.SetReleaseType(false, p.Member.PinnedEnd ? ReleaseType.Pinned : ReleaseType.Fixed);
                association.AddAssociation(member.Id, p.Instance.Id);
                // Tagged with the push id so DeleteEarlier finds it in a later replace push.
                PushTag.Apply(member, pushId);
                count++;
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException e)
            {
                // A failure skips only this analytical member; the push carries on and the warning
                // does not affect Ok.
                warnings.Add("No analytical member for " + p.Member.Mark + ": " + e.Message);
            }
        }

        return count;
    }

    /// <summary>
    /// Bring the angle into (-π, π] and snap a near-zero angle to zero before applying.
    /// </summary>
    private static void SetRotation(FamilyInstance instance, double radians)
    {
        while (radians > Math.PI) radians -= 2 * Math.PI;
        while (radians <= -Math.PI) radians += 2 * Math.PI;
        // For example, 3π/2 is reduced to -π/2, and a leftover like 1e-12 is written as exactly 0.
        SetDouble(instance, BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE, Math.Abs(radians) < 1e-9 ? 0 : radians);
    }

    private static void SetInt(Element e, BuiltInParameter id, int value)
    {
        // Does nothing when the parameter is missing, read-only or not integer-stored.
        var p = e.get_Parameter(id);
        if (p is not null && !p.IsReadOnly && p.StorageType == StorageType.Integer)
        {
            p.Set(value);
        }
    }

    private static void SetDouble(Element e, BuiltInParameter id, double value)
    {
        var p = e.get_Parameter(id);
        if (p is not null && !p.IsReadOnly && p.StorageType == StorageType.Double)
        {
            p.Set(value);
        }
    }

    /// <summary>
    /// Keeps each placed instance with its payload member, its payload section (used for the
    /// squareness test) and its unit axis.
    /// </summary>
    private sealed record Placed(
        FamilyInstance Instance, LinkMember Member, LinkSection Section, XYZ Axis, bool Vertical);
}
