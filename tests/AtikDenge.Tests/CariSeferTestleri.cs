/*
 * Checks account movements, trip planning and master-data rules on a fresh copy of the demo
 * database per test. Each test saves records through app.Kaydet and app.Sil, then either reads the
 * stored row back or matches the text of the Hata the save throws. Hareket and Plan only assemble
 * field sets; the rules run inside the save. Several tests change state part way through, such as
 * expiring a document or logging in as another user, and later steps rely on that, so the order of
 * steps matters.
 */
using CY.Veri;
using Xunit;

namespace AtikDenge.Tests;

/// <summary>Client accounts, trips and master-data rules.</summary>
public class CariSeferTestleri
{
    /// <summary>
    /// Account title looked up through Ortam.Cari; it must match a demo row's unvan exactly.
    /// </summary>
    private const string Matbaa = "Körfez Ambalaj ve Matbaa Ltd. Şti.";

    /// <summary>
    /// Sends only date, account, type and amount; borc, alacak and kaynak_tur are left for the save
    /// to fill, which is what the assertions check.
    /// </summary>
    private static long Hareket(Uygulama app, long cari, string tur, decimal tutar)
        => app.Kaydet("cari_hareket", new Kayit { ["tarih"] = Tr.Bugun(), ["cari_id"] = cari, ["tur"] = tur, ["tutar"] = tutar });

    [Fact]
    public void Elle_tahsilat_alacak_odeme_borc_yazar_bakiye_izler()
    {
        using var app = Ortam.DemoAc();
        long cari = Ortam.Cari(app, Matbaa);
        // Read before any new movement, so later checks compare differences rather than absolute
        // balances that depend on the demo data.
        decimal bakiye = Atd.CariBakiye(app, cari);
        var t = app.Bul("cari_hareket", Hareket(app, cari, "tahsilat", 1000))!;
        // A collection of 1000 is stored wholly in alacak and marked as a manual entry.
        Assert.Equal((0m, 1000m, "elle"), (t.Ondalik("borc"), t.Ondalik("alacak"), t.Metin("kaynak_tur")));
        var o = app.Bul("cari_hareket", Hareket(app, cari, "odeme", 400))!;
        Assert.Equal((400m, 0m), (o.Ondalik("borc"), o.Ondalik("alacak")));
        // The balance follows borc minus alacak: the 1000 collection lowers it by 1000 and the 400
        // payment raises it by 400, so the net change is minus 600.
        Assert.Equal(bakiye - 600m, Atd.CariBakiye(app, cari));
        // A manual line may be deleted.
        app.Sil("cari_hareket", o.Id);
        // With the payment gone only the collection remains, so the balance ends 1000 below the
        // start.
        Assert.Equal(bakiye - 1000m, Atd.CariBakiye(app, cari));
    }

    [Fact]
    public void Gider_pusulasi_ve_tckn_kurallari()
    {
        using var app = Ortam.DemoAc();
        // The same movement type is refused for the company account but accepted for the person
        // account on the next line, so the rule turns on the account.
        Assert.Contains("Gider pusulası", Assert.Throws<Hata>(() => Hareket(app, Ortam.Cari(app, Matbaa), "gider_pusulasi", 100)).Message);
        Hareket(app, Ortam.Cari(app, "Mehmet Arslan"), "gider_pusulasi", 100);

        // Both account types run the identity-number check; this number fails it for each, while
        // the different number on the next save passes.
        foreach (var tur in new[] { "kayitli_toplayici", "bireysel" })
            Assert.Contains("TCKN", Assert.Throws<Hata>(() => app.Kaydet("cari", new Kayit { ["unvan"] = "Test", ["tur"] = tur, ["vkn_tckn"] = "12345678901" })).Message);
        app.Kaydet("cari", new Kayit { ["unvan"] = "Test", ["tur"] = "bireysel", ["vkn_tckn"] = "10000000146" });
    }

    [Fact]
    public void Kantar_ve_sefer_tahakkuku_elle_degistirilemez_silinemez()
    {
        using var app = Ortam.DemoAc();
        // Relies on the demo holding at least one movement of each source kind; the single row
        // fetched is used for both the edit and the delete attempt.
        foreach (var kaynak in new[] { "tartim", "sefer" })
        {
            var h = app.Db.Satir("SELECT * FROM `cari_hareket` WHERE `kaynak_tur` = ? LIMIT 1", kaynak)!;
            // Changing only the amount by one is enough to be refused.
            Assert.Contains("elle değiştirilemez", Assert.Throws<Hata>(() => app.Kaydet("cari_hareket", new Kayit { ["tutar"] = h.Ondalik("tutar") + 1 }, h.Id)).Message);
            Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("cari_hareket", h.Id)).Message);
            // The note and the transfer flag may still change.
            app.Kaydet("cari_hareket", new Kayit { ["aciklama"] = "not", ["muhasebeye_aktarildi"] = 1 }, h.Id);
        }
    }

    /// <summary>
    /// Builds a planned trip for one fixed account, with the vehicle picked by plate and the driver
    /// optional, so vehicle rules can be checked apart from driver rules.
    /// </summary>
    private static Kayit Plan(Uygulama app, string plaka, string kod, decimal kg, long? sofor = null) => new()
    {
        ["cari_id"] = Ortam.Cari(app, "Dilovası Boya ve Kimya San. A.Ş."), ["durum"] = "planlandi", ["planlanan_tarih"] = Tr.TarihEkle(Tr.Bugun(), 2),
        ["arac_id"] = app.Db.DegerTam("SELECT `id` FROM `arac` WHERE `plaka` = ?", plaka), ["atik_kodu_id"] = Ortam.Kod(app, kod),
        ["tahmini_kg"] = kg, ["sofor_id"] = sofor,
    };

    [Fact]
    public void Sefer_plani_arac_ve_sofor_belgelerini_kapasiteyi_denetler_ucreti_sozlesmeden_alir()
    {
        using var app = Ortam.DemoAc();
        long ali = app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `eposta` = 'sofor@demo.local'");
        // Vehicle 118 is refused for a hazardous code because of its licence; vehicle 210 is used
        // from here on.
        Assert.Contains("tehlikeli atık taşıma lisanslı değil", Assert.Throws<Hata>(() => app.Kaydet("sefer", Plan(app, "41 KDG 118", "15 01 10*", 1000))).Message);
        // 9500 kg on vehicle 210 trips the capacity check, while 1000 kg on the next save passes.
        Assert.Contains("kapasitesini", Assert.Throws<Hata>(() => app.Kaydet("sefer", Plan(app, "41 KDG 210", "15 01 10*", 9500))).Message);

        long id = app.Kaydet("sefer", Plan(app, "41 KDG 210", "15 01 10*", 1000, ali));
        // The plan sends no fee, so the stored 2500 is filled in by the save.
        Assert.Equal(2500m, app.Bul("sefer", id)!.Ondalik("sefer_ucreti"));

        long psiko = app.Db.DegerTam("SELECT `id` FROM `belge` WHERE `surucu_id` = ? AND `tur` = 'psikoteknik'", ali);
        app.Kaydet("belge", new Kayit { ["bitis"] = Tr.TarihEkle(Tr.Bugun(), -1) }, psiko);
        // Expiring the driver's psikoteknik document now blocks the same plan that passed above.
        Assert.Contains("psikoteknik", Assert.Throws<Hata>(() => app.Kaydet("sefer", Plan(app, "41 KDG 210", "15 01 10*", 1000, ali))).Message);

        long adr = app.Db.DegerTam("SELECT `id` FROM `belge` WHERE `arac_id` = (SELECT `id` FROM `arac` WHERE `plaka` = '41 KDG 210') AND `tur` = 'trafik_sigortasi'");
        app.Kaydet("belge", new Kayit { ["bitis"] = Tr.TarihEkle(Tr.Bugun(), -1) }, adr);
        // This plan has no driver, so the refusal comes from the vehicle's expired document.
        Assert.Contains("süresi dolmuş", Assert.Throws<Hata>(() => app.Kaydet("sefer", Plan(app, "41 KDG 210", "15 01 10*", 1000))).Message);

        // Giving vehicle 118 a hazardous licence clears the licence check, which leaves the ADR
        // flag as the cause of the refusal.
        app.Kaydet("arac", new Kayit { ["lisans_turu"] = "tehlikeli", ["adr_uygun"] = 0 }, app.Db.DegerTam("SELECT `id` FROM `arac` WHERE `plaka` = '41 KDG 118'"));
        Assert.Contains("ADR", Assert.Throws<Hata>(() => app.Kaydet("sefer", Plan(app, "41 KDG 118", "15 01 10*", 1000))).Message);
    }

    [Fact]
    public void Portal_talebi_kendi_carisine_baglanir_sofor_yalnizca_ilerleme_yazar()
    {
        using var app = Ortam.DemoAc();
        Assert.True(app.Kimlik.GirisYap("portal@demo.local", "Demo1234"));
        // Sent by the portal user with another firm's account, planlandi status and a fee; the
        // assertions show the save overrides all three.
        long talep = app.Kaydet("sefer", new Kayit { ["cari_id"] = Ortam.Cari(app, Matbaa), ["durum"] = "planlandi", ["atik_kodu_id"] = Ortam.Kod(app, "15 01 02"), ["sefer_ucreti"] = 1 });
        var s = app.Bul("sefer", talep)!;
        // The account becomes the portal user's own, the status is forced to talep and the channel
        // is recorded as portal.
        Assert.Equal((Ortam.Cari(app, "Gebze Otomotiv Yan Sanayi A.Ş."), "talep", "portal"), (s.Tam("cari_id"), s.Metin("durum"), s.Metin("talep_kanali")));
        // The fee sent by the portal user is not kept.
        Assert.True(s.Bos("sefer_ucreti"));

        Assert.True(app.Kimlik.GirisYap("sofor@demo.local", "Demo1234"));
        // The driver's own planned trip with the lowest id; its values from before the save are
        // kept in plan for comparison.
        var plan = app.Db.Satir("SELECT * FROM `sefer` WHERE `durum` = 'planlandi' AND `sofor_id` = ? ORDER BY `id` LIMIT 1", app.Kimlik.KullaniciId)!;
        // Only durum is expected to change; the other three fields are sent to show they are
        // dropped without an error.
        app.Kaydet("sefer", new Kayit { ["durum"] = "yolda", ["tahmini_kg"] = 99, ["arac_id"] = 1, ["planlanan_tarih"] = "2030-01-01" }, plan.Id);
        var sonra = app.Bul("sefer", plan.Id)!;
        Assert.Equal("yolda", sonra.Metin("durum"));
        Assert.Equal((plan.Ondalik("tahmini_kg"), plan.Tam("arac_id"), plan.Metin("planlanan_tarih")), (sonra.Ondalik("tahmini_kg"), sonra.Tam("arac_id"), sonra.Metin("planlanan_tarih")));
        // A jump straight to tamamlandi is neither refused nor applied: the status stays yolda.
        app.Kaydet("sefer", new Kayit { ["durum"] = "tamamlandi" }, plan.Id);
        Assert.Equal("yolda", app.Bul("sefer", plan.Id)!.Metin("durum"));
    }

    [Fact]
    public void Yalnizca_talep_ve_iptal_sefer_silinir_fise_bagli_olan_silinmez()
    {
        using var app = Ortam.DemoAc();
        long plan = app.Db.DegerTam("SELECT `id` FROM `sefer` WHERE `durum` = 'planlandi' LIMIT 1");
        // A planned trip cannot be deleted, while the iptal trip on the next line can.
        Assert.Contains("Yalnızca", Assert.Throws<Hata>(() => app.Sil("sefer", plan)).Message);
        app.Sil("sefer", app.Db.DegerTam("SELECT `id` FROM `sefer` WHERE `durum` = 'iptal' LIMIT 1"));

        // Needs at least two talep trips in the demo: the first is deleted freely, the second is
        // tied to a slip before the delete attempt.
        var talepler = app.Db.KolonTam("SELECT `id` FROM `sefer` WHERE `durum` = 'talep' ORDER BY `id`");
        app.Sil("sefer", talepler[0]);
        // An open first weighing linked to the trip is enough to block deleting it.
        app.Kaydet("tartim", new Kayit { ["yon"] = "giris", ["sefer_id"] = talepler[1], ["ilk_tartim_kg"] = 12000, ["durum"] = "ilk_tartim_alindi" },
            null, new[] { new Kayit { ["atik_kodu_id"] = Ortam.Kod(app, "15 01 02") } });
        Assert.Contains("Kantar fişine bağlı", Assert.Throws<Hata>(() => app.Sil("sefer", talepler[1])).Message);
    }

    [Fact]
    public void Ana_veri_kurallari_bicimler_ve_temizler()
    {
        using var app = Ortam.DemoAc();
        // A code typed without spaces is regrouped, and the trailing star sets tehlikeli_mi to 1.
        var kod = app.Bul("atik_kodu", app.Kaydet("atik_kodu", new Kayit { ["kod"] = "150199*", ["ad"] = "Test" }))!;
        Assert.Equal(("15 01 99*", 1L), (kod.Metin("kod"), kod.Tam("tehlikeli_mi")));
        // The reverse also holds: dashes are replaced by spaces, and tehlikeli_mi of 1 adds the
        // star.
        Assert.Equal("15 01 98*", app.Bul("atik_kodu", app.Kaydet("atik_kodu", new Kayit { ["kod"] = "15-01-98", ["tehlikeli_mi"] = 1 }))!.Metin("kod"));

        // An end date before the start date is refused.
        Assert.Contains("Bitiş", Assert.Throws<Hata>(() => app.Kaydet("belge", new Kayit { ["tur"] = "kantar_muayene", ["baslangic"] = "2026-05-01", ["bitis"] = "2026-04-01" })).Message);
        // For this document type a missing end date is refused.
        Assert.Contains("bitiş tarihi zorunludur", Assert.Throws<Hata>(() => app.Kaydet("belge", new Kayit { ["tur"] = "cevre_izin_lisans", ["baslangic"] = "2026-05-01" })).Message);
        // Owner type surucu keeps surucu_id and clears the arac_id that was also sent.
        var b = app.Bul("belge", app.Kaydet("belge", new Kayit { ["tur"] = "src5", ["sahip_turu"] = "surucu", ["arac_id"] = 1, ["surucu_id"] = 5 }))!;
        Assert.True(b.Bos("arac_id"));
        Assert.Equal(5, b.Tam("surucu_id"));

        // With the sefer_ucreti price type, the deduction rate that was sent is not kept.
        var s = app.Bul("sozlesme", app.Kaydet("sozlesme", new Kayit { ["cari_id"] = 1, ["fiyat_tipi"] = "sefer_ucreti", ["birim_fiyat"] = 900, ["kesinti_orani"] = 5 }))!;
        Assert.Null(s["kesinti_orani"]);
        // The output waste code is likewise dropped for this product status.
        var u = app.Bul("urun", app.Kaydet("urun", new Kayit { ["ad"] = "Test", ["statu"] = "atik_sonu_urun", ["cikis_atik_kodu_id"] = 1 }))!;
        Assert.Null(u["cikis_atik_kodu_id"]);
    }
}
