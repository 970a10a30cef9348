// Stand-in for the CY framework (CY.Belge): printed documents as one HTML page.
// Written from the call sites in src/; not the original framework.
using System.Text;
using System.Text.RegularExpressions;

namespace CY.Belge;

/// <summary>Escaping for the document markup (`**x**` bold, `\n` line break).</summary>
public static class BelgeBicim
{
    /// <summary>Escapes HTML and the markup's `*`, so user text shows as written.</summary>
    public static string Kacis(string metin) => (metin ?? string.Empty).Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal).Replace("\"", "&quot;", StringComparison.Ordinal).Replace("*", "&#42;", StringComparison.Ordinal);

    /// <summary>Turns already escaped text with markup into HTML.</summary>
    internal static string Isaretle(string? metin)
        => Regex.Replace(metin ?? string.Empty, @"\*\*(.+?)\*\*", "<b>$1</b>", RegexOptions.Singleline).Replace("\n", "<br>", StringComparison.Ordinal);
}

/// <summary>A signature block: caption, signer (may be null) and the caption under the line.</summary>
public record Imza(string Baslik, string? Ad, string? Alt = null);

/// <summary>Builds one HTML page: header (company, title, date), then the parts the writer adds.</summary>
public class BelgeYazici
{
    private readonly StringBuilder govde = new();

    private void Ekle(string html) => govde.Append(html).Append('\n');

    private static BelgeYazici Alt(Action<BelgeYazici> icerik) { var b = new BelgeYazici(); icerik(b); return b; }

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
        => Ekle("<div class=\"iki\"><div>" + Alt(sol).govde + "</div><div>" + Alt(sag).govde + "</div></div>");

    public void Kutu(string baslik, Action<BelgeYazici> icerik)
        => Ekle("<div class=\"kutu\"><h3>" + BelgeBicim.Isaretle(baslik) + "</h3>" + Alt(icerik).govde + "</div>");

    public void TanimTablosu(IEnumerable<(string, string)> satirlar)
        => Ekle("<table class=\"tanim\">" + string.Concat(satirlar.Select(s => "<tr><th>" + BelgeBicim.Isaretle(s.Item1) + "</th><td>" + BelgeBicim.Isaretle(s.Item2) + "</td></tr>")) + "</table>");

    public void Bolum(string baslik) => Ekle("<h2>" + BelgeBicim.Isaretle(baslik) + "</h2>");

    /// <summary>A table; <paramref name="rakam"/> = zero-based right-aligned columns, <paramref name="toplam"/> = footer row.</summary>
    public void Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? rakam = null, IReadOnlyList<string>? toplam = null)
    {
        var sag = (rakam ?? []).ToHashSet();
        string Hucre(string etiket, string metin, int i) => "<" + etiket + (sag.Contains(i) ? " class=\"sag\"" : string.Empty) + ">" + BelgeBicim.Isaretle(metin) + "</" + etiket + ">";
        string Satir(string etiket, IEnumerable<string> s) => "<tr>" + string.Concat(s.Select((h, i) => Hucre(etiket, h, i))) + "</tr>";
        Ekle("<table class=\"liste\"><thead>" + Satir("th", basliklar) + "</thead><tbody>" + string.Concat(satirlar.Select(s => Satir("td", s))) + "</tbody>"
            + (toplam is null ? string.Empty : "<tfoot>" + Satir("td", toplam) + "</tfoot>") + "</table>");
    }

    public void Toplamlar(IEnumerable<(string, string)> satirlar)
        => Ekle("<table class=\"toplam\">" + string.Concat(satirlar.Select(s => "<tr><th>" + BelgeBicim.Isaretle(s.Item1) + "</th><td class=\"sag\">" + BelgeBicim.Isaretle(s.Item2) + "</td></tr>")) + "</table>");

    public void Not(string metin) => Ekle("<p class=\"not\">" + BelgeBicim.Isaretle(metin) + "</p>");

    /// <summary>Signature blocks; their texts are escaped here.</summary>
    public void Imzalar(params Imza[] imzalar)
        => Ekle("<div class=\"imzalar\">" + string.Concat(imzalar.Select(i => "<div class=\"imza\"><div>" + BelgeBicim.Kacis(i.Baslik) + "</div><div class=\"ad\">"
            + BelgeBicim.Kacis(i.Ad ?? string.Empty) + "</div><div class=\"cizgi\">" + BelgeBicim.Kacis(i.Alt ?? string.Empty) + "</div></div>")) + "</div>");

    /// <summary>The whole page with its header.</summary>
    public string Html(string firma, string baslik, DateTime tarih)
        => "<!DOCTYPE html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\"><title>" + BelgeBicim.Kacis(baslik) + "</title><style>"
        + "body{font-family:sans-serif;font-size:12px;margin:24px}table{border-collapse:collapse;width:100%;margin:6px 0}"
        + "th,td{border:1px solid #999;padding:3px 6px;text-align:left;vertical-align:top}.sag{text-align:right}"
        + ".iki{display:flex;gap:12px}.iki>div{flex:1}.kutu{border:1px solid #666;padding:6px;margin:6px 0}"
        + ".imzalar{display:flex;gap:24px;margin-top:32px}.imza{flex:1}.cizgi{border-top:1px solid #000;margin-top:36px}"
        + "</style></head><body>\n<header><div>" + BelgeBicim.Kacis(firma) + "</div><h1>" + BelgeBicim.Kacis(baslik) + "</h1><div>"
        + tarih.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "</div></header>\n" + govde + "</body></html>\n";
}
