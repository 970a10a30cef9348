// Stand-in for the CY framework (CY.Arayuz): the plain WPF shell (Windows only; WPF cannot run here).
// First run, sign-in, main window (dashboard, pages, reports, lists), list, record and form windows.
// Its data comes from Kayitlar, which runs without WPF. Written from the call sites in src/; not the original framework.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

internal sealed class Kabuk(ArayuzSektoru sektor, Uygulama app) : IKabuk
{
    private readonly List<(string Tablo, Action Yenile)> acikListeler = [];

    private static Application Uygulamasi()
    {
        var a = Application.Current ?? new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        foreach (var (ad, renk) in new[] { ("TextBrush", Colors.Black), ("DangerBrush", Color.FromRgb(0xDC, 0x26, 0x26)), ("LineBrush", Colors.LightGray), ("CardAltBrush", Color.FromRgb(0xF5, 0xF5, 0xF5)) })
            a.Resources[ad] = new SolidColorBrush(renk);
        return a;
    }

    /// <summary>Draws a registered page ("s:ad") or report ("r:ad") with its parameters; Yenile redraws it.</summary>
    internal static FrameworkElement Ciz(Uygulama app, string hedef, IDictionary<string, object?> parametreler)
    {
        var kap = new ContentControl();
        var b = new SayfaBaglami(app, parametreler);
        var f = (hedef.StartsWith("r:", StringComparison.Ordinal) ? app.Davranis.Raporlar : app.Davranis.Sayfalar)[hedef[2..]];
        void Yeniden()
        {
            var sonuc = f(app, b);
            if (sonuc is SayfaIcerigi s)
            {
                var ust = new DockPanel();
                var aks = Ui.Yatay(8, [.. s.Aksiyonlar]);
                DockPanel.SetDock(aks, Dock.Right);
                ust.Children.Add(aks);
                ust.Children.Add(Ui.Dikey(2, s.Baslik is null ? null : Ui.Yazi(s.Baslik, boyut: 20, kalin: true), s.AltBaslik is null ? null : Ui.Yazi(s.AltBaslik, true)));
                kap.Content = Ui.Dikey(12, ust, s.Icerik);
            }
            else kap.Content = sonuc as UIElement ?? Ui.Yazi(Cevir.Metin(sonuc));
        }
        b.Ciz = Yeniden;
        Yeniden();
        return kap;
    }

    private static Window Pencere(string baslik, UIElement icerik, double w = 900, double h = 640)
        => new() { Title = baslik, Width = w, Height = h, Content = new ScrollViewer { Content = new Border { Padding = new Thickness(16), Child = icerik } } };

    internal static int Calistir(ArayuzSektoru sektor, Uygulama app)
    {
        var a = Uygulamasi();
        var kabuk = new Kabuk(sektor, app);
        Gezgin.Kabuk = kabuk;
        Ileti.SorIslevi = (m, b, e, h) => MessageBox.Show(m + "\n\n" + e + " / " + h, b, MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        Ileti.DosyaSecIslevi = filtre => new Microsoft.Win32.OpenFileDialog { Filter = filtre } is var d && d.ShowDialog() == true ? d.FileName : null;
        Ileti.KopyalaIslevi = Clipboard.SetText;
        Ileti.Bildirildi += m => MessageBox.Show(m, sektor.Marka.Ad);
        app.Bildirildi += (tur, m) => MessageBox.Show(m, sektor.Marka.Ad, MessageBoxButton.OK, tur == "hata" ? MessageBoxImage.Error : tur == "uyari" ? MessageBoxImage.Warning : MessageBoxImage.Information);
        KayitIslemleri.Degisti += (tablo, _) => { foreach (var l in kabuk.acikListeler.Where(l => l.Tablo == tablo).ToList()) l.Yenile(); };
        // An error outside KayitIslemleri.Dene (a file in use, a duplicate number) is shown, and the program goes on.
        a.DispatcherUnhandledException += (_, e) => { MessageBox.Show(e.Exception.Message, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error); e.Handled = true; };
        return a.Run(kabuk.IlkPencere());
    }

    /// <summary>Shows the main window as the application's main window, then closes the first-run or sign-in window.</summary>
    private void AnaPencereyeGec(Window ilk)
    {
        var ana = AnaPencere();
        Application.Current.MainWindow = ana;
        ana.Show();
        ilk.Close();
    }

    /// <summary>First run (empty database), sign-in when users exist, else the main window as manager.</summary>
    private Window IlkPencere()
    {
        var m = sektor.Marka;
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `ayar` WHERE `anahtar` = 'firma_adi'") == 0)
        {
            var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi, true);
            YerTutucu.SetMetin(firma, sektor.FirmaOrnegi);
            Window? w = null;
            void Basla(bool demo)
            {
                if (demo) foreach (var f in app.Davranis.Demolar) f(app);
                else if (string.IsNullOrWhiteSpace(firma.Deger)) { MessageBox.Show(sektor.FirmaEtiketi + "?"); return; }
                if (!demo) app.AyarYaz("firma_adi", firma.Deger!.Trim());
                AnaPencereyeGec(w!);
            }
            return w = Pencere(m.Ad, Ui.Dikey(12, Ui.Yazi(m.Ad, boyut: 26, kalin: true), Ui.Yazi(sektor.GirisBasligi, true),
                Ui.Dikey(4, [.. m.GirisMaddeleri.Select(g => (UIElement)Ui.Yazi("• " + g.Split('|').Last()))]), firma,
                Ui.Yatay(8, Ui.Buton("Başla", "ana", null, () => Basla(false)), Ui.Buton("Demo verisiyle başla (" + sektor.DemoFirmaAdi + ")", "ikincil", null, () => Basla(true)))), 640, 560);
        }
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici` WHERE `aktif` = 1") == 0) return AnaPencere();
        var eposta = Ui.Metin("E-posta");
        var sifre = new PasswordBox();
        Window? g = null;
        void Gir(bool yonetici)
        {
            if (!yonetici && !app.Kimlik.GirisYap(eposta.Deger ?? string.Empty, sifre.Password)) { MessageBox.Show("E-posta ya da şifre hatalı."); return; }
            AnaPencereyeGec(g!);
        }
        return g = Pencere(m.Ad + " — giriş", Ui.Dikey(10, Ui.Yazi(m.Ad, boyut: 22, kalin: true), eposta, Ui.Yazi("Şifre"), sifre,
            Ui.Yatay(8, Ui.Buton("Giriş", "ana", null, () => Gir(false)), Ui.Buton("Yönetici olarak devam et", "hayalet", null, () => Gir(true)))), 420, 360);
    }

    private Window AnaPencere()
    {
        var sekmeler = new TabControl();
        // A tab is drawn anew each time it is selected, so that its figures follow the data.
        void SeciliyiCiz() { if (sekmeler.SelectedItem is TabItem { Tag: Func<UIElement?> ciz } t) t.Content = new ScrollViewer { Content = ciz() }; }
        sekmeler.SelectionChanged += (_, e) => { if (ReferenceEquals(e.OriginalSource, sekmeler)) SeciliyiCiz(); };
        void Sekme(string baslik, Func<UIElement?> ciz) => sekmeler.Items.Add(new TabItem { Header = baslik, Tag = ciz });
        Sekme("Pano", () => Ui.Dikey(12, [.. app.Davranis.PanoOzeller.Values.Select(p => p(app) as UIElement)]));
        foreach (var ad in app.Davranis.Sayfalar.Keys) Sekme(ad, () => Ciz(app, "s:" + ad, new Dictionary<string, object?>()));
        foreach (var ad in app.Davranis.Raporlar.Keys) Sekme(ad, () => Ciz(app, "r:" + ad, new Dictionary<string, object?>()));
        Sekme("Listeler", () => Ui.Dikey(6, [.. Kayitlar.Tablolar(app).Select(t => (UIElement)Ui.Baglanti(t, () => Liste(t, null)))]));
        if (app.Kimlik.Yonetici) Sekme("Ayarlar", AyarSekmesi);
        sekmeler.SelectedIndex = 0;
        if (sekmeler.SelectedItem is TabItem { Content: null }) SeciliyiCiz();
        return new Window { Title = sektor.Marka.Ad + " — " + (app.Ayar("firma_adi") ?? string.Empty), Width = 1280, Height = 860, Content = sekmeler };
    }

    /// <summary>Ayarlar › Program ayarları (manager): the company name and each program setting, saved with AyarYaz.</summary>
    private UIElement AyarSekmesi()
    {
        var kutular = Kayitlar.Ayarlar(app).Select(a => (a.Anahtar, Kutu: Ui.Metin(a.Etiket + " (" + a.Anahtar + ")", a.Deger))).ToList();
        return Ui.Dikey(8, [Ui.UstBaslik("Program ayarları"), .. kutular.Select(k => (UIElement)k.Kutu), Ui.Buton("Kaydet", "ana", null, () =>
        {
            Kayitlar.AyarlariKaydet(app, kutular.ToDictionary(k => k.Anahtar, k => k.Kutu.Deger));
            app.Bildir("basari", "Ayarlar kaydedildi.");
        })]);
    }

    /// <summary>A form input: the password box, a choice of the column's option labels, or a text box.</summary>
    private (string Alan, UIElement Kutu, Func<string?> Deger) Girdi(string tablo, string alan, string? metin)
    {
        if (alan == Kayitlar.Sifre) { var p = new PasswordBox(); return (alan, Ui.Dikey(2, Ui.Yazi("şifre (boş bırakılırsa değişmez)"), p), () => p.Password); }
        var secenekler = Kayitlar.Secenekler(app, tablo, alan);
        if (secenekler.Count > 0) { var s = Ui.Secim(alan, secenekler.Select(o => new SecimOgesi(o.Deger, o.Etiket)), metin, "—"); return (alan, s, () => s.SeciliDeger); }
        var m = Ui.Metin(alan, metin);
        return (alan, m, () => m.Deger);
    }

    public void Liste(string tablo, object? filtre)
    {
        var kap = new ContentControl();
        void Doldur()
        {
            var satirlar = Kayitlar.Liste(app, tablo, filtre);
            var alanlar = satirlar.FirstOrDefault()?.Kayit.Select(x => x.Key).ToArray() ?? [];
            kap.Content = Ui.YatayKaydirici(Ui.Tablo([.. alanlar.Select(a => new TabloSutunu(a))],
                satirlar.Select(s => alanlar.Select(a => (object?)app.Goster(tablo, a, s.Kayit[a])).ToArray()),
                null, i => Ac(tablo, satirlar[i].Kayit.Id), "Kayıt yok.", true, i => satirlar[i].Renk, true));
        }
        Doldur();
        acikListeler.Add((tablo, Doldur));
        var w = Pencere(tablo, Ui.Dikey(8, Ui.Buton("Yeni", "ana", null, () => YeniKayit(tablo)), kap), 1100, 700);
        w.Closed += (_, _) => acikListeler.RemoveAll(l => l.Yenile == Doldur);
        w.Show();
    }

    public void Ac(string tablo, long id)
    {
        var g = Kayitlar.Gorunum(app, tablo, id);
        Window? w = null;
        var eylemler = new List<UIElement>
        {
            Ui.Buton("Düzenle", "ikincil", null, () => { if (Duzenle(tablo, id)) { w?.Close(); Ac(tablo, id); } }),
            Ui.Buton("Sil", "tehlike", null, () =>
            {
                if (Ileti.Sor("Kayıt silinsin mi?", tablo, "Sil", "Vazgeç") && KayitIslemleri.Dene(app, () => app.Sil(tablo, id))) { KayitIslemleri.Duyur(tablo, id); w?.Close(); }
            }),
        };
        eylemler.AddRange(g.Belgeler.Select(b => (UIElement)Ui.Buton(b, "hayalet", null, () => Ileti.Baglanti(ArayuzUzantilari.BelgeDosyasi(app, b, g.Kayit)))));
        eylemler.AddRange(g.Islemler.Where(i => i.Sayfa is not null).Select(i => (UIElement)Ui.Buton(i.Ad, "ana", null,
            () => Pencere(i.Ad, Ciz(app, "s:" + i.Sayfa, new Dictionary<string, object?> { ["id"] = id }), 1200, 800).Show())));
        var detay = app.Davranis.DetayEkleri.TryGetValue(tablo, out var d) ? d(g.Kayit, app) as UIElement : null;
        var kalemler = g.KalemAlanlari.Count == 0 ? null
            : Ui.Bolum("Kalemler", Ui.YatayKaydirici(Ui.Tablo([.. g.KalemAlanlari.Select(a => new TabloSutunu(a, Genislik: "Auto"))], g.Kalemler, emptyText: "Kalem yok.")));
        w = Pencere(tablo + " — " + app.GorunumAdi(tablo, g.Kayit), Ui.Dikey(12, Ui.Yatay(8, [.. eylemler]), Ui.TanimListesi([.. g.Alanlar.Select(a => (a.Alan, (object)a.Deger))]), kalemler, detay));
        w.Show();
    }

    /// <summary>The form window: one input per writable column and, for a table with items, a grid of them; the id when saved.</summary>
    private long? Form(string tablo, long? id, Kayit baslangic)
    {
        var girdiler = Kayitlar.FormMetinleri(app, tablo, baslangic, Kayitlar.FormAlanlari(app, tablo)).Select(x => Girdi(tablo, x.Key, x.Value)).ToList();
        var kalem = Kayitlar.KalemAlanlari(app, tablo);
        // The stored items keep their id; one blank row adds an item.
        var satirlar = kalem is { } kt
            ? (id is long i ? app.Kalemler(tablo, i) : []).Append(new Kayit())
                .Select(k => (Id: k.MetinVeyaNull("id"), Kutular: Kayitlar.FormMetinleri(app, kt.Tablo, k, kt.Alanlar).Select(x => new TextBox { Text = x.Value, MinWidth = 80 }).ToArray())).ToList()
            : [];
        long? kaydedilen = null;
        Window? w = null;
        var kaydet = Ui.Buton("Kaydet", "ana", null, () =>
        {
            var alanlar = girdiler.ToDictionary(g => g.Alan, g => g.Deger());
            var kalemler = kalem is { } kt ? satirlar.Select(s => (IReadOnlyDictionary<string, string?>)kt.Alanlar.Zip(s.Kutular, (a, k) => (a, (string?)k.Text)).Append(("id", s.Id)).ToDictionary()).ToList() : null;
            long yeni = 0;
            if (KayitIslemleri.Dene(app, () => yeni = Kayitlar.FormKaydet(app, tablo, id, alanlar, kalemler))) { kaydedilen = yeni; KayitIslemleri.Duyur(tablo, yeni); w!.Close(); }
        });
        var izgara = kalem is { } k2
            ? Ui.Bolum(k2.Tablo, Ui.YatayKaydirici(Ui.Tablo([.. k2.Alanlar.Select(a => new TabloSutunu(a, Genislik: "Auto"))], satirlar.Select(s => (object?[])s.Kutular), cizgili: false, hover: false)))
            : null;
        w = Pencere(tablo, Ui.Dikey(8, [.. girdiler.Select(g => (UIElement)g.Kutu), izgara, kaydet]), 900, 760);
        w.ShowDialog();
        return kaydedilen;
    }

    public bool Duzenle(string tablo, long id) => Form(tablo, id, Kayitlar.FormVerisi(app, tablo, id)) is not null;

    public Kayit? YeniKayit(string tablo) => Form(tablo, null, Kayitlar.YeniKayit(app, tablo)) is long id ? app.Bul(tablo, id) : null;

    public void Rapor(string ad) => Pencere(ad, Ciz(app, "r:" + ad, new Dictionary<string, object?>()), 1200, 800).Show();

    /// <summary>--ekran: each scenario drawn and saved as &lt;klasor&gt;/&lt;ad&gt;.png.</summary>
    internal static int Ekranlar(ArayuzSektoru sektor, Uygulama app, string klasor)
    {
        Uygulamasi();
        Directory.CreateDirectory(klasor);
        foreach (var s in sektor.EkranSenaryolari(app).ToList())
        {
            var e = new Border { Background = Brushes.White, Padding = new Thickness(16), Width = 1280, Child = Ciz(app, s.Hedef, s.ParametreSozlugu()) };
            e.Measure(new Size(1280, double.PositiveInfinity));
            e.Arrange(new Rect(e.DesiredSize));
            e.UpdateLayout();
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(e.ActualWidth), Math.Max(1, (int)Math.Ceiling(e.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(e);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var dosya = File.Create(Path.Combine(klasor, s.Ad + ".png"));
            enc.Save(dosya);
            Console.WriteLine(s.Ad + ".png");
        }
        return 0;
    }
}
