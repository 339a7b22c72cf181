/*
 * Release-notes item whose computed properties turn its fields into display text.
 */
using System;
using System.Globalization;

namespace Talmerel.Models;

public record ReleaseNotesEntry(string Version, string ReleaseDate, string Notes, string Source)
{
    public string Label => $"Versión {Version} — {Source}";

    /// <summary>
    /// Only an exact yyyy-MM-dd value parses. Any other layout, or a null date, falls back to the
    /// not-indicated text.
    /// </summary>
    public string DateLabel =>
        DateOnly.TryParseExact(ReleaseDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? $"Publicado el {date:yyyy-MM-dd}"
            : "Fecha de publicación no indicada";

    public string Text => string.IsNullOrWhiteSpace(Notes)
        ? "No se han publicado notas para esta versión."
        : Notes;
}
