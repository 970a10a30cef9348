/*
 * Covers outgoing shipments, processing batches and manual stock movements on demo copies. It
 * checks the stok_hareket rows each save writes or removes, and the Hata refusals. Sevk builds a
 * completed outgoing slip whose net is the shipped kg, and Parti builds a batch's four line kinds:
 * input, product, residue and waste. Stock is read through Atd.Stok, Fifo and Yaslandirma before
 * and after a save.
 */
using CY.Veri;
using Xunit;

namespace AtikDenge.Tests;

/// <summary>Dispatch, processing batches and stock movements.</summary>
public class StokTestleri
{
    /// <summary>
    /// Product id looked up by its urun_kodu.
    /// </summary>
    private static long Urun(Uygulama app, string kod) => app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `urun_kodu` = ?", kod);

    /// <summary>
    /// Outgoing slip with 9000 as the first weight and 9000 plus kg as the second, so the net is
    /// kg; the item names a product and an area, not a waste code.
    /// </summary>
    private static long Sevk(Uygulama app, long urun, long alan, decimal kg)
        => app.Kaydet("tartim", new Kayit
        {
            ["yon"] = "cikis", ["cari_id"] = Ortam.Cari(app, "Anadolu Granül Plastik San. Ltd. Şti."), ["plaka"] = "54 AGP 120",
            ["ilk_tartim_kg"] = 9000, ["ikinci_tartim_kg"] = 9000 + kg, ["durum"] = "tamamlandi",
        }, null, new[] { new Kayit { ["urun_id"] = urun, ["depo_alani_id"] = alan } });

    [Fact]
    public void Sevk_urun_stogunu_dusurur_ve_satis_tahakkuku_yazar_stok_ustu_reddedilir()
    {
        using var app = Ortam.DemoAc();
        long pet = Urun(app, "PET"), b1 = Ortam.Alan(app, "B1");
        decimal stok = Atd.Stok(app, null, pet, b1);
        // The demo must hold more than 1000 kg of PET in B1 for the first shipment to pass.
        Assert.True(stok > 1000);

        long id = Sevk(app, pet, b1, 1000);
        Assert.Equal(stok - 1000m, Atd.Stok(app, null, pet, b1));
        var h = app.Db.Satir("SELECT * FROM `cari_hareket` WHERE `tartim_id` = ?", id)!;
        Assert.Equal("satis_tahakkuk", h.Metin("tur"));
        // Shipping 1000 kg posts a 9500 sale debit to the buyer.
        Assert.Equal(9500m, h.Ondalik("borc"));

        // Remaining stock is now stok minus 1000, so shipping the original stok figure exceeds it.
        Assert.Contains("Stok yetersiz", Assert.Throws<Hata>(() => Sevk(app, pet, b1, stok)).Message);
    }

    /// <summary>
    /// Input leaves A1 as 15 01 06, the product goes to B1 and the residue to D1 as 19 12 12; the
    /// fire_nem line has no area or code.
    /// </summary>
    private static Kayit[] Parti(Uygulama app, decimal girdi, decimal urun, decimal kalinti, decimal fire) =>
    [
        new() { ["tur"] = "girdi", ["atik_kodu_id"] = Ortam.Kod(app, "15 01 06"), ["depo_alani_id"] = Ortam.Alan(app, "A1"), ["miktar_kg"] = girdi },
        new() { ["tur"] = "urun", ["urun_id"] = Urun(app, "OKB"), ["depo_alani_id"] = Ortam.Alan(app, "B1"), ["miktar_kg"] = urun },
        new() { ["tur"] = "kalinti_atik", ["atik_kodu_id"] = Ortam.Kod(app, "19 12 12"), ["depo_alani_id"] = Ortam.Alan(app, "D1"), ["miktar_kg"] = kalinti },
        new() { ["tur"] = "fire_nem", ["miktar_kg"] = fire },
    ];

    [Fact]
    public void Parti_kapaninca_hareket_yazar_silinemez_acilinca_hareketleri_kalkar()
    {
        using var app = Ortam.DemoAc();
        long id = app.Kaydet("isleme_parti", new Kayit { ["tarih"] = Tr.Bugun(), ["hat"] = "pres", ["durum"] = "kapandi" }, null, Parti(app, 1000, 700, 260, 40));
        var hareketler = app.Db.Satirlar("SELECT * FROM `stok_hareket` WHERE `isleme_parti_id` = ? ORDER BY `id`", id);
        // Only three movements are written: the input goes out, the product and residue come in,
        // and the 40 kg waste writes none.
        Assert.Equal(["isleme_girdi|0|1000", "isleme_cikti|700|0", "isleme_cikti|260|0"],
            hareketler.Select(h => h.Metin("kaynak_tur") + "|" + h.Ondalik("giris_kg") + "|" + h.Ondalik("cikis_kg")));
        var parti = app.Bul("isleme_parti", id)!;
        // 700 product from 1000 input is 70 %.
        Assert.Equal(70m, parti.Ondalik("verim_orani"));
        // 1000 in equals 700 + 260 + 40 out, so there is no balance difference.
        Assert.Equal(0m, parti.Ondalik("denge_farki_orani"));
        Assert.Equal(parti.Metin("parti_no"), hareketler[0].Metin("kaynak_belge_no"));

        Assert.Contains("Kapanmış parti silinemez", Assert.Throws<Hata>(() => app.Sil("isleme_parti", id)).Message);
        // Reopening removes the batch's movements, and after that the delete is allowed.
        app.Kaydet("isleme_parti", new Kayit { ["durum"] = "acik" }, id);
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `isleme_parti_id` = ?", id));
        app.Sil("isleme_parti", id);
        Assert.Null(app.Bul("isleme_parti", id));
    }

    [Fact]
    public void Fire_orani_kodun_azami_firesini_asarsa_uyari_verir()
    {
        using var app = Ortam.DemoAc();
        // 15 01 06 allows 6 % waste in the demo: 5 % passes quietly, 8 % warns.
        app.Kaydet("isleme_parti", new Kayit { ["tarih"] = Tr.Bugun(), ["durum"] = "kapandi" }, null, Parti(app, 1000, 700, 250, 50));
        // Both batches balance to 1000; only the split between residue and waste changes.
        Assert.DoesNotContain(app.Bildirimler, b => b.Mesaj.Contains("azami fire"));
        app.Kaydet("isleme_parti", new Kayit { ["tarih"] = Tr.Bugun(), ["durum"] = "kapandi" }, null, Parti(app, 1000, 700, 220, 80));
        // The warning comes back through app.Bildirimler rather than as a refusal, so the save
        // still succeeds.
        Assert.Contains(app.Bildirimler, b => b.Tur == "uyari" && b.Mesaj.Contains("azami fire"));
    }

    [Fact]
    public void Alan_transferi_eslenik_giris_yazar_fifo_tarihini_ve_yaslandirmayi_korur()
    {
        using var app = Ortam.DemoAc();
        long atik = Ortam.Kod(app, "15 01 10*"), c1 = Ortam.Alan(app, "C1"), t1 = Ortam.Alan(app, "T1");
        // Oldest FIFO lot date in C1 before the transfer; the paired entry must carry it.
        string enEski = Atd.Fifo(app, atik, c1)[0].Tarih;
        // The kg is sent as giris_kg, yet the assertions show the source row stored as a 500 kg
        // exit.
        long id = app.Kaydet("stok_hareket", new Kayit
        {
            ["tarih"] = Tr.Simdi(), ["kaynak_tur"] = "alan_transferi", ["atik_kodu_id"] = atik, ["depo_alani_id"] = c1,
            ["hedef_depo_alani_id"] = t1, ["giris_kg"] = 500,
        });
        // The paired entry is found through its bagli_hareket_id, which points at the transfer.
        var giris = app.Db.Satir("SELECT * FROM `stok_hareket` WHERE `bagli_hareket_id` = ?", id)!;
        Assert.Equal("transfer_giris", giris.Metin("kaynak_tur"));
        Assert.Equal(t1, giris.Tam("depo_alani_id"));
        Assert.Equal(500m, giris.Ondalik("giris_kg"));
        Assert.Equal(enEski, giris.Metin("giris_tarihi_ref"));
        Assert.Equal(500m, app.Bul("stok_hareket", id)!.Ondalik("cikis_kg"));
        // Aging lists the moved 500 kg in T1 under the old lot date.
        Assert.Contains(Atd.Yaslandirma(app), y => y.DepoAlaniId == t1 && y.Atik.Id == atik && y.Tarih == enEski && y.Kg == 500m);

        // Deleting the transfer takes its paired entry with it.
        app.Sil("stok_hareket", id);
        // After the transfer is deleted, no row points to it.
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `bagli_hareket_id` = ?", id));
    }

    [Fact]
    public void Hareket_kurallari_uygunsuz_alani_otomatik_hareketi_ve_cikisli_acilisi_reddeder()
    {
        using var app = Ortam.DemoAc();
        long atik = Ortam.Kod(app, "15 01 10*"), c1 = Ortam.Alan(app, "C1"), a1 = Ortam.Alan(app, "A1");
        // Moving this code from C1 into A1 is refused.
        Assert.Contains("taşınamaz", Assert.Throws<Hata>(() => app.Kaydet("stok_hareket", new Kayit
        {
            ["tarih"] = Tr.Simdi(), ["kaynak_tur"] = "alan_transferi", ["atik_kodu_id"] = atik, ["depo_alani_id"] = c1,
            ["hedef_depo_alani_id"] = a1, ["cikis_kg"] = 100,
        })).Message);

        // Unlocked rows are picked so the refusal comes from the automatic source, not from a
        // period lock.
        long tartimli = app.Db.DegerTam("SELECT `id` FROM `stok_hareket` WHERE `kaynak_tur` = 'tartim_giris' AND `kilitli` = 0 LIMIT 1");
        long partili = app.Db.DegerTam("SELECT `id` FROM `stok_hareket` WHERE `kaynak_tur` = 'isleme_cikti' AND `kilitli` = 0 LIMIT 1");
        foreach (long h in new[] { tartimli, partili })
        {
            // Even a change to the note alone is refused for these rows.
            Assert.Contains("elle değiştirilemez", Assert.Throws<Hata>(() => app.Kaydet("stok_hareket", new Kayit { ["aciklama"] = "x" }, h)).Message);
            Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("stok_hareket", h)).Message);
        }

        // An opening entry may only carry an inflow, so one with cikis_kg is refused.
        Assert.Contains("yalnızca giriş", Assert.Throws<Hata>(() => app.Kaydet("stok_hareket", new Kayit
        {
            ["tarih"] = Tr.Simdi(), ["kaynak_tur"] = "acilis", ["atik_kodu_id"] = atik, ["depo_alani_id"] = c1, ["cikis_kg"] = 10,
        })).Message);
    }
}
