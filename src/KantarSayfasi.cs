/*
 * Builds the weighbridge page and saves its records: a new first weighing, the second weighing
 * that completes one, or the rejection of a load. The page parameters pick the mode: "id" opens a
 * weighing that is still waiting for its second weighing, and "sefer" pre-fills the new-weighing
 * form from a trip; clearing them and redrawing returns to the empty new form. One weight field
 * and one weight-source selection are shared by the active form and the indicator panel, which
 * writes a stable serial reading into them. Every save goes through KayitIslemleri.Dene, and only
 * when that succeeds are other screens notified, the parameters cleared and the record possibly
 * opened.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace AtikDenge;

/// <summary>Kantar ekranı: ilk tartım (giriş / çıkış), ikinci tartım ve yük reddi.</summary>
public static class KantarSayfasi
{
    /// <summary>
    /// Formats ids with the invariant culture so selection values and page parameters are plain
    /// digits that do not depend on the user's culture settings.
    /// </summary>
    private static string S(long id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Kantar sayfasını çizer: bekleyen araçlar, indikatör ve ilk ya da ikinci tartım formu.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A missing or unreadable id becomes 0, and 0 skips the lookup, so tartim stays null and
        // the new-weighing form is drawn.
        long id = Atd.Id(b.Al("id")) ?? 0;
        var tartim = id != 0 ? app.Bul("tartim", id) : null;
        bool yazabilir = app.Kimlik.Izin("tartim", "yaz");

        // Clears every page parameter, including both "id" and "sefer", before redrawing, so the
        // page always falls back to an empty new-weighing form.
        void Sifirla()
        {
            b.Parametreler.Clear();
            b.Yenile();
        }

        // Lists the rows of a table with the given condition and order, and turns each row into a
        // selection item whose value is the invariant id string and whose label is the table's
        // display name.
        List<SecimOgesi> Liste(string tablo, Kosul kosul, string sira) =>
            app.Listele(tablo, kosul, sira).Select(r => new SecimOgesi(S(r.Id), app.GorunumAdi(tablo, r))).ToList();

        // Geçerli lisans / GFB kapsamındaki atık kodları; kapsam dışı kodlar listede ayrıca işaretlenir.
        string bugun = Tr.Bugun();
        // Collects the waste-code ids covered by licence or GFB documents whose end date is today
        // or later, so a document that ends today still counts; today is passed as a query
        // parameter.
        var kapsamKod = app.Db.KolonTam(
            "SELECT DISTINCT bk.`atik_kodu_id` FROM `belge_kapsam` bk JOIN `belge` b ON b.`id` = bk.`belge_id` "
            + "WHERE b.`tur` IN ('cevre_izin_lisans','gecici_faaliyet_belgesi') AND b.`bitis` >= ?", bugun)
            .ToHashSet();

        var kodlar = app.Listele("atik_kodu", new Kosul { ["aktif"] = 1 }, "kod ASC");
        // Puts covered codes first, then appends every other active code in grey with a " · kapsam
        // dışı" suffix. Out-of-scope codes stay selectable, and their names are cut to 40
        // characters instead of 46 so the longer label still fits.
        var kodSecim = kodlar.Where(k => kapsamKod.Contains(k.Id)).Select(k => new SecimOgesi(S(k.Id),
            $"{k.Metin("kod")} {Tr.Kisalt(k.Metin("ad"), 46)}", null, "Lisans kapsamında")).Concat(
            kodlar.Where(k => !kapsamKod.Contains(k.Id)).Select(k => new SecimOgesi(S(k.Id),
                $"{k.Metin("kod")} {Tr.Kisalt(k.Metin("ad"), 40)} · kapsam dışı", "gri",
                "Kapsam dışı (çıkış ya da yönetici onayı)"))).ToList();
        var cariSecim = Liste("cari", new Kosul { ["aktif"] = 1 }, "unvan ASC");
        var aracSecim = Liste("arac", new Kosul { ["aktif"] = 1 }, "plaka ASC");
        var alanSecim = Liste("depo_alani", new Kosul { ["aktif"] = 1 }, "kod ASC");
        var urunSecim = Liste("urun", new Kosul { ["aktif"] = 1 }, "ad ASC");
        // Offers at most 50 active trips for linking, earliest planned first, each labelled with
        // its trip number and party name.
        var seferSecim = app.Listele("sefer", new Kosul { ["durum"] = Atd.SeferAktif }, "planlanan_tarih ASC", 50)
            .Select(s => new SecimOgesi(S(s.Id), $"{s.Metin("sefer_no")} · {AtdArayuz.Ad(app, "cari", s["cari_id"])}"))
            .ToList();
        // Keeps the order of IslemKoduSirasi, uses the code as both value and label, and puts the
        // description from IslemKodlari in the fourth argument, the same slot that carries the
        // coverage note for waste codes.
        var islemSecim = Atd.IslemKoduSirasi.Select(k => new SecimOgesi(k, k, null, Atd.IslemKodlari[k])).ToList();
        var ambalajSecim = Atd.Ambalajlar.Select(kv => new SecimOgesi(kv.Key, kv.Value)).ToList();

        // İkinci tartım bekleyen araçlar
        var bekleyen = app.Listele("tartim", new Kosul { ["durum"] = "ilk_tartim_alindi" }, "ilk_tartim_zamani ASC", 30);
        // The waiting list holds at most 30 weighings in state ilk_tartim_alindi, oldest first.
        // Each row's cells follow these three columns. The third cell's second line is characters
        // 11–15 of the first-weighing time, which is the hour and minute for a value shaped like
        // yyyy-MM-dd HH:mm:ss; shorter values show no time.
        var bekleyenSutunlar = new[]
        {
            new TabloSutunu("Araç", false, "Auto", 0, false),
            new TabloSutunu("Cari / yön", false, "*", 0, false),
            new TabloSutunu("1. tartım", true, "Auto", 0, false)
        };
        // Each row is an object[] of cells in the same order as bekleyenSutunlar: vehicle,
        // party/direction, first weight.
        var bekleyenSatirlar = bekleyen.Select(t => (object[])
        [
            Ui.IkiSatir(t.Metin("plaka"), t.Metin("fis_no"), true),
            Ui.IkiSatir(AtdArayuz.Ad(app, "cari", t["cari_id"]), app.Goster("tartim", "yon", t["yon"])),
            Ui.IkiSatir(Atd.Kg(t.Ondalik("ilk_tartim_kg")), t.Metin("ilk_tartim_zamani").Length >= 16 ? t.Metin("ilk_tartim_zamani").Substring(11, 5) : null)
        ]).ToList();
        // Clicking row i opens that weighing by setting only the "id" parameter. The index lines
        // up with bekleyen because the rows were built from it in the same order.
        var tablo = Ui.Tablo(bekleyenSutunlar, bekleyenSatirlar, null, i =>
        {
            b.Parametreler.Clear();
            b.Parametreler["id"] = S(bekleyen[i].Id);
            b.Yenile();
        }, "İkinci tartım bekleyen araç yok.");

        // The left column shows the waiting list with its count and, under it, up to 20 trips in
        // state tesise_ulasti. The "Tartıma al" button on a trip sets only the "sefer" parameter,
        // which the new-weighing branch reads to pre-fill its fields.
        var sol = Ui.Dikey(16, Ui.Kart(tablo, "İkinci tartım bekleyenler (" + bekleyen.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"),
            Ui.Kart(Ui.Tablo(new[]
                {
                    new TabloSutunu("Araç", false, "Auto", 0, false),
                    new TabloSutunu("Müşteri / atık", false, "*", 0, false),
                    new TabloSutunu("", false, "Auto", 0, false)
                },
                app.Listele("sefer", new Kosul { ["durum"] = "tesise_ulasti" }, "planlanan_tarih ASC", 20)
                    .Select(s =>
                    {
                        // Copies the row's id into a local so each button's closure keeps its own
                        // trip id.
                        long sid = s.Id;
                        return (object[])
                        [
                            Ui.IkiSatir(s.Bos("arac_id") ? "—" : app.GorunumAdi("arac", s.Tam("arac_id")), s.Metin("sefer_no"), true),
                            Ui.IkiSatir(AtdArayuz.Ad(app, "cari", s["cari_id"]), s.Bos("atik_kodu_id") ? null : app.GorunumAdi("atik_kodu", s.Tam("atik_kodu_id"))),
                            Ui.Buton("Tartıma al", "ikincil", "terazi", () => { b.Parametreler.Clear(); b.Parametreler["sefer"] = S(sid); b.Yenile(); })
                        ];
                    }).ToList(),
                null, null, "Tesise ulaşan sefer yok."), "Tesise ulaşan seferler"));

        var yigin = Ui.Dikey(16);
        // Only adds a warning when no valid licence is found; the forms are still drawn and saving
        // is not blocked here.
        if (Atd.GecerliLisans(app) is null)
            yigin.Children.Add(Ui.Uyari("Geçerli çevre izin / lisans belgesi (ya da GFB) bulunamadı: giriş kabulleri lisans kapsamı denetiminden geçemez. Uyum › Belge ve lisanslar ekranından lisansı ve kapsamını girin.", "hata"));

        // One weight control serves both branches, and the indicator panel writes into it. Only
        // the branch that is drawn adds it to a form, so it never has two parents.
        var agirlik = Ui.Sayi(null, null, 0, "kg", true);
        agirlik.MinWidth = 160;
        // Starts as "elle". Taking a stable reading from the indicator switches it to "indikator".
        var kaynak = Ui.Secim("Tartım kaynağı", new[]
        {
            new SecimOgesi("elle", "Elle giriş"),
            new SecimOgesi("indikator", "İndikatör (seri port)"),
            new SecimOgesi("kantar_dosyasi", "Kantar programı")
        }, "elle");
        var elleNeden = Ui.Metin("Elle giriş gerekçesi", null, "ör. İndikatör arızalı, servis çağrıldı");

        // Relabels the shared weight control for the current branch and returns the same instance.
        UIElement AgirlikAlani(string etiket)
        {
            agirlik.Etiket = etiket;
            return agirlik;
        }

        // Built before the branch so that either form receives the indicator's reading through
        // agirlik and kaynak.
        var ind = IndikatorPaneli(app, agirlik, kaynak);
        yigin.Children.Add(Ui.Kart(ind, "İndikatör"));

        UIElement sag;
        // The second-weighing form appears only for a weighing still in state ilk_tartim_alindi.
        // Any other state, or no id at all, falls through to the new-weighing form.
        if (tartim is not null && tartim.Metin("durum") == "ilk_tartim_alindi")
        {
            var ilkKalemler = app.Kalemler("tartim", id);
            var satirlar = new List<KalemSatiri>();
            // Makes one row per existing item plus two blank rows; for example, one saved item
            // gives three rows. Rows left without a waste code or product are dropped later
            // because Kayit() returns null for them.
            for (int i = 0; i < ilkKalemler.Count + 2; i++)
                satirlar.Add(new KalemSatiri(i < ilkKalemler.Count ? ilkKalemler[i] : null, kodSecim, urunSecim, islemSecim, alanSecim, ambalajSecim));
            var irsaliye = Ui.Metin("Sevk irsaliyesi no");
            var onayKutu = Ui.OnayKutusu("Yönetici onayı");
            var onayAciklama = Ui.Metin("Onay açıklaması (kapsam dışı / kapasite üstü / UATF'siz / yüksek kesinti)");
            // Direction decides the label of the second weight: a "giris" vehicle is weighed
            // empty, a "cikis" vehicle is weighed loaded. Only "cikis" gets the dispatch-note
            // field.
            bool girisMi = tartim.Metin("yon") == "giris";

            var ozet = Ui.TanimListesi(("Fiş", tartim.Metin("fis_no")), ("Yön", app.Goster("tartim", "yon", tartim["yon"])),
                ("Cari", AtdArayuz.Ad(app, "cari", tartim["cari_id"])), ("Plaka / şoför", tartim.Metin("plaka") + (tartim.Bos("sofor_adi") ? "" : " · " + tartim.Metin("sofor_adi"))),
                ("1. tartım", Atd.Kg(tartim.Ondalik("ilk_tartim_kg")) + " · " + Tr.TarihSaatBicim(tartim["ilk_tartim_zamani"]) + " · " + app.Goster("tartim", "tartim_kaynagi", tartim["tartim_kaynagi"])));
            var form = Ui.Form(
                (AgirlikAlani(girisMi ? "2. tartım — boşalmış araç (kg)" : "2. tartım — yüklü araç (kg)"), AlanGenisligi.Yarim),
                (kaynak, AlanGenisligi.Yarim),
                (elleNeden, AlanGenisligi.Tam));
            // Added after Ui.Form, so the width is set through Genislik rather than through the
            // tuple form used above.
            if (!girisMi)
                form.Children.Add(Genislik(irsaliye, AlanGenisligi.Yarim));

            void Tamamla()
            {
                // Returns without saving for users without write permission, even though the
                // button is hidden from them.
                if (!yazabilir) return;
                // Collects the item records outside the save block and keeps only rows that have a
                // waste code or a product.
                var gonderilen = satirlar.Select(s => s.Kayit()).Where(k => k is not null).Select(k => k!).ToList();
                if (KayitIslemleri.Dene(app, () =>
                {
                    // Throws inside the block, before Kaydet is reached, so nothing is written
                    // when there are no items.
                    if (gonderilen.Count == 0)
                        throw new Hata("En az bir yük kalemi (atık kodu ya da ürün) girin.");
                    var kayit = new Kayit
                    {
                        ["ikinci_tartim_kg"] = agirlik.Deger,
                        ["ikinci_tartim_zamani"] = Tr.Simdi(),
                        ["durum"] = "tamamlandi",
                        ["irsaliye_no"] = string.IsNullOrWhiteSpace(irsaliye.Deger) ? null : irsaliye.Deger.Trim()
                    };
                    // Source fields are written only when "elle" is selected. The reason falls
                    // back to the one stored at the first weighing if the field is blank. For any
                    // other source, the first weighing's source is left unchanged because the
                    // record omits it.
                    if (kaynak.SeciliDeger == "elle")
                    {
                        kayit["tartim_kaynagi"] = "elle";
                        kayit["elle_giris_nedeni"] = !string.IsNullOrWhiteSpace(elleNeden.Deger) ? elleNeden.Deger.Trim() : tartim["elle_giris_nedeni"];
                    }
                    // Approval is written only for Yetkili users who ticked the box, matching the
                    // condition under which the box is shown.
                    if (Atd.Yetkili(app) && onayKutu.Deger)
                    {
                        kayit["yonetici_onayi"] = 1;
                        kayit["onay_aciklamasi"] = onayAciklama.Deger;
                    }
                    // Updates the existing weighing with its items. The record is then read back
                    // because net_kg and toplam_kabul_kg are never set on this page, yet the
                    // message needs them.
                    app.Kaydet("tartim", kayit, id, gonderilen);
                    var son = app.Bul("tartim", id);
                    app.Bildir("basari", son.Metin("fis_no") + " tamamlandı: net " + Atd.Kg(son.Ondalik("net_kg")) + ", "
                        + (son.Metin("yon") == "giris" ? "kabul " : "sevk ") + Atd.Kg(son.Ondalik("toplam_kabul_kg"))
                        + ". Kantar fişini Yazdır menüsünden alın.");
                }))
                {
                    // Runs only after a successful save: it notifies other views, resets the page
                    // and opens the completed record by its id.
                    KayitIslemleri.Duyur("tartim", 0);
                    Sifirla();
                    Gezgin.Ac("tartim", id);
                }
            }

            var tamamlaButonu = Ui.Buton("Tartımı tamamla", "ana", "onay", Tamamla);
            var izgara = KalemIzgarasi(satirlar);
            var ikinci = Ui.Dikey(14, ozet, form, Ui.UstBaslik("Yük kalemleri"), Ui.YatayKaydirici(izgara),
                Ui.Ipucu("Tek kalemde pay boş bırakılır, net ağırlığın tamamı yazılır. Çok kalemde kg ya da % girin; bir kalem boş kalırsa kalan ağırlık ona yazılır (fark 0,5 kg'yi aşamaz). Kesinti boşsa carinin sözleşmesinden gelir; üst sınırı aşan kesinti yönetici onayı ister. Tehlikeli atıkta UATF no ve tehlikeli atık deposu zorunludur."));
            if (Atd.Yetkili(app))
                ikinci.Children.Add(Ui.Form((onayKutu, AlanGenisligi.Yarim), (onayAciklama, AlanGenisligi.Tam)));
            ikinci.Children.Add(Ui.Yatay(8, yazabilir ? tamamlaButonu : null, Ui.Buton("Vazgeç", "hayalet", null, Sifirla)));

            // Rejection needs only this reason. The items grid and the second weight are ignored.
            var redNeden = Ui.Metin("Ret nedeni", null, "ör. Lisans kapsamı dışı atık, yoğun yabancı madde, UATF yok", true);
            redNeden.MinWidth = 380;

            // Ret: stok ve cari hareketi oluşmadan fiş 'reddedildi' olarak kapanır.
            void RedEt()
            {
                if (!yazabilir) return;
                if (KayitIslemleri.Dene(app, () =>
                {
                    // The validation error is tied to the red_nedeni field, and the throw comes
                    // before the save.
                    if (string.IsNullOrWhiteSpace(redNeden.Deger))
                        throw new DogrulamaHatasi("red_nedeni", "Ret nedeni yazın.");
                    // Saves only the status and reason on the existing weighing, with no item
                    // list.
                    app.Kaydet("tartim", new Kayit { ["durum"] = "reddedildi", ["red_nedeni"] = redNeden.Deger.Trim() }, id);
                    app.Bildir("basari", tartim.Metin("fis_no") + " reddedildi; stok ve cari hareketi oluşmadı.");
                }))
                {
                    KayitIslemleri.Duyur("tartim", 0);
                    Sifirla();
                }
            }

            var reddetButonu = Ui.Buton("Yükü reddet", "tehlike", "kapat", RedEt);
            reddetButonu.VerticalAlignment = VerticalAlignment.Bottom;
            // The right column holds the second-weighing card and, for users who can write, the
            // rejection card; for other users null is passed in its place.
            sag = Ui.Dikey(16,
                Ui.Kart(ikinci, "İkinci tartım — " + tartim.Metin("plaka")),
                yazabilir ? Ui.Kart(AtdArayuz.SatirFormu(redNeden, reddetButonu), "Ret kaydı") : null);
        }
        else
        {
            // Set by "Tartıma al" in the arrived-trips list. The trip pre-fills the plate,
            // vehicle, party, driver, waste code, e-UATF and the linked trip below.
            long? seferId = Atd.Id(b.Al("sefer"));
            var sefer = seferId.HasValue ? app.Bul("sefer", seferId.Value) : null;
            // A weighing whose state is not ilk_tartim_alindi, such as a completed or rejected
            // one, only produces an information note, and a new weighing can still be entered.
            if (tartim is not null)
                yigin.Children.Add(Ui.Uyari(tartim.Metin("fis_no") + " fişi " + Tr.TrKucuk(app.Goster("tartim", "durum", tartim["durum"])) + " durumunda; yeni tartım açabilirsiniz.", "bilgi"));

            var yon = Ui.Secim("Yön", new[]
            {
                new SecimOgesi("giris", "Giriş (atık kabulü)"),
                new SecimOgesi("cikis", "Çıkış (ürün / atık sevki)")
            }, "giris");
            // The plate starts from the display name of the trip's vehicle, when the trip has one.
            var plaka = Ui.Metin("Plaka", sefer is not null && !sefer.Bos("arac_id") ? app.GorunumAdi("arac", sefer.Tam("arac_id")) : null, "41 ABC 123", true);
            var arac = Ui.Secim("Kayıtlı araç", aracSecim, sefer is not null && !sefer.Bos("arac_id") ? S(sefer.Tam("arac_id")) : null, "—");
            var cari = Ui.AramaliSecim("Cari (gönderen / alıcı)", cariSecim, sefer is not null ? S(sefer.Tam("cari_id")) : null, "Aramak için yazın…", true);
            var sofor = Ui.Metin("Şoför", sefer is not null && !sefer.Bos("sofor_id") ? app.KullaniciAdi(sefer.Tam("sofor_id")) : null);
            var atik = Ui.Secim("Atık kodu (girişte zorunlu)", kodSecim, sefer is not null && !sefer.Bos("atik_kodu_id") ? S(sefer.Tam("atik_kodu_id")) : null, "Seçiniz…");
            var islem = Ui.Secim("İşlem kodu", islemSecim, null, "Koddaki varsayılan");
            var urun = Ui.Secim("Ürün (çıkışta)", urunSecim, null, "—");
            var uatf = Ui.Metin("e-UATF no", sefer?.MetinVeyaNull("uatf_no"));
            var alan = Ui.Secim("Depo alanı", alanSecim, null, "İkinci tartımda seçilebilir");
            var seferAlani = Ui.Secim("Bağlı sefer", seferSecim, sefer is not null ? S(sefer.Id) : null, "—");
            var ambalaj = Ui.Secim("Ambalaj", ambalajSecim, "dokme");
            var adet = Ui.Sayi("Adet", null, 0);
            // Left empty, the cut rate stays null in the item; the label says the contract rate
            // then applies.
            var kesinti = Ui.Sayi("Kesinti % (boş: sözleşme)", null, 1);
            kesinti.SabitBasamak = false;
            var disFis = Ui.Metin("Kantar programı fiş no");
            // The label shows the tare age limit from the sector setting dara_gecerlilik_gun,
            // which defaults to 90 days.
            var sabit = Ui.OnayKutusu("Araç sabit darasıyla tek tartımda tamamla (dara "
                + app.SektorAyarTam("dara_gecerlilik_gun", 90).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " günden eski olmamalı; depo alanı seçin)");
            // Choosing a registered vehicle fills the plate only when the plate is blank, so a
            // typed plate is never overwritten.
            arac.Degisti += (_, _) =>
            {
                if (Atd.Id(arac.SeciliDeger) is { } aracId && string.IsNullOrWhiteSpace(plaka.Deger))
                    plaka.Deger = app.GorunumAdi("arac", aracId);
            };

            var form = Ui.Form(
                (yon, AlanGenisligi.UcteBir), (plaka, AlanGenisligi.UcteBir), (arac, AlanGenisligi.UcteBir),
                (cari, AlanGenisligi.UcteIki), (sofor, AlanGenisligi.UcteBir),
                (atik, AlanGenisligi.UcteIki), (islem, AlanGenisligi.UcteBir),
                (urun, AlanGenisligi.UcteBir), (uatf, AlanGenisligi.UcteBir), (alan, AlanGenisligi.UcteBir),
                (seferAlani, AlanGenisligi.UcteBir),
                (ambalaj, AlanGenisligi.Ceyrek), (adet, AlanGenisligi.Ceyrek), (kesinti, AlanGenisligi.Ceyrek), (disFis, AlanGenisligi.Ceyrek),
                (AgirlikAlani("1. tartım (kg)"), AlanGenisligi.Yarim), (kaynak, AlanGenisligi.Yarim),
                (elleNeden, AlanGenisligi.Tam), (sabit, AlanGenisligi.Tam));

            void IlkTartimiKaydet()
            {
                if (!yazabilir) return;
                long yeni = 0;
                // Read before the save so the success branch uses the same fixed-tare choice that
                // was saved.
                bool sabitMi = sabit.Deger;
                if (KayitIslemleri.Dene(app, () =>
                {
                    // Any source other than the three known codes, such as an empty selection, is
                    // stored as "elle".
                    string kaynakKodu = Kaynaklar.Contains(kaynak.SeciliDeger) ? kaynak.SeciliDeger : "elle";
                    // One timestamp serves as the first weighing time and, with fixed tare, as the
                    // second weighing time too.
                    string simdi = Tr.Simdi();
                    // Any direction other than "cikis" is saved as "giris". With fixed tare the
                    // record is created directly as tamamlandi instead of waiting for a second
                    // weighing.
                    var kayit = new Kayit
                    {
                        ["yon"] = yon.SeciliDeger == "cikis" ? "cikis" : "giris",
                        ["cari_id"] = Atd.Id(cari.SeciliDeger),
                        ["plaka"] = Atd.Metin(plaka.Deger),
                        ["arac_id"] = Atd.Id(arac.SeciliDeger),
                        ["sofor_adi"] = Atd.Metin(sofor.Deger).Length > 0 ? Atd.Metin(sofor.Deger) : null,
                        ["sefer_id"] = Atd.Id(seferAlani.SeciliDeger),
                        ["ilk_tartim_kg"] = agirlik.Deger,
                        ["ilk_tartim_zamani"] = simdi,
                        ["operator_id"] = app.Kimlik.KullaniciId,
                        ["tartim_kaynagi"] = kaynakKodu,
                        ["elle_giris_nedeni"] = kaynakKodu == "elle" && Atd.Metin(elleNeden.Deger).Length > 0 ? Atd.Metin(elleNeden.Deger) : null,
                        ["dis_kantar_fis_no"] = Atd.Metin(disFis.Deger).Length > 0 ? Atd.Metin(disFis.Deger) : null,
                        ["durum"] = sabitMi ? "tamamlandi" : "ilk_tartim_alindi",
                        ["sabit_dara_kullan"] = sabitMi ? 1 : 0,
                        ["ikinci_tartim_zamani"] = sabitMi ? simdi : null
                    };
                    // Araç seçilmediyse plakadan kayıtlı araç bulunur; plaka boşsa seçilen aracınki yazılır.
                    if (kayit["arac_id"] is null && kayit.Metin("plaka").Length > 0)
                    {
                        // Matches normalized plates against the active vehicles. The loop does not
                        // stop at the first match, so when several vehicles match, the last one
                        // listed is kept.
                        string normal = Atd.PlakaNormal(kayit.Metin("plaka"));
                        foreach (var k in app.Listele("arac", new Kosul { ["aktif"] = 1 }))
                            if (Atd.PlakaNormal(k.Metin("plaka")) == normal)
                                kayit["arac_id"] = k.Id;
                    }
                    // A blank plate with a chosen vehicle takes that vehicle's plate; a vehicle
                    // that cannot be found gives an empty string.
                    if (kayit.Metin("plaka").Length == 0 && kayit["arac_id"] is not null)
                        kayit["plaka"] = app.Bul("arac", kayit.Tam("arac_id"))?.Metin("plaka") ?? "";

                    // The first weighing saves exactly one item built from this form, and the
                    // second-weighing form later loads it as its first row.
                    var kalem = new Kayit { ["atik_kodu_id"] = Atd.Id(atik.SeciliDeger), ["urun_id"] = Atd.Id(urun.SeciliDeger) };
                    kalem["islem_kodu"] = string.IsNullOrEmpty(islem.SeciliDeger) ? null : islem.SeciliDeger;
                    kalem["uatf_no"] = Atd.Metin(uatf.Deger).Length > 0 ? Atd.Metin(uatf.Deger) : null;
                    kalem["depo_alani_id"] = Atd.Id(alan.SeciliDeger);
                    kalem["kesinti_orani"] = kesinti.Deger;
                    kalem["ambalaj_tipi"] = string.IsNullOrEmpty(ambalaj.SeciliDeger) ? "dokme" : ambalaj.SeciliDeger;
                    // The cast drops any fraction of the count, so 2.7 would become 2.
                    kalem["adet"] = adet.Deger is { } adetDeger ? (long)adetDeger : (long?)null;

                    // A null id creates a new weighing; the returned id is kept in yeni so the
                    // record can be opened after success.
                    yeni = app.Kaydet("tartim", kayit, null, new[] { kalem });
                    var son = app.Bul("tartim", yeni);
                    if (sabitMi)
                    {
                        app.Bildir("basari", son.Metin("fis_no") + " sabit darayla tamamlandı: net " + Atd.Kg(son.Ondalik("net_kg"))
                            + ", kabul " + Atd.Kg(son.Ondalik("toplam_kabul_kg")) + ".");
                        // Returns early so the first-weighing message is not shown for a weighing
                        // that is already complete.
                        return;
                    }
                    app.Bildir("basari", son.Metin("fis_no") + ": ilk tartım alındı (" + Atd.Kg(son.Ondalik("ilk_tartim_kg"))
                        + "). Araç boşaltınca / yüklenince ikinci tartımı alın.");
                }))
                {
                    // After success the page resets. A fixed-tare weighing opens its completed
                    // record; otherwise the vehicle now shows in the waiting list.
                    KayitIslemleri.Duyur("tartim", 0);
                    Sifirla();
                    if (sabitMi) Gezgin.Ac("tartim", yeni);
                }
            }

            var kaydet = Ui.Buton("Tartımı al ve kaydet", "ana", "terazi", IlkTartimiKaydet);
            // Users without write permission see a note instead of the save button.
            UIElement eylem = yazabilir ? kaydet : Ui.Uyari("Tartım kaydetme yetkiniz yok.", "bilgi");
            sag = Ui.Kart(Ui.Dikey(14, form, eylem), "Yeni tartım");
        }

        sol.VerticalAlignment = VerticalAlignment.Top;
        if (sag is FrameworkElement sagOge)
            sagOge.VerticalAlignment = VerticalAlignment.Top;
        // The right column is given 1.9 times the width of the left one.
        yigin.Children.Add(Ui.Kolonlar(16, (sol, 1), (sag, 1.9)));

        var icerik = new SayfaIcerigi(yigin, null);
        icerik.Aksiyonlar.Add(Ui.Buton("Kantar fişleri", "hayalet", "liste", () => Gezgin.Liste("tartim", null)));
        // The audit report action appears only for the "cevre" role.
        if (app.Kimlik.RolIzinli(new[] { "cevre" }))
            icerik.Aksiyonlar.Add(Ui.Buton("Kantar denetim raporu", "hayalet", "kalkan", () => Gezgin.Rapor("kantar-denetim")));
        return icerik;
    }

    /// <summary>
    /// Sets the form-grid width on an element added outside Ui.Form and returns the element so it
    /// can be used inline.
    /// </summary>
    private static UIElement Genislik(UIElement oge, AlanGenisligi g)
    {
        FormIzgarasi.SetGenislik(oge, g);
        return oge;
    }

    /// <summary>Seri indikatör paneli; kantar boyunca aynı oturumu gösterir ve kararlı ağırlığı hedef alana yazar.</summary>
    private static UIElement IndikatorPaneli(Uygulama app, SayiAlani hedef, SecimAlani kaynak)
    {
        // Takes the shared indicator session, so a connection survives page redraws. Settings are
        // reapplied on every draw: threshold default 20, a pattern that captures a signed number
        // with a dot or comma decimal, and baud 9600. An empty pattern setting keeps the pattern
        // already set.
        var ind = SeriIndikator.Ortak;                                // kantar boyunca açık oturum
        ind.Esik = app.SektorAyarOndalik("kararlilik_esigi", 20m);
        string kalip = app.SektorAyarMetin("indikator_kalip", @"([+-]?\d+(?:[.,]\d+)?)");
        if (kalip.Length > 0) ind.Kalip = kalip;
        int baud = (int)app.SektorAyarTam("indikator_baud", 9600);
        var gosterge = new TextBlock { FontSize = 40, FontWeight = System.Windows.FontWeights.SemiBold, Text = "— kg", Margin = new Thickness(0, 0, 0, 6) };
        gosterge.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
        var durumKap = new System.Windows.Controls.ContentControl();

        // Selects the session's current port first, otherwise the first port found. With no ports,
        // a "not found" placeholder is shown.
        var portlar = SeriIndikator.Portlar();
        var portSecim = Ui.Secim(null, portlar.Select(p => new SecimOgesi(p, p)),
            ind.Port ?? portlar.FirstOrDefault(),
            portlar.Count == 0 ? "Seri port bulunamadı" : null);
        portSecim.Width = 170;
        var baglan = Ui.Buton("İndikatöre bağlan", "ikincil", "simsek");
        var al = Ui.Buton("Ağırlığı al", "basari", "indir", null, "İndikatörden kararlı ağırlığı alır");
        // Stays disabled until Yansi sees a stable reading.
        al.IsEnabled = false;
        // Acts as a toggle: a connected session is cut; otherwise it connects on the chosen port.
        // Only InvalidOperationException is caught and reported; with no port selected, a warning
        // explains that the weight can be typed instead.
        baglan.Click += (_, _) =>
        {
            if (ind.Bagli) ind.Kes();
            else if (portSecim.SeciliDeger is { Length: > 0 } port)
            {
                try { ind.Baglan(port, baud); }
                catch (InvalidOperationException ex) { app.Bildir("hata", ex.Message); }
            }
            else app.Bildir("uyari", "Bilgisayarda seri port bulunamadı. İndikatör kablosunu takın ya da USB-seri sürücüsünü kurun; ağırlığı elle de yazabilirsiniz.");
        };
        // Does nothing without a reading. Otherwise it copies the weight into the form and marks
        // the source as "indikator".
        al.Click += (_, _) =>
        {
            if (ind.SonAgirlik is { } kg) { hedef.Deger = kg; kaynak.SeciliDeger = "indikator"; }
        };
        // Passes the update to the display's dispatcher so Yansi runs on the display's thread,
        // whichever thread raises Degisti.
        void Yansit(object? s, EventArgs e) => gosterge.Dispatcher.BeginInvoke(new Action(Yansi));
        // Redraws the weight and status. When connected, the badge shows stable, PLC request or
        // fluctuating, and a PLC request also shows the raw last line. In the retrying state it
        // shows a reconnect badge with the last error; in other states it shows only the last
        // error, if any.
        void Yansi()
        {
            gosterge.Text = Atd.Kg(ind.SonAgirlik);
            if (ind.Durum == IndikatorDurum.Bagli)
            {
                var durumPanel = new StackPanel
                {
                    Children =
                    {
                        Ui.Rozet(ind.Kararli ? "Kararlı" : ind.Post ? "PLC isteği" : "Dalgalanıyor", ind.Kararli ? "basari" : "uyari")
                    }
                };
                if (ind.Post) durumPanel.Children.Add(Ui.YaziKopyalanabilir("PLC'den ağırlık gönderildi: " + ind.SonSatir, false, 11));
                durumKap.Content = durumPanel;
            }
            else if (ind.Durum == IndikatorDurum.UyariBagli)
                durumKap.Content = new StackPanel
                {
                    Children = { Ui.Rozet("Bağlantı kesildi — yeniden deniyor…", "uyari"), Ui.Ipucu(ind.SonHata ?? "") }
                };
            else
                durumKap.Content = ind.SonHata is null ? null : Ui.YaziKopyalanabilir(ind.SonHata, false, 11);
            // Ties the take-weight button to stability, so an unstable or disconnected reading
            // cannot be taken.
            al.IsEnabled = ind.Kararli;
            // In any state other than connected, when UyariliMi is false, the content is replaced
            // with the last error text, even if the retry badge was just set.
            if (ind.Durum != IndikatorDurum.Bagli && !ind.UyariliMi) durumKap.Content = ind.SonHata is null ? null : Ui.YaziKopyalanabilir(ind.SonHata, false, 11);
            BagliMetni(baglan, ind.Bagli ? "Bağlantıyı kes" : "İndikatöre bağlan");
        }
        // Removes the handler before adding it so repeated Loaded events keep a single
        // subscription. Unloaded detaches it so the shared session stops updating a page that is
        // gone.
        gosterge.Loaded += (_, _) =>
        {
            ind.Degisti -= Yansit;
            ind.Degisti += Yansit;
            Yansi();
        };
        gosterge.Unloaded += (_, _) => ind.Degisti -= Yansit;
        Yansi();

        var panel = new StackPanel();
        panel.Children.Add(gosterge);
        panel.Children.Add(Ui.Yatay(8, durumKap));
        var eylemSatiri = AtdArayuz.SatirFormu(portSecim, baglan, al);
        eylemSatiri.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        // The action row is docked right and added first, and the weight panel fills the remaining
        // space.
        var indDok = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(eylemSatiri, System.Windows.Controls.Dock.Right);
        indDok.Children.Add(eylemSatiri);
        indDok.Children.Add(panel);
        return Ui.Dikey(8, indDok,
            Ui.Ipucu("RS232 / USB-seri indikatör seçilen COM portundan doğrudan okunur (baud ve veri kalıbı Ayarlar › Program ayarlarında). Ağırlık 3 saniye sabit kalınca \"Kararlı\" yanar ve \"Ağırlığı al\" etkinleşir. İndikatör yoksa ağırlığı elle yazın; gerekçe zorunludur."));
    }

    /// <summary>Düğmenin metin öğesini (StackPanel / DockPanel içindeki ilk TextBlock) günceller.</summary>
    private static void BagliMetni(System.Windows.Controls.Button dugme, string metin)
    {
        // Changes only the first TextBlock directly inside a StackPanel or DockPanel content;
        // nested panels are not searched. Any other content is replaced by the plain string.
        if (dugme.Content is StackPanel sp)
        {
            foreach (var o in sp.Children)
                if (o is TextBlock tb) { tb.Text = metin; return; }
        }
        else if (dugme.Content is System.Windows.Controls.DockPanel dp)
        {
            foreach (var o in dp.Children)
                if (o is TextBlock tb) { tb.Text = metin; return; }
        }
        else if (dugme.Content is TextBlock t) t.Text = metin;
        else dugme.Content = metin;
    }

    /// <summary>Yük kalemlerini başlık satırıyla aynı sütun genişliklerinde dizer.</summary>
    private static Grid KalemIzgarasi(List<KalemSatiri> satirlar)
    {
        // The headers must follow the same order as KalemSatiri.Hucreler, since header i and cell
        // i share column i.
        string[] basliklar = { "Atık kodu", "Ürün (çıkışta)", "İşlem", "UATF no", "Pay kg", "Pay %", "Kesinti %", "Depo alanı", "Ambalaj", "Adet" };
        var izgara = new Grid();
        // Column widths are the first row's cell widths plus 8 for the right margin. With no rows,
        // ten columns of width 8 are made, one per header.
        foreach (double genislik in satirlar.Count > 0 ? satirlar[0].Hucreler().Select(h => h.Genislik).ToArray() : new double[basliklar.Length])
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(genislik + 8) });
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < basliklar.Length; i++)
        {
            var h = Ui.Yazi(basliklar[i], true, 12);
            h.Margin = new Thickness(0, 0, 8, 6);
            Grid.SetColumn(h, i);
            izgara.Children.Add(h);
        }
        // Header cells sit in row 0, so item i goes in grid row i + 1.
        for (int i = 0; i < satirlar.Count; i++)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int c = 0;
            foreach ((FrameworkElement oge, double genislik) in satirlar[i].Hucreler())
            {
                oge.Width = genislik;
                oge.Margin = new Thickness(0, 0, 8, 6);
                Grid.SetRow(oge, i + 1);
                Grid.SetColumn(oge, c++);
                izgara.Children.Add(oge);
            }
        }
        return izgara;
    }

    /// <summary>
    /// The allowed source codes, the same values offered in the weight-source selection.
    /// </summary>
    private static readonly string[] Kaynaklar = { "indikator", "kantar_dosyasi", "elle" };

    /// <summary>İkinci tartımda girilen tek bir yük kalemi; <see cref="Kayit"/> ile kalem kaydına dönüşür.</summary>
    private sealed class KalemSatiri
    {
        /// <summary>
        /// The id of an item loaded from the first weighing, or null for a blank extra row. It is
        /// written back into the item record.
        /// </summary>
        private readonly long? _id;
        public KalemSatiri(Kayit? k, List<SecimOgesi> kodlar, List<SecimOgesi> urunler, List<SecimOgesi> islemler, List<SecimOgesi> alanlar, List<SecimOgesi> ambalajlar)
        {
            _id = k?.Id;
            Atik = Ui.Secim(null, kodlar, k is null || k.Bos("atik_kodu_id") ? null : S(k.Tam("atik_kodu_id")), "Seçiniz…");
            Urun = Ui.Secim(null, urunler, k is null || k.Bos("urun_id") ? null : S(k.Tam("urun_id")), "—");
            Islem = Ui.Secim(null, islemler, k?.MetinVeyaNull("islem_kodu"), "Varsayılan");
            Uatf = Ui.Metin(null, k?.MetinVeyaNull("uatf_no"));
            PayKg = Ui.Sayi(null, k?.OndalikVeyaNull("brut_pay_kg"), 0);
            PayOran = Ui.Sayi(null, k?.OndalikVeyaNull("pay_orani"), 1, null, false, null, null, 0, 100);
            PayOran.SabitBasamak = false;
            Kesinti = Ui.Sayi(null, k?.OndalikVeyaNull("kesinti_orani"), 1, null, false, null, null, 0, 100);
            Kesinti.SabitBasamak = false;
            Kesinti.ToolTip = "Boş: sözleşme";
            Alan = Ui.Secim(null, alanlar, k is null || k.Bos("depo_alani_id") ? null : S(k.Tam("depo_alani_id")), "Seçiniz…");
            Ambalaj = Ui.Secim(null, ambalajlar, k?.MetinVeyaNull("ambalaj_tipi") ?? "dokme");
            Adet = Ui.Sayi(null, k?.OndalikVeyaNull("adet"), 0);
        }
        public SecimAlani Atik { get; }
        public SecimAlani Urun { get; }
        public SecimAlani Islem { get; }
        public MetinAlani Uatf { get; }
        public SayiAlani PayKg { get; }
        public SayiAlani PayOran { get; }
        public SayiAlani Kesinti { get; }
        public SecimAlani Alan { get; }
        public SecimAlani Ambalaj { get; }
        public SayiAlani Adet { get; }
        /// <summary>Izgaranın sütun sırasıyla aynı genişlikler; başlık ve veri satırları eşleşir.</summary>
        public IEnumerable<(FrameworkElement Oge, double Genislik)> Hucreler() =>
        [
            (Atik, 250), (Urun, 190), (Islem, 110), (Uatf, 150), (PayKg, 100), (PayOran, 80),
            (Kesinti, 90), (Alan, 190), (Ambalaj, 120), (Adet, 80)
        ];
        /// <summary>Atık kodu ya da ürün seçilmemişse null döner.</summary>
        public Kayit? Kayit()
        {
            // Returns null when neither a code nor a product is chosen. For example, a row with
            // only a product and 40 in Pay % gives an item with a null waste code, that product
            // and pay_orani 40.
            long? atik = Atd.Id(Atik.SeciliDeger);
            long? urun = Atd.Id(Urun.SeciliDeger);
            if (atik is null && urun is null) return null;
            var kayit = new Kayit { ["atik_kodu_id"] = atik, ["urun_id"] = urun };
            kayit["islem_kodu"] = string.IsNullOrEmpty(Islem.SeciliDeger) ? null : Islem.SeciliDeger;
            kayit["uatf_no"] = Atd.Metin(Uatf.Deger).Length > 0 ? Atd.Metin(Uatf.Deger) : null;
            kayit["depo_alani_id"] = Atd.Id(Alan.SeciliDeger);
            kayit["brut_pay_kg"] = PayKg.Deger;
            kayit["pay_orani"] = PayOran.Deger;
            kayit["kesinti_orani"] = Kesinti.Deger;
            kayit["ambalaj_tipi"] = string.IsNullOrEmpty(Ambalaj.SeciliDeger) ? "dokme" : Ambalaj.SeciliDeger;
            // The count's fraction is dropped by the cast, as in the first-weighing item.
            kayit["adet"] = Adet.Deger is { } adet ? (long)adet : (long?)null;
            if (_id.HasValue) kayit["id"] = _id;
            return kayit;
        }
    }
}
