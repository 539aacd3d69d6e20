/*
 * Turns a user-chosen image into PNG bytes kept in an Xrecord under the drawing's named objects
 * dictionary, and turns those bytes back into a JPEG banner or a block of coloured solids. Pick
 * produces the bytes, Save stores or clears them, and Read joins them back. ExcelBanner and
 * CadSymbol take those bytes and share Decode and Fit for sizing. Warn shows a scrollable modal
 * message inside AutoCAD. Read and Save run their own transactions, while CadSymbol works inside
 * the caller's transaction, which the caller must commit.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Win32;

namespace Valbeno.OfficeTools;

/// <summary>Project logo stored in the drawing and used for Excel banners and AutoCAD blocks.</summary>
internal static class OfficeProjectLogo
{
    /// <summary>
    /// Decodes at 960 pixels wide with the height kept in proportion, so every later size starts
    /// from that width rather than from the file's own size.
    /// </summary>
    static BitmapSource Decode(Stream stream)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.DecodePixelWidth = 960;
        // OnLoad reads the whole image during EndInit, so callers may dispose the stream as soon
        // as this returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        return image;
    }

    /// <summary>
    /// Scales the source uniformly by the smaller of the two ratios and centres it, leaving margins
    /// on the other axis. For example, 960×480 into 900×240 gives scale 0.5, so a 480×240 logo is
    /// drawn starting at x 210.
    /// </summary>
    static BitmapSource Fit(BitmapSource source, int width, int height, bool whiteBackground)
    {
        var scale = Math.Min((double)width / source.PixelWidth, (double)height / source.PixelHeight);
        var logoWidth = source.PixelWidth * scale;
        var logoHeight = source.PixelHeight * scale;
        var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Without the white fill, the margins and any transparent pixels keep alpha zero,
                // which CadSymbol relies on to skip them.
                if (whiteBackground)
                    context.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, width, height));
                context.DrawImage(source, new System.Windows.Rect((width - logoWidth) / 2, (height - logoHeight) / 2, logoWidth, logoHeight));
            }
            // At 96 DPI one device-independent unit is one pixel, so the rectangles above have
            // exact pixel sizes.
            var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }
    /// <summary>
    /// Returns null when the dialog is cancelled; otherwise returns PNG bytes at most 600 pixels on
    /// the longer side, with transparency kept.
    /// </summary>
    internal static byte[] Pick()
    {
        var picker = new OpenFileDialog
        {
            Title = "اختر صورة شعار الشركة",
            Filter = "صور الشعار (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
        };
        if (picker.ShowDialog() != true)
            return null;

        using var source = File.OpenRead(picker.FileName);
        using var buffer = new MemoryStream();
        var decoded = Decode(source);
        // For example, a 960×540 decode gives factor 600/960 = 0.625 and a 600×338 result.
        var factor = Math.Min(1, 600 / (double)Math.Max(decoded.PixelWidth, decoded.PixelHeight));
        // Max(1, …) keeps a very thin image from rounding to a zero-pixel side, which would be an
        // invalid bitmap size.
        var resized = Fit(
            decoded,
            Math.Max(1, (int)Math.Round(decoded.PixelWidth * factor)),
            Math.Max(1, (int)Math.Round(decoded.PixelHeight * factor)),
            false);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(resized));
        encoder.Save(buffer);
        return buffer.ToArray();
    }

    /// <summary>Show an operation warning without exceeding the screen's working area.</summary>
    internal static void Warn(string title, string message)
    {
        // The title argument becomes the bold header while the caption stays fixed; the height
        // follows the content between 240 and 560.
        var window = new System.Windows.Window
        {
            Title = "تنبيه — مكتبة أدوات المكتب الفني",
            Width = 640,
            MinHeight = 240,
            MaxHeight = 560,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            FlowDirection = System.Windows.FlowDirection.RightToLeft,
        };
        var body = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(24) };
        var header = new System.Windows.Controls.TextBlock
        {
            Text = title,
            FontSize = 22,
            FontWeight = System.Windows.FontWeights.Bold,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 12)
        };
        // The header and buttons are docked before the scroll viewer is added, because a
        // DockPanel's last child fills the remaining space.
        System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        body.Children.Add(header);

        var buttons = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(0, 16, 0, 0)
        };
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        body.Children.Add(buttons);
        var ok = ToolControls.Button(buttons, "موافق", () => window.Close());
        // Setting both flags lets Enter and Escape close the window through the same button.
        ok.IsDefault = true;
        ok.IsCancel = true;

        var text = new System.Windows.Controls.TextBlock
        {
            Text = message,
            FontSize = 16,
            TextWrapping = System.Windows.TextWrapping.Wrap
        };
        // Long messages scroll inside this 350-unit viewer instead of pushing the window past its
        // maximum height.
        body.Children.Add(new System.Windows.Controls.ScrollViewer
        {
            MaxHeight = 350,
            Content = text,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        });
        window.Content = body;
        // Blocks until the user closes the window.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);
    }
    /// <summary>
    /// Returns null when the drawing has no logo entry or its Xrecord has no data; otherwise it
    /// joins the binary chunks back in stored order. The transaction is never committed, which is
    /// enough for a read.
    /// </summary>
    internal static byte[] Read(Database db)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var dictionary = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!dictionary.Contains(Key)) return null;
        using var data = ((Xrecord)tr.GetObject(dictionary.GetAt(Key), OpenMode.ForRead)).Data;
        // Each value is cast to byte[], so the record must hold only binary chunks, as Save writes
        // it.
        return data?.AsArray().SelectMany(v => (byte[])v.Value).ToArray();
    }

    /// <summary>
    /// Passing null deletes the stored logo; any other array replaces the previous one entirely.
    /// </summary>
    internal static void Save(Database db, byte[] bytes)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var dictionary = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        if (bytes == null)
        {
            if (dictionary.Contains(Key)) tr.GetObject(dictionary.Remove(Key), OpenMode.ForWrite).Erase();
        }
        else
        {
            var record = dictionary.Contains(Key)
                ? (Xrecord)tr.GetObject(dictionary.GetAt(Key), OpenMode.ForWrite)
                : new Xrecord();
            // A record taken from the dictionary already has an id, so only a new one is
            // registered.
            if (record.ObjectId.IsNull)
            {
                dictionary.SetAt(Key, record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
            var values = new System.Collections.Generic.List<TypedValue>();
            // Each binary chunk value may hold at most 127 bytes, so the array is split; 300 bytes
            // become chunks of 127, 127 and 46.
            for (var i = 0; i < bytes.Length; i += 127)
            {
                var chunk = new byte[Math.Min(127, bytes.Length - i)];
                Array.Copy(bytes, i, chunk, 0, chunk.Length);
                values.Add(new TypedValue((int)DxfCode.BinaryChunk, chunk));
            }
            using var data = new ResultBuffer(values.ToArray());
            record.Data = data;
        }
        // Without Commit, disposing the transaction would undo the write.
        tr.Commit();
    }

    /// <summary>
    /// Builds a wide Excel banner. The logo remains rectangular; it is never squashed to a square.
    /// </summary>
    internal static byte[] ExcelBanner(byte[] logo)
    {
        if (logo == null) return null;
        using var source = new MemoryStream(logo, false);
        using var buffer = new MemoryStream();
        // JPEG keeps no transparency, so the banner is rendered on white at 900×240.
        var encoder = new JpegBitmapEncoder { QualityLevel = 93 };
        encoder.Frames.Add(BitmapFrame.Create(Fit(Decode(source), 900, 240, true)));
        encoder.Save(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Creates a one-off AutoCAD bitmap block directly.
    /// </summary>
    internal static ObjectId CadSymbol(Database db, Transaction tr, byte[] logo)
    {
        // 89 and 63 are half of CadPixelWidth and CadPixelHeight and must change with them. Y is
        // flipped because image rows run downwards while drawing Y runs upwards.
        Point3d Point(int x, int y)
        {
            // Centres the image on the block origin at unit width.
            return new Point3d((x - 89) / (double)CadPixelWidth, (63 - y) / (double)CadPixelWidth, 0);
        }
        if (logo == null) return ObjectId.Null;
        string name;
        // The name uses the first 24 hex digits of the SHA-256 of the logo bytes, so identical
        // bytes reuse one definition and any changed logo gets a new one.
        using (var hash = SHA256.Create())
            name = "MOT_PROJECT_LOGO_" + BitConverter.ToString(hash.ComputeHash(logo)).Replace("-", "")[..24];

        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // An existing definition is returned as it is; nothing is redrawn.
        if (blocks.Has(name)) return blocks[name];

        blocks.UpgradeOpen();
        var definition = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
        var id = blocks.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);

        // One Bgra32 buffer holds the whole 178×126 image, four bytes per pixel in blue, green,
        // red, alpha order.
        var pixels = new byte[CadPixelWidth * CadPixelHeight * 4];

        // Returns -1 for nearly transparent pixels. Otherwise it blends the pixel over white and
        // keeps the top five bits of each channel, packed as red, green, blue. For example, a
        // channel of 0 with alpha 128 becomes (0·128 + 255·127)/255 = 127. Masking with 0xF8
        // merges close colours, so runs grow longer and fewer solids are made.
        int Pixel(int x, int y)
        {
            var offset = (y * CadPixelWidth + x) * 4;
            var alpha = pixels[offset + 3];
            int Channel(int channel) => (pixels[offset + channel] * alpha + 255 * (255 - alpha)) / 255;
            if (alpha < 32) return -1;
            return ((Channel(2) & 0xF8) << 16) | ((Channel(1) & 0xF8) << 8) | (Channel(0) & 0xF8);
        }

        using var source = new MemoryStream(logo, false);
        // Fit renders premultiplied Pbgra32; converting to straight Bgra32 gives the
        // unpremultiplied channels that Pixel's blend expects.
        new FormatConvertedBitmap(Fit(Decode(source), CadPixelWidth, CadPixelHeight, false), PixelFormats.Bgra32, null, 0)
            .CopyPixels(pixels, CadPixelWidth * 4, 0);
        // Each row is split into runs of equal colour, and each opaque run becomes one solid from
        // x to run, one row high. Transparent runs are skipped but still advance x.
        for (var y = 0; y < CadPixelHeight; y++)
        {
            for (var x = 0; x < CadPixelWidth;)
            {
                var colour = Pixel(x, y);
                var run = x + 1;
                while (run < CadPixelWidth && Pixel(run, y) == colour) run++;
                if (colour != -1)
                {
                    // A Solid's third and fourth points use crossed order, so this ordering gives
                    // a filled rectangle rather than a bow-tie.
                    var rectangle = new Solid(Point(x, y), Point(run, y), Point(x, y + 1), Point(run, y + 1));
                    rectangle.SetDatabaseDefaults(db);
                    rectangle.Layer = "0";
                    rectangle.Color = Autodesk.AutoCAD.Colors.Color.FromRgb((byte)(colour >> 16), (byte)(colour >> 8), (byte)colour);
                    definition.AppendEntity(rectangle);
                    tr.AddNewlyCreatedDBObject(rectangle, true);
                }
                x = run;
            }
        }
        // The caller's transaction owns the new definition and solids; nothing is kept unless it
        // commits.
        return id;
    }

    /// <summary>
    /// Read and Save look only under this name, so changing it leaves logos in existing drawings
    /// unread.
    /// </summary>
    const string Key = "MOT_OFFICE_PROJECT_LOGO_V1";
    const int CadPixelWidth = 178;
    const int CadPixelHeight = 126;
}
