/*
 * Plugs a waste-handling sector into the CY.Arayuz framework. Marka holds the brand shown on the
 * landing screen. Davranislar registers per-table hooks on one Davranis object: virtual columns,
 * before/after save and delete hooks, list filters, row colours, detail panels, pages, reports,
 * printable documents and startup and demo loaders. The logic lives in Atd, AtdArayuz,
 * AtdRaporlar, AtdBelgeler and the page classes. EkranSenaryolari queries current data and yields
 * screen scenarios that open pages and a report on existing records or date ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;
using ArayuzSektoru = CY.Arayuz.ArayuzSektoru;
using ArayuzUzantilari = CY.Arayuz.ArayuzUzantilari;
using EkranSenaryosu = CY.Arayuz.EkranSenaryosu;

namespace AtikDenge;

public sealed class AtikDengeSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry is a key and a text joined by a pipe. The key geri_donusum also
    /// appears as the Ikon value.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "AtıkDenge",
        AsciiAd = "AtikDenge",
        UrunKodu = "AD",
        Sektor = "Atık Toplama-Ayırma, Geri Kazanım Tesisleri ve Lisanslı Atık Taşıyıcılar",
        Slogan = "Kantar kabul, atık kodu bazlı stok, MoTAT mutabakatı ve kütle denge",
        Renk = "#166534",
        Ikon = "geri_donusum",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "terazi|Kantar kabulü: ilk ve ikinci tartım, kalem paylaştırma, sözleşmeden kesinti ve fiyat",
            "kalkan|Lisans kapsamı, yıllık kapasite ve tehlikeli atıkta UATF bekçisi",
            "geri_donusum|Ayırma / işleme partisi dengesi, atık kodu × depo alanı stok ve FIFO yaşlandırma",
            "onay|e-UATF (MoTAT) mutabakatı, aylık kütle denge ve dönem kilidi",
            "kamyon|Sefer planlama, araç-şoför belge denetimi ve cari hesap",
        },
    };

    public override string GirisBasligi => "Kantardan kütle dengeye atık akışı tek ekranda.";
    public override string FirmaEtiketi => "Tesis";
    public override string FirmaOrnegi => "Örn. Körfez Döngü Geri Kazanım A.Ş.";
    public override string DemoFirmaAdi => "Körfez Döngü Geri Kazanım ve Atık Yönetimi A.Ş.";

    public override void Davranislar(Davranis d)
    {
        // ---- Cari: bakiye sanal, portal scope'u ----
        d.Sanal("cari", "bakiye", (k, app) => app.Kimlik.Izin("cari_hareket", "oku") ? Atd.CariBakiye(app, k.Id) : null);
        d.KaydetOnce("cari", (c, eski, app, kalemler) => Atd.CariOnce(c));
        // For cari the portal filter is applied to the record's own id. The other tables below
        // pass their foreign-key column instead, such as cari_id or uretici_cari_id.
        d.ListeKosul("cari", app => Atd.PortalKosul(app, "id"));
        d.DetayEk("cari", AtdArayuz.CariOzeti);

        // ---- Atık kodu (AKK, md.17(b)(1)) ----
        d.Sanal("atik_kodu", "stok_kg", (k, app) => Atd.Stok(app, k.Id, null));
        d.KaydetOnce("atik_kodu", (k, eski, app, kalemler) => Atd.AtikKoduOnce(k));
        // The hazard flag is checked first. A hazardous code is yellow even when inactive, and
        // grey applies only to inactive non-hazardous codes.
        d.SatirRengi("atik_kodu", (k, app) => k.Bos("tehlikeli_mi") ? (k.Bos("aktif") ? "gri" : null) : "sari");

        // ---- Belge: kalan gün geri sayım, lisans bekçisi ----
        d.Sanal("belge", "kalan_gun", (k, app) => Atd.BelgeKalan(k));
        d.Sanal("belge", "gecerlilik", (k, app) => Atd.BelgeDurum(k));
        d.KaydetOnce("belge", (b, eski, app, kalemler) => Atd.BelgeOnce(b));
        d.DetayEk("belge", AtdArayuz.BelgeDetay);
        // The colour reads gecerlilik, the virtual column filled by Atd.BelgeDurum above.
        d.SatirRengi("belge", (k, app) => k.Metin("gecerlilik") switch { "suresi_doldu" => "kirmizi", "yaklasiyor" => "sari", _ => null });

        // ---- Sözleşme ----
        d.KaydetOnce("sozlesme", (s, eski, app, kalemler) => Atd.SozlesmeOnce(s));
        // && binds tighter than ||, so a row is grey when aktif is empty or when bitis is set and
        // earlier than today. The comparison uses ordinal text order, which matches date order
        // only if both values share a fixed-width, year-first format.
        d.SatirRengi("sozlesme", (k, app) => k.Bos("aktif") || !k.Bos("bitis") && string.CompareOrdinal(k.Metin("bitis"), Tr.Bugun()) < 0 ? "gri" : null);

        // ---- Depo alanı: kg → ton, doluluk ----
        d.Sanal("depo_alani", "stok_ton", (k, app) => Atd.Yuvarla(Atd.AlanStokKg(app, k.Id) / 1000m, 2));
        d.Sanal("depo_alani", "doluluk", (k, app) => Atd.AlanDoluluk(app, k));
        // The threshold is inclusive, so exactly 90 already turns red.
        d.SatirRengi("depo_alani", (k, app) => k.Ondalik("doluluk") >= 90 ? "kirmizi" : null);

        // ---- Tesis atık ürünü ----
        d.Sanal("urun", "stok_kg", (k, app) => Atd.Stok(app, null, k.Id));
        d.KaydetOnce("urun", (u, eski, app, kalemler) => Atd.UrunOnce(u));

        // ---- Tartım: kalem paylaştırma + denge + net stok + mutabakat ----
        d.KaydetOnce("tartim", (t, eski, app, kalemler) => Atd.TartimOnce(t, eski, app, kalemler));
        d.KaydetSonra("tartim", (t, eski, app, kalemler) => Atd.TartimSonra(t, eski, app));
        d.ListeKosul("tartim", app => Atd.PortalKosul(app, "cari_id"));
        d.DetayEk("tartim", AtdArayuz.TartimOzeti);
        // Action 0 is offered only while durum is ilk_tartim_alindi, the state a weighing is in
        // before its second weighing.
        d.IslemKosulu("tartim", 0, (k, app) => k.Metin("durum") == "ilk_tartim_alindi");
        d.SatirRengi("tartim", (k, app) => k.Metin("durum") switch
        {
            "reddedildi" => "kirmizi",
            "iptal" => "gri",
            "ilk_tartim_alindi" => "sari",
            _ => k.Bos("duzeltildi") ? null : "mavi", // düzeltilmiş
        });

        // ---- İşleme partisi: girdi-çıktı, depo etkisi ----
        d.KaydetOnce("isleme_parti", (p, eski, app, kalemler) => Atd.IslemeOnce(p, eski, app, kalemler));
        d.KaydetSonra("isleme_parti", (p, eski, app, kalemler) => Atd.IslemeSonra(p, app));
        d.SilOnce("isleme_parti", Atd.IslemeSilOnce);
        d.SatirRengi("isleme_parti", (k, app) => k.Metin("durum") == "acik" ? "sari"
            : (Math.Abs(k.Ondalik("denge_farki_orani")) > 5m ? "turuncu" : null));

        // ---- Stok hareketi: kilitli muhasebesiz fiş ----
        d.KaydetOnce("stok_hareket", (h, eski, app, kalemler) => Atd.HareketOnce(h, eski, app));
        d.KaydetSonra("stok_hareket", (h, eski, app, kalemler) => Atd.HareketSonra(h, app));
        d.SilOnce("stok_hareket", Atd.HareketSilOnce);
        // The locked check wins. A locked sayim_duzeltme or acilis movement is grey, not blue.
        d.SatirRengi("stok_hareket", (k, app) => !k.Bos("kilitli") ? "gri" : (k.Metin("kaynak_tur") is "sayim_duzeltme" or "acilis" ? "mavi" : null));

        // ---- Alım kaydı (UATF): sözleşmeden hesap ve kesinti ----
        d.KaydetOnce("uatf_kayit", (u, eski, app, kalemler) => Atd.UatfHesapla(app, u));
        d.KaydetSonra("uatf_kayit", (u, eski, app, kalemler) =>
        {
            foreach (var kalemId in new[] { eski?.Tam("eslesen_tartim_kalem_id") ?? 0, u.Tam("eslesen_tartim_kalem_id") }.Where(x => x != 0).Distinct())
                Atd.KalemMutabakat(app, kalemId);
        });
        d.SilSonra("uatf_kayit", (u, app) =>
        {
            // After deletion, the line the record was matched to is reconciled again.
            if (!u.Bos("eslesen_tartim_kalem_id")) Atd.KalemMutabakat(app, u.Tam("eslesen_tartim_kalem_id"));
        });
        d.ListeKosul("uatf_kayit", app => Atd.PortalKosul(app, "uretici_cari_id"));
        d.SatirRengi("uatf_kayit", (k, app) => k.Metin("mutabakat_durum") switch
        {
            "tolerans_disi_fark" => "sari",
            "tartim_yok" or "cevrilemedi" => "kirmizi",
            "iptal" => "gri",
            _ => null,
        });

        // ---- Beyan dönemi: bir önceki ayın varsayılanı + dönem kilidi ----
        d.Varsayilan("beyan_donem", "yil", app => Atd.GecenAyBasi().Year.ToString(Atd.Inv));
        d.Varsayilan("beyan_donem", "ay", app => (long)Atd.GecenAyBasi().Month);
        d.KaydetOnce("beyan_donem", (b, eski, app, kalemler) => Atd.BeyanOnce(b, eski, app, kalemler));
        d.KaydetSonra("beyan_donem", (b, eski, app, kalemler) => Atd.BeyanSonra(b, eski, app));
        // Deleting a period in kilitlendi state throws Hata, which blocks the delete.
        d.SilOnce("beyan_donem", (b, app) => { if (b.Metin("durum") == "kilitlendi") throw new Hata("Kilitli dönem silinemez."); });
        d.SatirRengi("beyan_donem", (k, app) => k.Metin("durum") == "kilitlendi" ? "gri"
            : (k.Tam("acik_mutabakat") > 0 ? "sari" : null));

        // ---- Cari hareket: kilitli döneme fiş kesilemez ----
        d.KaydetOnce("cari_hareket", (h, eski, app, kalemler) => Atd.CariHareketOnce(h, eski, app));
        d.SilOnce("cari_hareket", (h, app) => Atd.CariHareketSilOnce(h));
        d.ListeKosul("cari_hareket", app => Atd.PortalKosul(app, "cari_id"));
        // Rows with borc zero or below are green.
        d.SatirRengi("cari_hareket", (k, app) => k.Ondalik("borc") > 0 ? null : "yesil");

        // ---- Araç: dara geçerliliği ----
        d.Sanal("arac", "dara_durumu", (k, app) => Atd.DaraDurumu(k, app));
        d.SatirRengi("arac", (k, app) => k.Bos("aktif") ? "gri" : null);

        // ---- Sefer: portal talebi, ulaşan sefer iş emri ----
        d.KaydetOnce("sefer", (s, eski, app, kalemler) => Atd.SeferOnce(s, eski, app));
        d.KaydetSonra("sefer", (s, eski, app, kalemler) => Atd.SeferSonra(s, app));
        // Users in the sofor role see only trips whose sofor_id matches the ":kullanici" token.
        // Everyone else gets the portal filter on cari_id.
        d.ListeKosul("sefer", app => app.Kimlik.Rol == "sofor" ? new Kosul { ["sofor_id"] = ":kullanici" } : Atd.PortalKosul(app, "cari_id"));
        d.FormOnce("sefer", (s, app, id) =>
        {
            // Only new records (id null) opened by a portal user are preset. If PortalCari returns
            // 0, cari_id is set to null instead of 0, and talep_kanali is always set to portal.
            if (id == null && Atd.PortalMu(app)) { var cari = Atd.PortalCari(app); s["cari_id"] = cari == 0 ? null : cari; s["talep_kanali"] = "portal"; }
        });
        d.SilOnce("sefer", Atd.SeferSilOnce);
        d.SatirRengi("sefer", (k, app) => k.Metin("durum") switch { "talep" => "sari", "iptal" => "gri", "tesise_ulasti" => "mavi", _ => null });

        // ---- Pano: kapasite, bekleme, doluluk ----
        d.PanoOzel(5, AtdArayuz.PanoKapasite);
        d.PanoOzel(6, AtdArayuz.PanoBekleme);
        d.PanoOzel(7, AtdArayuz.PanoDoluluk);

        // ---- Raporlar ----
        d.Rapor("atik-stok", AtdRaporlar.Stok);
        d.Rapor("yaslandirma", AtdRaporlar.Yaslandirma);
        d.Rapor("kapasite", AtdRaporlar.Kapasite);
        d.Rapor("kantar-denetim", AtdRaporlar.KantarDenetim);

        // ---- Belge yazıcı: kantar fişi ve kabul belgesi ----
        d.BelgeKosulu("kantar-fisi", (k, app) => k.Metin("durum") != "iptal");
        // The acceptance document is printable only for incoming (giris) weighings in tamamlandi
        // state. The weighbridge slip is printable for any status except iptal.
        d.BelgeKosulu("kabul-belgesi", (k, app) => k.Metin("yon") == "giris" && k.Metin("durum") == "tamamlandi");
        ArayuzUzantilari.BelgeYaz(d, "kantar-fisi", AtdBelgeler.KantarFisi);
        ArayuzUzantilari.BelgeYaz(d, "kabul-belgesi", AtdBelgeler.KabulBelgesi);

        // ---- Sayfalar ----
        d.Sayfa("kantar", KantarSayfasi.Ciz);
        d.Sayfa("motat", MotatSayfasi.Ciz);
        d.Sayfa("kutle-denge", KutleDengeSayfasi.Ciz);
        d.Sayfa("sefer-panosu", SeferPanosuSayfasi.Ciz);

        // Atd.KatalogYukle is registered for startup and AtdDemo.Yukle for demo data.
        d.Baslangic(Atd.KatalogYukle);
        d.Demo(AtdDemo.Yukle);

        // The test registrations go onto the same Davranis object as the hooks above.
        AtdTestler.Kaydet(d);
    }

    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // The method is an iterator, so each query runs only when enumeration reaches it. This one
        // takes the single oldest open weighing by first-weighing time, and the scenario is
        // yielded only if one exists.
        var acikTartim = app.Listele("tartim", new Kosul { ["durum"] = "ilk_tartim_alindi" }, "ilk_tartim_zamani ASC", 1).FirstOrDefault();
        if (acikTartim != null) yield return new EkranSenaryosu("sayfa-kantar-ikinci-tartim", "s:kantar", new { id = acikTartim.Id });
        // The oldest trip in tesise_ulasti state by planned date opens the kantar page through the
        // sefer parameter.
        var sefer = app.Listele("sefer", new Kosul { ["durum"] = "tesise_ulasti" }, "planlanan_tarih ASC", 1).FirstOrDefault();
        if (sefer != null) yield return new EkranSenaryosu("sayfa-kantar-seferden", "s:kantar", new { sefer = sefer.Id });
        // The range starts one month before GecenAyBasi, formatted yyyy-MM-dd with the invariant
        // culture, and ends today. One motat scenario is yielded for each of the three tabs.
        var bas = Atd.GecenAyBasi().AddMonths(-1).ToString("yyyy-MM-dd", Atd.Inv);
        foreach (var grup in new[] { "eksik", "onay", "eslesti" })
            yield return new EkranSenaryosu("sayfa-motat-" + grup, "s:motat", new { bas, bit = Tr.Bugun(), sekme = grup });
        var donem = app.Listele("beyan_donem", new Kosul { ["durum"] = "kilitlendi" }, "id ASC", 1).FirstOrDefault();
        // The lowest-id locked period is used, if any exists.
        if (donem != null) yield return new EkranSenaryosu("sayfa-kutle-denge-kilitli", "s:kutle-denge", new { id = donem.Id });
        // The current-month view takes its year and month from Saat.Simdi, not from a stored
        // period.
        yield return new EkranSenaryosu("sayfa-kutle-denge-bu-ay", "s:kutle-denge", new { yil = Saat.Simdi.Year, ay = Saat.Simdi.Month });
        yield return new EkranSenaryosu("sayfa-sefer-panosu-yarin", "s:sefer-panosu", new { tarih = Tr.TarihEkle(Tr.Bugun(), 1) });
        // The audit report range starts two months before GecenAyBasi and runs up to today.
        yield return new EkranSenaryosu("rapor-kantar-denetim-donem", "r:kantar-denetim", new { bas = Atd.GecenAyBasi().AddMonths(-2).ToString("yyyy-MM-dd", Atd.Inv), bit = Tr.Bugun() });
    }
}
