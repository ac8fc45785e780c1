// Stands in for Revit's API (RevitAPI.dll): the structural types and the extensible storage that the MivoTix
// add-in calls, in memory. See README, "Stand-ins".
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column }

    public enum AnalyticalStructuralRole { StructuralRoleUnset, StructuralRoleBeam, StructuralRoleBrace }

    public enum ReleaseType { Fixed, Pinned }

    public sealed class AnalyticalMember : Element
    {
        private readonly ReleaseType[] _releases = { ReleaseType.Fixed, ReleaseType.Fixed };

        public ElementId SectionTypeId { get; set; } = new(-1);
        public AnalyticalStructuralRole StructuralRole { get; set; }
        public double CrossSectionRotation { get; set; }

        public static AnalyticalMember Create(Document document, Curve curve) =>
            document.Add(new AnalyticalMember { Location = new LocationCurve(curve) });

        public void SetReleaseType(bool start, ReleaseType releaseType) => _releases[start ? 0 : 1] = releaseType;
        public ReleaseType GetReleaseType(bool start) => _releases[start ? 0 : 1];
    }

    /// <summary>Which physical element each analytical member stands for, per document.</summary>
    public sealed class AnalyticalToPhysicalAssociationManager
    {
        private readonly Dictionary<ElementId, ElementId> _physical = new();

        public static AnalyticalToPhysicalAssociationManager GetAnalyticalToPhysicalAssociationManager(Document document) =>
            document.Associations;

        public void AddAssociation(ElementId analyticalElementId, ElementId physicalElementId) =>
            _physical[analyticalElementId] = physicalElementId;
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public sealed class Field(string fieldName)
    {
        public string FieldName => fieldName;
    }

    /// <summary>Schemas live as long as the session, as Revit keeps them, and are found again by id.</summary>
    public sealed class Schema
    {
        private static readonly Dictionary<Guid, Schema> All = new();
        private readonly List<Field> _fields;

        private Schema(Guid guid, string name, List<Field> fields) => (GUID, SchemaName, _fields) = (guid, name, fields);

        public Guid GUID { get; }
        public string SchemaName { get; }

        public static Schema? Lookup(Guid guid)
        {
            lock (All) return All.GetValueOrDefault(guid);
        }

        public Field GetField(string name) => _fields.First(f => f.FieldName == name);

        internal static Schema Register(Guid guid, string name, List<Field> fields)
        {
            lock (All) return All[guid] = new Schema(guid, name, fields);
        }
    }

    public sealed class SchemaBuilder(Guid guid)
    {
        private readonly List<Field> _fields = new();
        private string _name = "";

        public void SetSchemaName(string name) => _name = name;
        /// <summary>
        /// Documentation and access levels are dropped here, so any add-in can read and write the
        /// schema's entities; Revit keeps them and checks vendor and application access.
        /// </summary>
        public void SetDocumentation(string documentation) { }
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        /// <summary>
        /// The field's type is not kept, so Entity.Set takes a value of any type; Revit checks it
        /// against the field.
        /// </summary>
        public void AddSimpleField(string fieldName, Type fieldType) => _fields.Add(new Field(fieldName));
        public Schema Finish() => Schema.Register(guid, _name, _fields);
    }

    public sealed class Entity(Schema schema)
    {
        private readonly Dictionary<string, object?> _values = new();

        public Schema Schema => schema;

        public void Set<T>(Field field, T value) => _values[field.FieldName] = value;
    }

    /// <summary>Passes the elements that carry an entity of the schema.</summary>
    public sealed class ExtensibleStorageFilter(Guid schemaGuid) : ElementFilter
    {
        internal override bool Passes(Element element) => element.Entities.ContainsKey(schemaGuid);
    }
}
