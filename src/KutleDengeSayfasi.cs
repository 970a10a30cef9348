/*
 * Builds the mass-balance page for one year and month, where month 0 means the whole year. It
 * resolves the period from the parameters or from a stored period record and loads that period's
 * saved line items. A locked period shows those saved figures; any other period shows the live
 * result of Atd.KutleDenge, with any stored counts laid over it. Every write runs through Yaz,
 * which uses KayitIslemleri.Dene and then rebuilds the page by rewriting b.Parametreler and
 * calling b.Yenile. The same row list feeds the screen table, its totals row and the Excel/CSV
 * export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace AtikDenge;

using static AtdArayuz;

/// <summary>Kütle denge (EÇBS-KDS beyan) sayfası: aylık taslağın oluşturulması, canlı önizleme,
/// durum akışı (taslak → kontrol edildi → sisteme girildi → kilitli), KDS veri listesi (Excel).
/// Bakanlığın sistemine veri gönderilmez; beyan dönemi kaydı ve Excel/CSV aktarımı vardır.</summary>
public static class KutleDengeSayfasi
{
    /// <summary>
    /// These are the only status values Durumla accepts; any other value throws Hata before
    /// anything is saved.
    /// </summary>
    static readonly string[] Durumlar = { "taslak", "kontrol_edildi", "sisteme_girildi", "kilitlendi" };

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var bugun = Atd.GecenAyBasi();
        var yilM = Atd.Metin(b.Al("yil"));
        // If the year is non-numeric or zero, the default year from Atd.GecenAyBasi is used.
        int yil = CY.Veri.Cevir.SayisalMi(yilM) && CY.Veri.Cevir.Tam(yilM) != 0 ? (int)CY.Veri.Cevir.Tam(yilM) : bugun.Year;
        var ayM = Atd.Metin(b.Al("ay"));
        // A numeric month is clamped to 0..12, so "15" becomes 12 and "-3" becomes 0; an empty or
        // non-numeric month falls back to the default month.
        int ay = ayM.Length > 0 && CY.Veri.Cevir.SayisalMi(ayM) ? (int)Math.Max(0, Math.Min(12, CY.Veri.Cevir.Tam(ayM))) : bugun.Month;

        // Dönem kaydı.id üzerinden tıklayınca aç: yıl/ay o dönemden okunur.
        var did = Atd.Id(b.Al("id"));
        // When an id is given, the stored period's year and month replace the parsed values; an id
        // that matches no record leaves them as they are.
        if (did != null)
        {
            var d0 = app.Bul("beyan_donem", did.Value);
            if (d0 != null) { yil = (int)d0.Tam("yil"); ay = (int)d0.Tam("ay"); }
        }
        // The year is clamped after the id override, to the same 2020..2100 range the year
        // selector offers (2020 plus 81 entries).
        yil = Math.Max(2020, Math.Min(2100, yil));
        // This bas..bit range drives the live computation, the pre-checks and the subtitle.
        var (bas, bit) = Atd.DonemAralik(yil, ay);

        var donem = Atd.DonemBul(app, yil, ay);
        bool yazabilir = app.Kimlik.Izin("beyan_donem", "yaz");
        string donemAdi = ay != 0 ? Tr.AyAdi(ay) + " " + Atd.Duz(yil) : Atd.Duz(yil) + " yılı";

        // Kayıtlı kalemler (dönem varsa)
        var kayitli = new Dictionary<string, Kayit>(StringComparer.Ordinal);
        var anahtarlar = new List<string>();
        if (donem != null)
        {
            foreach (var d in app.Kalemler("beyan_donem", donem.Id))
            {
                // Items are keyed by waste code plus product. anahtarlar keeps first-seen order,
                // while a repeated key overwrites the stored item, so the last item wins.
                string k = Atd.StokAnahtari(d["atik_kodu_id"], d["urun_id"]);
                if (!kayitli.ContainsKey(k)) { anahtarlar.Add(k); }
                kayitli[k] = d;
            }
        }

        // Tablo: kilitli dönemde kayıtlı değerlerden, değilse canlı hesaptan
        bool kilitli = donem != null && donem.Metin("durum") == "kilitlendi";
        // For a locked period the rows are rebuilt from stored values in key order, so later
        // movements cannot change a locked table.
        var satirlar = kilitli
            ? anahtarlar.Select(k =>
            {
                var d = kayitli[k];
                return new Atd.DengeSatiri
                {
                    AtikKoduId = d.Bos("atik_kodu_id") ? (long?)null : d.Tam("atik_kodu_id"),
                    UrunId = d.Bos("urun_id") ? (long?)null : d.Tam("urun_id"),
                    DonemBasiKg = d.Ondalik("donem_basi_kg"), GirisKg = d.Ondalik("giris_kg"),
                    UretilenKg = d.Ondalik("uretilen_kg"), IslenenKg = d.Ondalik("islenen_kg"),
                    CikisKg = d.Ondalik("cikis_kg"), DuzeltmeKg = d.Ondalik("duzeltme_kg"),
                    DonemSonuKg = d.Ondalik("donem_sonu_kg"), SayimKg = d.OndalikVeyaNull("sayim_kg"),
                    FarkKg = d.Ondalik("fark_kg"), Anahtar = k,
                    Ad = Atd.KalemAdi(app, d["atik_kodu_id"], d["urun_id"]),
                };
            }).ToList()
            : Atd.KutleDenge(app, bas, bit);

        if (!kilitli)
        {
            foreach (var s in satirlar)
            {
                // A row takes its count only from a stored item with the same key; a row without
                // one gets a null count.
                decimal? sayim = kayitli.TryGetValue(s.Anahtar, out var d) ? d.OndalikVeyaNull("sayim_kg") : null;
                s.SayimKg = sayim;
                // The difference is the count minus the closing stock, rounded to 0.1 kg. For
                // example, a count of 1200 against a closing of 1187.46 gives 12.5. A missing or
                // zero count gives 0.
                s.FarkKg = sayim.HasValue && sayim.Value > 0 ? Atd.Yuvarla(sayim.Value - s.DonemSonuKg, 1) : 0;
            }
        }

        // --- Üst: dönem seçimi + hesaplama ---
        var yilSecim = Secim(null, Enumerable.Range(2020, 81)
            .Select(y => new SecimOgesi(Atd.Duz(y), Atd.Duz(y))), Atd.Duz(yil), null);
        yilSecim.Width = 110;
        var aySecim = Secim(null, new[] { new SecimOgesi("0", "Yıllık (EÇBS taslağı)") }
            .Concat(Enumerable.Range(1, 12).Select(i => new SecimOgesi(Atd.Duz(i), Tr.AyAdi(i)))),
            Atd.Duz(ay), null);
        aySecim.Width = 200;
        void Git(int y, int a)
        {
            // All parameters are cleared first, so an id that opened the page is dropped and the
            // reload works from yil and ay alone.
            b.Parametreler.Clear();
            b.Parametreler["yil"] = Atd.Duz(y);
            b.Parametreler["ay"] = Atd.Duz(a);
            b.Yenile();
        }
        // An empty year selection keeps the current year, and an empty month selection means 0,
        // the yearly view.
        void Hesapla() => Git((int)CY.Veri.Cevir.Tam(yilSecim.SeciliDeger ?? Atd.Duz(yil)), (int)CY.Veri.Cevir.Tam(aySecim.SeciliDeger ?? "0"));

        // Yazma yetkisi kontrolü + kayıt + duyuru + yenileme.
        void Yaz(Action fn)
        {
            // Without write permission the action is silently skipped.
            if (!yazabilir) { return; }
            // Only a successful write announces changes to both the period table and the stock
            // movement table and reloads the same period; on failure the page stays as it is.
            if (KayitIslemleri.Dene(app, fn))
            {
                KayitIslemleri.Duyur("beyan_donem");
                KayitIslemleri.Duyur("stok_hareket");
                Git(yil, ay);
            }
        }

        // Dönem durumunu değiştiren ortak akış; kilitli dönemden çıkarken kilit açma gerekçesi yazılır.
        void Durumla(string yeni, string? gerekce = null)
        {
            Yaz(() =>
            {
                // The status is validated inside the write action, so an invalid value goes
                // through Dene's failure path.
                if (!Durumlar.Contains(yeni)) { throw new Hata("Geçersiz durum."); }
                var d = new Kayit { ["durum"] = yeni };
                // The unlock reason is written only when the stored status is currently locked;
                // without a reason an empty string is written.
                if (donem.Metin("durum") == "kilitlendi")
                {
                    d["kilit_acma_gerekcesi"] = gerekce ?? "";
                }
                app.Kaydet("beyan_donem", d, donem.Id);
                app.Bildir("basari", donem.Metin("donem_no") + " durumu güncellendi: " + app.Goster("beyan_donem", "durum", yeni) + ".");
            });
        }

        void TaslakHesapla()
        {
            // This recomputes and saves the declaration for the page's year and month. It is
            // always called through Yaz, so errors are handled by Dene.
            Atd.BeyanKaydet(app, yil, ay);
            app.Bildir("basari", donemAdi + " kütle denge taslağı hesaplandı. Sayım değerlerini girip kontrol edin.");
        }

        void Kilitle()
        {
            // Locking needs confirmation, and here it is only a change of status through Durumla.
            if (Ileti.Sor($"{donem.Metin("donem_no")} kilitlenecek: sayım farkları dönem sonuna düzeltme hareketi olarak yazılır ve dönemin tüm hareketleri kilitlenir. Devam edilsin mi?",
                "Dönemi kilitle", "Kilitle", "Vazgeç"))
            {
                Durumla("kilitlendi");
            }
        }

        var govde = Dikey(16, Kart(SatirFormu(yilSecim, aySecim,
            Buton("Hesapla", "ikincil", "hesap", Hesapla)), null));

        // --- Ön kontroller ---
        int acikMut = Atd.AcikMutabakatSayisi(app, bas, bit);
        // Open batches are counted by status "acik" with a date inside bas..bit, both ends
        // included.
        int acikPart = app.Say("isleme_parti", new Kosul { ["durum"] = "acik", ["tarih >="] = bas, ["tarih <="] = bit });
        // Negative stocks are taken at the period end; the warning lists at most the first five.
        var eksi = Atd.NegatifStoklar(app, bit);
        var kontroller = Dikey(8,
            acikMut != 0 ? Uyari($"{acikMut.ToString(Atd.Inv)} açık MoTAT mutabakatı kalemi var (tolerans dışı fark, tartımsız UATF, UATF'siz kabul ya da tesis onayı bekleyen). Kilitlemeden önce kapatın.", "uyari")
                         : Uyari("Açık MoTAT mutabakatı yok.", "basari"),
            acikPart != 0 ? Uyari($"{acikPart.ToString(Atd.Inv)} işleme partisi açık; kapanmamış partilerin stok hareketi oluşmaz.", "uyari")
                          : Uyari("Dönemde açık işleme partisi yok.", "basari"),
            eksi.Count > 0 ? Uyari("Dönem sonunda eksi stok var; dönem kilitlenemez: " + string.Join("; ", eksi.Take(5).Select(n => Atd.KalemAdi(app, n["atik_kodu_id"], n["urun_id"]) + " (" + Ad(app, "depo_alani", n["depo_alani_id"]) + "): " + Atd.Kg(n.Ondalik("kg")))), "hata")
                           : Uyari("Dönem sonunda eksi stok yok.", "basari"));

        // --- Dönem durumu + işlemler ---
        UIElement durumPan;
        if (donem != null)
        {
            // The id is copied so the button lambdas below do not depend on the period record.
            long donemId = donem.Id;
            var bilgi = TanimListesi(
                ("Dönem", Yatay(8, Yazi(donem.Metin("donem_no"), kalin: true), SecimRozeti(app, "beyan_donem", "durum", donem["durum"]))),
                ("Aralık", Tr.TarihBicim(donem["baslangic"]) + " – " + Tr.TarihBicim(donem["bitis"])),
                ("Bakanlık sistemine giriş son günü", Tr.TarihBicim(donem["son_giris_tarihi"])),
                ("Hazırlayan", donem.Bos("hazirlayan_id") ? "—" : app.KullaniciAdi(donem.Tam("hazirlayan_id"))),
                ("Sisteme giriş", donem.Bos("sisteme_giris_tarihi") ? "—" : Tr.TarihBicim(donem["sisteme_giris_tarihi"])));
            var durumYigin = Dikey(12, bilgi);
            if (yazabilir)
            {
                var islem = SatirFormu();
                // Recalculating the draft and entering counts are offered only while the period is
                // unlocked.
                if (!kilitli)
                {
                    islem.Children.Add(Buton("Taslağı yeniden hesapla", "hayalet", "yenile", () => Yaz(TaslakHesapla)));
                    islem.Children.Add(Buton("Sayım değerlerini gir", "ikincil", "duzenle",
                        () => { if (Gezgin.Duzenle("beyan_donem", donemId)) { Git(yil, ay); } }));
                }
                string durum = donem.Metin("durum");
                // Forward buttons step taslak to kontrol_edildi to sisteme_girildi. From
                // kontrol_edildi it is also possible to go back to taslak.
                if (durum == "taslak") { islem.Children.Add(Buton("Kontrol edildi", "ana", "onay", () => Durumla("kontrol_edildi"))); }
                else if (durum == "kontrol_edildi") { islem.Children.Add(Buton("Sisteme girildi", "ana", "gonder", () => Durumla("sisteme_girildi"))); islem.Children.Add(Buton("Taslağa geri al", "hayalet", "geri", () => Durumla("taslak"))); }
                // Locking is offered only for a monthly period (ay > 0) whose status is
                // kontrol_edildi or sisteme_girildi.
                if (ay > 0 && (durum == "kontrol_edildi" || durum == "sisteme_girildi")) { islem.Children.Add(Buton("Dönemi kilitle", "tehlike", "kilit", Kilitle)); }
                if (islem.Children.Count > 0) { durumYigin.Children.Add(islem); }
                // Unlocking needs Atd.Yetkili as well as write permission.
                if (kilitli && Atd.Yetkili(app))
                {
                    var gerekce = Metin("Kilit açma gerekçesi (işlem kaydına yazılır)", null, "ör. KDS'de düzeltme talebi onaylandı", true, null);
                    gerekce.Width = 380;
                    var ac = Buton("Kilidi aç", "tehlike", "anahtar", () =>
                    {
                        // A blank reason stops the unlock; otherwise the period returns to
                        // sisteme_girildi and the reason is saved.
                        if (string.IsNullOrWhiteSpace(gerekce.Deger)) { app.Bildir("hata", "Kilidi açmak için gerekçe yazın."); return; }
                        Durumla("sisteme_girildi", gerekce.Deger);
                    });
                    ac.VerticalAlignment = VerticalAlignment.Bottom;
                    durumYigin.Children.Add(SatirFormu(gerekce, ac));
                }
                else if (kilitli)
                {
                    // Users who can write but lack Atd.Yetkili see only this hint for a locked
                    // period.
                    durumYigin.Children.Add(Ipucu("Dönem kilitli; hareketler değiştirilemez. Kilidi yalnızca yönetici gerekçe yazarak açabilir."));
                }
            }
            var donemKaydi = Buton("Dönem kaydı", "hayalet", "belge", () => Gezgin.Ac("beyan_donem", donemId)); donemKaydi.HorizontalAlignment = HorizontalAlignment.Left;
            durumYigin.Children.Add(donemKaydi);
            durumPan = durumYigin;
        }
        else
        {
            // With no stored period the page shows the live table, and users who can write get a
            // button to create a draft.
            durumPan = Bos(donemAdi + " için kayıtlı dönem yok. Aşağıdaki tablo canlı hesaptır.", "terazi",
                yazabilir ? Buton("Dönem taslağı oluştur", "ana", "ekle", () => Yaz(TaslakHesapla)) : null);
        }
        govde.Children.Add(Kolonlar(16,
            (Kart(durumPan, "Dönem durumu — " + donemAdi), 1.0),
            (Kart(kontroller, "Ön kontroller"), 1.0)));

        // --- Denge tablosu ---
        decimal tBas = 0, tGir = 0, tUre = 0, tIsl = 0, tCik = 0, tDuz = 0, tSon = 0;
        // The totals are summed inside the Select lambda, so ToList must run before the totals row
        // below reads them.
        var listeSatirlari = satirlar.Select(s =>
        {
            tBas += s.DonemBasiKg; tGir += s.GirisKg; tUre += s.UretilenKg; tIsl += s.IslenenKg; tCik += s.CikisKg; tDuz += s.DuzeltmeKg; tSon += s.DonemSonuKg;
            // Differences under 0.5 kg in size show as "0", matching the whole-kilo display from
            // EkranKg.
            bool farkli = Math.Abs(s.FarkKg) >= 0.5m;
            return new object[] {
                s.UrunId != null ? (object)Yatay(6, Yazi(s.Ad), Rozet("ürün", "mavi", true)) : Yazi(s.Ad),
                EkranKg(s.DonemBasiKg), EkranKg(s.GirisKg), EkranKg(s.UretilenKg), EkranKg(s.IslenenKg), EkranKg(s.CikisKg), EkranKg(s.DuzeltmeKg),
                s.DonemSonuKg < -0.5m ? (object)Yatay(6, Kalin(EkranKg(s.DonemSonuKg)), Rozet("eksi", "kirmizi", true)) : Kalin(EkranKg(s.DonemSonuKg)),
                s.SayimKg is { } sy && sy > 0 ? EkranKg(sy) : (object)Yazi("—", soluk: true),
                farkli ? (object)Renkli(EkranKg(s.FarkKg)) : "0",
            };
        }).ToList();
        // Clicking a product row opens stock movements filtered by product; any other row filters
        // by waste code.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Atık kodu / ürün", false, "3*"), new TabloSutunu("Dönem başı", true, "Auto"), new TabloSutunu("Giriş", true, "Auto"),
            new TabloSutunu("Üretilen", true, "Auto"), new TabloSutunu("İşlenen", true, "Auto"), new TabloSutunu("Çıkış", true, "Auto"),
            new TabloSutunu("Düzeltme", true, "Auto"), new TabloSutunu("Dönem sonu", true, "Auto"), new TabloSutunu("Sayım", true, "Auto"),
            new TabloSutunu("Fark", true, "Auto")
        },
        listeSatirlari,
        new object?[] { Kalin("Toplam"), Kalin(EkranKg(tBas)), Kalin(EkranKg(tGir)), Kalin(EkranKg(tUre)), Kalin(EkranKg(tIsl)), Kalin(EkranKg(tCik)), Kalin(EkranKg(tDuz)), Kalin(EkranKg(tSon)), null, null },
        i => { var s = satirlar[i]; if (s.UrunId != null) { Gezgin.Liste("stok_hareket", new { urun_id = s.UrunId }); } else { Gezgin.Liste("stok_hareket", new { atik_kodu_id = s.AtikKoduId }); } },
        "Bu dönemde stok hareketi yok.", true, null, true);
        govde.Children.Add(Kart(tablo, "Kütle denge tablosu (kg)" + (kilitli ? " — kilitlenen tablo" : "")));
        govde.Children.Add(Ipucu("Giriş: tamamlanmış kantar kabulleri (kesinti sonrası kabul kg). Üretilen: kapanmış işleme partilerinden çıkan ürün ve kalıntılar. İşlenen: parti girdileri. Çıkış: sevk tartımları. Düzeltme: açılış ve sayım düzeltmeleri (alan transferleri toplamda sıfırdır). Satıra tıklayınca ilgili stok hareketleri açılır. Kilitleme sırasında sayım farkları dönem sonuna düzeltme hareketi olarak yazılır ve dönemin tüm hareketleri kilitlenir. Bu tablo KDS / EÇBS'ye girilecek verinin hazırlığıdır; bakanlık sistemine veri gönderilmez."));

        // --- Dışa aktarım ---
        var indir = Buton("KDS veri listesi (Excel / CSV)", "hayalet", "indir", () => DisaAktar.Tablo(app,
            "kutle-denge-" + Atd.Duz(yil) + (ay != 0 ? "-" + ay.ToString("00", Atd.Inv) : ""),
            "Kütle denge",
            new[] { "Atık kodu / ürün", "Dönem başı (kg)", "Giriş (kg)", "İşlemden üretilen (kg)", "İşlenen (kg)", "Çıkış (kg)",
                "Düzeltme (kg)", "Dönem sonu (kg)", "Sayım (kg)", "Fark (kg)", "Dönem sonu (ton)" },
            satirlar.Select(s => (System.Collections.Generic.IReadOnlyList<object?>)new object?[]
            {
                s.Ad, AktarimKg(s.DonemBasiKg), AktarimKg(s.GirisKg), AktarimKg(s.UretilenKg), AktarimKg(s.IslenenKg), AktarimKg(s.CikisKg),
                AktarimKg(s.DuzeltmeKg), AktarimKg(s.DonemSonuKg), s.SayimKg == null ? "" : AktarimKg(s.SayimKg.Value), AktarimKg(s.FarkKg),
                (Atd.Yuvarla(s.DonemSonuKg / 1000m, 3)).ToString("0.000", Tr.Kultur),
            })));

        // The export file is named from the year, plus the zero-padded month when the view is
        // monthly. Its figures use AktarimKg, plus closing stock in tonnes to three decimals.
        return new SayfaIcerigi(govde, null)
        {
            AltBaslik = donemAdi + " · " + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit),
            Aksiyonlar = { indir, Buton("Dönemler", "hayalet", "liste", () => Gezgin.Liste("beyan_donem")) }
        };
    }

    /// <summary>
    /// Bold text whose colour is bound to the DangerBrush resource through a resource reference, so
    /// it follows a later change of that resource.
    /// </summary>
    static System.Windows.UIElement Renkli(string metin)
    {
        var t = Yazi(metin, kalin: true);
        t.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "DangerBrush");
        return t;
    }

    /// <summary>
    /// Screen values are whole kilos, formatted by Tr.SayiBicim with zero decimals.
    /// </summary>
    internal static string EkranKg(decimal x) => Tr.SayiBicim(x, 0);
    /// <summary>
    /// Export values are rounded to 0.1 kg and formatted in Tr.Kultur; for example, 12.54 becomes
    /// 12.5, with the culture's decimal separator.
    /// </summary>
    internal static string AktarimKg(decimal x) => Atd.Yuvarla(x, 1).ToString("0.0", Tr.Kultur);
}
