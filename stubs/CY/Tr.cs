// Stand-in for the CY framework (CY.Veri): Turkish formats, the clock, seeded demo values and branding.
// Written from the call sites in src/; not the original framework.
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Turkish number, money, date and text formats.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static CultureInfo Kultur { get; } = CultureInfo.GetCultureInfo("tr-TR");

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string SayiKisa(decimal x, int basamak) => x.ToString("#,0." + new string('#', Math.Max(0, basamak)), Kultur);
    public static string SayiBicim(decimal x, int basamak) => x.ToString("N" + Math.Max(0, basamak), Kultur);
    private static readonly Regex BinlikNoktali = new(@"^-?\d{1,3}(\.\d{3})+(,\d+)?$");

    /// <summary>
    /// A typed number: a dot groups thousands only when it groups the digits by threes ("1.234.567,8", "1.500");
    /// otherwise it is the decimal point ("1.5"); a comma is the decimal point. Null when it is no number.
    /// </summary>
    public static decimal? SayiOku(string? metin)
    {
        string s = (metin ?? string.Empty).Trim().Replace(" ", string.Empty, StringComparison.Ordinal).Replace("\u00A0", string.Empty, StringComparison.Ordinal);
        if (BinlikNoktali.IsMatch(s)) s = s.Replace(".", string.Empty, StringComparison.Ordinal);
        return decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number & ~NumberStyles.AllowThousands, Inv, out var x) ? x : null;
    }

    public static string ParaBicim(object? tutar, string simge) => Cevir.Ondalik(tutar).ToString("N2", Kultur) + " " + simge;

    public static string TarihBicim(object? tarih) => Cevir.Tarih(tarih)?.ToString("dd.MM.yyyy", Inv) ?? Cevir.Metin(tarih);
    public static string TarihSaatBicim(object? zaman) => Cevir.Tarih(zaman)?.ToString("dd.MM.yyyy HH:mm", Inv) ?? Cevir.Metin(zaman);
    public static string TarihUzun(string tarih) => Cevir.Tarih(tarih)?.ToString("d MMMM yyyy, dddd", Kultur) ?? tarih;

    /// <summary>Date plus n days, months or years, as yyyy-MM-dd.</summary>
    public static string TarihEkle(object? tarih, int miktar, string birim = "day")
    {
        DateTime t = Cevir.Tarih(tarih)?.Date ?? Saat.Bugun;
        t = birim switch { "month" => t.AddMonths(miktar), "year" => t.AddYears(miktar), _ => t.AddDays(miktar) };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Kultur.DateTimeFormat.GetMonthName(ay) : string.Empty;

    /// <summary>ISO weekday: 1 = Monday … 7 = Sunday.</summary>
    public static int IsoGun(DateTime t) => t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;

    public static string Kisalt(string metin, int uzunluk)
        => metin is null || metin.Length <= uzunluk ? metin ?? string.Empty : metin[..Math.Max(0, uzunluk - 1)] + "…";

    public static string TrKucuk(string? metin) => (metin ?? string.Empty).ToLower(Kultur);
    public static string TrBuyuk(string metin) => (metin ?? string.Empty).ToUpper(Kultur);

    private static string Rakam(string s) => Regex.Replace(s ?? string.Empty, @"\D", string.Empty);

    /// <summary>0532 412 10 01 form for Turkish numbers; anything else as it was given.</summary>
    public static string TelefonBicim(string tel)
    {
        string r = Rakam(tel);
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = r[2..];
        if (r.Length == 11 && r[0] == '0') r = r[1..];
        return r.Length == 10 ? "0" + r[..3] + " " + r.Substring(3, 3) + " " + r.Substring(6, 2) + " " + r.Substring(8, 2) : tel;
    }

    /// <summary>Digits with the country code, for wa.me links.</summary>
    public static string TelefonUluslararasi(string tel)
    {
        string r = Rakam(tel);
        if (r.Length == 11 && r[0] == '0') return "9" + r;
        return r.Length == 10 ? "90" + r : r;
    }

    /// <summary>TCKN checksum: 11 digits, no leading zero, the 10th and 11th digits from the others.</summary>
    public static bool TcknGecerli(string tckn, bool bosGecerli)
    {
        string s = (tckn ?? string.Empty).Trim();
        if (s.Length == 0) return bosGecerli;
        if (s.Length != 11 || !s.All(char.IsAsciiDigit) || s[0] == '0') return false;
        int[] d = s.Select(c => c - '0').ToArray();
        int tek = d[0] + d[2] + d[4] + d[6] + d[8], cift = d[1] + d[3] + d[5] + d[7];
        return ((tek * 7 - cift) % 10 + 10) % 10 == d[9] && d.Take(10).Sum() % 10 == d[10];
    }
}

/// <summary>The clock.</summary>
public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}

/// <summary>Seeded random values for demo data, so every run gives the same data.</summary>
public static class Demo
{
    private static Random rastgele = new(1);

    public static void Tohum(int tohum) => rastgele = new Random(tohum);

    /// <summary>Random integer in [min, max].</summary>
    public static long Sayi(int min, int max) => rastgele.NextInt64(min, (long)max + 1);

    public static string Sec(string[] secenekler) => secenekler[rastgele.Next(secenekler.Length)];

    private static string Rakamlar(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => (char)('0' + rastgele.Next(10))));

    public static string Vkn() => (char)('1' + rastgele.Next(9)) + Rakamlar(9);

    /// <summary>An 11-digit TCKN whose check digits are right.</summary>
    public static string Tckn()
    {
        int[] d = new int[11];
        d[0] = 1 + rastgele.Next(9);
        for (int i = 1; i < 9; i++) d[i] = rastgele.Next(10);
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    /// <summary>A TR IBAN (26 characters) with valid ISO 7064 check digits.</summary>
    public static string Iban()
    {
        string bban = Rakamlar(5) + "0" + Rakamlar(16);
        // TR → 29 27; the check digits make (bban + "2927" + checks) mod 97 equal 1.
        int kalan = 0;
        foreach (char c in bban + "292700") kalan = (kalan * 10 + (c - '0')) % 97;
        return "TR" + (98 - kalan).ToString("00", CultureInfo.InvariantCulture) + bban;
    }
}

/// <summary>Product identity texts shown by the shell.</summary>
public class Marka
{
    public string Ad { get; set; } = string.Empty;
    public string AsciiAd { get; set; } = string.Empty;
    public string UrunKodu { get; set; } = string.Empty;
    public string Sektor { get; set; } = string.Empty;
    public string Slogan { get; set; } = string.Empty;
    public string Renk { get; set; } = "#333333";
    public string Ikon { get; set; } = string.Empty;
    public string Surum { get; set; } = string.Empty;
    public string[] GirisMaddeleri { get; set; } = [];
}
