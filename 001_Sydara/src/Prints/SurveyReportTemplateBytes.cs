/*
 * Reads the first embedded resource whose name ends in SurveyReport.xlsx, returning its bytes or
 * null if absent.
 */
using System.Reflection;

namespace Sydara.Prints;

/// <summary>Loads the default SurveyReport.xlsx from the <c>Sydara.Prints</c> assembly when present.</summary>
public static class SurveyReportTemplateBytes {
    public static byte[]? TryLoad() {
        var asm = typeof(SurveyReportTemplateBytes).Assembly;
        // Suffix match, case-insensitive, since manifest names carry a prefix.
        var name = asm.GetManifestResourceNames().FirstOrDefault(
            n => n.EndsWith("SurveyReport.xlsx", StringComparison.OrdinalIgnoreCase)
        );
        if (name == null) {
            return null;
        }

        using var s = asm.GetManifestResourceStream(name);
        if (s == null) {
            return null;
        }

        using MemoryStream m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }
}
