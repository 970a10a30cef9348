/*
 * Registers behaviour tests for waste-acceptance flows, each of which drives the application
 * through `app.Kaydet` and then checks the saved rows, stock and account balances with
 * `app.Dogrula`. Small private helpers look up ids by code, build dated strings, assemble a
 * one-item inbound weighing and assert that an action fails with an expected message. Each test
 * body receives its own `app`, and the tests read ids from seeded rows such as storage areas,
 * waste codes and named accounts. Several checks compare stock before and after a save, so they
 * depend on earlier saves in the same test having taken effect.
 */
using System;
using System.Linq;
using CY.Veri;

namespace AtikDenge
{
    /// <summary>
    /// Kantar kabulü, lisans kapasitesi, işleme partisi dengesi, UATF mutabakatı ve dönem kilidi akışlarının testleri.
    /// </summary>
    public static class AtdTestler
    {
        //------------------------------------------------------------------------ küçükler
        private static long AlanId(Uygulama app, string kod) => app.Db.DegerTam("SELECT `id` FROM `depo_alani` WHERE `kod` = ?", kod);
        /// <summary>
        /// Falls back to 0 when the waste code is not found, so a missing code reaches the save as
        /// id 0 instead of throwing here.
        /// </summary>
        private static long Kod(Uygulama app, string kod) => Atd.AtikIdBul(app, kod) ?? 0;
        /// <summary>
        /// Gives today shifted by the given number of days, so a negative value yields a past date,
        /// as used for contract and certificate start dates.
        /// </summary>
        private static string GunSonra(int gun) => Tr.TarihEkle(Tr.Bugun(), gun, "day");

        /// <summary>İşlemin bir doğrulama hatasıyla (ilgili metni tutarak) durdurulduğunu denetler.</summary>
        private static void HataBekle(Uygulama app, Action f, string icermeli, string mesaj)
        {
            // Only `Hata` and its subclasses are caught here; any other exception escapes and
            // fails the test directly.
            try
            {
                f();
            }
            catch (Hata hata)
            {
                // A validation error carries messages per field, so all of them are joined to let
                // the expected phrase match whichever field reported it.
                string detay = hata is DogrulamaHatasi dh ? string.Join(" ", dh.Hatalar.Values) : hata.Message;
                // Both sides are lowered with the Turkish-aware helper and compared ordinally, so
                // the expected text matches regardless of case, including dotted and dotless i.
                app.Dogrula(Tr.TrKucuk(detay).Contains(Tr.TrKucuk(icermeli), StringComparison.Ordinal),
                    mesaj + " — beklenmeyen hata: " + detay);
                // Returning here keeps a caught failure from reaching the "not blocked" assertion
                // below.
                return;
            }

            // Reached only when `f` finished without throwing, meaning the flow that should have
            // been stopped was accepted.
            app.Dogrula(false, mesaj + " — işlem engellenmedi.");
        }

        /// <summary>Tek kalemli tartım (giriş) kaydı.</summary>
        private static long TartimGiris(Uygulama app, long cari, long atik, long alan, int net, Kayit? ek = null, Kayit? kalemEk = null)
        {
            // The first weighing is 12000 + net and the second 12000, so the difference equals
            // `net`; with net 10000 that is 22000 − 12000.
            var baslik = new Kayit
            {
                ["yon"] = "giris", ["cari_id"] = cari, ["plaka"] = "41 TST 01",
                ["ilk_tartim_kg"] = 12000 + net, ["ilk_tartim_zamani"] = Tr.Simdi(),
                ["ikinci_tartim_kg"] = 12000, ["ikinci_tartim_zamani"] = Tr.Simdi(),
                ["durum"] = "tamamlandi", ["tartim_kaynagi"] = "indikator",
            };
            if (ek != null)
            {
                // Keys in `ek` overwrite the defaults above, which lets tests add approval fields
                // or replace any header value.
                foreach (var anahtar in ek) { baslik[anahtar.Key] = anahtar.Value; }
            }

            var kalem = new Kayit { ["atik_kodu_id"] = atik, ["depo_alani_id"] = alan };
            if (kalemEk != null)
            {
                // Item extras, such as a UATF number, are merged the same way into the single line
                // item.
                foreach (var anahtar in kalemEk) { kalem[anahtar.Key] = anahtar.Value; }
            }

            // Returns the new weighing id; the header and its one item are saved together.
            return app.Kaydet("tartim", baslik, null, new[] { kalem }, KaydetSecenek.SessizSecenek);
        }

        /// <summary>
        /// Built fresh on every call so that adding an explanation to one header does not leak into
        /// another test's batch.
        /// </summary>
        private static Kayit KapaliParti()
        {
            return new Kayit { ["tarih"] = Tr.Bugun(), ["hat"] = "kirici", ["islem_kodu"] = "R12", ["durum"] = "kapandi" };
        }

        /// <summary>Akış testlerini kaydeder.</summary>
        public static void Kaydet(Davranis d)
        {
            //------------------------------------------------------------------------ sözleşme kabulü
            d.Test("Kantar kabulünde sözleşme kesintisi, kabul kg, stok hareketi ve cari tahakkuk oluşur", app =>
            {
                // Creates its own account so the balance check below starts from an account with
                // no earlier postings.
                long cari = app.Kaydet("cari", new Kayit
                {
                    ["unvan"] = "Test Ambalaj Üreticisi A.Ş.", ["tur"] = "atik_ureticisi",
                    ["vkn_tckn"] = "1234567890", ["aktif"] = 1,
                }, null, null, KaydetSecenek.SessizSecenek);
                long atik = Kod(app, "15 01 01");
                long alan = AlanId(app, "A2");

                app.Kaydet("sozlesme", new Kayit
                {
                    ["cari_id"] = cari, ["fiyat_tipi"] = "alis_ton", ["atik_kodu_id"] = atik,
                    ["birim_fiyat"] = 3000, ["kesinti_orani"] = 5, ["baslangic"] = GunSonra(-1), ["aktif"] = 1,
                }, null, null, KaydetSecenek.SessizSecenek);

                // Stock is captured before the weighing so the check below measures only the
                // increase this acceptance causes.
                decimal onceki = Atd.Stok(app, atik, null, alan);
                long id = TartimGiris(app, cari, atik, alan, 10000);

                var satir = app.Bul("tartim", id)!;
                var kalem = app.Kalemler("tartim", id)[0];
                app.Dogrula(satir.Ondalik("net_kg") == 10000, "Net 10.000 kg olmalı, bulunan: " + satir.Metin("net_kg"));

                // With a 5 percent deduction, 10000 kg net gives 500 kg deducted and 9500 kg
                // accepted.
                app.Dogrula(kalem.Ondalik("kesinti_kg") == 500 && kalem.Ondalik("kabul_kg") == 9500,
                    "Kesinti 500, kabul 9.500 kg olmalı; bulunan: " + kalem.Metin("kesinti_kg") + " / " + kalem.Metin("kabul_kg"));
                app.Dogrula(Math.Abs(satir.Ondalik("toplam_tutar") - 28500m) < 0.01m,
                    "Tutar 9,5 t × 3.000 ₺ = 28.500 ₺ olmalı, bulunan: " + satir.Metin("toplam_tutar"));
                // The expected balance is −28500, so the purchase accrual is expected to post as
                // an amount owed to the account.
                app.Dogrula(Math.Abs(Atd.CariBakiye(app, cari) + 28500m) < 0.01m,
                    "Alış tahakkuku cariye 28.500 ₺ alacak yazmalı, bakiye: " + Atd.CariBakiye(app, cari));
                // Compared as a delta from `onceki`, so any stock already in A2 for this code does
                // not affect the result.
                app.Dogrula(Math.Abs(Atd.Stok(app, atik, null, alan) - onceki - 9500m) < 0.01m,
                    "A2 alanında 15 01 01 stoğu 9.500 kg artmalı.");
                app.Dogrula(kalem.Metin("mutabakat_durum") == "uatf_gerekmez",
                    "Tehlikesiz atıkta UATF gerekmez olmalı, bulunan: " + kalem.Metin("mutabakat_durum"));
            });

            //------------------------------------------------------------------------ lisans kapsamı ve yıllık kapasite
            d.Test("Lisans kapsamı dışındaki kod ve yıllık kapasite aşımı kabulü durdurur; yönetici onayıyla geçer", app =>
            {
                // Uses the named account when the lookup gives a non-zero id, otherwise the
                // account with the lowest id.
                long cari = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `unvan` = 'Örnek Kişi'")
                            is var yerel && yerel != 0 ? yerel : app.Db.DegerTam("SELECT `id` FROM `cari` ORDER BY `id` LIMIT 1");
                long e1 = AlanId(app, "E1");
                long karisik = Kod(app, "17 04 07");
                long demir = Kod(app, "17 04 05");

                // lisans kapsamı dışı kod (karışık metal 17 04 07)
                HataBekle(app, () => TartimGiris(app, cari, karisik, e1, 1500), "kapsamında değil",
                    "17 04 07 lisans kapsamında değilken kabul engellenmeli");

                // yıllık 5 t kapasiteli geçici faaliyet belgesi
                app.Kaydet("belge", new Kayit
                {
                    ["tur"] = "gecici_faaliyet_belgesi", ["belge_no"] = "GFB-TEST-1", ["sahip_turu"] = "tesis",
                    ["baslangic"] = GunSonra(-10), ["bitis"] = GunSonra(100),
                }, null, new[]
                {
                    new Kayit { ["atik_kodu_id"] = demir, ["islem_kodu"] = "R12", ["faaliyet"] = "toplama_ayirma", ["yillik_kapasite_ton"] = 5 },
                }, KaydetSecenek.SessizSecenek);

                // 3000 kg is within the 5 t yearly capacity of the certificate saved just above.
                long t1 = TartimGiris(app, cari, demir, e1, 3000);
                app.Dogrula(app.Bul("tartim", t1)!.Metin("durum") == "tamamlandi", "Kapasite içindeki kabul tamamlanmalı.");

                // Adding 2500 kg to the 3000 already accepted brings the year to 5500 kg, over the
                // 5 t limit.
                HataBekle(app, () => TartimGiris(app, cari, demir, e1, 2500), "kapasite",
                    "5 tonluk yıllık kapasite 5,5 tona çıkarken kabul durmalı");

                // The same over-capacity weighing is expected to pass once the manager approval
                // flag and an explanation are both present.
                long t2 = TartimGiris(app, cari, demir, e1, 2500, new Kayit { ["yonetici_onayi"] = 1, ["onay_aciklamasi"] = "Test: İl Müdürlüğü kapasite artışı başvurusu onaylandı" });
                app.Dogrula(app.Bul("tartim", t2)!.Metin("durum") == "tamamlandi", "Yönetici onayıyla kapasite üstü kabul kaydedilmeli.");

                // Approval without `onay_aciklamasi` is expected to be rejected with a message
                // mentioning the explanation.
                HataBekle(app, () => TartimGiris(app, cari, demir, e1, 500, new Kayit { ["yonetici_onayi"] = 1 }), "açıklama",
                    "Onay açıklaması olmadan yönetici onayı kabul edilmemeli");
            });

            //------------------------------------------------------------------------ denge farkı ve kalıntı atık
            d.Test("İşleme partisinde denge farkı eşiği aşılırsa açıklama zorunlu; kapanınca girdi düşer, kalıntı stoğa girer", app =>
            {
                long a1 = AlanId(app, "A1");
                long d1 = AlanId(app, "D1");
                long ahsap = Kod(app, "15 01 03");
                long kal = Kod(app, "19 12 07");

                // Seeds an opening stock of 2000 kg in A1, which the later checks count on.
                app.Kaydet("stok_hareket", new Kayit { ["tarih"] = Tr.Simdi(), ["kaynak_tur"] = "acilis", ["atik_kodu_id"] = ahsap, ["depo_alani_id"] = a1, ["giris_kg"] = 2000 }, null, null, KaydetSecenek.SessizSecenek);

                // A local function returns new records on each call, so the failed save and the
                // accepted save do not share item objects.
                Kayit[] PartiKalemleri() => new[]
                {
                    new Kayit { ["tur"] = "girdi", ["atik_kodu_id"] = ahsap, ["depo_alani_id"] = a1, ["miktar_kg"] = 1000 },
                    new Kayit { ["tur"] = "kalinti_atik", ["atik_kodu_id"] = kal, ["depo_alani_id"] = d1, ["miktar_kg"] = 900 },
                    new Kayit { ["tur"] = "fire_nem", ["miktar_kg"] = 20 },
                };

                // Items account for 900 + 20 of the 1000 kg input, leaving 80 kg unexplained,
                // which is 8 percent; without an explanation the close is expected to fail.
                HataBekle(app, () => app.Kaydet("isleme_parti", KapaliParti(), null, PartiKalemleri(), KaydetSecenek.SessizSecenek),
                    "fark açıklaması", "%8 denge farkında açıklamasız kapanış engellenmeli");

                decimal onceki = Atd.Stok(app, kal, null, d1);
                var baslik = KapaliParti();
                baslik["fark_aciklamasi"] = "Test: kırıcıda toz kaybı tartılmadı";
                long id = app.Kaydet("isleme_parti", baslik, null, PartiKalemleri(), KaydetSecenek.SessizSecenek);

                var parti = app.Bul("isleme_parti", id)!;
                // No product output line exists in this batch, so the yield is expected to be 0
                // while the balance difference is 8.
                app.Dogrula(Math.Abs(parti.Ondalik("denge_farki_orani") - 8m) < 0.01m && Math.Abs(parti.Ondalik("verim_orani")) < 0.01m,
                    "Denge farkı %8, verim %0 olmalı; bulunan: " + parti.Metin("denge_farki_orani") + " / " + parti.Metin("verim_orani"));

                // Expects 2000 − 1000 = 1000 kg, which also shows that the rejected attempt above
                // did not consume stock.
                app.Dogrula(Math.Abs(Atd.Stok(app, ahsap, null, a1) - 1000m) < 0.01m,
                    "Girdi düşülünce A1'de 1.000 kg ahşap ambalaj kalmalı.");
                app.Dogrula(Math.Abs(Atd.Stok(app, kal, null, d1) - onceki - 900m) < 0.01m,
                    "Kalıntı (19 12 07) D1 alanına 900 kg girmeli.");

                // The explanation is filled in so that the only expected reason for failure is the
                // 5000 kg input exceeding the 1000 kg left in A1.
                HataBekle(app, () => app.Kaydet("isleme_parti", new Kayit
                {
                    ["tarih"] = Tr.Bugun(), ["hat"] = "kirici", ["durum"] = "kapandi", ["fark_aciklamasi"] = "x",
                }, null, new[] { new Kayit { ["tur"] = "girdi", ["atik_kodu_id"] = ahsap, ["depo_alani_id"] = a1, ["miktar_kg"] = 5000 } }, KaydetSecenek.SessizSecenek),
                    "stok yetersiz", "Stoktan fazla girdi ile parti kapatılamamalı");
            });

            //------------------------------------------------------------------------ MoTAT mutabakatı
            d.Test("MoTAT mutabakatı: tolerans dışı fark yakalanır, düzeltilen beyan eşleşir, litre kg'a çevrilir", app =>
            {
                long boya = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `unvan` = 'Dilovası Boya ve Kimya San. A.Ş.'");
                long kirliAmbalaj = Kod(app, "15 01 10*");
                const string no = "TEST-UATF-0001";

                // The UATF number is passed as an item extra so the line item carries it for
                // matching.
                long id = TartimGiris(app, boya, kirliAmbalaj, AlanId(app, "C1"), 2000, null, new Kayit { ["uatf_no"] = no });
                var kalem = app.Kalemler("tartim", id)[0];
                app.Dogrula(kalem.Metin("mutabakat_durum") == "bekliyor", "UATF içe aktarılmadan kalem \"UATF bekleniyor\" olmalı, bulunan: " + kalem.Metin("mutabakat_durum"));

                // Declares 2100 kg against a scale acceptance of 2000 kg, giving a difference of
                // −100 kg, about 4.8 percent of 2100.
                long u = app.Kaydet("uatf_kayit", new Kayit
                {
                    ["uatf_no"] = no, ["duzenleme_zamani"] = Tr.Simdi(), ["uretici_cari_id"] = boya,
                    ["plaka"] = "41 TST 01", ["atik_kodu_id"] = kirliAmbalaj,
                    ["beyan_miktar"] = 2100, ["birim"] = "kg", ["tesis_kabul_kg"] = 2000, ["motat_durum"] = "tesis_onayladi",
                }, null, null, KaydetSecenek.SessizSecenek);
                var kayit = app.Bul("uatf_kayit", u)!;
                app.Dogrula(kayit.Metin("mutabakat_durum") == "tolerans_disi_fark" && Math.Abs(kayit.Ondalik("fark_kg") + 100m) < 0.01m,
                    "Beyan 2.100 / kantar 2.000 kg: %4,8 fark tolerans dışı olmalı; bulunan: " + kayit.Metin("mutabakat_durum") + " " + kayit.Metin("fark_kg"));
                app.Dogrula(app.Kalemler("tartim", id)[0].Metin("mutabakat_durum") == "fark_var", "Kantar kalemi \"tolerans dışı fark\" görünmeli.");

                // Updates only the declared amount on the existing record `u`; 2020 kg is about 1
                // percent off the 2000 kg weighing.
                app.Kaydet("uatf_kayit", new Kayit { ["beyan_miktar"] = 2020 }, u, null, KaydetSecenek.SessizSecenek);
                kayit = app.Bul("uatf_kayit", u)!;
                // Besides the status, the record is expected to point back to the weighing saved
                // at the start of this test.
                app.Dogrula(kayit.Metin("mutabakat_durum") == "eslesti" && kayit.Tam("eslesen_tartim_id") == id,
                    "Beyan 2.020 kg (%1) ve tesis kabulü kantarla aynıyken eşleşmeli; bulunan: " + kayit.Metin("mutabakat_durum"));
                app.Dogrula(app.Kalemler("tartim", id)[0].Metin("mutabakat_durum") == "eslesti", "Kantar kalemi \"eşleşti\" olmalı.");

                // This record has no producer, plate or acceptance weight, so no weighing can
                // match it and the status is expected to be "tartim_yok".
                long litreId = app.Kaydet("uatf_kayit", new Kayit
                {
                    ["uatf_no"] = "TEST-UATF-0002", ["duzenleme_zamani"] = Tr.Simdi(),
                    ["atik_kodu_id"] = Kod(app, "13 02 05*"), ["beyan_miktar"] = 1000, ["birim"] = "litre",
                }, null, null, KaydetSecenek.SessizSecenek);
                var litre = app.Bul("uatf_kayit", litreId)!;
                // A 1000 litre declaration is expected to be converted to 880 kg.
                app.Dogrula(Math.Abs(litre.Ondalik("beyan_kg") - 880m) < 0.01m && litre.Metin("mutabakat_durum") == "tartim_yok",
                    "1.000 litre atık yağ 0,88 yoğunlukla 880 kg olmalı ve tartımsız görünmeli; bulunan: " + litre.Metin("beyan_kg") + " " + litre.Metin("mutabakat_durum"));
            });

            //------------------------------------------------------------------------ kilitli dönem, eksi stok, denetim
            d.Test("Kilitli kütle denge dönemi değiştirilemez; eksi stoğa düşüren çıkış ve tehlikeli atıkta UATF'siz kabul engellenir", app =>
            {
                // Takes the first locked monthly mass-balance period from the demo data.
                var donem = app.Db.Satir("SELECT * FROM `beyan_donem` WHERE `durum` = 'kilitlendi' AND `tur` = 'kds_aylik' ORDER BY `id` LIMIT 1");
                app.Dogrula(donem != null, "Demo verisinde kilitli dönem olmalı.");
                // The assertion above already records the failure, so the remaining checks are
                // skipped instead of failing on a null period.
                if (donem == null) { return; }

                // When the locked period has no completed weighing, the edit-lock check below is
                // skipped.
                var tartim = app.Db.Satir("SELECT * FROM `tartim` WHERE `tarih` >= ? AND `tarih` <= ? AND `durum` = 'tamamlandi' ORDER BY `id` LIMIT 1", donem.Metin("baslangic"), donem.Metin("bitis"));
                if (tartim != null)
                {
                    HataBekle(app, () => app.Kaydet("tartim", new Kayit { ["aciklama"] = "Kilitli dönemde düzeltme denemesi" }, tartim.Id, null, KaydetSecenek.SessizSecenek),
                        "kilitli", "Kilitli dönemdeki kantar fişi düzeltilememeli");
                }

                // The end date gets "23:59:59" appended because stock movement dates include a
                // time, so moves on the last day of the period are also counted.
                long kilitli = app.Db.DegerTam("SELECT COUNT(*) FROM `stok_hareket` WHERE `kilitli` = 1 AND `tarih` >= ? AND `tarih` <= ?", donem.Metin("baslangic"), donem.Metin("bitis") + " 23:59:59");
                app.Dogrula(kilitli > 0, "Kilitli dönemin stok hareketleri kilitli işaretlenmeli.");

                // Reopening a locked period without a stated reason is expected to fail with a
                // message about the justification.
                HataBekle(app, () => app.Kaydet("beyan_donem", new Kayit { ["durum"] = "kontrol_edildi" }, donem.Id, null, KaydetSecenek.SessizSecenek),
                    "gerekçe", "Kilit gerekçesiz açılamamalı");

                long pet = app.Db.DegerTam("SELECT `id` FROM `urun` WHERE `urun_kodu` = 'PET'");
                long b1 = AlanId(app, "B1");
                long alici = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `unvan` = 'Anadolu Granül Plastik San. Ltd. Şti.'");

                decimal stok = Atd.Stok(app, null, pet, b1);
                // For an outbound weighing the second reading is the heavier one, so net is `stok`
                // + 5000 kg, 5 t more than what B1 holds; the cast drops any fraction of a
                // kilogram.
                HataBekle(app, () => app.Kaydet("tartim", new Kayit
                {
                    ["yon"] = "cikis", ["cari_id"] = alici, ["plaka"] = "54 AGP 120",
                    ["ilk_tartim_kg"] = 9000, ["ikinci_tartim_kg"] = 9000 + (long)stok + 5000, ["durum"] = "tamamlandi",
                }, null, new[] { new Kayit { ["urun_id"] = pet, ["depo_alani_id"] = b1 } }, KaydetSecenek.SessizSecenek),
                    "stok yetersiz", "Stoktan 5 ton fazla PET sevki engellenmeli");

                long boya = app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `unvan` = 'Dilovası Boya ve Kimya San. A.Ş.'");
                // A hazardous code with no `uatf_no` on the item is expected to be refused.
                HataBekle(app, () => TartimGiris(app, boya, Kod(app, "15 01 10*"), AlanId(app, "C1"), 900),
                    "uatf", "Tehlikeli atık UATF numarası olmadan kabul edilmemeli");
                // The UATF number is now present, so the expected refusal comes from A1 not being
                // a suitable area for hazardous waste.
                HataBekle(app, () => TartimGiris(app, boya, Kod(app, "15 01 10*"), AlanId(app, "A1"), 900, null, new Kayit { ["uatf_no"] = "TEST-UATF-0003" }),
                    "tehlikeli atığa uygun", "Tehlikeli atık uygun olmayan depo alanına alınmamalı");
            });
        }
    }
}
