// Stand-in for the CY framework (CY.Arayuz): the WPF shell (Windows only; WPF cannot run here).
// Written from shared/DESIGN.md; not the original framework.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

internal static class Kabuk
{
    private static Application Uygulamasi()
    {
        var a = Application.Current ?? new Application();
        foreach (var (ad, renk) in new[] { ("TextBrush", Colors.Black), ("DangerBrush", Color.FromRgb(0xDC, 0x26, 0x26)), ("LineBrush", Colors.LightGray), ("CardAltBrush", Color.FromRgb(0xF5, 0xF5, 0xF5)) })
            a.Resources[ad] = new SolidColorBrush(renk);
        return a;
    }

    /// <summary>Draws a registered page ("s:ad") or report ("r:ad") with its parameters.</summary>
    internal static FrameworkElement Ciz(Uygulama app, string hedef, IDictionary<string, object?> parametreler)
    {
        var kap = new ContentControl();
        var b = new SayfaBaglami(app, parametreler);
        var tablo = hedef.StartsWith("r:", StringComparison.Ordinal) ? app.Davranis.Raporlar : app.Davranis.Sayfalar;
        var f = tablo[hedef[2..]];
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

    internal static int Calistir(ArayuzSektoru sektor, Uygulama app)
    {
        var a = Uygulamasi();
        var sekmeler = new TabControl();
        var pano = Ui.Dikey(12, [.. app.Davranis.PanoOzeller.Values.Select(p => p(app) as UIElement)]);
        sekmeler.Items.Add(new TabItem { Header = "Pano", Content = new ScrollViewer { Content = pano } });
        foreach (var ad in app.Davranis.Sayfalar.Keys) sekmeler.Items.Add(new TabItem { Header = ad, Content = new ScrollViewer { Content = Ciz(app, "s:" + ad, new Dictionary<string, object?>()) } });
        foreach (var ad in app.Davranis.Raporlar.Keys) sekmeler.Items.Add(new TabItem { Header = ad, Content = new ScrollViewer { Content = Ciz(app, "r:" + ad, new Dictionary<string, object?>()) } });
        return a.Run(new Window { Title = sektor.Marka.Ad, Width = 1280, Height = 860, Content = sekmeler });
    }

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
