/*
 * Builds two printable documents from one weighing record `t`: a weighbridge slip (`KantarFisi`)
 * and an acceptance document (`KabulBelgesi`). Each reads the record's fields, looks up the
 * counterparty and the record's line items through `app`, and calls the writer `b` in sequence:
 * header boxes, sections, tables, totals, notes and signatures, in that order. The small helpers
 * `K`, `Adres` and `Kac` turn missing values into a dash, so no cell is left blank.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace AtikDenge;

/// <summary>İstasyonun kendi ürettiği belgeler.</summary>
public static class AtdBelgeler
{
    /// <summary>
    /// A missing value becomes "—". Any other value is converted with `Cevir.Ondalik`, formatted by
    /// `Tr.SayiBicim` with zero decimals, and gets " kg" appended.
    /// </summary>
    static string K(BelgeYazici b, object x) => Cevir.NullVeyaBos(x) ? "—" : Tr.SayiBicim(Cevir.Ondalik(x), 0) + " kg";

    /// <summary>
    /// Joins address, district and province with single spaces and skips empty parts, so empty
    /// address, "Merkez", "X" gives "Merkez X". With no counterparty, or nothing left after
    /// trimming, the result is "—".
    /// </summary>
    static string Adres(Kayit? cari) => cari is null ? "—" : string.Join(" ", new[] { cari.Metin("adres"), cari.Metin("ilce"), cari.Metin("il") }.Where(x => x.Length > 0)).Trim() is { Length: > 0 } a ? a : "—";

    /// <summary>
    /// Null or empty text is replaced by the dash before escaping, so the placeholder also goes
    /// through `BelgeBicim.Kacis`.
    /// </summary>
    static string Kac(string? s) => BelgeBicim.Kacis(string.IsNullOrEmpty(s) ? "—" : s!);

    /// <summary>Kantar fişi — kabul veya sevk; ağırlık zinciri, kalem tablosu ve toplam.</summary>
    public static void KantarFisi(BelgeYazici b, Kayit t, Uygulama app)
    {
        // `cari` stays null when `cari_id` is empty. Every later use reaches it through `?.`,
        // `Kac` or `Adres`, so the party box then shows only dashes.
        var cari = t.Bos("cari_id") ? null : app.Bul("cari", t.Tam("cari_id"));
        var kalemler = app.Kalemler("tartim", t.Id);
        // This one flag drives the price column headers, the price cells in each row, the numeric
        // column list and the amount row. All four must stay in step.
        var fiyatGorur = Atd.FiyatGorur(app);
        // Only the exact value "giris" selects the incoming labels. Any other direction, including
        // empty, gets the dispatch wording.
        var giris = t.Metin("yon") == "giris";

        var sol = new List<(string, string)> {
            ("Yön",    app.Goster("tartim", "yon", t["yon"])),
            ("Durum",  app.Goster("tartim", "durum", t["durum"])),
            ("Tarih",  Tr.TarihBicim(t["tarih"])),
            ("Plaka",  Kac(t.Metin("plaka"))),
            ("Şoför",  Kac(t.Metin("sofor_adi"))),
        };
        // The optional rows are appended only when their field is filled, so the left definition
        // table varies in length.
        if (!t.Bos("sefer_id")) sol.Add(("Sefer", Kac(app.GorunumAdi("sefer", t.Tam("sefer_id")))));
        if (!t.Bos("irsaliye_no")) sol.Add(("İrsaliye no", Kac(t.Metin("irsaliye_no"))));

        var sag = giris ? "Gönderen" : "Alıcı";
        b.IkiSutun(
            s => s.Kutu("Kantar fişi " + BelgeBicim.Kacis(t.Metin("fis_no")), k => k.TanimTablosu(sol)),
            s => s.Kutu(sag, k => k.TanimTablosu(new (string, string)[] {
                ("Ünvan",      Kac(cari?.Metin("unvan"))),
                ("VKN / TCKN", Kac(cari?.Metin("vkn_tckn"))),
                ("Adres",      Kac(Adres(cari))),
                ("Telefon",    Kac(cari?.Metin("telefon"))),
            })));

        // ── Tartım ─────────────────────────────────────────────────────────
        var kaynak = app.Goster("tartim", "tartim_kaynagi", t["tartim_kaynagi"]);
        // The manual-entry reason goes on a new line, and only when the source is "elle" and a
        // reason was recorded.
        if (t.Metin("tartim_kaynagi") == "elle" && !t.Bos("elle_giris_nedeni"))
            kaynak += $"\nGerekçe: {BelgeBicim.Kacis(t.Metin("elle_giris_nedeni"))}";

        // A set `sabit_dara_kullan` replaces the whole second-weighing cell with fixed-tare text
        // and ignores `ikinci_tartim_kg`. Otherwise the cell shows the weight, plus the time on a
        // second line when one exists.
        var ikinci = !t.Bos("sabit_dara_kullan") ? "Sabit dara (tek tartım)" :
            K(b, t["ikinci_tartim_kg"]) + (t.Bos("ikinci_tartim_zamani") ? "" : "\n" + Tr.TarihSaatBicim(t["ikinci_tartim_zamani"]));

        b.Bolum("Tartım");
        // `rakam` holds zero-based column positions: 2 and 3 are Dara and Net. The same indexing
        // gives 4–7 and 8–9 in the item table below.
        b.Tablo(new[] { "1. tartım", "2. tartım", "Dara", "Net", "Kaynak" }, new[] {
            new[] { K(b, t["ilk_tartim_kg"]) + "\n" + Tr.TarihSaatBicim(t["ilk_tartim_zamani"]),
                    ikinci, K(b, t["dara_kg"]), $"**{K(b, t["net_kg"])}**", kaynak },
        }, rakam: new[] { 2, 3 });

        // ── Kalemler ───────────────────────────────────────────────────────
        var baslik = new List<string> { "Atık kodu / ürün", "İşlem", "UATF no", "Depo alanı", "Pay", "Kesinti %", "Kesinti",
                                        giris ? "Kabul" : "Sevk" };
        // Price headers are appended last, which is why they sit at positions 8 and 9.
        if (fiyatGorur) baslik.AddRange(new[] { "₺/ton", "Tutar" });

        var satirlar = kalemler.Select(k =>
        {
            // Each row must have as many cells as `baslik`: 8, or 10 when prices are shown.
            var satir = new List<string>
            {
                BelgeBicim.Kacis(Atd.KalemAdi(app, k["atik_kodu_id"], k["urun_id"])),
                Kac(k.Metin("islem_kodu")),
                Kac(k.Metin("uatf_no")),
                Kac(k.Bos("depo_alani_id") ? null : app.GorunumAdi("depo_alani", k.Tam("depo_alani_id"))),
                K(b, k["brut_pay_kg"]),
                k["kesinti_orani"] is null ? "—" : "%" + Tr.SayiKisa(k.Ondalik("kesinti_orani"), 1),
                K(b, k["kesinti_kg"]),
                $"**{K(b, k["kabul_kg"])}**",                            // Kabul kolonu kalın
            };
            if (fiyatGorur)
            {
                satir.Add(k["birim_fiyat"] is null ? "—" : Tr.ParaBicim(k["birim_fiyat"], "₺"));
                satir.Add(k["tutar"] is null ? "—" : Tr.ParaBicim(k["tutar"], "₺"));
            }
            return (IReadOnlyList<string>)satir;
        }).ToList();

        // Must stay in step with `baslik`: positions 4–7 cover the four weight and deduction
        // columns, and 8–9 add the two price columns.
        var rakam = fiyatGorur ? new[] { 4, 5, 6, 7, 8, 9 } : new[] { 4, 5, 6, 7 };
        b.Bolum("Yük kalemleri");
        b.Tablo(baslik, satirlar, rakam: rakam);

        // ── Toplamlar ──────────────────────────────────────────────────────
        var toplam = new List<(string, string)> { ("Net ağırlık", K(b, t["net_kg"])), ("Toplam kesinti", K(b, t["toplam_kesinti_kg"])) };
        // Both branches add the accepted or dispatched row. The pre-VAT amount row follows it only
        // when prices are visible and a total exists.
        if (fiyatGorur && t["toplam_tutar"] is not null)
        {
            toplam.Add((giris ? "Kabul edilen" : "Sevk edilen", K(b, t["toplam_kabul_kg"])));
            toplam.Add(("Tutar (KDV hariç)", Tr.ParaBicim(t["toplam_tutar"], "₺")));
        }
        else toplam.Add((giris ? "Kabul edilen" : "Sevk edilen", K(b, t["toplam_kabul_kg"])));
        b.Toplamlar(toplam);

        // Each note is added independently, in order: rejection with its reason, post-completion
        // correction, then the deduction notice, which always appears.
        if (t.Metin("durum") == "reddedildi") b.Not("**Yük reddedildi.** Neden: " + BelgeBicim.Kacis(t.Metin("red_nedeni")));
        if (!t.Bos("duzeltildi")) b.Not("Bu fiş tamamlandıktan sonra yönetici tarafından düzeltilmiştir; eski değerler işlem kaydında saklanır.");
        b.Not("Kesinti; nem ve yabancı madde için sözleşmedeki oran ya da operatörün girdiği orandır. Tehlikeli atık kabulleri e-UATF ile eşleştirilir.");

        // The operator's name is looked up only when `operator_id` is set. Otherwise `Imza`
        // receives null.
        b.Imzalar(
            new Imza("Kantar operatörü",    t.Bos("operator_id") ? null : app.KullaniciAdi(t.Tam("operator_id"))),
            new Imza("Teslim eden / şoför", t.MetinVeyaNull("sofor_adi")));
    }

    /// <summary>Kabul belgesi — kabul eden tesis, gönderen, teslim bilgisi ve kabul edilen atıklar.</summary>
    /// <remarks>Kabul zamanı olarak ikinci tartım varsa o, yoksa ilk tartım yazılır.</remarks>
    public static void KabulBelgesi(BelgeYazici b, Kayit t, Uygulama app)
    {
        var cari = t.Bos("cari_id") ? null : app.Bul("cari", t.Tam("cari_id"));

        // ── Kabul eden tesisin lisans / izin bilgisi ───────────────────────
        var lisans = Atd.GecerliLisans(app, t.Metin("tarih"));
        var kalemler = app.Kalemler("tartim", t.Id);
        var tesis = new List<(string, string)> { ("Tesis", Kac(app.Ayar("firma_adi"))) };
        if (lisans is not null)
        {
            tesis.Add(("Lisans / GFB", Kac(app.Goster("belge", "tur", lisans["tur"]) + " · " + lisans.Metin("belge_no"))));
            tesis.Add(("Veren kurum", Kac(lisans.Metin("veren_kurum"))));
            tesis.Add(("Geçerlilik", Tr.TarihBicim(lisans["bitis"])));
        }
        else tesis.Add(("Lisans / GFB", "Geçerli lisans kaydı yok"));

        b.IkiSutun(
            s => s.Kutu("Kabul eden tesis", k => k.TanimTablosu(tesis)),
            s => s.Kutu("Atık üreticisi / gönderen", k => k.TanimTablosu(new (string, string)[] {
                ("Ünvan",      Kac(cari?.Metin("unvan"))),
                ("VKN / TCKN", Kac(cari?.Metin("vkn_tckn"))),
                ("EÇBS tesis kodu", Kac(cari?.Metin("ecbs_tesis_kodu"))),
                ("Adres", Kac(Adres(cari))),
            })));

        // Acceptance time prefers the second weighing and falls back to the first when the second
        // time is empty.
        var kabulZamani = t.Bos("ikinci_tartim_zamani") ? t["ilk_tartim_zamani"] : t["ikinci_tartim_zamani"];
        b.Kutu("Teslim", k => k.TanimTablosu(new (string, string)[] {
            ("Belge no", Kac(t.Metin("fis_no"))),
            ("Kabul tarihi", Tr.TarihSaatBicim(kabulZamani)),
            ("Araç plakası", Kac(t.Metin("plaka")) + (t.Bos("sofor_adi") ? "" : " · " + BelgeBicim.Kacis(t.Metin("sofor_adi")))),
        }));

        // ── Atık listesi ───────────────────────────────────────────────────
        var satirlar = new List<IReadOnlyList<string>>();
        // The running total uses `decimal`, like each row. Tonnes are derived by dividing
        // kilograms by 1000m, so 2450 kg becomes 2.45 before formatting to three decimals.
        decimal toplam = 0;
        foreach (var k in kalemler)
        {
            // A row with no waste code still gets a row, with "—" as its code.
            var at = k.Bos("atik_kodu_id") ? null : app.Bul("atik_kodu", k.Tam("atik_kodu_id"));
            toplam += k.Ondalik("kabul_kg");
            // An empty operation code shows "—". A code found in `Atd.IslemKodlari` shows its
            // mapped name; any other code is printed as is.
            var islem = k.Metin("islem_kodu");
            satirlar.Add(new[] {
                Kac(at?.Metin("kod")),
                BelgeBicim.Kacis(at?.Metin("ad") ?? ""),
                islem.Length == 0 ? "—" : Atd.IslemKodlari.TryGetValue(islem, out var ad) ? ad : islem,
                Kac(k.Metin("uatf_no")),
                Tr.SayiBicim(k.Ondalik("kabul_kg"), 0),
                Tr.SayiKisa(k.Ondalik("kabul_kg") / 1000m, 3),
            });
        }
        b.Bolum("Kabul edilen atıklar");
        // The footer has six cells to match the six headers, with the totals placed at the numeric
        // positions 4 and 5.
        b.Tablo(new[] { "Atık kodu", "Tanım", "İşlem kodu", "e-UATF no", "Kabul (kg)", "Ton" }, satirlar,
            rakam: new[] { 4, 5 },
            toplam: new[] { "Toplam", "", "", "", Tr.SayiBicim(toplam, 0), Tr.SayiKisa(toplam / 1000m, 3) });

        b.Not($"Yukarıda bilgileri verilen atık(lar) {Tr.TarihBicim(t["tarih"])} tarihinde tesisimizin kantarında tartılarak " +
              $"kabul edilmiş ve belirtilen işlem koduyla işleme alınmak üzere tesis stokuna kaydedilmiştir. " +
              $"Kabul ağırlığı, nem ve yabancı madde kesintisi sonrası değerdir. Bu belge bilgi amaçlıdır; resmi kayıt " +
              $"MoTAT / EÇBS sistemlerindeki kayıttır.");

        // Both signature lines get null names, which leaves blanks to be signed by hand under the
        // "İmza" label.
        b.Imzalar(new Imza("Tesis yetkilisi / çevre görevlisi", null, "İmza"), new Imza("Teslim eden", null, "İmza"));
    }
}
