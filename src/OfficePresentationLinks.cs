/*
 * Keeps named links in one Xrecord of the drawing's named objects dictionary as alternating text
 * values, key then value. Read rebuilds a dictionary from those pairs, and Save rewrites or
 * removes the whole record; each runs in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Valbeno.OfficeTools;

/// <summary>
/// Stores presentation links as key/value pairs inside the current drawing.
/// </summary>
internal static class OfficePresentationLinks
{
    const string Key = "MOT_OFFICE_PRESENTATION_LINKS";

    internal static Dictionary<string, string> Read(Database db)
    {
        // Ordinal comparison makes the keys case-sensitive.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        using var tr = db.TransactionManager.StartTransaction();
        var dictionary = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!dictionary.Contains(Key)) return result;
        using var data = ((Xrecord)tr.GetObject(dictionary.GetAt(Key), OpenMode.ForRead)).Data;
        if (data == null) return result;
        var values = data.AsArray();
        // Values are read in pairs; a leftover odd value is ignored, and a repeated key keeps its
        // last value.
        for (var i = 0; i + 1 < values.Length; i += 2)
            result[(string)values[i].Value] = (string)values[i + 1].Value;
        return result;
    }

    internal static void Save(Database db, System.Collections.Generic.IReadOnlyDictionary<string, string> links)
    {
        using var tr = db.TransactionManager.StartTransaction();
        // The dictionary is opened for read and upgraded only when an entry must be added or
        // removed.
        var dictionary = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // An empty map deletes the record; when there is none, nothing is committed because
        // nothing changed.
        if (links.Count == 0)
        {
            if (!dictionary.Contains(Key)) return;
            dictionary.UpgradeOpen();
            var old = tr.GetObject(dictionary.GetAt(Key), OpenMode.ForWrite);
            dictionary.Remove(Key);
            old.Erase();
            tr.Commit();
            return;
        }
        Xrecord record;
        if (dictionary.Contains(Key))
            record = (Xrecord)tr.GetObject(dictionary.GetAt(Key), OpenMode.ForWrite);
        else
        {
            dictionary.UpgradeOpen();
            record = new Xrecord();
            dictionary.SetAt(Key, record);
            tr.AddNewlyCreatedDBObject(record, true);
        }
        // Links with blank values are dropped, so saving a key with an empty value removes it. If
        // all values are blank, the record stays with no pairs.
        using var data = new ResultBuffer(links.Where(link => !string.IsNullOrWhiteSpace(link.Value))
            .SelectMany(link => new[]
            {
                new TypedValue((int)DxfCode.Text, link.Key),
                new TypedValue((int)DxfCode.Text, link.Value),
            }).ToArray());
        record.Data = data;
        tr.Commit();
    }
}
