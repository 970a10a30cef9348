/*
 * Builds the WPF elements for the waste-module screens and the main dashboard: capacity bars,
 * labelled bar rows, wrapping form rows, and summary sections for account, licence document and
 * weighing records. Summary builders query the database or read record items, convert figures (kg
 * to tonnes, usage to percentages) into Ui statistic tiles, tables or bar rows, and wrap them in a
 * titled section. Dashboard tiles draw on Atd helpers for the capacity list, the ageing list and
 * area fill, and link to reports or list screens through Gezgin. All members are static and keep
 * no state between calls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace AtikDenge
{
    /// <summary>
    /// Sektöre özel arayüz parçaları: kapasite çubukları, ana pano kutuları ve
    /// cari, belge ve tartım ekranlarının özet bölümleri.
    /// </summary>
    public static class AtdArayuz
    {
        /// <summary>
        /// Maps a percentage to a colour key: 100 or more is red, 80 up to 100 is yellow, anything
        /// lower is green. For example, 85.3 gives "sari".
        /// </summary>
        public static string CubukRengi(decimal oran) { return oran >= 100 ? "kirmizi" : (oran >= 80 ? "sari" : "yesil"); }

        /// <summary>Kapasite kullanımı çubuğu: üzerinde oran, altında aciliyet etiketi.</summary>
        public static UIElement Cubuk(decimal oran, string renk = null, string alt = null)
        {
            var yigin = new StackPanel { MinWidth = 90 };
            // The fill is clamped to 0..100 and then scaled to 0..1. The colour and tooltip still
            // use the unclamped value, so 130 draws a full red bar with a tooltip of %130.
            var cubuk = Ui.IlerlemeCubugu(((double)Math.Min(100, Math.Max(0, oran))) / 100.0, renk ?? CubukRengi(oran));
            cubuk.ToolTip = "%" + Tr.SayiKisa(oran, 1);
            yigin.Children.Add(cubuk);
            // When no caption is given, the text under the bar repeats the percentage.
            var altMetin = Ui.Yazi(alt ?? "%" + Tr.SayiKisa(oran, 1), altgri: true, boyut: 11.5);
            altMetin.Margin = new Thickness(0, 2, 0, 0);
            yigin.Children.Add(altMetin);
            return yigin;
        }

        /// <summary>Adı + çubuk + sağ metin tek satır; tıklanırsa tıklanabilir satır olur.</summary>
        public static Grid CubukSatiri(string ad, decimal oran, string renk, string sagMetin, Action tikla = null, string ipucu = null)
        {
            // A transparent rather than null background makes the gaps between cells hit-testable,
            // so a click anywhere on the row reaches the handler added below.
            var satir = new Grid { Margin = new Thickness(0, 3, 0, 3), Background = Brushes.Transparent };
            // The name column gets 1.3 star shares and the bar 1 share, and the right text sizes
            // to its content. The minimum widths keep the name and bar visible in narrow layouts.
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star), MinWidth = 120 });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
            satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var adMetin = new TextBlock { Text = ad, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, ToolTip = ad };
            // A resource reference rather than a fixed brush lets the name colour follow theme
            // changes at runtime.
            adMetin.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            satir.Children.Add(adMetin);
            // Clamped the same way as in Cubuk, but here the caller chooses the colour.
            var cubuk = Ui.IlerlemeCubugu(((double)Math.Min(100, Math.Max(0, oran))) / 100.0, renk, yukseklik: 10);
            cubuk.VerticalAlignment = VerticalAlignment.Center;
            cubuk.Margin = new Thickness(12, 0, 12, 0);
            Grid.SetColumn(cubuk, 1);
            satir.Children.Add(cubuk);
            var sag = Ui.Yazi(sagMetin, altgri: true, boyut: 12.5);
            sag.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(sag, 2);
            satir.Children.Add(sag);
            // Only rows with an action get the hand cursor, the tooltip and the handler. Without
            // an action, ipucu is ignored.
            if (tikla != null)
            {
                satir.Cursor = System.Windows.Input.Cursors.Hand;
                satir.ToolTip = ipucu;
                satir.MouseLeftButtonUp += (_, _) => tikla();
            }
            return satir;
        }

        /// <summary>
        /// Null entries are skipped, so callers can pass optional elements inline. Each
        /// FrameworkElement's own margin is replaced by the shared spacing.
        /// </summary>
        public static WrapPanel SatirFormu(params UIElement[] ogeler)
        {
            var panel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            foreach (var oge in ogeler)
            {
                if (oge == null) continue;
                if (oge is FrameworkElement fe) fe.Margin = new Thickness(0, 3, 8, 3);
                panel.Children.Add(oge);
            }
            return panel;
        }

        /// <summary>Kaydın görünüm adını döndürür; id boşsa tire.</summary>
        public static string Ad(Uygulama app, string tablo, object id) { return Cevir.Bos(id) ? "—" : app.GorunumAdi(tablo, Cevir.Tam(id)); }

        /// <summary>Cari ekranı üstü: teslim/sevk toplamları + açık UATF mutabakatı + bakiye.</summary>
        public static object CariOzeti(Kayit k, Uygulama app)
        {
            // The year totals count from 1 January of the current year, built as "yyyy-01-01" and
            // compared with tarih. The invariant culture keeps the year digits plain.
            string yil = Saat.Simdi.Year.ToString(Atd.Inv);
            string yilBasi = yil + "-01-01";
            // Deliveries add up the accepted kg of completed inbound weighings, and shipments add
            // up the net kg of completed outbound ones. COALESCE yields 0 when there are no rows.
            decimal teslim = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam_kabul_kg`),0) FROM `tartim` WHERE `cari_id` = ? AND `yon` = 'giris' AND `durum` = 'tamamlandi' AND `tarih` >= ?", new object[] { k.Id, yilBasi });
            decimal sevk = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_kg`),0) FROM `tartim` WHERE `cari_id` = ? AND `yon` = 'cikis' AND `durum` = 'tamamlandi' AND `tarih` >= ?", new object[] { k.Id, yilBasi });
            // Counts unresolved reconciliation states for this producer over all years, not just
            // the current one.
            long acik = app.Db.DegerTam("SELECT COUNT(*) FROM `uatf_kayit` WHERE `uretici_cari_id` = ? AND `mutabakat_durum` IN ('tolerans_disi_fark','tartim_yok','tesis_onayi_bekliyor','cevrilemedi')", new object[] { k.Id });
            // Kilogram totals are divided by 1000 for display, so 12500 kg appears as 12.5 tonnes
            // at up to two decimals.
            var istat = new System.Collections.Generic.List<UIElement>
            {
                Ui.Istatistik(yil + " teslim (kabul)", Tr.SayiKisa(teslim / 1000m, 2) + " ton", "gelen", "yesil"),
                Ui.Istatistik(yil + " sevk", Tr.SayiKisa(sevk / 1000m, 2) + " ton", "gonder", "mavi"),
                Ui.Istatistik("Açık UATF mutabakatı", acik.ToString(Atd.Inv), "uyari", acik != 0 ? "kirmizi" : "gri"),
            };
            // The balance tile is added only when the user may read cari_hareket. A positive
            // balance is shown in orange.
            if (app.Kimlik.Izin("cari_hareket", "oku"))
            {
                decimal bakiye = k.Ondalik("bakiye");
                istat.Add(Ui.Istatistik("Bakiye", Tr.ParaBicim(bakiye, "₺"), "para", bakiye > 0 ? "turuncu" : "yesil", "Pozitif: cari bize borçlu"));
            }
            return Ui.Bolum("Özet", Ui.Izgara(istat));
        }

        /// <summary>Belgeleme/Lisans: kapsam üstü + kalem başına yıllık kapasite kullanımı.</summary>
        public static object BelgeDetay(Kayit k, Uygulama app)
        {
            // Document types outside the licence types get null, and no section is built.
            if (!Atd.LisansTurleri.Contains(k.Metin("tur"))) return null;
            int yil = Saat.Simdi.Year;
            var satirlar = new System.Collections.Generic.List<object[]>();
            // Items missing either the waste code or the operation code are skipped and add no
            // row.
            foreach (var kalem in app.Kalemler("belge", k.Id))
            {
                if (kalem.Bos("atik_kodu_id") || kalem.Bos("islem_kodu")) continue;
                // KapasiteKg gives this year's kilograms for the code pair. It is converted to
                // tonnes so it can be compared with the yearly tonne limit.
                decimal kg = Atd.KapasiteKg(app, kalem.Tam("atik_kodu_id"), kalem.Metin("islem_kodu"), yil) / 1000m;
                decimal limit = kalem.Ondalik("yillik_kapasite_ton");
                // For example, 45 t used against a 60 t limit gives 75, a green bar. A limit of 0
                // gives a ratio of 0 and a dash instead of a bar.
                decimal oran = limit > 0 ? kg / limit * 100m : 0;
                satirlar.Add(new object[]
                {
                    app.GorunumAdi("atik_kodu", kalem.Tam("atik_kodu_id")),
                    kalem.Metin("islem_kodu"),
                    Tr.SayiKisa(limit, 1) + " t",
                    Tr.SayiKisa(kg, 2) + " t",
                    limit > 0 ? (object)Cubuk(oran) : "—",
                });
            }
            // With no usable items, a warning section replaces the table.
            if (satirlar.Count == 0)
                return Ui.Bolum("Lisans kapsamı", Ui.Uyari("Bu lisansa kapsam kalemi (izinli atık kodu + işlem kodu) girilmemiş; kantar kabulü bu kodlar için engellenir."));
            var tablo = Ui.Tablo(new[] { new TabloSutunu("Atık kodu", false, "2*"), new TabloSutunu("İşlem", false, "Auto"), new TabloSutunu("Yıllık", true, "Auto"), new TabloSutunu(yil.ToString(Atd.Inv), true, "Auto"), new TabloSutunu("Kullanım", false, "1.2*") }, satirlar);
            return Ui.Bolum("Lisans kapsamı ve " + yil.ToString(Atd.Inv) + " kapasite kullanımı", tablo);
        }

        public static object TartimOzeti(Kayit k, Uygulama app)
        {
            var notlar = new System.Collections.Generic.List<string>();
            // Adds one note per weighing item: the item's name, then the display text of its
            // reconciliation state.
            foreach (var kalem in app.Kalemler("tartim", k.Id))
                notlar.Add(Atd.KalemAdi(app, kalem["atik_kodu_id"], kalem["urun_id"]) + ": " + app.Goster("tartim_kalem", "mutabakat_durum", kalem["mutabakat_durum"]));
            bool giris = k.Metin("yon") == "giris";
            var istat = new System.Collections.Generic.List<UIElement>();
            // A null net_kg is passed on as null, so an unset net weight stays distinct from zero.
            istat.Add(Ui.Istatistik("Net", Atd.Kg(k["net_kg"] != null ? (decimal?)k.Ondalik("net_kg") : null), "terazi", "mavi"));
            istat.Add(Ui.Istatistik("Kesinti", Atd.Kg(k.Ondalik("toplam_kesinti_kg")), "yuzde", "turuncu"));
            istat.Add(Ui.Istatistik(giris ? "Kabul" : "Sevk", Atd.Kg(k.Ondalik("toplam_kabul_kg")), "onay", "yesil"));
            // The amount tile appears only for users who may see prices. A non-empty fiyatsiz
            // turns it red and adds a note that no contract price was found.
            if (Atd.FiyatGorur(app)) istat.Add(Ui.Istatistik("Tutar", Tr.ParaBicim(k.Ondalik("toplam_tutar"), "₺"), "para", !k.Bos("fiyatsiz") ? "kirmizi" : "yesil", !k.Bos("fiyatsiz") ? "Sözleşme fiyatı bulunamadı" : null));
            var yigin = Ui.Dikey(10d, Ui.Izgara(istat));
            // The notes are joined with " · " into one hint under the tiles, only when the
            // weighing has items.
            if (notlar.Count > 0) yigin.Children.Add(Ui.Ipucu("UATF mutabakatı: " + string.Join(" · ", notlar)));
            return Ui.Bolum("Özet", yigin);
        }


        /// <summary>Ana panoda: kapsam limitlerinin en sıkıştığı kodlar.</summary>
        public static object PanoKapasite(Uygulama app)
        {
            var liste = Atd.KapasiteListesi(app);
            // An empty capacity list shows an empty-state message that points to the licence
            // screen.
            if (!liste.Any()) return Ui.Bos("Geçerli tesis lisansında kapsam kalemi yok. Uyum › Belge / lisans ekranından lisans kapsamını girin.", "sertifika");
            var yigin = Ui.Dikey(2);
            // Shows the eight tightest entries by usage ratio, highest first. The right text reads
            // like "45.0 / 60 t · %75.0".
            foreach (var s in liste.OrderByDescending(k => k.Oran).Take(8))
                yigin.Children.Add(CubukSatiri(app.GorunumAdi("atik_kodu", s.AtikKoduId) + " · " + s.IslemKodu,
                    s.Oran, CubukRengi(s.Oran), Tr.SayiKisa(s.KullanilanTon, 1) + " / " + Tr.SayiKisa(s.YillikKapasiteTon, 0) + " t · %" + Tr.SayiKisa(s.Oran, 1)));
            var tum = Ui.Baglanti("Tüm kapsam kalemleri ve yıl sonu tahmini", () => Gezgin.Rapor("kapasite"));
            tum.Margin = new Thickness(0, 8, 0, 0);
            yigin.Children.Add(tum);
            return yigin;
        }

        public static object PanoBekleme(Uygulama app)
        {
            // The warning window comes from the sector setting, defaulting to 30 days.
            int uyari = (int)app.SektorAyarTam("bekleme_uyari_gun", 30);
            // Keeps entries with at most that many days left, including negative (overdue) ones.
            // It takes the first eight in the order Yaslandirma returns; no sorting happens here.
            var riskli = Atd.Yaslandirma(app).Where(r => r.Kalan <= uyari).Take(8).ToList();
            if (!riskli.Any()) return Ui.Bos("Azami bekleme süresine " + uyari.ToString(Atd.Inv) + " günden az kalan tehlikeli atık yok.", "onay");
            // A negative Kalan gives a red badge using its absolute value, so -3 reads "3 gün
            // aşıldı". Zero or more gives a yellow "days left" badge.
            var satirlar = riskli.Select(r => new object[]
            {
                r.Atik.Metin("kod"), app.GorunumAdi("depo_alani", r.DepoAlaniId), Tr.TarihBicim(r.Tarih), Atd.Kg(r.Kg),
                r.Kalan < 0
                    ? (object)Ui.Rozet(Math.Abs(r.Kalan).ToString(Atd.Inv) + " gün aşıldı", "kirmizi", true)
                    : Ui.Rozet(r.Kalan.ToString(Atd.Inv) + " gün kaldı", "sari", true),
            }).ToList();
            // A click on any row opens the ageing report, whichever row it was.
            return Ui.Tablo(new[] { new TabloSutunu("Kod"), new TabloSutunu("Alan", false, "*"), new TabloSutunu("Giriş"), new TabloSutunu("Kalan", true, "Auto"), new TabloSutunu("Süre") }, satirlar,
                null, i => Gezgin.Rapor("yaslandirma"));
        }

        /// <summary>Ana panoda: dolu alanlar — stok / kapasite çubuğu.</summary>
        public static object PanoDoluluk(Uygulama app) { return DolulukListesi(app); }

        public static UIElement DolulukListesi(Uygulama app)
        {
            // Lists only active storage areas, ordered by code.
            var alanlar = app.Listele("depo_alani", new Kosul { ["aktif"] = 1 }, "kod ASC");
            if (alanlar.Count == 0) return Ui.Bos("Depo alanı tanımlı değil.", "depo");
            var yigin = Ui.Dikey(2);
            foreach (var alan in alanlar)
            {
                decimal oran = Atd.AlanDoluluk(app, alan);
                // The id is copied to a local so that each row's click lambda keeps its own area's
                // value.
                long id = alan.Id;
                // These thresholds (90 red, 75 yellow) differ from CubukRengi, so 80% fill is
                // yellow here while it would be green in a capacity bar.
                yigin.Children.Add(CubukSatiri(alan.Metin("kod") + " " + alan.Metin("ad"), oran,
                    oran >= 90 ? "kirmizi" : (oran >= 75 ? "sari" : "yesil"),
                    Tr.SayiKisa(Atd.AlanStokKg(app, alan.Id) / 1000m, 1) + " / " + Tr.SayiKisa(alan.Ondalik("kapasite_ton"), 0) + " t · %" + Tr.SayiKisa(oran, 1),
                    () => Gezgin.Liste("stok_hareket", new { depo_alani_id = id }), alan.Metin("kod") + " stok hareketlerini aç"));
            }
            return yigin;
        }
    }
}
