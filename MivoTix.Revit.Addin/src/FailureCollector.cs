using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MivoTix.Revit.Addin;

/// <summary>
/// Takes over Revit's failure handling for the commit, so a problem surfaces as an
/// error in this push instead of a modal dialog that nobody is there to answer.
///
/// Warnings are deleted and kept, so the user sees them in the result. Errors with
/// a fix Revit itself offers are resolved that way. The rest roll the commit back.
/// </summary>
internal sealed class FailureCollector : IFailuresPreprocessor
{
    private readonly List<string> _warnings;
    private readonly List<string> _errors;
    /// <summary>
    /// Text already reported, so a failure Revit raises again in a later pass is listed only once.
    /// </summary>
    private readonly HashSet<string> _seen;

    public FailureCollector(List<string> warnings, List<string> errors)
    {
        _warnings = warnings;
        _errors = errors;
        _seen = new HashSet<string>();
    }

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
    {
        var resolved = false;
        var failed = false;

        foreach (var message in failures.GetFailureMessages())
        {
            var text = message.GetDescriptionText();

            if (message.GetSeverity() == FailureSeverity.Warning)
            {
                // Deleting the warning keeps Revit from showing it in a dialog; its text still
                // reaches the result.
                if (_seen.Add(text)) _warnings.Add("Revit: " + text);
                failures.DeleteWarning(message);
                continue;
            }

            if (message.HasResolutions())
            {
                if (_seen.Add(text)) _warnings.Add("Revit: " + text + " (resolved by Revit)");
                failures.ResolveFailure(message);
                resolved = true;
                continue;
            }

            // Errors are not de-duplicated: each failing pass adds its own line.
            _errors.Add("Revit: " + text);
            failed = true;
        }

        // One error without a fix rolls back the whole commit, even when other failures were
        // resolved.
        if (failed) return FailureProcessingResult.ProceedWithRollBack;
        // ProceedWithCommit makes Revit check again after the fixes; Continue lets the commit go
        // on as it stands.
        return resolved ? FailureProcessingResult.ProceedWithCommit
            : FailureProcessingResult.Continue;
    }
}
