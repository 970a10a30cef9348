// Stand-in for the CY framework (CY.Veri): the application object handed to every hook, with the
// record save/delete/list logic, settings, users, the audit log and notifications, over SQLite.
// Written from the call sites in src/; not the original framework.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace CY.Veri;

/// <summary>The signed-in user. No user signed in = the installation's manager.</summary>
public sealed class KimlikBilgisi(Uygulama app)
{
    public Kayit? Kullanici { get; private set; }
    public long? KullaniciId => Kullanici?.Id;
    public string Rol => Kullanici?.MetinVeyaNull("rol") ?? "yonetici";
    public bool Yonetici => Kullanici is null || Rol == "yonetici";

    /// <summary>Role permission from the schema's cy_izin rows ("*" = every table).</summary>
    public bool Izin(string tablo, string islem)
        => Yonetici || app.Db.DegerTam("SELECT COUNT(*) FROM `cy_izin` WHERE `rol` = ? AND (`tablo` = ? OR `tablo` = '*') AND `islem` = ?", Rol, tablo, islem) > 0;

    public bool RolIzinli(params string[] roller) => Yonetici || roller.Contains(Rol);

    /// <summary>Signs a user in by e-mail and password; false when they do not match an active user.</summary>
    public bool GirisYap(string eposta, string sifre)
    {
        var k = app.Db.Satir("SELECT * FROM `sistem_kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta.Trim());
        if (k is null || !Uygulama.SifreDogru(sifre, k.Metin("sifre_hash"))) return false;
        Kullanici = k;
        return true;
    }

    public void Cikis() => Kullanici = null;
}

/// <summary>The application: database, signed-in user and the sector's registrations.</summary>
public sealed class Uygulama : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The framework's own tables; the sector's schema (with its plain data) runs after them.</summary>
    private const string CerceveSemasi = """
        CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT);
        CREATE TABLE IF NOT EXISTS `sistem_kullanici` (`id` INTEGER PRIMARY KEY, `ad` TEXT, `eposta` TEXT UNIQUE, `sifre_hash` TEXT,
            `rol` TEXT, `telefon` TEXT, `aktif` INTEGER DEFAULT 1, `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);
        CREATE TABLE IF NOT EXISTS `islem_kaydi` (`id` INTEGER PRIMARY KEY, `zaman` TEXT, `kullanici_id` INTEGER, `islem` TEXT,
            `tablo` TEXT, `kayit_id` INTEGER, `aciklama` TEXT, `eski` TEXT, `yeni` TEXT);
        CREATE TABLE IF NOT EXISTS `cy_kalem_tablo` (`ana` TEXT PRIMARY KEY, `kalem` TEXT NOT NULL, `bag` TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS `cy_secenek` (`tablo` TEXT, `alan` TEXT, `deger` TEXT, `etiket` TEXT, `renk` TEXT, PRIMARY KEY (`tablo`, `alan`, `deger`));
        CREATE TABLE IF NOT EXISTS `cy_gorunum` (`tablo` TEXT PRIMARY KEY, `kalip` TEXT);
        CREATE TABLE IF NOT EXISTS `cy_izin` (`rol` TEXT, `tablo` TEXT, `islem` TEXT, PRIMARY KEY (`rol`, `tablo`, `islem`));
        CREATE TABLE IF NOT EXISTS `cy_belge` (`ad` TEXT PRIMARY KEY, `tablo` TEXT, `baslik` TEXT);
        CREATE TABLE IF NOT EXISTS `cy_ayar` (`anahtar` TEXT PRIMARY KEY, `etiket` TEXT, `varsayilan` TEXT);
        CREATE TABLE IF NOT EXISTS `cy_islem` (`tablo` TEXT, `no` INTEGER, `ad` TEXT, `sayfa` TEXT, PRIMARY KEY (`tablo`, `no`));
        """;

    /// <summary>Opens (or creates) the database and runs the framework's and the sector's schema.</summary>
    public Uygulama(string yol, Davranis? davranis = null, string? sema = null)
    {
        Db = new Veritabani(yol);
        Db.Betik(CerceveSemasi);
        if (!string.IsNullOrWhiteSpace(sema)) Db.Betik(sema);
        Davranis = davranis ?? new Davranis();
        Kimlik = new KimlikBilgisi(this);
    }

    public Veritabani Db { get; }
    public KimlikBilgisi Kimlik { get; }
    public Davranis Davranis { get; }

    public void Dispose() => Db.Dispose();

    // ---------------- records ----------------

    public Kayit? Bul(string tablo, long id) => Db.Satir("SELECT * FROM " + Db.Q(tablo) + " WHERE `id` = ?", id);

    /// <summary>The record, or a Hata when there is none.</summary>
    public Kayit BulVeyaHata(string tablo, long id) => Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + id.ToString(Inv));

    /// <summary>Item table and its parent key, from the schema's cy_kalem_tablo rows.</summary>
    public (string Tablo, string Bag)? KalemTablosu(string tablo)
    {
        var r = Db.Satir("SELECT `kalem`, `bag` FROM `cy_kalem_tablo` WHERE `ana` = ?", tablo);
        return r is null ? null : (r.Metin("kalem"), r.Metin("bag"));
    }

    private (string Tablo, string Bag) KalemTablosuVeyaHata(string tablo)
        => KalemTablosu(tablo) ?? throw new Hata(tablo + " tablosunun kalem tablosu tanımlı değil.");

    public List<Kayit> Kalemler(string tablo, long id)
    {
        var kt = KalemTablosuVeyaHata(tablo);
        return Db.Satirlar("SELECT * FROM " + Db.Q(kt.Tablo) + " WHERE " + Db.Q(kt.Bag) + " = ? ORDER BY `id`", id);
    }

    /// <summary>
    /// Saves a record in one savepoint: stored row overlaid with <paramref name="veri"/>, KaydetOnce hooks
    /// (their result is written), the row, the items (when given: by id updated, new inserted, missing
    /// deleted), the row read back, then KaydetSonra hooks. Returns the id.
    /// </summary>
    public long Kaydet(string tablo, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        secenek ??= new KaydetSecenek();
        if (secenek.Denetim && !Kimlik.Izin(tablo, "yaz")) throw new Hata("Bu kayıt için yazma yetkiniz yok (" + tablo + ").");
        long sonId = 0;
        Db.KayitNoktasi(() =>
        {
            Kayit? eski = id is long i ? BulVeyaHata(tablo, i) : null;
            Kayit kayit = eski?.Kopya() ?? new Kayit();
            foreach (var (a, d) in veri) kayit[a] = d;
            List<Kayit>? kl = kalemler?.ToList();
            if (Davranis.KaydetOnceler.TryGetValue(tablo, out var onceler))
                foreach (var f in onceler) kayit = f(kayit, eski, this, kl);

            string simdi = Tr.Simdi();
            Kayit yaz = Yazilacak(tablo, kayit);
            var (tum, _) = Db.Kolonlar(tablo);
            if (tum.Contains("guncelleme")) yaz["guncelleme"] = simdi;
            if (eski is null)
            {
                if (tum.Contains("olusturma")) yaz["olusturma"] = simdi;
                if (tum.Contains("olusturan_id")) yaz["olusturan_id"] = Kimlik.KullaniciId;
                sonId = Db.Ekle(tablo, yaz);
            }
            else
            {
                sonId = eski.Id;
                Db.Guncelle(tablo, yaz, sonId);
            }
            if (kl is not null) KalemleriYaz(tablo, sonId, kl, simdi);

            Kayit yeni = Bul(tablo, sonId)!;
            if (!secenek.Sessiz) KayitEkle(eski is null ? "ekle" : "guncelle", tablo, sonId, string.Empty, eski, yeni);
            if (Davranis.KaydetSonralar.TryGetValue(tablo, out var sonralar))
                foreach (var f in sonralar) f(yeni, eski, this, kl);
        });
        return sonId;
    }

    /// <summary>Only real, writable columns are written; a key that is no column of the table is an error.</summary>
    private Kayit Yazilacak(string tablo, Kayit kayit)
    {
        var (tum, yazilir) = Db.Kolonlar(tablo);
        if (tum.Count == 0) throw new Hata("Tablo yok: " + tablo);
        var sanal = Davranis.Sanallar.TryGetValue(tablo, out var s) ? s.Select(x => x.Alan).ToHashSet(StringComparer.Ordinal) : [];
        var yaz = new Kayit();
        foreach (var (a, d) in kayit)
        {
            if (a == "id" || sanal.Contains(a) || tum.Contains(a) && !yazilir.Contains(a)) continue;
            if (!tum.Contains(a)) throw new Hata(tablo + " tablosunda " + a + " alanı yok.");
            yaz[a] = d;
        }
        return yaz;
    }

    private void KalemleriYaz(string tablo, long id, List<Kayit> kalemler, string simdi)
    {
        var (kt, bag) = KalemTablosuVeyaHata(tablo);
        var (tum, _) = Db.Kolonlar(kt);
        List<long> kalan = [];
        foreach (var k in kalemler)
        {
            Kayit yaz = Yazilacak(kt, k);
            yaz[bag] = id;
            if (tum.Contains("guncelleme")) yaz["guncelleme"] = simdi;
            long kid = Cevir.SayisalMi(k["id"]) ? Cevir.Tam(k["id"]) : 0;
            if (kid != 0 && Db.DegerTam("SELECT COUNT(*) FROM " + Db.Q(kt) + " WHERE `id` = ? AND " + Db.Q(bag) + " = ?", kid, id) > 0)
                Db.Guncelle(kt, yaz, kid);
            else
            {
                if (tum.Contains("olusturma")) yaz["olusturma"] = simdi;
                if (tum.Contains("olusturan_id")) yaz["olusturan_id"] = Kimlik.KullaniciId;
                kid = Db.Ekle(kt, yaz);
            }
            kalan.Add(kid);
        }
        Db.Sorgu("DELETE FROM " + Db.Q(kt) + " WHERE " + Db.Q(bag) + " = ?" + (kalan.Count > 0 ? " AND `id` NOT IN (" + string.Join(",", kalan) + ")" : string.Empty), id);
    }

    /// <summary>Deletes a record in one savepoint: SilOnce hooks, its items, the row, SilSonra hooks.</summary>
    public void Sil(string tablo, long id)
    {
        if (!Kimlik.Izin(tablo, "yaz")) throw new Hata("Bu kaydı silme yetkiniz yok (" + tablo + ").");
        Db.KayitNoktasi(() =>
        {
            Kayit k = BulVeyaHata(tablo, id);
            if (Davranis.SilOnceler.TryGetValue(tablo, out var onceler)) foreach (var f in onceler) f(k, this);
            if (KalemTablosu(tablo) is { } kt) Db.Sorgu("DELETE FROM " + Db.Q(kt.Tablo) + " WHERE " + Db.Q(kt.Bag) + " = ?", id);
            Db.Sorgu("DELETE FROM " + Db.Q(tablo) + " WHERE `id` = ?", id);
            KayitEkle("sil", tablo, id, string.Empty, k, null);
            if (Davranis.SilSonralar.TryGetValue(tablo, out var sonralar)) foreach (var f in sonralar) f(k, this);
        });
    }

    /// <summary>The table's ListeKosul for the signed-in user, with ":kullanici" as the user's id.</summary>
    private Kosul ListeKosulu(string tablo, Kosul? kosul)
    {
        var k = kosul ?? new Kosul();
        if (Davranis.ListeKosullari.TryGetValue(tablo, out var f) && f(this) is Kosul ek) k += ek;
        return k;
    }

    private (string Sql, object?[] P) Where(Kosul kosul)
    {
        List<string> sql = [];
        List<object?> p = [];
        string[] islecler = [">=", "<=", "!=", "<>", ">", "<", "=", "LIKE"];
        foreach (var (anahtar, ham) in kosul)
        {
            string a = anahtar.Trim(), op = "=";
            int bosluk = a.LastIndexOf(' ');
            if (bosluk > 0 && islecler.Contains(a[(bosluk + 1)..].ToUpperInvariant())) { op = a[(bosluk + 1)..].ToUpperInvariant(); a = a[..bosluk].Trim(); }
            string kol = Db.Q(a);
            object? d = ham is ":kullanici" ? (object?)(Kimlik.KullaniciId ?? -1) : ham;
            bool degil = op is "!=" or "<>";
            if (d is null) sql.Add(kol + (degil ? " IS NOT NULL" : " IS NULL"));
            else if (d is System.Collections.IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (ogeler.Count == 0) { sql.Add(degil ? "1" : "0"); continue; }
                sql.Add(kol + (degil ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                p.AddRange(ogeler);
            }
            else { sql.Add(kol + " " + op + " ?"); p.Add(d); }
        }
        return (sql.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", sql), [.. p]);
    }

    public List<Kayit> Listele(string tablo, Kosul kosul, string? siralama = null, int? limit = null)
    {
        var (w, p) = Where(ListeKosulu(tablo, kosul));
        return Db.Satirlar("SELECT * FROM " + Db.Q(tablo) + w + " ORDER BY " + (string.IsNullOrWhiteSpace(siralama) ? "`id`" : siralama)
            + (limit is int n ? " LIMIT " + n.ToString(Inv) : string.Empty), p);
    }

    public int Say(string tablo, Kosul? kosul = null)
    {
        var (w, p) = Where(ListeKosulu(tablo, kosul));
        return (int)Db.DegerTam("SELECT COUNT(*) FROM " + Db.Q(tablo) + w, p);
    }

    // ---------------- display ----------------

    /// <summary>Display name from the schema's cy_gorunum template ("{kod} {ad}"), else "#id".</summary>
    public string GorunumAdi(string tablo, Kayit kayit)
    {
        string? kalip = Db.DegerMetin("SELECT `kalip` FROM `cy_gorunum` WHERE `tablo` = ?", tablo);
        if (kalip is null) return "#" + kayit.Id.ToString(Inv);
        return System.Text.RegularExpressions.Regex.Replace(kalip, @"\{(\w+)\}", m => kayit.Metin(m.Groups[1].Value)).Trim();
    }

    public string GorunumAdi(string tablo, long id) => Bul(tablo, id) is Kayit k ? GorunumAdi(tablo, k) : string.Empty;

    /// <summary>Option label of a coded value (cy_secenek), else the value itself.</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        string d = Cevir.Metin(deger);
        return Db.DegerMetin("SELECT `etiket` FROM `cy_secenek` WHERE `tablo` = ? AND `alan` = ? AND `deger` = ?", tablo, alan, d) ?? d;
    }

    // ---------------- settings ----------------

    public string? Ayar(string anahtar) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar);
    public void AyarYaz(string anahtar, string deger) => Db.Sorgu("INSERT OR REPLACE INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, deger);
    public long SektorAyarTam(string anahtar, long varsayilan) => Ayar(anahtar) is string s && Cevir.SayisalMi(s) ? Cevir.Tam(s) : varsayilan;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => Ayar(anahtar) is string s && Cevir.SayisalMi(s) ? Cevir.Ondalik(s) : varsayilan;
    public string SektorAyarMetin(string anahtar, string varsayilan) => Ayar(anahtar) is string s && s.Length > 0 ? s : varsayilan;

    // ---------------- users ----------------

    internal static string SifreOzeti(string sifre)
    {
        byte[] tuz = RandomNumberGenerator.GetBytes(16);
        byte[] ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(tuz) + ":" + Convert.ToBase64String(ozet);
    }

    internal static bool SifreDogru(string sifre, string kayitli)
    {
        var p = kayitli.Split(':');
        if (p.Length != 2) return false;
        byte[] ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(p[0]), 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(ozet, Convert.FromBase64String(p[1]));
    }

    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol, string telefon)
        => Db.Ekle("sistem_kullanici", new Kayit
        {
            ["ad"] = ad, ["eposta"] = eposta, ["sifre_hash"] = SifreOzeti(sifre), ["rol"] = rol, ["telefon"] = telefon,
            ["olusturma"] = Tr.Simdi(), ["guncelleme"] = Tr.Simdi(), ["olusturan_id"] = Kimlik.KullaniciId,
        });

    public string KullaniciAdi(long id) => Db.DegerMetin("SELECT `ad` FROM `sistem_kullanici` WHERE `id` = ?", id) ?? string.Empty;

    // ---------------- audit log, notifications, test checks ----------------

    public void KayitEkle(string islem, string tablo, long kayitId, string aciklama) => KayitEkle(islem, tablo, kayitId, aciklama, null, null);

    private void KayitEkle(string islem, string tablo, long kayitId, string aciklama, Kayit? eski, Kayit? yeni)
    {
        static string? Json(Kayit? k) => k is null ? null : JsonSerializer.Serialize(k.ToDictionary(x => x.Key, x => x.Value));
        Db.Ekle("islem_kaydi", new Kayit
        {
            ["zaman"] = Tr.Simdi(), ["kullanici_id"] = Kimlik.KullaniciId, ["islem"] = islem, ["tablo"] = tablo,
            ["kayit_id"] = kayitId, ["aciklama"] = aciklama, ["eski"] = Json(eski), ["yeni"] = Json(yeni),
        });
    }

    public List<(string Tur, string Mesaj)> Bildirimler { get; } = [];
    public event Action<string, string>? Bildirildi;

    /// <summary>A notification (uyari, basari, hata, bilgi) that the shell shows.</summary>
    public void Bildir(string tur, string mesaj)
    {
        Bildirimler.Add((tur, mesaj));
        Bildirildi?.Invoke(tur, mesaj);
    }

    public List<string> DogrulamaHatalari { get; } = [];

    /// <summary>Test check: a false condition records the message as a failure; it does not throw.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) DogrulamaHatalari.Add(mesaj);
    }
}
