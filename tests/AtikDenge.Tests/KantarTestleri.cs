/*
 * Drives weighbridge slips through app.Kaydet the way the kantar page does and checks the figures
 * derived from them: net, tare, deduction, accepted weight, amount, stock and account balance. A
 * slip is saved either as a first weighing completed by a later save, or as one save carrying both
 * weights. IlkTartim, Ikinci and TekTartim differ only in the weights and status they send, and
 * item records from Kalem go with them as the save's third argument. The expected figures assume
 * the demo contract for 15 01 01 with Matbaa, and most tests read stock and balance first and
 * compare differences.
 */
using CY.Veri;
using Xunit;

namespace AtikDenge.Tests;

/// <summary>Weighbridge acceptance (tartim) through app.Kaydet, as the kantar page saves it.</summary>
public class KantarTestleri
{
    private const string Matbaa = "Körfez Ambalaj ve Matbaa Ltd. Şti.";

    /// <summary>A first weighing as the kantar page writes it, with one item.</summary>
    private static long IlkTartim(Uygulama app, long cari, decimal ilk, Kayit kalem, Kayit? ek = null)
    {
        var t = new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = cari, ["plaka"] = "41 KA 356", ["ilk_tartim_kg"] = ilk, ["ilk_tartim_zamani"] = Tr.Simdi(),
            ["tartim_kaynagi"] = "indikator", ["durum"] = "ilk_tartim_alindi", ["sabit_dara_kullan"] = 0,
        };
        // Fields from ek overwrite the defaults, so a caller can add or replace any field.
        foreach (var (a, d) in ek ?? new Kayit()) t[a] = d;
        return app.Kaydet("tartim", t, null, new[] { kalem });
    }

    /// <summary>
    /// Holds only second-weighing fields, so the completing save leaves the stored first weighing
    /// untouched.
    /// </summary>
    private static Kayit Ikinci(decimal kg) => new() { ["ikinci_tartim_kg"] = kg, ["ikinci_tartim_zamani"] = Tr.Simdi(), ["durum"] = "tamamlandi" };

    /// <summary>
    /// Default item is code 15 01 01 in area A2 as bulk; share fields are added only by the tests
    /// that need them.
    /// </summary>
    private static Kayit Kalem(Uygulama app, string kod = "15 01 01", string alan = "A2")
        => new() { ["atik_kodu_id"] = Ortam.Kod(app, kod), ["depo_alani_id"] = Ortam.Alan(app, alan), ["ambalaj_tipi"] = "dokme" };

    [Fact]
    public void Ikinci_tartim_yalnizca_kendi_alanlariyla_fisi_tamamlar()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, Matbaa), atik = Ortam.Kod(app, "15 01 01"), a2 = Ortam.Alan(app, "A2");
        decimal stok = Atd.Stok(app, atik, null, a2), bakiye = Atd.CariBakiye(app, cari);
        // The weighbridge operator saves the slip; the posting it makes is written although the
        // operator may not write account movements by hand.
        Assert.True(app.Kimlik.GirisYap("kantar@demo.local", "Demo1234"));
        // Logged in as the weighbridge user, a hand-written account movement is refused for lack
        // of permission.
        Assert.Contains("yetkiniz yok", Assert.Throws<Hata>(() => app.Kaydet("cari_hareket", new Kayit { ["cari_id"] = cari, ["tur"] = "tahsilat", ["tutar"] = 1 })).Message);
        long id = IlkTartim(app, cari, 15000, Kalem(app));
        Assert.Equal("ilk_tartim_alindi", app.Bul("tartim", id)!.Metin("durum"));
        // An open slip has not moved stock yet; the stock change appears only on completion.
        Assert.Equal(stok, Atd.Stok(app, atik, null, a2));

        // The stored items are passed back with the second save so they stay attached to the slip.
        app.Kaydet("tartim", Ikinci(11000), id, app.Kalemler("tartim", id));

        var t = app.Bul("tartim", id)!;
        var k = app.Kalemler("tartim", id)[0];
        Assert.Equal("tamamlandi", t.Metin("durum"));
        // Net is 15000 minus 11000, and the second weight is stored as dara_kg.
        Assert.Equal(4000m, t.Ondalik("net_kg"));
        Assert.Equal(11000m, t.Ondalik("dara_kg"));
        Assert.Equal(Tr.Bugun(), t.Metin("tarih"));
        Assert.StartsWith("KF-", t.Metin("fis_no"));
        // Contract 15 01 01: 2 % deduction, 3100 per tonne.
        Assert.Equal(80m, k.Ondalik("kesinti_kg"));
        Assert.Equal(3920m, k.Ondalik("kabul_kg"));
        Assert.Equal(12152m, t.Ondalik("toplam_tutar"));
        // Stock grows by the accepted weight, not by the net.
        Assert.Equal(stok + 3920m, Atd.Stok(app, atik, null, a2));
        // The stock movement carries the slip number so the two can be traced to each other.
        Assert.Equal(t.Metin("fis_no"), app.Db.DegerMetin("SELECT `kaynak_belge_no` FROM `stok_hareket` WHERE `tartim_id` = ?", id));
        // The amount is posted to the account and lowers its balance by 12152.
        Assert.Equal(bakiye - 12152m, Atd.CariBakiye(app, cari));
    }

    [Fact]
    public void Kalem_paylari_yuzdeyle_ve_kgla_dagitilir()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, Matbaa);
        // Local builder that sets either a percentage share or a kg share on a default item.
        Kayit Pay(string kod, string alan, object? oran, object? kg) { var k = Kalem(app, kod, alan); k["pay_orani"] = oran; k["brut_pay_kg"] = kg; return k; }

        // Net 1001 split 33.33/33.33/33.34 %: the first two shares round to 334 and the last takes
        // the remainder, 1001 minus 668 = 333, so the shares add up to the net.
        long id = TekTartim(app, cari, 1001, [Pay("15 01 01", "A2", 33.33m, null), Pay("15 01 02", "P1", 33.33m, null), Pay("15 01 06", "A1", 33.34m, null)]);
        Assert.Equal([334m, 334m, 333m], app.Kalemler("tartim", id).Select(k => k.Ondalik("brut_pay_kg")));

        // One item fixes 600 kg, and the item left blank receives the remaining 400.
        id = TekTartim(app, cari, 1000, [Pay("15 01 01", "A2", null, 600), Pay("15 01 02", "P1", null, null)]);
        Assert.Equal([600m, 400m], app.Kalemler("tartim", id).Select(k => k.Ondalik("brut_pay_kg")));
    }

    /// <summary>A completed weighing in one save (two weights), as the demo and the self-tests save it.</summary>
    private static long TekTartim(Uygulama app, long cari, decimal net, Kayit[] kalemler, Kayit? ek = null)
    {
        // Gross is 9000 plus net and tare is 9000, so the net equals the argument; a net of 0
        // gives two equal weights.
        var t = new Kayit { ["yon"] = "giris", ["cari_id"] = cari, ["plaka"] = "41 KA 356", ["ilk_tartim_kg"] = 9000 + net, ["ikinci_tartim_kg"] = 9000, ["durum"] = "tamamlandi" };
        foreach (var (a, d) in ek ?? new Kayit()) t[a] = d;
        return app.Kaydet("tartim", t, null, kalemler);
    }

    [Fact]
    public void Hatali_paylar_ve_sifir_net_reddedilir()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, Matbaa);
        Kayit Pay(object? oran, object? kg) { var k = Kalem(app); k["pay_orani"] = oran; k["brut_pay_kg"] = kg; return k; }
        // Slip count before the refused saves, compared again at the end.
        long once = app.Db.DegerTam("SELECT COUNT(*) FROM `tartim`");

        // Percentages of 50 and 40 total 90, not 100.
        Assert.Contains("%100", Assert.Throws<Hata>(() => TekTartim(app, cari, 1000, [Pay(50m, null), Pay(40m, null)])).Message);
        // Two items have no share at all, but only one item may be left to take the remainder.
        Assert.Contains("en fazla bir kalem", Assert.Throws<Hata>(() => TekTartim(app, cari, 1000, [Pay(null, null), Pay(null, null), Pay(null, 100)])).Message);
        // A 1200 kg share is larger than the 1000 kg net.
        Assert.Contains("aşıyor", Assert.Throws<Hata>(() => TekTartim(app, cari, 1000, [Pay(null, 1200), Pay(null, null)])).Message);
        // Two fixed shares of 300 kg total 600, which differs from the 1000 kg net.
        Assert.Contains("farklı", Assert.Throws<Hata>(() => TekTartim(app, cari, 1000, [Pay(null, 300), Pay(null, 300)])).Message);
        // Equal weights give a zero net, which is refused.
        Assert.Contains("sıfır", Assert.Throws<Hata>(() => TekTartim(app, cari, 0, [Pay(null, null)])).Message);
        // Every refused save is rolled back whole.
        Assert.Equal(once, app.Db.DegerTam("SELECT COUNT(*) FROM `tartim`"));
    }

    [Fact]
    public void Sabit_dara_tek_tartimda_tamamlanir_eski_darada_reddedilir()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, "Gebze Otomotiv Yan Sanayi A.Ş.");
        // Vehicle 118 passes with its stored tare, while vehicle 305's stored tare is refused as
        // older than the allowed number of days.
        long kanca = app.Db.DegerTam("SELECT `id` FROM `arac` WHERE `plaka` = '41 KDG 118'");
        long eski = app.Db.DegerTam("SELECT `id` FROM `arac` WHERE `plaka` = '41 KDG 305'");
        Kayit Sabit(long arac) => new()
        {
            ["yon"] = "giris", ["cari_id"] = cari, ["arac_id"] = arac, ["ilk_tartim_kg"] = 15000, ["durum"] = "tamamlandi",
            ["sabit_dara_kullan"] = 1, ["ikinci_tartim_zamani"] = Tr.Simdi(),
        };
        // Only one weight is sent: with sabit_dara_kullan set, the vehicle's stored tare completes
        // the slip in a single save.
        long id = app.Kaydet("tartim", Sabit(kanca), null, new[] { Kalem(app, "15 01 02", "P1") });
        var t = app.Bul("tartim", id)!;
        Assert.Equal(11850m, t.Ondalik("dara_kg"));
        // 15000 gross minus the 11850 stored tare gives 3150 net.
        Assert.Equal(3150m, t.Ondalik("net_kg"));

        Assert.Contains("günden eski", Assert.Throws<Hata>(() => app.Kaydet("tartim", Sabit(eski), null, new[] { Kalem(app, "15 01 02", "P1") })).Message);
        // The validity is a setting: with a longer one the same vehicle passes.
        app.AyarYaz("dara_gecerlilik_gun", "365");
        app.Kaydet("tartim", Sabit(eski), null, new[] { Kalem(app, "15 01 02", "P1") });
    }

    [Fact]
    public void Reddedilen_yuk_stok_ve_cari_olusturmaz_uatf_gerekmez()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, "Dilovası Boya ve Kimya San. A.Ş.");
        // A hazardous load is left at its first weighing, then rejected without a second weight.
        long id = IlkTartim(app, cari, 9000, Kalem(app, "15 01 10*", "C1"));
        app.Kaydet("tartim", new Kayit { ["durum"] = "reddedildi", ["red_nedeni"] = "Yoğun yabancı madde" }, id);

        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `tartim_id` = ?", id));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `cari_hareket` WHERE `tartim_id` = ?", id));
        // The rejected item is set to uatf_gerekmez for reconciliation.
        Assert.Equal("uatf_gerekmez", app.Kalemler("tartim", id)[0].Metin("mutabakat_durum"));
    }

    [Fact]
    public void Tamamlanan_fisi_kantarci_duzeltemez_yonetici_duzeltir()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, Matbaa), atik = Ortam.Kod(app, "15 01 01"), a2 = Ortam.Alan(app, "A2");
        // A completed slip with net 4000, which gives 3920 accepted and 12152 posted as in the
        // first test; stock and balance are read after it.
        long id = TekTartim(app, cari, 4000, [Kalem(app)]);
        decimal stok = Atd.Stok(app, atik, null, a2), bakiye = Atd.CariBakiye(app, cari);

        Assert.True(app.Kimlik.GirisYap("kantar@demo.local", "Demo1234"));
        // The weighbridge user may not change a completed slip, and the refusal names the manager
        // role.
        Assert.Contains("yönetici", Assert.Throws<Hata>(() => app.Kaydet("tartim", new Kayit { ["ikinci_tartim_kg"] = 8000 }, id)).Message);
        // After logout the app acts as manager, so the same change goes through.
        app.Kimlik.Cikis();

        // Net 4000 → 5000: accepted 4900 (2 %) instead of 3920, amount 15190 instead of 12152.
        app.Kaydet("tartim", new Kayit { ["ikinci_tartim_kg"] = 8000 }, id);
        var t = app.Bul("tartim", id)!;
        Assert.Equal(1, t.Tam("duzeltildi"));
        Assert.Equal(5000m, t.Ondalik("net_kg"));
        // The accepted weight moves from 3920 to 4900, so stock rises by the 980 difference.
        Assert.Equal(stok + 980m, Atd.Stok(app, atik, null, a2));
        // The amount moves from 12152 to 15190, so the balance falls by a further 3038.
        Assert.Equal(bakiye - 3038m, Atd.CariBakiye(app, cari));
        // Still one account movement: the correction replaces the posting instead of adding a
        // second one.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `cari_hareket` WHERE `tartim_id` = ?", id));
    }

    [Fact]
    public void Tesise_ulasan_seferin_fisi_seferi_tamamlar_ve_ucretini_yazar()
    {
        using var app = Ortam.DemoAc();
        // The demo trip that has reached the plant; its stored fee is compared below.
        var sefer = app.Db.Satir("SELECT * FROM `sefer` WHERE `durum` = 'tesise_ulasti'")!;
        var kalem = Kalem(app, "13 02 05*", "T1");
        kalem["uatf_no"] = "TEST-SEFER-1";
        // The slip is linked to the trip through ek, and completing the slip is what completes the
        // trip.
        long id = TekTartim(app, sefer.Tam("cari_id"), 2000, [kalem], new Kayit { ["sefer_id"] = sefer.Id });

        Assert.Equal("tamamlandi", app.Bul("tartim", id)!.Metin("durum"));
        Assert.Equal("tamamlandi", app.Bul("sefer", sefer.Id)!.Metin("durum"));
        var ucret = app.Db.Satir("SELECT * FROM `cari_hareket` WHERE `sefer_id` = ? AND `kaynak_tur` = 'sefer'", sefer.Id)!;
        Assert.Equal("sefer_tahakkuk", ucret.Metin("tur"));
        // The trip fee is posted as a separate trip-sourced debit equal to the fee stored on the
        // trip.
        Assert.Equal(sefer.Ondalik("sefer_ucreti"), ucret.Ondalik("borc"));
    }
}
