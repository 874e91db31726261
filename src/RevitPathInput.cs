using System;
using System.IO;
using System.Linq;

namespace ElriFen {
internal static class RevitPathInput {
    /// <summary>
    /// Turns typed or pasted text into a full folder path and finds the one year that the folder
    /// holds. Returns false, without throwing, for blank text, an invalid path or a folder that no
    /// year accepts.
    /// </summary>
    internal static bool TryResolve(string text, Func<string, int, bool> validate, out string directory, out int year) {
        directory = null; year = 0;
        if (String.IsNullOrWhiteSpace(text)) return false;
        string full;
        // Pasted paths often come wrapped in quotes.
        try { full = Path.GetFullPath(text.Trim().Trim('"')); } catch { return false; }
        var years = Program.Years.Where(y => validate(full, y)).ToArray();
        if (years.Length != 1) return false;
        directory = full; year = years[0];
        return true;
    }
}
}
