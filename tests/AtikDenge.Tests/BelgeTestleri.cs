/*
 * xUnit tests for printed documents, table export and CSV import through MotatSayfasi, run against
 * the Uygulama from Ortam.DemoAc. ArayuzUzantilari.BelgeDosyasi writes each document to the temp
 * folder, and the test reads it back as HTML text and searches it for escaped values and for price
 * text, which depends on the logged-in user. Sablon writes a CSV through DisaAktar.Tablo with
 * fixed headers, and MotatSayfasi.IceAktar then imports it; results are read from uatf_kayit rows
 * and from the last app.Bildirimler entry. Eslestir is checked on a record that has a candidate
 * from Atd.UatfAday.
 */
using System.Text;
using CY.Arayuz;
using CY.Veri;
using Xunit;

namespace AtikDenge.Tests;

/// <summary>Printed documents, table export and the MoTAT CSV import.</summary>
public class BelgeTestleri
{
    /// <summary>
    /// Picks the most recent completed incoming tartim with a positive toplam_tutar.
    /// </summary>
    private static Kayit TamamGiris(Uygulama app)
        => app.Db.Satir("SELECT * FROM `tartim` WHERE `yon` = 'giris' AND `durum` = 'tamamlandi' AND `toplam_tutar` > 0 ORDER BY `id` DESC LIMIT 1")!;

    /// <summary>
    /// BelgeDosyasi returns the path of the written file, which is read back whole.
    /// </summary>
    private static string Belge(Uygulama app, string ad, Kayit t) => File.ReadAllText(ArayuzUzantilari.BelgeDosyasi(app, ad, t, Path.GetTempPath()));

    [Fact]
    public void Kantar_fisi_kalemleri_toplamlari_yazar_fiyatlari_yetkiye_gore_gizler_metni_kacirir()
    {
        using var app = Ortam.DemoAc();
        var t = TamamGiris(app);
        // A driver name with angle brackets and asterisks tests escaping: the HTML must contain
        // &lt;Ali&gt; and &#42; for each asterisk, never the raw tag; t is reloaded so it carries
        // the new value.
        app.Kaydet("tartim", new Kayit { ["sofor_adi"] = "<Ali> **Kaya**" }, t.Id);
        t = app.Bul("tartim", t.Id)!;

        string html = Belge(app, "kantar-fisi", t);
        Assert.Contains("<h1>Kantar fişi</h1>", html);
        Assert.Contains(t.Metin("fis_no"), html);
        Assert.Contains(t.Metin("plaka"), html);
        foreach (var k in app.Kalemler("tartim", t.Id))
        {
            // Waste codes are escaped the same way, so a star in a code appears as &#42;.
            Assert.Contains(app.Bul("atik_kodu", k.Tam("atik_kodu_id"))!.Metin("kod").Replace("*", "&#42;"), html);
            // kabul_kg is printed with no decimals, in bold, followed by kg.
            Assert.Contains("<b>" + Tr.SayiBicim(k.Ondalik("kabul_kg"), 0) + " kg</b>", html);
            Assert.Contains(Tr.ParaBicim(k["tutar"], "₺"), html);
        }
        Assert.Contains(Tr.ParaBicim(t["toplam_tutar"], "₺"), html);
        Assert.Contains("&lt;Ali&gt; &#42;&#42;Kaya&#42;&#42;", html);
        Assert.DoesNotContain("<Ali>", html);

        // As the kantar user, Atd.FiyatGorur is false, and the same document must lack both the
        // per-ton price unit and the total.
        Assert.True(app.Kimlik.GirisYap("kantar@demo.local", "Demo1234"));
        Assert.False(Atd.FiyatGorur(app));
        html = Belge(app, "kantar-fisi", t);
        Assert.DoesNotContain("₺/ton", html);
        Assert.DoesNotContain(Tr.ParaBicim(t["toplam_tutar"], "₺"), html);
    }

    [Fact]
    public void Belgeler_kosullarina_gore_sunulur_kabul_belgesi_lisansi_yazar()
    {
        using var app = Ortam.DemoAc();
        var t = TamamGiris(app);
        // A completed incoming weighing offers both documents in this order; an outgoing or
        // pending one offers only kantar-fisi, and a cancelled one or a cari offers none.
        Assert.Equal(["kabul-belgesi", "kantar-fisi"], ArayuzUzantilari.SunulanBelgeler(app, "tartim", t));
        var cikis = app.Db.Satir("SELECT * FROM `tartim` WHERE `yon` = 'cikis' AND `durum` = 'tamamlandi' LIMIT 1")!;
        var bekleyen = app.Db.Satir("SELECT * FROM `tartim` WHERE `durum` = 'ilk_tartim_alindi' LIMIT 1")!;
        Assert.Equal(["kantar-fisi"], ArayuzUzantilari.SunulanBelgeler(app, "tartim", cikis));
        Assert.Equal(["kantar-fisi"], ArayuzUzantilari.SunulanBelgeler(app, "tartim", bekleyen));
        app.Kaydet("tartim", new Kayit { ["durum"] = "iptal" }, bekleyen.Id);
        Assert.Empty(ArayuzUzantilari.SunulanBelgeler(app, "tartim", app.Bul("tartim", bekleyen.Id)!));
        Assert.Empty(ArayuzUzantilari.SunulanBelgeler(app, "cari", app.Bul("cari", 1)!));

        string html = Belge(app, "kabul-belgesi", t);
        Assert.Contains("<h1>Atık kabul belgesi</h1>", html);
        // The acceptance document must show the belge_no of the licence that Atd.GecerliLisans
        // finds for the weighing's date, and the firma_adi setting.
        Assert.Contains(Atd.GecerliLisans(app, t.Metin("tarih"))!.Metin("belge_no"), html);
        Assert.Contains(app.Ayar("firma_adi")!, html);
    }

    private static readonly string[] SablonBasliklari =
        ["UATF No", "Düzenleme Tarihi", "Atık Üreticisi VKN", "Atık Üreticisi", "Plaka", "Atık Kodu", "Miktar", "Birim", "Tesis Kabul Miktarı (kg)", "Durum"];

    /// <summary>
    /// Sets the static DisaAktar.Klasor to a new temp folder before each export, so every call
    /// writes into a fresh folder; returns the path of the exported file.
    /// </summary>
    private static string Sablon(Uygulama app, params object?[][] satirlar)
    {
        DisaAktar.Klasor = Directory.CreateTempSubdirectory("atd-csv-").FullName;
        return DisaAktar.Tablo(app, "motat-uatf-sablon", "e-UATF", SablonBasliklari, satirlar);
    }

    [Fact]
    public void Motat_sablonu_ice_aktarilir_eslesir_gunceller_taninmayan_kodu_atlar()
    {
        using var app = Ortam.DemoAc();
        long boya = Ortam.Cari(app, "Dilovası Boya ve Kimya San. A.Ş.");
        // A completed incoming weighing whose single kalem already carries uatf_no CSV-0001, so
        // the import has a row to match.
        long id = app.Kaydet("tartim", new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = boya, ["plaka"] = "41 BYA 01", ["ilk_tartim_kg"] = 11000, ["ikinci_tartim_kg"] = 9000, ["durum"] = "tamamlandi",
        }, null, new[] { new Kayit { ["atik_kodu_id"] = Ortam.Kod(app, "15 01 10*"), ["depo_alani_id"] = Ortam.Alan(app, "C1"), ["uatf_no"] = "CSV-0001" } });
        long kalem = app.Kalemler("tartim", id)[0].Id;
        string vkn = app.Bul("cari", boya)!.Metin("vkn_tckn");
        string tarih = DateTime.Today.ToString("dd.MM.yyyy") + " 08:15";

        // Three rows: CSV-0001 matches the kalem above, CSV-0002 has the unknown code 99 99 99 and
        // is skipped, and CSV-0003 gives 1,5 ton, which must be stored as a beyan_kg of 1500.
        string dosya = Sablon(app,
            ["CSV-0001", tarih, vkn, "Boya", "41 BYA 01", "15 01 10*", "2.000", "kg", "2000", "Tesis Onayladı"],
            ["CSV-0002", tarih, vkn, "Boya", "41 BYA 02", "99 99 99", "100", "kg", "", "Teslim Edildi"],
            ["CSV-0003", tarih, "", "", "41 BYA 03", "13 02 05*", "1,5", "ton", "", "Yolda"]);
        string csv = File.ReadAllText(dosya);
        // The export is semicolon-separated, puts the headers first and begins with the UTF-8 byte
        // order mark.
        Assert.StartsWith("UATF No;Düzenleme Tarihi;", csv);
        Assert.Equal(Encoding.UTF8.GetPreamble(), File.ReadAllBytes(dosya)[..3]);

        MotatSayfasi.IceAktar(app, dosya);
        var u = app.Db.Satir("SELECT * FROM `uatf_kayit` WHERE `uatf_no` = 'CSV-0001'")!;
        Assert.Equal(("eslesti", kalem, boya), (u.Metin("mutabakat_durum"), u.Tam("eslesen_tartim_kalem_id"), u.Tam("uretici_cari_id")));
        Assert.Equal(1500m, app.Db.DegerOndalik("SELECT `beyan_kg` FROM `uatf_kayit` WHERE `uatf_no` = 'CSV-0003'"));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `uatf_kayit` WHERE `uatf_no` = 'CSV-0002'"));
        // The last notification has tur uyari, counts 2 new records and names the skipped row as
        // 3. satır: the header is row 1, so the second data row is row 3.
        var (tur, mesaj) = app.Bildirimler[^1];
        Assert.Equal("uyari", tur);
        Assert.Contains("2 yeni", mesaj);
        Assert.Contains("3. satır (CSV-0002)", mesaj);

        // Reimporting CSV-0001 with 2100 kg and empty VKN and producer cells updates the same
        // record: it stays single, moves to tolerans_disi_fark, keeps its stored uretici_vkn and
        // is reported as 1 güncellenen.
        MotatSayfasi.IceAktar(app, Sablon(app, ["CSV-0001", tarih, "", "", "41 BYA 01", "15 01 10*", "2100", "kg", "2000", "Tesis Onayladı"]));
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `uatf_kayit` WHERE `uatf_no` = 'CSV-0001'"));
        u = app.Db.Satir("SELECT * FROM `uatf_kayit` WHERE `uatf_no` = 'CSV-0001'")!;
        Assert.Equal(("tolerans_disi_fark", vkn), (u.Metin("mutabakat_durum"), u.Metin("uretici_vkn")));
        Assert.Contains("1 güncellenen", app.Bildirimler[^1].Mesaj);
    }

    [Fact]
    public void Motat_dosyasi_1254_kodlamayla_okunur_eksik_baslik_reddedilir()
    {
        using var app = Ortam.DemoAc();
        string dosya = Path.Combine(Directory.CreateTempSubdirectory("atd-csv-").FullName, "motat.csv");
        // Code page 1254 is unavailable in .NET until CodePagesEncodingProvider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Written in code page 1254 with no byte order mark and only four of the headers; the
        // Turkish letters in the plate must survive the import.
        File.WriteAllText(dosya, "UATF No;Atık Kodu;Miktar;Plaka\r\nW-1254;15 01 10*;500;34 ŞĞÜ 01\r\n", Encoding.GetEncoding(1254));
        MotatSayfasi.IceAktar(app, dosya);
        Assert.Equal("34 ŞĞÜ 01", app.Db.DegerMetin("SELECT `plaka` FROM `uatf_kayit` WHERE `uatf_no` = 'W-1254'"));

        // The same file, rewritten without the Miktar column, must make IceAktar throw a Hata that
        // names it.
        File.WriteAllText(dosya, "UATF No;Atık Kodu;Plaka\r\nX-1;15 01 10*;34 A 1\r\n");
        Assert.Contains("Miktar", Assert.Throws<Hata>(() => MotatSayfasi.IceAktar(app, dosya)).Message);
    }

    [Fact]
    public void Eslestir_onerilen_kaleme_numarayi_yazar_numarali_kalemi_reddeder()
    {
        using var app = Ortam.DemoAc();
        // Takes the first tartim_yok record for which Atd.UatfAday offers a kalem.
        var form = app.Db.Satirlar("SELECT * FROM `uatf_kayit` WHERE `mutabakat_durum` = 'tartim_yok'").First(u => Atd.UatfAday(app, u) is not null);
        var aday = Atd.UatfAday(app, form)!;

        // Eslestir must copy the record's uatf_no onto the kalem, link the kalem in
        // eslesen_tartim_kalem_id and move the record out of tartim_yok.
        MotatSayfasi.Eslestir(app, form.Id, aday.Id);
        Assert.Equal(form.Metin("uatf_no"), app.Bul("tartim_kalem", aday.Id)!.Metin("uatf_no"));
        var u = app.Bul("uatf_kayit", form.Id)!;
        Assert.NotEqual("tartim_yok", u.Metin("mutabakat_durum"));
        Assert.Equal(aday.Id, u.Tam("eslesen_tartim_kalem_id"));

        // The matched record has left tartim_yok, so this is a different record; pairing it with
        // the kalem that now has a number must be refused with a message containing zaten UATF.
        long baska = app.Db.DegerTam("SELECT `id` FROM `uatf_kayit` WHERE `mutabakat_durum` = 'tartim_yok' LIMIT 1");
        Assert.Contains("zaten UATF", Assert.Throws<Hata>(() => MotatSayfasi.Eslestir(app, baska, aday.Id)).Message);
    }
}
