/*
 * Checks e-UATF form records and the monthly declaration period on demo copies. For forms, it
 * covers how a saved form finds its producer, converts its quantity and matches a weighbridge
 * item. For periods, it covers how a period is drafted, counted, locked and unlocked, and by whom.
 * The match state is kept on both the form and the slip item, and the tests check that a change on
 * one side updates the other. Locking is a status sequence from taslak to kontrol_edildi to
 * kilitlendi, and the tests walk it in that order because skipping a step is refused.
 */
using CY.Veri;
using Xunit;

namespace AtikDenge.Tests;

/// <summary>e-UATF reconciliation and the monthly mass-balance period with its lock.</summary>
public class MutabakatTestleri
{
    private const string Boya = "Dilovası Boya ve Kimya San. A.Ş.";

    [Fact]
    public void Uatf_ureticiyi_vergi_nosundan_bulur_adedi_kga_cevirir()
    {
        using var app = Ortam.DemoAc();
        // The producer is resolved from the account's tax number, so only uretici_vkn is sent.
        var boya = app.Bul("cari", Ortam.Cari(app, Boya))!;
        long id = app.Kaydet("uatf_kayit", new Kayit
        {
            ["uatf_no"] = "TEST-ADET-1", ["duzenleme_zamani"] = Tr.Simdi(), ["uretici_vkn"] = boya.Metin("vkn_tckn"),
            ["atik_kodu_id"] = Ortam.Kod(app, "16 06 01*"), ["beyan_miktar"] = 10, ["birim"] = "adet",
        });
        var u = app.Bul("uatf_kayit", id)!;
        Assert.Equal(boya.Id, u.Tam("uretici_cari_id"));
        // 10 declared pieces come back as 150 kg.
        Assert.Equal(150m, u.Ondalik("beyan_kg"));
        // No slip item matches this new form, so it starts as tartim_yok.
        Assert.Equal("tartim_yok", u.Metin("mutabakat_durum"));
    }

    [Fact]
    public void Iptal_edilen_ya_da_silinen_form_eslesmesini_birakir_kalem_yeniden_hesaplanir()
    {
        using var app = Ortam.DemoAc();
        // Needs at least two matched forms in the demo: one is cancelled and the other deleted.
        var eslesen = app.Db.Satirlar("SELECT * FROM `uatf_kayit` WHERE `mutabakat_durum` = 'eslesti' ORDER BY `id` LIMIT 2");
        var (iptal, silinen) = (eslesen[0], eslesen[1]);
        Assert.Equal("eslesti", app.Bul("tartim_kalem", iptal.Tam("eslesen_tartim_kalem_id"))!.Metin("mutabakat_durum"));

        // Only motat_durum is sent; the reconciliation state and both links follow from it.
        app.Kaydet("uatf_kayit", new Kayit { ["motat_durum"] = "iptal" }, iptal.Id);
        var u = app.Bul("uatf_kayit", iptal.Id)!;
        Assert.Equal("iptal", u.Metin("mutabakat_durum"));
        Assert.True(u.Bos("eslesen_tartim_kalem_id") && u.Bos("eslesen_tartim_id"));
        // The freed item falls back to bekliyor; its id is read from the row fetched before the
        // cancel, since the form's link is now empty.
        Assert.Equal("bekliyor", app.Bul("tartim_kalem", iptal.Tam("eslesen_tartim_kalem_id"))!.Metin("mutabakat_durum"));

        app.Sil("uatf_kayit", silinen.Id);
        // Deleting a form frees its matched item in the same way.
        Assert.Equal("bekliyor", app.Bul("tartim_kalem", silinen.Tam("eslesen_tartim_kalem_id"))!.Metin("mutabakat_durum"));
    }

    [Fact]
    public void Uatf_adayi_tek_uyan_kalemi_onerir_iki_uyanda_onermez()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, Boya), atik = Ortam.Kod(app, "15 01 01");
        // Each call saves a new completed incoming slip of net 2000 with one 15 01 01 item in A2,
        // adding one more candidate.
        long Tartim() => app.Kaydet("tartim", new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = cari, ["plaka"] = "41 TST 77", ["ilk_tartim_kg"] = 11000, ["ikinci_tartim_kg"] = 9000, ["durum"] = "tamamlandi",
        }, null, new[] { new Kayit { ["atik_kodu_id"] = atik, ["depo_alani_id"] = Ortam.Alan(app, "A2") } });
        // A plate in lower case without the inner space still has to match 41 TST 77.
        var form = new Kayit { ["atik_kodu_id"] = atik, ["plaka"] = "41 tst77", ["duzenleme_zamani"] = Tr.Simdi(), ["uretici_cari_id"] = cari };

        long id = Tartim();
        // With a single matching item, that item is the candidate.
        Assert.Equal(app.Kalemler("tartim", id)[0].Id, Atd.UatfAday(app, form)?.Id);
        Tartim();
        // A second identical slip makes the match ambiguous, so no candidate is offered.
        Assert.Null(Atd.UatfAday(app, form));
    }

    /// <summary>
    /// Period row for the year and month of ay; the null-forgiving operator assumes the demo holds
    /// one.
    /// </summary>
    private static Kayit Donem(Uygulama app, DateTime ay) => app.Db.Satir("SELECT * FROM `beyan_donem` WHERE `yil` = ? AND `ay` = ?", ay.Year, ay.Month)!;

    [Fact]
    public void Beyan_gecen_ayi_taslak_hazirlar_ayni_aya_ikinci_donem_reddedilir()
    {
        using var app = Ortam.DemoAc();
        var gecen = Atd.GecenAyBasi();
        // The demo already holds last month's period, so it is deleted to let BeyanKaydet create
        // it again.
        app.Sil("beyan_donem", Donem(app, gecen).Id);

        long id = Atd.BeyanKaydet(app, gecen.Year, gecen.Month);
        var d = app.Bul("beyan_donem", id)!;
        Assert.Equal("taslak", d.Metin("durum"));
        Assert.Equal("KD-" + gecen.ToString("yyyy-MM"), d.Metin("donem_no"));
        Assert.Equal(Atd.DonemAralik(gecen.Year, gecen.Month), (d.Metin("baslangic"), d.Metin("bitis")));
        // One period item for each mass-balance row over the period's dates.
        Assert.Equal(Atd.KutleDenge(app, d.Metin("baslangic"), d.Metin("bitis")).Count, app.Kalemler("beyan_donem", id).Count);
        // Calling again for the same month returns the same draft id instead of creating another.
        Assert.Equal(id, Atd.BeyanKaydet(app, gecen.Year, gecen.Month));

        // A direct save for a year and month that already exist is refused.
        Assert.Contains("zaten kayıtlı", Assert.Throws<Hata>(() => app.Kaydet("beyan_donem", new Kayit { ["yil"] = gecen.Year, ["ay"] = gecen.Month })).Message);
    }

    [Fact]
    public void Kilit_sayim_farkini_yazar_hareketleri_kilitler_kilitli_doneme_kayit_reddedilir()
    {
        using var app = Ortam.DemoAc();
        var gecen = Atd.GecenAyBasi();
        var d = Donem(app, gecen);
        // Movements are dated with a time, so the period end gets 23:59:59 to include its last day
        // in range queries.
        string bas = d.Metin("baslangic"), bitZ = d.Metin("bitis") + " 23:59:59";

        // Set back to taslak first, so the walk through the statuses starts from a known point.
        app.Kaydet("beyan_donem", new Kayit { ["durum"] = "taslak" }, d.Id);
        // A jump from taslak to kilitlendi is refused; kontrol_edildi must come first.
        Assert.Contains("Kontrol edildi", Assert.Throws<Hata>(() => app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kilitlendi" }, d.Id)).Message);
        app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kontrol_edildi" }, d.Id);

        var kalemler = app.Kalemler("beyan_donem", d.Id);
        // Any item holding more than 1000 kg at period end; its counted weight is set 100 kg
        // higher.
        var sayilan = kalemler.First(k => k.Ondalik("donem_sonu_kg") > 1000);
        sayilan["sayim_kg"] = sayilan.Ondalik("donem_sonu_kg") + 100;
        // An empty header saved with the edited items is enough to store the count and compute
        // fark_kg.
        app.Kaydet("beyan_donem", new Kayit(), d.Id, kalemler);
        Assert.Equal(100m, app.Bul("beyan_donem_kalem", sayilan.Id)!.Ondalik("fark_kg"));

        app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kilitlendi" }, d.Id);
        // Locking turns the 100 kg count difference into a sayim_duzeltme entry that carries the
        // period number.
        var duzeltme = app.Db.Satir("SELECT * FROM `stok_hareket` WHERE `kaynak_tur` = 'sayim_duzeltme' AND `kaynak_belge_no` = ?", d.Metin("donem_no"))!;
        Assert.Equal(100m, duzeltme.Ondalik("giris_kg"));
        // Dated at the last second of the period so it falls inside it.
        Assert.Equal(bitZ, duzeltme.Metin("tarih"));
        // No movement within the period is left unlocked.
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `tarih` >= ? AND `tarih` <= ? AND `kilitli` = 0", bas, bitZ));

        string gun = d.Metin("bitis");
        // A manual movement dated on the period's last day is refused.
        Assert.Contains("kilitli", Assert.Throws<Hata>(() => app.Kaydet("stok_hareket", new Kayit
        {
            ["tarih"] = gun + " 10:00:00", ["kaynak_tur"] = "acilis", ["atik_kodu_id"] = Ortam.Kod(app, "15 01 06"), ["depo_alani_id"] = Ortam.Alan(app, "A1"), ["giris_kg"] = 5,
        })).Message);
        // A weighing whose first-weighing time falls in the locked period is refused too.
        Assert.Contains("kilitli", Assert.Throws<Hata>(() => app.Kaydet("tartim", new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = Ortam.Cari(app, Boya), ["ilk_tartim_kg"] = 10000, ["ilk_tartim_zamani"] = gun + " 09:00:00", ["durum"] = "ilk_tartim_alindi",
        }, null, new[] { new Kayit { ["atik_kodu_id"] = Ortam.Kod(app, "15 01 01") } })).Message);
    }

    [Fact]
    public void Kilidi_yalnizca_yonetici_yeni_gerekceyle_acar_kilitli_donem_silinmez_hesaplanmaz()
    {
        using var app = Ortam.DemoAc();
        // The demo holds a locked period that already has count corrections written.
        var d = app.Db.Satir("SELECT * FROM `beyan_donem` WHERE `durum` = 'kilitlendi'")!;
        string no = d.Metin("donem_no");
        Assert.True(app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `kaynak_tur` = 'sayim_duzeltme' AND `kaynak_belge_no` = ?", no) > 0);

        Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("beyan_donem", d.Id)).Message);
        // BeyanKaydet refuses to recompute a locked period.
        Assert.Contains("yeniden hesaplanamaz", Assert.Throws<Hata>(() => Atd.BeyanKaydet(app, (int)d.Tam("yil"), (int)d.Tam("ay"))).Message);

        Assert.True(app.Kimlik.GirisYap("cevre@demo.local", "Demo1234"));
        // The cevre user may not unlock, even with a reason.
        Assert.Contains("yönetici", Assert.Throws<Hata>(() => app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kontrol_edildi", ["kilit_acma_gerekcesi"] = "Sayım hatası" }, d.Id)).Message);
        app.Kimlik.Cikis();
        // The manager is refused without a reason.
        Assert.Contains("gerekçe", Assert.Throws<Hata>(() => app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kontrol_edildi" }, d.Id)).Message);

        app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kontrol_edildi", ["kilit_acma_gerekcesi"] = "Sayım hatası" }, d.Id);
        // Unlocking removes the period's count corrections and clears every kilitli flag in the
        // table.
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `kaynak_tur` = 'sayim_duzeltme' AND `kaynak_belge_no` = ?", no));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `kilitli` = 1"));
        // The reason text is written to islem_kaydi under this table.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `islem_kaydi` WHERE `tablo` = 'beyan_donem' AND `aciklama` LIKE '%Sayım hatası%'"));

        // Locked again, a second unlock needs a reason other than the first one.
        app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kilitlendi" }, d.Id);
        // The attempt here sends no reason at all.
        Assert.Contains("gerekçe", Assert.Throws<Hata>(() => app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kontrol_edildi" }, d.Id)).Message);
    }
}
