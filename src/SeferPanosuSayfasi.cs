/*
 * Renders the trip (sefer) page in one of two views. When the user's role is sofor, it lists that
 * user's active trips with step-by-step status controls. Otherwise it lists unplanned requests
 * with assignment rows, status counts for the chosen date, and that date's trips grouped into one
 * column per vehicle. Both views draw each trip with the local SeferKarti function. Every write
 * goes through Islem, which checks write permission and driver ownership, runs the save, announces
 * "sefer" and redraws for the same date.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AtikDenge;
using CY.Veri;
using CY.Arayuz;

namespace AtikDenge;

/// <summary>Sefer yönetimi (masaüstü) ve şoför operasyon ekranı (mobil): talepler → plan → atama → mesafe (km) → durum ilerletme.</summary>
public static class SeferPanosuSayfasi
{
    /// <summary>Bir sonraki durum geçişi (durum → yeni durum + düğme etiketi).</summary>
    static readonly System.Collections.Generic.Dictionary<string, (string Yeni, string Etiket)> Sonraki =
        new(System.StringComparer.Ordinal)
        {
            ["planlandi"] = ("yolda", "Yola çıktım"),
            ["yolda"] = ("yuklendi", "Yüklendi"),
            ["yuklendi"] = ("tesise_ulasti", "Tesise ulaştım")
        };
    /// <summary>
    /// Maps lisans_turu codes to the short labels used in vehicle options; a code missing from the
    /// map is shown as its raw value.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string> LisansKisa =
        new(System.StringComparer.Ordinal)
        {
            ["tehlikeli"] = "tehlikeli", ["her_ikisi"] = "tehlikeli + tehlikesiz",
            ["tehlikesiz"] = "tehlikesiz", ["yok"] = "lisanssız"
        };

    /// <summary>
    /// Computes the date, role and permission once, defines local helpers that capture them, and
    /// returns a SayfaIcerigi from either the driver branch or the management branch.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // From here on tarih is treated as a yyyy-MM-dd string: ParseExact below throws a
        // FormatException on any other shape, and Git and the queries pass it on unchanged.
        var tarih = Alan.TarihCoz(Atd.Metin(b.Al("tarih"))) ?? Tr.Bugun();
        var soforMu = app.Kimlik.Rol == "sofor";
        // A missing user id becomes 0, so the ownership check and the driver query both compare
        // sofor_id against 0 in that case.
        var uid = app.Kimlik.KullaniciId ?? 0L;
        // Gates every edit control and every save; without it the page is read-only, and Islem
        // silently does nothing.
        var yazabilir = app.Kimlik.Izin("sefer", "yaz");
        var firma = app.Ayar("firma_adi") ?? string.Empty;
        var tarihGirdi = Ui.Tarih(null, System.DateTime.ParseExact(tarih, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        tarihGirdi.Width = 160;
        // Stacks a small caption above an input so the mobile km and e-UATF fields carry visible
        // labels.
        System.Windows.UIElement Etiketli(string etiket, System.Windows.FrameworkElement girdi)
        {
            var s = new StackPanel();
            s.Children.Add(Ui.Yazi(etiket, true, 11.5, false, false));
            s.Children.Add(girdi);
            return s;
        }

        // Clears all other page parameters before setting only tarih, so navigation keeps just the
        // date.
        void Git(string t)
        {
            b.Parametreler.Clear();
            b.Parametreler["tarih"] = t;
            b.Yenile();
        }

        // The steps run in a fixed order: the permission check, then the ownership check, then the
        // save. A sofor acting on a trip assigned to someone else gets a "not found" message. The
        // announcement and redraw happen only when Dene returns true.
        void Islem(Kayit s, System.Action fn)
        {
            if (!yazabilir) return;
            if (soforMu && s.Tam("sofor_id") != uid)
            {
                app.Bildir("hata", "Sefer bulunamadı.");
                return;
            }
            if (KayitIslemleri.Dene(app, fn))
            {
                KayitIslemleri.Duyur("sefer");
                Git(tarih);
            }
        }

        // Göster falls back to the current tarih when the picker is empty; the other two buttons
        // shift tarih by one day in either direction.
        var govde = Ui.Dikey(16, Ui.Kart(AtdArayuz.SatirFormu(
            tarihGirdi,
            Ui.Buton("Göster", "ikincil", "takvim", () => Git(tarihGirdi.Deger?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? tarih)),
            Ui.Buton("Önceki gün", "hayalet", "geri", () => Git(Tr.TarihEkle(tarih, -1, "day"))),
            Ui.Buton("Sonraki gün", "hayalet", "ileri", () => Git(Tr.TarihEkle(tarih, 1, "day"))))));

        // Şoför: kendisine atanmış açık seferler.
        if (soforMu)
        {
            // Returns at most 50 of the driver's trips in the SeferAktif status, sorted by planned
            // date and then by route order.
            var benimki = app.Listele("sefer", new Kosul { ["sofor_id"] = uid, ["durum"] = Atd.SeferAktif }, "planlanan_tarih ASC, sira ASC", 50);
            govde.Children.Add(benimki.Count > 0
                ? (System.Windows.UIElement)Ui.Dikey(0, benimki.Select(s => SeferKarti(s, true)).ToArray())
                : Ui.Kart(Ui.Bos("Size atanmış açık sefer yok.", "arac")));
            // Returning here means none of the management queries below run for a sofor.
            return new SayfaIcerigi(govde, "Seferlerim") { AltBaslik = "Durumu sırayla ilerletin: yola çıkış, yükleme, tesise varış" };
        }

        // ---- Yönetim: planlanmamış talepler + seçili gün panosu ----
        var talepler = app.Listele("sefer", new Kosul { ["durum"] = "talep" }, "talep_zamani ASC", 50);
        // Only vehicles with aktif = 1 can be offered for assignment.
        var araclar = app.Listele("arac", new Kosul { ["aktif"] = 1 }, "plaka ASC");
        // Builds option text from the plate, the license label, an ADR marker when adr_uygun is
        // set, and the capacity. For example, kapasite_kg 12500 is divided by 1000 to give 12.5
        // before being formatted with one decimal.
        var aracSecenek = araclar.Select(a => new SecimOgesi(Atd.Duz(a.Id),
            a.Metin("plaka") + " · " + (LisansKisa.TryGetValue(a.Metin("lisans_turu"), out var kv) ? kv : a.Metin("lisans_turu"))
            + (a.Bos("adr_uygun") ? string.Empty : " · ADR") + (a.Bos("kapasite_kg") ? string.Empty : " · " + Tr.SayiKisa(a.Ondalik("kapasite_kg") / 1000, 1) + " t"))).ToList();
        // Driver options are active users whose role is sofor, ordered by name.
        var soforSecenek = app.Db.Satirlar("SELECT `id`, `ad` FROM `sistem_kullanici` WHERE `rol` = 'sofor' AND `aktif` = 1 ORDER BY `ad`")
            .Select(u => new SecimOgesi(Atd.Duz(u.Id), u.Metin("ad"))).ToList();
        var talepKart = Ui.Dikey(8);
        foreach (var t in talepler)
        {
            talepKart.Children.Add(SeferKarti(t, false));
            if (!yazabilir) continue;
            // Each picker is preselected from the request's existing arac_id and sofor_id, so a
            // partly filled request keeps its values.
            var aracSecim = Ui.Secim(null, aracSecenek, t.Bos("arac_id") ? null : Atd.Duz(t.Tam("arac_id")), "Araç…");
            aracSecim.Width = 230;
            var soforSecim = Ui.Secim(null, soforSecenek, t.Bos("sofor_id") ? null : Atd.Duz(t.Tam("sofor_id")), "Şoför…");
            soforSecim.Width = 150;
            // The default planned date is the request's own date when it parses, otherwise the
            // page date.
            var plan = Ui.Tarih(null, System.DateTime.ParseExact(Alan.TarihCoz(t.Metin("planlanan_tarih")) ?? tarih, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            plan.Width = 150;
            // Minimum 0 with a step of 1; the save writes only positive values.
            var sira = Ui.Sayi(null, t.Bos("sira") ? null : t.Ondalik("sira"), 0, null, false, null, null, 1m); sira.Width = 70; sira.ToolTip = "Rota sırası";
            YerTutucu.SetMetin(sira.Kutu, "Sıra");
            // Captures the id for the button closure so the save targets this request.
            var tid = t.Id;
            talepKart.Children.Add(AtdArayuz.SatirFormu(aracSecim, soforSecim, plan,
                sira,
                Ui.Buton("Ata", "ana", "onay", () => Islem(t, () =>
                {
                    // Setting durum to planlandi takes the record out of the talep query on the
                    // next draw. sira 3 is stored as 3L; 0 or empty is stored as null.
                    app.Kaydet("sefer", new Kayit
                    {
                        ["arac_id"] = Atd.Id(aracSecim.SeciliDeger),
                        ["sofor_id"] = Atd.Id(soforSecim.SeciliDeger),
                        ["planlanan_tarih"] = plan.Deger?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? tarih,
                        ["sira"] = sira.Deger is > 0m and var sm ? (object)(long)sm : null,
                        ["durum"] = "planlandi"
                    }, tid);
                    app.Bildir("basari", t.Metin("sefer_no") + " planlandı.");
                }))));
            // Separates one request's card-and-form pair from the next.
            talepKart.Children.Add(Ui.Ayrac(4, 8));
        }

        // The title carries the request count, which is capped by the 50-row limit of the query.
        var talepKarti = Ui.Kart(talepler.Count > 0 ? (System.Windows.UIElement)talepKart : Ui.Bos("Planlanmamış talep yok.", "onay"),
            "Planlanmamış talepler (" + talepler.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");

        // Seçili gün panosu: araç sütunları.
        var gunun = app.Listele("sefer", new Kosul { ["planlanan_tarih"] = tarih, ["durum !="] = "iptal" }, "sira ASC, id ASC", 200);
        // Groups the day's trips by arac_id. aracSirasi records each vehicle's first appearance,
        // so columns follow the sira, id order of the earliest trip.
        var sutunlar = new Dictionary<long, List<Kayit>>(); var aracSirasi = new List<long>();
        foreach (var s in gunun)
        {
            var aid = s.Tam("arac_id");
            if (!sutunlar.ContainsKey(aid)) { sutunlar[aid] = new() { s }; aracSirasi.Add(aid); }
            else sutunlar[aid].Add(s);
        }
        var aracKartlari = new List<System.Windows.UIElement>();
        foreach (var aid in aracSirasi)
        {
            // A vehicle id of 0 skips the lookup and produces the "Araçsız" column title.
            var grup = sutunlar[aid]; var arac = aid != 0 ? app.Bul("arac", aid) : null;
            // Sums estimated weight per column. Trips of 800 and 1700 kg give 2500, shown as 2.5
            // t; a total of 0 leaves the tonnage out of the title.
            var toplamKg = grup.Sum(s => s.Ondalik("tahmini_kg"));
            aracKartlari.Add(Ui.Kart(Ui.Dikey(0, grup.Select(s => SeferKarti(s, false)).ToArray()),
                (arac?.Metin("plaka") ?? "Araçsız") + " · " + grup.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " sefer"
                + (toplamKg > 0 ? " · " + Tr.SayiKisa(toplamKg / 1000, 1) + " t" : string.Empty)));
        }
        // Counts run over gunun, which already excludes iptal; trips in other statuses fall into
        // no tile.
        int Sayisi(System.Func<Kayit, bool> f) => gunun.Count(f);
        govde.Children.Add(Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Planlandı", Sayisi(s => s.Metin("durum") == "planlandi").ToString(System.Globalization.CultureInfo.InvariantCulture), "takvim", "mavi"),
            Ui.Istatistik("Yolda / yüklendi", Sayisi(s => s.Metin("durum") is "yolda" or "yuklendi").ToString(System.Globalization.CultureInfo.InvariantCulture), "arac", "turuncu"),
            Ui.Istatistik("Tesise ulaştı", Sayisi(s => s.Metin("durum") == "tesise_ulasti").ToString(System.Globalization.CultureInfo.InvariantCulture), "terazi", "turkuaz"),
            Ui.Istatistik("Tamamlandı", Sayisi(s => s.Metin("durum") == "tamamlandi").ToString(System.Globalization.CultureInfo.InvariantCulture), "onay", "yesil")
        }, 4, 16, 200));
        // En çok 2 sütun, sütun en az 300 px.
        System.Windows.UIElement pano = aracKartlari.Count > 0
            ? Ui.Izgara(aracKartlari, System.Math.Min(2, aracKartlari.Count), 16, 300)
            : Ui.Kart(Ui.Bos(Tr.TarihBicim(tarih) + " için planlanmış sefer yok.", "takvim"));
        // Sütunlar üstten hizalı, kendi yüksekliklerinde kalır.
        talepKarti.VerticalAlignment = VerticalAlignment.Top;
        // pano is typed as UIElement, so the alignment is set only when it is also a
        // FrameworkElement.
        if (pano is FrameworkElement panoOge) panoOge.VerticalAlignment = VerticalAlignment.Top;
        govde.Children.Add(Ui.Kolonlar(16, ((System.Windows.UIElement)talepKarti, 1), (pano, 2)));
        govde.Children.Add(Ui.Ipucu("Atamada sefer kuralları çalışır: tehlikeli atıkta aracın lisansı \"tehlikeli / her ikisi\" ve ADR uygun olmalı, geçerli ADR uygunluk ve atık taşıma lisansı bulunmalı, şoförün SRC5 ve psikoteknik belgeleri sefer tarihinde geçerli olmalı; tahmini yük araç kapasitesini aşamaz. Süresi dolmuş araç belgesi (sigorta, muayene…) atamayı engeller. \"Tesise ulaştı\" seferler kantar ekranına düşer."));
        var icerik = new SayfaIcerigi(govde, null) { AltBaslik = Tr.TarihUzun(tarih) };
        // The page redraws only when creating the new record returns something non-null.
        if (yazabilir) icerik.Aksiyonlar.Add(Ui.Buton("Yeni talep", "ana", "ekle", () => { if (Gezgin.YeniKayit("sefer") is not null) b.Yenile(); }));
        // SeferKarti is a local function, so the calls above can reach it even though it is
        // declared after this return.
        return icerik;

        // ---- Operasyon kartı (mobil=true: km ve e-UATF girdileri) ----
        System.Windows.UIElement SeferKarti(Kayit s, bool mobil)
        {
            // Each card looks up its own customer, waste code and vehicle name from the record's
            // ids.
            var cari = app.Bul("cari", s.Tam("cari_id"));
            var atik = s.Bos("atik_kodu_id") ? null : app.Bul("atik_kodu", s.Tam("atik_kodu_id"));
            var arac = s.Bos("arac_id") ? "—" : app.GorunumAdi("arac", s.Tam("arac_id"));
            var yig = Ui.Dikey(4);
            var sid = s.Id;
            var baslik = new System.Windows.Controls.DockPanel { LastChildFill = true };
            var rozetDurum = Ui.SecimRozeti(app, "sefer", "durum", s["durum"]); DockPanel.SetDock(rozetDurum, Dock.Right);
            baslik.Children.Add(rozetDurum);
            // The title reads like "3. Unvan" when sira is set; clicking it opens the trip record.
            baslik.Children.Add(Ui.Baglanti((s.Bos("sira") ? string.Empty : Atd.Duz(s.Tam("sira")) + ". ") + (cari?.Metin("unvan") ?? "—"), () => Gezgin.Ac("sefer", sid)));
            yig.Children.Add(baslik);
            yig.Children.Add(Ui.Yazi(s.Metin("sefer_no") + " · " + app.Goster("sefer", "islem_turu", s["islem_turu"])
                + (s.Bos("zaman_araligi") ? string.Empty : " · " + s.Metin("zaman_araligi")), false, 12, false, true));
            if (atik is not null)
            {
                var atikYazi = Ui.Yazi(atik.Metin("kod") + " " + Tr.Kisalt(atik.Metin("ad"), 40), false, 12, false, false);
                yig.Children.Add(atik.Bos("tehlikeli_mi") ? atikYazi
                    : Ui.Yatay(6, atikYazi, Ui.Rozet("tehlikeli", "kirmizi", true)));
            }
            yig.Children.Add(Ui.Yazi((s.Bos("tahmini_kg") ? string.Empty : Atd.Kg(s.Ondalik("tahmini_kg")) + " · ")
                + app.Goster("sefer", "ambalaj_tipi", s["ambalaj_tipi"]) + " · " + arac
                + (s.Bos("sofor_id") ? string.Empty : " · " + app.KullaniciAdi(s.Tam("sofor_id"))), false, 12, false, true));
            // The pickup address wins, and the customer's address is used only when it is empty.
            var konum = Atd.Metin(s["alim_adresi"]); if (konum.Length == 0) konum = Atd.Metin(cari?["adres"]);
            if (konum.Length > 0)
            {
                var konumYigin = Ui.Yatay(6, Ui.Yazi(Tr.Kisalt(konum, 90), true, 12, false, true));
                if (cari is not null && !cari.Bos("konum_linki")) { var link = cari.Metin("konum_linki"); konumYigin.Children.Add(Ui.Baglanti("Konum", () => Ileti.Baglanti(link))); }
                yig.Children.Add(konumYigin);
            }
            if (cari is not null && !cari.Bos("telefon"))
            {
                var tel = cari.Metin("telefon");
                // The "Ara" link copies the phone number rather than dialing it.
                var satir = Ui.Yatay(10, Ui.Baglanti("Ara: " + Tr.TelefonBicim(tel), () => Ileti.Kopyala(tel, "Telefon numarası panoya kopyalandı")));
                var wa = Atd.WaLink(tel, "Sayın " + cari.Metin("unvan") + ", " + s.Metin("sefer_no") + " numaralı atık alım seferi için aracımız (" + arac + ") yola çıktı." + (firma.Length > 0 ? " " + firma : string.Empty));
                // The WhatsApp link is added only when WaLink returns a value; the message embeds
                // the vehicle text and, if set, the company name.
                if (wa is not null) satir.Children.Add(Ui.Baglanti("WhatsApp: aracınız yolda", () => Ileti.Baglanti(wa)));
                yig.Children.Add(satir);
            }
            // Requests in the talep status and trips at tesise_ulasti or later have no entry in
            // Sonraki, so they get no advance row. In the management view, where mobil is false,
            // the row holds only the button.
            if (yazabilir && Sonraki.TryGetValue(s.Metin("durum"), out var sonraki))
            {
                var satirGirdi = AtdArayuz.SatirFormu();
                SayiAlani kmBas = null, kmBit = null;
                MetinAlani uatf = null;
                // Start km is asked only when leaving planlandi and is prefilled from the record.
                if (mobil && s.Metin("durum") == "planlandi")
                {
                    kmBas = Ui.Sayi(null, s.Bos("km_baslangic") ? null : s.Ondalik("km_baslangic"), 0); kmBas.Width = 130; kmBas.ToolTip = "Başlangıç km";
                    satirGirdi.Children.Add(Etiketli("Başlangıç km", kmBas));
                }
                // End km appears when the next status is tesise_ulasti, that is, on a yuklendi
                // trip.
                if (mobil && sonraki.Yeni == "tesise_ulasti")
                {
                    kmBit = Ui.Sayi(null, null, 0); kmBit.Width = 130;
                    satirGirdi.Children.Add(Etiketli("Bitiş km", kmBit));
                }
                // The e-UATF field appears when moving from yolda to yuklendi and is prefilled
                // with any existing number.
                if (mobil && sonraki.Yeni == "yuklendi")
                {
                    uatf = Ui.Metin(null, s.MetinVeyaNull("uatf_no"), "e-UATF no", false, null, null); uatf.Width = 170;
                    satirGirdi.Children.Add(Etiketli("e-UATF no", uatf));
                }
                var yeni = sonraki.Yeni;
                // The closure writes the captured yeni status. Empty fields stay null and are
                // skipped. km values are cast to long, so 12345.7 becomes 12345, and the e-UATF
                // number is trimmed.
                System.Action ilerlet = () => Islem(s, () =>
                {
                    // Boş girdiler kayda yazılmaz.
                    var bilgi = new Kayit { ["durum"] = yeni };
                    if (kmBas?.Deger is { } a) bilgi["km_baslangic"] = (long)a;
                    if (kmBit?.Deger is { } c) bilgi["km_bitis"] = (long)c;
                    if (!string.IsNullOrWhiteSpace(uatf?.Deger)) bilgi["uatf_no"] = uatf.Deger.Trim();
                    app.Kaydet("sefer", bilgi, sid);
                    app.Bildir("basari", s.Metin("sefer_no") + ": " + app.Goster("sefer", "durum", yeni) + ".");
                });
                var ilerletButonu = Ui.Buton(sonraki.Etiket, "ana", "ileri", ilerlet);
                // Bottom alignment keeps the button level with the inputs that have captions above
                // them.
                ilerletButonu.VerticalAlignment = VerticalAlignment.Bottom;
                satirGirdi.Children.Add(ilerletButonu);
                yig.Children.Add(satirGirdi);
            }
            // Tehlikeli atıkta sol kenarda kırmızı şerit.
            var wrap = new Border { Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(atik is not null && !atik.Bos("tehlikeli_mi") ? 3 : 1, 1, 1, 1), Child = yig, Margin = new Thickness(0, 0, 0, 8) };
            // Hazardous waste gets the danger brush together with the 3 px left border set above;
            // all other cards use the line brush and a 1 px border.
            wrap.SetResourceReference(Border.BorderBrushProperty, atik is not null && !atik.Bos("tehlikeli_mi") ? "DangerBrush" : "LineBrush");
            wrap.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            return wrap;
        }
    }
}
