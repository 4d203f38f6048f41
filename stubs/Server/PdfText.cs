// Stand-in for the BIM web service's PDF writer: flowing text and images on A4 pages (PdfPig, standard 14 fonts).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

/**
 * Writes a simple document top to bottom: title, headings, "label: value" fields, wrapped lines and images.
 */
public class PdfText
{
    private const double margin = 50;
    private PdfDocumentBuilder builder = new PdfDocumentBuilder();
    private PdfDocumentBuilder.AddedFont font;
    private PdfDocumentBuilder.AddedFont bold;
    private PdfPageBuilder page;
    private double y;

    public PdfText()
    {
        font = builder.AddStandard14Font(Standard14Font.Helvetica);
        bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        newPage();
    }

    private double width => page.PageSize.Width - 2 * margin;

    private void newPage()
    {
        page = builder.AddPage(PageSize.A4);
        y = page.PageSize.Height - margin;
    }

    private void space(double height)
    {
        if (y - height < margin)
            newPage();
    }

    /** Keeps the characters the standard font can write; others are spelled with ones it can, or become '?'. */
    private static string clean(string text)
    {
        var sb = new StringBuilder();
        foreach (char c in (text ?? "").Replace('\t', ' ').Replace("\r", ""))
        {
            if (canWrite(c))
                sb.Append(c);
            else if (replacements.TryGetValue(c, out string replacement))
                sb.Append(replacement);
            else
            {
                string plain = new string(c.ToString().Normalize(NormalizationForm.FormD).Where(d => d < 128 && canWrite(d)).ToArray());
                sb.Append(plain.Length > 0 ? plain : "?");
            }
        }
        return sb.ToString();
    }

    private static readonly Dictionary<char, string> replacements = new Dictionary<char, string>
    {
        { '\u00e4', "ae" }, { '\u00f6', "oe" }, { '\u00fc', "ue" }, { '\u00c4', "Ae" }, { '\u00d6', "Oe" }, { '\u00dc', "Ue" },
        { '\u00df', "ss" }, { '\u00b0', "deg " }, { '\u20ac', "EUR" }, { '\u00b5', "u" }, { '\u00d7', "x" }, { '\u00f7', "/" }
    };

    /** ASCII only: PdfPig writes the standard 14 fonts in StandardEncoding, which differs from Latin-1 above 127. */
    private static bool canWrite(char c)
    {
        return c >= 32 && c < 127;
    }

    private double measure(string text, double size, PdfDocumentBuilder.AddedFont f)
    {
        var letters = page.MeasureText(text, size, new PdfPoint(0, 0), f);
        return letters.Count == 0 ? 0 : letters.Max(l => l.EndBaseLine.X);
    }

    private void write(string text, double size, PdfDocumentBuilder.AddedFont f, double indent = 0)
    {
        foreach (string paragraph in (text ?? "").Split('\n'))
        {
            string line = "";
            foreach (string word in clean(paragraph).Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && measure(next, size, f) > width - indent)
                {
                    emit(line, size, f, indent);
                    line = word;
                }
                else
                    line = next;
            }
            emit(line, size, f, indent);
        }
    }

    private void emit(string line, double size, PdfDocumentBuilder.AddedFont f, double indent)
    {
        space(size * 1.4);
        y -= size * 1.4;
        if (line.Length > 0)
            page.AddText(line, size, new PdfPoint(margin + indent, y), f);
    }

    public void Title(string text)
    {
        write(text, 18, bold);
        y -= 8;
    }

    public void Heading(string text)
    {
        y -= 8;
        space(40);
        write(text, 13, bold);
    }

    public void Field(string label, string value)
    {
        write($"{label}: {value}", 10, font);
    }

    public void Line(string text)
    {
        write(text, 10, font, 10);
    }

    /** Adds a PNG or JPEG at most maxHeight high and the page width wide; other data adds a note. */
    public void Image(byte[] data, double maxHeight)
    {
        if (data == null || data.Length == 0)
            return;
        int[] size = imageSize(data);
        if (size == null || size[0] <= 0 || size[1] <= 0)
        {
            Line("(image not readable)");
            return;
        }
        double scale = Math.Min(width / size[0], maxHeight / size[1]);
        double w = size[0] * scale, h = size[1] * scale;
        space(h + 6);
        y -= h + 6;
        var rect = new PdfRectangle(margin, y, margin + w, y + h);
        try
        {
            if (data[0] == 0x89)
                page.AddPng(data, rect);
            else
                page.AddJpeg(data, rect);
        }
        catch (Exception)
        {
            y += h;
            Line("(image not readable)");
        }
    }

    /** Width and height of a PNG (IHDR) or JPEG (SOF marker), null for other data. */
    private static int[] imageSize(byte[] d)
    {
        if (d.Length > 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            return new[] { (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19], (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23] };
        if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
            return null;
        int pos = 2;
        while (pos + 9 < d.Length && d[pos] == 0xFF)
        {
            int marker = d[pos + 1];
            int length = (d[pos + 2] << 8) | d[pos + 3];
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                return new[] { (d[pos + 7] << 8) | d[pos + 8], (d[pos + 5] << 8) | d[pos + 6] };
            pos += 2 + length;
        }
        return null;
    }

    public byte[] Build()
    {
        return builder.Build();
    }
}
