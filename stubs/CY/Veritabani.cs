// Stand-in for the CY framework (CY.Veri): raw database access over SQLite (Microsoft.Data.Sqlite).
// Written from the call sites in src/; not the original framework.
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Raw SQL access: `?` placeholders are bound in order; rows come back as Kayit.</summary>
public sealed class Veritabani : IDisposable
{
    private readonly SqliteConnection baglanti;
    private int noktaSayaci;
    private readonly Dictionary<string, (HashSet<string> Tum, HashSet<string> Yazilir)> kolonlar = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, Kayit>> kolonBilgisi = new(StringComparer.Ordinal);

    public Veritabani(string yol)
    {
        Yol = yol;
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        baglanti.Open();
    }

    public string Yol { get; }

    public void Dispose() => baglanti.Dispose();

    /// <summary>Quotes an identifier.</summary>
    public string Q(string ad) => "`" + ad.Replace("`", "``", StringComparison.Ordinal) + "`";

    private SqliteCommand Komut(string sql, object?[] p)
    {
        var k = baglanti.CreateCommand();
        // Each `?` outside quoted text becomes ?1, ?2, … (Microsoft.Data.Sqlite refuses unnamed parameters).
        var sb = new StringBuilder(sql.Length + 8);
        int n = 0;
        char? tirnak = null;
        foreach (char c in sql)
        {
            if (tirnak is not null) { if (c == tirnak) tirnak = null; sb.Append(c); continue; }
            if (c is '\'' or '"' or '`') tirnak = c;
            if (c == '?') { sb.Append('?').Append(++n); continue; }
            sb.Append(c);
        }
        k.CommandText = sb.ToString();
        for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("?" + (i + 1), Deger(p[i]));
        return k;
    }

    private static object Deger(object? d) => d switch
    {
        null => DBNull.Value,
        decimal x => (double)x,
        bool b => b ? 1L : 0L,
        DateTime t => Cevir.Metin(t),
        _ => d,
    };

    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    /// <summary>Runs a script of several statements (the schema).</summary>
    public void Betik(string sql)
    {
        using var k = baglanti.CreateCommand();
        k.CommandText = sql;
        k.ExecuteNonQuery();
        kolonlar.Clear();
        kolonBilgisi.Clear();
    }

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        List<Kayit> sonuc = [];
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            sonuc.Add(s);
        }
        return sonuc;
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    public IEnumerable<object?> Kolon(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        List<object?> sonuc = [];
        while (r.Read()) sonuc.Add(r.IsDBNull(0) ? null : r.GetValue(0));
        return sonuc;
    }

    public List<long> KolonTam(string sql, params object?[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    private object? Deger(string sql, object?[] p)
    {
        using var k = Komut(sql, p);
        var d = k.ExecuteScalar();
        return d is DBNull ? null : d;
    }

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));
    public string? DegerMetin(string sql, params object?[] p) { var d = Deger(sql, p); return d is null ? null : Cevir.Metin(d); }

    /// <summary>Raw insert with no hooks; returns the new id.</summary>
    public long Ekle(string tablo, Kayit kayit)
    {
        var alanlar = kayit.Where(x => x.Key != "id" || !Cevir.Bos(x.Value)).ToList();
        string sql = alanlar.Count == 0
            ? "INSERT INTO " + Q(tablo) + " DEFAULT VALUES"
            : "INSERT INTO " + Q(tablo) + " (" + string.Join(", ", alanlar.Select(x => Q(x.Key))) + ") VALUES (" + string.Join(", ", alanlar.Select(_ => "?")) + ")";
        Sorgu(sql, alanlar.Select(x => x.Value).ToArray());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Raw update of the given columns, with no hooks.</summary>
    public void Guncelle(string tablo, Kayit alanlar, long id)
    {
        var a = alanlar.Where(x => x.Key != "id").ToList();
        if (a.Count == 0) return;
        Sorgu("UPDATE " + Q(tablo) + " SET " + string.Join(", ", a.Select(x => Q(x.Key) + " = ?")) + " WHERE `id` = ?",
            [.. a.Select(x => x.Value), id]);
    }

    /// <summary>Runs the action inside a savepoint: an exception rolls back what it wrote, then escapes.</summary>
    public void KayitNoktasi(Action islem)
    {
        string ad = "n" + (++noktaSayaci).ToString(System.Globalization.CultureInfo.InvariantCulture);
        Sorgu("SAVEPOINT " + ad);
        try
        {
            islem();
            Sorgu("RELEASE " + ad);
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
    }

    /// <summary>Columns of a table: all, and those that can be written (generated columns are not).</summary>
    public (HashSet<string> Tum, HashSet<string> Yazilir) Kolonlar(string tablo)
    {
        if (kolonlar.TryGetValue(tablo, out var k)) return k;
        HashSet<string> tum = new(StringComparer.Ordinal), yazilir = new(StringComparer.Ordinal);
        foreach (var r in KolonBilgisi(tablo).Values)
        {
            tum.Add(r.Metin("name"));
            if (r.Tam("hidden") == 0) yazilir.Add(r.Metin("name"));
        }
        return kolonlar[tablo] = (tum, yazilir);
    }

    /// <summary>Each column's PRAGMA table_xinfo row (name, type, dflt_value, hidden) by name.</summary>
    public Dictionary<string, Kayit> KolonBilgisi(string tablo)
        => kolonBilgisi.TryGetValue(tablo, out var b) ? b
            : kolonBilgisi[tablo] = Satirlar("PRAGMA table_xinfo(" + Q(tablo) + ")").ToDictionary(r => r.Metin("name"), StringComparer.Ordinal);
}
