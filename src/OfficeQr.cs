/*
 * Checks a product-page address and draws it as a QR code block. Normalize trims the text, accepts
 * only absolute http or https addresses with a host and no user info, and returns the canonical
 * form. Block finds the block by a hash of the URL or builds it inside the caller's transaction.
 * The block is one unit square, with dark modules drawn as black solids over a white square.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using QRCoder;

namespace Valbeno.OfficeTools;

internal static class OfficeQr
{
    /// <summary>
    /// Empty or null input yields an empty string instead of an error; invalid addresses throw
    /// ArgumentException with a message for the user.
    /// </summary>
    internal static string Normalize(string value)
    {
        value = value?.Trim() ?? "";
        if (value.Length == 0) return "";
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("أدخل رابط صفحة يبدأ بـ https:// أو http://.");
        var result = uri.AbsoluteUri;
        // The limit counts UTF-8 bytes of the canonical form, which can be longer than the typed
        // text once characters are escaped.
        if (Encoding.UTF8.GetByteCount(result) > 180)
            throw new ArgumentException("رابط QR طويل. استخدم رابط صفحة المنتج المباشر بدون معاملات تتبّع، حتى 180 حرفًا تقريبًا.");
        return result;
    }

    internal static ObjectId Block(Database db, Transaction tr, string url)
    {
        string name;
        using (var hash = SHA256.Create())
            name = "MOT_QR_" + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "")[..24];
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (blocks.Has(name)) return blocks[name];

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var definition = new BlockTableRecord { Name = name };

        void Rectangle(double x0, double y0, double x1, double y1, byte tone)
        {
            var item = new Solid(
                new Point3d(x0, y0, 0), new Point3d(x1, y0, 0),
                new Point3d(x0, y1, 0), new Point3d(x1, y1, 0));
            item.SetDatabaseDefaults(db);
            item.Layer = "0";
            item.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(tone, tone, tone);
            definition.AppendEntity(item);
            tr.AddNewlyCreatedDBObject(item, true);
        }

        // The table may already be open for write in the caller's transaction, so it is upgraded
        // only when needed.
        if (!blocks.IsWriteEnabled) blocks.UpgradeOpen();
        var id = blocks.Add(definition);
        tr.AddNewlyCreatedDBObject(definition, true);

        // The quiet zone belongs inside the reusable definition, so scaling it scales the quiet zone.
        Rectangle(0, 0, 1, 1, 255);
        // The matrix is square with size modules per side, and each module is 1/size units, so a
        // 29-module code has modules about 0.0345 units wide.
        var size = data.ModuleMatrix.Count;
        for (var y = 0; y < size; y++)
        {
            BitArray row = data.ModuleMatrix[y];
            for (var x = 0; x < size;)
            {
                if (!row[x])
                {
                    x++;
                    continue;
                }
                var run = x + 1;
                while (run < size && row[run]) run++;
                // Rows are flipped, so matrix row 0 becomes the top band from (size−1)/size to 1.
                // Consecutive dark modules in a row become one solid.
                Rectangle((double)x / size, (double)(size - y - 1) / size, (double)run / size, (double)(size - y) / size, 0);
                x = run;
            }
        }
        // The definition is kept only if the caller commits the transaction.
        return id;
    }
}
