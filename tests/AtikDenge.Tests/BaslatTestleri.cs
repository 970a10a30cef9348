/*
 * xUnit tests that run the program through Ortam.Calistir and check its exit code and output, then
 * open the resulting database with a new Uygulama and query it through app.Db. The catalogue test
 * runs twice on the same path and checks that the second run leaves the atik_kodu count unchanged.
 * The demo test checks the state the demo run leaves behind: a locked earlier period, pending and
 * rejected weighings, every listed stock movement type and no negative stock.
 */
using CY.Veri;
using Xunit;

namespace AtikDenge.Tests;

public class BaslatTestleri
{
    [Fact]
    public void Baslangic_katalogu_bir_kez_yukler_ve_pencere_olmadan_2_doner()
    {
        // Run with only a path, the program must exit with code 2 and print output that names the
        // --demo, --test and --ekran options.
        string yol = Ortam.Yol("katalog");
        var (kod, cikti) = Ortam.Calistir(yol);
        Assert.Equal(2, kod);
        Assert.Contains("--demo", cikti);
        Assert.Contains("--test", cikti);
        Assert.Contains("--ekran", cikti);

        using (var app = new Uygulama(yol))
        {
            // The catalogue must hold 47 atik_kodu rows; single codes then check flags, density,
            // average unit weight and a null default operation code.
            Assert.Equal(47, app.Db.DegerTam("SELECT COUNT(*) FROM `atik_kodu`"));
            var teh = app.Db.Satir("SELECT * FROM `atik_kodu` WHERE `kod` = '15 01 10*'")!;
            Assert.Equal(1, teh.Tam("tehlikeli_mi"));
            Assert.Equal(1, teh.Tam("uatf_zorunlu"));
            Assert.Equal(0.88m, app.Db.DegerOndalik("SELECT `yogunluk_kg_l` FROM `atik_kodu` WHERE `kod` = '13 02 05*'"));
            Assert.Equal(9m, app.Db.DegerOndalik("SELECT `ortalama_adet_kg` FROM `atik_kodu` WHERE `kod` = '16 01 03'"));
            Assert.Null(app.Db.Satir("SELECT * FROM `atik_kodu` WHERE `kod` = '20 03 01'")!["varsayilan_islem_kodu"]);
        }

        // A second run on the same file must again give 2 and still leave 47 rows, so the
        // catalogue is not loaded twice.
        Assert.Equal(2, Ortam.Calistir(yol).Kod);
        using (var app = new Uygulama(yol)) Assert.Equal(47, app.Db.DegerTam("SELECT COUNT(*) FROM `atik_kodu`"));
    }

    [Fact]
    public void Test_modu_bes_yerlesik_testi_gecer()
    {
        var (kod, cikti) = Ortam.Calistir("--test");
        // The output is passed as the assert message, so a failure shows what the run printed.
        Assert.True(kod == 0, cikti);
        Assert.Contains("5 passed, 0 failed", cikti);
    }

    [Fact]
    public void Demo_modu_akisin_kurdugu_durumu_yazar()
    {
        string yol = Ortam.Yol("demo-modu");
        var (kod, cikti) = Ortam.Calistir("--demo", yol);
        Assert.True(kod == 0, cikti);
        // Multiline regex: some line must be exactly tartim: followed by a positive integer with
        // no leading zero.
        Assert.Matches(@"(?m)^tartim: [1-9]\d*$", cikti);

        using var app = new Uygulama(yol);
        var db = app.Db;
        var kilitli = db.Satir("SELECT * FROM `beyan_donem` WHERE `durum` = 'kilitlendi'")!;
        // The locked period is the month before Atd.GecenAyBasi.
        var ikiAyOnce = Atd.GecenAyBasi().AddMonths(-1);
        Assert.Equal(ikiAyOnce.Year, kilitli.Tam("yil"));
        Assert.Equal(ikiAyOnce.Month, kilitli.Tam("ay"));
        // bitis gets 23:59:59 appended because tarih is compared as text: a tarih on the last day
        // that has a time part sorts after the bare date, so without the suffix that day's
        // movements would fall outside the range.
        string bas = kilitli.Metin("baslangic"), bit = kilitli.Metin("bitis") + " 23:59:59";
        Assert.True(db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `tarih` >= ? AND `tarih` <= ?", bas, bit) > 0);
        // The locked period must contain movements, and none of them may have kilitli 0.
        Assert.Equal(0, db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `tarih` >= ? AND `tarih` <= ? AND `kilitli` = 0", bas, bit));
        // The period of Atd.GecenAyBasi itself must be kontrol_edildi.
        Assert.Equal("kontrol_edildi", db.DegerMetin("SELECT `durum` FROM `beyan_donem` WHERE `yil` = ? AND `ay` = ?", Atd.GecenAyBasi().Year, Atd.GecenAyBasi().Month));

        Assert.Equal(2, db.DegerTam("SELECT COUNT(*) FROM `tartim` WHERE `durum` = 'ilk_tartim_alindi'"));
        Assert.Equal(1, db.DegerTam("SELECT COUNT(*) FROM `tartim` WHERE `durum` = 'reddedildi'"));
        Assert.Equal(3, db.DegerTam("SELECT COUNT(*) FROM `sefer` WHERE `durum` = 'talep'"));
        foreach (var durum in new[] { "tolerans_disi_fark", "aciklamali_kapandi", "tesis_onayi_bekliyor", "tartim_yok" })
            Assert.True(db.DegerTam("SELECT COUNT(*) FROM `uatf_kayit` WHERE `mutabakat_durum` = ?", durum) > 0, durum);
        // Every closed isleme_parti must have denge_farki_orani set.
        Assert.Equal(0, db.DegerTam("SELECT COUNT(*) FROM `isleme_parti` WHERE `durum` = 'kapandi' AND `denge_farki_orani` IS NULL"));
        foreach (var tur in new[] { "tartim_giris", "tartim_cikis", "isleme_girdi", "isleme_cikti", "alan_transferi", "transfer_giris", "sayim_duzeltme" })
            Assert.True(db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `kaynak_tur` = ?", tur) > 0, tur);
        Assert.Equal(0, db.DegerTam("SELECT COUNT(*) FROM `cari_hareket` WHERE `borc` IS NULL OR `alacak` IS NULL OR `hareket_no` IS NULL"));
        Assert.True(db.DegerTam("SELECT COUNT(DISTINCT `cari_id`) FROM `cari_hareket`") > 5);
        // Atd.NegatifStoklar for today must be empty.
        Assert.Empty(Atd.NegatifStoklar(app, Tr.Bugun()));
    }
}
