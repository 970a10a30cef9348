/*
 * Reconciles e-UATF forms imported from a MoTAT CSV export with weighbridge (kantar) lines over a
 * date range, and renders that as a page. Ciz reads bas, bit and sekme from the page context and
 * counts uatf_kayit rows per mutabakat_durum group. It then builds cards, stat tiles, a tab
 * segment and one table for the chosen tab. Every action button runs through the local Dene
 * helper, which re-renders the page with the same range and tab when the action succeeds. IceAktar
 * decodes the file, detects the delimiter, maps headers through Norm, splits rows with CsvSatiri
 * and upserts by uatf_no. Eslestir writes a form number onto a weighbridge line and then calls
 * Atd.UatfYenile.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CY.Arayuz;
using CY.Veri;

namespace AtikDenge;

/// <summary>e-UATF / MoTAT ↔ kantar eşleştirme. Dönem bazlı.</summary>
public static class MotatSayfasi
{
    /// <summary>
    /// Valid tab keys. Any other sekme value, including an empty one, falls back to "fark".
    /// </summary>
    private static readonly string[] Sekmeler = { "fark", "eksik", "onay", "eslesti" };

    /// <summary>
    /// Keeps no state between calls. Every filter or tab change rewrites b.Parametreler and calls
    /// b.Yenile, which rebuilds the whole page from those parameters.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Dates are handled as yyyy-MM-dd strings throughout. A missing or unparsable start falls
        // back to Atd.GecenAyBasi(), and a missing end falls back to Tr.Bugun().
        string bas = Alan.TarihCoz(Atd.Metin(b.Al("bas"))) ?? Atd.GecenAyBasi().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string bit = Alan.TarihCoz(Atd.Metin(b.Al("bit"))) ?? Tr.Bugun();
        // Ordinal comparison orders correctly only because both strings are zero-padded
        // yyyy-MM-dd. If the end is earlier than the start, the two are swapped rather than
        // rejected.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        string sekme = Atd.Metin(b.Al("sekme"));
        if (!Sekmeler.Contains(sekme)) sekme = "fark";
        // duzenleme_zamani holds a date and time, so the end bound gets " 23:59:59" appended;
        // otherwise forms issued during the last day would fall outside the range.
        var donem = new Kosul { ["duzenleme_zamani >="] = bas, ["duzenleme_zamani <="] = bit + " 23:59:59" };
        // Gates the import button, the rematch button and the per-row close and match controls.
        // Users without write permission still see every list.
        bool cevreYetkili = app.Kimlik.Izin("uatf_kayit", "yaz");

        // Clears every parameter first, so only bas, bit and sekme survive into the next render.
        void Yenile(string yBas, string yBit, string ySekme) { b.Parametreler.Clear(); b.Parametreler["bas"] = yBas; b.Parametreler["bit"] = yBit; b.Parametreler["sekme"] = ySekme; b.Yenile(); }
        // KayitIslemleri.Dene returns true only when fn completes. Only then are both tables
        // announced and the page reloaded, so a failed action leaves the current view untouched.
        void Dene(Action fn) { if (KayitIslemleri.Dene(app, fn)) { KayitIslemleri.Duyur("uatf_kayit"); KayitIslemleri.Duyur("tartim"); Yenile(bas, bit, sekme); } }
        // Counts forms in the range whose mutabakat_durum is any of the given states.
        int Say(string[] durumlar) => app.Say("uatf_kayit", donem + new Kosul { ["mutabakat_durum"] = durumlar });

        // Weighbridge lines flagged uatf_yok in the range, with the slip number, plate and account
        // from the parent tartim. These are fetched regardless of tab because the "eksik" count
        // needs them as well as the eksik tab.
        var uatfsiz = app.Db.Satirlar(
            "SELECT k.*, t.`fis_no`, t.`plaka`, t.`cari_id` AS `t_cari` FROM `tartim_kalem` k JOIN `tartim` t ON t.`id` = k.`tartim_id` " +
            "WHERE k.`mutabakat_durum` = 'uatf_yok' AND k.`tarih` >= ? AND k.`tarih` <= ? ORDER BY k.`tarih` DESC", bas, bit);
        // "eslesti" also counts forms closed with an explanation. "eksik" adds two form states and
        // the UATF-less weighbridge lines; for example, 3 tartim_yok, 1 cevrilemedi and 2 uatf_yok
        // lines give 6.
        var sayim = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["eslesti"] = Say(new[] { "eslesti", "aciklamali_kapandi" }),
            ["fark"] = Say(new[] { "tolerans_disi_fark" }),
            ["eksik"] = Say(new[] { "tartim_yok", "cevrilemedi" }) + uatfsiz.Count,
            ["onay"] = Say(new[] { "tesis_onayi_bekliyor" }),
        };

        // — İçe aktar kartı (panel üzerinden dosya seç)
        var dosyaButonu = Ui.Buton("CSV seç, içe aktar ve eşleştir", "ana", "yukle", () =>
        {
            // Returns null when the dialog is cancelled, and nothing is imported in that case.
            string? dosya = CY.Arayuz.Ileti.DosyaSec("CSV dosyaları (*.csv;*.txt)|*.csv;*.txt|Tüm dosyalar (*.*)|*.*");
            if (dosya == null) return;
            // Running the import inside Dene lets a Hata thrown by IceAktar surface through
            // KayitIslemleri.Dene, and refreshes the counts afterwards.
            Dene(() => IceAktar(app, dosya));
        });
        dosyaButonu.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // bas and bit are always yyyy-MM-dd at this point, either from TarihCoz or from an
        // explicit format, so ParseExact uses that exact pattern.
        var basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        bitGirdi.Width = 150;
        var goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // If the picker is cleared, the current value is kept instead of dropping the bound.
            string yb = basGirdi.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? bas;
            string ye = bitGirdi.Deger?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? bit;
            Yenile(yb, ye, sekme);
        });
        // Exports a single sample row whose headers match what IceAktar recognises, including a
        // dd.MM.yyyy HH:mm date and a status that maps to teslim_edildi.
        var sablonBaglanti = Ui.Baglanti("Örnek şablon", () => DisaAktar.Tablo(app, "motat-uatf-sablon", "e-UATF",
            new string[] { "UATF No", "Düzenleme Tarihi", "Atık Üreticisi VKN", "Atık Üreticisi", "Plaka", "Atık Kodu", "Miktar", "Birim", "Tesis Kabul Miktarı (kg)", "Durum" },
            new[] { new object[] { "2026-0000001", Saat.Simdi.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), "1234567890", "Örnek Fabrika A.Ş.", "41 ABC 123", "15 01 10*", "1250", "kg", "", "Teslim Edildi" } }));

        // Users without import permission see a warning in place of the file button, but the hint
        // and template link stay visible.
        var icAktar = Ui.Kart(Ui.Dikey(10,
            !cevreYetkili ? Ui.Uyari("e-UATF içe aktarma yetkiniz yok.") : dosyaButonu,
            Ui.Ipucu("Sütunlar başlıklarından tanınır (UATF No, Düzenleme Tarihi, Atık Üreticisi VKN, Plaka, Atık Kodu, Miktar, Birim, Tesis Kabul Miktarı, Durum). Excel'de \"Farklı kaydet › CSV\" ile kaydedin. Aynı UATF no ikinci kez yüklenirse güncellenir."),
            sablonBaglanti), "Dosya yükle");

        // Rematches every form issued in the range, not only the ones in the current tab, using
        // the same date-and-time window as donem. n counts the ids that were processed.
        var yenileButonu = Ui.Buton("Dönemi yeniden eşleştir", "hayalet", "yenile", () => Dene(() =>
        {
            int n = 0;
            foreach (long id in app.Db.KolonTam("SELECT `id` FROM `uatf_kayit` WHERE `duzenleme_zamani` >= ? AND `duzenleme_zamani` <= ?", bas, bit + " 23:59:59"))
            {
                // Called once per form id, inside the Dene wrapper, so a Hata on one id ends the
                // loop and no success notice is shown.
                Atd.UatfYenile(app, id);
                n++;
            }
            app.Bildir("basari", n.ToString(CultureInfo.InvariantCulture) + " e-UATF yeniden eşleştirildi.");
        }));
        yenileButonu.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // The rematch button is only added for users with write permission.
        var donemKart = Ui.Kart(Ui.Dikey(10,
            AtdArayuz.SatirFormu(basGirdi, bitGirdi, goster),
            cevreYetkili ? yenileButonu : null!), "Dönem");

        var govde = Ui.Dikey(16, Ui.Kolonlar(16, (icAktar, 1), (donemKart, 1)));
        // Each tile switches to its tab. The tolerance label reads the sector setting
        // uatf_tolerans, defaulting to 2 when unset.
        govde.Children.Add(Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Eşleşti", sayim["eslesti"].ToString(CultureInfo.InvariantCulture), "onay", "yesil", null, () => Yenile(bas, bit, "eslesti")),
            Ui.Istatistik("Tolerans dışı fark", sayim["fark"].ToString(CultureInfo.InvariantCulture), "uyari", "sari", "±%" + Tr.SayiKisa(app.SektorAyarOndalik("uatf_tolerans", 2m), 1) + " toleransı aşan", () => Yenile(bas, bit, "fark")),
            Ui.Istatistik("Eksik", sayim["eksik"].ToString(CultureInfo.InvariantCulture), "kapat", "kirmizi", "Tartımsız UATF + UATF'siz kabul", () => Yenile(bas, bit, "eksik")),
            Ui.Istatistik("Tesis onayı bekliyor", sayim["onay"].ToString(CultureInfo.InvariantCulture), "saat", "turuncu", "MoTAT'ta kabul miktarı girilmeli", () => Yenile(bas, bit, "onay")),
        }, minGenislik: 210));

        // — Sekmeler (segment) ve liste
        var segment = Ui.Segment(new (string, bool, Action)[]
        {
            ("Tolerans dışı fark (" + sayim["fark"].ToString(CultureInfo.InvariantCulture) + ")", sekme == "fark", () => Yenile(bas, bit, "fark")),
            ("Eksik (" + sayim["eksik"].ToString(CultureInfo.InvariantCulture) + ")", sekme == "eksik", () => Yenile(bas, bit, "eksik")),
            ("Tesis onayı bekliyor (" + sayim["onay"].ToString(CultureInfo.InvariantCulture) + ")", sekme == "onay", () => Yenile(bas, bit, "onay")),
            ("Eşleşti (" + sayim["eslesti"].ToString(CultureInfo.InvariantCulture) + ")", sekme == "eslesti", () => Yenile(bas, bit, "eslesti")),
        });
        // Built before the switch so the segment stays above whichever table follows.
        govde.Children.Add(segment);

        // "eslesti" is handled by the default branch, since sekme was already restricted to the
        // four keys.
        switch (sekme)
        {
            case "fark":
                // Shows only the newest 200 out-of-tolerance forms in the range; the count tile
                // can be higher than the rows shown.
                var farklar = app.Listele("uatf_kayit", donem + new Kosul { ["mutabakat_durum"] = "tolerans_disi_fark" }, "duzenleme_zamani DESC", limit: 200);
                govde.Children.Add(Ui.Kart(Ui.Tablo(new[]
                {
                    new TabloSutunu("UATF", false, "Auto"),
                    new TabloSutunu("Üretici / atık", false, "2*", 160),
                    new TabloSutunu("Kantar fişi", false, "Auto"),
                    new TabloSutunu("Beyan kg", true, "Auto"),
                    new TabloSutunu("Kantar kg", true, "Auto"),
                    new TabloSutunu("Tesis kabul", true, "Auto"),
                    new TabloSutunu("Fark", true, "Auto"),
                    new TabloSutunu("Açıklamayla kapat", false, "Auto"),
                }, farklar.Select(u =>
                {
                    // Each row gets its own textbox, which the row's Kapat closure captures; that
                    // is how the explanation stays tied to its form.
                    var aciklama = Ui.Metin(null, null, "Fark açıklaması");
                    aciklama.Width = 190;
                    // The id is copied into a local so the button closure does not hold the whole
                    // record.
                    long uid = u.Id;
                    var kapat = Ui.Buton("Kapat", "ikincil", "onay", () =>
                    {
                        // The text is read when the button is clicked. The empty check sits inside
                        // Dene so its Hata is shown to the user instead of escaping the click
                        // handler.
                        string a = Atd.Metin(aciklama.Deger);
                        Dene(() =>
                        {
                            if (a.Length == 0) throw new Hata("Farkı kapatmak için açıklama yazın.");
                            // Once closed, the form moves into the "eslesti" group, because that
                            // count and tab include aciklamali_kapandi.
                            app.Kaydet("uatf_kayit", new Kayit { ["mutabakat_durum"] = "aciklamali_kapandi", ["aciklama"] = a }, uid);
                            app.Bildir("basari", "Fark açıklamayla kapatıldı.");
                        });
                    });
                    // The cells follow the column order above. A null facility acceptance shows a
                    // dash, and the difference cell shows kg over percentage.
                    return new object[] { MotatUatfHucresi(u), MotatUreticiHucresi(app, u), MotatTartimHucresi(app, u), KgYazi(u["beyan_kg"]), KgYazi(u["kantar_kg"]), u["tesis_kabul_kg"] == null ? "—" : KgYazi(u["tesis_kabul_kg"]), Ui.IkiSatir(KgYazi(u["fark_kg"]), "%" + Tr.SayiKisa(u.Ondalik("fark_orani"), 2), true), cevreYetkili ? Ui.Yatay(6, aciklama, kapat) : null! };
                }).ToList(), emptyText: "Tolerans dışı fark yok.", hover: true), "Tolerans dışı farklar"));
                break;

            case "eksik":
                // Covers both forms that found no weighbridge line and forms whose declared
                // quantity could not be converted.
                var eksikler = app.Listele("uatf_kayit", donem + new Kosul { ["mutabakat_durum"] = new[] { "tartim_yok", "cevrilemedi" } }, "duzenleme_zamani DESC", limit: 200);
                govde.Children.Add(Ui.Kart(Ui.Tablo(new[]
                {
                    new TabloSutunu("UATF", false, "Auto"),
                    new TabloSutunu("Üretici / atık", false, "2*", 160),
                    new TabloSutunu("Plaka", false, "Auto"),
                    new TabloSutunu("Beyan kg", true, "Auto"),
                    new TabloSutunu("Durum", false, "Auto"),
                    new TabloSutunu("Öneri", false, "2*", 220),
                }, eksikler.Select(u =>
                {
                    // A candidate line is only looked up for tartim_yok. cevrilemedi rows get a
                    // configuration hint instead, because the issue there is the quantity, not the
                    // match.
                    CY.Veri.Kayit? aday = u.Metin("mutabakat_durum") == "tartim_yok" ? Atd.UatfAday(app, u) : null;
                    object oneri;
                    if (aday != null)
                    {
                        // Both ids are captured for the button, which passes them to Eslestir.
                        long uid = u.Id, kid = aday.Id;
                        var esle = Ui.Buton("Eşleştir", "basari", "onay", () => Dene(() => Eslestir(app, uid, kid)));
                        // The candidate summary shows slip number, date and accepted kg; the match
                        // button is only added for authorised users.
                        oneri = Ui.Yatay(8, Ui.Yazi("Aday: " + aday.Metin("fis_no") + " · " + Tr.TarihBicim(aday["t_tarih"]) + " · " + Atd.Kg(aday.Ondalik("kabul_kg")), false, 12), cevreYetkili ? esle : null!);
                    }
                    else
                    {
                        // The message depends on the state, so a maintainer adding states must
                        // extend this branch.
                        oneri = Ui.Yazi(u.Metin("mutabakat_durum") == "cevrilemedi" ? "Atık kodunda yoğunluk / adet ağırlığı tanımlayın." : "Aday tartım bulunamadı (araç gelmedi ya da plaka/kod farklı).", true, 12, italic: true);
                    }
                    return new object[] { MotatUatfHucresi(u), MotatUreticiHucresi(app, u), u.MetinVeyaNull("plaka") ?? "—", KgYazi(u["beyan_kg"]), Ui.SecimRozeti(app, "uatf_kayit", "mutabakat_durum", u["mutabakat_durum"]), oneri };
                }).ToList(), emptyText: "Tartımı bulunmayan e-UATF yok.", hover: true), "Tartımı olmayan e-UATF'ler"));

                // Row click handlers index back into uatfsiz by position. This works because the
                // display rows are projected from uatfsiz in the same order.
                var uatfsizSatirlar = uatfsiz.Select(k => new object[] { k.Metin("fis_no"), Tr.TarihBicim(k["tarih"]), k.Metin("plaka"), AtdArayuz.Ad(app, "cari", k["t_cari"]), AtdArayuz.Ad(app, "atik_kodu", k["atik_kodu_id"]), KgYazi(k["kabul_kg"]) }).ToList();
                govde.Children.Add(Ui.Kart(Ui.Tablo(new[]
                {
                    new TabloSutunu("Kantar fişi", false, "Auto"),
                    new TabloSutunu("Tarih", false, "Auto"),
                    new TabloSutunu("Plaka", false, "Auto"),
                    new TabloSutunu("Cari", false, "2*"),
                    new TabloSutunu("Atık kodu", false, "2*"),
                    new TabloSutunu("Kabul kg", true, "Auto"),
                }, uatfsizSatirlar, satir: i => CY.Arayuz.Gezgin.Ac("tartim", uatfsiz[i].Tam("tartim_id")),
                   emptyText: "UATF'siz tehlikeli atık kabulü yok."), "UATF'siz kabul edilen tehlikeli / UATF zorunlu atıklar"));
                break;

            case "onay":
                // Oldest first, so the longest-waiting forms appear at the top.
                var onaySatirlari = app.Listele("uatf_kayit", donem + new Kosul { ["mutabakat_durum"] = "tesis_onayi_bekliyor" }, "duzenleme_zamani ASC", limit: 200).Select(u =>
                {
                    DateTime? duzenleme = CY.Veri.Cevir.Tarih(u["duzenleme_zamani"]);
                    // Whole hours since issue, rounded down; a missing time gives 0. For example,
                    // 50.7 hours shows as 50 and is red because it is above 48, while exactly 48
                    // stays grey.
                    int saat = duzenleme == null ? 0 : (int)Math.Floor((Saat.Simdi - duzenleme.Value).TotalHours);
                    // Rounded to a whole kilogram with an invariant format for the clipboard, so
                    // 1249.6 is copied as "1250" with no thousands separator.
                    string kg = Atd.Yuvarla(u.Ondalik("kantar_kg"), 0).ToString("0", CultureInfo.InvariantCulture);
                    return new object[] { MotatUatfHucresi(u), MotatUreticiHucresi(app, u), MotatTartimHucresi(app, u), KgYazi(u["beyan_kg"]), Ui.Kalin(KgYazi(u["kantar_kg"])),
                        Ui.Buton("Kopyala", "hayalet", "kopyala", () => Ileti.Kopyala(kg, kg + " kg panoya kopyalandı")),
                        saat > 48 ? Ui.Rozet(saat.ToString(CultureInfo.InvariantCulture) + " saattir bekliyor", "kirmizi", true) : Ui.Rozet(saat.ToString(CultureInfo.InvariantCulture) + " sa", "gri", true) };
                }).ToList();
                govde.Children.Add(Ui.Kart(Ui.Tablo(new[]
                {
                    new TabloSutunu("UATF", false, "Auto"),
                    new TabloSutunu("Üretici / atık", false, "2*", 160),
                    new TabloSutunu("Kantar fişi", false, "Auto"),
                    new TabloSutunu("Beyan kg", true, "Auto"),
                    new TabloSutunu("MoTAT'a girilecek kg", true, "Auto"),
                    new TabloSutunu(""),
                    new TabloSutunu("Süre", false, "Auto"),
                }, onaySatirlari, emptyText: "Tesis onayı bekleyen e-UATF yok.", hover: true), "MoTAT'ta tesis kabulü bekleyen formlar"));
                // The list only empties after the acceptance amount is entered in MoTAT and the
                // export is imported again, which updates the form by its uatf_no.
                govde.Children.Add(Ui.Ipucu("Kantar kabul ağırlığını MoTAT'ta ilgili formun tesis kabul miktarına girin; ardından listeyi yeniden indirip içe aktarın. 48 saati geçenler kırmızıdır."));
                break;

            default:
                // Matched and closed forms, newest first, capped at 300. An explanation, when
                // present, is shown under the state badge, shortened to 60 characters.
                var eslesenSatirlar = app.Listele("uatf_kayit", donem + new Kosul { ["mutabakat_durum"] = new[] { "eslesti", "aciklamali_kapandi" } }, "duzenleme_zamani DESC", limit: 300).Select(u => new object[]
                {
                    MotatUatfHucresi(u), MotatUreticiHucresi(app, u), MotatTartimHucresi(app, u), KgYazi(u["beyan_kg"]), KgYazi(u["kantar_kg"]), "%" + Tr.SayiKisa(u.Ondalik("fark_orani"), 2),
                    u.Bos("aciklama") ? Ui.SecimRozeti(app, "uatf_kayit", "mutabakat_durum", u["mutabakat_durum"]) : Ui.Dikey(2, Ui.SecimRozeti(app, "uatf_kayit", "mutabakat_durum", u["mutabakat_durum"]), Ui.Yazi(Tr.Kisalt(u.Metin("aciklama"), 60), true, 11.5, italic: true)),
                }).ToList();
                govde.Children.Add(Ui.Kart(Ui.Tablo(new[]
                {
                    new TabloSutunu("UATF", false, "Auto"),
                    new TabloSutunu("Üretici / atık", false, "2*", 160),
                    new TabloSutunu("Kantar fişi", false, "Auto"),
                    new TabloSutunu("Beyan kg", true, "Auto"),
                    new TabloSutunu("Kantar kg", true, "Auto"),
                    new TabloSutunu("Fark", true, "Auto"),
                    new TabloSutunu("Durum", false, "1.5*", 150),
                }, eslesenSatirlar, emptyText: "Bu dönemde eşleşen e-UATF yok.", hover: true), "Eşleşen formlar"));
                break;
        }

        // Describes the matching rule applied by Atd; this page only lists the results and imports
        // or updates records.
        govde.Children.Add(Ui.Ipucu("Eşleştirme kuralı: önce UATF no; tutmazsa aynı plaka, aynı atık kodu, ±1 gün ve aynı üretici koşullarıyla tek aday kalem önerilir. Kantar ağırlığı olarak kalemin kabul kg'ı (kesinti sonrası) kullanılır. Bu ekran MoTAT'a veri göndermez; MoTAT dışa aktarım dosyasıyla çalışan bir takip ve mutabakat listesidir."));

        // The export uses the whole range with no state filter and no row limit, unlike the capped
        // on-screen tables.
        var indir = Ui.Buton("Excel / CSV indir", "hayalet", "indir", () => DisaAktarListe(app, donem, bas, bit));

        // The page content holds the body plus two header actions: export, and the full uatf_kayit
        // list.
        var icerik = new SayfaIcerigi(govde);
        icerik.Aksiyonlar.Add(indir);
        icerik.Aksiyonlar.Add(Ui.Buton("e-UATF kayıtları", "hayalet", "liste", () => CY.Arayuz.Gezgin.Liste("uatf_kayit")));
        return icerik;
    }

    /// <summary>Tartımı olmadan içe aktarılan e-UATF'yi kantar kaleminin uatf_no alanına kopyalar.</summary>
    public static void Eslestir(Uygulama app, long uatfId, long kalemId)
    {
        // Both rows must exist before anything is written.
        var u = app.Bul("uatf_kayit", uatfId);
        var k = app.Db.Satir("SELECT * FROM `tartim_kalem` WHERE `id` = ?", kalemId);
        if (u == null || k == null) throw new Hata("Eşleştirilecek kayıt bulunamadı.");
        // Refuses to overwrite a weighbridge line that already carries a form number, so one line
        // cannot be re-pointed to a different form here.
        if (Atd.Metin(k["uatf_no"]).Length > 0) throw new Hata("Bu kantar kaleminde zaten UATF numarası var.");
        var tartim = app.Bul("tartim", k.Tam("tartim_id"));
        // Checks the lock against the parent slip's date before the write; a null date is passed
        // through as is.
        Atd.KilitDenetle(app, tartim?["tarih"], "Kantar fişi");
        // Writes straight through app.Db rather than app.Kaydet, then logs the change against the
        // parent tartim separately.
        app.Db.Guncelle("tartim_kalem", new Kayit { ["uatf_no"] = u["uatf_no"] }, k.Id);
        app.KayitEkle("guncelle", "tartim", k.Tam("tartim_id"), "UATF " + u.Metin("uatf_no") + " kantar kalemiyle eşleştirildi (MoTAT mutabakatı)");
        // Called after the number is written, so the form is recomputed against the updated line.
        Atd.UatfYenile(app, u.Id);
        app.Bildir("basari", "UATF " + u.Metin("uatf_no") + ", " + (tartim?.Metin("fis_no") ?? "") + " fişiyle eşleştirildi.");
    }

    /// <summary>
    /// Exports every form in the range, oldest first. Ids are resolved to display names, and empty
    /// references become empty strings.
    /// </summary>
    private static void DisaAktarListe(Uygulama app, Kosul donem, string bas, string bit)
    {
        var satirlar = app.Listele("uatf_kayit", donem, "duzenleme_zamani ASC").Select(u => (IReadOnlyList<object>)new object[]
        {
            u.Metin("uatf_no"), Tr.TarihSaatBicim(u["duzenleme_zamani"]),
            u.Bos("uretici_cari_id") ? "" : app.GorunumAdi("cari", u.Tam("uretici_cari_id")), u.Metin("uretici_vkn"), u.Metin("plaka"),
            u.Bos("atik_kodu_id") ? "" : app.GorunumAdi("atik_kodu", u.Tam("atik_kodu_id")),
            OndalikYazi(u["beyan_kg"], 1), OndalikYazi(u["tesis_kabul_kg"], 1), OndalikYazi(u["kantar_kg"], 1), OndalikYazi(u["fark_kg"], 1), OndalikYazi(u["fark_orani"], 2),
            app.Goster("uatf_kayit", "mutabakat_durum", u["mutabakat_durum"]), u.Bos("eslesen_tartim_id") ? "" : app.GorunumAdi("tartim", u.Tam("eslesen_tartim_id")), u.Metin("aciklama"),
        }).ToList();
        // The file name embeds the range, so exports of different ranges do not share a name.
        DisaAktar.Tablo(app, "motat-mutabakat-" + bas + "-" + bit, "Mutabakat", new[]
        {
            "UATF no", "Düzenleme", "Üretici", "VKN", "Plaka", "Atık kodu", "Beyan kg", "Tesis kabul kg", "Kantar kg", "Fark kg", "Fark %", "Mutabakat", "Kantar fişi", "Açıklama",
        }, satirlar);
    }

    // — içe aktarma yardımcıları --------------------------------------------------------------

    private static string Norm(string? b)
    {
        // Lowercases with Turkish rules, folds Turkish letters to ASCII and drops everything
        // except a–z and 0–9. For example, "Atık Kodu" becomes "atikkodu" and "Tesis Kabul Miktarı
        // (kg)" becomes "tesiskabulmiktarikg".
        string k = Tr.TrKucuk(b);
        var s = new StringBuilder();
        foreach (char c in k)
        {
            char d = c switch { 'ı' => 'i', 'ğ' => 'g', 'ü' => 'u', 'ş' => 's', 'ö' => 'o', 'ç' => 'c', 'â' => 'a', 'î' => 'i', _ => c };
            if (d is (>= 'a' and <= 'z') or (>= '0' and <= '9')) s.Append(d);
        }
        return s.ToString();
    }

    /// <summary>CSV satırını parçalar (tırnak içindeki ayraçlar ve çift tırnak kaçışı).</summary>
    public static List<string> CsvSatiri(string satir, char ayrac)
    {
        // Example with ';': a;"b;c";"d""e" gives a, b;c and d"e. A quote opens quoting anywhere in
        // a field, not only at its start.
        var a = new List<string>();
        var b = new StringBuilder();
        bool tirnak = false;
        for (int i = 0; i < satir.Length; i++)
        {
            char c = satir[i];
            if (tirnak)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is one literal quote; any other quote closes
                    // quoting.
                    if (i + 1 < satir.Length && satir[i + 1] == '"') { b.Append('"'); i++; }
                    else tirnak = false;
                }
                else b.Append(c);
            }
            else if (c == '"') tirnak = true;
            else if (c == ayrac) { a.Add(b.ToString()); b.Clear(); }
            else b.Append(c);
        }
        // The last field is always added, so n delimiters yield n+1 fields, and an empty line
        // yields one empty field.
        a.Add(b.ToString());
        return a;
    }

    private static int Adet(string s, char c) => s.Count(x => x == c);

    public static void IceAktar(Uygulama app, string dosya)
    {
        // Reads raw bytes so the encoding can be chosen after a strict UTF-8 attempt.
        byte[] ham = System.IO.File.ReadAllBytes(dosya);
        string metin;
        // The decoder is created with throwOnInvalidBytes set, so invalid UTF-8 throws and leads
        // to the code page 1254 fallback instead of silently producing replacement characters.
        try { metin = new UTF8Encoding(false, true).GetString(ham); }
        catch (System.Text.DecoderFallbackException)
        {
            // On .NET Core, code pages beyond the built-in set require registering
            // CodePagesEncodingProvider before GetEncoding.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            metin = System.Text.Encoding.GetEncoding(1254).GetString(ham);
        }
        // Removes a leading byte order mark, which GetString keeps as a character.
        metin = metin.TrimStart('\uFEFF');

        // Blank and whitespace-only lines are dropped before indexing, so line numbers in warnings
        // count only non-blank lines.
        var satirlar = Regex.Split(metin.Trim(), @"\r\n|\n|\r").Where(s => s.Trim().Length > 0).ToList();
        // A header plus at least one data line is required.
        if (satirlar.Count < 2) throw new Hata("Dosyada başlık satırından sonra kayıt bulunamadı.");
        string baslik = satirlar[0];
        // Prefers ';' when it appears at least as often as ','. Among those cases, a tab wins if
        // it appears more often than ';'. For example, "A;B;C" gives ';' and a tab-only header
        // gives a tab.
        char ayrac = Adet(baslik, ';') >= Adet(baslik, ',') ? (Adet(baslik, '\t') > Adet(baslik, ';') ? '\t' : ';') : ',';

        // Başlık eşlemesi: normalize edilmiş başlık → anlamlı alan (MoTAT sütun adları değişirse bu tablo güncellenir)
        var harita = new Dictionary<string, int>(StringComparer.Ordinal);
        var basliklar = CsvSatiri(baslik, ayrac);
        for (int i = 0; i < basliklar.Count; i++)
        {
            // The order of the checks decides ambiguous headers. "kabul" comes before "miktar", so
            // "Tesis Kabul Miktarı" maps to tesis_kabul_kg rather than beyan_miktar, and
            // "Düzenleme Tarihi" reaches the "tarih" check.
            string k = Norm(basliklar[i]);
            string? alan = k.Contains("uatf", StringComparison.Ordinal) || k.Contains("formno", StringComparison.Ordinal) ? "uatf_no"
                : k.Contains("kabul", StringComparison.Ordinal) ? "tesis_kabul_kg"
                : k.Contains("vkn", StringComparison.Ordinal) || k.Contains("tckn", StringComparison.Ordinal) || k.Contains("vergino", StringComparison.Ordinal) ? "uretici_vkn"
                : k.Contains("plaka", StringComparison.Ordinal) ? "plaka"
                : k.Contains("atikkod", StringComparison.Ordinal) || k == "kod" ? "atik_kodu"
                : k.Contains("miktar", StringComparison.Ordinal) ? "beyan_miktar"
                : k.Contains("birim", StringComparison.Ordinal) ? "birim"
                : k.Contains("tarih", StringComparison.Ordinal) ? "duzenleme_zamani"
                : k.Contains("durum", StringComparison.Ordinal) ? "motat_durum" : null;
            // The first column mapped to a field wins; later columns with the same meaning are
            // ignored.
            if (alan != null && !harita.ContainsKey(alan)) harita[alan] = i;
        }
        // Only these three columns are mandatory; every other field reads as empty when its column
        // is absent.
        var adlar = new Dictionary<string, string> { ["uatf_no"] = "UATF No", ["atik_kodu"] = "Atık Kodu", ["beyan_miktar"] = "Miktar" };
        var eksik = adlar.Keys.Where(a => !harita.ContainsKey(a)).ToList();
        if (eksik.Count > 0) throw new Hata("Başlık satırı tanınmadı; bulunamayan sütunlar: " + string.Join(", ", eksik.Select(e => adlar[e])) + ". Şablon dosyayı indirip sütun adlarını karşılaştırın (MoTAT biçimi değişmiş olabilir).");

        // A batch stamp with minute resolution is written on every row of this import.
        string parti = Saat.Simdi.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
        int yeni = 0, guncellenen = 0, atlanan = 0;
        var uyarilar = new List<string>();
        // Returns a trimmed cell, or an empty string when the column was not mapped or the row has
        // fewer cells.
        string Deger(string a, List<string> hucreler) => harita.TryGetValue(a, out int j) && j < hucreler.Count ? hucreler[j].Trim() : string.Empty;

        for (int i = 1; i < satirlar.Count; i++)
        {
            var s = CsvSatiri(satirlar[i], ayrac);
            string no = Deger("uatf_no", s);
            // Rows without a form number are skipped silently and are not counted as skipped.
            if (no.Length == 0) continue;
            try
            {
                // An unknown waste code throws Hata, which the catch below turns into a skipped
                // row, so the rest of the file still imports.
                long? atikId = Atd.AtikIdBul(app, Deger("atik_kodu", s));
                if (atikId == null) throw new Hata("atık kodu tanınmadı (" + Deger("atik_kodu", s) + ")");
                string zaman = Deger("duzenleme_zamani", s);
                // First tries d.M.yyyy or d/M/yyyy with an optional H:mm, rewritten as yyyy-MM-dd
                // HH:mm:00, with 00:00 when the time is missing. Otherwise it uses Cevir.Tarih,
                // and finally the current time from Tr.Simdi().
                var tr = Regex.Match(zaman, @"^(\d{1,2})[./](\d{1,2})[./](\d{4})(?:\s+(\d{1,2}):(\d{2}))?");
                string duzenleme = tr.Success
                    ? int.Parse(tr.Groups[3].Value, CultureInfo.InvariantCulture).ToString("0000", CultureInfo.InvariantCulture) + "-" + int.Parse(tr.Groups[2].Value, CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture) + "-" + int.Parse(tr.Groups[1].Value, CultureInfo.InvariantCulture).ToString("00", CultureInfo.InvariantCulture)
                      + " " + (tr.Groups[4].Success ? int.Parse(tr.Groups[4].Value, CultureInfo.InvariantCulture) : 0).ToString("00", CultureInfo.InvariantCulture) + ":" + (tr.Groups[5].Success ? int.Parse(tr.Groups[5].Value, CultureInfo.InvariantCulture) : 0).ToString("00", CultureInfo.InvariantCulture) + ":00"
                    : Cevir.Tarih(zaman)?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? Tr.Simdi();
                string birim = Tr.TrKucuk(Deger("birim", s));
                // Checked by prefix in this order: "ton", then any "l", then "adet"; everything
                // else, including an empty cell, becomes kg.
                string birimKodu = birim.StartsWith("ton", StringComparison.Ordinal) ? "ton" : birim.StartsWith('l') ? "litre" : birim.StartsWith("adet", StringComparison.Ordinal) ? "adet" : "kg";
                string durum = Tr.TrKucuk(Deger("motat_durum", s));
                // "iptal" is checked first, so a cancelled status wins over other words. Then come
                // "onay", "teslim" and "yol"; for example, "Teslim Edildi" becomes teslim_edildi,
                // and an empty cell becomes olusturuldu.
                string motatDurum = durum.Contains("iptal", StringComparison.Ordinal) ? "iptal" : durum.Contains("onay", StringComparison.Ordinal) ? "tesis_onayladi" : durum.Contains("teslim", StringComparison.Ordinal) ? "teslim_edildi" : durum.Contains("yol", StringComparison.Ordinal) ? "yolda" : "olusturuldu";
                // Keeps digits only, so a formatted tax number is stored as a plain digit string.
                string vkn = Regex.Replace(Deger("uretici_vkn", s), @"\D", "");
                var veri = new Kayit
                {
                    ["uatf_no"] = no,
                    ["duzenleme_zamani"] = duzenleme,
                    ["uretici_vkn"] = vkn.Length > 0 ? vkn : null,
                    ["plaka"] = Deger("plaka", s).Length > 0 ? Deger("plaka", s) : null,
                    ["atik_kodu_id"] = atikId,
                    ["beyan_miktar"] = Atd.Sayi(Deger("beyan_miktar", s)),
                    ["birim"] = birimKodu,
                    ["tesis_kabul_kg"] = Atd.Sayi(Deger("tesis_kabul_kg", s)),
                    ["motat_durum"] = motatDurum,
                    ["kaynak"] = "excel_ice_aktarim",
                    ["ice_aktarma_partisi"] = parti,
                };
                // An id of 0 means the form number is new, so the row is inserted; otherwise the
                // existing row is updated.
                long mevcut = app.Db.DegerTam("SELECT `id` FROM `uatf_kayit` WHERE `uatf_no` = ?", no);
                // On update, a blank tax number is removed from the data so it does not clear a
                // stored value.
                if (mevcut != 0 && veri["uretici_vkn"] == null) veri.Remove("uretici_vkn");
                // Each row is saved separately inside app.Db.KayitNoktasi with SessizSecenek.
                app.Db.KayitNoktasi(() => app.Kaydet("uatf_kayit", veri, mevcut == 0 ? null : (long?)mevcut, null, CY.Veri.KaydetSecenek.SessizSecenek));
                if (mevcut != 0) guncellenen++; else yeni++;
            }
            catch (Hata h)
            {
                atlanan++;
                // Only the first five messages are kept, each prefixed with the 1-based non-blank
                // line number. Validation errors list their field messages instead of the general
                // message.
                if (uyarilar.Count < 5) uyarilar.Add((i + 1).ToString(CultureInfo.InvariantCulture) + ". satır (" + no + "): " + (h is DogrulamaHatasi d ? string.Join(" ", d.Hatalar.Values) : h.Message));
            }
        }
        // Shows a warning notice when any row was skipped, otherwise a success notice with the new
        // and updated counts.
        app.Bildir(atlanan != 0 ? "uyari" : "basari", "İçe aktarma: " + yeni.ToString(CultureInfo.InvariantCulture) + " yeni, " + guncellenen.ToString(CultureInfo.InvariantCulture) + " güncellenen e-UATF" + (atlanan != 0 ? ", " + atlanan.ToString(CultureInfo.InvariantCulture) + " satır atlandı. " + string.Join(" ", uyarilar) : "."));
    }

    /// <summary>
    /// Form number as a link to its record, with the issue time underneath.
    /// </summary>
    internal static System.Windows.UIElement MotatUatfHucresi(CY.Veri.Kayit u)
    {
        long id = u.Id;
        var sp = new System.Windows.Controls.StackPanel();
        sp.Children.Add(Ui.Baglanti(u.Metin("uatf_no"), () => CY.Arayuz.Gezgin.Ac("uatf_kayit", id)));
        sp.Children.Add(Ui.Yazi(Tr.TarihSaatBicim(u["duzenleme_zamani"]), true, 11.5));
        return sp;
    }

    internal static System.Windows.UIElement MotatUreticiHucresi(Uygulama app, CY.Veri.Kayit u)
    {
        // Shows the linked account's name when set, otherwise the stored tax number, otherwise a
        // dash.
        string uretici = u.Bos("uretici_cari_id") ? u.MetinVeyaNull("uretici_vkn") ?? "—" : app.GorunumAdi("cari", u.Tam("uretici_cari_id"));
        return Ui.IkiSatir(uretici, u.Bos("atik_kodu_id") ? null : app.GorunumAdi("atik_kodu", u.Tam("atik_kodu_id")), false);
    }

    internal static object MotatTartimHucresi(Uygulama app, CY.Veri.Kayit u)
    {
        // Shows a dash until the form has a matched weighing.
        if (u.Bos("eslesen_tartim_id")) return "—";
        long tid = u.Tam("eslesen_tartim_id");
        return Ui.Baglanti(app.GorunumAdi("tartim", tid), () => CY.Arayuz.Gezgin.Ac("tartim", tid));
    }

    /// <summary>
    /// Whole kilograms for display.
    /// </summary>
    internal static string KgYazi(object? x) => Tr.SayiBicim(Cevir.Ondalik(x), 0);
    /// <summary>
    /// Fixed decimals for the export; null becomes an empty string rather than zero.
    /// </summary>
    internal static string OndalikYazi(object? x, int n) => x == null ? "" : Tr.SayiKisa(Cevir.Ondalik(x), n);
}
