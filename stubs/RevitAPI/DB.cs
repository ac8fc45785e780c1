// Stands in for Revit's API (RevitAPI.dll), which ships only inside Revit: the types and members that the
// MivoTix add-in calls, plain and in memory. A document holds its elements; a transaction commits or rolls its
// element set back; collectors filter; XYZ does real vector math. See README, "Stand-ins".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The Revit session: its version, and the document events an add-in hooks.</summary>
    public sealed class Application(string versionNumber)
    {
        public string VersionNumber => versionNumber;
        /// <summary>
        /// Only the version with a suffix here; Revit's VersionBuild is its build number.
        /// </summary>
        public string VersionBuild => versionNumber + " stand-in";

        public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
        public event EventHandler<DocumentSavedAsEventArgs>? DocumentSavedAs;
        public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;

        // Like Revit, each event hands its own wrapper of the document.
        internal void Closing(Document doc) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(doc.Wrapper()));
        internal void SavedAs(Document doc) => DocumentSavedAs?.Invoke(this, new DocumentSavedAsEventArgs(doc.Wrapper()));
        internal void Changed(Document doc) => DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(doc.Wrapper()));
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException(string message) : Exception(message);

    public class ArgumentException(string message) : ApplicationException(message);
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute(TransactionMode mode) : Attribute
    {
        public TransactionMode Mode => mode;
    }
}

namespace Autodesk.Revit.DB.Events
{
    public sealed class DocumentClosingEventArgs(Document document) : EventArgs
    {
        public Document Document => document;
    }

    public sealed class DocumentSavedAsEventArgs(Document document) : EventArgs
    {
        public Document Document => document;
    }

    public sealed class DocumentChangedEventArgs(Document document) : EventArgs
    {
        public Document GetDocument() => document;
    }
}

namespace Autodesk.Revit.Creation
{
    public sealed class Document(DB.Document document)
    {
        /// <summary>A framing instance on the curve, with the parameters Revit gives a new beam.</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType type)
        {
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            var instance = document.Add(new FamilyInstance
            {
                Symbol = symbol, StructuralType = type, Location = new LocationCurve(curve),
                Category = BuiltInCategory.OST_StructuralFraming,
            });
            instance.Parameters[BuiltInParameter.ALL_MODEL_MARK] = new Parameter("");
            instance.Parameters[BuiltInParameter.Y_JUSTIFICATION] = new Parameter(2);
            instance.Parameters[BuiltInParameter.Z_JUSTIFICATION] = new Parameter(0);
            instance.Parameters[BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE] = new Parameter(0.0);
            return instance;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public sealed record ElementId(long Value);

    public enum BuiltInCategory { INVALID, OST_StructuralFraming }

    public enum BuiltInParameter { ALL_MODEL_MARK, Y_JUSTIFICATION, Z_JUSTIFICATION, STRUCTURAL_BEND_DIR_ANGLE }

    public enum StorageType { None, Integer, Double, String }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public enum FailureSeverity { None, Warning, Error }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }

    public sealed class Document(ApplicationServices.Application application, string title)
    {
        private readonly Dictionary<long, Element> _elements = new();
        private long _nextId = 1;
        private Units _units = new();
        private readonly object _identity = new();

        public ApplicationServices.Application Application => application;
        public string Title { get; set; } = title;
        public bool IsFamilyDocument { get; init; }
        public bool IsReadOnly { get; init; }
        public bool IsValidObject { get; internal set; } = true;
        public Creation.Document Create => new(this);

        internal IEnumerable<Element> Elements => _elements.Values;
        internal AnalyticalToPhysicalAssociationManager Associations { get; } = new();

        public Units GetUnits() => _units;
        public void SetUnits(Units units) => _units = units;

        /// <summary>Nothing is cached here, so there is nothing to bring up to date.</summary>
        public void Regenerate() { }

        public Element? GetElement(ElementId id) => _elements.GetValueOrDefault(id.Value);

        /// <summary>
        /// Removes just the listed ids and hands the same collection back, ids that were not there
        /// included; Revit also deletes dependent elements and returns all the deleted ids.
        /// </summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            foreach (var id in ids) _elements.Remove(id.Value);
            return ids;
        }

        /// <summary>
        /// Loads an existing file as a structural framing family named after it, with one type of that name.
        /// The stand-in reads nothing from the file, so the type gets a 1 ft by 0.5 ft I section.
        /// </summary>
        public bool LoadFamily(string filename, [NotNullWhen(true)] out Family? family)
        {
            family = null;
            if (!File.Exists(filename)) return false;
            // A second load of the same file adds another family and type of the same name here,
            // where Revit returns false for a family already in the project.
            var name = Path.GetFileNameWithoutExtension(filename);
            family = Add(new Family { Name = name });
            var symbol = Add(new FamilySymbol { Name = name, Family = family, Category = BuiltInCategory.OST_StructuralFraming });
            foreach (var (p, v) in new[] { ("h", 1.0), ("bf", 0.5), ("tw", 0.03), ("tf", 0.05) })
                symbol.Parameters[p] = new Parameter(v);
            return true;
        }

        /// <summary>
        /// Another wrapper of this document, equal to it: it shares the elements, and holds the title and state
        /// as they are now.
        /// </summary>
        internal Document Wrapper() => (Document)MemberwiseClone();

        public override bool Equals(object? obj) => obj is Document other && other._identity == _identity;
        public override int GetHashCode() => _identity.GetHashCode();

        /// <summary>
        /// Adds with no open transaction needed, so elements can be made at any time here; Revit
        /// throws when a document is changed outside a transaction.
        /// </summary>
        internal T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            return element;
        }

        internal Dictionary<long, Element> Snapshot() => new(_elements);

        internal void Restore(Dictionary<long, Element> snapshot)
        {
            _elements.Clear();
            foreach (var (id, element) in snapshot) _elements[id] = element;
        }

        /// <summary>What regeneration reports: a placed type whose section sizes are not all positive can't be made.</summary>
        internal List<FailureMessageAccessor> Failures() => Elements.OfType<FamilyInstance>().Select(i => i.Symbol).Distinct()
            .Where(t => new[] { "h", "bf", "tw", "tf" }.Any(p => t.LookupParameter(p)?.AsDouble() <= 0))
            .Select(t => new FailureMessageAccessor(FailureSeverity.Error, $"Can't make type {t.Name}: its sizes must be positive.", false))
            .ToList();
    }

    public class Element
    {
        internal readonly Dictionary<object, Parameter> Parameters = new();
        internal readonly Dictionary<Guid, Entity> Entities = new();
        internal BuiltInCategory Category;

        public Document Document { get; internal set; } = null!;
        public ElementId Id { get; internal set; } = null!;
        /// <summary>
        /// The id in eight hex digits only; Revit's unique id puts a GUID before them.
        /// </summary>
        public string UniqueId => $"{Id.Value:x8}";
        public string Name { get; set; } = "";
        public Location? Location { get; internal set; }

        public Parameter? get_Parameter(BuiltInParameter id) => Parameters.GetValueOrDefault(id);
        public Parameter? LookupParameter(string name) => Parameters.GetValueOrDefault(name);
        public void SetEntity(Entity entity) => Entities[entity.Schema.GUID] = entity;
        /// <summary>
        /// Null for every element but a framing instance with a curve here; Revit gives a box for
        /// elements with geometry.
        /// </summary>
        public virtual BoundingBoxXYZ? get_BoundingBox(View? view) => null;
    }

    public sealed class Parameter(object value)
    {
        internal object Value = value;

        public StorageType StorageType => Value switch
        {
            int => StorageType.Integer, double => StorageType.Double, string => StorageType.String, _ => StorageType.None,
        };
        /// <summary>
        /// Every parameter is writable here; Revit has read-only ones, such as computed values.
        /// </summary>
        public bool IsReadOnly => false;
        public double AsDouble() => Value is double d ? d : 0;
        public int AsInteger() => Value is int i ? i : 0;
        public string AsString() => Value as string ?? "";
        public bool Set(double value) => Put(value);
        public bool Set(int value) => Put(value);
        public bool Set(string value) => Put(value);

        /// <summary>
        /// Takes any of the three types and changes the storage type to match; a Revit parameter
        /// keeps its storage type.
        /// </summary>
        private bool Put(object value)
        {
            Value = value;
            return true;
        }
    }

    public class View : Element;

    public sealed class Level : Element
    {
        public double Elevation { get; private init; }

        public static Level Create(Document document, double elevation) => document.Add(new Level { Elevation = elevation });
    }

    public sealed class Family : Element
    {
        public ISet<ElementId> GetFamilySymbolIds() =>
            Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
    }

    public class ElementType : Element;

    public sealed class FamilySymbol : ElementType
    {
        public Family Family { get; internal set; } = null!;
        public string FamilyName => Family.Name;
        public bool IsActive { get; private set; }

        public void Activate() => IsActive = true;

        public ElementType Duplicate(string name)
        {
            // A name already used by a type of the family is taken here; Revit throws for a
            // duplicate type name.
            var copy = Document.Add(new FamilySymbol { Name = name, Family = Family, Category = Category });
            foreach (var (key, p) in Parameters) copy.Parameters[key] = new Parameter(p.Value);
            return copy;
        }
    }

    public sealed class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; internal set; } = null!;
        public StructuralType StructuralType { get; internal set; }

        /// <summary>The box around the curve's ends, widened in plan by half the type's bf along X and half its h along Y.</summary>
        public override BoundingBoxXYZ? get_BoundingBox(View? view)
        {
            if (Location is not LocationCurve { Curve: var curve }) return null;
            var (a, b) = (curve.GetEndPoint(0), curve.GetEndPoint(1));
            var half = new XYZ(Size("bf") / 2, Size("h") / 2, 0);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)) - half,
                Max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)) + half,
            };

            double Size(string name) => Symbol.LookupParameter(name)?.AsDouble() ?? 0;
        }
    }

    public class Location;

    public sealed class LocationCurve(Curve curve) : Location
    {
        public Curve Curve => curve;
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public sealed class Line : Curve
    {
        private readonly XYZ[] _ends;

        private Line(XYZ start, XYZ end) => _ends = new[] { start, end };

        public static Line CreateBound(XYZ start, XYZ end) => new(start, end);

        public override XYZ GetEndPoint(int index) => _ends[index];
    }

    public sealed class XYZ(double x, double y, double z)
    {
        public static XYZ BasisX { get; } = new(1, 0, 0);
        public static XYZ BasisY { get; } = new(0, 1, 0);

        public double X => x;
        public double Y => y;
        public double Z => z;

        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public XYZ Normalize() => this * (1 / GetLength());
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;

        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    }

    public sealed class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = new(0, 0, 0);
        public XYZ Max { get; set; } = new(0, 0, 0);
    }

    public sealed record ForgeTypeId(string TypeId);

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
    }

    public static class LabelUtils
    {
        /// <summary>The unit's name from its id, capitalised: "autodesk.unit.unit:feet-1.0.1" reads "Feet".</summary>
        public static string GetLabelForUnit(ForgeTypeId unit)
        {
            var name = unit.TypeId.Split(':').Last().Split('-')[0];
            return char.ToUpperInvariant(name[0]) + name[1..];
        }
    }

    public sealed class FormatOptions(ForgeTypeId unit)
    {
        public ForgeTypeId GetUnitTypeId() => unit;
    }

    public sealed class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new();

        public void SetFormatOptions(ForgeTypeId spec, FormatOptions options) => _options[spec] = options;

        /// <summary>
        /// Only a spec given options by SetFormatOptions has them here, and any other throws;
        /// Revit's units hold options for every measurable spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId spec) => _options.TryGetValue(spec, out var options)
            ? options : throw new Exceptions.ArgumentException($"{spec.TypeId} has no format options.");
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public sealed class FilteredElementCollector(Document document) : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements = document.Elements.ToList();

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category == category);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> test)
        {
            _elements = _elements.Where(test);
            return this;
        }
    }

    public sealed class ElementSet;

    public sealed class Transaction(Document document, string name) : IDisposable
    {
        private FailureHandlingOptions _options = new();
        private Dictionary<long, Element>? _before;
        private bool _ended;

        public string GetName() => name;
        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;
        public bool HasStarted() => _before is not null;
        public bool HasEnded() => _ended;

        public TransactionStatus Start()
        {
            // Starts again even if already started or ended, taking a new snapshot; Revit throws
            // for a transaction that has already started.
            _before = document.Snapshot();
            return TransactionStatus.Started;
        }

        /// <summary>
        /// Runs the failures preprocessor over what the transaction's changes fail, and rolls back when it
        /// asks to; else commits and raises DocumentChanged, as Revit does.
        /// </summary>
        public TransactionStatus Commit()
        {
            var failures = document.Failures();
            if (failures.Count > 0
                && _options.Preprocessor?.PreprocessFailures(new FailuresAccessor(failures)) == FailureProcessingResult.ProceedWithRollBack)
            {
                RollBack();
                return TransactionStatus.RolledBack;
            }
            _ended = true;
            document.Application.Changed(document);
            return TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            // Only the set of elements comes back, so a parameter or entity set on an element that
            // existed before stays changed; Revit undoes every change of the transaction.
            document.Restore(_before!);
            _ended = true;
            return TransactionStatus.RolledBack;
        }

        public void Dispose()
        {
            if (HasStarted() && !_ended) RollBack();
        }
    }

    public sealed class FailureHandlingOptions
    {
        internal IFailuresPreprocessor? Preprocessor;

        public void SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) => Preprocessor = preprocessor;

        /// <summary>The stand-in keeps no failures after a rollback either way.</summary>
        public void SetClearAfterRollback(bool clear) { }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public sealed class FailureMessageAccessor(FailureSeverity severity, string text, bool hasResolutions)
    {
        public string GetDescriptionText() => text;
        public FailureSeverity GetSeverity() => severity;
        public bool HasResolutions() => hasResolutions;
    }

    /// <summary>The failures of one commit; a deleted warning or a resolved failure leaves the list.</summary>
    public sealed class FailuresAccessor(List<FailureMessageAccessor> messages)
    {
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        /// <summary>
        /// Removes any message, error or not; Revit's DeleteWarning takes only warnings.
        /// </summary>
        public void DeleteWarning(FailureMessageAccessor message) => messages.Remove(message);
        public void ResolveFailure(FailureMessageAccessor message) => messages.Remove(message);
    }
}
