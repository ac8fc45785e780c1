using System;
using Autodesk.Revit.DB;
using MivoTix.Revit.Link;

namespace MivoTix.Revit.Addin;

internal sealed partial class ModelWriter
{
    /// <summary>Revit's value for centre in a framing member's Y and Z justification.</summary>
    private const int Centre = 1;

    /// <summary>
    /// Marks a placed member, centres its section on the member's line, turns it by its rotation and
    /// tags it, so a later replace push finds it. A vertical member is turned later by OrientVerticals.
    /// </summary>
    private static void Setup(FamilyInstance instance, LinkMember m, bool vertical, string pushId)
    {
        var mark = instance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        if (mark is not null && !mark.IsReadOnly && mark.StorageType == StorageType.String)
        {
            mark.Set(m.Mark);
        }
        SetInt(instance, BuiltInParameter.Y_JUSTIFICATION, Centre);
        SetInt(instance, BuiltInParameter.Z_JUSTIFICATION, Centre);
        if (!vertical)
        {
            SetRotation(instance, m.RotationDeg * Math.PI / 180);
        }
        PushTag.Apply(instance, pushId);
    }
}
