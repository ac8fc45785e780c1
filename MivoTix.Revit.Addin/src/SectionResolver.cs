using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using MivoTix.Revit.Link;

namespace MivoTix.Revit.Addin;

/// <summary>
/// Finds or makes a structural framing type for each section of a push.
///
/// A type already named after the section is used as it is, so a second push of the same sections
/// makes no new type. Else the section's shape names the family: a type of it, loaded already or
/// from Revit's own content library, is duplicated under the section's name and takes its sizes.
/// A shape with no family falls back to the project's first framing type, with a warning.
/// </summary>
internal sealed class SectionResolver
{
    /// <summary>The type parameters that take a section's sizes, in internal units as the member coordinates are.</summary>
    private static readonly (string Name, Func<LinkSection, double> Size)[] Sizes =
    {
        ("h", s => s.H), ("bf", s => s.Bf), ("tw", s => s.Tw), ("tf", s => s.Tf),
    };

    private readonly Document _doc;
    private readonly string _revitYear;
    private readonly List<string> _warnings;

    public SectionResolver(Document doc, string revitYear, List<string> warnings)
    {
        _doc = doc;
        _revitYear = revitYear;
        _warnings = warnings;
    }

    public Dictionary<string, FamilySymbol> Resolve(List<LinkSection> sections, Action<int> progress)
    {
        var symbols = new Dictionary<string, FamilySymbol>(StringComparer.Ordinal);
        for (var i = 0; i < sections.Count; i++)
        {
            var section = sections[i];
            // Collected once a section: a type made for an earlier section is found here by its name.
            var framing = Framing();
            var symbol = framing.FirstOrDefault(t => t.Name == section.Name)
                ?? Duplicate(section, framing)
                ?? Fallback(section, framing);
            // An inactive type can't be placed.
            if (!symbol.IsActive)
            {
                symbol.Activate();
            }
            symbols[section.Name] = symbol;
            progress(i + 1);
        }

        return symbols;
    }

    private List<FamilySymbol> Framing() => new FilteredElementCollector(_doc)
        .OfClass(typeof(FamilySymbol))
        .OfCategory(BuiltInCategory.OST_StructuralFraming)
        .Cast<FamilySymbol>()
        .ToList();

    /// <summary>A new type named after the section, from a type of the family its shape names.</summary>
    private FamilySymbol? Duplicate(LinkSection section, List<FamilySymbol> framing)
    {
        var source = framing.FirstOrDefault(t => string.Equals(t.FamilyName, section.Shape, StringComparison.OrdinalIgnoreCase))
            ?? Load(section.Shape);
        if (source is null)
        {
            return null;
        }

        var symbol = (FamilySymbol)source.Duplicate(section.Name);
        foreach (var (name, size) in Sizes)
        {
            var p = symbol.LookupParameter(name);
            if (p is not null && !p.IsReadOnly && p.StorageType == StorageType.Double)
            {
                p.Set(size(section));
            }
        }
        return symbol;
    }

    /// <summary>
    /// The family file of the shape from Revit's own content library for this year, e.g.
    /// C:\ProgramData\Autodesk\RVT 2025\Libraries and its subfolders.
    /// </summary>
    private FamilySymbol? Load(string shape)
    {
        var library = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "RVT " + _revitYear, "Libraries");
        if (shape.Length == 0 || !Directory.Exists(library))
        {
            return null;
        }

        var file = Directory.EnumerateFiles(library, shape + ".rfa", new EnumerationOptions { RecurseSubdirectories = true })
            .FirstOrDefault();
        if (file is null || !_doc.LoadFamily(file, out var family))
        {
            return null;
        }
        return family.GetFamilySymbolIds().Select(_doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
    }

    private FamilySymbol Fallback(LinkSection section, List<FamilySymbol> framing)
    {
        var first = framing.FirstOrDefault()
            ?? throw new LinkException(LinkErrors.PayloadInvalid, "The project has no structural framing family. Load one, then push again.");
        _warnings.Add($"Section {section.Name} (shape {section.Shape}) has no family here; it was given {first.FamilyName}: {first.Name}.");
        return first;
    }
}
