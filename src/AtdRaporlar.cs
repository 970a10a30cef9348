/*
 * Builds four report pages: net stock per waste code and storage area, FIFO ageing of hazardous
 * waste, licence capacity use, and a weighbridge audit. Each public method takes the application
 * and page context, reads rows through app.Db, app.Listele or Atd helpers, and fills two row sets
 * from them: one with UI elements for the on-screen table and one with plain values for Excel. The
 * Excel buttons capture these sets or the source data in closures, so an export reflects what was
 * loaded when the page was built. KantarDenetim keeps its date range in the page parameters and
 * rebuilds the page through b.Yenile.
 */
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace AtikDenge;

/// <summary>
/// Sektöre özel raporlar: stok (atık kodu × depo alanı), lisans kapasite kullanımı, yaşlandırma.
/// </summary>
public static class AtdRaporlar
{
    /// <summary>
    /// Atık kodu × depo alanı stoğu. Ton karşılıkları ayrı sütun.
    /// Kaynak: stok_hareket giriş/çıkış toplamları — depo alanı kaydı olmayan kalemler de listelenir.
    /// </summary>
    /// <returns>Rapor sayfa içeriği.</returns>
    public static object Stok(Uygulama app, SayfaBaglami b)
    {
        // Nets incoming minus outgoing kg per waste code, product and storage area group, counting
        // NULL amounts as zero. Groups whose net is below 0.5 kg either way are dropped, so +0.3
        // is hidden but -0.6 is listed. Rows without a product come first, then rows are ordered
        // by item name and area name with ordinal comparison. Rows without an area show a dash.
        var satirlar = app.Db.Satirlar(
            "SELECT `atik_kodu_id`, `urun_id`, `depo_alani_id`, SUM(COALESCE(`giris_kg`,0) - COALESCE(`cikis_kg`,0)) AS `kg` " +
            "FROM `stok_hareket` " +
            "GROUP BY `atik_kodu_id`, `urun_id`, `depo_alani_id` " +
            "HAVING ABS(SUM(COALESCE(`giris_kg`,0) - COALESCE(`cikis_kg`,0))) >= 0.5").Select(r =>
            (r, kalem: Atd.KalemAdi(app, r["atik_kodu_id"], r["urun_id"]),
             depo: r.Bos("depo_alani_id") ? "—" : app.GorunumAdi("depo_alani", r.Tam("depo_alani_id"))))
            .OrderBy(x => x.r.Bos("urun_id") ? 0 : 1)
            .ThenBy(x => x.kalem, StringComparer.Ordinal)
            .ThenBy(x => x.depo, StringComparer.Ordinal)
            .ToList();

        // The total adds signed values, so negative-stock rows lower the footer total.
        var toplam = 0m;
        var tabloSatirlari = new List<object[]>();
        var disa = new List<IReadOnlyList<object>>();
        foreach (var (r, kalem, depo) in satirlar)
        {
            var kg = r.Ondalik("kg");
            toplam += kg;
            // The hazard lookup runs only for rows with a waste code and no product, so product
            // rows never get the hazardous badge.
            var atik = r.Bos("urun_id") && !r.Bos("atik_kodu_id") ? app.Bul("atik_kodu", r.Tam("atik_kodu_id")) : null;
            UIElement kalemUi = atik == null || atik.Bos("tehlikeli_mi")
                ? Ui.Yazi(kalem)
                : Ui.Yatay(6, Ui.Yazi(kalem), Ui.Rozet("tehlikeli", "kirmizi"));
            // Tonnes are kg divided by 1000 and shown to two decimals, so 12345 kg gives 12.345 t
            // before formatting. A negative balance adds a red badge in the last column.
            tabloSatirlari.Add(new object[] { kalemUi, depo, Tr.SayiBicim(kg, 0), Tr.SayiKisa(kg / 1000m, 2), kg < 0 ? Ui.Rozet("eksi stok", "kirmizi") : string.Empty });
            // The export row mirrors the display row with rounded numbers and plain text, and
            // keeps the same column order as the header given to DisaAktar below.
            disa.Add(new object[] { kalem, depo, Atd.Yuvarla(kg, 0), Atd.Yuvarla(kg / 1000m, 2), kg < 0 ? "eksi stok" : null });
        }
        // The footer row leaves the area and note cells empty. The empty-state text is shown when
        // no group passed the 0.5 kg filter.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Atık kodu / ürün", false, "3*"), new TabloSutunu("Depo alanı", false, "2*"), new TabloSutunu("Stok (kg)", true),
            new TabloSutunu("Ton", true), new TabloSutunu(""),
        }, tabloSatirlari, new[] { (object?)Ui.Kalin("Toplam"), null, Ui.Kalin(Tr.SayiBicim(toplam, 0)), Ui.Kalin(Tr.SayiKisa(toplam / 1000m, 2)), null }, null, "Stokta kalem yok.", true, null, false);
        // The file name carries today's date, and the click exports disa as filled by the loop
        // above.
        var indir = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "atik-stok-" + Tr.Bugun(), "Stok", new[] { "Atık kodu / ürün", "Depo alanı", "Stok (kg)", "Ton", "Not" }, disa));
        return Ui.Dikey(16,
            Ui.Kart(tablo, "Atık kodu × depo alanı stok", indir),
            Ui.Kart(AtdArayuz.DolulukListesi(app), "Depo alanı doluluğu"));
    }

    /// <summary>
    /// Tehlikeli atık için FIFO yaşlandırma: açık partilerin kalan kg + giriş tarihinden bugüne geçen gün.
    /// Azami süre: atık kodu kartından, boşsa Ayarlar › Program ayarlarındaki tesis varsayılanı.
    /// </summary>
    /// <returns>Rapor sayfa içeriği.</returns>
    public static object Yaslandirma(Uygulama app, SayfaBaglami b)
    {
        // The warning window in days comes from the sector setting, 30 when unset.
        var uyari = (int)app.SektorAyarTam("bekleme_uyari_gun", 30);
        var satirlar = Atd.Yaslandirma(app);
        // The screen name is cut to 50 characters, while the export uses the full name. Status is
        // chosen on remaining days: with the default 30, -1 gives "Süre aşıldı", 12 gives
        // "Yaklaşıyor" and 45 gives "Uygun"; exactly 0 counts as approaching.
        var liste = satirlar.Select(r => new object[]
        {
            r.Atik.Metin("kod") + " " + Tr.Kisalt(r.Atik.Metin("ad"), 50), app.GorunumAdi("depo_alani", r.DepoAlaniId), Tr.TarihBicim(r.Tarih), Tr.SayiBicim(r.Kg, 0),
            r.GunSayisi.ToString(Atd.Inv), r.Azami.ToString(Atd.Inv), r.Kalan.ToString(Atd.Inv),
            r.Kalan < 0 ? Ui.Rozet("Süre aşıldı", "kirmizi") : r.Kalan <= uyari ? Ui.Rozet("Yaklaşıyor", "sari") : Ui.Rozet("Uygun", "yesil"),
        }).ToList();
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Tehlikeli atık", false, "3*"), new TabloSutunu("Depo alanı", false, "2*"), new TabloSutunu("Giriş tarihi"), new TabloSutunu("Kalan kg", true), new TabloSutunu("Bekleme (gün)", true), new TabloSutunu("Azami", true), new TabloSutunu("Kalan gün", true), new TabloSutunu("Durum"),
        }, liste, null, null, "Tesiste tehlikeli atık stoğu yok.", true, null, true);
        var disa = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "yaslandirma-" + Tr.Bugun(), "Yaşlandırma", new[] { "Tehlikeli atık", "Depo alanı", "Giriş tarihi", "Kalan kg", "Bekleme (gün)", "Azami", "Kalan gün", "Durum" },
            satirlar.Select(r => (IReadOnlyList<object>)new object[] { r.Atik.Metin("kod") + " " + r.Atik.Metin("ad"), app.GorunumAdi("depo_alani", r.DepoAlaniId), Tr.TarihBicim(r.Tarih), Atd.Yuvarla(r.Kg, 0), r.GunSayisi, r.Azami, r.Kalan, r.Kalan < 0 ? "Süre aşıldı" : r.Kalan <= uyari ? "Yaklaşıyor" : "Uygun" }).ToList()));
        return Ui.Dikey(12,
            Ui.Kart(tablo, "FIFO yaşlandırma", disa),
            Ui.Ipucu("Her tehlikeli atık kodu ve depo alanı için çıkışlar ve işleme girdileri en eski girişten düşülür (FIFO); kalan parçaların bekleme süresi giriş tarihinden hesaplanır. Azami süre atık kodu kartından, boşsa Ayarlar › Program ayarlarındaki tesis varsayılanından alınır. Alan transferinde bekleme süresi sıfırlanmaz."));
    }

    /// <summary>
    /// Lisans kapsam kalemi bazında kabul ağırlık tonu toplamları; yıllık kapasite eşiğinin (%80/%100) denetimi.
    /// Kaynak: Atd.KapasiteListesi (geçerli lisans).
    /// </summary>
    /// <returns>Rapor sayfa içeriği.</returns>
    public static object Kapasite(Uygulama app, SayfaBaglami b)
    {
        // The current year labels the acceptance column in both the table and the export header.
        var bugun = Saat.Simdi;
        var yil = bugun.Year.ToString(Atd.Inv);
        var liste = Atd.KapasiteListesi(app);
        var satirlar = liste.Select(k =>
        {
            // When capacity is zero or below, the usage bar becomes a dash and no overrun badge is
            // shown. Otherwise, for example, a capacity of 1000 t with a forecast of 1100 t shows
            // the "may be exceeded" badge.
            var kap = k.YillikKapasiteTon;
            return new object[]
            {
                k.Kalem.MetinVeyaNull("belge_no") ?? "—", app.GorunumAdi("atik_kodu", k.AtikKoduId), k.IslemKodu, Tr.SayiKisa(kap, 1),
                Tr.SayiKisa(k.KullanilanTon, 2), kap > 0 ? AtdArayuz.Cubuk(k.Oran) : "—", Tr.SayiKisa(k.TahminTon, 1),
                kap > 0 && k.TahminTon > kap ? Ui.Rozet("Yıl sonunda aşılabilir", "turuncu") : string.Empty,
            };
        }).ToList();
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Lisans"), new TabloSutunu("Atık kodu", false, "3*"), new TabloSutunu("İşlem"), new TabloSutunu("Yıllık kapasite (t)", true),
            new TabloSutunu(yil + " kabul (t)", true), new TabloSutunu("Kullanım", false, "1.3*", 120), new TabloSutunu("Yıl sonu tahmini (t)", true), new TabloSutunu(""),
        }, satirlar, null, null, "Geçerli lisansta kapsam kalemi yok.", true, null, true);
        // The export writes raw numeric values and the ratio, has no badge column, and reads the
        // licence number without the dash fallback used on screen.
        var indir = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "lisans-kapasite-" + Tr.Bugun(), "Kapasite",
            new[] { "Lisans", "Atık kodu", "İşlem", "Yıllık kapasite (t)", yil + " kabul (t)", "Kullanım %", "Yıl sonu tahmini (t)" },
            liste.Select(k => (IReadOnlyList<object>)new object[] { k.Kalem.Metin("belge_no"), app.GorunumAdi("atik_kodu", k.AtikKoduId), k.IslemKodu, k.YillikKapasiteTon, k.KullanilanTon, k.Oran, k.TahminTon }).ToList()));
        // The hint shows the configured warning percentage, 80 when the setting is absent.
        return Ui.Dikey(12,
            Ui.Kart(tablo, "Lisans kapasite kullanımı", indir),
            Ui.Ipucu("Kullanım, takvim yılında tamamlanmış giriş tartımlarının kabul ağırlığıdır. %" + Tr.SayiKisa(app.SektorAyarOndalik("kapasite_uyari", 80), 0) + " üzerinde kantar uyarır, %100'de kabul durur (yönetici onayıyla aşılabilir). Tahmin, bugüne kadarki günlük ortalamayla yıl sonuna doğrusal uzatmadır."));
    }

    /// <summary>
    /// Kantar denetimi: elle girilen tartımlar, düzeltilenler, onaylı kabuller ve operatör özeti; Excel'e aktarım.
    /// </summary>
    /// <returns>Rapor sayfa içeriği.</returns>
    public static object KantarDenetim(Uygulama app, SayfaBaglami b)
    {
        // When no valid start is given, the range starts on the first day of the month two months
        // back, so a day in May gives March 1. ParseExact below requires both bounds in yyyy-MM-dd
        // form.
        var bas = Alan.TarihCoz(Atd.Metin(b.Al("bas"))) ?? new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-2).ToString("yyyy-MM-dd", Atd.Inv);
        var bit = Alan.TarihCoz(Atd.Metin(b.Al("bit"))) ?? Tr.Bugun();
        var basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Atd.Inv));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Atd.Inv));
        bitGirdi.Width = 150;
        var donem = Ui.Yazi("Dönem", false, 13, true);
        donem.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // A cleared picker keeps the current bound. b.Yenile rebuilds the page, and this
            // method then runs again with the new parameters.
            b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Atd.Inv) ?? bas;
            b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Atd.Inv) ?? bit;
            b.Yenile();
        });
        var govde = Ui.Dikey(16, Ui.Kart(AtdArayuz.SatirFormu(donem, basGirdi, bitGirdi, goster)));
        // The inclusive date range applies to every card and is combined with each card's own
        // condition through the + operator.
        var kosul = new Kosul { ["tarih >="] = bas, ["tarih <="] = bit };
        var disa = new List<IReadOnlyList<object>>();
        // Loads at most 200 weighings, newest first. As a side effect it appends every listed row
        // to disa, so the export follows card order and a weighing that matches several cards
        // appears once per section. A row click indexes satirlar, which lines up with liste
        // because Select keeps order.
        UIElement Kart(string baslik, Kosul k)
        {
            var satirlar = app.Listele("tartim", kosul + k, "tarih DESC", 200);
            var liste = satirlar.Select(t =>
            {
                // The reason falls back from manual-entry reason to rejection reason to approval
                // note, and stays empty if all three are blank.
                var gerekce = Atd.Metin(t["elle_giris_nedeni"]);
                if (gerekce.Length == 0) gerekce = Atd.Metin(t["red_nedeni"]);
                if (gerekce.Length == 0) gerekce = Atd.Metin(t["onay_aciklamasi"]);
                var op = t.Bos("operator_id") ? "—" : app.KullaniciAdi(t.Tam("operator_id"));
                disa.Add(new object[] { baslik, t.Metin("fis_no"), Tr.TarihBicim(t["tarih"]), t.Metin("plaka"),
                    AtdArayuz.Ad(app, "cari", t["cari_id"]), op, t["net_kg"], gerekce });
                // A null net weight is passed on as null instead of zero, while the export row
                // keeps the raw field value.
                return new object[] { t.Metin("fis_no"), Tr.TarihBicim(t["tarih"]), t.Metin("plaka"),
                    AtdArayuz.Ad(app, "cari", t["cari_id"]), op, Atd.Kg(t["net_kg"] != null ? t.Ondalik("net_kg") : (decimal?)null), gerekce };
            }).ToList();
            return Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Fiş"), new TabloSutunu("Tarih"), new TabloSutunu("Plaka"), new TabloSutunu("Cari", false, "2*"),
                new TabloSutunu("Operatör", false, "1.2*"), new TabloSutunu("Net", true), new TabloSutunu("Gerekçe / açıklama", false, "2.5*"),
            }, liste, null, i => Gezgin.Ac("tartim", satirlar[i].Id), "Kayıt yok.", true, null, true), baslik + " (" + liste.Count.ToString(Atd.Inv) + ")");
        }
        // The count in each card title is the number of rows listed, so it never exceeds 200.
        govde.Children.Add(Kart("Elle girilen tartımlar", new Kosul { ["tartim_kaynagi"] = "elle", ["durum !="] = "iptal" }));
        govde.Children.Add(Kart("Sonradan düzeltilen tartımlar", new Kosul { ["duzeltildi"] = 1 }));
        govde.Children.Add(Kart("Yönetici onaylı kabuller (kapsam / kapasite / UATF / kesinti)", new Kosul { ["yonetici_onayi"] = 1 }));
        govde.Children.Add(Kart("Reddedilen yükler", new Kosul { ["durum"] = "reddedildi" }));
        // The operator summary covers every weighing in the range, with no row cap and no status
        // filter, so cancelled manual weighings are counted here even though the first card
        // excludes them. Weighings without an operator form one dash row. The ? placeholders are
        // bound in order to bas and bit.
        var operatorler = app.Db.Satirlar(
            "SELECT `operator_id`, COUNT(*) AS `adet`, SUM(CASE WHEN `tartim_kaynagi` = 'elle' THEN 1 ELSE 0 END) AS `elle`, SUM(CASE WHEN `duzeltildi` = 1 THEN 1 ELSE 0 END) AS `duzelt`, SUM(CASE WHEN `durum` = 'reddedildi' THEN 1 ELSE 0 END) AS `red` FROM `tartim` WHERE `tarih` >= ? AND `tarih` <= ? GROUP BY `operator_id`",
            bas, bit).Select(o => new object[] { o.Bos("operator_id") ? "—" : app.KullaniciAdi(o.Tam("operator_id")), o.Tam("adet").ToString(Atd.Inv), o.Tam("elle").ToString(Atd.Inv), o.Tam("duzelt").ToString(Atd.Inv), o.Tam("red").ToString(Atd.Inv) }).ToList();
        govde.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Operatör", false, "2*"), new TabloSutunu("Tartım", true, "*"), new TabloSutunu("Elle", true, "*"), new TabloSutunu("Düzeltilen", true, "*"), new TabloSutunu("Reddedilen", true, "*") }, operatorler, null, null, "Kayıt yok.", true, null, false), "Operatör bazında"));
        govde.Children.Add(Ui.Ipucu("Düzeltilen fişlerin eski ve yeni değerleri Yönetim › İşlem geçmişi ekranında saklanır."));
        // The file name includes both date bounds of the current range.
        var indir = Ui.Buton("Excel'e aktar", "hayalet", "excel", () => DisaAktar.Tablo(app, "kantar-denetim-" + bas + "-" + bit, "Kantar denetim",
            new[] { "Bölüm", "Fiş", "Tarih", "Plaka", "Cari", "Operatör", "Net kg", "Gerekçe / açıklama" }, disa));
        // The export button goes into the page actions and exports the rows gathered from all four
        // cards.
        return new SayfaIcerigi(govde) { Aksiyonlar = { indir } };
    }
}
