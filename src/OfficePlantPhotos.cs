/*
 * Finds and records the photo chosen for each catalogue item. Bundled photos and their credits
 * come from a credits.xml in the install folder. User imports are JPEGs under local application
 * data, named by their SHA-256 hash. Choices merges both sources and drives Find and Choose.
 * Import writes the hashed files that Choices later lists, and SaveChoice stores the selected key
 * ("library:file" or "user:hash") in choice.txt.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Win32;
using BitmapCacheOption = System.Windows.Media.Imaging.BitmapCacheOption;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using JpegBitmapEncoder = System.Windows.Media.Imaging.JpegBitmapEncoder;

namespace Valbeno.OfficeTools;

internal sealed class OfficePlantPhotos
{
    /// <summary>
    /// Catalogue id (case-insensitive) mapped to its credits.xml photo elements, in file order;
    /// repeated ids form one group.
    /// </summary>
    private readonly Dictionary<string, OfficePlantPhoto[]> bundled;
    /// <summary>
    /// Prefers a folder one level above the assembly directory, else a subfolder beside it; for an
    /// assembly in X\bin, X\plant-photos wins over X\bin\plant-photos.
    /// </summary>
    private static string InstallFolder(string directory)
    {
        var assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)!;
        var published = Path.Combine(assemblyFolder, "..", directory);
        return Path.GetFullPath(Directory.Exists(published) ? published : Path.Combine(assemblyFolder, directory));
    }
    private static string UserFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valbeno", "Plant Photos");
    internal OfficePlantPhotos(bool materials = false)
    {
        var folder = InstallFolder(materials ? "material-photos" : "plant-photos");
        var metadata = Path.Combine(folder, "credits.xml");
        // A missing credits.xml gives an empty map rather than an error.
        bundled = !File.Exists(metadata) ? new(StringComparer.OrdinalIgnoreCase) : XElement.Load(metadata).Elements("photo")
            .GroupBy(element => ((string?)element.Attribute("id"))!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(element =>
            {
                // The file defaults to id plus ".jpg". Any name with a directory part or another
                // extension throws, which fails the whole constructor.
                var file = (string?)element.Attribute("file") ?? group.Key + ".jpg";
                if (file != Path.GetFileName(file) || !file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("اسم ملف الصورة في المكتبة غير صالح.");
                return new OfficePlantPhoto { Path = Path.Combine(folder, file), Key = "library:" + file, IsReference = (bool?)element.Attribute("reference") == true,
                    Creator = (string?)element.Attribute("creator"), License = (string?)element.Attribute("license"), LicenseUrl = (string?)element.Attribute("licenseUrl"),
                    Source = (string?)element.Attribute("source"), Occurrence = (string?)element.Attribute("occurrence"), Changes = (string?)element.Attribute("changes") };
            }).ToArray(), StringComparer.OrdinalIgnoreCase);
    }
    internal static string? MaterialKey(string? id) => ValidId(id) ? "material-" + id : null;
    /// <summary>
    /// Only letters, digits and hyphens, so an id can be used as a folder name without separators
    /// or dots.
    /// </summary>
    private static bool ValidId(string? id) => !string.IsNullOrWhiteSpace(id)
        && id.All(c => char.IsLetterOrDigit(c) || c == '-');
    /// <summary>
    /// Matches the 64 hex-digit names Import produces, so stray files in a user folder are ignored.
    /// </summary>
    private static bool VersionName(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Bundled photos come from catalogId when given, otherwise id, skipping files absent on disk.
    /// User photos follow, from the id folder and then the catalogId folder, each sorted by path.
    /// </summary>
    internal List<OfficePlantPhoto> Choices(string id, string? catalogId = null)
    {
        // An invalid id returns no choices even when catalogId is valid.
        if (!ValidId(id)) return new();
        var all = bundled.TryGetValue(catalogId ?? id, out var photos)
            ? photos.Where(p => File.Exists(p.Path)).ToList() : new List<OfficePlantPhoto>();
        foreach (var folderId in new[] { id, catalogId }.Where(ValidId).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var folder = Path.Combine(UserFolder, folderId!);
            if (Directory.Exists(folder))
                all.AddRange(Directory.EnumerateFiles(folder, "*.jpg").OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .Where(path => VersionName(Path.GetFileNameWithoutExtension(path))).Select(path => new OfficePlantPhoto { Path = path,
                        Key = "user:" + Path.GetFileNameWithoutExtension(path), Creator = "User-supplied photo" }));
        }
        // The same hash imported into both the id and catalogId folders yields one "user:" key, so
        // the id folder's copy is kept.
        return all.GroupBy(photo => photo.Key, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToList();
    }
    /// <summary>
    /// choice.txt holds a full key; current.txt holds a bare hash that gets the "user:" prefix.
    /// </summary>
    private static string? SelectedKey(string? id)
    {
        if (!ValidId(id)) return null;
        var folder = Path.Combine(UserFolder, id!);
        var keyFile = Path.Combine(folder, "choice.txt");
        var currentFile = Path.Combine(folder, "current.txt");
        if (File.Exists(keyFile)) return File.ReadAllText(keyFile).Trim();
        return File.Exists(currentFile) ? "user:" + File.ReadAllText(currentFile).Trim() : null;
    }
    internal OfficePlantPhoto? Find(string id, string? catalogId = null)
    {
        var choices = Choices(id, catalogId);
        // The item's own selection beats the catalogue's. A stored key with no matching photo is
        // skipped, ending at the first choice, or null when there are none.
        foreach (var key in new[] { SelectedKey(id), SelectedKey(catalogId) })
        {
            var match = choices.FirstOrDefault(photo => string.Equals(photo.Key, key, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        return choices.FirstOrDefault();
    }
    internal void Choose(string id, OfficePlantPhoto photo, string? catalogId = null)
    {
        // Unlike Find, this key check is case-sensitive, and the choice is saved only in the id
        // folder.
        if (photo is null || !Choices(id, catalogId).Any(choice => choice.Key == photo.Key))
            throw new ArgumentException("اختر صورة متاحة لهذا البند.");
        SaveChoice(Path.Combine(UserFolder, id), photo.Key);
    }
    private static void SaveChoice(string folder, string choice)
    {
        Directory.CreateDirectory(folder);
        var keyFile = Path.Combine(folder, "choice.txt");
        // Writing to a temporary file, then replacing or moving it, means choice.txt is never left
        // half-written; finally removes the temporary file when the swap fails.
        var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, choice);
            if (File.Exists(keyFile)) File.Replace(temporary, keyFile, null);
            else File.Move(temporary, keyFile);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// OnLoad decodes the whole image before the stream closes, so the file is not held open. Only
    /// the width is set, so the image is scaled to that width. Freezing lets the image be used from
    /// other threads.
    /// </summary>
    internal static BitmapImage Preview(string path, int width = 640)
    {
        var image = new BitmapImage();
        using (var stream = File.OpenRead(path))
        {
            image.BeginInit();
            image.StreamSource = stream;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = width;
            image.EndInit();
        }
        image.Freeze();
        return image;
    }
    internal static string PhotoKey(string path)
    {
        using var sha = SHA256.Create();
        // Upper-casing makes paths differing only in case give the same key; the 32 hex characters
        // are the first 16 bytes of the hash.
        return "MOT_PLANT_" + BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path.ToUpperInvariant()))).Replace("-", "")[..32];
    }
    /// <summary>
    /// Records the import as the choice directly, without checking it against Choices.
    /// </summary>
    internal static bool Pick(string key, Window? owner = null)
    {
        var photo = Import(key, owner);
        if (photo is null) return false;
        SaveChoice(Path.Combine(UserFolder, key), photo.Key);
        return true;
    }
    internal static OfficePlantPhoto? Import(string key, Window? owner)
    {
        if (!ValidId(key)) throw new ArgumentException("معرّف البند غير صالح.");
        var dialog = new OpenFileDialog { Filter = "Images (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png", CheckFileExists = true };
        // A cancelled or closed dialog returns null, with no folder created.
        if (!(owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)).GetValueOrDefault()) return null;
        // Store one recognized JPEG format, independent of the source format.
        var source = Preview(dialog.FileName);
        // The picked image is re-encoded at quality 88 after being scaled to 640 pixels wide.
        var encoder = new JpegBitmapEncoder { QualityLevel = 88 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        var folder = Path.Combine(UserFolder, key);
        Directory.CreateDirectory(folder);
        byte[] jpeg;
        using (var memory = new MemoryStream())
        {
            encoder.Save(memory);
            jpeg = memory.ToArray();
        }
        string versionId;
        // The file name is the hash of the encoded bytes, in 64 upper-case hex characters.
        // Re-importing output identical to an earlier import reuses its file.
        using (var sha = SHA256.Create()) versionId = BitConverter.ToString(sha.ComputeHash(jpeg)).Replace("-", "");
        var file = Path.Combine(folder, versionId + ".jpg");
        var temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            if (!File.Exists(file))
            {
                File.WriteAllBytes(temporary, jpeg);
                // If another import created the same file meanwhile, Move fails and the existing
                // identical file is kept.
                try { File.Move(temporary, file); }
                catch (IOException) when (File.Exists(file)) { File.Delete(temporary); }
            }
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return new OfficePlantPhoto { Path = file, Key = "user:" + versionId, Creator = "User-supplied photo" };
    }
}
