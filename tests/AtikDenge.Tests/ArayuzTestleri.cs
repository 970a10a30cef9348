/*
 * xUnit tests that open an Uygulama, mostly through Ortam.DemoAc, and check what Kayitlar returns
 * for lists, record views, new-record defaults and forms, along with the EkranSenaryolari
 * parameters, row colours and settings. Most expected values are read back through app.Db with
 * direct SQL, so the assertions follow whatever data the setup wrote rather than fixed counts. A
 * GirisYap call can change what later Kayitlar calls in the same test return, so assertions before
 * and after a login describe different users. Each test disposes its Uygulama through using.
 */
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace AtikDenge.Tests;

/// <summary>Screen scenarios and the shell's list, record and form data (the non-WPF part).</summary>
public class ArayuzTestleri
{
    [Fact]
    public void Ekran_senaryolari_demo_kayitlarini_ve_sayfanin_sekmelerini_adlandirir()
    {
        using var app = Ortam.DemoAc();
        // Keys the scenarios by Ad, each mapped to its ParametreSozlugu, so the asserts below can
        // look up a scenario by name and read its parameters.
        var s = new AtikDengeSektoru().EkranSenaryolari(app).ToDictionary(x => x.Ad, x => x.ParametreSozlugu());
        // The second-weighing scenario must point at the pending tartim with the earliest
        // ilk_tartim_zamani, which is the row this ORDER BY with LIMIT 1 picks.
        Assert.Equal(app.Db.DegerTam("SELECT `id` FROM `tartim` WHERE `durum` = 'ilk_tartim_alindi' ORDER BY `ilk_tartim_zamani` LIMIT 1"), s["sayfa-kantar-ikinci-tartim"]["id"]);
        // Bul must find the sefer this scenario names, and that sefer must be in state
        // tesise_ulasti.
        Assert.Equal("tesise_ulasti", app.Bul("sefer", (long)s["sayfa-kantar-seferden"]["sefer"]!)!.Metin("durum"));
        // For each of the three sayfa-motat scenarios, the sekme parameter must equal the suffix
        // of the scenario's name.
        foreach (var sekme in new[] { "eksik", "onay", "eslesti" }) Assert.Equal(sekme, s["sayfa-motat-" + sekme]["sekme"]);
        Assert.Equal("kilitlendi", app.Bul("beyan_donem", (long)s["sayfa-kutle-denge-kilitli"]["id"]!)!.Metin("durum"));
    }

    [Fact]
    public void Portal_kullanicisi_yalnizca_kendi_carisinin_kayitlarini_sofor_kendi_seferlerini_gorur()
    {
        using var app = Ortam.DemoAc();
        // Every row the portal user can list below is expected to point at this cari's id.
        long gebze = Ortam.Cari(app, "Gebze Otomotiv Yan Sanayi A.Ş.");
        Assert.True(app.Kimlik.GirisYap("portal@demo.local", "Demo1234"));
        // Pairs each table with the column that must hold that cari id; for cari itself it is the
        // row's own id. NotEmpty stops a filter from passing by returning nothing.
        foreach (var (tablo, alan) in new[] { ("cari", "id"), ("tartim", "cari_id"), ("uatf_kayit", "uretici_cari_id"), ("cari_hareket", "cari_id"), ("sefer", "cari_id") })
        {
            var satirlar = Kayitlar.Liste(app, tablo);
            Assert.NotEmpty(satirlar);
            Assert.All(satirlar, r => Assert.Equal(gebze, r.Kayit.Tam(alan)));
        }

        Assert.True(app.Kimlik.GirisYap("sofor@demo.local", "Demo1234"));
        var seferler = Kayitlar.Liste(app, "sefer");
        // Matching the count from direct SQL by sofor_id shows that the driver's list drops no
        // rows, and the All check below shows it holds no rows of other drivers.
        Assert.Equal(app.Db.DegerTam("SELECT COUNT(*) FROM `sefer` WHERE `sofor_id` = ?", app.Kimlik.KullaniciId), seferler.Count);
        Assert.All(seferler, r => Assert.Equal(app.Kimlik.KullaniciId, r.Kayit.Tam("sofor_id")));
    }

    /// <summary>
    /// Single fails unless the id filter yields exactly one row; the result is that row's Renk,
    /// which may be null.
    /// </summary>
    private static string? Renk(Uygulama app, string tablo, long id) => Kayitlar.Liste(app, tablo, new { id }).Single().Renk;

    [Fact]
    public void Satir_renkleri()
    {
        using var app = Ortam.DemoAc();
        // A pending weighing and a rejected one expect different Renk values.
        Assert.Equal("sari", Renk(app, "tartim", app.Db.DegerTam("SELECT `id` FROM `tartim` WHERE `durum` = 'ilk_tartim_alindi' LIMIT 1")));
        Assert.Equal("kirmizi", Renk(app, "tartim", app.Db.DegerTam("SELECT `id` FROM `tartim` WHERE `durum` = 'reddedildi' LIMIT 1")));
        long teh = Ortam.Kod(app, "15 01 10*");
        Assert.Equal("sari", Renk(app, "atik_kodu", teh));
        // Setting aktif to 0 on this code leaves its Renk unchanged, as the next assert expects.
        app.Kaydet("atik_kodu", new Kayit { ["aktif"] = 0 }, teh);
        Assert.Equal("sari", Renk(app, "atik_kodu", teh));
        // Without any edit, 20 03 01 gives gri and 15 01 01 gives no Renk at all.
        Assert.Equal("gri", Renk(app, "atik_kodu", Ortam.Kod(app, "20 03 01")));
        Assert.Null(Renk(app, "atik_kodu", Ortam.Kod(app, "15 01 01")));

        long d1 = Ortam.Alan(app, "D1");
        Assert.Null(Renk(app, "depo_alani", d1));
        // The amount is 12000 × 0.9 = 10 800 kg minus the current Atd.AlanStokKg, for example 6
        // 800 kg if the stock is 4 000 kg; after saving this movement, the Renk of d1 must change
        // from null to kirmizi.
        decimal eksik = 12000m * 0.9m - Atd.AlanStokKg(app, d1);
        app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Tr.Simdi(), ["kaynak_tur"] = "acilis", ["atik_kodu_id"] = Ortam.Kod(app, "19 12 12"), ["depo_alani_id"] = d1, ["giris_kg"] = eksik });
        Assert.Equal("kirmizi", Renk(app, "depo_alani", d1));
    }

    [Fact]
    public void Sanal_degerler_listede_ve_kayit_gorunumunde()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, "Körfez Ambalaj ve Matbaa Ltd. Şti.");
        // With no login, the record view carries a bakiye equal to Atd.CariBakiye; after logging
        // in as the kantar user, the list gives null for the same field.
        Assert.Equal(Atd.CariBakiye(app, cari), Kayitlar.Gorunum(app, "cari", cari).Kayit["bakiye"]);
        Assert.True(app.Kimlik.GirisYap("kantar@demo.local", "Demo1234"));
        Assert.Null(Kayitlar.Liste(app, "cari", new { id = cari }).Single().Kayit["bakiye"]);
        // The checks below run after Cikis, not as the kantar user.
        app.Kimlik.Cikis();

        long d1 = Ortam.Alan(app, "D1");
        // doluluk in the list must equal Atd.AlanDoluluk for the same row.
        Assert.Equal(Atd.AlanDoluluk(app, app.Bul("depo_alani", d1)!), Kayitlar.Liste(app, "depo_alani", new { id = d1 }).Single().Kayit["doluluk"]);
        // Ordered by id, the arac rows must give dara_durumu gecerli, gecerli, eski and yok, so
        // there must be exactly four of them.
        Assert.Equal(["gecerli", "gecerli", "eski", "yok"], Kayitlar.Liste(app, "arac").OrderBy(r => r.Kayit.Id).Select(r => r.Kayit.Metin("dara_durumu")));

        // The belge runs from 300 days before today to 30 days after it.
        long belge = app.Kaydet("belge", new Kayit { ["tur"] = "kantar_muayene", ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), -300), ["bitis"] = Tr.TarihEkle(Tr.Bugun(), 30) });
        var b = Kayitlar.Gorunum(app, "belge", belge);
        // With bitis 30 days ahead, kalan_gun must be 30 and gecerlilik yaklasiyor; Alanlar must
        // show the tur code as its label text, and the Renk must be sari.
        Assert.Equal((30, "yaklasiyor"), ((int?)b.Kayit["kalan_gun"], b.Kayit.Metin("gecerlilik")));
        Assert.Contains(("tur", "Kantar muayenesi"), b.Alanlar);
        Assert.Equal("sari", Renk(app, "belge", belge));
    }

    [Fact]
    public void Yeni_kayit_varsayilanlari_ve_portal_formu()
    {
        using var app = Ortam.DemoAc();
        var donem = Kayitlar.YeniKayit(app, "beyan_donem");
        // yil comes back as text and ay as a long, both taken from Atd.GecenAyBasi, so the tuple
        // compares each value with its own type.
        Assert.Equal((Atd.GecenAyBasi().Year.ToString(), (long)Atd.GecenAyBasi().Month), (donem["yil"], donem["ay"]));
        // With no login, a new sefer has no cari_id.
        Assert.True(Kayitlar.YeniKayit(app, "sefer").Bos("cari_id"));

        Assert.True(app.Kimlik.GirisYap("portal@demo.local", "Demo1234"));
        var sefer = Kayitlar.YeniKayit(app, "sefer");
        // For the portal user, the new sefer is prefilled with that user's cari and with
        // talep_kanali portal.
        Assert.Equal((Ortam.Cari(app, "Gebze Otomotiv Yan Sanayi A.Ş."), "portal"), (sefer.Tam("cari_id"), sefer.Metin("talep_kanali")));
        long mevcut = app.Db.DegerTam("SELECT `id` FROM `sefer` WHERE `talep_kanali` = 'whatsapp' LIMIT 1");
        // FormVerisi for an existing sefer keeps its stored whatsapp channel instead of the portal
        // default.
        Assert.Equal("whatsapp", Kayitlar.FormVerisi(app, "sefer", mevcut).Metin("talep_kanali"));
    }

    [Fact]
    public void Ikinci_tartim_islemi_yalnizca_bekleyen_fiste_sunulur_alan_hareket_listesi_suzulur()
    {
        using var app = Ortam.DemoAc();
        var bekleyen = Kayitlar.Gorunum(app, "tartim", app.Db.DegerTam("SELECT `id` FROM `tartim` WHERE `durum` = 'ilk_tartim_alindi' LIMIT 1"));
        // A pending weighing offers exactly one action tuple, and a completed one offers none.
        Assert.Equal([(0, "İkinci tartım", "kantar")], bekleyen.Islemler);
        Assert.Empty(Kayitlar.Gorunum(app, "tartim", app.Db.DegerTam("SELECT `id` FROM `tartim` WHERE `durum` = 'tamamlandi' LIMIT 1")).Islemler);

        long b1 = Ortam.Alan(app, "B1");
        // Filtering by depo_alani_id must give the same count as direct SQL, and only rows of B1.
        var hareketler = Kayitlar.Liste(app, "stok_hareket", new { depo_alani_id = b1 });
        Assert.Equal(app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `depo_alani_id` = ?", b1), hareketler.Count);
        Assert.All(hareketler, h => Assert.Equal(b1, h.Kayit.Tam("depo_alani_id")));
    }

    [Fact]
    public void Formdan_kapsam_satirlariyla_kaydedilen_lisans_ilk_tartimi_gecirir()
    {
        // Starts from Baslat.Ac instead of Ortam.DemoAc, then creates the cari, the storage area
        // and the kantar user that the steps below need.
        using var app = Baslat.Ac(new AtikDengeSektoru(), Ortam.Yol("bos"));
        long cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Yeni Müşteri", ["aktif"] = 1 });
        long alan = app.Kaydet("depo_alani", new Kayit { ["kod"] = "A1", ["ad"] = "Açık saha", ["kapasite_ton"] = 100 });
        app.KullaniciOlustur("Kantar", "kantar@yeni.local", "Sifre123", "kantar", "");
        // Builds one scope line as form text: the atik_kodu id turned to text, operation code R3
        // and a yearly capacity of 500.
        Dictionary<string, string?> Kapsam(string kod) => new() { ["atik_kodu_id"] = Ortam.Kod(app, kod).ToString(), ["islem_kodu"] = "R3", ["yillik_kapasite_ton"] = "500" };
        long lisans = Kayitlar.FormKaydet(app, "belge", null,
            new Dictionary<string, string?> { ["tur"] = "cevre_izin_lisans", ["belge_no"] = "CIL-1", ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), -10), ["bitis"] = Tr.TarihEkle(Tr.Bugun(), 300) },
            [Kapsam("15 01 01"), Kapsam("15 01 02"), new Dictionary<string, string?> { ["atik_kodu_id"] = " ", ["islem_kodu"] = null }]);
        var g = Kayitlar.Gorunum(app, "belge", lisans);
        // Kalemler rows are indexed by position, so the atik_kodu_id column is located through
        // KalemAlanlari.IndexOf.
        Assert.Equal([Ortam.Kod(app, "15 01 01").ToString(), Ortam.Kod(app, "15 01 02").ToString()], g.Kalemler.Select(r => r[g.KalemAlanlari.IndexOf("atik_kodu_id")]));

        // The weighings below are saved as the new kantar user.
        Assert.True(app.Kimlik.GirisYap("kantar@yeni.local", "Sifre123"));
        // Saves a first weighing with one kalem for the given code and returns the tartim id, or
        // throws.
        long IlkTartim(string kod) => app.Kaydet("tartim", new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = cari, ["plaka"] = "41 KA 356", ["ilk_tartim_kg"] = 12000, ["ilk_tartim_zamani"] = Tr.Simdi(),
            ["tartim_kaynagi"] = "elle", ["durum"] = "ilk_tartim_alindi", ["sabit_dara_kullan"] = 0,
        }, null, [new Kayit { ["atik_kodu_id"] = Ortam.Kod(app, kod), ["islem_kodu"] = "R3", ["depo_alani_id"] = alan, ["ambalaj_tipi"] = "dokme" }]);
        Assert.Equal("ilk_tartim_alindi", app.Bul("tartim", IlkTartim("15 01 02"))!.Metin("durum"));
        // 15 01 02 is within the licence scope and is accepted; 15 01 03 is not, and must throw a
        // Hata whose message contains kapsamında değil.
        Assert.Contains("kapsamında değil", Assert.Throws<Hata>(() => IlkTartim("15 01 03")).Message);
    }

    [Fact]
    public void Listeler_okuma_iznine_uyar()
    {
        using var app = Ortam.DemoAc();
        // With no login, sistem_kullanici is listed. After the portal login, neither it nor
        // sozlesme is listed, and Liste and Gorunum both throw Hata for them even for id 1, while
        // sefer still lists.
        Assert.Contains("sistem_kullanici", Kayitlar.Tablolar(app));
        Assert.True(app.Kimlik.GirisYap("portal@demo.local", "Demo1234"));
        var tablolar = Kayitlar.Tablolar(app);
        Assert.Contains("sefer", tablolar);
        foreach (var tablo in new[] { "sozlesme", "sistem_kullanici" })
        {
            Assert.DoesNotContain(tablo, tablolar);
            Assert.Throws<Hata>(() => Kayitlar.Liste(app, tablo));
            Assert.Throws<Hata>(() => Kayitlar.Gorunum(app, tablo, 1));
        }
        Assert.NotEmpty(Kayitlar.Liste(app, "sefer"));
    }

    [Fact]
    public void Form_varsayilanlarla_acilir_turkce_sayi_tarih_ve_sifreyi_cevirir()
    {
        using var app = Ortam.DemoAc();
        // Builds form text for a new record: the YeniKayit defaults rendered by FormMetinleri for
        // the table's FormAlanlari.
        Dictionary<string, string?> Form(string tablo) => Kayitlar.FormMetinleri(app, tablo, Kayitlar.YeniKayit(app, tablo), Kayitlar.FormAlanlari(app, tablo));
        var cari = Form("cari");
        cari["unvan"] = "Yeni Geri Dönüşüm Ltd.";
        long c = Kayitlar.FormKaydet(app, "cari", null, cari);
        // The cari saved from default form text must be found with aktif = 1, so the form's
        // default set aktif.
        Assert.Contains(app.Listele("cari", new Kosul { ["aktif"] = 1 }), k => k.Id == c);
        // A new sefer form starts with durum talep.
        Assert.Equal("talep", Form("sefer")["durum"]);

        // Each pair is a typed amount and its expected decimal: 1.250,50 with dot grouping and a
        // comma decimal, and 1250.50 and 2.5 with a dot decimal, must all parse to the value
        // shown.
        foreach (var (yazi, sayi) in new[] { ("1.250,50", 1250.5m), ("1250.50", 1250.5m), ("2.5", 2.5m) })
        {
            var h = Form("cari_hareket");
            (h["cari_id"], h["tur"], h["tutar"], h["tarih"]) = (c.ToString(), "tahsilat", yazi, "31.12.2026");
            var hk = app.Bul("cari_hareket", Kayitlar.FormKaydet(app, "cari_hareket", null, h))!;
            // For tur tahsilat, alacak must equal the typed tutar.
            Assert.Equal((sayi, "2026-12-31", sayi), (hk.Ondalik("tutar"), hk.Metin("tarih"), hk.Ondalik("alacak")));
            // Rendering back uses format 0.##, which drops trailing zeros, so 1250.50 comes back
            // with a single decimal digit.
            Assert.Equal(sayi.ToString("0.##", Tr.Kultur), Kayitlar.FormMetinleri(app, "cari_hareket", hk, ["tutar"])["tutar"]);
        }

        var u = Form("sistem_kullanici");
        // sifre_hash is not a form field; the password is entered under the Kayitlar.Sifre key.
        Assert.DoesNotContain("sifre_hash", u.Keys);
        (u["ad"], u["eposta"], u["rol"], u[Kayitlar.Sifre]) = ("Ayşe", "ayse@yeni.local", "kantar", "Gizli123");
        long uid = Kayitlar.FormKaydet(app, "sistem_kullanici", null, u);
        // The edit form is rebuilt from FormVerisi for the same keys, Kayitlar.Sifre included;
        // after it is saved with only ad changed, the original password must still log in.
        var duzelt = Kayitlar.FormMetinleri(app, "sistem_kullanici", Kayitlar.FormVerisi(app, "sistem_kullanici", uid), u.Keys);
        duzelt["ad"] = "Ayşe K.";
        Kayitlar.FormKaydet(app, "sistem_kullanici", uid, duzelt);
        Assert.True(app.Kimlik.GirisYap("ayse@yeni.local", "Gizli123"));
        Assert.Equal("Ayşe K.", app.KullaniciAdi(uid));
    }

    [Fact]
    public void Ayarlar_kodun_varsayilanlarini_gosterir_ve_kaydeder_islem_kaydi_listelenir()
    {
        using var app = Ortam.DemoAc();
        var ayarlar = Kayitlar.Ayarlar(app).ToDictionary(a => a.Anahtar, a => a.Deger);
        // indikator_baud and uatf_tolerans must show 9600 and 2, and firma_adi must match
        // app.Ayar.
        Assert.Equal(("9600", "2", app.Ayar("firma_adi")), (ayarlar["indikator_baud"], ayarlar["uatf_tolerans"], ayarlar["firma_adi"]));
        // A comma decimal is accepted: 2,5 must read back as 2.5 through SektorAyarOndalik and 0
        // as 0 through SektorAyarTam, and Ayarlar must show 2,5 again.
        Kayitlar.AyarlariKaydet(app, new Dictionary<string, string?> { ["uatf_tolerans"] = "2,5", ["negatif_stok_engel"] = "0" });
        Assert.Equal((2.5m, 0L), (app.SektorAyarOndalik("uatf_tolerans", 2), app.SektorAyarTam("negatif_stok_engel", 1)));
        Assert.Equal("2,5", Kayitlar.Ayarlar(app).Single(a => a.Anahtar == "uatf_tolerans").Deger);

        // Saving a cari must leave an islem_kaydi row naming table cari and the new id, and
        // islem_kaydi must be among the listed tables.
        long cari = app.Kaydet("cari", new Kayit { ["unvan"] = "Günlüğe yazılan" });
        Assert.Contains("islem_kaydi", Kayitlar.Tablolar(app));
        Assert.Contains(Kayitlar.Liste(app, "islem_kaydi"), r => (r.Kayit.Metin("tablo"), r.Kayit.Tam("kayit_id")) == ("cari", cari));
    }
}
