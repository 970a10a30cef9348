// Stand-in for the CY framework (CY.Arayuz): the non-WPF part of the shell's list, record view and
// form windows, so that it runs in tests. Written from shared/DESIGN.md; not the original framework.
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
        => app.Db.Kolon("SELECT `name` FROM `sqlite_master` WHERE `type` = 'table' AND `name` NOT LIKE 'sqlite_%' AND `name` NOT LIKE 'cy_%' AND `name` NOT IN ('ayar', 'islem_kaydi') AND `name` NOT IN (SELECT `kalem` FROM `cy_kalem_tablo`) ORDER BY `name`")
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

    /// <summary>A new record's starting values: Varsayilan, then FormOnce with a null id.</summary>
    public static Kayit YeniKayit(Uygulama app, string tablo)
    {
        var k = new Kayit();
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

    /// <summary>The writable columns of a table, as the form shows them.</summary>
    public static List<string> FormAlanlari(Uygulama app, string tablo)
        => app.Db.Kolonlar(tablo).Yazilir.Where(a => a is not ("id" or "olusturma" or "guncelleme" or "olusturan_id")).ToList();

    /// <summary>The item table and the columns its grid edits (less the parent key); null when the table has no items.</summary>
    public static (string Tablo, List<string> Alanlar)? KalemAlanlari(Uygulama app, string tablo)
        => app.KalemTablosu(tablo) is { } kt ? (kt.Tablo, FormAlanlari(app, kt.Tablo).Where(a => a != kt.Bag).ToList()) : null;

    /// <summary>A form's typed values as a record: blank is null, the rest trimmed.</summary>
    private static Kayit Donustur(IEnumerable<KeyValuePair<string, string?>> metinler)
    {
        var k = new Kayit();
        foreach (var (a, m) in metinler) k[a] = string.IsNullOrWhiteSpace(m) ? null : m.Trim();
        return k;
    }

    /// <summary>
    /// Saves what the form holds through app.Kaydet. Item rows carry their stored "id"; a row left blank
    /// is not sent, so a removed row is deleted. Returns the id.
    /// </summary>
    public static long FormKaydet(Uygulama app, string tablo, long? id, IReadOnlyDictionary<string, string?> alanlar,
        IEnumerable<IReadOnlyDictionary<string, string?>>? kalemler = null)
    {
        var kl = kalemler?.Where(r => r.Any(x => x.Key != "id" && !string.IsNullOrWhiteSpace(x.Value))).Select(Donustur).ToList();
        return app.Kaydet(tablo, Donustur(alanlar), id, kl);
    }
}
