-- AtıkDenge schema (SQLite). Runs at every start; every statement is idempotent.
-- Dates are TEXT yyyy-MM-dd, times yyyy-MM-dd HH:mm:ss; flags INTEGER 0/1; kg and money REAL.
-- Every table has the framework's standard columns olusturma, guncelleme, olusturan_id.

CREATE TABLE IF NOT EXISTS `cari` (
    `id` INTEGER PRIMARY KEY, `unvan` TEXT, `kisa_ad` TEXT, `tur` TEXT, `vkn_tckn` TEXT, `vergi_dairesi` TEXT,
    `il` TEXT, `ilce` TEXT, `adres` TEXT, `telefon` TEXT, `eposta` TEXT, `yetkili` TEXT, `kdv_durumu` TEXT,
    `ecbs_tesis_kodu` TEXT, `portal_kullanici_id` INTEGER, `risk_limiti` REAL, `belediye_kayit_no` TEXT, `iban` TEXT,
    `odeme_vadesi_gun` INTEGER, `cevre_izin_lisans_no` TEXT, `konum_linki` TEXT, `aktif` INTEGER DEFAULT 1,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `atik_kodu` (
    `id` INTEGER PRIMARY KEY, `kod` TEXT, `ad` TEXT, `grup` TEXT, `tehlikeli_mi` INTEGER DEFAULT 0, `uatf_zorunlu` INTEGER DEFAULT 0,
    `varsayilan_islem_kodu` TEXT, `olcu_birimi` TEXT, `aktif` INTEGER DEFAULT 1, `yogunluk_kg_l` REAL, `ortalama_adet_kg` REAL,
    `ayna_kod` INTEGER DEFAULT 0, `azami_bekleme_gun` INTEGER, `azami_fire_orani` REAL, `adr_un_no` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `belge` (
    `id` INTEGER PRIMARY KEY, `tur` TEXT, `belge_no` TEXT, `veren_kurum` TEXT, `sahip_turu` TEXT, `baslangic` TEXT, `bitis` TEXT,
    `aciklama` TEXT, `arac_id` INTEGER, `surucu_id` INTEGER,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `belge_kapsam` (
    `id` INTEGER PRIMARY KEY, `belge_id` INTEGER, `atik_kodu_id` INTEGER, `islem_kodu` TEXT, `faaliyet` TEXT,
    `yillik_kapasite_ton` REAL, `anlik_depolama_ton` REAL,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `sozlesme` (
    `id` INTEGER PRIMARY KEY, `cari_id` INTEGER, `fiyat_tipi` TEXT, `atik_kodu_id` INTEGER, `urun_id` INTEGER, `birim_fiyat` REAL,
    `kesinti_orani` REAL, `baslangic` TEXT, `bitis` TEXT, `aktif` INTEGER DEFAULT 1, `aciklama` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `depo_alani` (
    `id` INTEGER PRIMARY KEY, `kod` TEXT, `ad` TEXT, `tur` TEXT, `kapasite_ton` REAL, `tehlikeli_uygun` INTEGER DEFAULT 0,
    `sizinti_onlemi_var` INTEGER DEFAULT 0, `yangin_kontrol_tarihi` TEXT, `aktif` INTEGER DEFAULT 1,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `urun` (
    `id` INTEGER PRIMARY KEY, `urun_kodu` TEXT, `ad` TEXT, `statu` TEXT, `cikis_atik_kodu_id` INTEGER, `grup` TEXT,
    `ortalama_balya_kg` REAL, `liste_satis_fiyati` REAL, `aktif` INTEGER DEFAULT 1,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `tartim` (
    `id` INTEGER PRIMARY KEY, `fis_no` TEXT UNIQUE, `yon` TEXT, `durum` TEXT, `tarih` TEXT, `cari_id` INTEGER, `plaka` TEXT,
    `arac_id` INTEGER, `sofor_adi` TEXT, `sefer_id` INTEGER, `ilk_tartim_kg` REAL, `ilk_tartim_zamani` TEXT,
    `ikinci_tartim_kg` REAL, `ikinci_tartim_zamani` TEXT, `tartim_kaynagi` TEXT, `elle_giris_nedeni` TEXT,
    `dis_kantar_fis_no` TEXT, `irsaliye_no` TEXT, `sabit_dara_kullan` INTEGER DEFAULT 0, `dara_kg` REAL, `net_kg` REAL,
    `toplam_kesinti_kg` REAL, `toplam_kabul_kg` REAL, `toplam_tutar` REAL, `fiyatsiz` INTEGER DEFAULT 0,
    `duzeltildi` INTEGER DEFAULT 0, `yonetici_onayi` INTEGER DEFAULT 0, `onay_aciklamasi` TEXT, `red_nedeni` TEXT,
    `operator_id` INTEGER, `aciklama` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `tartim_kalem` (
    `id` INTEGER PRIMARY KEY, `tartim_id` INTEGER, `atik_kodu_id` INTEGER, `urun_id` INTEGER, `islem_kodu` TEXT, `uatf_no` TEXT,
    `depo_alani_id` INTEGER, `pay_orani` REAL, `brut_pay_kg` REAL, `kesinti_orani` REAL, `kesinti_kg` REAL, `kabul_kg` REAL,
    `birim_fiyat` REAL, `fiyat_tipi` TEXT, `tutar` REAL, `ambalaj_tipi` TEXT, `adet` INTEGER, `tarih` TEXT, `yon` TEXT,
    `cari_id` INTEGER, `gecerli` INTEGER DEFAULT 0, `mutabakat_durum` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `isleme_parti` (
    `id` INTEGER PRIMARY KEY, `parti_no` TEXT UNIQUE, `tarih` TEXT, `vardiya` TEXT, `hat` TEXT, `islem_kodu` TEXT,
    `sorumlu_id` INTEGER, `baslangic_saat` TEXT, `bitis_saat` TEXT, `durum` TEXT, `fark_aciklamasi` TEXT, `aciklama` TEXT,
    `toplam_girdi_kg` REAL, `toplam_urun_kg` REAL, `toplam_kalinti_kg` REAL, `fire_kg` REAL,
    -- Balance gap and yield as % of input, from the totals IslemeOnce writes on every save.
    `denge_farki_orani` REAL GENERATED ALWAYS AS (CASE WHEN `toplam_girdi_kg` > 0 THEN ROUND((`toplam_girdi_kg` - COALESCE(`toplam_urun_kg`,0)
        - COALESCE(`toplam_kalinti_kg`,0) - COALESCE(`fire_kg`,0)) * 100.0 / `toplam_girdi_kg`, 2) END) VIRTUAL,
    `verim_orani` REAL GENERATED ALWAYS AS (CASE WHEN `toplam_girdi_kg` > 0 THEN ROUND(COALESCE(`toplam_urun_kg`,0) * 100.0 / `toplam_girdi_kg`, 2) END) VIRTUAL,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `isleme_parti_kalem` (
    `id` INTEGER PRIMARY KEY, `isleme_parti_id` INTEGER, `tur` TEXT, `atik_kodu_id` INTEGER, `urun_id` INTEGER,
    `depo_alani_id` INTEGER, `miktar_kg` REAL, `balya_adet` INTEGER, `aciklama` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `stok_hareket` (
    `id` INTEGER PRIMARY KEY, `tarih` TEXT, `kaynak_tur` TEXT, `kaynak_belge_no` TEXT, `tartim_id` INTEGER, `isleme_parti_id` INTEGER,
    `bagli_hareket_id` INTEGER, `atik_kodu_id` INTEGER, `urun_id` INTEGER, `depo_alani_id` INTEGER, `hedef_depo_alani_id` INTEGER,
    `giris_kg` REAL, `cikis_kg` REAL, `cari_id` INTEGER, `giris_tarihi_ref` TEXT, `donem` TEXT, `kilitli` INTEGER DEFAULT 0,
    `aciklama` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `uatf_kayit` (
    `id` INTEGER PRIMARY KEY, `uatf_no` TEXT, `duzenleme_zamani` TEXT, `uretici_cari_id` INTEGER, `uretici_vkn` TEXT, `plaka` TEXT,
    `atik_kodu_id` INTEGER, `beyan_miktar` REAL, `birim` TEXT, `beyan_kg` REAL, `tesis_kabul_kg` REAL, `motat_durum` TEXT,
    `kaynak` TEXT, `ice_aktarma_partisi` TEXT, `eslesen_tartim_kalem_id` INTEGER, `eslesen_tartim_id` INTEGER, `kantar_kg` REAL,
    `fark_kg` REAL, `fark_orani` REAL, `mutabakat_durum` TEXT, `aciklama` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `beyan_donem` (
    `id` INTEGER PRIMARY KEY, `yil` INTEGER, `ay` INTEGER, `tur` TEXT, `baslangic` TEXT, `bitis` TEXT, `donem_no` TEXT UNIQUE,
    `durum` TEXT, `son_giris_tarihi` TEXT, `sisteme_giris_tarihi` TEXT, `hazirlayan_id` INTEGER, `kilit_acma_gerekcesi` TEXT,
    `acik_mutabakat` INTEGER, `aciklama` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `beyan_donem_kalem` (
    `id` INTEGER PRIMARY KEY, `beyan_donem_id` INTEGER, `atik_kodu_id` INTEGER, `urun_id` INTEGER, `donem_basi_kg` REAL,
    `giris_kg` REAL, `uretilen_kg` REAL, `islenen_kg` REAL, `cikis_kg` REAL, `duzeltme_kg` REAL, `sayim_kg` REAL,
    -- Period end as in Atd.KutleDenge, and the count difference (0 when not counted).
    `donem_sonu_kg` REAL GENERATED ALWAYS AS (ROUND(COALESCE(`donem_basi_kg`,0) + COALESCE(`giris_kg`,0) + COALESCE(`uretilen_kg`,0)
        - COALESCE(`islenen_kg`,0) - COALESCE(`cikis_kg`,0) + COALESCE(`duzeltme_kg`,0), 1)) VIRTUAL,
    `fark_kg` REAL GENERATED ALWAYS AS (CASE WHEN `sayim_kg` > 0 THEN ROUND(`sayim_kg` - ROUND(COALESCE(`donem_basi_kg`,0) + COALESCE(`giris_kg`,0)
        + COALESCE(`uretilen_kg`,0) - COALESCE(`islenen_kg`,0) - COALESCE(`cikis_kg`,0) + COALESCE(`duzeltme_kg`,0), 1), 1) ELSE 0 END) VIRTUAL,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `cari_hareket` (
    `id` INTEGER PRIMARY KEY, `hareket_no` TEXT UNIQUE, `tarih` TEXT, `cari_id` INTEGER, `tur` TEXT, `tutar` REAL, `borc` REAL,
    `alacak` REAL, `belge_no` TEXT, `vade_tarihi` TEXT, `aciklama` TEXT, `kaynak_tur` TEXT, `tartim_id` INTEGER, `sefer_id` INTEGER,
    `muhasebeye_aktarildi` INTEGER DEFAULT 0, `kdv_durumu` TEXT, `odeme_sekli` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `arac` (
    `id` INTEGER PRIMARY KEY, `plaka` TEXT, `arac_turu` TEXT, `mulkiyet` TEXT, `tasiyici_cari_id` INTEGER, `kapasite_kg` REAL,
    `sabit_dara_kg` REAL, `son_dara_tarihi` TEXT, `lisans_turu` TEXT, `adr_uygun` INTEGER DEFAULT 0, `aktif` INTEGER DEFAULT 1,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

CREATE TABLE IF NOT EXISTS `sefer` (
    `id` INTEGER PRIMARY KEY, `sefer_no` TEXT UNIQUE, `durum` TEXT DEFAULT 'talep', `talep_zamani` TEXT, `talep_kanali` TEXT, `cari_id` INTEGER,
    `planlanan_tarih` TEXT, `sira` INTEGER, `islem_turu` TEXT, `atik_kodu_id` INTEGER, `tahmini_kg` REAL, `ambalaj_tipi` TEXT,
    `arac_id` INTEGER, `sofor_id` INTEGER, `km_baslangic` INTEGER, `km_bitis` INTEGER, `zaman_araligi` TEXT, `alim_adresi` TEXT,
    `iptal_nedeni` TEXT, `sefer_ucreti` REAL, `uatf_no` TEXT,
    `olusturma` TEXT, `guncelleme` TEXT, `olusturan_id` INTEGER);

-- Record numbers, given when a row is inserted without one.
CREATE TRIGGER IF NOT EXISTS `tartim_fis_no` AFTER INSERT ON `tartim` WHEN COALESCE(NEW.`fis_no`, '') = ''
BEGIN UPDATE `tartim` SET `fis_no` = printf('KF-%s-%06d', substr(COALESCE(NEW.`tarih`, date('now')), 1, 4), NEW.`id`) WHERE `id` = NEW.`id`; END;
CREATE TRIGGER IF NOT EXISTS `sefer_sefer_no` AFTER INSERT ON `sefer` WHEN COALESCE(NEW.`sefer_no`, '') = ''
BEGIN UPDATE `sefer` SET `sefer_no` = printf('SF-%s-%05d', substr(COALESCE(NEW.`planlanan_tarih`, date('now')), 1, 4), NEW.`id`) WHERE `id` = NEW.`id`; END;
CREATE TRIGGER IF NOT EXISTS `isleme_parti_parti_no` AFTER INSERT ON `isleme_parti` WHEN COALESCE(NEW.`parti_no`, '') = ''
BEGIN UPDATE `isleme_parti` SET `parti_no` = printf('IP-%s-%05d', substr(COALESCE(NEW.`tarih`, date('now')), 1, 4), NEW.`id`) WHERE `id` = NEW.`id`; END;
CREATE TRIGGER IF NOT EXISTS `cari_hareket_hareket_no` AFTER INSERT ON `cari_hareket` WHEN COALESCE(NEW.`hareket_no`, '') = ''
BEGIN UPDATE `cari_hareket` SET `hareket_no` = printf('CH-%06d', NEW.`id`) WHERE `id` = NEW.`id`; END;

CREATE INDEX IF NOT EXISTS `ix_stok_hareket_kalem` ON `stok_hareket` (`atik_kodu_id`, `urun_id`, `depo_alani_id`);
CREATE INDEX IF NOT EXISTS `ix_stok_hareket_tartim` ON `stok_hareket` (`tartim_id`);
CREATE INDEX IF NOT EXISTS `ix_stok_hareket_parti` ON `stok_hareket` (`isleme_parti_id`);
CREATE INDEX IF NOT EXISTS `ix_stok_hareket_bagli` ON `stok_hareket` (`bagli_hareket_id`);
CREATE INDEX IF NOT EXISTS `ix_tartim_kalem_tartim` ON `tartim_kalem` (`tartim_id`);
CREATE INDEX IF NOT EXISTS `ix_tartim_kalem_uatf` ON `tartim_kalem` (`uatf_no`);
CREATE INDEX IF NOT EXISTS `ix_uatf_kayit_no` ON `uatf_kayit` (`uatf_no`);
CREATE INDEX IF NOT EXISTS `ix_cari_hareket_cari` ON `cari_hareket` (`cari_id`);
CREATE INDEX IF NOT EXISTS `ix_belge_kapsam_belge` ON `belge_kapsam` (`belge_id`);

-- Parent → item tables.
INSERT OR IGNORE INTO `cy_kalem_tablo` (`ana`, `kalem`, `bag`) VALUES
    ('tartim', 'tartim_kalem', 'tartim_id'), ('belge', 'belge_kapsam', 'belge_id'),
    ('isleme_parti', 'isleme_parti_kalem', 'isleme_parti_id'), ('beyan_donem', 'beyan_donem_kalem', 'beyan_donem_id');

-- Display names ({column} is replaced by the record's value).
INSERT OR IGNORE INTO `cy_gorunum` (`tablo`, `kalip`) VALUES
    ('arac', '{plaka}'), ('tartim', '{fis_no}'), ('sefer', '{sefer_no}'), ('cari', '{unvan}'), ('atik_kodu', '{kod} {ad}'),
    ('depo_alani', '{kod} {ad}'), ('urun', '{ad}'), ('beyan_donem', '{donem_no}'), ('isleme_parti', '{parti_no}'),
    ('belge', '{belge_no}'), ('cari_hareket', '{hareket_no}'), ('uatf_kayit', '{uatf_no}'), ('sistem_kullanici', '{ad}');

-- Printed documents: the table they belong to and their title.
INSERT OR IGNORE INTO `cy_belge` (`ad`, `tablo`, `baslik`) VALUES
    ('kantar-fisi', 'tartim', 'Kantar fişi'), ('kabul-belgesi', 'tartim', 'Atık kabul belgesi');

-- Program settings (Ayarlar › Program ayarları): each key the code reads with SektorAyar*, with the code's default.
INSERT OR IGNORE INTO `cy_ayar` (`anahtar`, `etiket`, `varsayilan`) VALUES
    ('indikator_baud', 'İndikatör baud hızı', '9600'), ('indikator_kalip', 'İndikatör veri kalıbı (regex)', '([+-]?\d+(?:[.,]\d+)?)'),
    ('kararlilik_esigi', 'Kararlılık eşiği (kg)', '20'), ('dara_gecerlilik_gun', 'Dara geçerlilik süresi (gün)', '90'),
    ('kesinti_ust_sinir', 'Kesinti oranı üst sınırı (%)', '15'), ('kapasite_uyari', 'Lisans kapasitesi uyarı eşiği (%)', '80'),
    ('ambalaj_kaynak_kontrol', 'Ambalaj atığında kaynak kontrolü (1/0)', '1'), ('negatif_stok_engel', 'Eksi stoku engelle (1/0)', '1'),
    ('uatf_tolerans', 'UATF tolerans (%)', '2'), ('tehlikeli_bekleme_gun', 'Tehlikeli atık azami bekleme (gün)', '180'),
    ('bekleme_uyari_gun', 'Azami bekleme yaklaşıyor uyarısı (kalan gün)', '30'), ('denge_esigi', 'İşleme partisi denge farkı eşiği (%)', '5'),
    ('kds_son_gun', 'KDS son giriş günü (1–28)', '15');

-- Record actions: tartim action 0 = second weighing on the kantar page.
INSERT OR IGNORE INTO `cy_islem` (`tablo`, `no`, `ad`, `sayfa`) VALUES ('tartim', 0, 'İkinci tartım', 'kantar');

-- Role permissions (the manager may do everything). Internal roles read the operational tables;
-- prices (sozlesme) and account movements only the accounts role.
INSERT OR IGNORE INTO `cy_izin` (`rol`, `tablo`, `islem`)
    SELECT r.`rol`, t.`tablo`, 'oku' FROM (SELECT 'kantar' AS `rol` UNION SELECT 'saha' UNION SELECT 'cevre' UNION SELECT 'lojistik' UNION SELECT 'muhasebe') r,
    (SELECT 'cari' AS `tablo` UNION SELECT 'atik_kodu' UNION SELECT 'belge' UNION SELECT 'depo_alani' UNION SELECT 'urun' UNION SELECT 'tartim'
     UNION SELECT 'isleme_parti' UNION SELECT 'stok_hareket' UNION SELECT 'uatf_kayit' UNION SELECT 'beyan_donem' UNION SELECT 'arac' UNION SELECT 'sefer') t;
INSERT OR IGNORE INTO `cy_izin` (`rol`, `tablo`, `islem`) VALUES
    ('kantar', 'tartim', 'yaz'), ('kantar', 'sefer', 'yaz'), ('kantar', 'arac', 'yaz'),
    ('saha', 'isleme_parti', 'yaz'), ('saha', 'stok_hareket', 'yaz'), ('saha', 'depo_alani', 'yaz'), ('saha', 'urun', 'yaz'),
    ('cevre', 'uatf_kayit', 'yaz'), ('cevre', 'beyan_donem', 'yaz'), ('cevre', 'belge', 'yaz'), ('cevre', 'atik_kodu', 'yaz'),
    ('cevre', 'stok_hareket', 'yaz'), ('cevre', 'depo_alani', 'yaz'),
    ('lojistik', 'sefer', 'yaz'), ('lojistik', 'arac', 'yaz'), ('lojistik', 'belge', 'yaz'), ('lojistik', 'cari', 'yaz'),
    ('muhasebe', 'sozlesme', 'oku'), ('muhasebe', 'cari_hareket', 'oku'), ('muhasebe', 'cari', 'yaz'),
    ('muhasebe', 'cari_hareket', 'yaz'), ('muhasebe', 'sozlesme', 'yaz'),
    ('sofor', 'sefer', 'oku'), ('sofor', 'sefer', 'yaz'), ('sofor', 'arac', 'oku'), ('sofor', 'cari', 'oku'), ('sofor', 'atik_kodu', 'oku'),
    ('portal', 'cari', 'oku'), ('portal', 'tartim', 'oku'), ('portal', 'uatf_kayit', 'oku'), ('portal', 'cari_hareket', 'oku'),
    ('portal', 'sefer', 'oku'), ('portal', 'sefer', 'yaz'), ('portal', 'atik_kodu', 'oku');

-- Option labels (and badge colours) behind Goster and SecimRozeti.
INSERT OR IGNORE INTO `cy_secenek` (`tablo`, `alan`, `deger`, `etiket`, `renk`) VALUES
    ('tartim', 'yon', 'giris', 'Giriş (atık kabulü)', 'yesil'), ('tartim', 'yon', 'cikis', 'Çıkış (ürün / atık sevki)', 'mavi'),
    ('tartim', 'durum', 'ilk_tartim_alindi', 'İlk tartım alındı', 'sari'), ('tartim', 'durum', 'tamamlandi', 'Tamamlandı', 'yesil'),
    ('tartim', 'durum', 'reddedildi', 'Reddedildi', 'kirmizi'), ('tartim', 'durum', 'iptal', 'İptal', 'gri'),
    ('tartim', 'tartim_kaynagi', 'elle', 'Elle giriş', 'turuncu'), ('tartim', 'tartim_kaynagi', 'indikator', 'İndikatör (seri port)', 'yesil'),
    ('tartim', 'tartim_kaynagi', 'kantar_dosyasi', 'Kantar programı', 'mavi'),
    ('tartim_kalem', 'mutabakat_durum', 'bekliyor', 'UATF bekleniyor', 'sari'), ('tartim_kalem', 'mutabakat_durum', 'uatf_yok', 'UATF yok', 'kirmizi'),
    ('tartim_kalem', 'mutabakat_durum', 'uatf_gerekmez', 'UATF gerekmez', 'gri'), ('tartim_kalem', 'mutabakat_durum', 'eslesti', 'Eşleşti', 'yesil'),
    ('tartim_kalem', 'mutabakat_durum', 'fark_var', 'Tolerans dışı fark', 'sari'), ('tartim_kalem', 'mutabakat_durum', 'onay_bekliyor', 'Tesis onayı bekliyor', 'turuncu'),
    ('uatf_kayit', 'mutabakat_durum', 'eslesti', 'Eşleşti', 'yesil'), ('uatf_kayit', 'mutabakat_durum', 'aciklamali_kapandi', 'Açıklamalı kapandı', 'mavi'),
    ('uatf_kayit', 'mutabakat_durum', 'tolerans_disi_fark', 'Tolerans dışı fark', 'sari'), ('uatf_kayit', 'mutabakat_durum', 'tartim_yok', 'Tartım yok', 'kirmizi'),
    ('uatf_kayit', 'mutabakat_durum', 'tesis_onayi_bekliyor', 'Tesis onayı bekliyor', 'turuncu'), ('uatf_kayit', 'mutabakat_durum', 'cevrilemedi', 'Kg''a çevrilemedi', 'kirmizi'),
    ('uatf_kayit', 'mutabakat_durum', 'iptal', 'İptal', 'gri'),
    ('uatf_kayit', 'motat_durum', 'olusturuldu', 'Oluşturuldu', 'gri'), ('uatf_kayit', 'motat_durum', 'yolda', 'Yolda', 'mavi'),
    ('uatf_kayit', 'motat_durum', 'teslim_edildi', 'Teslim edildi', 'turuncu'), ('uatf_kayit', 'motat_durum', 'tesis_onayladi', 'Tesis onayladı', 'yesil'),
    ('uatf_kayit', 'motat_durum', 'iptal', 'İptal', 'gri'),
    ('uatf_kayit', 'birim', 'kg', 'kg', NULL), ('uatf_kayit', 'birim', 'ton', 'ton', NULL), ('uatf_kayit', 'birim', 'litre', 'litre', NULL), ('uatf_kayit', 'birim', 'adet', 'adet', NULL),
    ('beyan_donem', 'durum', 'taslak', 'Taslak', 'gri'), ('beyan_donem', 'durum', 'kontrol_edildi', 'Kontrol edildi', 'mavi'),
    ('beyan_donem', 'durum', 'sisteme_girildi', 'Sisteme girildi', 'turkuaz'), ('beyan_donem', 'durum', 'kilitlendi', 'Kilitlendi', 'yesil'),
    ('beyan_donem', 'tur', 'kds_aylik', 'Aylık kütle denge', NULL), ('beyan_donem', 'tur', 'ecbs_yillik', 'EÇBS yıllık', NULL),
    ('sefer', 'durum', 'talep', 'Talep', 'sari'), ('sefer', 'durum', 'planlandi', 'Planlandı', 'mavi'), ('sefer', 'durum', 'yolda', 'Yolda', 'turuncu'),
    ('sefer', 'durum', 'yuklendi', 'Yüklendi', 'turuncu'), ('sefer', 'durum', 'tesise_ulasti', 'Tesise ulaştı', 'turkuaz'),
    ('sefer', 'durum', 'tamamlandi', 'Tamamlandı', 'yesil'), ('sefer', 'durum', 'iptal', 'İptal', 'gri'),
    ('sefer', 'islem_turu', 'alim', 'Atık alımı', NULL), ('sefer', 'islem_turu', 'konteyner_birak', 'Konteyner bırakma', NULL),
    ('sefer', 'talep_kanali', 'telefon', 'Telefon', NULL), ('sefer', 'talep_kanali', 'whatsapp', 'WhatsApp', NULL),
    ('sefer', 'talep_kanali', 'eposta', 'E-posta', NULL), ('sefer', 'talep_kanali', 'portal', 'Portal', NULL),
    ('sefer', 'ambalaj_tipi', 'dokme', 'Dökme', NULL), ('sefer', 'ambalaj_tipi', 'balya', 'Balya', NULL), ('sefer', 'ambalaj_tipi', 'big_bag', 'Big-bag', NULL),
    ('sefer', 'ambalaj_tipi', 'varil', 'Varil', NULL), ('sefer', 'ambalaj_tipi', 'ibc', 'IBC', NULL), ('sefer', 'ambalaj_tipi', 'palet', 'Palet', NULL),
    ('sefer', 'ambalaj_tipi', 'konteyner', 'Konteyner', NULL),
    ('tartim_kalem', 'ambalaj_tipi', 'dokme', 'Dökme', NULL), ('tartim_kalem', 'ambalaj_tipi', 'balya', 'Balya', NULL), ('tartim_kalem', 'ambalaj_tipi', 'big_bag', 'Big-bag', NULL),
    ('tartim_kalem', 'ambalaj_tipi', 'varil', 'Varil', NULL), ('tartim_kalem', 'ambalaj_tipi', 'ibc', 'IBC', NULL), ('tartim_kalem', 'ambalaj_tipi', 'palet', 'Palet', NULL),
    ('tartim_kalem', 'ambalaj_tipi', 'konteyner', 'Konteyner', NULL),
    ('belge', 'tur', 'cevre_izin_lisans', 'Çevre izin ve lisans belgesi', NULL), ('belge', 'tur', 'gecici_faaliyet_belgesi', 'Geçici faaliyet belgesi', NULL),
    ('belge', 'tur', 'kantar_muayene', 'Kantar muayenesi', NULL), ('belge', 'tur', 'belediye_protokolu', 'Belediye protokolü', NULL),
    ('belge', 'tur', 'tmgd_sozlesme', 'TMGD sözleşmesi', NULL), ('belge', 'tur', 'olcum_raporu', 'Ölçüm raporu', NULL),
    ('belge', 'tur', 'mali_sorumluluk_sigortasi', 'Mali sorumluluk sigortası', NULL), ('belge', 'tur', 'arac_atik_tasima_lisansi', 'Atık taşıma lisansı', NULL),
    ('belge', 'tur', 'adr_uygunluk', 'ADR uygunluk belgesi', NULL), ('belge', 'tur', 'trafik_sigortasi', 'Trafik sigortası', NULL),
    ('belge', 'tur', 'arac_muayene', 'Araç muayenesi', NULL), ('belge', 'tur', 'src5', 'SRC5', NULL), ('belge', 'tur', 'psikoteknik', 'Psikoteknik', NULL),
    ('belge', 'tur', 'adr_surucu', 'ADR sürücü sertifikası', NULL),
    ('belge', 'sahip_turu', 'tesis', 'Tesis', NULL), ('belge', 'sahip_turu', 'arac', 'Araç', NULL), ('belge', 'sahip_turu', 'surucu', 'Sürücü', NULL),
    ('cari', 'kdv_durumu', 'normal', 'Normal', NULL), ('cari', 'kdv_durumu', 'tevkifatli', 'Tevkifatlı', NULL), ('cari', 'kdv_durumu', 'istisna_17_4_g', 'İstisna (17/4-g)', NULL),
    ('sozlesme', 'fiyat_tipi', 'alis_ton', 'Alış (₺/ton)', NULL), ('sozlesme', 'fiyat_tipi', 'kabul_hizmet_ton', 'Kabul hizmeti (₺/ton)', NULL),
    ('sozlesme', 'fiyat_tipi', 'satis_ton', 'Satış (₺/ton)', NULL), ('sozlesme', 'fiyat_tipi', 'gonderim_bedeli_ton', 'Gönderim bedeli (₺/ton)', NULL),
    ('sozlesme', 'fiyat_tipi', 'sefer_ucreti', 'Sefer ücreti (₺/sefer)', NULL),
    ('urun', 'statu', 'atik_olarak_satilir', 'Atık olarak satılır', NULL), ('urun', 'statu', 'atik_sonu_urun', 'Atık sonu ürün', NULL),
    ('isleme_parti', 'durum', 'acik', 'Açık', 'sari'), ('isleme_parti', 'durum', 'kapandi', 'Kapandı', 'yesil'),
    ('isleme_parti_kalem', 'tur', 'girdi', 'Girdi', NULL), ('isleme_parti_kalem', 'tur', 'urun', 'Ürün', NULL),
    ('isleme_parti_kalem', 'tur', 'kalinti_atik', 'Kalıntı atık', NULL), ('isleme_parti_kalem', 'tur', 'fire_nem', 'Fire / nem', NULL),
    ('stok_hareket', 'kaynak_tur', 'tartim_giris', 'Kantar girişi', NULL), ('stok_hareket', 'kaynak_tur', 'tartim_cikis', 'Kantar çıkışı', NULL),
    ('stok_hareket', 'kaynak_tur', 'isleme_girdi', 'İşleme girdisi', NULL), ('stok_hareket', 'kaynak_tur', 'isleme_cikti', 'İşleme çıktısı', NULL),
    ('stok_hareket', 'kaynak_tur', 'transfer_giris', 'Transfer girişi', NULL), ('stok_hareket', 'kaynak_tur', 'alan_transferi', 'Alan transferi', NULL),
    ('stok_hareket', 'kaynak_tur', 'sayim_duzeltme', 'Sayım düzeltmesi', NULL), ('stok_hareket', 'kaynak_tur', 'acilis', 'Açılış', NULL),
    ('cari_hareket', 'tur', 'satis_tahakkuk', 'Satış tahakkuku', NULL), ('cari_hareket', 'tur', 'hizmet_tahakkuk', 'Hizmet tahakkuku', NULL),
    ('cari_hareket', 'tur', 'sefer_tahakkuk', 'Sefer tahakkuku', NULL), ('cari_hareket', 'tur', 'odeme', 'Ödeme', NULL),
    ('cari_hareket', 'tur', 'gider_pusulasi', 'Gider pusulası', NULL), ('cari_hareket', 'tur', 'devir_borc', 'Devir (borç)', NULL),
    ('cari_hareket', 'tur', 'alis_tahakkuk', 'Alış tahakkuku', NULL), ('cari_hareket', 'tur', 'gonderim_tahakkuk', 'Gönderim tahakkuku', NULL),
    ('cari_hareket', 'tur', 'tahsilat', 'Tahsilat', NULL),
    ('cari_hareket', 'kaynak_tur', 'elle', 'Elle', NULL), ('cari_hareket', 'kaynak_tur', 'tartim', 'Kantar', NULL), ('cari_hareket', 'kaynak_tur', 'sefer', 'Sefer', NULL),
    ('arac', 'lisans_turu', 'tehlikeli', 'Tehlikeli atık', NULL), ('arac', 'lisans_turu', 'her_ikisi', 'Tehlikeli ve tehlikesiz', NULL),
    ('arac', 'lisans_turu', 'tehlikesiz', 'Tehlikesiz atık', NULL), ('arac', 'lisans_turu', 'yok', 'Lisans yok', NULL),
    ('sistem_kullanici', 'rol', 'yonetici', 'Yönetici', NULL), ('sistem_kullanici', 'rol', 'kantar', 'Kantar', NULL),
    ('sistem_kullanici', 'rol', 'saha', 'Saha', NULL), ('sistem_kullanici', 'rol', 'cevre', 'Çevre', NULL),
    ('sistem_kullanici', 'rol', 'lojistik', 'Lojistik', NULL), ('sistem_kullanici', 'rol', 'muhasebe', 'Muhasebe', NULL),
    ('sistem_kullanici', 'rol', 'sofor', 'Şoför', NULL), ('sistem_kullanici', 'rol', 'portal', 'Portal (müşteri)', NULL);
