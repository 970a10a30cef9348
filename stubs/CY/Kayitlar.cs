// Stand-in for the CY framework (CY.Arayuz): the non-WPF part of the shell's list, record view and
// form windows, so that it runs in tests. Written from the call sites in src/; not the original framework.
using System.Text.RegularExpressions;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A list row: the record with its virtual values, and its colour name.</summary>
public record ListeSatiri(Kayit Kayit, string? Renk);

/// <summary>What the record view shows, less the DetayEk section (WPF): fields, items (labels), documents and actions.</summary>
public record KayitGorunumu(Kayit Kayit, List<(string Alan, string Deger)> Alanlar, List<string> KalemAlanlari, List<string[]> Kalemler,
    List<string> Belgeler, List<(int No, string Ad, string? Sayfa)> Islemler);

public static class Kayitlar
{
    /// <summary>A list filter: an anonymous object (column = value), a dictionary or a Kosul.</summary>
    public static Kosul Filtre(object? filtre)
    {
        if (filtre is Kosul k) return k;
        var sonuc = new Kosul();
        if (filtre is IEnumerable<KeyValuePair<string, object?>> sozluk) { foreach (var (a, d) in sozluk) sonuc[a] = d; }
        else if (filtre is not null) foreach (var p in filtre.GetType().GetProperties()) sonuc[p.Name] = p.GetValue(filtre);
        return sonuc;
    }

    /// <summary>The record with the table's Sanal values added.</summary>
    public static Kayit Hazirla(Uygulama app, string tablo, Kayit kayit)
    {
        var k = kayit.Kopya();
        if (app.Davranis.Sanallar.TryGetValue(tablo, out var sanallar))
            foreach (var (alan, hesap) in sanallar) k[alan] = hesap(k, app);
        return k;
    }

    /// <summary>The tables the list tab offers: those the user may read, less the item and framework tables.</summary>
    public static List<string> Tablolar(Uygulama app)
        => app.Db.Kolon("SELECT `name` FROM `sqlite_master` WHERE `type` = 'table' AND `name` NOT LIKE 'sqlite_%' AND `name` NOT LIKE 'cy_%' AND `name` <> 'ayar' AND `name` NOT IN (SELECT `kalem` FROM `cy_kalem_tablo`) ORDER BY `name`")
            .Select(Cevir.Metin).Where(t => app.Kimlik.Izin(t, "oku")).ToList();

    private static void OkumaDenetle(Uygulama app, string tablo)
    {
        if (!app.Kimlik.Izin(tablo, "oku")) throw new Hata("Bu kayıtları görme yetkiniz yok (" + tablo + ").");
    }

    /// <summary>List rows: Listele (with the table's ListeKosul), Sanal values, SatirRengi.</summary>
    public static List<ListeSatiri> Liste(Uygulama app, string tablo, object? filtre = null)
    {
        OkumaDenetle(app, tablo);
        app.Davranis.SatirRenkleri.TryGetValue(tablo, out var renk);
        return app.Listele(tablo, Filtre(filtre), "`id` DESC")
            .Select(k => Hazirla(app, tablo, k))
            .Select(k => new ListeSatiri(k, renk?.Invoke(k, app))).ToList();
    }

    /// <summary>Record view: fields with option labels, Sanal values, offered documents and actions.</summary>
    public static KayitGorunumu Gorunum(Uygulama app, string tablo, long id)
    {
        OkumaDenetle(app, tablo);
        var k = Hazirla(app, tablo, app.BulVeyaHata(tablo, id));
        var alanlar = k.Select(x => (x.Key, app.Goster(tablo, x.Key, x.Value))).ToList();
        var kalem = KalemAlanlari(app, tablo);
        var kalemler = kalem is { } kt ? app.Kalemler(tablo, id).Select(r => kt.Alanlar.Select(a => app.Goster(kt.Tablo, a, r[a])).ToArray()).ToList() : [];
        var islemler = app.Db.Satirlar("SELECT * FROM `cy_islem` WHERE `tablo` = ? ORDER BY `no`", tablo)
            .Where(i => !app.Davranis.IslemKosullari.TryGetValue((tablo, (int)i.Tam("no")), out var f) || f(k, app))
            .Select(i => ((int)i.Tam("no"), i.Metin("ad"), i.MetinVeyaNull("sayfa"))).ToList();
        return new KayitGorunumu(k, alanlar, kalem?.Alanlar ?? [], kalemler, ArayuzUzantilari.SunulanBelgeler(app, tablo, k), islemler);
    }

    /// <summary>A new record's starting values: the schema's column defaults, Varsayilan, then FormOnce with a null id.</summary>
    public static Kayit YeniKayit(Uygulama app, string tablo)
    {
        var k = new Kayit();
        foreach (var (alan, kolon) in app.Db.KolonBilgisi(tablo))
            if (Varsayilan(kolon.MetinVeyaNull("dflt_value")) is { } d) k[alan] = d;
        if (app.Davranis.Varsayilanlar.TryGetValue(tablo, out var v)) foreach (var (alan, f) in v) k[alan] = f(app);
        if (app.Davranis.FormOnceler.TryGetValue(tablo, out var fo)) foreach (var f in fo) f(k, app, null);
        return k;
    }

    /// <summary>An existing record's form values: the stored row, then FormOnce with its id.</summary>
    public static Kayit FormVerisi(Uygulama app, string tablo, long id)
    {
        var k = app.BulVeyaHata(tablo, id);
        if (app.Davranis.FormOnceler.TryGetValue(tablo, out var fo)) foreach (var f in fo) f(k, app, id);
        return k;
    }

    /// <summary>The form's password field: asked for in place of the stored hash, and stored hashed.</summary>
    public const string Sifre = "sifre";

    /// <summary>The writable columns of a table, as the form shows them.</summary>
    public static List<string> FormAlanlari(Uygulama app, string tablo)
        => app.Db.Kolonlar(tablo).Yazilir.Where(a => a is not ("id" or "olusturma" or "guncelleme" or "olusturan_id"))
            .Select(a => a == "sifre_hash" ? Sifre : a).ToList();

    /// <summary>A column of numeric affinity (SQLite's rules: INT, REAL, FLOA, DOUB, NUM, DEC in its type).</summary>
    private static bool Sayisal(Kayit? kolon) => kolon is not null && Regex.IsMatch(kolon.Metin("type"), "INT|REAL|FLOA|DOUB|NUM|DEC", RegexOptions.IgnoreCase);

    private static object Sayi(decimal x) => x == decimal.Truncate(x) ? (long)x : x;

    /// <summary>A schema default as a value: a number or a quoted text; null for NULL or an expression.</summary>
    private static object? Varsayilan(string? sql)
        => sql is null ? null
            : Cevir.SayisalMi(sql) ? Sayi(Cevir.Ondalik(sql))
            : sql.Length >= 2 && sql[0] == '\'' && sql[^1] == '\'' ? sql[1..^1].Replace("''", "'", StringComparison.Ordinal) : null;

    private static readonly Regex TrTarih = new(@"^\d{1,2}\.\d{1,2}\.\d{4}( \d{1,2}:\d{2}(:\d{2})?)?$");

    /// <summary>
    /// A typed value as stored: blank is null; in a numeric column a number typed the Turkish way ("1.250,50")
    /// is that number (see <see cref="Tr.SayiOku"/>); dd.MM.yyyy (with or without a time) is yyyy-MM-dd (with its time); else the trimmed text.
    /// </summary>
    private static object? Deger(bool sayisal, string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        string s = metin.Trim();
        if (sayisal && Tr.SayiOku(s) is decimal x) return Sayi(x);
        return TrTarih.IsMatch(s) && Cevir.Tarih(s) is DateTime t ? Cevir.Metin(t) : s;
    }

    /// <summary>A stored number as the form shows it (the Turkish way, so that it reads back as the same number).</summary>
    private static string? Metin(bool sayisal, object? deger)
        => sayisal && Cevir.SayisalMi(deger) ? Cevir.Ondalik(deger).ToString("0.##########", Tr.Kultur) : Cevir.Metin(deger);

    /// <summary>The form's text for each of the given columns of a record (the password is never shown).</summary>
    public static Dictionary<string, string?> FormMetinleri(Uygulama app, string tablo, Kayit kayit, IEnumerable<string> alanlar)
    {
        var kolonlar = app.Db.KolonBilgisi(tablo);
        return alanlar.ToDictionary(a => a, a => Metin(Sayisal(kolonlar.GetValueOrDefault(a)), kayit[a]), StringComparer.Ordinal);
    }

    /// <summary>The option values and labels of a column (cy_secenek); the form offers them as a choice.</summary>
    public static List<(string Deger, string Etiket)> Secenekler(Uygulama app, string tablo, string alan)
        => app.Db.Satirlar("SELECT `deger`, `etiket` FROM `cy_secenek` WHERE `tablo` = ? AND `alan` = ? ORDER BY `rowid`", tablo, alan)
            .Select(r => (r.Metin("deger"), r.Metin("etiket"))).ToList();

    /// <summary>The item table and the columns its grid edits (less the parent key); null when the table has no items.</summary>
    public static (string Tablo, List<string> Alanlar)? KalemAlanlari(Uygulama app, string tablo)
        => app.KalemTablosu(tablo) is { } kt ? (kt.Tablo, FormAlanlari(app, kt.Tablo).Where(a => a != kt.Bag).ToList()) : null;

    /// <summary>A form's typed values as a record (see Deger); a password is stored hashed, and left blank keeps the stored one.</summary>
    private static Kayit Donustur(Dictionary<string, Kayit> kolonlar, IEnumerable<KeyValuePair<string, string?>> metinler)
    {
        var k = new Kayit();
        foreach (var (a, m) in metinler)
        {
            if (a != Sifre) k[a] = Deger(Sayisal(kolonlar.GetValueOrDefault(a)), m);
            else if (!string.IsNullOrEmpty(m)) k["sifre_hash"] = Uygulama.SifreOzeti(m);
        }
        return k;
    }

    /// <summary>
    /// Saves what the form holds through app.Kaydet. Item rows carry their stored "id"; a row left blank
    /// is not sent, so a removed row is deleted. Returns the id.
    /// </summary>
    public static long FormKaydet(Uygulama app, string tablo, long? id, IReadOnlyDictionary<string, string?> alanlar,
        IEnumerable<IReadOnlyDictionary<string, string?>>? kalemler = null)
    {
        var kolonlar = KalemAlanlari(app, tablo) is { } kt ? app.Db.KolonBilgisi(kt.Tablo) : [];
        var kl = kalemler?.Where(r => r.Any(x => x.Key != "id" && !string.IsNullOrWhiteSpace(x.Value))).Select(r => Donustur(kolonlar, r)).ToList();
        return app.Kaydet(tablo, Donustur(app.Db.KolonBilgisi(tablo), alanlar), id, kl);
    }

    /// <summary>The settings tab: the company name, then each program setting (cy_ayar) with its stored value or the code's default.</summary>
    public static List<(string Anahtar, string Etiket, string? Deger)> Ayarlar(Uygulama app)
        => [("firma_adi", "Firma adı", app.Ayar("firma_adi")),
            .. app.Db.Satirlar("SELECT * FROM `cy_ayar` ORDER BY `rowid`").Select(r =>
            {
                string v = r.Metin("varsayilan"), d = app.Ayar(r.Metin("anahtar")) is { Length: > 0 } s ? s : v;
                return (r.Metin("anahtar"), r.Metin("etiket"), Metin(Cevir.SayisalMi(v), d));
            })];

    /// <summary>Saves the settings tab with AyarYaz; a setting whose default is a number takes it typed the Turkish way.</summary>
    public static void AyarlariKaydet(Uygulama app, IReadOnlyDictionary<string, string?> degerler)
    {
        foreach (var (a, m) in degerler)
            app.AyarYaz(a, Cevir.Metin(Deger(Cevir.SayisalMi(app.Db.DegerMetin("SELECT `varsayilan` FROM `cy_ayar` WHERE `anahtar` = ?", a)), m)));
    }
}
