/*
 * Holds the rules of a waste recovery facility: code tables, weighbridge ticket checks and
 * posting, stock movements, license capacity, e-UATF reconciliation, processing batches,
 * mass-balance periods, trips and account entries. The *Once methods check and normalise a record
 * before it is saved and throw Hata to stop the save. The *Sonra methods run after the save and
 * rebuild the derived rows (stok_hareket, cari_hareket, item statuses), mostly by deleting what
 * the source produced before and inserting it again. A ticket goes through TartimOnce, then
 * TartimSonra, which recomputes the item split with TartimKalemHesap, writes stock and account
 * rows through HareketEkle and OtoCari, and ends with TartimMutabakat. Stock figures are sums of
 * giris_kg minus cikis_kg over stok_hareket, and locked beyan_donem periods block edits through
 * KilitDenetle.
 */
using System.Text.RegularExpressions;
using CY.Veri;

namespace AtikDenge;

/// <summary>Atık geri kazanım tesisinin (kantar, stok, mutabakat, sefer) sektör kuralları.</summary>
public static class Atd
{
    /// <summary>
    /// Computed item fields that TartimSonra copies from the TartimKalemHesap output into
    /// tartim_kalem; on a ticket that is not completed none of them are copied.
    /// </summary>
    private static readonly string[] KalemSonucAlanlari = ["brut_pay_kg", "kesinti_orani", "kesinti_kg", "kabul_kg", "birim_fiyat", "fiyat_tipi", "tutar"];
    /// <summary>
    /// Fields of an uatf_kayit row that UatfHesapla derives; UatfYenile writes back only these
    /// columns, so a recalculation leaves the record's other columns as they are.
    /// </summary>
    private static readonly string[] UatfHesapAlanlari = ["beyan_kg", "uretici_cari_id", "eslesen_tartim_kalem_id", "eslesen_tartim_id", "kantar_kg", "fark_kg", "fark_orani", "mutabakat_durum"];

    /// <summary>
    /// Culture-free formatting for ids, years and decimal text, so output does not depend on the
    /// server locale; Sayi also parses with it after it has turned comma decimals into dots.
    /// </summary>
    public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>EK-3 işlem kodları ve adları.</summary>
    public static readonly IReadOnlyDictionary<string, string> IslemKodlari = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["R1"]  = "R1 – Enerji üretimi amaçlı kullanım",
        ["R2"]  = "R2 – Solvent ıslahı / geri kazanımı",
        ["R3"]  = "R3 – Organik maddelerin geri kazanımı",
        ["R4"]  = "R4 – Metal ve metal bileşiklerinin geri kazanımı",
        ["R5"]  = "R5 – Diğer inorganik malzemelerin geri kazanımı",
        ["R6"]  = "R6 – Asit ve bazların rejenerasyonu",
        ["R7"]  = "R7 – Kirlilik azaltma parçalarının geri kazanımı",
        ["R8"]  = "R8 – Katalizör parçalarının geri kazanımı",
        ["R9"]  = "R9 – Atık yağların rafinasyonu / yeniden kullanımı",
        ["R10"] = "R10 – Arazi iyileştirme amaçlı uygulama",
        ["R11"] = "R11 – R1-R10 atıklarının kullanımı",
        ["R12"] = "R12 – Ön işlem (ayırma, kırma, balyalama…)",
        ["R13"] = "R13 – R1-R12 öncesi depolama",
        ["D1"]  = "D1 – Düzenli depolama",
        ["D5"]  = "D5 – Özel mühendislik düzenli depolama",
        ["D8"]  = "D8 – Biyolojik işlem",
        ["D9"]  = "D9 – Fiziksel-kimyasal işlem",
        ["D10"] = "D10 – Karada yakma",
        ["D13"] = "D13 – D1-D12 öncesi harmanlama",
        ["D14"] = "D14 – D1-D13 öncesi yeniden paketleme",
        ["D15"] = "D15 – D1-D14 öncesi depolama",
    };

    /// <summary>
    /// The operation codes in display order; the order is kept in an array because Dictionary does
    /// not promise an enumeration order for the table above.
    /// </summary>
    public static readonly string[] IslemKoduSirasi =
    [
        "R1", "R2", "R3", "R4", "R5", "R6", "R7", "R8", "R9", "R10", "R11", "R12", "R13",
        "D1", "D5", "D8", "D9", "D10", "D13", "D14", "D15",
    ];

    /// <summary>Atık türü grupları.</summary>
    public static readonly IReadOnlyDictionary<string, string> Gruplar = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ambalaj"]      = "Ambalaj",
        ["kagit_karton"] = "Kağıt-karton",
        ["plastik"]      = "Plastik",
        ["metal"]        = "Metal",
        ["cam"]          = "Cam",
        ["otl"]          = "Ömrünü tamamlamış lastik",
        ["aeee"]         = "AEEE",
        ["atik_yag"]     = "Atık yağ",
        ["aku_pil"]      = "Akü-pil",
        ["solvent"]      = "Solvent / boya",
        ["ahsap"]        = "Ahşap",
        ["organik"]      = "Organik",
        ["kalinti"]      = "Kalıntı",
        ["diger"]        = "Diğer",
    };

    /// <summary>Hazır atık kodu kataloğunun bir satırı:
    /// [kod, ad, grup, tehlikeli, varsayılan işlem, yoğunluk kg/l, ayna kod, ortalama adet kg]</summary>
    private sealed record KatalogSatiri(string Kod, string Ad, string Grup, int Tehlikeli, string? Islem,
        decimal? Yogunluk = null, int? AynaKod = null, decimal? AdetKg = null);

    /// <summary>
    /// Seed rows that KatalogYukle inserts only into an empty atik_kodu table; the Tehlikeli value
    /// goes into both tehlikeli_mi and uatf_zorunlu, and a null Islem leaves the code without a
    /// default operation.
    /// </summary>
    private static readonly KatalogSatiri[] Katalog =
    [
        new("02 01 04", "Atık plastikler (ambalajlar hariç)", "plastik", 0, "R12"),
        new("03 03 08", "Geri dönüştürülecek kağıt ve kartonun ayrılmasından kaynaklanan atıklar", "kagit_karton", 0, "R12"),
        new("07 02 13", "Atık plastik", "plastik", 0, "R12"),
        new("08 01 11*", "Organik çözücüler veya diğer tehlikeli maddeler içeren atık boya ve vernikler", "solvent", 1, "R13"),
        new("12 01 01", "Demir metal eğeleme ve talaşları", "metal", 0, "R12"),
        new("12 01 03", "Demir dışı metal eğeleme ve talaşları", "metal", 0, "R12"),
        new("12 01 05", "Plastik yongalar ve talaşlar", "plastik", 0, "R12"),
        new("13 02 05*", "Mineral esaslı klorlanmamış motor, şanzıman ve yağlama yağları", "atik_yag", 1, "R13", 0.88m),
        new("13 02 08*", "Diğer motor, şanzıman ve yağlama yağları", "atik_yag", 1, "R13", 0.88m),
        new("13 05 07*", "Yağ / su ayırıcılarından çıkan yağlı su", "atik_yag", 1, "R13", 1.0m),
        new("14 06 03*", "Diğer çözücüler ve çözücü karışımları", "solvent", 1, "R13", 0.85m),
        new("15 01 01", "Kağıt ve karton ambalaj", "ambalaj", 0, "R12"),
        new("15 01 02", "Plastik ambalaj", "ambalaj", 0, "R12"),
        new("15 01 03", "Ahşap ambalaj", "ambalaj", 0, "R12"),
        new("15 01 04", "Metalik ambalaj", "ambalaj", 0, "R12"),
        new("15 01 05", "Kompozit ambalaj", "ambalaj", 0, "R12"),
        new("15 01 06", "Karışık ambalaj", "ambalaj", 0, "R12"),
        new("15 01 07", "Cam ambalaj", "ambalaj", 0, "R12"),
        new("15 01 09", "Tekstil ambalaj", "ambalaj", 0, "R12"),
        new("15 01 10*", "Tehlikeli maddelerin kalıntılarını içeren ya da tehlikeli maddelerle kontamine olmuş ambalajlar", "ambalaj", 1, "R12", AynaKod: 1),
        new("15 01 11*", "Boş basınçlı konteynerler dahil tehlikeli gözenekli katı yapı içeren metalik ambalajlar", "ambalaj", 1, "R12"),
        new("15 02 02*", "Tehlikeli maddelerle kirlenmiş emiciler, filtre malzemeleri, temizleme bezleri, koruyucu giysiler", "diger", 1, "R13", AynaKod: 1),
        new("15 02 03", "15 02 02 dışındaki emiciler, filtre malzemeleri, temizleme bezleri, koruyucu giysiler", "diger", 0, "R13"),
        new("16 01 03", "Ömrünü tamamlamış lastikler", "otl", 0, "R12", AdetKg: 9m),
        new("16 01 07*", "Yağ filtreleri", "diger", 1, "R12"),
        new("16 01 17", "Demir metaller (araç söküm)", "metal", 0, "R12"),
        new("16 02 14", "16 02 09 – 16 02 13 dışındaki ıskarta ekipmanlar", "aeee", 0, "R12"),
        new("16 06 01*", "Kurşunlu piller (akümülatörler)", "aku_pil", 1, "R13", AdetKg: 15m),
        new("17 02 01", "Ahşap (inşaat-yıkıntı)", "ahsap", 0, "R12"),
        new("17 02 03", "Plastik (inşaat-yıkıntı)", "plastik", 0, "R12"),
        new("17 04 01", "Bakır, bronz, pirinç", "metal", 0, "R12"),
        new("17 04 02", "Alüminyum", "metal", 0, "R12"),
        new("17 04 05", "Demir ve çelik", "metal", 0, "R12"),
        new("17 04 07", "Karışık metaller", "metal", 0, "R12"),
        new("19 12 01", "Kağıt ve karton (atıkların mekanik işlenmesinden)", "kagit_karton", 0, "R12"),
        new("19 12 02", "Demir metaller (atıkların mekanik işlenmesinden)", "metal", 0, "R12"),
        new("19 12 03", "Demir dışı metaller (atıkların mekanik işlenmesinden)", "metal", 0, "R12"),
        new("19 12 04", "Plastik ve kauçuk (atıkların mekanik işlenmesinden)", "plastik", 0, "R12"),
        new("19 12 05", "Cam (atıkların mekanik işlenmesinden)", "cam", 0, "R12"),
        new("19 12 07", "19 12 06 dışındaki ahşap", "ahsap", 0, "R12"),
        new("19 12 12", "19 12 11 dışındaki mekanik işlemlerden kaynaklanan diğer atıklar (karışık malzemeler dahil)", "kalinti", 0, null),
        new("20 01 01", "Kağıt ve karton (belediye atığı)", "kagit_karton", 0, "R12"),
        new("20 01 02", "Cam (belediye atığı)", "cam", 0, "R12"),
        new("20 01 25", "Yenilebilir sıvı ve katı yağlar", "atik_yag", 0, "R13", 0.92m),
        new("20 01 39", "Plastikler (belediye atığı)", "plastik", 0, "R12"),
        new("20 01 40", "Metaller (belediye atığı)", "metal", 0, "R12"),
        new("20 03 01", "Karışık belediye atıkları", "diger", 0, null),
    ];

    /// <summary>
    /// License document types: BelgeOnce makes bitis mandatory for them and BelgeDurum warns 90
    /// days ahead for them instead of 60; the license SQL further down repeats the same two
    /// literals.
    /// </summary>
    public static readonly string[] LisansTurleri = ["cevre_izin_lisans", "gecici_faaliyet_belgesi"];
    /// <summary>
    /// The uatf_kayit statuses counted as open; the SQL in AcikMutabakatSayisi repeats the same
    /// four values, so both must change together.
    /// </summary>
    public static readonly string[] AcikMutabakat = ["tolerans_disi_fark", "tartim_yok", "tesis_onayi_bekliyor", "cevrilemedi"];
    public static readonly string[] IcRoller = ["kantar", "saha", "cevre", "lojistik", "muhasebe"];
    /// <summary>
    /// Trip statuses that SeferOnce treats as planned: in these a vehicle and a planned day are
    /// required, and assignment changes trigger SeferAtamaDenetle.
    /// </summary>
    public static readonly string[] SeferAktif = ["planlandi", "yolda", "yuklendi", "tesise_ulasti"];

    /// <summary>Borç olarak yazılan cari hareket türleri; diğerleri alacaktır.</summary>
    public static readonly string[] BorcTurleri = ["satis_tahakkuk", "hizmet_tahakkuk", "sefer_tahakkuk", "odeme", "gider_pusulasi", "devir_borc"];

    /// <summary>
    /// Stock movement sources written by TartimSonra, IslemeSonra and HareketSonra; HareketOnce and
    /// HareketSilOnce refuse to edit or delete these by hand, so the rows stay in step with their
    /// source documents.
    /// </summary>
    public static readonly string[] OtoHareket = ["tartim_giris", "tartim_cikis", "isleme_girdi", "isleme_cikti", "transfer_giris"];

    /// <summary>Fiyat türünden üretilen cari hareket türü (kantar tahakkuku).</summary>
    public static readonly IReadOnlyDictionary<string, string> FiyatCari = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["alis_ton"]         = "alis_tahakkuk",
        ["kabul_hizmet_ton"] = "hizmet_tahakkuk",
        ["satis_ton"]        = "satis_tahakkuk",
        ["gonderim_bedeli_ton"] = "gonderim_tahakkuk",
    };

    public static readonly IReadOnlyDictionary<string, string> Ambalajlar = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["dokme"]     = "Dökme",
        ["balya"]     = "Balya",
        ["big_bag"]   = "Big-bag",
        ["varil"]     = "Varil",
        ["ibc"]       = "IBC",
        ["palet"]     = "Palet",
        ["konteyner"] = "Konteyner",
    };

    /// <summary>Şoförün değiştiremeyeceği sefer alanları.</summary>
    private static readonly string[] SoforKilitliAlanlar = ["cari_id", "arac_id", "sofor_id", "planlanan_tarih", "atik_kodu_id", "islem_turu", "sefer_ucreti", "tahmini_kg", "sira", "alim_adresi"];

    /// <summary>
    /// Vehicle document types with the label used in SeferAtamaDenetle messages; every type that
    /// exists for the vehicle must not have ended before the trip day, and the first two are also
    /// mandatory for hazardous loads.
    /// </summary>
    private static readonly (string tur, string ad)[] AracBelgeleri =
    [
        ("arac_atik_tasima_lisansi", "atık taşıma lisansı"),
        ("adr_uygunluk", "ADR uygunluk belgesi"),
        ("mali_sorumluluk_sigortasi", "tehlikeli atık zorunlu mali sorumluluk sigortası"),
        ("trafik_sigortasi", "trafik sigortası"),
        ("arac_muayene", "araç muayenesi"),
    ];

    /// <summary>Tartım kalemlerinin pay ağırlığı, kesintisi, kabul miktarı, fiyatı ve tutarı.</summary>
    public static List<Kayit> TartimKalemHesap(Uygulama app, Kayit t, IEnumerable<Kayit> girdi)
    {
        // Works on copies, so the caller's list is not changed; TartimOnce uses the result only
        // for checks and totals, and TartimSonra calls this again on the stored items to get the
        // values it writes.
        var kalemler = girdi.Select(k => k.Kopya()).ToList();
        int n = kalemler.Count;
        decimal netAg = t.Ondalik("net_kg");
        // Without items or without a positive net weight there is nothing to split, and the copies
        // come back with their stored values.
        if (n == 0 || netAg <= 0) return kalemler;

        // Kalem pay ağırlığı: tek kalem toplamı alır; çok kalemlide her kalem ya % payını ya da
        // kg'ını girer (en fazla bir kalem boş kalabilir; kalan ağırlık ona yazılır).
        if (n == 1)
        {
            // A single item takes the whole net weight, so any pay_orani or brut_pay_kg entered on
            // it is ignored.
            kalemler[0]["brut_pay_kg"] = netAg;
        }
        else
        {
            // Percentage mode applies only when every item has a positive pay_orani; one item
            // without a percentage puts the whole ticket into the kg mode below, which reads
            // brut_pay_kg instead.
            bool yuzde = true;
            decimal toplamY = 0;
            foreach (var k in kalemler)
            {
                decimal py = k.Ondalik("pay_orani");
                yuzde &= py > 0;
                toplamY += py;
            }
            if (yuzde)
            {
                // The percentages must add up to 100 within 0.01 points; 33.3 + 33.3 + 33.3 =
                // 99.9, for example, is refused.
                if (Math.Abs(toplamY - 100m) > 0.01m) throw new Hata("Kalem pay yüzdelerinin toplamı %100 olmalı (girilen: %" + Tr.SayiKisa(toplamY, 2) + ").");
                decimal kalan = 0;
                for (int i = 0; i < n; i++)
                {
                    // Each item but the last gets its share rounded to whole kg and the last takes
                    // what is left, so the shares add up to the net exactly: net 1000 kg at
                    // 33.3/33.3/33.4 gives 333, 333 and 1000 − 666 = 334.
                    decimal pay = i == n - 1 ? netAg - kalan : Yuvarla(netAg * kalemler[i].Ondalik("pay_orani") / 100m);
                    kalemler[i]["brut_pay_kg"] = pay;
                    kalan += pay;
                }
            }
            else
            {
                // Indices of items with no positive kg. When every item has kg, their sum may
                // differ from the net by at most 0.5 kg, and that difference is left as entered
                // rather than spread over the items.
                List<int> bos = [];
                decimal dolu = 0;
                for (int i = 0; i < n; i++)
                {
                    decimal k0 = kalemler[i].Ondalik("brut_pay_kg");
                    if (k0 <= 0) bos.Add(i);
                    else dolu += k0;
                }
                // Two or more items without kg leave the split open, so the ticket is refused.
                if (bos.Count > 1) throw new Hata("Çok kalemli yükte her kaleme kg ya da yüzde payı girin (en fazla bir kalem boş kalabilir; kalan ağırlık ona yazılır).");
                // One empty item takes the rest: net 1000 kg with items of 600 kg and empty gives
                // the empty one 400 kg; if the filled items already reach or pass the net, the
                // rest is not positive and the ticket is refused.
                if (bos.Count == 1)
                {
                    decimal kalan = netAg - dolu;
                    if (kalan <= 0) throw new Hata("Kalem payları net ağırlığı (" + Kg(netAg) + ") aşıyor.");
                    kalemler[bos[0]]["brut_pay_kg"] = kalan;
                }
                else if (Math.Abs(dolu - netAg) > 0.5m)
                    throw new Hata("Kalem payları toplamı (" + Kg(dolu) + ") net ağırlıktan (" + Kg(netAg) + ") farklı; fark 0,5 kg'yi aşamaz.");
            }
        }

        // Direction defaults to giris; it picks which contract price types apply and whether the
        // contract's deduction rate may be used.
        string yon = t.MetinVeyaNull("yon") ?? "giris";
        // Contracts are matched on the day part of the ticket date, with Tr.Bugun() used when the
        // ticket has no date.
        string gun = GunKismi(t.MetinVeyaNull("tarih") ?? Tr.Bugun());
        // Incoming loads look for purchase or acceptance-service prices, outgoing loads for sale
        // or shipment-fee prices; FiyatBul only considers contracts of these types.
        string[] tipler = yon == "giris"
            ? ["alis_ton", "kabul_hizmet_ton"]
            : ["satis_ton", "gonderim_bedeli_ton"];

        foreach (var k in kalemler)
        {
            // The item share is rounded to 0.1 kg before the deduction, and this rounded value is
            // what is written back.
            decimal brut = Yuvarla(k.Ondalik("brut_pay_kg"), 1);
            // FiyatBul runs for each item, so items of different waste codes or products on one
            // ticket can get different contracts.
            Kayit? fiyat = FiyatBul(app, t.Tam("cari_id"), tipler, k["atik_kodu_id"], k["urun_id"], gun);

            // Rate order: a rate typed on the item wins; otherwise an incoming load takes the
            // contract's rate, and an outgoing load without its own rate gets 0.
            decimal oran = !Cevir.NullVeyaBos(k["kesinti_orani"]) ? k.Ondalik("kesinti_orani")
                : yon == "giris" && fiyat is not null ? fiyat.Ondalik("kesinti_orani") : 0m;
            // Kesinti (kg) kabul edilen miktardan düşülür.
            decimal kesinti = Yuvarla(brut * oran / 100m, 0);
            // The deduction is rounded to whole kg: 1234.5 kg at 2.5 % gives 30.8625, rounded to
            // 31 kg, so kabul is 1203.5 kg.
            decimal kabul = brut - kesinti;

            // Birim fiyat kalemde elle verilirse o, yoksa geçerli sözleşmeden alınır;
            // fiyat türü önce sözleşmeden, yoksa kalemden alınır.
            decimal? bf = !Cevir.NullVeyaBos(k["birim_fiyat"]) ? k.Ondalik("birim_fiyat")
                : fiyat?.Ondalik("birim_fiyat");
            // The item's own price type, trimmed; it is used only when the contract gives none.
            string ft = Metin(k["fiyat_tipi"]);
            // Type order is the reverse of the price order: a contract's fiyat_tipi wins over the
            // item's, and without either the default is alis_ton for incoming and satis_ton for
            // outgoing loads.
            string tip = fiyat?.MetinVeyaNull("fiyat_tipi") ?? (ft.Length > 0 ? ft : yon == "giris" ? "alis_ton" : "satis_ton");

            k["brut_pay_kg"] = brut;
            k["kesinti_orani"] = oran;
            k["kesinti_kg"] = kesinti;
            k["kabul_kg"] = kabul;
            k["birim_fiyat"] = bf;
            // Without a unit price the item keeps no price type and no amount; TartimOnce then
            // flags the ticket fiyatsiz.
            k["fiyat_tipi"] = bf.HasValue ? tip : null;
            // Prices are per ton: 1203.5 kg accepted at 2000 per ton gives 1203.5 / 1000 × 2000 =
            // 2407.00, rounded to two decimals away from zero.
            k["tutar"] = bf.HasValue ? Yuvarla(kabul / 1000m * bf.Value, 2) : null;
        }
        return kalemler;
    }

    /// <summary>Tartım fişini kaydetmeden önce: net, kalem dökümü, lisans, kapasite ve stok denetimleri.</summary>
    public static Kayit TartimOnce(Kayit t, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Checks on an existing ticket use its stored values: its old date must not be in a locked
        // period, and a completed ticket can be changed only by a Yetkili user.
        if (eski is not null)
        {
            KilitDenetle(app, eski["tarih"], "Bu tartım");
            if (eski.Metin("durum") == "tamamlandi" && !Yetkili(app))
                throw new Hata("Tamamlanmış tartımı yalnızca yönetici düzeltebilir; düzeltme işlem kaydına eski ve yeni değerlerle yazılır.");
            string es = eski.Metin("durum");
            // reddedildi and iptal are final for ordinary users; a save that keeps the same status
            // can still change other fields.
            bool kapandi = es is "reddedildi" or "iptal";
            if (kapandi && t.Metin("durum") != es && !Yetkili(app)) throw new Hata("Reddedilen ya da iptal edilen fiş yeniden açılamaz; yeni tartım fişi açın.");
        }
        // Only a Yetkili user may newly set a manager approval; an approval already stored can be
        // carried over by anyone, but it takes effect through Onayli only for a Yetkili user, and
        // it needs an explanation on every save.
        if (!t.Bos("yonetici_onayi") && !Yetkili(app) && (eski is null || eski.Bos("yonetici_onayi")))
            throw new Hata("Kapsam dışı, kapasite üstü, UATF'siz ya da üst sınır üzeri kesintili kabul onayını yalnızca yönetici verebilir.");
        if (!t.Bos("yonetici_onayi") && Metin(t["onay_aciklamasi"]).Length == 0) throw new Hata("Yönetici onayı için açıklama yazın.");

        // A ticket without a status is treated as having only its first weighing.
        string durum = t.MetinVeyaNull("durum") ?? "ilk_tartim_alindi";
        string yon = t.MetinVeyaNull("yon") ?? "giris";

        // Timestamps are filled only when empty; the second one is filled only while completing
        // with a positive second weight, so an edited ticket keeps its original weighing times.
        if (t.Bos("ilk_tartim_zamani")) t["ilk_tartim_zamani"] = Tr.Simdi();
        if (durum == "tamamlandi" && t.Bos("ikinci_tartim_zamani") && t.Ondalik("ikinci_tartim_kg") > 0) t["ikinci_tartim_zamani"] = Tr.Simdi();
        // Fiş tarihi ikinci tartımın (yoksa ilk tartımın) günüdür.
        t["tarih"] = GunKismi(!t.Bos("ikinci_tartim_zamani") ? t["ikinci_tartim_zamani"] : t["ilk_tartim_zamani"]);
        // The lock check runs again on the derived date, because a changed second weighing can
        // move the ticket into a locked month.
        KilitDenetle(app, t["tarih"], "Tartım tarihi");
        // The manual-entry reason is kept only for tickets whose weight source is elle.
        if (t.Metin("tartim_kaynagi") != "elle") t["elle_giris_nedeni"] = null;

        decimal ilk = t.Ondalik("ilk_tartim_kg"), ikinci = t.Ondalik("ikinci_tartim_kg");
        decimal? netAg = null;
        // Fixed-tare mode: the heavier of the two weights minus the vehicle's stored tare; the
        // tare must be positive and no older than dara_gecerlilik_gun days (default 90), counted
        // up to the ticket date.
        if (!t.Bos("sabit_dara_kullan"))
        {
            Kayit? arac = !t.Bos("arac_id") ? app.Bul("arac", t.Tam("arac_id")) : null;
            if (arac is null || arac.Ondalik("sabit_dara_kg") <= 0)
                throw new Hata("Sabit dara ile tek tartım için sabit darası tanımlı bir araç seçin.");
            int gun = (int)app.SektorAyarTam("dara_gecerlilik_gun", 90);
            // A missing last tare date also fails, so a vehicle with a tare but no date cannot use
            // this mode.
            if (arac.Bos("son_dara_tarihi") || Gun(arac["son_dara_tarihi"], t["tarih"]) > gun)
                throw new Hata(arac.Metin("plaka") + " aracının sabit darası " + gun.ToString(Inv) + " günden eski; boş araçla yeniden dara alın.");
            // One weighing is enough here: 26,400 kg loaded with a stored tare of 11,200 kg gives
            // 15,200 kg net; with no weight yet the net stays null.
            decimal toplam = Math.Max(ilk, ikinci);
            if (toplam > 0) netAg = toplam - arac.Ondalik("sabit_dara_kg");
            t["dara_kg"] = arac.Ondalik("sabit_dara_kg");
        }
        else if (ilk > 0 && ikinci > 0)
        {
            // Two weighings: the net is the absolute difference and the lighter weight is the
            // tare, so 26,400 then 11,200 gives 15,200 net and 11,200 tare; the direction checks
            // below decide which order is allowed.
            netAg = Math.Abs(ilk - ikinci);
            t["dara_kg"] = Math.Min(ilk, ikinci);
        }

        // Completion needs a positive net weight; without a fixed tare the order must also fit the
        // direction, with an incoming truck leaving lighter and an outgoing one leaving heavier.
        if (durum == "tamamlandi")
        {
            if (netAg is null) throw new Hata("Tartımı tamamlamak için ikinci tartımı alın ya da araçta sabit dara kullanın.");
            if (netAg <= 0) throw new Hata("Net ağırlık sıfır ya da eksi; tartım değerlerini kontrol edin.");
            if (t.Bos("sabit_dara_kullan"))
            {
                if (yon == "giris" && ikinci > ilk) throw new Hata("Girişte ikinci tartım (boşalmış araç) ilk tartımdan büyük olamaz.");
                if (yon == "cikis" && ikinci < ilk) throw new Hata("Çıkışta ikinci tartım (yüklü araç) ilk tartımdan küçük olamaz.");
            }
        }

        // The net is stored rounded to whole kg and cleared when it is not positive, so a
        // half-finished ticket is saved with no net.
        t["net_kg"] = netAg is > 0 ? Yuvarla(netAg.Value, 0) : null;

        // When the caller passes no items, the stored items of the existing ticket are used; a new
        // ticket without items is checked against an empty list.
        kalemler ??= eski is not null ? app.Kalemler("tartim", eski.Id) : [];
        // The approval counts only when the flag is set and the current user is Yetkili; in the
        // checks below it turns a hard stop into a warning.
        bool onayli = Onayli(app, t);

        // Kalem dökümü yalnızca tamamlanırken hesaplanır.
        var son = durum == "tamamlandi" ? TartimKalemHesap(app, t, kalemler) : kalemler.Select(k => k.Kopya()).ToList();

        // Warnings are sent only at the end, so an exception later in the checks discards all of
        // them.
        List<string> uyarilar = [];
        Kayit? cari = !t.Bos("cari_id") ? app.Bul("cari", t.Tam("cari_id")) : null;

        // Lisans kapsamı, kapasite ve stok denetimleri.
        if (durum is "ilk_tartim_alindi" or "tamamlandi")
        {
            // The ticket date is the derived day text, so its first four characters give the
            // capacity year.
            string tarih = t.Metin("tarih");
            int yil = (int)Cevir.Tam(tarih.Length >= 4 ? tarih[..4] : "0");
            // Keyed by waste id and operation code, so several items of one code on the same
            // ticket add up before the capacity test.
            Dictionary<string, decimal> kapSon = new(StringComparer.Ordinal); // atık kodu ve işlem bazında yıllık toplam
            // Outflow totals per stock item and area; cikisSira keeps the order in which keys
            // first appear, so the stock check runs in item order.
            Dictionary<string, decimal> cikis = new(StringComparer.Ordinal);  // depo kalemi bazında çıkış toplamı
            List<string> cikisSira = [];
            // Deduction cap, default 15 %; a higher item rate needs manager approval.
            decimal ustSinir = app.SektorAyarOndalik("kesinti_ust_sinir", 15m);

            for (int i = 0; i < son.Count; i++)
            {
                var k = son[i];
                // Item label for messages, counted from 1.
                string e = (i + 1).ToString(Inv) + ". kalem";
                Kayit? kod = !k.Bos("atik_kodu_id") ? app.Bul("atik_kodu", k.Tam("atik_kodu_id")) : null;

                if (yon == "giris")
                {
                    // Incoming items need a waste code; the operation code comes from the item,
                    // otherwise from the code's default, and without either the item is refused.
                    if (kod is null) throw new Hata(e + ": atık kodu seçin.");
                    string islem = Metin(k["islem_kodu"]);
                    if (islem.Length == 0) islem = Metin(kod["varsayilan_islem_kodu"]);
                    if (islem.Length == 0) throw new Hata(kod.Metin("kod") + " için işlem kodu (R/D) seçin.");

                    // The license scope must cover this waste code with this operation on the
                    // ticket day; outside the scope only an approved ticket goes on, with a
                    // warning.
                    Kayit? lis = LisansKapsam(app, kod.Id, islem, tarih);
                    if (lis is null)
                    {
                        if (!onayli) throw new Hata(kod.Metin("kod") + " atık kodu " + islem + " işlemiyle geçerli tesis lisansının kapsamında değil; kabul edilemez. (Yalnızca yönetici, onay açıklaması yazarak kabul edebilir.)");
                        uyarilar.Add(kod.Metin("kod") + " / " + islem + " lisans kapsamı dışında, yönetici onayıyla kabul edildi.");
                    }
                    else if (durum == "tamamlandi" && lis.Ondalik("yillik_kapasite_ton") > 0)
                    {
                        // Capacity is counted only for completed tickets and only when the
                        // covering scope has a yearly capacity.
                        string anah = kod.Id.ToString(Inv) + "|" + islem;
                        // The first item for a key starts from the year's completed incoming
                        // tickets without this one, so saving a ticket again does not count its
                        // own earlier kabul twice.
                        if (!kapSon.TryGetValue(anah, out decimal onceki)) onceki = KapasiteKg(app, kod.Id, islem, yil, eski?.Id ?? 0);
                        kapSon[anah] = onceki + k.Ondalik("kabul_kg");
                        // Usage after this item: 90,000 kg already accepted plus 12,000 kg now
                        // against 100 tons gives 102,000 / 1000 / 100 × 100 = 102 %, which stops
                        // the ticket unless it is approved.
                        decimal oran = kapSon[anah] / 1000m / lis.Ondalik("yillik_kapasite_ton") * 100m;
                        // The tiny margin over 100 keeps a load that lands exactly on the limit
                        // from counting as over it; from kapasite_uyari (default 80 %) up to the
                        // limit only a warning is added.
                        if (oran > 100.0001m)
                        {
                            if (!onayli) throw new Hata(kod.Metin("kod") + " / " + islem + " yıllık lisans kapasitesi (" + Tr.SayiKisa(lis.Ondalik("yillik_kapasite_ton"), 1) + " ton) bu kabulle aşılıyor (%" + Tr.SayiKisa(oran, 1) + "); kabul durduruldu. Yönetici onayıyla aşılabilir.");
                            uyarilar.Add(kod.Metin("kod") + " yıllık kapasitesi aşıldı (%" + Tr.SayiKisa(oran, 1) + "), yönetici onayıyla kabul edildi.");
                        }
                        else if (oran >= app.SektorAyarOndalik("kapasite_uyari", 80m))
                            uyarilar.Add(kod.Metin("kod") + " / " + islem + " yıllık lisans kapasitesinin %" + Tr.SayiKisa(oran, 1) + "'i kullanıldı.");
                    }

                    // Tehlikeli / UATF zorunlu atıkta e-UATF numarası girilmemişse kabul yalnızca onayla tamamlanır.
                    if (durum == "tamamlandi" && (!kod.Bos("tehlikeli_mi") || !kod.Bos("uatf_zorunlu")) && Metin(k["uatf_no"]).Length == 0)
                    {
                        // Applies to completed incoming items whose code is hazardous or
                        // UATF-required and that have no uatf_no; KalemMutabakat later gives such
                        // items the uatf_yok status.
                        if (!onayli) throw new Hata(kod.Metin("kod") + " tehlikeli / UATF zorunlu atık: e-UATF numarası girilmeden kabul tamamlanamaz.");
                        uyarilar.Add(kod.Metin("kod") + " UATF'siz kabul edildi; mutabakat ekranında 'Eksik' listesinde görünecek.");
                    }

                    // Kabulde kesinti oranı üst sınırı aşılırsa onay ister.
                    if (durum == "tamamlandi" && k.Ondalik("kesinti_orani") > ustSinir && !onayli)
                        throw new Hata(e + ": kesinti oranı üst sınırı (%" + Tr.SayiKisa(ustSinir, 1) + ") aşıyor; yalnızca yönetici onayıyla kaydedilir.");

                    // Ambalaj atığının kaynağı belediye, atık üreticisi ya da belediyeye kayıtlı toplayıcı olmalı.
                    if (app.SektorAyarTam("ambalaj_kaynak_kontrol", 1) != 0 && kod.Metin("kod").StartsWith("15 01", StringComparison.Ordinal) && cari is not null)
                    {
                        // Runs only when ambalaj_kaynak_kontrol is not 0 (default 1), the code
                        // text starts with 15 01 and a cari is set; a failure adds a warning and
                        // does not stop the ticket.
                        var turB = cari.Metin("tur").Split(',', StringSplitOptions.RemoveEmptyEntries);
                        // cari.tur holds a comma-separated list of roles: belediye or
                        // atik_ureticisi is enough, and kayitli_toplayici counts only together
                        // with a municipal registration number.
                        bool uygun = turB.Intersect(["belediye", "atik_ureticisi"]).Any() || (turB.Contains("kayitli_toplayici") && Metin(cari["belediye_kayit_no"]).Length > 0);
                        if (!uygun) uyarilar.Add("Ambalaj atığı (" + kod.Metin("kod") + ") kaynağı belediye, atık üreticisi ya da belediyeye kayıtlı toplayıcı olmalı; " + cari.Metin("unvan") + " kaydını kontrol edin.");
                    }
                }
                else if (kod is null && k.Bos("urun_id")) throw new Hata(e + ": çıkış kaleminde ürün ya da atık kodu seçin.");

                if (durum == "tamamlandi")
                {
                    // Completed items need a storage area because TartimSonra posts their stock
                    // movement to it.
                    if (k.Bos("depo_alani_id")) throw new Hata(e + ": depo alanı seçin (stok bu alana " + (yon == "giris" ? "girer" : "çıkar") + ").");
                    var alan = app.Bul("depo_alani", k.Tam("depo_alani_id"));
                    // A hazardous incoming code may go only into an area with tehlikeli_uygun set;
                    // an area id that does not resolve skips this check.
                    if (yon == "giris" && kod is not null && !kod.Bos("tehlikeli_mi") && alan is not null && alan.Bos("tehlikeli_uygun"))
                        throw new Hata("Tehlikeli atık (" + kod.Metin("kod") + ") yalnızca tehlikeli atığa uygun depo alanına alınabilir; " + alan.Metin("ad") + " uygun değil.");
                    if (yon == "cikis")
                    {
                        // The key is a or u plus the id, then | and the area, the StokAnahtari
                        // format plus area; outflows of the same item and area on several lines
                        // are summed on brut_pay_kg, the figure TartimSonra writes as cikis_kg.
                        string anah = (k.Bos("urun_id") ? "a" + k.Tam("atik_kodu_id").ToString(Inv) : "u" + k.Tam("urun_id").ToString(Inv)) + "|" + k.Tam("depo_alani_id").ToString(Inv);
                        if (!cikis.ContainsKey(anah)) cikisSira.Add(anah);
                        cikis[anah] = (cikis.TryGetValue(anah, out var onceki) ? onceki : 0m) + k.Ondalik("brut_pay_kg");
                    }
                }
            }

            // Çıkış kalemlerinde stok denetimi (negatif stok engeli açıksa).
            if (cikis.Count > 0 && app.SektorAyarTam("negatif_stok_engel", 1) != 0)
            {
                // The check is on by default through negatif_stok_engel; each item-and-area total
                // is compared with the stock in that area.
                foreach (var anah in cikisSira)
                {
                    decimal istenen = cikis[anah];
                    var ps = anah.Split('|');
                    // The key is split back: a leading u means a product id and a leading a a
                    // waste code id, and Stok filters on whichever is set.
                    long? urun = ps[0][0] == 'u' ? Cevir.Tam(ps[0][1..]) : null;
                    long? atik = ps[0][0] == 'a' ? Cevir.Tam(ps[0][1..]) : null;
                    long alan = Cevir.Tam(ps[1]);
                    // When editing, the ticket's own movements are left out because TartimSonra
                    // deletes and rewrites them; otherwise the old outflow would be taken off
                    // twice.
                    var haric = eski is not null ? new Dictionary<string, object?> { ["tartim_id"] = eski.Id } : null;
                    decimal mevcut = Stok(app, atik, urun, alan, haric);
                    // Up to 0.5 kg below zero is tolerated: with 1000 kg on hand, 1000.4 kg passes
                    // and 1000.6 kg fails.
                    if (mevcut - istenen < -0.5m)
                        throw new Hata("Stok yetersiz: " + KalemAdi(app, atik, urun) + " — " + app.GorunumAdi("depo_alani", alan) + " alanında " + Kg(mevcut) + " var, çıkış " + Kg(istenen) + ".");
                }
            }
        }

        // Kalem toplamları.
        decimal kesintiT = 0, kabulT = 0, tutarT = 0;
        // Totals are built from the items; on a ticket that is not completed they are stored as
        // null, and fiyatsiz is 0.
        bool fiyatsiz = false;
        foreach (var k in son)
        {
            kesintiT += k.Ondalik("kesinti_kg");
            kabulT += k.Ondalik("kabul_kg");
            tutarT += k.Ondalik("tutar");
            // A completed ticket with any unpriced item is flagged fiyatsiz.
            if (durum == "tamamlandi" && k["birim_fiyat"] is null) fiyatsiz = true;
        }
        t["toplam_kesinti_kg"] = durum == "tamamlandi" ? kesintiT : null;
        t["toplam_kabul_kg"] = durum == "tamamlandi" ? kabulT : null;
        t["toplam_tutar"] = durum == "tamamlandi" ? Yuvarla(tutarT, 2) : null;
        t["fiyatsiz"] = fiyatsiz ? 1 : 0;

        // Tamamlanmış fişin ağırlığı, carisi, kabul miktarı ya da durumu değiştiyse düzeltildi olarak işaretlenir.
        if (eski is not null && eski.Metin("durum") == "tamamlandi"
            && (Math.Abs(eski.Ondalik("net_kg") - t.Ondalik("net_kg")) > 0.01m
                || eski.Tam("cari_id") != t.Tam("cari_id")
                || Math.Abs(eski.Ondalik("toplam_kabul_kg") - t.Ondalik("toplam_kabul_kg")) > 0.01m
                || durum != "tamamlandi"))
            t["duzeltildi"] = 1;

        // Warnings go out only after every check above has passed, and the ticket is then returned
        // for saving.
        foreach (var u in uyarilar) app.Bildir("uyari", u);
        return t;
    }

    /// <summary>Tartım kaydedildikten sonra: kalemleri yaz, stok ve cari hareketleri, sefer kapanışı.</summary>
    public static void TartimSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        // Runs after the save, so the item rows and the ticket id exist; everything derived from
        // the ticket is rebuilt from the stored state.
        long id = t.Id;
        bool tamam = t.Metin("durum") == "tamamlandi";
        // Items are read again from the database and recomputed on completion; for other statuses
        // the stored items are used as they are.
        var girdi = app.Kalemler("tartim", id);
        var son = tamam
            ? TartimKalemHesap(app, t, girdi)
            : girdi;

        // Tartımdan oluşan stok hareketleri her kayıtta yeniden yazılır.
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `tartim_id` = ?", id);

        // The delete above means a ticket that is saved again, reopened or cancelled keeps only
        // the movements of its current state, and none unless it is completed; new rows are timed
        // at the second weighing, else the first, else Tr.Simdi().
        string hareketZamani = !t.Bos("ikinci_tartim_zamani") ? t.Metin("ikinci_tartim_zamani") : (!t.Bos("ilk_tartim_zamani") ? t.Metin("ilk_tartim_zamani") : Tr.Simdi());
        // Amounts per price type, with the first-seen order kept so account rows are built in a
        // stable order.
        Dictionary<string, decimal> satisToplam = new(StringComparer.Ordinal);
        List<string> satisAnah = [];
        foreach (var k in son)
        {
            Kayit? kod = !k.Bos("atik_kodu_id") ? app.Bul("atik_kodu", k.Tam("atik_kodu_id")) : null;
            string islem = Metin(k["islem_kodu"]);
            // The operation code falls back to the waste code's default, as in TartimOnce.
            if (islem.Length == 0) islem = Metin(kod?["varsayilan_islem_kodu"]);

            // Each item row gets the ticket's date, direction and cari; gecerli is 1 only on a
            // completed ticket.
            Kayit guncel = new()
            {
                ["islem_kodu"] = islem.Length > 0 ? islem : null,
                ["tarih"] = t["tarih"],
                ["yon"] = t["yon"],
                ["cari_id"] = t["cari_id"],
                ["gecerli"] = tamam ? 1 : 0,
            };
            // Computed weights and prices are part of the update only on completion, so a ticket
            // that is not completed does not write them.
            if (tamam)
                foreach (string alan in KalemSonucAlanlari) guncel[alan] = k[alan];
            app.Db.Guncelle("tartim_kalem", guncel, k.Id);

            // A movement is written only for a completed item with a positive share and a storage
            // area.
            if (tamam && k.Ondalik("brut_pay_kg") > 0 && !k.Bos("depo_alani_id"))
            {
                long? urun = k.Bos("urun_id") ? null : k.Tam("urun_id");
                long? atik = kod?.Id;
                // A product line without a waste code takes the product's cikis_atik_kodu_id, so
                // its stock is still tied to a code when the product has one.
                if (atik is null && urun.HasValue)
                {
                    Kayit? u = app.Bul("urun", urun.Value);
                    atik = u is null || u.Bos("cikis_atik_kodu_id") ? null : u.Tam("cikis_atik_kodu_id");
                }
                // Incoming stock is the accepted weight after deduction and outgoing stock is the
                // gross share: 1234.5 kg in with a 31 kg deduction adds 1203.5 kg, while 1234.5 kg
                // out removes 1234.5 kg.
                bool girisMi = t.Metin("yon") == "giris";
                HareketEkle(app, new Kayit
                {
                    ["tarih"] = hareketZamani,
                    ["kaynak_tur"] = girisMi ? "tartim_giris" : "tartim_cikis",
                    ["kaynak_belge_no"] = t["fis_no"],
                    ["tartim_id"] = id,
                    ["atik_kodu_id"] = atik,
                    ["urun_id"] = urun,
                    ["depo_alani_id"] = k.Tam("depo_alani_id"),
                    ["giris_kg"] = girisMi ? k.Ondalik("kabul_kg") : null,
                    ["cikis_kg"] = girisMi ? null : k.Ondalik("brut_pay_kg"),
                    ["cari_id"] = t["cari_id"],
                    ["aciklama"] = girisMi ? "Kantar kabulü" : "Kantar çıkışı",
                });
            }

            // Only price types listed in FiyatCari with a positive amount produce account entries,
            // grouped so one ticket gives at most one row per type.
            string s = k.Metin("fiyat_tipi");
            if (tamam && k.Ondalik("tutar") > 0 && FiyatCari.ContainsKey(s))
            {
                if (!satisToplam.ContainsKey(s)) satisAnah.Add(s);
                satisToplam[s] = (satisToplam.TryGetValue(s, out var o) ? o : 0m) + k.Ondalik("tutar");
            }
        }

        List<Kayit> cariSatirlari = [];
        // The cari is read for its payment term; with no cari the term is 0 days.
        Kayit? cariK = !t.Bos("cari_id") ? app.Bul("cari", t.Tam("cari_id")) : null;
        if (tamam)
        {
            // Each type becomes one entry on the ticket day, due that many days later, with the
            // item amounts summed and then rounded to two decimals.
            foreach (var s in satisAnah)
                cariSatirlari.Add(new Kayit
                {
                    ["tarih"] = t["tarih"],
                    ["cari_id"] = t.Tam("cari_id"),
                    ["tur"] = FiyatCari[s],
                    ["tutar"] = Yuvarla(satisToplam[s], 2),
                    ["belge_no"] = t["fis_no"],
                    ["vade_tarihi"] = Tr.TarihEkle(t["tarih"], (int)(cariK?.Tam("odeme_vadesi_gun") ?? 0), "day"),
                    ["aciklama"] = "Kantar fişi " + t.Metin("fis_no") + " (" + Kg(t.Ondalik("toplam_kabul_kg")) + ")",
                });
        }
        // Called even when the ticket is not completed: the empty list replaces whatever entries
        // this ticket produced before, so reopening or cancelling a ticket removes its accruals.
        OtoCari(app, "tartim_id", id, "tartim", cariSatirlari);

        // Seferden geldiyse sefer tamamlanır.
        if (tamam && !t.Bos("sefer_id"))
        {
            // A linked trip is set to tamandi when the ticket completes, unless the trip is
            // already completed or cancelled.
            Kayit? sefer = app.Bul("sefer", t.Tam("sefer_id"));
            if (sefer is not null && sefer.Metin("durum") is not ("tamamlandi" or "iptal"))
                app.Kaydet("sefer", new Kayit { ["durum"] = "tamamlandi" }, sefer.Id, null, KaydetSecenek.SessizSecenek);
        }

        // Reconciliation runs last, once the item rows hold their final uatf_no and kabul_kg.
        TartimMutabakat(app, id);
    }

    /// <summary>Kantar/sefer kaynaklı cari hareketleri: satırlar değiştiyse eskileri silinip
    /// yeniden yazılır; muhasebeye aktarılmış olanlar için uyarı verilir.</summary>
    public static void OtoCari(Uygulama app, string kolon, long kaynakId, string kaynakTur, List<Kayit> satirlar)
    {
        // Signature of an entry: type, cari, amount to two decimals and day; belge_no, due date
        // and description are not part of it, so a change only to those does not rewrite the
        // existing entries.
        static string Imza(Kayit g) => g.Metin("tur") + "|" + g.Tam("cari_id").ToString(Inv) + "|" + Yuvarla(g.Ondalik("tutar"), 2).ToString("0.00", Inv) + "|" + GunKismi(g["tarih"]);

        string bagi = app.Db.Q(kolon);
        // Only entries of this source row and source kind are read, so ticket and trip entries on
        // the same cari stay apart.
        var mevcut = app.Db.Satirlar("SELECT * FROM `cari_hareket` WHERE " + bagi + " = ? AND `kaynak_tur` = ? ORDER BY `id`", kaynakId, kaynakTur);
        // Signatures are sorted on both sides, so the same entries in another order count as
        // unchanged and are left alone.
        var anahtarEski = mevcut.Select(Imza).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var anahtarYeni = satirlar.Select(Imza).OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (anahtarEski.SequenceEqual(anahtarYeni)) return;

        // Before the replace, each entry already flagged as passed to accounting raises a warning;
        // the entries are replaced anyway.
        foreach (var e in mevcut)
            if (!e.Bos("muhasebeye_aktarildi")) app.Bildir("uyari", "Muhasebeye aktarılmış " + e.Metin("hareket_no") + " tahakkuku değişti; muhasebe programında da düzeltin.");

        // All entries of the source are deleted and the new list inserted, so the ids of replaced
        // entries do not survive.
        app.Db.Sorgu("DELETE FROM `cari_hareket` WHERE " + bagi + " = ? AND `kaynak_tur` = ?", kaynakId, kaynakTur);
        foreach (var h in satirlar)
        {
            // Each row is copied before the source kind and id are set on it, so the caller's list
            // is not changed.
            var tmp = h.Kopya();
            tmp["kaynak_tur"] = kaynakTur;
            tmp[kolon] = kaynakId;
            app.Kaydet("cari_hareket", tmp, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
        }
    }

    /// <summary>Kalemin e-UATF mutabakat durumu tartım ve eşleşmeden türetilir.</summary>
    public static void KalemMutabakat(Uygulama app, long kalemId)
    {
        // Loads the item together with its ticket's status and direction; an id with no row does
        // nothing.
        var k = app.Db.Satir("SELECT k.*, t.`durum` AS `t_durum`, t.`yon` AS `t_yon` FROM `tartim_kalem` k JOIN `tartim` t ON t.`id` = k.`tartim_id` WHERE k.`id` = ?", kalemId);
        if (k is null) return;

        // The default bekliyor covers items on unfinished tickets that have no UATF number.
        string durum = "bekliyor";
        string uatf = Metin(k["uatf_no"]);
        // The status is decided once the ticket is completed or a UATF number has been entered,
        // whichever comes first.
        if (k.Metin("t_durum") == "tamamlandi" || uatf.Length > 0)
        {
            if (uatf.Length == 0)
            {
                Kayit? kod = !k.Bos("atik_kodu_id") ? app.Bul("atik_kodu", k.Tam("atik_kodu_id")) : null;
                // Without a number only incoming items of hazardous or UATF-required codes count
                // as missing one (uatf_yok); every other item does not need it.
                durum = k.Metin("t_yon") == "giris" && kod is not null && (!kod.Bos("tehlikeli_mi") || !kod.Bos("uatf_zorunlu")) ? "uatf_yok" : "uatf_gerekmez";
            }
            else
            {
                // With a number the item follows its uatf_kayit: no record yet, or any status not
                // listed, stays bekliyor, and eslesti and aciklamali_kapandi both count as
                // matched.
                Kayit? u = app.Db.Satir("SELECT `mutabakat_durum` FROM `uatf_kayit` WHERE `uatf_no` = ?", uatf);
                durum = u is null ? "bekliyor" : u.Metin("mutabakat_durum") switch
                {
                    "eslesti" or "aciklamali_kapandi" => "eslesti",
                    "tolerans_disi_fark" => "fark_var",
                    "tesis_onayi_bekliyor" => "onay_bekliyor",
                    _ => "bekliyor",
                };
            }
        }
        // Rejected or cancelled tickets override every status, so their items do not show as open.
        if (k.Metin("t_durum") is "reddedildi" or "iptal") durum = "uatf_gerekmez";
        app.Db.Guncelle("tartim_kalem", new Kayit { ["mutabakat_durum"] = durum }, kalemId);
    }

    /// <summary>
    /// Clears the link to a weighbridge item and the derived differences; the callers set
    /// mutabakat_durum themselves.
    /// </summary>
    private static void EslesmeyiTemizle(Kayit u)
    {
        u["eslesen_tartim_kalem_id"] = null;
        u["eslesen_tartim_id"] = null;
        u["kantar_kg"] = null;
        u["fark_kg"] = null;
        u["fark_orani"] = null;
    }

    /// <summary>UATF beyan miktarını kg'a çevirir, tamamlanmış tartım kalemiyle eşleştirir
    /// ve mutabakat durumunu belirler.</summary>
    public static Kayit UatfHesapla(Uygulama app, Kayit u)
    {
        // Changes the given record in place and returns it; UatfYenile passes a copy and saves
        // only the computed fields.
        Kayit? kod = !u.Bos("atik_kodu_id") ? app.Bul("atik_kodu", u.Tam("atik_kodu_id")) : null;
        decimal ham = u.Ondalik("beyan_miktar");
        // Unit conversion: ton × 1000, litre × density, adet × average unit weight, and any other
        // unit, or none, is taken as kg; 200 litres of a code at 0.88 kg/l gives 176 kg, and a
        // code with no density gives null.
        decimal? beyanKg = u.MetinVeyaNull("birim") switch
        {
            "ton" => ham * 1000,
            // Litre yoğunlukla, adet ortalama adet ağırlığıyla kg'a çevrilir.
            "litre" => kod is not null && kod.Ondalik("yogunluk_kg_l") > 0 ? ham * kod.Ondalik("yogunluk_kg_l") : null,
            "adet" => kod is not null && kod.Ondalik("ortalama_adet_kg") > 0 ? ham * kod.Ondalik("ortalama_adet_kg") : null,
            _ => ham,
        };
        // Declared kg is kept to 0.1 kg; null marks a declaration that could not be converted.
        u["beyan_kg"] = beyanKg is null ? null : Yuvarla(beyanKg.Value, 1);

        // The producer is looked up by tax number only when not already set, taking the lowest
        // matching cari id; no match leaves it empty.
        if (u.Bos("uretici_cari_id") && Metin(u["uretici_vkn"]).Length > 0)
        {
            long cid = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `vkn_tckn` = ? ORDER BY `id` LIMIT 1", Metin(u["uretici_vkn"]));
            u["uretici_cari_id"] = cid != 0 ? cid : null;
        }

        // Yalnız tamamlanmış tartım eşleşebilir.
        Kayit? eslesen = null;
        // The match is by UATF number against completed tickets only, lowest item id first, so a
        // number entered on several items matches the first of them.
        if (Metin(u["uatf_no"]).Length > 0)
            eslesen = app.Db.Satir("SELECT k.* FROM `tartim_kalem` k JOIN `tartim` t ON t.`id` = k.`tartim_id` WHERE k.`uatf_no` = ? AND t.`durum` = 'tamamlandi' ORDER BY k.`id` LIMIT 1", Metin(u["uatf_no"]));

        // A record closed by hand with an explanation keeps that closed status in every branch
        // below except cancellation.
        bool istisna = u.Metin("mutabakat_durum") == "aciklamali_kapandi" && Metin(u["aciklama"]).Length > 0;

        // Cancellation is checked first: it drops any match and sets iptal whatever the weights.
        if (u.Metin("motat_durum") == "iptal")
        {
            EslesmeyiTemizle(u);
            u["mutabakat_durum"] = "iptal";
            return u;
        }

        // No matching item: the closed exception if it applies, else cevrilemedi when the
        // declaration could not be converted, else tartim_yok.
        if (eslesen is null)
        {
            EslesmeyiTemizle(u);
            u["mutabakat_durum"] = istisna ? "aciklamali_kapandi" : beyanKg is null ? "cevrilemedi" : "tartim_yok";
            return u;
        }

        // The comparison uses the item's accepted kg after deduction, not its gross share.
        decimal kabul = eslesen.Ondalik("kabul_kg");
        u["eslesen_tartim_kalem_id"] = eslesen.Id;
        u["eslesen_tartim_id"] = eslesen.Tam("tartim_id");
        u["kantar_kg"] = kabul;
        // A match with an unconverted declaration keeps the link but has no difference to report.
        if (u["beyan_kg"] is null)
        {
            u["fark_kg"] = null;
            u["fark_orani"] = null;
            u["mutabakat_durum"] = istisna ? "aciklamali_kapandi" : "cevrilemedi";
            return u;
        }
        // The difference is weighbridge minus declaration, as a percent of the declaration; a zero
        // declaration gives 0 % instead of a division by zero.
        decimal beyan = u.Ondalik("beyan_kg");
        decimal fark = kabul - beyan;
        decimal oran = beyan > 0 ? fark / beyan * 100 : 0;
        u["fark_kg"] = Yuvarla(fark, 1);
        u["fark_orani"] = Yuvarla(oran, 2);

        // With the default 2 % tolerance: declared 1000 kg against 1015 kg accepted gives 15 kg
        // and 1.5 %, within tolerance; 1030 kg accepted gives 3 % and tolerans_disi_fark.
        decimal tol = app.SektorAyarOndalik("uatf_tolerans", 2);
        // tesis_kabul_kg is the facility's confirmed quantity: while it is empty the record waits
        // for it, and once entered it must be within 1 kg of the accepted kg or the record counts
        // as a difference.
        decimal? tesis = Cevir.NullVeyaBos(u["tesis_kabul_kg"]) ? null : u.Ondalik("tesis_kabul_kg");
        // Order matters: the exception first, then the percent tolerance, then the facility
        // confirmation; only a record that passes all of them reaches eslesti.
        if (istisna) u["mutabakat_durum"] = "aciklamali_kapandi";
        else if (Math.Abs(oran) > tol) u["mutabakat_durum"] = "tolerans_disi_fark";
        else if (tesis is null) u["mutabakat_durum"] = "tesis_onayi_bekliyor";
        else if (Math.Abs(tesis.Value - kabul) > 1m) u["mutabakat_durum"] = "tolerans_disi_fark";
        else u["mutabakat_durum"] = "eslesti";
        return u;
    }

    /// <summary>Mutabakatı yeniden hesaplar ve hem eski hem yeni eşleşen kalemi yeniler.</summary>
    public static void UatfYenile(Uygulama app, long id)
    {
        // An id with no record does nothing.
        Kayit? mevcut = app.Bul("uatf_kayit", id);
        if (mevcut is null) return;
        // The old match is read before the recalculation, so when the match moves to another item
        // the old item's status is refreshed as well.
        long eskiKalem = mevcut.Tam("eslesen_tartim_kalem_id");
        Kayit h = UatfHesapla(app, mevcut.Kopya());
        // Only UatfHesapAlanlari are written back.
        app.Db.Guncelle("uatf_kayit", h.Sec(UatfHesapAlanlari), id);
        // A zero id means no match and is skipped; Distinct keeps the same item from being
        // refreshed twice when the match did not change.
        foreach (long kalemId in new[] { eskiKalem, h.Tam("eslesen_tartim_kalem_id") }.Where(x => x != 0).Distinct()) KalemMutabakat(app, kalemId);
    }

    /// <summary>Tartıma bağlı ya da tartımdaki e-UATF no'larıyla eşleşen UATF kayıtlarını
    /// ve tartım kalemlerinin mutabakat durumunu yeniler.</summary>
    public static void TartimMutabakat(Uygulama app, long tartimId)
    {
        // Collects the UATF numbers on this ticket's items, skipping empty ones.
        var nolar = app.Db.Kolon("SELECT `uatf_no` FROM `tartim_kalem` WHERE `tartim_id` = ? AND `uatf_no` IS NOT NULL", tartimId).Select(Cevir.Metin).Where(s => !Cevir.Bos(s)).ToList();
        // Records already matched to this ticket are included, so a record whose number was taken
        // off the items is recalculated and can lose its match.
        List<long> uatfIdleri = app.Db.KolonTam("SELECT `id` FROM `uatf_kayit` WHERE `eslesen_tartim_id` = ?", tartimId);
        foreach (var n in nolar)
        {
            // Records found by number are added even when not yet matched, so entering a number on
            // the ticket links its record.
            long uid = app.Db.DegerTam("SELECT `id` FROM `uatf_kayit` WHERE `uatf_no` = ?", n);
            if (uid != 0) uatfIdleri.Add(uid);
        }
        // Each record is recalculated once even when it was found both ways.
        foreach (long uid in uatfIdleri.Distinct()) UatfYenile(app, uid);
        // Then every item of the ticket is refreshed, including those without a number that
        // UatfYenile does not reach.
        foreach (long kalemId in app.Db.KolonTam("SELECT `id` FROM `tartim_kalem` WHERE `tartim_id` = ?", tartimId)) KalemMutabakat(app, kalemId);
    }

    /// <summary>Plaka, atık kodu, üretici ve tarih (±1 gün) uyan tek UATF'siz giriş kalemi
    /// varsa onu öneri olarak döner.</summary>
    public static Kayit? UatfAday(Uygulama app, Kayit u)
    {
        // A suggestion needs a waste code and a plate; otherwise the result is null.
        if (u.Bos("atik_kodu_id") || Metin(u["plaka"]).Length == 0) return null;
        // The search window is one day either side of the record's issue day.
        string kayitTarihi = GunKismi(u["duzenleme_zamani"]);
        // Candidates are completed incoming items of the same code that have no UATF number.
        var adaylar = app.Db.Satirlar(
            "SELECT k.*, t.`plaka`, t.`cari_id` AS `t_cari`, t.`fis_no`, t.`tarih` AS `t_tarih` FROM `tartim_kalem` k " +
            "JOIN `tartim` t ON t.`id` = k.`tartim_id` WHERE t.`durum` = 'tamamlandi' AND t.`yon` = 'giris' " +
            "AND k.`atik_kodu_id` = ? AND t.`tarih` >= ? AND t.`tarih` <= ? AND (k.`uatf_no` IS NULL OR k.`uatf_no` = '')",
            u.Tam("atik_kodu_id"), Tr.TarihEkle(kayitTarihi, -1, "day"), Tr.TarihEkle(kayitTarihi, 1, "day"));
        // Plates are compared after PlakaNormal on both sides, so spacing differences do not
        // matter.
        string plaka = PlakaNormal(u.Metin("plaka"));
        // When the record has a producer cari, the ticket's cari must be that one; without a
        // producer any cari is accepted.
        var eslesen = adaylar.Where(a => PlakaNormal(a.Metin("plaka")) == plaka && (u.Bos("uretici_cari_id") || a.Tam("t_cari") == u.Tam("uretici_cari_id"))).ToList();
        // Only a single candidate is offered; none or several give null, so an ambiguous match is
        // not suggested.
        return eslesen.Count == 1 ? eslesen[0] : null;
    }

    /// <summary>
    /// Adds the open UATF records issued in the period to the items flagged uatf_yok in it.
    /// </summary>
    public static int AcikMutabakatSayisi(Uygulama app, string bas, string bit)
    {
        // UATF records are filtered on a timestamp, so the end day is stretched to its last
        // second; items are filtered on their day text as given.
        long u = app.Db.DegerTam("SELECT COUNT(*) FROM `uatf_kayit` WHERE `duzenleme_zamani` >= ? AND `duzenleme_zamani` <= ? AND `mutabakat_durum` IN ('tolerans_disi_fark','tartim_yok','tesis_onayi_bekliyor','cevrilemedi')", bas, bit + " 23:59:59");
        long k = app.Db.DegerTam("SELECT COUNT(*) FROM `tartim_kalem` WHERE `tarih` >= ? AND `tarih` <= ? AND `mutabakat_durum` = 'uatf_yok'", bas, bit);
        return (int)(u + k);
    }

    // ---------- Yardımcılar ----------

    public static decimal Yuvarla(decimal x, int basamak = 0) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>En yakın yüzlüğe yuvarlar.</summary>
    public static decimal YuzlukYuvarla(decimal x) => Math.Round(x / 100m, 0, MidpointRounding.AwayFromZero) * 100;

    /// <summary>Zaman damgasının gün kısmı.</summary>
    public static string GunKismi(object? s)
    {
        // Takes the first ten characters, the yyyy-MM-dd part of a timestamp; shorter text comes
        // back unchanged.
        string t = Cevir.Metin(s);
        return t.Length < 10 ? t : t[..10];
    }

    /// <summary>
    /// Null becomes an empty string and other values are trimmed, so length checks treat blank text
    /// as empty.
    /// </summary>
    public static string Metin(object? d) => d is null ? string.Empty : Cevir.Metin(d).Trim();

    /// <summary>Türkçe ya da noktalı yazılmış sayıyı ondalığa çevirir.</summary>
    public static decimal? Sayi(object? d)
    {
        // Values that are not strings are accepted only when numeric; anything else gives null
        // instead of throwing.
        if (d is null) return null;
        if (d is not string s)
        {
            if (!Cevir.SayisalMi(d)) return null;
            return Cevir.Ondalik(d);
        }
        // Ordinary and non-breaking spaces are removed first, so grouped digits such as 1 234,5
        // still parse.
        s = s.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).Replace("\u00A0", string.Empty, StringComparison.Ordinal);
        if (s.Length == 0) return null;
        // Dots count as thousands separators only in the strict pattern with three-digit groups:
        // 1.234,56 becomes 1234,56 and then 1234.56, and 1.234 becomes 1234, while 1.5 stays the
        // decimal 1.5.
        if (Regex.IsMatch(s, @"^-?\d{1,3}(\.\d{3})+(,\d+)?$")) s = s.Replace(".", string.Empty, StringComparison.Ordinal);
        // Any comma left is the decimal mark: 12,5 gives 12.5.
        s = s.Replace(',', '.');
        // Text that still does not parse gives null.
        return decimal.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out decimal x) ? x : null;
    }

    /// <summary>
    /// Blank, non-numeric and zero values all give null, so 0 does not stand for an id.
    /// </summary>
    public static long? Id(object? d)
    {
        string s = Metin(d);
        if (s.Length == 0 || !Cevir.SayisalMi(s)) return null;
        long v = Cevir.Tam(s);
        return v != 0 ? v : null;
    }

    /// <summary>
    /// Parses only an exact yyyy-MM-dd from the first ten characters; the time part of a timestamp
    /// is ignored and anything else gives null.
    /// </summary>
    private static DateTime? GunCoz(string s)
    {
        s = s.Length >= 10 ? s[..10] : s;
        return DateTime.TryParseExact(s, "yyyy-MM-dd", Inv, System.Globalization.DateTimeStyles.None, out DateTime d) ? d : null;
    }

    /// <summary>
    /// Days from a to b, negative when b is earlier; a day and the day three days later give 3, and
    /// text that does not parse falls back to the same fixed day on either side.
    /// </summary>
    public static int Gun(object? a, object? b)
    {
        DateTime x = GunCoz(Cevir.Metin(a)) ?? new DateTime(1970, 1, 1), y = GunCoz(Cevir.Metin(b)) ?? new DateTime(1970, 1, 1);
        return (int)Math.Round((y - x).TotalDays, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Counts as authorized when there is no logged-in user at all or the user is a manager, so
    /// calls made without a user pass every Yetkili check.
    /// </summary>
    public static bool Yetkili(Uygulama app) => app.Kimlik.Kullanici is null || app.Kimlik.Yonetici;
    /// <summary>
    /// Approval needs both the flag on the record and an authorized current user.
    /// </summary>
    public static bool Onayli(Uygulama app, Kayit k) => !k.Bos("yonetici_onayi") && Yetkili(app);

    /// <summary>
    /// Null shows as a dash; other values are formatted to whole kg.
    /// </summary>
    public static string Kg(decimal? kg) => kg is null ? "—" : Tr.SayiBicim(kg.Value, 0) + " kg";

    /// <summary>Atık kodunun yalnızca rakamları; okunuşu 19 12 06 biçimidir.</summary>
    public static string KodNormal(string kod) => Regex.Replace(kod ?? string.Empty, @"\D", string.Empty);

    /// <summary>
    /// Only six-digit codes are rewritten as three pairs, with a star when tehlikeli is true or the
    /// input already had one: 150110* and 15 01 10 with tehlikeli both give 15 01 10*; other
    /// lengths come back trimmed.
    /// </summary>
    public static string KodBicim(string kod, bool tehlikeli = false)
    {
        string rakam = KodNormal(kod);
        if (rakam.Length != 6) return kod.Trim();
        bool yildizli = tehlikeli || kod.Contains('*', StringComparison.Ordinal);
        return rakam[..2] + " " + rakam.Substring(2, 2) + " " + rakam.Substring(4, 2) + (yildizli ? "*" : string.Empty);
    }

    /// <summary>
    /// Compares digit-only forms, so spacing and the star do not matter; input without six digits
    /// gives null.
    /// </summary>
    public static long? AtikIdBul(Uygulama app, string kod)
    {
        string n = KodNormal(kod);
        if (n.Length != 6) return null;
        // Reads every atik_kodu row and returns the first whose digits match.
        foreach (var k in app.Db.Satirlar("SELECT `id`, `kod` FROM `atik_kodu`"))
            if (KodNormal(k.Metin("kod")) == n) return k.Id;
        return null;
    }

    /// <summary>Atık kodu ya da ürünün adı.</summary>
    public static string KalemAdi(Uygulama app, object? atikId, object? urunId)
    {
        // A product takes precedence and is shown with its output waste code, or marked as
        // end-of-waste when it has none.
        if (!Cevir.Bos(urunId))
        {
            var u = app.Bul("urun", Cevir.Tam(urunId));
            if (u is not null)
            {
                var atik = !u.Bos("cikis_atik_kodu_id") ? app.Bul("atik_kodu", u.Tam("cikis_atik_kodu_id")) : null;
                return u.Metin("ad") + (atik is not null ? " (" + atik.Metin("kod") + ")" : " (atık sonu ürün)");
            }
        }
        // Falls back to the waste code when there is no product id or the product is not found.
        if (!Cevir.Bos(atikId))
        {
            var k = app.Bul("atik_kodu", Cevir.Tam(atikId));
            if (k is not null) return k.Metin("kod") + " " + Tr.Kisalt(k.Metin("ad"), 60);
        }
        // A dash when neither id resolves.
        return "—";
    }

    /// <summary>Cari hesap bakiyesi (pozitif = cari bize borçlu).</summary>
    public static decimal CariBakiye(Uygulama app, long cariId) => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(COALESCE(`borc`,0) - COALESCE(`alacak`,0)),0) FROM `cari_hareket` WHERE `cari_id` = ?", cariId), 2);

    /// <summary>
    /// Price visibility follows either reading contracts or writing account entries.
    /// </summary>
    public static bool FiyatGorur(Uygulama app) => app.Kimlik.Izin("sozlesme", "oku") || app.Kimlik.Izin("cari_hareket", "yaz");

    /// <summary>Portal kullanıcısı yalnızca kendi cari hesabının kayıtlarını görür.</summary>
    public static bool PortalMu(Uygulama app) => app.Kimlik.Rol == "portal";

    /// <summary>
    /// Links a portal login to its cari through portal_kullanici_id, lowest id first; 0 when not
    /// logged in or not linked.
    /// </summary>
    public static long PortalCari(Uygulama app)
    {
        long kid = app.Kimlik.KullaniciId ?? 0;
        if (kid == 0) return 0;
        return app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `portal_kullanici_id` = ? ORDER BY `id` LIMIT 1", kid);
    }

    /// <summary>
    /// Users outside the portal get no extra filter (null).
    /// </summary>
    public static Kosul? PortalKosul(Uygulama app, string alan = "cari_id")
    {
        if (!PortalMu(app)) return null;
        long cari = PortalCari(app);
        // A portal user with no cari gets the filter value -1 instead of no filter, so the
        // restriction is still applied.
        return new Kosul { [alan] = cari != 0 ? cari : -1 };
    }

    /// <summary>Tarih kilitli bir aylık KDS dönemine düşüyor mu.</summary>
    public static bool DonemKilitli(Uygulama app, object? tarih)
    {
        // Only full yyyy-MM-dd days are checked; any other text counts as not locked.
        string s = GunKismi(tarih);
        if (!Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$")) return false;
        // A day is locked when a locked kds_aylik period covers it, both ends included.
        return app.Say("beyan_donem", new Kosul { ["tur"] = "kds_aylik", ["durum"] = "kilitlendi", ["baslangic <="] = s, ["bitis >="] = s }) > 0;
    }

    /// <summary>Kilitli döneme işlenemez; geçmişi düzeltmek için önce dönemin kilidi
    /// yönetici gerekçesiyle açılır.</summary>
    public static void KilitDenetle(Uygulama app, object? tarih, string ne)
    {
        // Days that are not locked pass silently; the message shows the year-month part of the
        // date.
        if (!DonemKilitli(app, tarih)) return;
        string t = Cevir.Metin(tarih);
        throw new Hata(ne + " kilitli kütle denge dönemine (" + (t.Length >= 7 ? t[..7] : t) + ") ait; değiştirilemez. Dönemin kilidini yalnızca yönetici gerekçe yazarak açabilir.");
    }

    /// <summary>Dönemin ilk ve son günü; ay 0 ise yılın tamamı.</summary>
    public static (string Bas, string Bit) DonemAralik(int yil, int ay)
    {
        // A month below 1 means the whole year; otherwise the first and last day of the month come
        // out, with AddMonths handling month length, so month 2 of a leap year ends on day 29.
        if (ay < 1) return (yil.ToString("0000", Inv) + "-01-01", yil.ToString("0000", Inv) + "-12-31");
        DateTime bas = new(yil, ay, 1);
        string basS = bas.ToString("yyyy-MM-dd", Inv);
        string bitS = bas.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Inv);
        return (basS, bitS);
    }

    /// <summary>Atık ya da ürün stoğu (0,1 kg).</summary>
    public static decimal Stok(Uygulama app, object? atikId, object? urunId, object? alanId = null, IReadOnlyDictionary<string, object?>? haric = null, string? tarihSonu = null)
    {
        // Builds the WHERE parts and their parameters in the same order.
        List<string> sql = [];
        List<object?> p = [];
        // A product id selects by product only; otherwise the waste code is used together with
        // urun_id IS NULL, so product stock carrying that waste code is not counted as waste
        // stock.
        if (!Cevir.Bos(urunId)) { sql.Add("`urun_id` = ?"); p.Add(Cevir.Tam(urunId)); }
        else { sql.Add("`atik_kodu_id` = ?"); p.Add(Cevir.Tam(atikId)); sql.Add("`urun_id` IS NULL"); }
        // Without an area the sum covers every area.
        if (!Cevir.Bos(alanId)) { sql.Add("`depo_alani_id` = ?"); p.Add(Cevir.Tam(alanId)); }
        // Each excluded column keeps rows where that column is NULL, which a plain <> would drop;
        // excluding tartim_id 42, for example, still counts movements tied to no ticket.
        if (haric is not null)
            foreach (var (colText, val) in haric)
            {
                string esc = app.Db.Q(colText);
                sql.Add("(" + esc + " IS NULL OR " + esc + " <> ?)"); p.Add(val);
            }
        // Optional upper bound on the movement date.
        if (!string.IsNullOrEmpty(tarihSonu)) { sql.Add("`tarih` <= ?"); p.Add(tarihSonu); }
        // The balance is all inflow minus all outflow, rounded to 0.1 kg; no rows give 0.
        return Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(COALESCE(`giris_kg`,0) - COALESCE(`cikis_kg`,0)),0) FROM `stok_hareket` WHERE " + string.Join(" AND ", sql), [.. p]), 1);
    }

    /// <summary>
    /// Total of every waste and product in the area, not rounded.
    /// </summary>
    public static decimal AlanStokKg(Uygulama app, long alanId) => app.Db.DegerOndalik("SELECT COALESCE(SUM(COALESCE(`giris_kg`,0) - COALESCE(`cikis_kg`,0)),0) FROM `stok_hareket` WHERE `depo_alani_id` = ?", alanId);

    /// <summary>Alan doluluğu yüzde (kapasite ton × 1000 kg).</summary>
    public static decimal AlanDoluluk(Uygulama app, Kayit alan)
    {
        // Zero or missing capacity gives 0 %; otherwise 12,000 kg in a 20-ton area gives 12 / 20 ×
        // 100 = 60.0 %.
        decimal kap = alan.Ondalik("kapasite_ton");
        return kap > 0 ? Yuvarla(AlanStokKg(app, alan.Id) / 1000m / kap * 100m, 1) : 0;
    }

    /// <summary>Stok hareketi satırı ekler (miktarlar 0,1 kg'a yuvarlanır).</summary>
    public static void HareketEkle(Uygulama app, Kayit h)
    {
        // One timestamp serves for the creation and update fields and as the movement date when
        // none is given.
        string simdi = Tr.Simdi();
        string t = h.MetinVeyaNull("tarih") ?? simdi;
        // Dates become full timestamps: a bare day gets noon and a time without seconds gets :00,
        // which keeps them comparable with the day and end-of-day strings used in the queries.
        if (t.Length == 10) t += " 12:00:00"; else if (t.Length == 16) t += ":00";
        // Only positive quantities are stored, rounded to 0.1 kg; zero or negative becomes null.
        decimal? gir = h["giris_kg"] is not null && h.Ondalik("giris_kg") > 0 ? Yuvarla(h.Ondalik("giris_kg"), 1) : null;
        decimal? cik = h["cikis_kg"] is not null && h.Ondalik("cikis_kg") > 0 ? Yuvarla(h.Ondalik("cikis_kg"), 1) : null;
        Kayit kayit = new()
        {
            ["tarih"] = t,
            ["kaynak_tur"] = h["kaynak_tur"],
            ["kaynak_belge_no"] = h["kaynak_belge_no"],
            ["tartim_id"] = h["tartim_id"],
            ["isleme_parti_id"] = h["isleme_parti_id"],
            ["bagli_hareket_id"] = h["bagli_hareket_id"],
            ["atik_kodu_id"] = h["atik_kodu_id"],
            ["urun_id"] = h["urun_id"],
            ["depo_alani_id"] = h["depo_alani_id"],
            ["giris_kg"] = gir,
            ["cikis_kg"] = cik,
            ["cari_id"] = h["cari_id"],
        };
        // Only an inflow gets a FIFO reference day: the one given, otherwise the movement's own
        // day.
        kayit["giris_tarihi_ref"] = gir is not null ? h.MetinVeyaNull("giris_tarihi_ref") ?? t[..10] : null;
        // The period is the year-month prefix of the timestamp.
        kayit["donem"] = t[..7];
        // New movements start unlocked; BeyanSonra sets kilitli for a period when that period is
        // locked.
        kayit["kilitli"] = 0;
        kayit["aciklama"] = h["aciklama"];
        kayit["olusturma"] = simdi;
        kayit["guncelleme"] = simdi;
        kayit["olusturan_id"] = app.Kimlik.KullaniciId;
        app.Db.Ekle("stok_hareket", kayit);
    }

    /// <summary>
    /// A remaining slice of stock and the day its inflow counts from.
    /// </summary>
    public sealed record FifoParca(string Tarih, decimal Kg);

    /// <summary>Kalan atığın FIFO sırasıyla giriş tarihi dilimleri (yaşlandırma için).</summary>
    public static List<FifoParca> Fifo(Uygulama app, long atikId, long alanId, IReadOnlyDictionary<string, object?>? haric = null)
    {
        // The extra exclusion clauses are shared by both queries, so inflows and outflows are
        // filtered the same way.
        string sq = string.Empty;
        List<object?> pr = [atikId, alanId];
        if (haric is not null)
            foreach (var (colText, val) in haric)
            {
                string esc = app.Db.Q(colText);
                sq += " AND (" + esc + " IS NULL OR " + esc + " <> ?)"; pr.Add(val);
            }
        // Waste stock only, no products; inflows come oldest first by reference day, then by id.
        var girdi = app.Db.Satirlar("SELECT `id`, `giris_kg`, COALESCE(`giris_tarihi_ref`, `tarih`) AS `ref` FROM `stok_hareket` WHERE `atik_kodu_id` = ? AND `urun_id` IS NULL AND `depo_alani_id` = ? AND `giris_kg` > 0" + sq + " ORDER BY `ref` ASC, `id` ASC", [.. pr]);
        // All outflows are summed whatever their dates and taken off the oldest inflows first.
        decimal cikis = app.Db.DegerOndalik("SELECT COALESCE(SUM(`cikis_kg`),0) FROM `stok_hareket` WHERE `atik_kodu_id` = ? AND `urun_id` IS NULL AND `depo_alani_id` = ? AND `cikis_kg` > 0" + sq, [.. pr]);
        List<FifoParca> sonuc = [];
        foreach (var g in girdi)
        {
            decimal kg = g.Ondalik("giris_kg");
            // Example: inflows of 100, 50 and 80 kg in age order with 120 kg out: the first is
            // used up, 20 kg comes off the second, and slices of 30 kg and 80 kg remain.
            if (cikis >= kg) { cikis -= kg; continue; }
            kg -= cikis; cikis = 0;
            sonuc.Add(new FifoParca(GunKismi(g["ref"]), Yuvarla(kg, 1)));
        }
        return sonuc;
    }

    /// <summary>
    /// One aging line: waste, area, slice day, slice kg, age in days, allowed days and days left,
    /// negative when overdue.
    /// </summary>
    public sealed record YasSatiri(Kayit Atik, long DepoAlaniId, string Tarih, decimal Kg, int GunSayisi, int Azami, int Kalan);

    /// <summary>Depodaki tehlikeli atığın bekleme süreleri; kalan güne göre sıralı.</summary>
    public static List<YasSatiri> Yaslandirma(Uygulama app)
    {
        // General limit from tehlikeli_bekleme_gun, default 180 days, used when a code has no
        // azami_bekleme_gun of its own.
        int genel = (int)app.SektorAyarTam("tehlikeli_bekleme_gun", 180);
        string bugun = Tr.Bugun();
        List<YasSatiri> sonuc = [];
        // Every hazardous waste and area pair that has any movement; pairs whose stock is gone
        // give no slices.
        var tehAtik = app.Db.Satirlar("SELECT DISTINCT h.`atik_kodu_id`, h.`depo_alani_id` FROM `stok_hareket` h JOIN `atik_kodu` a ON a.`id` = h.`atik_kodu_id` WHERE a.`tehlikeli_mi` = 1 AND h.`urun_id` IS NULL AND h.`depo_alani_id` IS NOT NULL");
        foreach (var ak in tehAtik)
        {
            Kayit? atik = app.Bul("atik_kodu", ak.Tam("atik_kodu_id"));
            if (atik is null) continue;
            int azami = (int)(atik.Tam("azami_bekleme_gun") != 0 ? atik.Tam("azami_bekleme_gun") : genel);
            foreach (var parti in Fifo(app, ak.Tam("atik_kodu_id"), ak.Tam("depo_alani_id")))
            {
                // Slices under 0.5 kg are skipped.
                if (parti.Kg < 0.5m) continue;
                // Example: a slice 170 days old with a limit of 180 has 10 days left; sorting by
                // days left puts overdue and nearest slices first.
                int gun = Gun(parti.Tarih, bugun);
                sonuc.Add(new YasSatiri(atik, ak.Tam("depo_alani_id"), parti.Tarih, parti.Kg, gun, azami, azami - gun));
            }
        }
        return sonuc.OrderBy(s => s.Kalan).ToList();
    }

    /// <summary>Tarihte geçerli lisansın atık kodu ve işlem kodu kapsamı.</summary>
    public static Kayit? LisansKapsam(Uygulama app, long atikId, string islem, string tarih)
        => app.Db.Satir(
            "SELECT bk.*, b.`belge_no` AS `lisans_no`, b.`bitis` AS `lisans_bitis` FROM `belge_kapsam` bk " +
            "JOIN `belge` b ON b.`id` = bk.`belge_id` WHERE b.`tur` IN ('cevre_izin_lisans','gecici_faaliyet_belgesi') " +
            "AND b.`bitis` >= ? AND (b.`baslangic` IS NULL OR b.`baslangic` <= ?) AND bk.`atik_kodu_id` = ? AND bk.`islem_kodu` = ? " +
            "ORDER BY b.`bitis` DESC, bk.`id` ASC LIMIT 1", tarih, tarih, atikId, islem);

    /// <summary>
    /// The latest-ending license of either license type valid on the day, or on Tr.Bugun() when no
    /// day is given; unlike LisansKapsam it ignores scope.
    /// </summary>
    public static Kayit? GecerliLisans(Uygulama app, string? tarih = null)
    {
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        return app.Db.Satir("SELECT * FROM `belge` WHERE `tur` IN ('cevre_izin_lisans','gecici_faaliyet_belgesi') AND `bitis` >= ? AND (`baslangic` IS NULL OR `baslangic` <= ?) ORDER BY `bitis` DESC LIMIT 1", tarih, tarih);
    }

    /// <summary>Yıl içinde atık kodu ve işlem koduyla kabul edilen toplam kg.</summary>
    public static decimal KapasiteKg(Uygulama app, long atikId, string islem, int yil, long haricTartim = 0)
        => app.Db.DegerOndalik("SELECT COALESCE(SUM(k.`kabul_kg`),0) FROM `tartim_kalem` k JOIN `tartim` t ON t.`id` = k.`tartim_id` " +
            "WHERE t.`yon` = 'giris' AND t.`durum` = 'tamamlandi' AND k.`atik_kodu_id` = ? AND k.`islem_kodu` = ? AND t.`tarih` >= ? AND t.`tarih` <= ? AND t.`id` <> ?",
            atikId, islem, yil.ToString("0000", Inv) + "-01-01", yil.ToString("0000", Inv) + "-12-31", haricTartim);

    /// <summary>
    /// Capacity board line built on a belge_kapsam row; code, operation and capacity are read from
    /// that row.
    /// </summary>
    public sealed record KapasiteSatiri(Kayit Kalem, decimal KullanilanTon, decimal Oran, decimal TahminTon)
    {
        public long AtikKoduId => Kalem.Tam("atik_kodu_id");
        public string IslemKodu => Kalem.Metin("islem_kodu");
        public decimal YillikKapasiteTon => Kalem.Ondalik("yillik_kapasite_ton");
    }

    /// <summary>Lisans kapasite panosu (bu yıl için yıl sonu tahmini bugüne kadarki tempodan).</summary>
    public static List<KapasiteSatiri> KapasiteListesi(Uygulama app, int? yil = null)
    {
        // A requested year that is missing, 0 or below means the current year.
        int bu = Saat.Simdi.Year, y = yil is > 0 ? yil.Value : bu;
        string bugun = Tr.Bugun();
        // Days passed and year length come from the current date; days passed is kept at least 1
        // before dividing.
        int gecenGun = Math.Max(1, Saat.Simdi.DayOfYear), yilGun = DateTime.IsLeapYear(bu) ? 366 : 365;
        // Scopes of licenses not yet ended as of Tr.Bugun(), whatever year is requested.
        var izinler = app.Db.Satirlar("SELECT bk.*, b.`belge_no`, b.`bitis` AS `lisans_bitis` FROM `belge_kapsam` bk JOIN `belge` b ON b.`id` = bk.`belge_id` WHERE b.`tur` IN ('cevre_izin_lisans','gecici_faaliyet_belgesi') AND b.`bitis` >= ? ORDER BY bk.`id`", bugun);
        // Rows without a code or operation are skipped, and the percent is 0 without capacity; the
        // current year's forecast extrapolates, so 50 tons by day 100 of a 365-day year gives 50 /
        // 100 × 365 = 182.5 tons, while other years show the used tons.
        return [.. from ik in izinler
                   where !ik.Bos("atik_kodu_id") && !ik.Bos("islem_kodu")
                   let kg = KapasiteKg(app, ik.Tam("atik_kodu_id"), ik.Metin("islem_kodu"), y) / 1000m
                   let kap = ik.Ondalik("yillik_kapasite_ton")
                   select new KapasiteSatiri(ik, Yuvarla(kg, 2), kap > 0 ? Yuvarla(kg / kap * 100, 1) : 0,
                       y == bu ? Yuvarla(kg / gecenGun * yilGun, 1) : Yuvarla(kg, 1))];
    }

    /// <summary>Geçerli sözleşmeden fiyat (ürün > atık kodu > genel).</summary>
    public static Kayit? FiyatBul(Uygulama app, long cariId, string[] tipler, object? atikId, object? urunId, string tarih)
    {
        // No cari, no contract.
        if (cariId == 0) return null;
        Kayit? en = null;
        int puan = 0;
        // Active contracts of this cari with one of the allowed types that started by the day,
        // newest start first and then highest id.
        foreach (var s in app.Listele("sozlesme", new Kosul { ["cari_id"] = cariId, ["fiyat_tipi"] = tipler, ["aktif"] = 1, ["baslangic <="] = tarih }, "baslangic DESC, id DESC"))
        {
            // Ended contracts are skipped; dates compare as yyyy-MM-dd text, so a contract ending
            // on the day itself still applies.
            if (!s.Bos("bitis") && string.CompareOrdinal(s.Metin("bitis"), tarih) < 0) continue;
            int p = 0;
            // Score 3 for the same product, 2 for the same waste code on a contract with no
            // product, 1 for a general contract; a contract for another product or code scores 0
            // and is not chosen.
            if (!Cevir.Bos(urunId) && s.Tam("urun_id") == Cevir.Tam(urunId)) p = 3;
            else if (!Cevir.Bos(atikId) && s.Tam("atik_kodu_id") == Cevir.Tam(atikId) && s.Bos("urun_id")) p = 2;
            else if (s.Bos("atik_kodu_id") && s.Bos("urun_id")) p = 1;
            // Only a strictly higher score replaces the current choice, so among equal scores the
            // first in order, the most recently started, wins.
            if (p > puan) { en = s; puan = p; }
        }
        return en;
    }

    /// <summary>
    /// Null for a blank phone; otherwise a chat link with the number from Tr.TelefonUluslararasi
    /// and the message URI-escaped into the text parameter.
    /// </summary>
    public static string? WaLink(string telefon, string metin)
    {
        string t = Metin(telefon);
        return t.Length == 0 ? null : "https://wa.me/" + Tr.TelefonUluslararasi(t) + "?text=" + Uri.EscapeDataString(metin);
    }

    /// <summary>
    /// All whitespace is removed after Tr.TrBuyuk, so plates that differ only in spacing compare
    /// equal.
    /// </summary>
    public static string PlakaNormal(string plaka) => Regex.Replace(Tr.TrBuyuk(plaka ?? string.Empty), @"\s+", string.Empty);

    // ================= Veri olayları =================

    public static Kayit AtikKoduOnce(Kayit k)
    {
        // Formats the code and adds a star when the row is flagged hazardous.
        k["kod"] = KodBicim(k.Metin("kod"), !k.Bos("tehlikeli_mi"));
        // A starred code, typed or added, sets the hazardous flag in turn.
        if (k.Metin("kod").EndsWith('*')) k["tehlikeli_mi"] = 1;
        return k;
    }

    public static Kayit BelgeOnce(Kayit b)
    {
        // Owner type defaults to tesis; the vehicle or driver link is cleared unless the owner is
        // that kind, so a document is tied to at most one of them.
        string sahip = b.MetinVeyaNull("sahip_turu") ?? "tesis";
        if (sahip != "arac") b["arac_id"] = null;
        if (sahip != "surucu") b["surucu_id"] = null;
        // Dates compare as text, which orders yyyy-MM-dd correctly; equal dates are allowed.
        if (!b.Bos("baslangic") && !b.Bos("bitis") && string.CompareOrdinal(b.Metin("bitis"), b.Metin("baslangic")) < 0)
            throw new Hata("Bitiş tarihi başlangıçtan önce olamaz.");
        // License types must have an end date because the license and capacity queries select on
        // bitis.
        if (LisansTurleri.Contains(b.Metin("tur")) && b.Bos("bitis"))
            throw new Hata("Çevre izin / lisans ve GFB için bitiş tarihi zorunludur.");
        return b;
    }

    public static Kayit SozlesmeOnce(Kayit s)
    {
        // Sefer ücretinde kesinti oranı kullanılmaz.
        if (s.Metin("fiyat_tipi") == "sefer_ucreti") s["kesinti_orani"] = null;
        // Same date-order rule as BelgeOnce.
        if (!s.Bos("bitis") && !s.Bos("baslangic") && string.CompareOrdinal(s.Metin("bitis"), s.Metin("baslangic")) < 0)
            throw new Hata("Bitiş tarihi başlangıçtan önce olamaz.");
        return s;
    }

    public static Kayit UrunOnce(Kayit u)
    {
        // End-of-waste products carry no output waste code; KalemAdi then labels them as such, and
        // stock posting finds no code for them.
        if (u.Metin("statu") == "atik_sonu_urun") u["cikis_atik_kodu_id"] = null;
        return u;
    }

    public static void IslemeSilOnce(Kayit p, Uygulama app)
    {
        // Deleting a batch is checked against the lock on its date.
        KilitDenetle(app, p["tarih"], "Bu işleme partisi");
        // A closed batch has to be reopened first; reopening makes IslemeSonra delete its stock
        // movements.
        if (p.Metin("durum") == "kapandi") throw new Hata("Kapanmış parti silinemez; önce durumunu \"Açık\" yapın (stok hareketleri geri alınır).");
        // Any stock rows of an open batch are removed along with it.
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `isleme_parti_id` = ?", p.Id);
    }

    public static void HareketSilOnce(Kayit h, Uygulama app)
    {
        // Rows produced by tickets, batches or transfers can be removed only through their source.
        if (OtoHareket.Contains(h.Metin("kaynak_tur")))
            throw new Hata("Tartım, işleme ve transferden oluşan hareketler silinemez; kaynak belgeyi düzeltin.");
        if (!h.Bos("kilitli")) throw new Hata("Kilitli döneme ait hareket silinemez.");
        KilitDenetle(app, h["tarih"], "Bu hareket");
        // Deleting a manual transfer also deletes the transfer_giris row HareketSonra created for
        // it at the destination.
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `bagli_hareket_id` = ? AND `kaynak_tur` = 'transfer_giris'", h.Id);
    }

    public static void SeferSilOnce(Kayit s, Uygulama app)
    {
        // Only talep or iptal trips can be deleted, and not when a ticket points to them.
        if (!(s.Metin("durum") is "talep" or "iptal")) throw new Hata("Yalnızca planlanmamış ya da iptal edilmiş sefer silinebilir; diğer seferleri \"İptal\" yapın.");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `tartim` WHERE `sefer_id` = ?", s.Id) != 0) throw new Hata("Kantar fişine bağlı sefer silinemez.");
    }

    /// <summary>Dara durumu: yok / geçerli / eski.</summary>
    public static string DaraDurumu(Kayit k, Uygulama app)
    {
        // yok without a tare or a tare date; otherwise the tare age in days up to Tr.Bugun() is
        // compared with dara_gecerlilik_gun (default 90), the same setting TartimOnce checks
        // against the ticket date.
        if (k.Bos("sabit_dara_kg") || k.Bos("son_dara_tarihi")) return "yok";
        int gecen = Gun(k.Metin("son_dara_tarihi"), Tr.Bugun());
        return gecen <= app.SektorAyarTam("dara_gecerlilik_gun", 90) ? "gecerli" : "eski";
    }

    public static Kayit IslemeOnce(Kayit p, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Both the stored and the new batch date are checked against locked periods.
        if (eski is not null) KilitDenetle(app, eski["tarih"], "Bu işleme partisi");
        KilitDenetle(app, p["tarih"], "Parti tarihi");
        // Rows come from the caller or, when editing, from the stored batch.
        kalemler ??= eski is not null ? app.Kalemler("isleme_parti", eski.Id) : [];
        // Totals per row type; a row without a type counts as girdi.
        Dictionary<string, decimal> t = new(StringComparer.Ordinal) { ["girdi"] = 0, ["urun"] = 0, ["kalinti_atik"] = 0, ["fire_nem"] = 0 };
        // A batch without a status is open; row checks and the balance check apply only when it is
        // closed.
        var kapandi = (p.MetinVeyaNull("durum") ?? "acik") == "kapandi";

        Dictionary<string, decimal> girdi = new(StringComparer.Ordinal);
        List<string> girdiSira = [];
        for (int i = 0; i < kalemler.Count; i++)
        {
            var k = kalemler[i];
            string tur = k.MetinVeyaNull("tur") ?? "girdi";
            decimal kg = k.Ondalik("miktar_kg");
            // Rows of a type other than the four known ones are summed under their own key and
            // take no part in the totals.
            t[tur] = (t.TryGetValue(tur, out var o) ? o : 0) + kg;

            if (kapandi)
            {
                string e = (i + 1).ToString(Inv) + ". satır";
                // On closing, input and residue rows need a waste code, product rows a product,
                // and every row except fire_nem a storage area.
                if (tur is "girdi" or "kalinti_atik" && k.Bos("atik_kodu_id")) throw new Hata(e + ": " + (tur == "girdi" ? "girdi" : "kalıntı") + " satırında atık kodu zorunlu (kalıntı için ör. 19 12 12).");
                if (tur == "urun" && k.Bos("urun_id")) throw new Hata(e + ": ürün satırında ürün / fraksiyon seçin.");
                if (tur != "fire_nem" && k.Bos("depo_alani_id")) throw new Hata(e + ": depo alanı seçin.");
                if (tur == "girdi")
                {
                    // Inputs of the same code and area are summed for a single stock check.
                    string anah = k.Tam("atik_kodu_id").ToString(Inv) + "|" + k.Tam("depo_alani_id").ToString(Inv);
                    if (!girdi.ContainsKey(anah)) girdiSira.Add(anah);
                    girdi[anah] = (girdi.TryGetValue(anah, out var onceki) ? onceki : 0) + kg;
                }
            }
        }
        // Totals are stored to 0.1 kg on every save, open or closed.
        p["toplam_girdi_kg"] = Yuvarla(t["girdi"], 1);
        p["toplam_urun_kg"] = Yuvarla(t["urun"], 1);
        p["toplam_kalinti_kg"] = Yuvarla(t["kalinti_atik"], 1);
        p["fire_kg"] = Yuvarla(t["fire_nem"], 1);

        if (kapandi)
        {
            // A closed batch must have input.
            if (t["girdi"] <= 0) throw new Hata("Girdi satırı olmadan parti kapatılamaz.");
            // Parti dengesi: girdi = ürün + kalıntı + fire; fark eşiği (varsayılan %5)
            // aşılırsa kapatırken fark açıklaması istenir.
            decimal fark = t["girdi"] - (t["urun"] + t["kalinti_atik"] + t["fire_nem"]);
            // Balance example: input 1000 kg, products 900, residue 40 and fire 20 leave 40 kg, 4
            // %, within the default 5 %; at 60 kg (6 %) an explanation is required, and a negative
            // difference is measured the same way.
            decimal oran = fark / t["girdi"] * 100;
            decimal esik = app.SektorAyarOndalik("denge_esigi", 5);
            if (Math.Abs(oran) > esik && Metin(p["fark_aciklamasi"]).Length == 0)
                throw new Hata("Denge farkı %" + Tr.SayiKisa(oran, 2) + " (" + Kg(fark) + ") eşiği (%" + Tr.SayiKisa(esik, 1) + ") aşıyor; parti kapatılırken fark açıklaması zorunludur.");

            foreach (var anah in girdiSira)
            {
                decimal istenen = girdi[anah];
                var ps = anah.Split('|');
                long atik = Cevir.Tam(ps[0]); long alan = Cevir.Tam(ps[1]);
                Kayit? kod = app.Bul("atik_kodu", atik);
                // The fire share is for the whole batch and is compared with each input code's own
                // azami_fire_orani; going over it only warns.
                decimal firePct = t["fire_nem"] / t["girdi"] * 100;
                if (kod is not null && kod.Ondalik("azami_fire_orani") > 0 && firePct > kod.Ondalik("azami_fire_orani"))
                    app.Bildir("uyari", "Fire oranı %" + Tr.SayiKisa(firePct, 1) + ", " + kod.Metin("kod") + " için tanımlı azami fireyi (%" + Tr.SayiKisa(kod.Ondalik("azami_fire_orani"), 1) + ") aşıyor.");
                if (app.SektorAyarTam("negatif_stok_engel", 1) != 0)
                {
                    // The batch's own earlier movements are left out because IslemeSonra rewrites
                    // them.
                    var haric = eski is not null ? new Dictionary<string, object?> { ["isleme_parti_id"] = eski.Id } : null;
                    decimal mevcut = Stok(app, atik, null, alan, haric);
                    // Same 0.5 kg tolerance as on tickets.
                    if (mevcut - istenen < -0.5m)
                        throw new Hata("Stok yetersiz: " + KalemAdi(app, atik, null) + " — " + app.GorunumAdi("depo_alani", alan) + " alanında " + Kg(mevcut) + " var, girdi " + Kg(istenen) + ".");
                }
            }
        }
        return p;
    }

    public static void IslemeSonra(Kayit p, Uygulama app)
    {
        long id = p.Id;
        // Earlier movements of the batch are deleted on every save, so a batch that is no longer
        // closed keeps none.
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `isleme_parti_id` = ?", id);
        if (p.Metin("durum") != "kapandi") return;

        // Movements are timed at the batch day with its end time, default 18:00, cut to hours and
        // minutes.
        string bitis = Metin(p["bitis_saat"]); if (bitis.Length == 0) bitis = "18:00";
        string zaman = GunKismi(p["tarih"]) + " " + (bitis.Length >= 5 ? bitis[..5] : bitis) + ":00";

        foreach (var k in app.Kalemler("isleme_parti", id))
        {
            decimal kg = k.Ondalik("miktar_kg");
            // Rows with no quantity, fire_nem rows and rows without an area post nothing; fire
            // only affects the balance.
            if (kg <= 0 || k.Metin("tur") == "fire_nem" || k.Bos("depo_alani_id")) continue;
            Kayit hareket = new()
            {
                ["tarih"] = zaman,
                ["kaynak_belge_no"] = p["parti_no"],
                ["isleme_parti_id"] = id,
                ["depo_alani_id"] = k.Tam("depo_alani_id"),
            };
            // Input leaves stock as waste, products enter stock under the product's output code,
            // and any other row type enters as residue under its own waste code.
            if (k.Metin("tur") == "girdi")
            {
                hareket["kaynak_tur"] = "isleme_girdi";
                hareket["atik_kodu_id"] = k.Tam("atik_kodu_id");
                hareket["cikis_kg"] = kg;
                hareket["aciklama"] = "İşleme girdisi";
            }
            else if (k.Metin("tur") == "urun")
            {
                Kayit? urun = app.Bul("urun", k.Tam("urun_id"));
                hareket["kaynak_tur"] = "isleme_cikti";
                hareket["urun_id"] = k.Tam("urun_id");
                hareket["atik_kodu_id"] = urun?["cikis_atik_kodu_id"];
                hareket["giris_kg"] = kg;
                hareket["aciklama"] = "İşlemden çıkan ürün";
            }
            else // kalıntı atık
            {
                hareket["kaynak_tur"] = "isleme_cikti";
                hareket["atik_kodu_id"] = k.Tam("atik_kodu_id");
                hareket["giris_kg"] = kg;
                hareket["aciklama"] = "İşlem kalıntısı";
            }
            HareketEkle(app, hareket);
        }
    }

    public static Kayit HareketOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // A row without a source type is treated as a count correction.
        string tur = h.MetinVeyaNull("kaynak_tur") ?? "sayim_duzeltme";
        // Kaynak belgeden oluşan hareket (eskiyse de yeniyse de) elle değiştirilemez.
        if (OtoHareket.Contains(tur) || (eski is not null && OtoHareket.Contains(eski.Metin("kaynak_tur"))))
            throw new Hata("Tartım, işleme partisi ve transferden oluşan hareketler elle değiştirilemez; kaynak belgeyi düzeltin.");
        // Locked rows and locked periods block edits, on the stored date as well as the new one.
        if (eski is not null && !eski.Bos("kilitli")) throw new Hata("Kilitli döneme ait stok hareketi değiştirilemez.");
        if (eski is not null) KilitDenetle(app, eski["tarih"], "Bu hareket");
        KilitDenetle(app, h["tarih"], "Hareket tarihi");

        // Ürün hareketinin atık kodu ürünün çıkış atık kodundan alınır.
        if (!h.Bos("urun_id"))
        {
            // For a product movement the waste code is replaced by the product's output code, or
            // cleared when the product has none.
            Kayit? u = app.Bul("urun", h.Tam("urun_id"));
            h["atik_kodu_id"] = u is not null && !u.Bos("cikis_atik_kodu_id") ? u.Tam("cikis_atik_kodu_id") : null;
        }
        else if (h.Bos("atik_kodu_id")) throw new Hata("Atık kodu ya da ürün seçin.");

        decimal gir = h.Ondalik("giris_kg"), cik = h.Ondalik("cikis_kg");
        if (tur == "alan_transferi")
        {
            // A transfer needs a different destination and is stored as one outflow from the
            // source; an amount typed as inflow is moved to the outflow side.
            if (h.Bos("hedef_depo_alani_id") || h.Tam("hedef_depo_alani_id") == h.Tam("depo_alani_id")) throw new Hata("Transfer için kaynaktan farklı bir hedef depo alanı seçin.");
            cik = cik > 0 ? cik : gir; gir = 0;
            if (cik <= 0) throw new Hata("Transfer miktarını girin.");
            h["giris_kg"] = null; h["cikis_kg"] = cik;
            // Tehlikeli atık, tehlikeli atığa uygun olmayan alana taşınamaz.
            Kayit? atik = !h.Bos("atik_kodu_id") && h.Bos("urun_id") ? app.Bul("atik_kodu", h.Tam("atik_kodu_id")) : null;
            Kayit? hedef = app.Bul("depo_alani", h.Tam("hedef_depo_alani_id"));
            // Hazardous waste cannot move into an area not suited to it; products are not checked.
            if (atik is not null && !atik.Bos("tehlikeli_mi") && hedef is not null && hedef.Bos("tehlikeli_uygun"))
                throw new Hata("Tehlikeli atık " + hedef.Metin("ad") + " alanına taşınamaz (tehlikeli atığa uygun değil).");
        }
        else h["hedef_depo_alani_id"] = null;

        // Opening balances may only add stock.
        if (tur == "acilis" && cik > 0) throw new Hata("Açılış kaydı yalnızca giriş miktarı içerir.");
        if (gir <= 0 && cik <= 0) throw new Hata("Giriş ya da çıkış miktarı girin.");

        // Only movements that reduce stock are checked, and the stored version of this row is left
        // out so an edit is not counted against itself.
        if (cik > gir && app.SektorAyarTam("negatif_stok_engel", 1) != 0)
        {
            var haric = eski is not null ? new Dictionary<string, object?> { ["id"] = eski.Id } : null;
            decimal mevcut = Stok(app, h["atik_kodu_id"], h["urun_id"], h["depo_alani_id"], haric);
            // The tolerance here is 0.05 kg, tighter than the 0.5 kg on tickets and batches: with
            // 10.0 kg on hand, 10.04 kg out passes and 10.1 kg fails.
            if (mevcut - (cik - gir) < -0.05m) throw new Hata("Bu hareket stoğu eksiye düşürür: alanda " + Kg(mevcut) + " var.");
        }

        string t = h.Metin("tarih");
        // The period is the year-month prefix of the date.
        h["donem"] = t.Length >= 7 ? t[..7] : t;
        // FIFO referans tarihi: girilmişse korunur, boşsa hareketin günü kullanılır.
        h["giris_tarihi_ref"] = gir > 0 ? (!h.Bos("giris_tarihi_ref") ? h["giris_tarihi_ref"] : GunKismi(t)) : null;
        // Saved rows start unlocked; they are locked only through the period lock.
        h["kilitli"] = 0;
        return h;
    }

    public static void HareketSonra(Kayit h, Uygulama app)
    {
        // The destination row of a transfer is rebuilt on every save, and removed when the row is
        // no longer a transfer.
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `bagli_hareket_id` = ? AND `kaynak_tur` = 'transfer_giris'", h.Id);
        if (h.Metin("kaynak_tur") != "alan_transferi" || h.Bos("hedef_depo_alani_id")) return;
        // The destination inherits an age: by default the transfer day, but for waste the oldest
        // remaining FIFO slice in the source, leaving out this transfer, so moved stock keeps its
        // age in the aging list.
        string gir = GunKismi(h["tarih"]);
        if (h.Bos("urun_id") && !h.Bos("atik_kodu_id"))
        {
            var fifo = Fifo(app, h.Tam("atik_kodu_id"), h.Tam("depo_alani_id"), new Dictionary<string, object?> { ["id"] = h.Id });
            if (fifo.Count > 0) gir = fifo[0].Tarih;
        }
        // The destination inflow equals the stored outflow that HareketOnce set.
        HareketEkle(app, new Kayit
        {
            ["tarih"] = h["tarih"],
            ["kaynak_tur"] = "transfer_giris",
            ["kaynak_belge_no"] = h["kaynak_belge_no"],
            ["bagli_hareket_id"] = h.Id,
            ["atik_kodu_id"] = h["atik_kodu_id"],
            ["urun_id"] = h["urun_id"],
            ["depo_alani_id"] = h.Tam("hedef_depo_alani_id"),
            ["giris_kg"] = h.Ondalik("cikis_kg"),
            ["giris_tarihi_ref"] = gir,
            ["aciklama"] = "Alan transferi girişi (" + app.GorunumAdi("depo_alani", h.Tam("depo_alani_id")) + " alanından)",
        });
    }

    /// <summary>
    /// Same a/u prefix scheme as the outflow keys in TartimOnce; a product id wins over a waste
    /// code, and the prefixes keep product and waste keys from clashing.
    /// </summary>
    public static string StokAnahtari(object? atikId, object? urunId)
        => Cevir.Bos(urunId) ? "a" + Cevir.Tam(atikId).ToString(Inv) : "u" + Cevir.Tam(urunId).ToString(Inv);

    /// <summary>
    /// One line of the period mass balance per stock item, a waste code or a product, all in kg.
    /// </summary>
    public sealed class DengeSatiri
    {
        public long? AtikKoduId { get; set; }
        public long? UrunId { get; set; }
        public string Anahtar { get; set; } = string.Empty;
        public string Ad { get; set; } = string.Empty;
        public decimal DonemBasiKg { get; set; }
        public decimal GirisKg { get; set; }
        public decimal UretilenKg { get; set; }
        public decimal IslenenKg { get; set; }
        public decimal CikisKg { get; set; }
        public decimal DuzeltmeKg { get; set; }
        public decimal DonemSonuKg { get; set; }
        /// <summary>
        /// Count value; KutleDenge leaves it null.
        /// </summary>
        public decimal? SayimKg { get; set; }
        public decimal FarkKg { get; set; }
    }

    /// <summary>Dönem kütle denge satırları: dönem başı ve hareketlerden türetilen giriş/çıkışlar.</summary>
    public static List<DengeSatiri> KutleDenge(Uygulama app, string bas, string bit)
    {
        // The period end as the last second of the day, since movement dates are full timestamps.
        string bitZ = bit + " 23:59:59";
        Dictionary<string, DengeSatiri> satirlar = new(StringComparer.Ordinal);
        List<string> sira = [];
        // Sums per item and source kind: the net before the start day, and inflow and outflow
        // inside the period; a timestamp on the start day sorts after the bare start day text, so
        // it falls in the period.
        var gruplar = app.Db.Satirlar("SELECT `atik_kodu_id`, `urun_id`, `kaynak_tur`, " +
            "SUM(CASE WHEN `tarih` < ? THEN COALESCE(`giris_kg`,0) - COALESCE(`cikis_kg`,0) ELSE 0 END) AS `once`, " +
            "SUM(CASE WHEN `tarih` >= ? THEN COALESCE(`giris_kg`,0) ELSE 0 END) AS `giris`, " +
            "SUM(CASE WHEN `tarih` >= ? THEN COALESCE(`cikis_kg`,0) ELSE 0 END) AS `cikis` " +
            "FROM `stok_hareket` WHERE `tarih` <= ? GROUP BY `atik_kodu_id`, `urun_id`, `kaynak_tur`", bas, bas, bas, bitZ);
        foreach (var g in gruplar)
        {
            // Lines are per waste code or product across all areas, so transfers between areas
            // cancel out.
            string anah = StokAnahtari(g["atik_kodu_id"], g["urun_id"]);
            if (!satirlar.TryGetValue(anah, out DengeSatiri? s))
            {
                s = new DengeSatiri { AtikKoduId = g.Bos("atik_kodu_id") ? null : g.Tam("atik_kodu_id"), UrunId = g.Bos("urun_id") ? null : g.Tam("urun_id") };
                satirlar[anah] = s; sira.Add(anah);
            }
            s.DonemBasiKg += g.Ondalik("once");
            decimal gir = g.Ondalik("giris"), cik = g.Ondalik("cikis");
            // Each source kind feeds one column as a net figure; anything else, such as count
            // corrections, opening balances and transfers, goes into DuzeltmeKg.
            switch (g.Metin("kaynak_tur"))
            {
                case "tartim_giris": s.GirisKg += gir - cik; break;
                case "tartim_cikis": s.CikisKg += cik - gir; break;
                case "isleme_cikti": s.UretilenKg += gir - cik; break;
                case "isleme_girdi": s.IslenenKg += cik - gir; break;
                default: s.DuzeltmeKg += gir - cik; break;
            }
        }

        List<DengeSatiri> sonuc = [];
        foreach (var anah in sira)
        {
            var s = satirlar[anah];
            // Worked balance: start 500, incoming 300, processed 200, shipped 100 and nothing else
            // gives 500 + 300 − 200 − 100 = 500 kg at period end.
            s.DonemBasiKg = Yuvarla(s.DonemBasiKg, 1);
            s.GirisKg = Yuvarla(s.GirisKg, 1); s.UretilenKg = Yuvarla(s.UretilenKg, 1); s.IslenenKg = Yuvarla(s.IslenenKg, 1);
            s.CikisKg = Yuvarla(s.CikisKg, 1); s.DuzeltmeKg = Yuvarla(s.DuzeltmeKg, 1);
            s.DonemSonuKg = Yuvarla(s.DonemBasiKg + s.GirisKg + s.UretilenKg - s.IslenenKg - s.CikisKg + s.DuzeltmeKg, 1);

            // Lines whose six figures are all under 0.05 kg are dropped as empty.
            if (Math.Abs(s.DonemBasiKg) < 0.05m && Math.Abs(s.GirisKg) < 0.05m && Math.Abs(s.UretilenKg) < 0.05m
                && Math.Abs(s.IslenenKg) < 0.05m && Math.Abs(s.CikisKg) < 0.05m && Math.Abs(s.DuzeltmeKg) < 0.05m) continue;
            s.Anahtar = anah; s.Ad = KalemAdi(app, s.AtikKoduId, s.UrunId);
            sonuc.Add(s);
        }
        // Waste lines first, then products, each by name in ordinal order.
        return sonuc.OrderBy(s => s.UrunId is null ? 0 : 1).ThenBy(s => s.Ad, StringComparer.Ordinal).ToList();
    }

    /// <summary>Tarihe kadar eksi stokta kalan atık/ürün/alan grupları.</summary>
    public static List<Kayit> NegatifStoklar(Uygulama app, string bit)
        => app.Db.Satirlar("SELECT `atik_kodu_id`, `urun_id`, `depo_alani_id`, SUM(COALESCE(`giris_kg`,0) - COALESCE(`cikis_kg`,0)) AS `kg` FROM `stok_hareket` WHERE `tarih` <= ? GROUP BY `atik_kodu_id`, `urun_id`, `depo_alani_id` HAVING SUM(COALESCE(`giris_kg`,0) - COALESCE(`cikis_kg`,0)) < -0.5", bit + " 23:59:59");

    /// <summary>
    /// yil is passed as text, the way BeyanOnce stores it.
    /// </summary>
    public static Kayit? DonemBul(Uygulama app, int yil, int ay)
        => app.Db.Satir("SELECT * FROM `beyan_donem` WHERE `yil` = ? AND `ay` = ? ORDER BY `id` LIMIT 1", yil.ToString(Inv), ay);

    /// <summary>Dönem tablosunu stok hareketlerinden hesaplar ve kaydeder; girilmiş sayımlar korunur.
    /// Kilitli dönem yeniden hesaplanmaz.</summary>
    public static long BeyanKaydet(Uygulama app, int yil, int ay)
    {
        // Builds the period table from KutleDenge and saves it through Kaydet together with its
        // rows.
        var (bas, bit) = DonemAralik(yil, ay);
        Kayit? mevcut = DonemBul(app, yil, ay);
        // A locked period is never recalculated.
        if (mevcut is not null && mevcut.Metin("durum") == "kilitlendi") throw new Hata("Kilitli dönem yeniden hesaplanamaz.");
        // Counts already entered are carried over by stock key, so recalculation keeps them for
        // items still present; items that drop out lose theirs.
        Dictionary<string, object?> onceki = new(StringComparer.Ordinal);
        if (mevcut is not null)
            foreach (var k in app.Kalemler("beyan_donem", mevcut.Id))
                onceki[StokAnahtari(k["atik_kodu_id"], k["urun_id"])] = k["sayim_kg"];
        List<Kayit> kalemler = [];
        foreach (var d in KutleDenge(app, bas, bit))
            kalemler.Add(new Kayit
            {
                ["atik_kodu_id"] = d.AtikKoduId,
                ["urun_id"] = d.UrunId,
                ["donem_basi_kg"] = d.DonemBasiKg,
                ["giris_kg"] = d.GirisKg,
                ["uretilen_kg"] = d.UretilenKg,
                ["islenen_kg"] = d.IslenenKg,
                ["cikis_kg"] = d.CikisKg,
                ["duzeltme_kg"] = d.DuzeltmeKg,
                ["sayim_kg"] = onceki.TryGetValue(d.Anahtar, out object? s) ? s : null,
            });
        Kayit ana = new() { ["yil"] = yil.ToString(Inv), ["ay"] = ay };
        // Only a new period gets the draft status; for an existing period the status is not among
        // the saved fields.
        if (mevcut is null) ana["durum"] = "taslak";
        return app.Kaydet("beyan_donem", ana, mevcut?.Id, kalemler, KaydetSecenek.SessizSecenek);
    }

    public static Kayit BeyanOnce(Kayit d, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A missing year means the current year; ay 0 marks a yearly period.
        int yil = d.Bos("yil") ? Saat.Simdi.Year : (int)d.Tam("yil"), ay = (int)d.Tam("ay");
        if (yil is < 2020 or > 2100) throw new DogrulamaHatasi("yil", "Yıl 2020 ile 2100 arasında olmalı.");
        if (ay is < 0 or > 12) throw new DogrulamaHatasi("ay", "Ay 0 ile 12 arasında olmalı (yıllık için 0).");
        d["yil"] = yil.ToString(Inv);
        // Type, range and number follow from year and month: month 3 gives KD-year-03 and month 0
        // gives ECBS-year.
        d["tur"] = ay > 0 ? "kds_aylik" : "ecbs_yillik";
        var (bas, bit) = DonemAralik(yil, ay);
        d["baslangic"] = bas; d["bitis"] = bit;
        d["donem_no"] = ay > 0 ? "KD-" + yil.ToString("0000", Inv) + "-" + ay.ToString("00", Inv) : "ECBS-" + yil.ToString("0000", Inv);
        // Period numbers must be unique, leaving out the record itself when editing.
        if (app.Db.DegerTam("SELECT `id` FROM `beyan_donem` WHERE `donem_no` = ? AND `id` <> ?", d.Metin("donem_no"), eski?.Id ?? 0) != 0)
            throw new Hata(d.Metin("donem_no") + " dönemi zaten kayıtlı; mevcut dönemi açın.");
        // Aylık dönemde son giriş sonraki ayın ayarlı gününe kadar; yıllıkta ertesi yılın Mart sonudur.
        int gun = (int)Math.Max(1, Math.Min(28, app.SektorAyarTam("kds_son_gun", 15)));
        // The monthly deadline is the next month's kds_son_gun (default 15, held between 1 and 28
        // so it exists in every month), which for month 12 lands in the following year; yearly
        // periods end at the end of March of the next year.
        d["son_giris_tarihi"] = ay > 0
            ? new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay)).AddDays(1).ToString("yyyy-MM-", Inv) + gun.ToString("00", Inv)
            : (yil + 1).ToString("0000", Inv) + "-03-31";

        // Kilitli dönemin tablosu değişmez; kilidi yalnızca yönetici yeni bir gerekçeyle açar.
        var eskiDurum = eski?.MetinVeyaNull("durum");
        string durum = d.MetinVeyaNull("durum") ?? "taslak";
        // A locked period that stays locked cannot take rows or change its year or month;
        // unlocking needs a Yetkili user and a reason different from the stored one.
        if (eskiDurum == "kilitlendi")
        {
            if (durum == "kilitlendi")
            {
                if (kalemler is not null || eski!.Tam("yil") != yil || eski.Tam("ay") != ay)
                    throw new Hata("Kilitli dönemin tablosu değiştirilemez; önce yönetici kilidi gerekçeyle açmalıdır.");
            }
            else
            {
                if (!Yetkili(app)) throw new Hata("Dönem kilidini yalnızca yönetici açabilir.");
                if (Metin(d["kilit_acma_gerekcesi"]).Length == 0 || Metin(d["kilit_acma_gerekcesi"]) == Metin(eski!["kilit_acma_gerekcesi"])) throw new Hata("Kilidi açmak için yeni bir gerekçe yazın (işlem kaydına yazılır).");
            }
        }
        // Locking is allowed only from kontrol_edildi or sisteme_girildi, and only when no
        // item-and-area group is below −0.5 kg at period end; the message names the first such
        // group.
        if (durum == "kilitlendi" && eskiDurum != "kilitlendi")
        {
            if (eskiDurum is not ("kontrol_edildi" or "sisteme_girildi")) throw new Hata("Dönem kilitlenmeden önce \"Kontrol edildi\" ya da \"Sisteme girildi\" durumuna alınmalıdır.");
            var negatif = NegatifStoklar(app, bit);
            if (negatif.Count > 0)
            {
                Kayit n = negatif[0];
                throw new Hata("Dönem sonunda eksi stok var (" + negatif.Count.ToString(Inv) + " kalem; ör. " + KalemAdi(app, n["atik_kodu_id"], n["urun_id"]) + ": " + Kg(n.Ondalik("kg")) + "). Düzeltmeden dönem kilitlenemez.");
            }
        }
        // The system-entry day is filled only when moving to sisteme_girildi without one.
        if (durum == "sisteme_girildi" && d.Bos("sisteme_giris_tarihi")) d["sisteme_giris_tarihi"] = Tr.Bugun();
        // The open reconciliation count is refreshed on every save.
        d["acik_mutabakat"] = AcikMutabakatSayisi(app, bas, bit);
        return d;
    }

    public static void BeyanSonra(Kayit d, Kayit? eski, Uygulama app)
    {
        // Only monthly periods post corrections and lock movements.
        if (d.Metin("tur") != "kds_aylik") return;
        // The end bound is the last second of the day, so correction rows dated there fall inside
        // the locked range.
        string bas = d.Metin("baslangic"), bit = d.Metin("bitis") + " 23:59:59";
        string? eskiDurum = eski?.MetinVeyaNull("durum");
        // Acts only on the change into or out of the locked status.
        if (d.Metin("durum") == "kilitlendi" && eskiDurum != "kilitlendi")
        {
            // Kilitlenirken sayım farkları dönem sonuna düzeltme hareketi olarak yazılır.
            foreach (var k in app.Kalemler("beyan_donem", d.Id))
            {
                // Only items with a positive count are corrected; a zero count is treated as not
                // counted.
                if (k["sayim_kg"] is null || k.Ondalik("sayim_kg") <= 0) continue;
                // Example: a count of 950 kg against a period end of 1000 kg gives −50 kg, written
                // as a 50 kg outflow; differences under 0.5 kg are ignored.
                decimal fark = k.Ondalik("sayim_kg") - k.Ondalik("donem_sonu_kg");
                if (Math.Abs(fark) < 0.5m) continue;
                // Item filter as in Stok: product by product id, waste by code with no product.
                string w = k.Bos("urun_id") ? "`atik_kodu_id` = ? AND `urun_id` IS NULL" : "`urun_id` = ?";
                // The correction goes to the area holding the largest balance of the item up to
                // period end; when the lookup gives 0 the difference is skipped.
                long alan = app.Db.DegerTam("SELECT `depo_alani_id` FROM `stok_hareket` WHERE " + w + " AND `tarih` <= ? AND `depo_alani_id` IS NOT NULL GROUP BY `depo_alani_id` ORDER BY SUM(COALESCE(`giris_kg`,0) - COALESCE(`cikis_kg`,0)) DESC LIMIT 1", k.Bos("urun_id") ? k.Tam("atik_kodu_id") : k.Tam("urun_id"), bit);
                if (alan == 0) continue;
                HareketEkle(app, new Kayit
                {
                    ["tarih"] = bit,
                    ["kaynak_tur"] = "sayim_duzeltme",
                    ["kaynak_belge_no"] = d["donem_no"],
                    ["atik_kodu_id"] = k["atik_kodu_id"],
                    ["urun_id"] = k["urun_id"],
                    ["depo_alani_id"] = alan,
                    ["giris_kg"] = fark > 0 ? fark : null,
                    ["cikis_kg"] = fark < 0 ? -fark : null,
                    ["aciklama"] = d.Metin("donem_no") + " dönem sonu sayım farkı",
                });
            }
            // All movements dated in the period are locked after the corrections are written, so
            // the corrections are locked as well.
            app.Db.Sorgu("UPDATE `stok_hareket` SET `kilitli` = 1 WHERE `tarih` >= ? AND `tarih` <= ?", bas, bit);
            if (d.Tam("acik_mutabakat") > 0)
                app.Bildir("uyari", d.Metin("donem_no") + " kilitlendi; dönemde " + d.Tam("acik_mutabakat").ToString(Inv) + " açık mutabakat kalemi vardı.");
        }
        else if (eskiDurum == "kilitlendi" && d.Metin("durum") != "kilitlendi")
        {
            // Unlocking removes the corrections this period wrote and unlocks its movements, so
            // the next lock writes them again; the reason goes to the activity record.
            app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `kaynak_tur` = 'sayim_duzeltme' AND `kaynak_belge_no` = ?", d.Metin("donem_no"));
            app.Db.Sorgu("UPDATE `stok_hareket` SET `kilitli` = 0 WHERE `tarih` >= ? AND `tarih` <= ?", bas, bit);
            app.KayitEkle("guncelle", "beyan_donem", d.Id, "Dönem kilidi açıldı. Gerekçe: " + Metin(d["kilit_acma_gerekcesi"]));
        }
    }

    /// <summary>Belgenin bitişine kalan gün; bitişi yoksa null.</summary>
    public static int? BelgeKalan(Kayit k) => k.Bos("bitis") ? null : Gun(Tr.Bugun(), k.Metin("bitis"));

    public static string BelgeDurum(Kayit k)
    {
        // Documents without an end are suresiz.
        int? kalan = BelgeKalan(k);
        if (kalan is null) return "suresiz";
        // Licenses warn 90 days ahead, other documents 60.
        int uyari = LisansTurleri.Contains(k.Metin("tur")) ? 90 : 60;
        // Example: 45 days left is yaklasiyor for any type, 75 days left is yaklasiyor only for a
        // license, and a past end is suresi_doldu.
        return kalan < 0 ? "suresi_doldu" : kalan <= uyari ? "yaklasiyor" : "gecerli";
    }

    public static string? BelgeSonBitis(Uygulama app, string sahip, long id, string tur)
    {
        // The owner column is arac_id for vehicles and surucu_id for anything else.
        string kol = sahip == "arac" ? "`arac_id`" : "`surucu_id`";
        // The latest end date among documents of this owner and type, so a renewal supersedes
        // older ones; null when there is none.
        string en = app.Db.DegerMetin("SELECT MAX(`bitis`) FROM `belge` WHERE `sahip_turu` = ? AND " + kol + " = ? AND `tur` = ?", sahip, id, tur);
        return !string.IsNullOrEmpty(en) ? GunKismi(en) : null;
    }

    // ================= Sefer =================

    public static Kayit SeferOnce(Kayit s, Kayit? eski, Uygulama app)
    {
        string rol = app.Kimlik.Rol;
        // Portal kullanıcısı yalnızca kendi carisi için talep açar.
        if (rol == "portal")
        {
            // Portal users must be linked to a cari; their requests are forced onto that cari, the
            // talep status and the portal channel.
            long pc = PortalCari(app);
            if (pc == 0) throw new Hata("Portal kullanıcınız bir cari karta bağlı değil; tesisle iletişime geçin.");
            // Once a trip has left talep, the portal can no longer change it.
            if (eski is not null && eski.Metin("durum") != "talep") throw new Hata("Planlanmış sefer portaldan değiştirilemez; tesisi arayın.");
            s["cari_id"] = pc; s["durum"] = "talep"; s["talep_kanali"] = "portal";
            // Vehicle and driver are cleared and the fee is taken from the stored trip (none for a
            // new one), so portal input cannot set them.
            s["arac_id"] = null; s["sofor_id"] = null; s["sefer_ucreti"] = eski?["sefer_ucreti"];
        }
        // Şoför planın alanlarını değiştiremez; yalnızca saha ilerleme durumlarını yazabilir.
        if (rol == "sofor" && eski is not null)
        {
            // A driver editing an existing trip gets every locked planning field back from the
            // stored trip.
            foreach (var alan in SoforKilitliAlanlar) s[alan] = eski[alan];
            var durum = s.Metin("durum");
            // Drivers can set only yolda, yuklendi or tesise_ulasti; any other status goes back to
            // the stored one.
            if (durum is not ("yolda" or "yuklendi" or "tesise_ulasti")) s["durum"] = eski["durum"];
        }
        // The end odometer may not be below the start.
        if (!s.Bos("km_bitis") && !s.Bos("km_baslangic") && s.Tam("km_bitis") < s.Tam("km_baslangic"))
            throw new Hata("Bitiş km başlangıç km'den küçük olamaz.");

        string durumYeni = s.MetinVeyaNull("durum") ?? "talep";
        // Cancelling needs a reason.
        if (durumYeni == "iptal" && Metin(s["iptal_nedeni"]).Length == 0) throw new Hata("İptal nedeni yazın.");

        // Sefer ücreti boşsa müşterinin geçerli fiyatından doldur.
        if (s.Bos("sefer_ucreti") && !s.Bos("cari_id") && rol != "portal")
        {
            // An empty fee is filled from the cari's sefer_ucreti contract for the planned day;
            // portal saves skip this, so their requests carry no fee.
            string tarih = GunKismi(s.MetinVeyaNull("planlanan_tarih") ?? Tr.Bugun());
            if (tarih.Length == 0) tarih = Tr.Bugun();
            Kayit? f = FiyatBul(app, s.Tam("cari_id"), ["sefer_ucreti"], null, null, tarih);
            if (f is not null) s["sefer_ucreti"] = f.Ondalik("birim_fiyat");
        }

        if (SeferAktif.Contains(durumYeni))
        {
            // Planned trips need a vehicle and a day.
            if (s.Bos("arac_id") || s.Bos("planlanan_tarih")) throw new Hata("Planlanan seferde araç ve tarih zorunludur.");
            // Yeni planlanan ya da tarih, araç, şoför, atık kodu veya tahmini ağırlığı değişen sefer yeniden denetlenir.
            bool atamaDegisti = eski is null || eski.Metin("durum") is "talep" or "iptal";
            foreach (var alan in new[] { "arac_id", "sofor_id", "atik_kodu_id", "planlanan_tarih" })
                atamaDegisti = atamaDegisti || Cevir.Metin(eski?[alan]) != Cevir.Metin(s[alan]);
            // A new or reactivated trip, a change of vehicle, driver, code or day, or an estimate
            // change over 0.01 kg triggers the assignment checks; other edits skip them.
            atamaDegisti = atamaDegisti || Math.Abs((eski?.Ondalik("tahmini_kg") ?? 0) - s.Ondalik("tahmini_kg")) > 0.01m;
            if (atamaDegisti)
            {
                SeferAtamaDenetle(app, s);
                Kayit? c = !s.Bos("cari_id") ? app.Bul("cari", s.Tam("cari_id")) : null;
                // A cari over a positive risk limit only raises a warning; with no limit set there
                // is no check.
                if (c is not null && c.Ondalik("risk_limiti") > 0 && CariBakiye(app, c.Id) > c.Ondalik("risk_limiti"))
                    app.Bildir("uyari", c.Metin("unvan") + " bakiyesi risk limitini aşıyor (" + Tr.ParaBicim(CariBakiye(app, c.Id), "₺") + ").");
            }
        }
        return s;
    }

    /// <summary>Planlanan sefer tarihinde araç ve (varsa) şoför geçerli belge dönemlerinde olmalı.</summary>
    public static void SeferAtamaDenetle(Uygulama app, Kayit s)
    {
        // A missing or inactive vehicle stops the assignment.
        Kayit? arac = app.Bul("arac", s.Tam("arac_id")) ?? throw new Hata("Araç bulunamadı.");
        if (arac.Bos("aktif")) throw new Hata(arac.Metin("plaka") + " pasif bir araç.");
        // Document dates are compared with the planned day as yyyy-MM-dd text.
        string gun = GunKismi(s["planlanan_tarih"]);
        // Tahmini yük aracın kapasitesini aşamaz.
        decimal tahmin = s.Ondalik("tahmini_kg");
        // The estimate is checked only when both it and the vehicle capacity are positive.
        if (tahmin > 0 && arac.Ondalik("kapasite_kg") > 0 && tahmin > arac.Ondalik("kapasite_kg"))
            throw new Hata("Tahmini yük (" + Kg(tahmin) + ") " + arac.Metin("plaka") + " aracının kapasitesini (" + Kg(arac.Ondalik("kapasite_kg")) + ") aşıyor.");
        Kayit? kod = !s.Bos("atik_kodu_id") ? app.Bul("atik_kodu", s.Tam("atik_kodu_id")) : null;
        // Hazardous trips need a hazardous or dual license type, ADR suitability, and a transport
        // license and ADR certificate still valid on the day.
        bool tehlikeli = kod is not null && !kod.Bos("tehlikeli_mi");
        if (tehlikeli && arac.Metin("lisans_turu") is not ("tehlikeli" or "her_ikisi")) throw new Hata(arac.Metin("plaka") + " tehlikeli atık taşıma lisanslı değil; " + kod!.Metin("kod") + " için tehlikeli atık lisanslı araç atayın.");
        if (tehlikeli && arac.Bos("adr_uygun")) throw new Hata(arac.Metin("plaka") + " ADR uygun değil; tehlikeli atık seferi atanamaz.");
        if (tehlikeli)
            foreach (string tur in new[] { "arac_atik_tasima_lisansi", "adr_uygunluk" })
            {
                // A missing document fails here.
                string? bitis = BelgeSonBitis(app, "arac", arac.Id, tur);
                if (bitis is null || string.CompareOrdinal(bitis, gun) < 0) throw new Hata(arac.Metin("plaka") + " için " + Tr.TarihBicim(gun) + " tarihinde geçerli " + AracBelgeleri.First(x => x.tur == tur).ad + " yok.");
            }
        // For every trip, any vehicle document that exists must not have ended before the day;
        // missing documents that are not mandatory pass.
        foreach (var (tur, ad) in AracBelgeleri)
        {
            string? bitis = BelgeSonBitis(app, "arac", arac.Id, tur);
            if (bitis is not null && string.CompareOrdinal(bitis, gun) < 0) throw new Hata(arac.Metin("plaka") + " aracının " + ad + " süresi dolmuş (" + Tr.TarihBicim(bitis) + "); sefer atanamaz.");
        }
        if (!s.Bos("sofor_id"))
        {
            // Driver documents follow the same pattern: for hazardous trips SRC5 and psikoteknik
            // must exist and be valid, and any existing driver document, ADR included, must not
            // have expired.
            long soforId = s.Tam("sofor_id"); string ad = app.KullaniciAdi(soforId);
            foreach (var (tur, lab) in new[] { ("src5", "SRC5"), ("psikoteknik", "psikoteknik"), ("adr_surucu", "ADR sürücü sertifikası") })
            {
                string? bitis = BelgeSonBitis(app, "surucu", soforId, tur);
                if (tehlikeli && tur is "src5" or "psikoteknik" && (bitis is null || string.CompareOrdinal(bitis, gun) < 0)) throw new Hata("Şoför " + ad + " için " + Tr.TarihBicim(gun) + " tarihinde geçerli " + lab + " belgesi yok; tehlikeli atık seferi atanamaz.");
                if (bitis is not null && string.CompareOrdinal(bitis, gun) < 0) throw new Hata("Şoför " + ad + ": " + lab + " belgesinin süresi dolmuş (" + Tr.TarihBicim(bitis) + ").");
            }
        }
    }

    public static void SeferSonra(Kayit s, Uygulama app)
    {
        // Builds the wanted accrual list and leaves OtoCari to reconcile it with what the trip
        // posted before.
        List<Kayit> satirlar = [];
        // Tamamlanan seferin ücreti cariye otomatik tahakkuk eder.
        if (s.Metin("durum") == "tamamlandi" && s.Ondalik("sefer_ucreti") > 0 && !s.Bos("cari_id"))
        {
            // The accrual day is the planned day, or Tr.Bugun() when the trip has none.
            string tarih = GunKismi(!s.Bos("planlanan_tarih") ? s.Metin("planlanan_tarih") : Tr.Bugun());
            satirlar.Add(new Kayit
            {
                ["tarih"] = tarih,
                ["cari_id"] = s.Tam("cari_id"),
                ["tur"] = "sefer_tahakkuk",
                ["tutar"] = Yuvarla(s.Ondalik("sefer_ucreti"), 2),
                ["belge_no"] = s["sefer_no"],
                ["aciklama"] = "Atık alım seferi ücreti " + s.Metin("sefer_no"),
            });
        }
        // An empty list, when the trip is not completed or has no fee, removes an earlier accrual.
        OtoCari(app, "sefer_id", s.Id, "sefer", satirlar);
    }

    // ================= Cari =================

    public static Kayit CariOnce(Kayit c)
    {
        // tur is a comma-separated role list.
        string[] turler = c.Metin("tur").Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (turler.Intersect(["kayitli_toplayici", "bireysel"]).Any())
        {
            // Registered collectors and individuals need an 11-digit TCKN that passes the validity
            // check, since expense vouchers are issued to them.
            string vkn = Regex.Replace(c.Metin("vkn_tckn"), @"\D", string.Empty);
            if (vkn.Length != 11 || !Tr.TcknGecerli(vkn, false)) throw new Hata("Kayıtlı toplayıcı ve bireysel satıcıda geçerli 11 haneli TCKN zorunludur (gider pusulası için).");
        }
        return c;
    }

    public static Kayit CariHareketOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        // New entries default to manual.
        if (eski is null && h.Bos("kaynak_tur")) h["kaynak_tur"] = "elle";
        if (eski is not null)
        {
            // Entries from tickets or trips keep their type, cari, amount and day; AyniAlan treats
            // 100 and 100.00 as equal, so saving an unchanged number again passes.
            string once = eski.MetinVeyaNull("kaynak_tur") ?? "elle";
            if (once != "elle")
                foreach (string alan in new[] { "tur", "cari_id", "tutar", "tarih" })
                    if (!AyniAlan(eski[alan], h[alan])) throw new Hata("Kantar ya da seferden oluşan tahakkuk elle değiştirilemez; kaynak kaydı düzeltin. (Yalnızca açıklama ve muhasebe aktarım işareti değişebilir.)");
        }
        // The amount goes to borc for BorcTurleri types and to alacak otherwise: an odeme of 1500
        // gives borc 1500, an alis_tahakkuk of 1500 gives alacak 1500, and CariBakiye nets them as
        // borc minus alacak.
        decimal v = Yuvarla(h.Ondalik("tutar"), 2);
        bool borc = BorcTurleri.Contains(h.Metin("tur"));
        h["borc"] = borc ? v : 0;
        h["alacak"] = borc ? 0 : v;
        Kayit? c = !h.Bos("cari_id") ? app.Bul("cari", h.Tam("cari_id")) : null;
        if (h.Metin("tur") == "gider_pusulasi")
        {
            // An expense voucher needs a cari of type bireysel or kayitli_toplayici with an
            // 11-digit number on file.
            string[] ct = (c?.Metin("tur") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (c is null || !ct.Intersect(["bireysel", "kayitli_toplayici"]).Any() || Regex.Replace(c.Metin("vkn_tckn"), @"\D", string.Empty).Length != 11)
                throw new Hata("Gider pusulası yalnızca TCKN'si kayıtlı bireysel satıcı / kayıtlı toplayıcı için düzenlenir.");
        }
        // The VAT status defaults from the cari, then to normal.
        if (h.Bos("kdv_durumu") && c is not null) h["kdv_durumu"] = c.MetinVeyaNull("kdv_durumu") ?? "normal";
        return h;
    }

    public static void CariHareketSilOnce(Kayit h)
    {
        // Generated entries can be deleted only through their source.
        if ((h.MetinVeyaNull("kaynak_tur") ?? "elle") != "elle")
            throw new Hata("Kantar ya da seferden oluşan tahakkuk silinemez; kaynak kaydı iptal edin.");
    }

    /// <summary>Atık kodu tablosu boşsa hazır kataloğu yükler.</summary>
    public static void KatalogYukle(Uygulama app)
    {
        // Runs only on an empty code table, so codes edited later are not overwritten.
        if (app.Say("atik_kodu") > 0) return;
        foreach (KatalogSatiri k in Katalog)
        {
            Kayit d = new()
            {
                ["kod"] = k.Kod, ["ad"] = k.Ad, ["grup"] = k.Grup, ["tehlikeli_mi"] = k.Tehlikeli,
                ["uatf_zorunlu"] = k.Tehlikeli, ["varsayilan_islem_kodu"] = k.Islem,
                ["olcu_birimi"] = "kg", ["aktif"] = 1,
            };
            // Optional values are set only when the seed row has them.
            if (k.Yogunluk is not null) d["yogunluk_kg_l"] = k.Yogunluk;
            if (k.AynaKod is not null) d["ayna_kod"] = k.AynaKod;
            if (k.AdetKg is not null) d["ortalama_adet_kg"] = k.AdetKg;
            // Each seed row is saved with Sessiz on and Denetim off.
            app.Kaydet("atik_kodu", d, null, null, new KaydetSecenek { Sessiz = true, Denetim = false });
        }
    }

    /// <summary>
    /// First day of last month: going back Day − 1 days reaches the 1st of this month, then one
    /// month back; from the 17th that gives the 1st of the previous month.
    /// </summary>
    public static DateTime GecenAyBasi() => Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1);
    /// <summary>
    /// Integer as invariant-culture text.
    /// </summary>
    public static string Duz(long n) => n.ToString(Inv);

    /// <summary>İki alan değeri metin ya da sayı olarak aynı mı.</summary>
    private static bool AyniAlan(object? e, object? y)
        => Cevir.Metin(e) == Cevir.Metin(y)
        || Cevir.SayisalMi(e) && Cevir.SayisalMi(y) && Math.Abs(Cevir.Ondalik(e) - Cevir.Ondalik(y)) < 0.001m;
}
