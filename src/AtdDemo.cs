/*
 * Populates a demo database by building a facility's reference data and then simulating day-by-day
 * work from 75 days ago up to today. Yukle runs in a fixed order: users, waste-code settings,
 * storage areas, products, partners, contracts, vehicles and documents, and opening stock.
 * Benzetim then loops over the days, writing inbound weighings, trips and e-UATF numbers through
 * Giris and Sefer. On each past day, IslemeVeSatis adds processing batches and outbound sales.
 * Bugun finishes with today's open cases, partner payments and declaration periods. A single Durum
 * instance is passed everywhere: it holds id maps and an in-memory stock mirror that the
 * simulation reads to decide when to process or sell, so every stock-changing write must also
 * update it.
 */
using System.Globalization;
using CY.Veri;
using static AtikDenge.Atd;

namespace AtikDenge;

/// <summary>Örnek veri: 75 günlük iş akışı benzetimiyle demo veritabanını doldurur.</summary>
public static class AtdDemo
{
    /// <summary>
    /// All date and time strings in this class are formatted and parsed with the invariant culture,
    /// so patterns like yyyy-MM-dd HH:mm:ss come out the same on any machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Every Kaydet call in this class passes this same option.
    /// </summary>
    private static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    /// <summary>Anlık stok; hareketlerle aynı yerde güncellenir.</summary>
    private sealed class Durum
    {
        /// <summary>
        /// The application handle through which every lookup and save in Durum and the helper
        /// methods goes.
        /// </summary>
        public required Uygulama App { get; init; }
        /// <summary>
        /// Maps role keys such as "kantar", "saha" or "sofor" to the user ids created at the start
        /// of Yukle. Weighings, batches, trips and documents use it for operator, responsible
        /// person, driver and preparer ids.
        /// </summary>
        public required Dictionary<string, long> U { get; init; }
        /// <summary>
        /// Mirror of current stock. The outer key is a stock key: elsewhere it is read as "a" +
        /// waste-code id or "u" + product id. The inner map goes from storage-area id to kg. It is
        /// only written by Ekle and never reloaded from the database, so it matches saved movements
        /// only while each movement-creating call is paired with an Ekle.
        /// </summary>
        public Dictionary<string, Dictionary<long, decimal>> Stok { get; } =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Odometer per vehicle key, seeded for "kanca" and "adr". Sefer falls back to 50000 for
        /// any other key and writes the advanced value back here.
        /// </summary>
        public Dictionary<string, long> KmSayac { get; } =
            new(StringComparer.Ordinal) { ["kanca"] = 182400, ["adr"] = 96350 };

        /// <summary>
        /// Turns a waste-code text into its record id through AtikIdBul. It throws instead of
        /// returning null, so a mistyped code in any seed table stops the load rather than saving
        /// records without a waste code. It needs the catalog to be loaded first.
        /// </summary>
        public long Kod(string k) =>
            AtikIdBul(App, k) ?? throw new InvalidOperationException("Demo: atık kodu yok " + k);

        /// <summary>
        /// Adds a signed kg amount to one stock key and area. Inputs are positive; processing
        /// inputs and sales are passed as negatives. For example, 4800 kg opening stock followed by
        /// Ekle(key, area, -4080) leaves 720.
        /// </summary>
        public void Ekle(string anahtar, long alanId, decimal kg)
        {
            // The inner area map is created on first use, so callers never need to register a
            // stock key beforehand.
            if (!Stok.TryGetValue(anahtar, out Dictionary<long, decimal>? alanlar))
                Stok[anahtar] = alanlar = new Dictionary<long, decimal>();
            // GetValueOrDefault starts a new area at 0. Yuvarla with 1 is applied to the running
            // total after the addition, not to kg alone.
            alanlar[alanId] = Yuvarla((alanlar.GetValueOrDefault(alanId)) + kg, 1);
        }

        /// <summary>
        /// Returns 0 for an unknown key or area. Threshold checks such as "&gt; 4000" in
        /// IslemeVeSatis are therefore simply false for stock that was never touched.
        /// </summary>
        public decimal StokAl(string anahtar, long alanId) =>
            Stok.TryGetValue(anahtar, out Dictionary<long, decimal>? a) && a.TryGetValue(alanId, out decimal kg)
                ? kg
                : 0;

        /// <summary>
        /// Maps partner keys such as "gebze" or "kagit" to cari record ids. Filled by Cariler;
        /// Sozlesmeler, the vehicle setup and every weighing index it directly, so a key missing
        /// here throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, long> Cari { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps vehicle keys "kanca", "adr", "pres" and "yildiz" to vehicle ids, filled in
        /// AraclarVeBelgeler.
        /// </summary>
        public Dictionary<string, long> Arac { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps area codes such as "A1" and "C1" to storage-area ids, filled by the area loop in
        /// Yukle before any stock is written.
        /// </summary>
        public Dictionary<string, long> Alan { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps product codes such as "OKB" and "HDPE" to product ids. It must be filled before
        /// Sozlesmeler, whose sales rows look products up by code.
        /// </summary>
        public Dictionary<string, long> Urun { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>Bugüne göre gün farkıyla tarih.</summary>
    private static string Gun(int fark) => Saat.Bugun.AddDays(fark).ToString("yyyy-MM-dd", Inv);

    /// <summary>Zamana saniye ekler.</summary>
    private static string ZamanEkle(string zaman, long saniye) =>
        DateTime.ParseExact(zaman, "yyyy-MM-dd HH:mm:ss", Inv).AddSeconds(saniye).ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// Entry point. The calls must keep this order, because each step indexes maps or ids that an
    /// earlier step filled.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Demo.Tohum gets the fixed value 42 before any other Demo helper runs. Every later
        // Demo.Sayi, Demo.Sec, Demo.Vkn, Demo.Tckn and Demo.Iban call in the run comes after it.
        Demo.Tohum(42);
        // The catalog has to be present before the first Durum.Kod call, because Kod throws when
        // AtikIdBul finds nothing.
        Atd.KatalogYukle(app);
        // Stored as an application setting rather than as a record.
        app.AyarYaz("firma_adi", "Körfez Döngü Geri Kazanım ve Atık Yönetimi A.Ş.");

        // ---------------- Kullanıcılar ----------------
        var u = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            ["kantar"]    = app.KullaniciOlustur("Murat Kaya", "kantar@demo.local", "Demo1234", "kantar", "0532 412 10 01"),
            ["saha"]      = app.KullaniciOlustur("Serkan Aydın", "saha@demo.local", "Demo1234", "saha", "0533 218 44 02"),
            ["cevre"]     = app.KullaniciOlustur("Elif Demir", "cevre@demo.local", "Demo1234", "cevre", "0535 640 71 03"),
            ["lojistik"]  = app.KullaniciOlustur("Hakan Yıldırım", "lojistik@demo.local", "Demo1234", "lojistik", "0542 377 15 04"),
            ["sofor"]     = app.KullaniciOlustur("Ali Çelik", "sofor@demo.local", "Demo1234", "sofor", "0544 905 26 05"),
            ["sofor2"]    = app.KullaniciOlustur("Recep Öztürk", "sofor2@demo.local", "Demo1234", "sofor", "0505 118 39 06"),
            ["muhasebe"]  = app.KullaniciOlustur("Zeynep Arslan", "muhasebe@demo.local", "Demo1234", "muhasebe", "0530 726 52 07"),
            ["portal"]    = app.KullaniciOlustur("Burak Şahin", "portal@demo.local", "Demo1234", "portal", "0532 884 63 08"),
        };
        // Durum is created only after the users exist, since its U map is required at
        // construction.
        var d = new Durum { App = app, U = u };

        // ------------------ Atık kodu ayarları ------------------
        app.Kaydet("atik_kodu", new Kayit { ["azami_bekleme_gun"] = 120, ["adr_un_no"] = "UN 3509" },
                   d.Kod("15 01 10*"), null, Sessiz);
        // These calls pass an existing waste-code id as the third argument, so they change catalog
        // rows instead of inserting new ones. The inserts further down pass null there. The
        // hazardous codes get a maximum waiting time in days and a UN number.
        app.Kaydet("atik_kodu", new Kayit { ["azami_bekleme_gun"] = 180, ["adr_un_no"] = "UN 2794" },
                   d.Kod("16 06 01*"), null, Sessiz);
        app.Kaydet("atik_kodu", new Kayit { ["azami_bekleme_gun"] = 180, ["adr_un_no"] = "UN 3082" },
                   d.Kod("13 02 05*"), null, Sessiz);
        // Only these two non-hazardous codes get a maximum loss rate; the values are 6 and 4.
        app.Kaydet("atik_kodu", new Kayit { ["azami_fire_orani"] = 6 }, d.Kod("15 01 06"), null, Sessiz);
        app.Kaydet("atik_kodu", new Kayit { ["azami_fire_orani"] = 4 }, d.Kod("15 01 01"), null, Sessiz);
        // 20 03 01 is switched off with aktif = 0 and is not used anywhere else in the simulation.
        app.Kaydet("atik_kodu", new Kayit { ["aktif"] = 0 }, d.Kod("20 03 01"), null, Sessiz);

        // ------------------ Depo alanları ------------------
        // (kod, ad, tur, kapasite ton, tehlikeli, son yangın kontrolünden bu yana gün)
        foreach ((string kod, string ad, string tur, int kapasiteTon, int tehlikeli, int yanginGun) in new[]
        {
            ("A1", "Kabul sahası — karışık ambalaj", "acik_saha", 25, 0, 40),
            ("A2", "Kağıt-karton kabul bölmesi", "kapali_depo", 40, 0, 75),
            ("B1", "Balya stok alanı", "balya_stok_alani", 40, 0, 90),
            ("C1", "Tehlikeli atık deposu", "tehlikeli_atik_deposu", 40, 1, 9),
            ("T1", "Atık yağ tankı (30 m³)", "tank", 26, 1, 120),
            ("D1", "Kalıntı konteyner alanı (19 12 12)", "konteyner_alani", 12, 0, 55),
            ("E1", "Hurda metal sahası", "acik_saha", 40, 0, 100),
            ("P1", "Plastik kabul ve granül alanı", "kapali_depo", 30, 0, 66),
        })
            d.Alan[kod] = app.Kaydet("depo_alani", new Kayit
            {
                ["kod"] = kod, ["ad"] = ad, ["tur"] = tur, ["kapasite_ton"] = kapasiteTon,
                ["tehlikeli_uygun"] = tehlikeli, ["sizinti_onlemi_var"] = tehlikeli,
                ["yangin_kontrol_tarihi"] = Gun(-yanginGun), ["aktif"] = 1,
            }, null, null, Sessiz);

        // ------------------ Çıkış ürünleri ------------------
        foreach ((string kod, string ad, string statu, string? atikKod, string grup, int ortBalya, int satis) in new[]
        {
            ("OKB", "Oluklu karton balya", "atik_olarak_satilir", "19 12 01", "kagit", 480, 5200),
            ("KKB", "Karışık kağıt balya", "atik_olarak_satilir", "19 12 01", "kagit", 450, 3900),
            ("PET", "PET şişe balya", "atik_olarak_satilir", "19 12 04", "plastik", 320, 9500),
            ("LDPE", "LDPE streç film balya", "atik_olarak_satilir", "19 12 04", "plastik", 380, 7800),
            ("HDPE", "HDPE kırma (yıkanmış)", "atik_sonu_urun", null, "plastik", 0, 18500),
            ("DMR", "Demir-çelik hurda (DKP)", "atik_olarak_satilir", "19 12 02", "metal", 0, 8500),
            ("ALU", "Alüminyum hurda", "atik_olarak_satilir", "19 12 03", "metal", 0, 52000),
        })
            d.Urun[kod] = app.Kaydet("urun", new Kayit
            {
                ["urun_kodu"] = kod, ["ad"] = ad, ["statu"] = statu,
                ["cikis_atik_kodu_id"] = atikKod != null ? d.Kod(atikKod) : null, ["grup"] = grup,
                ["ortalama_balya_kg"] = ortBalya != 0 ? ortBalya : null, ["liste_satis_fiyati"] = satis,
                ["aktif"] = 1,
            }, null, null, Sessiz);

        // ------------------ Cariler + sözleşmeler ------------------
        Cariler(app, d);
        // Contracts index both d.Cari and d.Urun, so they must follow Cariler and the product
        // loop.
        Sozlesmeler(app, d);
        // The vehicle setup needs d.Cari["tasiyici"] for the carrier-owned truck and d.U for
        // driver documents.
        AraclarVeBelgeler(app, d);

        // ------------------ Açılış stoğu ------------------
        var acilis = new[]
        {
            ("15 01 10*", "C1", 4800, -100), ("16 06 01*", "C1", 900, -190),
            ("13 02 05*", "T1", 2500, -95), ("19 12 12", "D1", 1800, -90),
            ("15 01 06", "A1", 3500, -80),
        };
        // Each opening row becomes an "acilis" stock movement dated gun days back at 08:00. The
        // earliest is 190 days back, well before the simulation window starts.
        foreach ((string kod, string alan, int kg, int gun) in acilis)
        {
            // The movement is saved with area and kg only. Durum is not touched here; the loop
            // below does that.
            app.Kaydet("stok_hareket", new Kayit
            {
                ["tarih"] = Gun(gun) + " 08:00:00", ["kaynak_tur"] = "acilis", ["kaynak_belge_no"] = "AÇILIŞ",
                ["atik_kodu_id"] = d.Kod(kod), ["depo_alani_id"] = d.Alan[alan], ["giris_kg"] = kg,
                ["aciklama"] = "Açılış sayımı",
            }, null, null, Sessiz);
        }
        // A second pass over the same array mirrors the opening quantities into Durum under "a" +
        // waste id. Because both loops read acilis, a row added there reaches both the database
        // and the mirror; for example, C1 starts with 4800 kg of 15 01 10* and 900 kg of 16 06
        // 01*.
        foreach ((string kod, string alan, int kg, int gun) in acilis)
            d.Ekle("a" + d.Kod(kod), d.Alan[alan], kg);

        // ------------------ 75 günlük günlük akış ------------------
        Benzetim(app, d);
    }

    // =================================================================
    //  Cariler ve sözleşmeler
    // =================================================================
    private static void Cariler(Uygulama app, Durum d)
    {
        // A local helper that fills il, aktif and odeme_vadesi_gun only when the entry does not
        // already set them. Entries that give their own values, such as a 0-day payment term or
        // another province, keep them.
        void Ekle(string anahtar, Kayit v)
        {
            if (!v.ContainsKey("il")) v["il"] = "Kocaeli";
            if (!v.ContainsKey("aktif")) v["aktif"] = 1;
            if (!v.ContainsKey("odeme_vadesi_gun")) v["odeme_vadesi_gun"] = 30;
            // The returned id is stored under the short key, which is the only way later code
            // refers to partners.
            d.Cari[anahtar] = app.Kaydet("cari", v, null, null, Sessiz);
        }

        // Counterparty data; Demo.Vkn supplies each tax number at run time instead of a fixed
        // value.
        Ekle("belediye", new Kayit
        {
            ["unvan"] = "Dilovası Belediyesi Temizlik İşleri Müdürlüğü", ["kisa_ad"] = "Dilovası Bld.",
            ["tur"] = "belediye", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Gebze", ["ilce"] = "Dilovası",
            ["yetkili"] = "Kemal Başaran", ["telefon"] = "0262 754 10 20",
            ["eposta"] = "temizlik@ornek-belediye.local", ["adres"] = "Orhangazi Mah. Belediye Cad. No:1",
            ["kdv_durumu"] = "normal",
        });
        // This partner is linked to the "portal" user through d.U, so users must exist before
        // Cariler runs. It is also the only partner whose pickups appear twice in Benzetim, as a
        // plastics source and a hazardous source.
        Ekle("gebze", new Kayit
        {
            ["unvan"] = "Gebze Otomotiv Yan Sanayi A.Ş.", ["kisa_ad"] = "Gebze Otomotiv", ["tur"] = "atik_ureticisi",
            ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Gebze", ["ilce"] = "Gebze",
            ["ecbs_tesis_kodu"] = "TS-41-0084512", ["yetkili"] = "Burak Şahin (çevre sorumlusu)",
            ["telefon"] = "0532 884 63 08", ["eposta"] = "cevre@gebzeotomotiv.local",
            ["adres"] = "GOSB 1600. Sok. No:14", ["portal_kullanici_id"] = d.U["portal"], ["risk_limiti"] = 150000,
        });
        // Hazardous-packaging producer. Its third and fifth e-UATF records get fixed deviations in
        // Bugun.
        Ekle("boya", new Kayit
        {
            ["unvan"] = "Dilovası Boya ve Kimya San. A.Ş.", ["kisa_ad"] = "Dilovası Boya", ["tur"] = "atik_ureticisi",
            ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Gebze", ["ilce"] = "Dilovası",
            ["ecbs_tesis_kodu"] = "TS-41-0091277", ["yetkili"] = "Gülay Erdem", ["telefon"] = "0533 541 22 71",
            ["adres"] = "Dilovası OSB 2. Kısım D2005 Sok. No:7", ["risk_limiti"] = 100000,
        });
        Ekle("matbaa", new Kayit
        {
            ["unvan"] = "Körfez Ambalaj ve Matbaa Ltd. Şti.", ["kisa_ad"] = "Körfez Ambalaj", ["tur"] = "atik_ureticisi",
            ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "İlyasbey", ["ilce"] = "Körfez",
            ["telefon"] = "0262 528 90 14", ["adres"] = "Yavuz Sultan Selim Mah. Sanayi Cad. No:41",
        });
        Ekle("cayirova", new Kayit
        {
            ["unvan"] = "Çayırova Plastik Enjeksiyon San. Tic. A.Ş.", ["kisa_ad"] = "Çayırova Plastik",
            ["tur"] = "atik_ureticisi", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Gebze", ["ilce"] = "Çayırova",
            ["telefon"] = "0535 302 18 66", ["adres"] = "Akse Mah. Fatih Cad. No:22",
        });
        Ekle("darica", new Kayit
        {
            ["unvan"] = "Darıca Gıda Üretim A.Ş.", ["kisa_ad"] = "Darıca Gıda", ["tur"] = "atik_ureticisi",
            ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Gebze", ["ilce"] = "Darıca",
            ["telefon"] = "0542 610 45 90", ["adres"] = "Osmangazi Mah. İstasyon Cad. No:118",
        });
        Ekle("servis", new Kayit
        {
            ["unvan"] = "Tuzla Oto Servis ve Yedek Parça Ltd. Şti.", ["kisa_ad"] = "Tuzla Oto",
            ["tur"] = "atik_ureticisi", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Tuzla", ["il"] = "İstanbul",
            ["ilce"] = "Tuzla", ["telefon"] = "0216 493 22 10", ["adres"] = "Aydınlı Mah. Oto Sanayi Sitesi 4. Blok No:12",
        });
        // Registered collector: uses Demo.Tckn instead of Demo.Vkn, carries an IBAN, and overrides
        // the default 30-day term with 0.
        Ekle("toplayici", new Kayit
        {
            ["unvan"] = "Hasan Kurt (kayıtlı toplayıcı)", ["tur"] = "kayitli_toplayici",
            ["vkn_tckn"] = Demo.Tckn(), ["belediye_kayit_no"] = "DLV-TOP-0142", ["ilce"] = "Dilovası",
            ["telefon"] = "0545 218 77 42", ["iban"] = Demo.Iban(), ["odeme_vadesi_gun"] = 0,
        });
        // Individual supplier with a 0-day term. CariHareketler settles its negative balance with
        // a gider_pusulasi entry rather than a transfer.
        Ekle("bireysel", new Kayit
        {
            ["unvan"] = "Mehmet Arslan", ["tur"] = "bireysel", ["vkn_tckn"] = Demo.Tckn(),
            ["ilce"] = "Gebze", ["telefon"] = "0507 331 90 25", ["odeme_vadesi_gun"] = 0,
        });
        // The tur field can hold several roles as a comma-separated list, as for the buyers and
        // the energy recovery plant below.
        Ekle("kagit", new Kayit
        {
            ["unvan"] = "Marmara Kağıt ve Karton San. A.Ş.", ["kisa_ad"] = "Marmara Kağıt",
            ["tur"] = "alici,geri_kazanim_tesisi", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "İzmit",
            ["ilce"] = "Kartepe", ["cevre_izin_lisans_no"] = "ÇİL-41-2021-0044",
            ["telefon"] = "0262 371 50 50", ["kdv_durumu"] = "tevkifatli", ["odeme_vadesi_gun"] = 45,
        });
        Ekle("granul", new Kayit
        {
            ["unvan"] = "Anadolu Granül Plastik San. Ltd. Şti.", ["kisa_ad"] = "Anadolu Granül",
            ["tur"] = "alici,geri_kazanim_tesisi", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Sakarya",
            ["il"] = "Sakarya", ["ilce"] = "Hendek", ["cevre_izin_lisans_no"] = "ÇİL-54-2022-0108",
            ["telefon"] = "0264 614 32 00", ["odeme_vadesi_gun"] = 30,
        });
        Ekle("hurda", new Kayit
        {
            ["unvan"] = "Ereğli Hurda Metal Tic. A.Ş.", ["kisa_ad"] = "Ereğli Hurda", ["tur"] = "alici",
            ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Ereğli", ["il"] = "Zonguldak", ["ilce"] = "Ereğli",
            ["telefon"] = "0372 323 18 18", ["kdv_durumu"] = "istisna_17_4_g", ["odeme_vadesi_gun"] = 15,
        });
        // Buyer of waste oil; IslemeVeSatis ships 80% of the tank stock to this partner.
        Ekle("rejenerasyon", new Kayit
        {
            ["unvan"] = "Marmara Rejenerasyon ve Akü Geri Kazanım A.Ş.", ["kisa_ad"] = "Marmara Rejenerasyon",
            ["tur"] = "alici,geri_kazanim_tesisi", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Çorlu",
            ["il"] = "Tekirdağ", ["ilce"] = "Çorlu", ["cevre_izin_lisans_no"] = "ÇİL-59-2020-0031",
            ["telefon"] = "0282 684 40 40",
        });
        // Receives both processing residue (19 12 12) and contaminated drums (15 01 10*), matching
        // its two gonderim_bedeli_ton contract rows.
        Ekle("enerji", new Kayit
        {
            ["unvan"] = "Kocaeli Enerji Geri Kazanım Tesisi A.Ş.", ["kisa_ad"] = "Kocaeli Enerji",
            ["tur"] = "bertaraf_tesisi,geri_kazanim_tesisi", ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "İzmit",
            ["ilce"] = "İzmit", ["cevre_izin_lisans_no"] = "ÇİL-41-2019-0012", ["telefon"] = "0262 225 60 60",
        });
        // Referenced by the "yildiz" vehicle in AraclarVeBelgeler through its tasiyici key.
        Ekle("tasiyici", new Kayit
        {
            ["unvan"] = "Yıldız Atık Taşımacılık Ltd. Şti.", ["kisa_ad"] = "Yıldız Lojistik", ["tur"] = "tasiyici",
            ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Gebze", ["ilce"] = "Gebze",
            ["telefon"] = "0532 700 41 41",
        });
    }

    /// <summary>Fiyatlandırma modelleriyle sözleşme/tarife satırları.</summary>
    private static void Sozlesmeler(Uygulama app, Durum d)
    {
        // All contracts start 400 days back, before the earliest opening-stock movement (190 days)
        // and the 75-day simulation, so every simulated transaction falls inside an active
        // contract.
        var tarih0 = Gun(-400);
        // Tuple fields are: partner key, price type, waste code or null, product code or null,
        // unit price, kesinti_orani or null, and end date or null. Only the two "belediye" rows
        // get an end date, 20 days ahead. Sales rows identify a product, except the waste-oil row,
        // which uses a waste code.
        var liste = new[]
        {
            ("belediye", "alis_ton", "15 01 06", null as string, 350, (int?)8, Gun(20)),
            ("belediye", "alis_ton", "20 01 01", null, 900, 6, Gun(20)),
            ("gebze", "alis_ton", "15 01 02", null, 4200, 3, null),
            ("gebze", "kabul_hizmet_ton", "15 01 10*", null, 4500, 0, null),
            ("gebze", "sefer_ucreti", null, null, 1800, null, null),
            ("boya", "kabul_hizmet_ton", "15 01 10*", null, 5200, 0, null),
            ("boya", "sefer_ucreti", null, null, 2500, null, null),
            ("matbaa", "alis_ton", "15 01 01", null, 3100, 2, null),
            ("cayirova", "alis_ton", "15 01 02", null, 4500, 2, null),
            ("darica", "alis_ton", "15 01 01", null, 2400, 5, null),
            ("darica", "alis_ton", "15 01 02", null, 3800, 4, null),
            ("servis", "alis_ton", "13 02 05*", null, 900, 0, null),
            ("servis", "alis_ton", "16 06 01*", null, 17500, 0, null),
            ("servis", "sefer_ucreti", null, null, 1500, null, null),
            ("toplayici", "alis_ton", "15 01 01", null, 2900, 6, null),
            ("toplayici", "alis_ton", "15 01 04", null, 6500, 3, null),
            ("bireysel", "alis_ton", "15 01 04", null, 6000, 4, null),
            ("kagit", "satis_ton", null, "OKB", 5200, null, null),
            ("kagit", "satis_ton", null, "KKB", 3900, null, null),
            ("granul", "satis_ton", null, "PET", 9500, null, null),
            ("granul", "satis_ton", null, "LDPE", 7800, null, null),
            ("granul", "satis_ton", null, "HDPE", 18500, null, null),
            ("hurda", "satis_ton", null, "DMR", 8500, null, null),
            ("hurda", "satis_ton", null, "ALU", 52000, null, null),
            ("rejenerasyon", "satis_ton", "13 02 05*", null, 1500, null, null),
            ("enerji", "gonderim_bedeli_ton", "19 12 12", null, 1450, null, null),
            ("enerji", "gonderim_bedeli_ton", "15 01 10*", null, 3200, null, null),
        };
        // Each tuple becomes one contract. Null waste or product codes are saved as null ids
        // instead of being looked up.
        foreach ((string cari, string fiyatTipi, string? atikKod, string? urunKod, int fiyat,
                  int? kesinti, string? bitis) in liste)
        {
            // Only sefer_ucreti rows get a description; all other types get a null aciklama.
            app.Kaydet("sozlesme", new Kayit
            {
                ["cari_id"] = d.Cari[cari], ["fiyat_tipi"] = fiyatTipi,
                ["atik_kodu_id"] = atikKod != null ? d.Kod(atikKod) : null,
                ["urun_id"] = urunKod != null ? d.Urun[urunKod] : null, ["birim_fiyat"] = fiyat,
                ["kesinti_orani"] = kesinti, ["baslangic"] = tarih0, ["bitis"] = bitis, ["aktif"] = 1,
                ["aciklama"] = fiyatTipi == "sefer_ucreti" ? "Konteyner / araçla atık alımı, sefer başı" : null,
            }, null, null, Sessiz);
        }
    }

    /// <summary>Araçlar ile tesis, araç ve sürücü belgeleri.</summary>
    private static void AraclarVeBelgeler(Uygulama app, Durum d)
    {
        // Local helper for vehicles. darT is a day offset for the last tare date, and null leaves
        // it empty; the carrier-owned truck gets neither a fixed tare nor a tare date.
        void Ekle(string k, string plaka, string tur, string mulkiyet, int kap, int? dara, int? darT,
                  (string lisans, int adr, string? tasiyici) ek)
        {
            d.Arac[k] = app.Kaydet("arac", new Kayit
            {
                ["plaka"] = plaka, ["arac_turu"] = tur, ["mulkiyet"] = mulkiyet,
                ["tasiyici_cari_id"] = ek.tasiyici != null ? d.Cari[ek.tasiyici] : null, ["kapasite_kg"] = kap,
                ["sabit_dara_kg"] = dara, ["son_dara_tarihi"] = darT.HasValue ? Gun(darT.Value) : null,
                ["lisans_turu"] = ek.lisans, ["adr_uygun"] = ek.adr, ["aktif"] = 1,
            }, null, null, Sessiz);
        }
        // The 11850 kg fixed tare here is the same value Benzetim puts in ek["dara"] when this
        // container truck weighs on fixed tare.
        Ekle("kanca", "41 KDG 118", "kanca_konteyner", "ozmal", 12000, 11850, -20, ("tehlikesiz", 0, null));
        // The only ADR-capable vehicle, licensed for both hazardous and non-hazardous loads. Every
        // hazardous pickup in Benzetim uses it.
        Ekle("adr", "41 KDG 210", "kamyon", "ozmal", 9000, 8420, -40, ("her_ikisi", 1, null));
        // The press vehicle is registered but never used by the simulation, which only assigns
        // "kanca" and "adr".
        Ekle("pres", "41 KDG 305", "pres_kasa", "ozmal", 7000, 9600, -130, ("tehlikesiz", 0, null));
        // Carrier-owned truck: tasiyici_cari_id is filled from d.Cari["tasiyici"], while
        // sabit_dara_kg and son_dara_tarihi stay null.
        Ekle("yildiz", "34 YLD 4471", "cekici_dorse", "tasiyici_firma", 24000, null, null, ("tehlikesiz", 0, "tasiyici"));

        // Tesisin çevre izni ve lisans kapsamı
        var rota = new List<Kayit>();
        // Each tuple is one permit scope row: waste code, operation code, activity, yearly
        // capacity in tons and instant storage in tons. A code can appear more than once with
        // different operations, such as 15 01 02 under R12 and R3. The rows are collected in rota
        // and saved as line items of the permit document.
        foreach ((string kod, string islem, string faaliyet, int kapasite, int anlik) in new[]
        {
            ("15 01 01", "R12", "toplama_ayirma", 6000, 300), ("15 01 02", "R12", "toplama_ayirma", 2500, 150),
            ("15 01 02", "R3", "geri_kazanim", 800, 50), ("15 01 04", "R12", "toplama_ayirma", 29, 20),
            ("15 01 06", "R12", "toplama_ayirma", 4000, 400), ("15 01 07", "R12", "toplama_ayirma", 600, 60),
            ("20 01 01", "R12", "toplama_ayirma", 1500, 100), ("15 01 10*", "R12", "on_islem", 250, 40),
            ("15 01 10*", "R13", "ara_depolama", 100, 20), ("12 01 01", "R12", "toplama_ayirma", 500, 50),
            ("13 02 05*", "R13", "ara_depolama", 150, 26), ("16 06 01*", "R13", "ara_depolama", 60, 15),
        })
            rota.Add(new Kayit
            {
                ["atik_kodu_id"] = d.Kod(kod), ["islem_kodu"] = islem, ["faaliyet"] = faaliyet,
                ["yillik_kapasite_ton"] = kapasite, ["anlik_depolama_ton"] = anlik,
            });
        // The permit is saved with rota as its item list. 08 01 11* is not among its rows, and
        // Bugun's rejected weighing cites that code as outside the licence scope.
        app.Kaydet("belge", new Kayit
        {
            ["tur"] = "cevre_izin_lisans", ["belge_no"] = "ÇİL-41-2024-0187",
            ["veren_kurum"] = "Kocaeli Çevre, Şehircilik ve İklim Değişikliği İl Müdürlüğü",
            ["sahip_turu"] = "tesis", ["baslangic"] = Gun(-720), ["bitis"] = Gun(1100),
            ["aciklama"] = "Tehlikesiz atık toplama-ayırma (R12), plastik geri kazanım (R3) ve tehlikeli atık ara depolama (R13).",
        }, null, rota, Sessiz);
        // Tesis belgeleri
        Belge("kantar_muayene", "KM-2025-1184", "Dilovası Ölçü Ayar Kontrol", -340, 25);
        // Belge takes start and end as day offsets from today. This protocol runs from 160 days
        // ago to 205 days ahead and passes an extra description through ek.
        Belge("belediye_protokolu", "DB-PROT-2025/07", "Dilovası Belediyesi", -160, 205,
              new Kayit { ["aciklama"] = "Ambalaj atığı toplama ve ayırma sözleşmesi" });
        Belge("tmgd_sozlesme", "TMGD-2025-552", "Ege TMGD Danışmanlık", -320, 45);
        // The end offset is -5, so this measurement report is already expired when the demo loads.
        Belge("olcum_raporu", "EMS-2024-0311", "Akredite ölçüm laboratuvarı", -370, -5,
              new Kayit { ["aciklama"] = "Toz emisyon ölçümü — yenileme randevusu alınacak" });
        Belge("mali_sorumluluk_sigortasi", "TMS-990142", "Anadolu Sigorta", -200, 165);
        // Araç belgeleri
        Arac("adr", "arac_atik_tasima_lisansi", "ATL-41-0219", "Kocaeli İl Müdürlüğü", 300);
        // Every vehicle document starts 300 days back; only the end offset varies. This ADR
        // certificate ends 40 days ahead.
        Arac("adr", "adr_uygunluk", "ADR-41-2025-0817", "Akredite muayene kuruluşu", 40);
        Arac("adr", "mali_sorumluluk_sigortasi", "TMZ-554120", "Anadolu Sigorta", 120);
        Arac("adr", "trafik_sigortasi", "TRF-771230", "Ray Sigorta", 150);
        Arac("adr", "arac_muayene", "MUA-41KDG210", "TÜVTÜRK", 200);
        Arac("kanca", "arac_atik_tasima_lisansi", "ATL-41-0188", "Kocaeli İl Müdürlüğü", 250);
        Arac("kanca", "trafik_sigortasi", "TRF-771231", "Ray Sigorta", 90);
        // This inspection ends 30 days ahead, the nearest vehicle expiry in the list.
        Arac("kanca", "arac_muayene", "MUA-41KDG118", "TÜVTÜRK", 30);
        // Sürücü belgeleri
        Surucu("sofor", "src5", "SRC5-41-118220", 400);
        // Driver documents start 700 days back. This one ends 20 days ahead, sooner than any other
        // driver document.
        Surucu("sofor", "psikoteknik", "PSK-2023-4481", 20);
        Surucu("sofor", "adr_surucu", "ADR-S-0091822", 500);
        Surucu("sofor2", "src5", "SRC5-41-207731", 300);
        Surucu("sofor2", "psikoteknik", "PSK-2024-1102", 600);

        // A local function declared after its first calls, which C# allows. ek is modified in
        // place and saved. sahip_turu defaults to "tesis" only when the Arac or Surucu wrappers
        // have not already set it.
        void Belge(string tur, string no, string kurum, int basGun, int bitGun, Kayit? ek = null)
        {
            Kayit v = ek ?? new Kayit();
            v["tur"] = tur; v["belge_no"] = no; v["veren_kurum"] = kurum;
            v["baslangic"] = Gun(basGun); v["bitis"] = Gun(bitGun);
            if (!v.ContainsKey("sahip_turu")) v["sahip_turu"] = "tesis";
            app.Kaydet("belge", v, null, null, Sessiz);
        }
        // Vehicle documents always start 300 days back and link the vehicle through arac_id. A
        // vehicle key missing from d.Arac throws here.
        void Arac(string k, string tur, string no, string kurum, int bitGun) =>
            Belge(tur, no, kurum, -300, bitGun, new Kayit { ["sahip_turu"] = "arac", ["arac_id"] = d.Arac[k] });
        // The issuing body depends only on whether the type is "psikoteknik". The driver is linked
        // through the user id in d.U.
        void Surucu(string k, string tur, string no, int bitGun) =>
            Belge(tur, no, tur == "psikoteknik" ? "Yetkili psikoteknik merkezi" : "Ulaştırma ve Altyapı Bakanlığı",
                  -700, bitGun, new Kayit { ["sahip_turu"] = "surucu", ["surucu_id"] = d.U[k] });
    }

    // =================================================================
    //  Tartım / e-UATF / parti / satış yardımcıları
    // =================================================================

    private sealed record KalemTanim(string Kod, string Alan, int? Pay = null);
    /// <summary>
    /// Describes one recurring inbound source. Min and Max bound the net kg drawn per visit. Her
    /// and Ofset schedule it on working days where gun % Her == Ofset. Plakalar supplies plates
    /// when Arac is null; a non-null Arac key makes the visit a vehicle pickup, which also creates
    /// a trip.
    /// </summary>
    private sealed record Kaynak(string Cari, KalemTanim[] Kalemler, int Min, int Max, int Her, int Ofset,
                                 string[] Plakalar, string? Arac = null);

    /// <summary>Kopyalanan kayda ek alanları yazar.</summary>
    private static Kayit Birlesik(Kayit? ek, Kayit v)
    {
        // v is copied, so the caller's record is not changed. Fields from ek are then written over
        // the copy, so values in ek always win over the defaults built in v.
        Kayit sonuc = v.Kopya();
        // With a null ek, the result is just the copy of v.
        if (ek != null)
            foreach (var alan in ek) sonuc[alan.Key] = alan.Value;
        return sonuc;
    }

    /// <summary>Tartımı kaydeder; tamamlandıysa kalemleri anlık stoka yansıtır.</summary>
    private static long Tartim(Durum d, Kayit v, List<Kayit> kalemler)
    {
        // Operator and weighing source are defaulted only when missing. A manual-entry value that
        // Benzetim put in ek (after Birlesik) survives.
        if (!v.ContainsKey("operator_id")) v["operator_id"] = d.U["kantar"];
        if (!v.ContainsKey("tartim_kaynagi")) v["tartim_kaynagi"] = "indikator";
        // The item list goes in as the record's line items; the returned id is the weighing's id.
        long id = d.App.Kaydet("tartim", v, null, kalemler, Sessiz);
        // Only completed weighings touch the mirror, so open or rejected weighings saved directly
        // in Bugun leave Durum unchanged. The items are read back from the application, because
        // kabul_kg and brut_pay_kg are not in the lists this class builds for inbound items.
        // Inbound adds kabul_kg and outbound subtracts brut_pay_kg, per item area.
        if (v.Metin("durum") == "tamamlandi")
            foreach (Kayit k in d.App.Kalemler("tartim", id))
                d.Ekle(StokAnahtari(k["atik_kodu_id"], k["urun_id"]), k.Tam("depo_alani_id"),
                       v.Metin("yon") == "giris" ? k.Ondalik("kabul_kg") : -k.Ondalik("brut_pay_kg"));
        // The id is returned so callers can attach e-UATF records or corrections later.
        return id;
    }

    /// <summary>Giriş tartımı (önce dolu, sonra boş araç).</summary>
    private static long Giris(Durum d, string g, string saat, long cariId, string plaka,
                              List<Kayit> kalemler, long net, Kayit? ek = null)
    {
        // ek may be null; it is replaced so the key checks below work.
        ek ??= new Kayit();
        // A caller-supplied "dara" wins; otherwise the tare comes from Demo.Sayi(7600, 14800).
        long dara = ek.ContainsKey("dara") ? ek.Tam("dara") : Demo.Sayi(7600, 14800);
        // "dara" is removed so it is not merged into the saved weighing as a field.
        ek.Remove("dara");
        // saat must be "HH:mm"; appending ":00" gives the format ZamanEkle parses.
        var ilk = g + " " + saat + ":00";
        // The first weighing is the loaded vehicle, tare plus net. For example, tare 9000 and net
        // 4000 give 13000 kg.
        var veri = new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = cariId, ["plaka"] = plaka,
            ["ilk_tartim_kg"] = dara + net, ["ilk_tartim_zamani"] = ilk, ["durum"] = "tamamlandi",
        };
        // Without the fixed-tare flag, the empty vehicle is weighed 14 to 42 minutes later and the
        // second weight equals the tare. With the flag, only the second time is set, equal to the
        // first, and no second weight is written.
        if (ek.Bos("sabit_dara_kullan"))
        {
            veri["ikinci_tartim_kg"] = dara;
            veri["ikinci_tartim_zamani"] = ZamanEkle(ilk, 60L * Demo.Sayi(14, 42));
        }
        else veri["ikinci_tartim_zamani"] = ilk;
        // ek is merged last, so trip, vehicle, driver, manual-entry and approval fields from
        // Benzetim end up on the weighing.
        return Tartim(d, Birlesik(ek, veri), kalemler);
    }

    /// <summary>Çıkış tartımı (önce boş, sonra dolu araç).</summary>
    private static long Cikis(Durum d, string g, string saat, long cariId, string plaka, List<Kayit> kalemler)
    {
        // Net is the sum of item brut_pay_kg, cast to long. It is computed before the single-item
        // removal below, so that removal does not change it.
        long net = (long)kalemler.Sum(k => k.Ondalik("brut_pay_kg"));
        // The tare for an outbound truck comes from Demo.Sayi(8200, 15500), independent of any
        // vehicle record.
        long dara = Demo.Sayi(8200, 15500);
        var ilk = g + " " + saat + ":00";
        // The item is changed in place in the caller's list, so the list no longer holds the share
        // after this call.
        if (kalemler.Count == 1) kalemler[0].Remove("brut_pay_kg"); // tek kalem: NET tamamen ona aittir
        // Outbound order is reversed relative to Giris: empty first, loaded 25 to 55 minutes
        // later. For example, tare 10000 and net 3000 give 10000 then 13000.
        return Tartim(d, new Kayit
        {
            ["yon"] = "cikis", ["cari_id"] = cariId, ["plaka"] = plaka,
            ["ilk_tartim_kg"] = dara, ["ilk_tartim_zamani"] = ilk,
            ["ikinci_tartim_kg"] = dara + net, ["ikinci_tartim_zamani"] = ZamanEkle(ilk, 60L * Demo.Sayi(25, 55)),
            ["durum"] = "tamamlandi",
        }, kalemler);
    }

    /// <summary>Sefer: km sayacını ilerletir; tesise ulaştıysa km değerleri de yazılır.</summary>
    private static long Sefer(Durum d, string g, string c, string a, string sofor, string atikKod, decimal kg,
                              string durum = "tesise_ulasti", Kayit? ek = null)
    {
        // The trip starts at the stored odometer reading, or 50000 for a vehicle key with no
        // reading.
        long km = d.KmSayac.TryGetValue(a, out long son) ? son : 50000;
        long yol = Demo.Sayi(38, 96);
        // The counter moves past the trip end by an extra 5 to 30 km. With 182400, yol 50 and
        // extra 10, the trip records 182400 to 182450 and the next trip starts at 182460.
        d.KmSayac[a] = km + yol + Demo.Sayi(5, 30);
        // Only arrived or completed trips record km. Planned or en-route trips leave both km
        // fields null, but the counter still advances.
        bool ulasti = durum is "tesise_ulasti" or "tamamlandi";
        // ek is merged over the defaults, so Bugun can override fields such as sira. Packaging
        // follows the same rule as inbound items: 13 02 05* gives "ibc", other starred codes give
        // "varil", and everything else gives "konteyner".
        return d.App.Kaydet("sefer", Birlesik(ek, new Kayit
        {
            ["talep_zamani"] = CY.Veri.Tr.TarihEkle(g, -1, "day") + " " + Demo.Sayi(9, 17).ToString("00", Inv)
                                 + ":" + Demo.Sayi(0, 59).ToString("00", Inv) + ":00",
            ["talep_kanali"] = Demo.Sec(new[] { "telefon", "whatsapp", "eposta", "telefon" }),
            ["cari_id"] = d.Cari[c], ["planlanan_tarih"] = g, ["sira"] = 1, ["islem_turu"] = "alim",
            ["atik_kodu_id"] = atikKod != null ? d.Kod(atikKod) : null, ["tahmini_kg"] = YuzlukYuvarla(kg),
            ["ambalaj_tipi"] = atikKod != null && atikKod.Contains('*') ? (atikKod == "13 02 05*" ? "ibc" : "varil") : "konteyner",
            ["arac_id"] = d.Arac[a], ["sofor_id"] = d.U[sofor], ["durum"] = durum,
            ["km_baslangic"] = ulasti ? km : null, ["km_bitis"] = ulasti ? km + yol : null,
            ["zaman_araligi"] = Demo.Sec(new[] { "08:00-10:00", "10:00-12:00", "13:00-15:00" }),
        }), null, null, Sessiz);
    }

    /// <summary>e-UATF kaydı: beyan, tesis kabulünden küçük bir sapmayla türetilir.</summary>
    private static void Uatf(Durum d, long tartimId, string no, decimal? sapmaVerilen = null, bool onay = true,
                             Kayit? veri = null)
    {
        // Builds the declaration from the first weighing item only; later items of a multi-item
        // weighing are ignored.
        Uygulama app = d.App;
        // The weighing and its first item must exist; the null-forgiving operators assume that.
        Kayit tartim = app.Bul("tartim", tartimId)!;
        Kayit kalem0 = app.Kalemler("tartim", tartimId)[0];
        Kayit atik = app.Bul("atik_kodu", kalem0.Tam("atik_kodu_id"))!;
        Kayit? cari = app.Bul("cari", tartim.Tam("cari_id"));
        // Without a given deviation, Demo.Sayi(-12, 12) / 1000 gives a value within ±0.012.
        decimal sapma = sapmaVerilen ?? (Demo.Sayi(-12, 12) / 1000m);
        decimal kabul = kalem0.Ondalik("kabul_kg");
        // The declared amount is derived backwards from acceptance: kabul / (1 + sapma). For
        // example, 2000 kg with 0.01 gives 1980.198, stored as 1980; with -0.04 it gives 2083.33,
        // stored as 2083, above acceptance.
        decimal beyan = Yuvarla(kabul / (1 + sapma), 0);
        // Volume mode applies only when the waste is measured in litres and has a positive
        // density. In that mode the declared kg are divided by the density and the unit becomes
        // "litre".
        bool hacim = atik.Metin("olcu_birimi") == "litre" && atik.Ondalik("yogunluk_kg_l") > 0;
        // Expects the saved weighing to carry a "tarih" in yyyy-MM-dd form, which ParseExact turns
        // into yyyyMMdd plus "-1730". Any other format throws.
        var aktarmaPartisi = DateTime.ParseExact(tartim.Metin("tarih"), "yyyy-MM-dd", Inv).ToString("yyyyMMdd", Inv) + "-1730";
        // Values in veri override the defaults through Birlesik. The issue time is 90 to 300
        // minutes before the first weighing unless veri replaces it. Without approval,
        // tesis_kabul_kg is null and the status stays at delivery.
        app.Kaydet("uatf_kayit", Birlesik(veri, new Kayit
        {
            ["uatf_no"] = no,
            ["duzenleme_zamani"] = ZamanEkle(tartim.Metin("ilk_tartim_zamani"), -60L * Demo.Sayi(90, 300)),
            ["uretici_cari_id"] = tartim.Tam("cari_id"), ["uretici_vkn"] = cari!["vkn_tckn"],
            ["plaka"] = tartim["plaka"], ["atik_kodu_id"] = atik.Id,
            ["beyan_miktar"] = hacim ? Yuvarla(beyan / atik.Ondalik("yogunluk_kg_l"), 0) : beyan,
            ["birim"] = hacim ? "litre" : "kg", ["tesis_kabul_kg"] = onay ? kabul : null,
            ["motat_durum"] = onay ? "tesis_onayladi" : "teslim_edildi",
            ["kaynak"] = "excel_ice_aktarim", ["ice_aktarma_partisi"] = aktarmaPartisi,
        }), null, null, Sessiz);
    }

    /// <summary>Parti + girdi/çıktı/fire satırları; anlık stok da güncellenir.</summary>
    private static void Parti(Durum d, string g, string hat, string islem,
                              (long kod, long alan, decimal kg) girdi, List<Kayit> cikti, decimal fire, string? fark = null)
    {
        // The input row goes first, then the caller's output rows. A loss row is added only when
        // fire is positive, rounded to whole kg.
        var hareketler = new List<Kayit>
        {
            new() { ["tur"] = "girdi", ["atik_kodu_id"] = girdi.kod, ["depo_alani_id"] = girdi.alan, ["miktar_kg"] = girdi.kg },
        };
        hareketler.AddRange(cikti);
        if (fire > 0)
            hareketler.Add(new Kayit { ["tur"] = "fire_nem", ["miktar_kg"] = Yuvarla(fire, 0), ["aciklama"] = "Nem ve toz kaybı" });
        // Every batch here is saved closed, on the day shift from 08:30 to 16:00, with fark
        // written only when given.
        d.App.Kaydet("isleme_parti", new Kayit
        {
            ["tarih"] = g, ["vardiya"] = "gunduz", ["hat"] = hat, ["islem_kodu"] = islem,
            ["sorumlu_id"] = d.U["saha"], ["baslangic_saat"] = "08:30", ["bitis_saat"] = "16:00",
            ["durum"] = "kapandi", ["fark_aciklamasi"] = fark,
        }, null, hareketler, Sessiz);
        // The mirror loses the input under "a" + input code. Each output is added under its own
        // key and area. Loss is never added anywhere, so stock shrinks by input minus outputs.
        d.Ekle("a" + girdi.kod, girdi.alan, -girdi.kg);
        foreach (Kayit c in cikti)
            d.Ekle(StokAnahtari(c["atik_kodu_id"], c["urun_id"]), c.Tam("depo_alani_id"), c.Ondalik("miktar_kg"));
    }

    /// <summary>
    /// Product output row with kg rounded to whole numbers. balya_adet is null when no bale count
    /// is given.
    /// </summary>
    private static Kayit Uk(Durum d, string k, long alanId, decimal kg, long? balya = null) =>
        new()
        {
            ["tur"] = "urun", ["urun_id"] = d.Urun[k],
            ["depo_alani_id"] = alanId, ["miktar_kg"] = Yuvarla(kg, 0), ["balya_adet"] = balya,
        };

    /// <summary>
    /// The bale count is kg divided by average bale weight, rounded, with a minimum of 1; products
    /// with ort 0 get null. For example, 1122 kg at 480 gives 2.34, so 2 bales; 100 kg gives 0.21,
    /// raised to 1.
    /// </summary>
    private static long? Balya(decimal kg, int ort) =>
        ort > 0 ? Math.Max(1, (long)Yuvarla(kg / ort, 0)) : null;

    /// <summary>
    /// Residue always goes to 19 12 12 in area D1, which is the stock that the residue shipment in
    /// IslemeVeSatis checks.
    /// </summary>
    private static Kayit Kalinti(Durum d, decimal kg) =>
        new() { ["tur"] = "kalinti_atik", ["atik_kodu_id"] = d.Kod("19 12 12"), ["depo_alani_id"] = d.Alan["D1"], ["miktar_kg"] = Yuvarla(kg, 0) };

    /// <summary>e-UATF NO'nun yıl öneki.</summary>
    private static string Yil(string tarih) => tarih[..4];

    // =================================================================
    //  Günlük akış — 75 gün
    // =================================================================
    private static void Benzetim(Uygulama app, Durum d)
    {
        // Two sources can share a partner, such as the two "gebze" and two "servis" entries, and
        // keep separate schedules and counters. The "darica" source splits one delivery into two
        // items with 60/40 shares. Sources with an Arac key leave Plakalar empty.
        var kaynaklar = new[]
        {
            new Kaynak("belediye", new[] { new KalemTanim("15 01 06", "A1") }, 5600, 9400, 3, 0,
                       new[] { "41 DB 001", "41 DB 014", "41 DB 022" }),
            new Kaynak("toplayici", new[] { new KalemTanim("15 01 01", "A2") }, 1800, 3200, 5, 1,
                       new[] { "41 HK 742" }),
            new Kaynak("gebze", new[] { new KalemTanim("15 01 02", "P1") }, 2600, 4400, 8, 2,
                       Array.Empty<string>(), Arac: "kanca"),
            new Kaynak("matbaa", new[] { new KalemTanim("15 01 01", "A2") }, 3000, 5200, 9, 4,
                       new[] { "41 KA 356" }),
            new Kaynak("cayirova", new[] { new KalemTanim("15 01 02", "P1") }, 1500, 2800, 11, 3,
                       new[] { "41 CP 908" }),
            new Kaynak("darica", new[] { new KalemTanim("15 01 01", "A2", 60), new KalemTanim("15 01 02", "P1", 40) },
                       3500, 6000, 10, 6, new[] { "41 DG 112" }),
            new Kaynak("boya", new[] { new KalemTanim("15 01 10*", "C1") }, 1200, 2600, 9, 5, Array.Empty<string>(), Arac: "adr"),
            new Kaynak("gebze", new[] { new KalemTanim("15 01 10*", "C1") }, 800, 1500, 25, 12, Array.Empty<string>(), Arac: "adr"),
            new Kaynak("servis", new[] { new KalemTanim("13 02 05*", "T1") }, 1500, 3000, 15, 7, Array.Empty<string>(), Arac: "adr"),
            new Kaynak("servis", new[] { new KalemTanim("16 06 01*", "C1") }, 600, 1100, 30, 20, Array.Empty<string>(), Arac: "adr"),
            new Kaynak("toplayici", new[] { new KalemTanim("15 01 04", "E1") }, 2700, 3300, 8, 3, new[] { "41 HK 742" }),
            new Kaynak("bireysel", new[] { new KalemTanim("15 01 04", "E1") }, 400, 600, 19, 9, new[] { "41 MA 077" }),
        };

        // Visit count per source index; the special cases below compare against it.
        var gelisler = new Dictionary<int, int>();
        // The counter is incremented before each use, so the first number issued is 4501.
        int uatfNo = 4500;
        // Collects hazardous weighings that got an e-UATF number, with partner key and visit
        // count, so Bugun can write their records after the loop.
        var bugunkular = new List<(long id, string uatf, string cariAnahtar, int gelisSayisi)>();
        (long id, string no)? uatfsiz = null;
        // Starts at -1 so the first working day becomes index 0 after the increment.
        int gun = -1;

        // Covers 76 calendar days from 75 days ago up to today inclusive.
        for (int fark = -75; fark <= 0; fark++)
        {
            string g = Gun(fark);
            if (Tr.IsoGun(Saat.Bugun.AddDays(fark)) == 7) continue; // Pazar yok
            // gun counts only days that were not skipped. All schedules and IslemeVeSatis use this
            // working-day index, not the calendar offset.
            gun++;
            int sira = 8;
            for (int i = 0; i < kaynaklar.Length; i++)
            {
                Kaynak k = kaynaklar[i];
                // For example, "belediye" (Her 3, Ofset 0) arrives on working days 0, 3, 6 and so
                // on. The first "gebze" source (Her 8, Ofset 2) arrives on days 2, 10, 18 and so
                // on.
                if (gun % k.Her != k.Ofset) continue;
                // Today these two partners are skipped because Bugun saves their vehicles as
                // waiting for the second weighing.
                if (fark == 0 && k.Cari is "belediye" or "matbaa") continue;
                // gelisler counts visits per source index rather than per partner, so the two
                // "gebze" and two "servis" sources each keep their own sequence. The special cases
                // further down test these per-source counts.
                gelisler[i] = (gelisler.TryGetValue(i, out int onceki) ? onceki : 0) + 1;
                // This is the value the sayi == 2 and Bugun's visit checks compare against.
                int sayi = gelisler[i];
                // Net kg for the whole visit; multi-item sources record the split only as
                // pay_orani.
                long net = Demo.Sayi(k.Min, k.Max);
                string? arac = k.Arac;
                // Produces "HH:mm" as Giris needs; for example, sira 9 and minute 7 give "09:07".
                string saat = $"{Math.Min(16, sira):00}:{Demo.Sayi(0, 50):00}";
                sira++;
                var kalemler = new List<Kayit>();
                bool tehlikeliKalemVar = false;
                foreach (KalemTanim kal in k.Kalemler)
                {
                    // Packaging is "ibc" for 13 02 05*, "varil" for other starred codes and
                    // "dokme" otherwise.
                    var kalem = new Kayit
                    {
                        ["atik_kodu_id"] = d.Kod(kal.Kod), ["depo_alani_id"] = d.Alan[kal.Alan],
                        ["ambalaj_tipi"] = kal.Kod.Contains('*') ? (kal.Kod == "13 02 05*" ? "ibc" : "varil") : "dokme",
                    };
                    // Only items with a share set (the split delivery) get pay_orani.
                    if (kal.Pay != null) kalem["pay_orani"] = kal.Pay;
                    // A starred code marks hazardous waste. Each such item takes the next e-UATF
                    // number, formatted as year, "-41-" and seven digits; 4501 becomes
                    // "…-41-0004501".
                    if (kal.Kod.Contains('*'))
                    {
                        tehlikeliKalemVar = true;
                        uatfNo++;
                        // The year comes from the date string g, so numbers follow the simulated
                        // day.
                        kalem["uatf_no"] = Yil(g) + "-41-" + uatfNo.ToString("0000000", Inv);
                        // Adet: akü 15 kg, IBC 900 kg, varil 180 kg kabul edilir
                        kalem["adet"] = kal.Kod == "16 06 01*" ? (long)Yuvarla(net / 15m, 0)
                                        : (long)Yuvarla(net / (kal.Kod == "13 02 05*" ? 900m : 180m), 0);
                    }
                    // For example, 1800 kg of 15 01 10* gives 10 drums, and 900 kg of 16 06 01*
                    // gives 60 units.
                    kalemler.Add(kalem);
                }
                // Araçlı alımlar sefer olarak da kaydedilir
                var kayitEk = new Kayit();
                // Vehicle pickups use the plate the application displays for that vehicle. Other
                // pickups pick one of the source's plates, which must then be non-empty.
                string plaka = arac != null ? app.GorunumAdi("arac", d.Arac[arac])! : Demo.Sec(k.Plakalar);
                if (arac != null)
                {
                    // The ADR truck is driven by "sofor" and the container truck by "sofor2"; the
                    // driver name written to the weighing follows the same choice.
                    string sofor = arac == "adr" ? "sofor" : "sofor2";
                    // The trip uses the first item's waste code and the visit's net kg as its
                    // estimate.
                    long seferId = Sefer(d, g, k.Cari, arac, sofor, k.Kalemler[0].Kod, net);
                    kayitEk["sefer_id"] = seferId; kayitEk["arac_id"] = d.Arac[arac]; kayitEk["sofor_adi"] = sofor == "sofor" ? "Ali Çelik" : "Recep Öztürk";
                }
                // Son 20 günde kanca konteynerinde sabit dara kullanılır
                if (k.Cari == "gebze" && arac == "kanca" && fark > -20)
                {
                    // The flag makes Giris skip the second weight, and the 11850 kg tare matches
                    // the fixed tare registered for this vehicle.
                    kayitEk["sabit_dara_kullan"] = 1;
                    kayitEk["dara"] = 11850;
                }
                // Gün -33/-32: indikatör kablosu arızalı — operatör tartım sonucunu elle girdi
                if (fark is -33 or -32)
                {
                    // On these two calendar offsets every weighing of the day is marked as manual
                    // entry with a reason; Tartim keeps these values.
                    kayitEk["tartim_kaynagi"] = "elle";
                    kayitEk["elle_giris_nedeni"] = "İndikatör seri kablosu arızalı, servis bekleniyor";
                }
                // Gebze'nin ikinci tehlikeli atık alımı e-UATF'siz, yönetici onayıyla kabul edilir
                bool gecUatf = k.Cari == "gebze" && k.Kalemler[0].Kod == "15 01 10*" && sayi == 2;
                if (gecUatf)
                {
                    kalemler[0].Remove("uatf_no");
                    kayitEk["yonetici_onayi"] = 1;
                    kayitEk["onay_aciklamasi"] = "Üretici e-UATF'yi araç yola çıktıktan sonra düzenleyecek; mutabakatta takip edilecek";
                }
                // The weighing is completed, so Tartim adds each item's accepted kg to the mirror.
                long tartimId = Giris(d, g, saat, d.Cari[k.Cari], plaka, kalemler, net, kayitEk);
                // Only weighings with a hazardous item take part in e-UATF bookkeeping.
                if (tehlikeliKalemVar)
                {
                    if (gecUatf)
                    {
                        uatfNo++;
                        // A fresh number is drawn after the weighing. It is kept apart so Bugun
                        // can write this record as issued late and not yet approved.
                        uatfsiz = (tartimId, Yil(g) + "-41-" + uatfNo.ToString("0000000", Inv));
                    }
                    else bugunkular.Add((tartimId, (string)kalemler[0]["uatf_no"]!, k.Cari, sayi));
                }
            }
            // Processing and sales run only on past days; today's batch is saved open in Bugun
            // instead.
            if (fark != 0) IslemeVeSatis(app, d, g, fark, gun);
        }
        // Called once after the loop, with the last counter value so later numbers continue the
        // sequence.
        Bugun(app, d, bugunkular, uatfsiz, uatfNo);
    }

    // =================================================================
    //  İşleme partileri + satışlar
    // =================================================================
    private static void IslemeVeSatis(Uygulama app, Durum d, string g, int fark, int i)
    {
        // Sale row helper; Cikis sums brut_pay_kg across these rows to get the truck's net.
        Kayit Satir(string urun, string alan, decimal kg, string ambalaj) => new()
        {
            ["urun_id"] = d.Urun[urun], ["depo_alani_id"] = d.Alan[alan], ["brut_pay_kg"] = kg, ["ambalaj_tipi"] = ambalaj,
        };

        // karışık ambalaj (15 01 06) → balyalanır / kırpıntı / ayrık toz
        if (i % 3 == 2 && d.StokAl($"a{d.Kod("15 01 06")}", d.Alan["A1"]) > 4000)
        {
            // 85% of the mirrored A1 stock goes into the batch; 5000 kg gives 4250. Outputs,
            // residue and loss add up to 99% of it, or 93% on belt-fault days.
            decimal kabul = Yuvarla(d.StokAl($"a{d.Kod("15 01 06")}", d.Alan["A1"]) * 0.85m, 0);
            // Calendar offsets -31 to -29 lower the residue share and add a difference note to the
            // batch.
            bool arizaGunu = fark >= -31 && fark <= -29; // bant arızası günleri
            decimal tozPay = arizaGunu ? 0.20m : 0.26m;
            // Paper, plastics and metals go to B1 or E1 as products, and the residue row goes to
            // D1 through Kalinti.
            Parti(d, g, "ayirma_bandi", "R12", (d.Kod("15 01 06"), d.Alan["A1"], kabul),
                new List<Kayit>
                {
                    Uk(d, "OKB", d.Alan["B1"], kabul * 0.22m, Balya(kabul * 0.22m, 480)),
                    Uk(d, "KKB", d.Alan["B1"], kabul * 0.18m, Balya(kabul * 0.18m, 450)),
                    Uk(d, "PET", d.Alan["B1"], kabul * 0.12m, Balya(kabul * 0.12m, 320)),
                    Uk(d, "LDPE", d.Alan["B1"], kabul * 0.09m, Balya(kabul * 0.09m, 380)),
                    Uk(d, "DMR", d.Alan["E1"], kabul * 0.06m), Uk(d, "ALU", d.Alan["E1"], kabul * 0.015m),
                    Kalinti(d, kabul * tozPay),
                },
                fire: kabul * 0.045m,
                fark: arizaGunu ? "Bant arızası sırasında tartılmadan kalıntı konteynerine aktarılan karışık malzeme; ertesi gün sayımla doğrulandı." : null);
        }
        // karton → pres
        if (i % 4 == 3 && d.StokAl($"a{d.Kod("15 01 01")}", d.Alan["A2"]) > 3000)
        {
            // The press batch uses 85% of A2 cardboard stock. Its outputs, residue and loss come
            // to 99.5% of the input.
            decimal kabul = Yuvarla(d.StokAl($"a{d.Kod("15 01 01")}", d.Alan["A2"]) * 0.85m, 0);
            Parti(d, g, "pres", "R12", (d.Kod("15 01 01"), d.Alan["A2"], kabul),
                new List<Kayit> { Uk(d, "OKB", d.Alan["B1"], kabul * 0.60m, Balya(kabul * 0.60m, 480)), Uk(d, "KKB", d.Alan["B1"], kabul * 0.345m, Balya(kabul * 0.345m, 450)), Kalinti(d, kabul * 0.02m) },
                fire: kabul * 0.03m);
        }
        // granülasyon
        if (i % 7 == 5 && d.StokAl($"a{d.Kod("15 01 02")}", d.Alan["P1"]) > 3000)
        {
            // Granulation uses 80% of P1 plastic stock. HDPE output stays in P1, while LDPE and
            // PET bales go to B1.
            decimal kabul = Yuvarla(d.StokAl($"a{d.Kod("15 01 02")}", d.Alan["P1"]) * 0.80m, 0);
            Parti(d, g, "granul", "R3", (d.Kod("15 01 02"), d.Alan["P1"], kabul),
                new List<Kayit> { Uk(d, "HDPE", d.Alan["P1"], kabul * 0.52m), Uk(d, "LDPE", d.Alan["B1"], kabul * 0.22m, Balya(kabul * 0.22m, 380)), Uk(d, "PET", d.Alan["B1"], kabul * 0.10m, Balya(kabul * 0.10m, 320)), Kalinti(d, kabul * 0.10m) },
                fire: kabul * 0.05m);
        }
        // hurda metal — elle ayırma
        if (i % 10 == 8 && d.StokAl($"a{d.Kod("15 01 04")}", d.Alan["E1"]) > 2500)
        {
            // Manual metal sorting uses 90% of E1 metal packaging. Outputs stay in E1, where the
            // metal sale below reads them.
            decimal kabul = Yuvarla(d.StokAl($"a{d.Kod("15 01 04")}", d.Alan["E1"]) * 0.90m, 0);
            Parti(d, g, "elle_ayirma", "R12", (d.Kod("15 01 04"), d.Alan["E1"], kabul),
                new List<Kayit> { Uk(d, "DMR", d.Alan["E1"], kabul * 0.74m), Uk(d, "ALU", d.Alan["E1"], kabul * 0.19m), Kalinti(d, kabul * 0.04m) },
                fire: kabul * 0.02m);
        }
        // kağıt balyaları kağıt fabrikasına satılır
        if (i % 5 == 4)
        {
            // Each paper product is sold only when B1 holds more than 6000 kg of it, and the sold
            // kg is floored. For example, 7000 kg of OKB gives 5950.
            var cikti = new List<Kayit>();
            foreach ((string k, decimal oran) in new[] { ("OKB", 0.85m), ("KKB", 0.80m) })
            {
                decimal s = d.StokAl($"u{d.Urun[k]}", d.Alan["B1"]);
                if (s > 6000) cikti.Add(Satir(k, "B1", Math.Floor(s * oran), "balya"));
            }
            // A single qualifying product makes Cikis drop its brut_pay_kg after computing net, so
            // the whole net belongs to that row.
            if (cikti.Count > 0) Cikis(d, g, "15:10", d.Cari["kagit"], Demo.Sec(new[] { "41 MK 550", "41 MK 551" }), cikti);
        }
        if (i % 6 == 5)
        {
            // Plastic sales: bales need more than 2500 kg in B1.
            var cikti = new List<Kayit>();
            foreach ((string k, decimal oran) in new[] { ("PET", 0.90m), ("LDPE", 0.85m) })
            {
                decimal s = d.StokAl($"u{d.Urun[k]}", d.Alan["B1"]);
                if (s > 2500) cikti.Add(Satir(k, "B1", Math.Floor(s * oran), "balya"));
            }
            // HDPE is read from P1, not B1, and ships in big bags once above 2000 kg.
            decimal hd = d.StokAl($"u{d.Urun["HDPE"]}", d.Alan["P1"]);
            if (hd > 2000) cikti.Add(Satir("HDPE", "P1", Math.Floor(hd * 0.9m), "big_bag"));
            if (cikti.Count > 0) Cikis(d, g, "14:20", d.Cari["granul"], "54 AGP 120", cikti);
        }
        if (i % 9 == 7)
        {
            // Each metal has its own threshold, 4000 kg for steel and 700 kg for aluminium, and
            // 90% is sold.
            var cikti = new List<Kayit>();
            foreach ((string k, decimal esik, decimal oran) in new[] { ("DMR", 4000m, 0.9m), ("ALU", 700m, 0.9m) })
            {
                decimal s = d.StokAl($"u{d.Urun[k]}", d.Alan["E1"]);
                if (s > esik) cikti.Add(Satir(k, "E1", Math.Floor(s * oran), "dokme"));
            }
            if (cikti.Count > 0) Cikis(d, g, "11:40", d.Cari["hurda"], "67 EHM 704", cikti);
        }
        // kalıntı atık enerji geri kazanım tesisine gider
        if (i % 7 == 6 && d.StokAl($"a{d.Kod("19 12 12")}", d.Alan["D1"]) > 5000)
        {
            // Residue leaves as one container row with 90% of D1 stock, floored, once the stock
            // passes 5000 kg.
            Cikis(d, g, "13:05", d.Cari["enerji"], "41 KEG 31",
                new List<Kayit> { new() { ["atik_kodu_id"] = d.Kod("19 12 12"), ["depo_alani_id"] = d.Alan["D1"], ["brut_pay_kg"] = Math.Floor(d.StokAl($"a{d.Kod("19 12 12")}", d.Alan["D1"]) * 0.9m), ["ambalaj_tipi"] = "konteyner" } });
        }
        // atık yağ rejenerasyon tesisine gider
        if (i % 20 == 18 && d.StokAl($"a{d.Kod("13 02 05*")}", d.Alan["T1"]) > 3000)
        {
            // Waste oil is shipped every 20 working days from offset 18, only when the tank holds
            // more than 3000 kg.
            Cikis(d, g, "10:15", d.Cari["rejenerasyon"], "59 MRA 212",
                new List<Kayit> { new() { ["atik_kodu_id"] = d.Kod("13 02 05*"), ["depo_alani_id"] = d.Alan["T1"], ["brut_pay_kg"] = Math.Floor(d.StokAl($"a{d.Kod("13 02 05*")}", d.Alan["T1"]) * 0.8m), ["ambalaj_tipi"] = "ibc" } });
        }
        // kirlenmiş ambalaj varilleri bertarafa gönderilir
        if (fark == -10)
            Cikis(d, g, "09:30", d.Cari["enerji"], "41 KEG 31",
                new List<Kayit> { new() { ["atik_kodu_id"] = d.Kod("15 01 10*"), ["depo_alani_id"] = d.Alan["C1"], ["brut_pay_kg"] = 3000, ["ambalaj_tipi"] = "varil" } });
    }

    // =================================================================
    //  Bugün: açık durumlar
    // =================================================================
    private static void Bugun(Uygulama app, Durum d, List<(long id, string uatf, string cariAnahtar, int gelisSayisi)> uatfListe,
                              (long id, string no)? uatfsizKayit, int uatfNo)
    {
        // All records below are dated today unless an explicit offset is given.
        string g = Gun(0);
        // İkinci tartımı bekleyen iki araç ve reddedilen bir kabul
        app.Kaydet("tartim", new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = d.Cari["belediye"], ["plaka"] = "41 DB 014",
            ["ilk_tartim_kg"] = 17840, ["ilk_tartim_zamani"] = g + " 08:12:00", ["durum"] = "ilk_tartim_alindi",
            ["operator_id"] = d.U["kantar"], ["tartim_kaynagi"] = "indikator", ["sofor_adi"] = "Yusuf Kılıç",
        }, null, new[] { new Kayit { ["atik_kodu_id"] = d.Kod("15 01 06"), ["depo_alani_id"] = d.Alan["A1"] } }, Sessiz);
        // Waiting for the second weighing, like the one above. Its item has no storage area, and
        // it bypasses Tartim, so Durum is unchanged.
        app.Kaydet("tartim", new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = d.Cari["matbaa"], ["plaka"] = "41 KA 356",
            ["ilk_tartim_kg"] = 13420, ["ilk_tartim_zamani"] = g + " 08:47:00", ["durum"] = "ilk_tartim_alindi",
            ["operator_id"] = d.U["kantar"], ["tartim_kaynagi"] = "indikator", ["sofor_adi"] = "Erkan Polat",
        }, null, new[] { new Kayit { ["atik_kodu_id"] = d.Kod("15 01 01") } }, Sessiz);
        // Saved directly as rejected six days ago with only a first weight. The waste code 08 01
        // 11* is not among the permit rows.
        app.Kaydet("tartim", new Kayit
        {
            ["yon"] = "giris", ["cari_id"] = d.Cari["boya"], ["plaka"] = "41 DBK 66",
            ["ilk_tartim_kg"] = 11260, ["ilk_tartim_zamani"] = Gun(-6) + " 10:05:00", ["durum"] = "reddedildi",
            ["red_nedeni"] = "08 01 11* atık boya lisans kapsamında değil; araç geri gönderildi",
            ["operator_id"] = d.U["kantar"], ["tartim_kaynagi"] = "indikator",
        }, null, new[] { new Kayit { ["atik_kodu_id"] = d.Kod("08 01 11*"), ["ambalaj_tipi"] = "varil", ["adet"] = 12 } }, Sessiz);
        // A normal completed pickup four days back; its 1340 kg enters the mirror through Tartim.
        Giris(d, Gun(-4), "11:25", d.Cari["cayirova"], "41 CP 908",
            new List<Kayit> { new() { ["atik_kodu_id"] = d.Kod("15 01 01"), ["depo_alani_id"] = d.Alan["A2"] } }, 1340);
        // With tare 6120 and net 2460, the first weight is 8580 and the second 6120.
        long d1 = Giris(d, Gun(-2), "15:40", d.Cari["toplayici"], "41 HK 742",
            new List<Kayit> { new() { ["atik_kodu_id"] = d.Kod("15 01 01"), ["depo_alani_id"] = d.Alan["A2"] } }, 2460,
            new Kayit { ["dara"] = 6120 });
        // Accepted kg is read before the correction so the change can be measured afterwards.
        decimal eski = app.Bul("tartim", d1)!.Ondalik("toplam_kabul_kg");
        // Yanlış alınan boş tartım düzeltilir; kabul farkı stoka yansıtılır
        app.Kaydet("tartim", new Kayit
        {
            ["ikinci_tartim_kg"] = 6020,
            ["aciklama"] = "Boş tartım yanlış araçtan alınmış; yönetici düzeltti (6.120 → 6.020 kg).",
        }, d1, null, Sessiz);
        // The first item is read again after the second weight changes to 6020, a tare 100 kg
        // lower.
        Kayit yeni = app.Kalemler("tartim", d1)[0];
        // Only the difference between the two reads of acceptance goes into the mirror, so stock
        // is not counted twice.
        d.Ekle(StokAnahtari(yeni["atik_kodu_id"], null), yeni.Tam("depo_alani_id"), yeni.Ondalik("kabul_kg") - eski);

        // e-UATF kayıtları
        int adet = uatfListe.Count;
        // Every collected hazardous weighing gets a record; partner key and visit count select
        // special cases.
        for (int k = 0; k < uatfListe.Count; k++)
        {
            (long id, string no, string cari, int sayi) = uatfListe[k];
            // null lets Uatf draw a random deviation within ±0.012.
            decimal? sapma = null;
            Kayit? kayitEk = null;
            // A deviation of -0.04 makes the declared amount larger than acceptance; for example,
            // 2000 kg is declared as 2083.
            if (cari == "boya" && sayi == 3) sapma = -0.04m; // beyan tesis kabulünden büyük
            else if (cari == "boya" && sayi == 5) // açıklamayla kapanan fark
            {
                // The deviation comes with a reconciliation status and explanation passed through
                // kayitEk, which Birlesik writes over Uatf's defaults.
                sapma = -0.035m;
                kayitEk = new Kayit { ["mutabakat_durum"] = "aciklamali_kapandi",
                    ["aciklama"] = "Üretici varil darasını beyana eklemiş; MoTAT'ta düzeltme talep edildi, yazı arşivde." };
            }
            // k < adet - 2 approves every record except the last two, which stay at delivery with
            // no facility acceptance.
            Uatf(d, id, no, sapma, k < adet - 2, kayitEk); // son ikisi tesis onayı bekliyor
        }
        // The late-issued record exists only if the Gebze visit 2 case happened within the window.
        if (uatfsizKayit != null)
        {
            Kayit t = app.Bul("tartim", uatfsizKayit.Value.id)!;
            // Unapproved, with the issue time set to the first weighing time, which overrides the
            // earlier time Uatf would compute.
            Uatf(d, uatfsizKayit.Value.id, uatfsizKayit.Value.no, null, false, new Kayit { ["duzenleme_zamani"] = t["ilk_tartim_zamani"]});
        }
        // Yolda olan, henüz tartımı yapılmamış e-UATF
        app.Kaydet("uatf_kayit", new Kayit
        {
            ["uatf_no"] = $"{Saat.Simdi.Year:0000}-41-{++uatfNo:0000000}", ["duzenleme_zamani"] = g + " 07:40:00",
            ["uretici_cari_id"] = d.Cari["boya"], ["uretici_vkn"] = app.Bul("cari", d.Cari["boya"])!["vkn_tckn"],
            ["plaka"] = "41 KDG 210", ["atik_kodu_id"] = d.Kod("15 01 10*"), ["beyan_miktar"] = 1850, ["birim"] = "kg",
            ["motat_durum"] = "yolda", ["kaynak"] = "excel_ice_aktarim",
            ["ice_aktarma_partisi"] = Saat.Simdi.ToString("yyyyMMdd", Inv) + "-0745",
        }, null, null, Sessiz);

        // Bugünkü ve yarınki seferler — karışık durumlar
        Sefer(d, g, "servis", "adr", "sofor", "13 02 05*", 2200, "tesise_ulasti", new Kayit { ["sira"] = 1 });
        // Planned and en-route trips leave km null but still advance the vehicle counters in
        // Durum.
        Sefer(d, g, "boya", "adr", "sofor", "15 01 10*", 1800, "planlandi", new Kayit { ["sira"] = 2 });
        // The container truck gets its own sequence 1 and 2, separate from the ADR truck.
        Sefer(d, g, "darica", "kanca", "sofor2", "15 01 01", 4200, "yolda", new Kayit { ["sira"] = 1 });
        Sefer(d, g, "gebze", "kanca", "sofor2", "15 01 02", 3600, "planlandi", new Kayit { ["sira"] = 2 });
        // A trip planned for tomorrow; its request time comes out today.
        Sefer(d, Gun(1), "gebze", "adr", "sofor", "15 01 10*", 1200, "planlandi", new Kayit { ["sira"] = 1 });
        // Listeye düşen alım talepleri
        foreach ((string c, string kanal, string kod, int kg, string? adres) in new[]
        {
            ("gebze", "portal", "15 01 02", 3000, "Konteyner doldu, salı sabahı alınabilir"),
            ("cayirova", "whatsapp", "15 01 02", 2000, null as string),
            ("matbaa", "telefon", "15 01 01", 4500, "Kırpıntı presi dolu"),
        })
        {
            // Requests without a vehicle, driver or sequence number, planned for tomorrow with
            // status "talep". adres can be null, as in the middle tuple.
            app.Kaydet("sefer", new Kayit
            {
                ["talep_zamani"] = g + " 07:" + Demo.Sayi(10, 55).ToString(Inv) + ":00", ["talep_kanali"] = kanal,
                ["cari_id"] = d.Cari[c], ["islem_turu"] = "alim", ["atik_kodu_id"] = d.Kod(kod), ["tahmini_kg"] = kg,
                ["ambalaj_tipi"] = "konteyner", ["planlanan_tarih"] = Gun(1), ["durum"] = "talep", ["alim_adresi"] = adres,
            }, null, null, Sessiz);
        }
        // A cancelled container drop from 11 days ago, kept so the list shows a cancellation with
        // its reason.
        app.Kaydet("sefer", new Kayit
        {
            ["talep_zamani"] = Gun(-12) + " 09:00:00", ["talep_kanali"] = "telefon", ["cari_id"] = d.Cari["cayirova"],
            ["islem_turu"] = "konteyner_birak", ["planlanan_tarih"] = Gun(-11), ["durum"] = "iptal",
            ["iptal_nedeni"] = "Müşteri talebi erteledi",
        }, null, null, Sessiz);

        // Bugünkü işleme (henüz kapanmadı)
        app.Kaydet("isleme_parti", new Kayit
        {
            ["tarih"] = g, ["vardiya"] = "gunduz", ["hat"] = "ayirma_bandi", ["islem_kodu"] = "R12",
            ["sorumlu_id"] = d.U["saha"], ["baslangic_saat"] = "08:30", ["durum"] = "acik",
            ["aciklama"] = "Vardiya devam ediyor",
        }, null, new[] { new Kayit { ["tur"] = "girdi", ["atik_kodu_id"] = d.Kod("15 01 06"), ["depo_alani_id"] = d.Alan["A1"], ["miktar_kg"] = 2400 } }, Sessiz);
        // Alan transferi: KKB balyaları kapalı bölmeye alınır
        string h = Saat.Simdi.ToString("yyMMdd", Inv);
        // The transfer is written only when the mirror shows at least 1500 kg of this product in
        // B1; Durum itself is not adjusted for the move.
        if (d.StokAl($"u{d.Urun["KKB"]}", d.Alan["B1"]) >= 1500)
            app.Kaydet("stok_hareket", new Kayit
            {
                ["tarih"] = g + " 07:30:00", ["kaynak_tur"] = "alan_transferi", ["kaynak_belge_no"] = $"TR-{h}-01",
                ["urun_id"] = d.Urun["KKB"], ["depo_alani_id"] = d.Alan["B1"], ["hedef_depo_alani_id"] = d.Alan["A2"],
                ["cikis_kg"] = 1500, ["aciklama"] = "Yağmur öncesi kapalı bölmeye alındı",
            }, null, null, Sessiz);

        // Sayım: LDPE balya stoğundan 45 kg düşülür
        if (d.StokAl($"u{d.Urun["LDPE"]}", d.Alan["B1"]) >= 60)
            app.Kaydet("stok_hareket", new Kayit
            {
                ["tarih"] = g + " 07:45:00", ["kaynak_tur"] = "sayim_duzeltme", ["kaynak_belge_no"] = $"SAY-{h}",
                ["urun_id"] = d.Urun["LDPE"], ["depo_alani_id"] = d.Alan["B1"], ["cikis_kg"] = 45,
                ["aciklama"] = "Haftalık sayım: dağılmış balya",
            }, null, null, Sessiz);

        // Payments come after every weighing and sale, so the balances they read include the whole
        // simulation.
        CariHareketler(app, d);
        // Declarations run last because they are computed from all stock movements saved before.
        Donemler(app, d);
    }

    /// <summary>
    /// Settles part of each open balance: customers with positive balances pay in, and suppliers
    /// with negative balances are paid out.
    /// </summary>
    private static void CariHareketler(Uygulama app, Durum d)
    {
        // Müşteri tahsilatı (bakiye + → tahsilat düşer, alacak azalır)
        foreach ((string cari, decimal oran) in new[] { ("kagit", 0.75m), ("granul", 0.7m), ("hurda", 0.8m), ("rejenerasyon", 0.6m), ("boya", 0.65m), ("gebze", 0.5m) })
        {
            // The balance comes from Atd.CariBakiye; its sign decides whether a collection or a
            // payment applies.
            decimal bakiye = Atd.CariBakiye(app, d.Cari[cari]);
            // Balances of 100 or less are skipped. For example, 40000 at 0.75 gives a 30000
            // collection, passed through YuzlukYuvarla.
            if (bakiye > 100)
            {
                // Collection dates fall 3 to 18 days back, inside the simulated window.
                string t = Gun(-(int)Demo.Sayi(3, 18));
                app.Kaydet("cari_hareket", new Kayit
                {
                    ["tarih"] = t, ["cari_id"] = d.Cari[cari], ["tur"] = "tahsilat", ["tutar"] = YuzlukYuvarla(bakiye * oran),
                    ["odeme_sekli"] = "havale_eft", ["belge_no"] = "DEK-" + Demo.Sayi(10000, 99999), ["aciklama"] = "Havale ile tahsilat",
                }, null, null, Sessiz);
            }
        }
        // Tedarikçi ödemesi (bakiye − → ödeme düşer, borç azalır)
        foreach ((string cari, decimal oran) in new[] { ("belediye", 0.6m), ("matbaa", 0.7m), ("cayirova", 0.5m), ("darica", 0.6m), ("servis", 0.5m), ("toplayici", 0.8m), ("enerji", 0.7m) })
        {
            // The supplier loop uses the same balance call; a payment reduces the amount owed.
            decimal bakiye = Atd.CariBakiye(app, d.Cari[cari]);
            // Only balances below -100 are paid, with the sign flipped; for example, -12000 at 0.6
            // gives a 7200 payment.
            if (bakiye < -100)
            {
                // Payment dates fall 2 to 15 days back.
                string t = Gun(-(int)Demo.Sayi(2, 15));
                app.Kaydet("cari_hareket", new Kayit
                {
                    ["tarih"] = t, ["cari_id"] = d.Cari[cari], ["tur"] = "odeme", ["tutar"] = YuzlukYuvarla(-bakiye * oran),
                    ["odeme_sekli"] = "havale_eft", ["belge_no"] = "EFT-" + Demo.Sayi(10000, 99999), ["aciklama"] = "Tedarikçi ödemesi",
                }, null, null, Sessiz);
            }
        }
        // Gider pusulası
        decimal bireyselBakiye = Atd.CariBakiye(app, d.Cari["bireysel"]);
        // The individual supplier's full negative balance is settled in one entry, rounded to 2
        // decimals and paid in cash.
        if (bireyselBakiye < -100)
            app.Kaydet("cari_hareket", new Kayit
            {
                ["tarih"] = Gun(-3), ["cari_id"] = d.Cari["bireysel"], ["tur"] = "gider_pusulasi",
                ["tutar"] = Yuvarla(-bireyselBakiye, 2), ["odeme_sekli"] = "nakit", ["belge_no"] = "GP-2026-0" + Demo.Sayi(100, 999),
                ["aciklama"] = "Metal ambalaj alımı, gider pusulası verisi",
            }, null, null, Sessiz);
        // Açılış devri
        app.Kaydet("cari_hareket", new Kayit
        {
            ["tarih"] = Gun(-60), ["cari_id"] = d.Cari["kagit"], ["tur"] = "devir_borc", ["tutar"] = 18450,
            ["belge_no"] = "DEVİR", ["aciklama"] = "Önceki programdan devreden bakiye", ["muhasebeye_aktarildi"] = 1,
        }, null, null, Sessiz);
    }

    /// <summary>Önceki dönemin beyanı kilitlenir, sonraki dönem kontrol edilmiş durumda bırakılır.</summary>
    private static void Donemler(Uygulama app, Durum d)
    {
        // Count differences applied below: +120 kg for mixed packaging, and -80 kg for OKB lines
        // whose count exceeds 200 kg.
        const int karisikFazlasi = 120, okbAltSinir = 200, okbEksigi = 80;
        // Önceki dönem: beyan hesaplanır → kontrol edildi → sisteme girildi → kilitlendi.
        DateTime gecenAy = Atd.GecenAyBasi().AddMonths(-1);
        // The declaration is computed for the month before the one GecenAyBasi returns; its line
        // items come from the application.
        long bId = Atd.BeyanKaydet(app, gecenAy.Year, gecenAy.Month);
        // Item updates are rebuilt here with the computed figures plus a count value for each
        // line.
        var kalemler = new List<Kayit>();
        // Cached once so every line can be compared with OKB.
        long okb = d.Urun["OKB"];
        // Each line of the computed declaration becomes one update row in kalemler.
        foreach (Kayit r in app.Kalemler("beyan_donem", bId))
        {
            // A count is given only when the closing stock is above 1 kg, rounded to whole kg;
            // other lines get a null count.
            decimal? sayim = r.Ondalik("donem_sonu_kg") > 1 ? Yuvarla(r.Ondalik("donem_sonu_kg"), 0) : null;
            // Sayım farkları: karışık ambalajda +120 kg, 200 kg üstü OKB'de −80 kg
            if (sayim != null && r.Tam("atik_kodu_id") == d.Kod("15 01 06") && r.Bos("urun_id")) sayim += karisikFazlasi;
            // The check uses the already rounded count. A closing 1500 becomes 1420, 250 becomes
            // 170, and 180 stays unchanged.
            if (sayim != null && r.Tam("urun_id") == okb && sayim > okbAltSinir) sayim -= okbEksigi;
            // The line id is passed as a string so the save updates existing lines instead of
            // adding new ones.
            kalemler.Add(new Kayit
            {
                ["id"] = r.Id.ToString(Inv), ["atik_kodu_id"] = r["atik_kodu_id"], ["urun_id"] = r["urun_id"],
                ["donem_basi_kg"] = r["donem_basi_kg"], ["giris_kg"] = r["giris_kg"], ["uretilen_kg"] = r["uretilen_kg"],
                ["islenen_kg"] = r["islenen_kg"], ["cikis_kg"] = r["cikis_kg"], ["duzeltme_kg"] = r["duzeltme_kg"],
                ["sayim_kg"] = sayim,
            });
        }
        // Counts and preparer are saved first, while the declaration is still editable.
        app.Kaydet("beyan_donem", new Kayit { ["hazirlayan_id"] = d.U["cevre"] }, bId, kalemler, Sessiz);
        // Status then moves one step per call to controlled, entered and locked; the order must be
        // kept because locking is the final step.
        app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kontrol_edildi" }, bId, null, Sessiz);
        // The entry date is the 12th of the month GecenAyBasi returns.
        app.Kaydet("beyan_donem", new Kayit
        {
            ["durum"] = "sisteme_girildi", ["sisteme_giris_tarihi"] = Atd.GecenAyBasi().ToString("yyyy-MM-", Inv) + "12",
            ["aciklama"] = "KDS'ye girildi; ekran görüntüsü çevre klasöründe.",
        }, bId, null, Sessiz);
        // Locked last, after all content and status changes have been saved.
        app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kilitlendi" }, bId, null, Sessiz);
        // Sonraki dönem: hesaplandı ve kontrol edildi
        DateTime buAy = Atd.GecenAyBasi();
        // The following period is computed from the same monthly stock data.
        long bu = Atd.BeyanKaydet(app, buAy.Year, buAy.Month);
        // Status and preparer are set in one call. This period is left controlled but not entered
        // or locked, so it stays open in the demo.
        app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kontrol_edildi", ["hazirlayan_id"] = d.U["cevre"] }, bu, null, Sessiz);
    }
}
