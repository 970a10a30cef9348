// Stand-in for the CY framework (CY.Veri): records, filters, errors, save options and value conversion.
// Written from the call sites in src/; not the original framework.
using System.Collections;
using System.Globalization;

namespace CY.Veri;

/// <summary>A record: field name → value. A missing key reads as null.</summary>
public class Kayit : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly Dictionary<string, object?> alanlar = new(StringComparer.Ordinal);

    public object? this[string alan]
    {
        get => alanlar.TryGetValue(alan, out var d) ? d : null;
        set => alanlar[alan] = value is DBNull ? null : value;
    }

    public long Id => Tam("id");
    public bool ContainsKey(string alan) => alanlar.ContainsKey(alan);
    public bool Remove(string alan) => alanlar.Remove(alan);
    public IEnumerable<string> Anahtarlar => alanlar.Keys;
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) { var s = Metin(alan); return s.Length == 0 ? null : s; }
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public decimal? OndalikVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Cevir.Ondalik(this[alan]);
    public bool Bos(string alan) => Cevir.Bos(this[alan]);

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, d) in alanlar) k.alanlar[a] = d;
        return k;
    }

    public Kayit Sec(params string[] secilen)
    {
        var k = new Kayit();
        foreach (var a in secilen) if (alanlar.TryGetValue(a, out var d)) k.alanlar[a] = d;
        return k;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => alanlar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Filter for Listele/Say: "kolon" (=, array = IN, null = IS NULL) or "kolon op" (>=, &lt;=, !=, …).</summary>
public class Kosul : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly List<KeyValuePair<string, object?>> kosullar = [];

    public object? this[string anahtar]
    {
        set => kosullar.Add(new(anahtar, value));
    }

    public static Kosul operator +(Kosul a, Kosul b)
    {
        var k = new Kosul();
        k.kosullar.AddRange(a.kosullar);
        k.kosullar.AddRange(b.kosullar);
        return k;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => kosullar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A business-rule error; the save is rolled back and the message shown.</summary>
public class Hata(string mesaj) : Exception(mesaj);

/// <summary>A validation error tied to a field.</summary>
public class DogrulamaHatasi(string alan, string mesaj) : Hata(mesaj)
{
    public IReadOnlyDictionary<string, string> Hatalar { get; } = new Dictionary<string, string> { [alan] = mesaj };
}

/// <summary>Save options: Sessiz = no audit-log entry; Denetim = check the user's write permission.</summary>
public class KaydetSecenek
{
    public bool Sessiz { get; set; }
    public bool Denetim { get; set; } = true;
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
}

/// <summary>Value conversion shared by Kayit and the callers.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Metin(object? d) => d switch
    {
        null or DBNull => string.Empty,
        string s => s,
        double x => x.ToString("0.##########", Inv),
        decimal x => x.ToString(Inv),
        float x => ((double)x).ToString("0.##########", Inv),
        bool b => b ? "1" : "0",
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => d.ToString() ?? string.Empty,
    };

    private static bool Coz(string s, out decimal x)
        => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out x);

    public static decimal Ondalik(object? d) => d switch
    {
        null or DBNull => 0m,
        decimal x => x,
        double x => double.IsFinite(x) ? (decimal)x : 0m,
        float x => (decimal)x,
        long x => x,
        int x => x,
        short x => x,
        byte x => x,
        bool b => b ? 1 : 0,
        string s => Coz(s, out var x) ? x : 0m,
        _ => Coz(Metin(d), out var x) ? x : 0m,
    };

    public static long Tam(object? d) => d switch
    {
        long x => x,
        int x => x,
        _ => (long)decimal.Truncate(Ondalik(d)),
    };

    public static bool SayisalMi(object? d) => d switch
    {
        null or DBNull or bool => false,
        decimal or double or float or long or int or short or byte => true,
        string s => Coz(s, out _),
        _ => false,
    };

    /// <summary>Empty: null, blank text, numeric 0 or false.</summary>
    public static bool Bos(object? d) => d switch
    {
        null or DBNull => true,
        string s => string.IsNullOrWhiteSpace(s),
        bool b => !b,
        _ when SayisalMi(d) => Ondalik(d) == 0m,
        _ => false,
    };

    /// <summary>Null or blank text only; a 0 is a value.</summary>
    public static bool NullVeyaBos(object? d) => d is null or DBNull || d is string s && string.IsNullOrWhiteSpace(s);

    private static readonly string[] TarihKaliplari =
        ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy", "d.M.yyyy HH:mm", "d.M.yyyy H:mm", "dd/MM/yyyy", "dd/MM/yyyy HH:mm"];

    public static DateTime? Tarih(object? d)
    {
        if (d is DateTime t) return t;
        string s = Metin(d).Trim();
        if (s.Length == 0) return null;
        return DateTime.TryParseExact(s, TarihKaliplari, Inv, DateTimeStyles.None, out t) ? t : null;
    }
}
