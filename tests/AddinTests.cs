/*
 * Tests the add-in end to end: each test starts it in a Session, opens documents, sends serialized
 * requests on this process's named pipe and pumps raised external events until the add-in hangs
 * up, then checks the replies and the framing and analytical elements left in the document. Other
 * tests call single parts directly: LinkServer.Check, FailureCollector, StatusCommand and
 * AddinLog. Every Session here sits in a using, so the add-in's shutdown runs at the end of its
 * test.
 */
using System.IO.Pipes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using MivoTix.Revit.Addin;
using MivoTix.Revit.Link;
using static MivoTix.Revit.Tests.Session;

namespace MivoTix.Revit.Tests;

public sealed class AddinTests
{
    /// <summary>
    /// Every FamilyInstance in the document, in the collector's order; the mark-keyed dictionary
    /// built from it keeps this order, which the key check below relies on.
    /// </summary>
    private static List<FamilyInstance> Framing(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().ToList();

    private static List<AnalyticalMember> Analytical(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(AnalyticalMember)).Cast<AnalyticalMember>().ToList();

    /// <summary>
    /// Reads the cross-section rotation in radians; the null-forgiving operator means a member
    /// lacking the parameter fails with a NullReferenceException rather than an assertion.
    /// </summary>
    private static double Angle(Element e) => e.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE)!.AsDouble();

    [Fact]
    public void TheLinkListensFromStartupToShutdownAndTheLogNamesTheRevitYear()
    {
        // Declared outside the using block so the log folder is still known after the session has
        // shut the add-in down.
        string folder;
        using (var session = new Session())
        {
            Assert.Equal(LinkReplyKinds.Info, session.Ask(Info).Single().Kind);
            folder = session.App.Log.Folder;
        }

        // Dispose has run OnShutdown by now, so nothing listens on this process's pipe name and
        // Connect gives up after 300 ms with a TimeoutException.
        using var pipe = new NamedPipeClientStream(".", RevitLink.PipeName(Environment.ProcessId), PipeDirection.InOut,
            PipeOptions.CurrentUserOnly);
        Assert.Throws<TimeoutException>(() => pipe.Connect(300));
        // The file name uses today's local date as yyyyMMdd, and 2025 in the expected line is the
        // version the Session's Application was built with.
        var log = File.ReadAllText(Path.Combine(folder, $"addin-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("INFO [2025] MivoTix add-in stopped", log);
    }

    [Fact]
    public void InfoAnswersReadyWithTheDocumentAndItsUnits()
    {
        using var session = new Session();
        session.Open("Project1");
        var info = session.Ask(Info).Single().Info!;
        Assert.Equal(("ready", "Project1", "Feet", "2025"), (info.State, info.Document, info.Units, info.RevitVersion));
    }

    [Fact]
    public void TheWatchFollowsFamiliesReadOnlyProjectsRenamesAndClosing()
    {
        using var session = new Session();
        LinkInfo Now() => session.App.Watch.Info(false);
        // Documents built by hand and activated, without Open, are enough for the watch to report
        // the family and read-only states.
        session.Ui.Activate(new Document(session.Ui.Application, "Beam") { IsFamilyDocument = true });
        Assert.Equal("family", Now().State);
        session.Ui.Activate(new Document(session.Ui.Application, "Shared") { IsReadOnly = true });
        Assert.Equal("readOnly", Now().State);

        var other = session.Open("Other");
        var doc = session.Open("Project1");
        session.Ui.SaveAs(doc, "Truss A");
        Assert.Equal("Truss A", Now().Document);
        // The title changes without SaveAs, and an empty transaction is committed before the watch
        // is asked again.
        doc.Title = "Truss B";
        using (var edit = new Transaction(doc, "edit"))
        {
            edit.Start();
            edit.Commit();
        }
        Assert.Equal("Truss B", Now().Document);
        // Closing a document that is not active leaves the reported document as it was; closing
        // the active one clears both state and name.
        session.Ui.Close(other);
        Assert.Equal("Truss B", Now().Document);
        session.Ui.Close(doc);
        Assert.Equal(("noDocument", ""), (Now().State, Now().Document));
    }

    [Fact]
    public async Task WhileAPushWaitsInfoSaysBusyAndASecondPushIsRefused()
    {
        using var session = new Session();
        session.Open("Project1");
        // Send runs on the thread pool and nothing pumps external events yet, so the push stays
        // held and the queue turns Busy within five seconds.
        var first = Send(Request(Sample()));
        Assert.True(SpinWait.SpinUntil(() => session.App.Queue.Busy, 5000));

        // These sends are awaited without pumping, so info and the refusal are answered without
        // any raised event running.
        Assert.Equal("busy", (await Send(Info)).Single().Info!.State);
        Assert.Equal(LinkErrors.TargetBusy, (await Send(Request(Sample()))).Single().Code);
        // Pumping runs the raised event, so the first push finishes and its last reply carries an
        // Ok result.
        Assert.True(session.Pump(first).Last().Result!.Ok);
    }

    [Fact]
    public void AnAppendPushPlacesMarkedCentredTurnedMembersWithAnalyticalOnes()
    {
        using var session = new Session();
        var doc = session.Open("Project1");
        var replies = session.Ask(Request(Sample()));

        var result = replies.Last().Result!;
        Assert.True(result.Ok, string.Join("; ", result.Errors));
        Assert.Equal((5, 5, 2, 0, "Project1"), (result.Members, result.Analytical, result.Sections, result.Deleted, result.Document));
        // Every reply but the last is progress: sections report each step, frames only their start
        // and end, then one refresh step.
        Assert.Equal(
            new[] { "prepare 0/5", "sections 0/2", "sections 1/2", "sections 2/2", "frames 0/5", "frames 5/5", "refresh 0/1", "refresh 1/1" },
            replies.SkipLast(1).Select(r => $"{r.Stage} {r.Done}/{r.Total}"));

        // ToDictionary throws on a repeated mark, so this also checks that the marks are unique.
        var framing = Framing(doc).ToDictionary(f => f.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.AsString());
        Assert.Equal(new[] { "B1", "T1", "W1", "W2", "V1" }, framing.Keys);
        Assert.All(framing.Values, f => Assert.Equal((1, 1),
            (f.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)!.AsInteger(), f.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)!.AsInteger())));
        // Compared to nine decimal places; T1 is turned half a turn.
        Assert.Equal(Math.PI, Angle(framing["T1"]), 9);
        // Zero rotation lies along Y here (the box is deeper in Y), so depth along X is a quarter turn back.
        Assert.Equal(-Math.PI / 2, Angle(framing["V1"]), 9);
        Assert.Equal((StructuralType.Beam, StructuralType.Brace), (framing["B1"].StructuralType, framing["W1"].StructuralType));

        // Rule 2: the I section gets a type of its own with its sizes; rule 4: L has no family and takes the first type.
        Assert.Equal(("I 8x4", 0.667), (framing["B1"].Symbol.Name, framing["B1"].Symbol.LookupParameter("h")!.AsDouble()));
        Assert.Equal("I", framing["W1"].Symbol.Name);
        Assert.Equal("Section L 3x3 (shape L) has no family here; it was given I: I.", result.Warnings.Single());

        var analytical = Analytical(doc);
        // Analytical members are taken in collector order: the fifth gets V1's quarter-turn-back
        // rotation and a different release at each end.
        Assert.Equal(-Math.PI / 2, analytical[4].CrossSectionRotation, 9);
        Assert.Equal((ReleaseType.Fixed, ReleaseType.Pinned), (analytical[4].GetReleaseType(true), analytical[4].GetReleaseType(false)));
        Assert.Equal((AnalyticalStructuralRole.StructuralRoleBeam, AnalyticalStructuralRole.StructuralRoleBrace),
            (analytical[0].StructuralRole, analytical[4].StructuralRole));
        // The first analytical member uses the very type made for B1.
        Assert.Equal(framing["B1"].Symbol.Id, analytical[0].SectionTypeId);

        // Rule 1: a second push of the same sections reuses their types.
        var types = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Count();
        Assert.True(session.Push(Sample()).Ok);
        Assert.Equal(types, new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Count());
        // Append deletes nothing, so the second push's five members join the first five.
        Assert.Equal(10, Framing(doc).Count);
    }

    [Fact]
    public void AReplacePushDeletesTheEarlierOneUnlessRevitRollsItBack()
    {
        using var session = new Session();
        var doc = session.Open("Project1");
        session.Push(Sample());
        // Replace deletes the five from the first push and places five new ones, leaving five of
        // each kind.
        var replaced = session.Push(Sample("replace"));
        Assert.Equal((5, 5), (replaced.Deleted, replaced.Members));
        Assert.Equal((5, 5), (Framing(doc).Count, Analytical(doc).Count));

        // A section with no sizes can't be made: Revit's error rolls the whole push back, its deletions included.
        var broken = Sample("replace");
        // A section with no sizes, given to B1, makes Revit fail while creating its type.
        broken.Sections.Add(new LinkSection { Name = "I 0", Shape = "I" });
        broken.Members[0].Section = "I 0";
        // The list holds the element objects themselves, so the final equality shows the earlier
        // members outlived the rolled-back deletion.
        var before = Framing(doc);
        var result = session.Push(broken);
        Assert.False(result.Ok);
        Assert.Equal(new[] { "Revit rolled the push back; nothing was placed.", "Revit: Can't make type I 0: its sizes must be positive." },
            result.Errors);
        // Deleted is zero too, because the rollback undid the deletions.
        Assert.Equal((0, 0, 0), (result.Members, result.Analytical, result.Deleted));
        Assert.Equal(before, Framing(doc));
    }

    [Fact]
    public void LinkServerChecksEveryPushBeforeRevitSeesIt()
    {
        // Sample reads the file again on each call, so each check changes a fresh push and changes
        // never add up.
        static string? Check(Action<LinkPush> change)
        {
            var push = Sample();
            change(push);
            return LinkServer.Check(push);
        }

        Assert.Null(Check(_ => { }));
        Assert.Equal("The push has no content.", LinkServer.Check(null));
        Assert.Equal("Unknown push mode 'merge'.", Check(p => p.Mode = "merge"));
        Assert.Equal("The push has no members.", Check(p => p.Members.Clear()));
        // Adding 20000 copies of B1 gives 20005 members, and the count message is what comes back.
        Assert.Equal("The push has more than 20000 members.", Check(p => p.Members.AddRange(Enumerable.Repeat(p.Members[0], 20000))));
        Assert.Equal("Member B1 has no valid end points.", Check(p => p.Members[0].Start = new double[2]));
        Assert.Equal("Member B1 has coordinates out of range.", Check(p => p.Members[0].End[1] = double.NaN));
        // Depth directions are range-checked like end points.
        Assert.Equal("Member B1 has coordinates out of range.", Check(p => p.Members[0].DepthDir[2] = 12_000_000));
        Assert.Equal("Member B1 uses section X, which is not in the push.", Check(p => p.Members[0].Section = "X"));
    }

    [Fact]
    public void BadRequestsGetOneCodedError()
    {
        using var session = new Session();
        session.Open("Project1");
        LinkReply Refusal(string line) => session.Ask(line).Single();
        // Each bad request gets exactly one reply: protocol 2 is refused by code, an unknown
        // method is named in the message, cut-off JSON is invalid, and an empty push gets
        // LinkServer.Check's message.
        Assert.Equal(LinkErrors.UnsupportedVersion, Refusal(LinkCodec.Serialize(new LinkRequest { Protocol = 2 })).Code);
        Assert.Equal("Unknown request 'delete'.", Refusal(LinkCodec.Serialize(new LinkRequest { Method = "delete" })).Message);
        Assert.Equal(LinkErrors.PayloadInvalid, Refusal("{\"protocol\":").Code);
        Assert.Equal("The push has no members.", Refusal(Request(new LinkPush())).Message);
    }

    [Fact]
    public void APushNeedsAWritableProjectWithAFramingFamily()
    {
        using var session = new Session();
        var app = session.Ui.Application;
        string Refusal()
        {
            var reply = session.Ask(Request(Sample())).Last();
            return reply.Code + ": " + reply.Message;
        }

        // As the active document changes, the refusals go: no project, a family, a read-only
        // project, then a writable project with no framing family, which is a payload error rather
        // than a target error.
        Assert.Equal("NO_TARGET: No project is open in Revit.", Refusal());
        session.Ui.Activate(new Document(app, "Beam") { IsFamilyDocument = true });
        Assert.Equal("NO_TARGET: A family is open in Revit. Open a project to push into.", Refusal());
        session.Ui.Activate(new Document(app, "Shared") { IsReadOnly = true });
        Assert.Equal("NO_TARGET: Shared is read-only.", Refusal());
        session.Ui.Activate(new Document(app, "Empty"));
        Assert.Equal("PAYLOAD_INVALID: The project has no structural framing family. Load one, then push again.", Refusal());
    }

    [Fact]
    public void AZeroLengthMemberIsLeftOutAndReported()
    {
        using var session = new Session();
        session.Open("Project1");
        var push = Sample();
        // Setting End to Start gives B1 no length: the other four are placed, yet Ok is false
        // because the skip is reported as an error.
        push.Members[0].End = push.Members[0].Start;
        var result = session.Push(push);
        Assert.False(result.Ok);
        Assert.Equal((4, "Member B1 has no length and was left out."), (result.Members, result.Errors.Single()));
    }

    [Fact]
    public void FailureCollectorKeepsWarningsTakesRevitsFixesAndRollsBackTheRest()
    {
        var (warnings, errors) = (new List<string>(), new List<string>());
        var collector = new FailureCollector(warnings, errors);
        var warning = new FailureMessageAccessor(FailureSeverity.Warning, "Beams overlap.", false);
        var fixable = new FailureMessageAccessor(FailureSeverity.Error, "Joined but apart.", true);
        var fatal = new FailureMessageAccessor(FailureSeverity.Error, "Can't make type.", false);

        var failures = new FailuresAccessor(new() { warning });
        // A lone warning is recorded, removed from the accessor, and Continue is returned.
        Assert.Equal(FailureProcessingResult.Continue, collector.PreprocessFailures(failures));
        Assert.Empty(failures.GetFailureMessages());
        // The same warning a second time; the final list still holds it once.
        collector.PreprocessFailures(new FailuresAccessor(new() { warning }));

        failures = new FailuresAccessor(new() { fixable });
        // An error Revit can resolve is recorded as a resolved warning, removed, and the commit
        // goes ahead.
        Assert.Equal(FailureProcessingResult.ProceedWithCommit, collector.PreprocessFailures(failures));
        Assert.Empty(failures.GetFailureMessages());

        // One unresolvable error rolls everything back; only its text reaches errors, and the
        // fixable one is not listed again among the warnings.
        Assert.Equal(FailureProcessingResult.ProceedWithRollBack, collector.PreprocessFailures(new FailuresAccessor(new() { fixable, fatal })));
        Assert.Equal(new[] { "Revit: Beams overlap.", "Revit: Joined but apart. (resolved by Revit)" }, warnings);
        Assert.Equal(new[] { "Revit: Can't make type." }, errors);
    }

    [Fact]
    public void TheStatusCommandShowsTheLinkTheDocumentAndTheLastPush()
    {
        using var session = new Session();
        session.Open("Project1");
        string Status()
        {
            var shown = new StringWriter();
            var console = Console.Out;
            // The command shows its status through TaskDialog.Show, which writes to the console,
            // so output is captured here and the console restored even if the command throws.
            Console.SetOut(shown);
            var message = "";
            try
            {
                Assert.Equal(Result.Succeeded, new StatusCommand().Execute(new ExternalCommandData(session.Ui), ref message, new ElementSet()));
            }
            finally
            {
                Console.SetOut(console);
            }
            return shown.ToString();
        }

        var before = Status();
        Assert.Contains("[MivoTix Link]", before);
        Assert.Contains($"Listening on MivoTix.Revit.v1.{Environment.ProcessId}", before);
        Assert.Contains("Revit: ready, Project1 (Feet)", before);
        Assert.Contains("No push yet.", before);
        Assert.Contains("Log folder: " + session.App.Log.Folder, before);
        session.Push(Sample());
        // After a push, the last-push line names its member count and document.
        Assert.Contains(": 5 members into Project1", Status());
    }

    [Fact]
    public void TheLogRemovesFilesOlderThanTwoWeeks()
    {
        var folder = new AddinLog("2025").Folder;
        // The names date from 2000, but pruning goes by last-write time: 15 days back is removed,
        // 13 days back is kept, and the new AddinLog below does the pruning.
        var (old, recent) = (Path.Combine(folder, "addin-20000101.log"), Path.Combine(folder, "addin-20000102.log"));
        File.WriteAllText(old, "");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-15));
        File.WriteAllText(recent, "");
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-13));
        _ = new AddinLog("2025");
        Assert.Equal((false, true), (File.Exists(old), File.Exists(recent)));
    }
}
