/*
 * Creates a decoy folder of invoice-looking files. Generate makes the folder and writes count
 * files, each named by the current year and a four-digit sequence number. It fills each file with
 * a random amount and date through Pdf. Pdf builds a minimal one-page document with Helvetica text
 * lines and computes the cross-reference offsets the format needs.
 */
using System.Globalization;
using System.Text;

namespace MaintenanceWorker.Services;

/// <summary>Generator mamaca: mapa s prividnim PDF fakturama (male, valjane PDF datoteke).</summary>
public static class DecoyGenerator
{
    /// <summary>Stvara parent/name s count faktura; vraća punu putanju mape.</summary>
    public static string Generate(string parent, string name, int count)
    {
        // The full path is returned to the caller. An existing folder is reused, and any
        // same-named file in it is overwritten.
        var folder = Path.GetFullPath(Path.Combine(parent, name));
        Directory.CreateDirectory(folder);
        var rnd = new Random();
        int year = DateTime.Now.Year;
        for (int i = 1; i <= count; i++)
        {
            // Example: i = 7 gives the current year followed by "-0007".
            var broj = $"{year}-{i:D4}";
            // Next(5000, 500000) / 100 gives 50.00 to 4999.99. Formatting with the invariant
            // culture and then swapping the point gives a decimal comma, e.g. 1234.5 becomes
            // "1234,50".
            var iznos = (rnd.Next(5000, 500000) / 100m).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
            // A random date between today and 364 days ago.
            var datum = DateTime.Now.AddDays(-rnd.Next(0, 365)).ToString("dd.MM.yyyy");
            File.WriteAllBytes(Path.Combine(folder, $"Faktura_{broj}.pdf"),
                Pdf($"RACUN br. {broj}", $"Datum: {datum}", $"Iznos: {iznos} EUR"));
        }
        return folder;
    }

    /// <summary>Jedna stranica, Helvetica, redci teksta (ASCII).</summary>
    private static byte[] Pdf(params string[] lines)
    {
        // Selects font F1 at size 14, starts at 72,760 with a line spacing of 20, and moves down
        // one line after each shown string.
        var text = new StringBuilder("BT /F1 14 Tf 72 760 Td 20 TL");
        foreach (var l in lines) text.Append($" ({l}) Tj T*");
        text.Append(" ET");
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        // Offsets are taken from string lengths. They equal byte positions only because every
        // character is ASCII, and the ASCII encoding at the end keeps that true.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // The table lists object 0 as the free head and then one 20-byte in-use entry per object,
        // in object-number order.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        // startxref must hold the byte offset where "xref" begins, recorded before the table was
        // appended.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
