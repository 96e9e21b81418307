/*
 * Immutable entry record: a numeric id, an item list, tags and three text fields.
 */
using System.Collections.Generic;
using App.Json;

namespace Model;

internal record ProjectEntry(
    long Id,
    List<NoteEvent3> Items,
    List<string> Tags,
    string Title,
    string Summary,
    string Source);
