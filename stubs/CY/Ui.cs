// Stand-in for the CY framework (CY.Arayuz): the control factory and field controls as plain WPF.
// WPF cannot run off Windows; nothing that the headless modes or the tests touch uses these types.
// Written from the call sites in src/; not the original framework.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public record SecimOgesi(string Deger, string Metin, string? Renk = null, string? Ipucu = null);
public record TabloSutunu(string Baslik, bool SagaYasla = false, string? Genislik = "*", double MinGenislik = 0, bool Gizli = false);
public enum AlanGenisligi { Tam, Yarim, UcteBir, UcteIki, Ceyrek }

/// <summary>Form grid: a wrap panel whose items take their share of the width.</summary>
public class FormIzgarasi : WrapPanel
{
    public static readonly DependencyProperty GenislikProperty =
        DependencyProperty.RegisterAttached("Genislik", typeof(AlanGenisligi), typeof(FormIzgarasi), new PropertyMetadata(AlanGenisligi.Tam));
    public static void SetGenislik(UIElement oge, AlanGenisligi genislik) => oge.SetValue(GenislikProperty, genislik);
    public static AlanGenisligi GetGenislik(UIElement oge) => (AlanGenisligi)oge.GetValue(GenislikProperty);

    protected override Size MeasureOverride(Size kisit)
    {
        double w = double.IsInfinity(kisit.Width) ? 800 : kisit.Width;
        foreach (UIElement c in Children)
            if (c is FrameworkElement f)
                f.Width = w * GetGenislik(c) switch { AlanGenisligi.Yarim => 0.5, AlanGenisligi.UcteBir => 1 / 3d, AlanGenisligi.UcteIki => 2 / 3d, AlanGenisligi.Ceyrek => 0.25, _ => 1 } - 8;
        return base.MeasureOverride(kisit);
    }
}

/// <summary>Placeholder text on a text box (shown as its tooltip).</summary>
public static class YerTutucu
{
    public static void SetMetin(DependencyObject hedef, string metin) { if (hedef is FrameworkElement f) f.ToolTip = metin; }
}

/// <summary>A labelled field: label on top, input below.</summary>
public abstract class EtiketliAlan : StackPanel
{
    private readonly TextBlock etiket = new() { Margin = new Thickness(0, 0, 0, 2) };
    protected EtiketliAlan(string? metin, UIElement girdi)
    {
        Margin = new Thickness(4);
        Etiket = metin;
        Children.Add(etiket);
        Children.Add(girdi);
    }
    public string? Etiket { get => etiket.Text; set { etiket.Text = value ?? string.Empty; etiket.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; } }
}

public class SecimAlani : EtiketliAlan
{
    private readonly ComboBox kutu;
    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosMetin, bool aranabilir = false) : base(etiket, new ComboBox { IsEditable = aranabilir })
    {
        kutu = (ComboBox)Children[1];
        if (bosMetin is not null) kutu.Items.Add(new ComboBoxItem { Content = bosMetin, Tag = null });
        foreach (var o in ogeler) kutu.Items.Add(new ComboBoxItem { Content = o.Metin, Tag = o.Deger, ToolTip = o.Ipucu, Foreground = Ui.Renk(o.Renk) ?? SystemColors.ControlTextBrush });
        SeciliDeger = secili;
        kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
    }
    public string? SeciliDeger
    {
        get => (kutu.SelectedItem as ComboBoxItem)?.Tag as string;
        set => kutu.SelectedItem = kutu.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == value);
    }
    public event EventHandler? Degisti;
}

public class SayiAlani : EtiketliAlan
{
    private readonly decimal? min, max;
    public SayiAlani(string? etiket, decimal? deger, int basamak, string? birim, decimal? min, decimal? max) : base(etiket, new DockPanel())
    {
        var satir = (DockPanel)Children[1];
        var b = new TextBlock { Text = birim ?? string.Empty, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(b, Dock.Right);
        satir.Children.Add(b);
        satir.Children.Add(Kutu = new TextBox { HorizontalContentAlignment = HorizontalAlignment.Right });
        Basamak = basamak; this.min = min; this.max = max;
        Deger = deger;
    }
    public TextBox Kutu { get; }
    public int Basamak { get; }
    public bool SabitBasamak { get; set; } = true;
    public decimal? Deger
    {
        get
        {
            if (Tr.SayiOku(Kutu.Text) is not decimal x) return null;
            return Math.Min(max ?? x, Math.Max(min ?? x, x));
        }
        set => Kutu.Text = value is null ? string.Empty : SabitBasamak ? Tr.SayiBicim(value.Value, Basamak) : Tr.SayiKisa(value.Value, Basamak);
    }
}

public class MetinAlani : EtiketliAlan
{
    private readonly TextBox kutu;
    public MetinAlani(string? etiket, string? deger, string? ipucu) : base(etiket, new TextBox { Text = deger ?? string.Empty, ToolTip = ipucu })
        => kutu = (TextBox)Children[1];
    public string? Deger { get => kutu.Text.Length == 0 ? null : kutu.Text; set => kutu.Text = value ?? string.Empty; }
}

public class TarihAlani : EtiketliAlan
{
    private readonly DatePicker kutu;
    public TarihAlani(string? etiket, DateTime? deger) : base(etiket, new DatePicker { SelectedDate = deger }) => kutu = (DatePicker)Children[1];
    public DateTime? Deger => kutu.SelectedDate;
}

public class OnayAlani : CheckBox
{
    public OnayAlani(string metin) { Content = metin; Margin = new Thickness(4); }
    public bool Deger => IsChecked == true;
}

/// <summary>Control factory: plain WPF elements; colours by name, icons blank.</summary>
public static class Ui
{
    private static readonly Dictionary<string, Color> Renkler = new(StringComparer.Ordinal)
    {
        ["kirmizi"] = Color.FromRgb(0xDC, 0x26, 0x26), ["tehlike"] = Color.FromRgb(0xDC, 0x26, 0x26),
        ["sari"] = Color.FromRgb(0xCA, 0x8A, 0x04), ["uyari"] = Color.FromRgb(0xCA, 0x8A, 0x04),
        ["yesil"] = Color.FromRgb(0x16, 0xA3, 0x4A), ["basari"] = Color.FromRgb(0x16, 0xA3, 0x4A),
        ["mavi"] = Color.FromRgb(0x25, 0x63, 0xEB), ["bilgi"] = Color.FromRgb(0x25, 0x63, 0xEB), ["ana"] = Color.FromRgb(0x25, 0x63, 0xEB),
        ["gri"] = Color.FromRgb(0x6B, 0x72, 0x80), ["turuncu"] = Color.FromRgb(0xEA, 0x58, 0x0C),
        ["turkuaz"] = Color.FromRgb(0x0D, 0x94, 0x88), ["mor"] = Color.FromRgb(0x7C, 0x3A, 0xED),
        ["hata"] = Color.FromRgb(0xDC, 0x26, 0x26),
    };

    public static Brush? Renk(string? ad) => ad is not null && Renkler.TryGetValue(ad, out var c) ? new SolidColorBrush(c) : null;

    private static T Ekle<T>(T panel, IEnumerable<UIElement?> ogeler) where T : Panel
    {
        foreach (var o in ogeler) if (o is not null) panel.Children.Add(o);
        return panel;
    }

    // ---- text and badges ----
    public static TextBlock Yazi(string metin, bool altgri = false, double boyut = 13, bool kalin = false, bool soluk = false, bool italic = false)
        => new()
        {
            Text = metin, FontSize = boyut, TextWrapping = TextWrapping.Wrap,
            FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal, FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = altgri || soluk ? Renk("gri") : SystemColors.ControlTextBrush, Opacity = soluk ? 0.75 : 1,
        };
    public static UIElement YaziKopyalanabilir(string metin, bool altgri, double boyut)
        => new TextBox { Text = metin, IsReadOnly = true, BorderThickness = new Thickness(0), FontSize = boyut, Foreground = altgri ? Renk("gri") : SystemColors.ControlTextBrush };
    public static UIElement Kalin(string metin) => Yazi(metin, kalin: true);
    public static UIElement IkiSatir(string ust, string? alt, bool kalin = false)
        => Dikey(0, Yazi(ust, kalin: kalin), alt is null ? null : Yazi(alt, true, 11));
    public static UIElement Rozet(string metin, string renk, bool kucuk = false)
        => new Border { Background = Renk(renk) ?? Brushes.Gray, CornerRadius = new CornerRadius(8), Padding = new Thickness(kucuk ? 4 : 8, 1, kucuk ? 4 : 8, 1), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = metin, Foreground = Brushes.White, FontSize = kucuk ? 11 : 12 } };
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
        => Rozet(app.Goster(tablo, alan, deger), app.Db.DegerMetin("SELECT `renk` FROM `cy_secenek` WHERE `tablo` = ? AND `alan` = ? AND `deger` = ?", tablo, alan, Cevir.Metin(deger)) ?? "gri", true);
    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? ipucu = null, Action? tikla = null)
    {
        var k = new Border { BorderBrush = Renk(renk), BorderThickness = new Thickness(0, 0, 0, 3), Padding = new Thickness(8), ToolTip = ipucu, Child = Dikey(2, Yazi(baslik, true, 11), Yazi(deger, boyut: 18, kalin: true)) };
        if (tikla is not null) k.MouseLeftButtonUp += (_, _) => tikla();
        return k;
    }
    public static UIElement Ipucu(string metin) => Yazi(metin, true, 11, italic: true);
    public static UIElement Uyari(string mesaj, string tur = "uyari")
        => new Border { BorderBrush = Renk(tur), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 4), Child = Yazi(mesaj) };
    public static UIElement Bos(string mesaj, string ikon, UIElement? eylem = null) => Dikey(8, Yazi(mesaj, true), eylem);
    public static UIElement UstBaslik(string metin) => Yazi(metin, boyut: 15, kalin: true);
    public static UIElement Bolum(string baslik, UIElement icerik) => Dikey(6, UstBaslik(baslik), icerik);
    public static FrameworkElement IlerlemeCubugu(double oran, string? renk, double yukseklik = 8)
        => new ProgressBar { Minimum = 0, Maximum = 1, Value = oran, Height = yukseklik, Foreground = Renk(renk) ?? Renk("mavi") };

    // ---- layout ----
    public static StackPanel Dikey(double aralik, params UIElement?[] ogeler)
    {
        var p = Ekle(new StackPanel(), ogeler);
        foreach (FrameworkElement f in p.Children.OfType<FrameworkElement>().Skip(1)) f.Margin = new Thickness(f.Margin.Left, aralik, f.Margin.Right, f.Margin.Bottom);
        return p;
    }
    public static Panel Yatay(double aralik, params UIElement?[] ogeler)
    {
        var p = Ekle(new StackPanel { Orientation = Orientation.Horizontal }, ogeler);
        foreach (FrameworkElement f in p.Children.OfType<FrameworkElement>().Skip(1)) f.Margin = new Thickness(aralik, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
        return p;
    }
    public static UIElement Kolonlar(double aralik, params (UIElement Oge, double Oran)[] kolonlar)
    {
        var g = new Grid();
        for (int i = 0; i < kolonlar.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(kolonlar[i].Oran, GridUnitType.Star) });
            if (kolonlar[i].Oge is FrameworkElement f && i > 0) f.Margin = new Thickness(aralik, 0, 0, 0);
            Grid.SetColumn(kolonlar[i].Oge, i);
            g.Children.Add(kolonlar[i].Oge);
        }
        return g;
    }
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 3, double aralik = 12, double minGenislik = 180)
    {
        var g = Ekle(new UniformGrid { Columns = Math.Max(1, sutun) }, ogeler);
        foreach (FrameworkElement f in g.Children.OfType<FrameworkElement>()) { f.Margin = new Thickness(aralik / 2); f.MinWidth = minGenislik; }
        return g;
    }
    public static UIElement DengeliIzgara(IEnumerable<UIElement> ogeler, int sutun = 4, double aralik = 12, double minGenislik = 180)
        => Izgara(ogeler, sutun, aralik, minGenislik);
    public static FrameworkElement Kart(UIElement icerik, string? baslik = null, UIElement? sag = null)
    {
        var ust = new DockPanel();
        if (sag is not null) { DockPanel.SetDock(sag, Dock.Right); ust.Children.Add(sag); }
        if (baslik is not null) ust.Children.Add(UstBaslik(baslik));
        return new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 6, 0, 6), Child = Dikey(8, baslik is null && sag is null ? null : ust, icerik) };
    }
    public static UIElement YatayKaydirici(UIElement icerik) => new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = icerik };
    public static UIElement Ayrac(double ust, double alt) => new Separator { Margin = new Thickness(0, ust, 0, alt) };
    public static UIElement TanimListesi(params (string Etiket, object Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < satirlar.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(satirlar[i].Etiket, true); e.Margin = new Thickness(0, 2, 12, 2);
            UIElement d = satirlar[i].Deger as UIElement ?? Yazi(Cevir.Metin(satirlar[i].Deger));
            Grid.SetRow(e, i); Grid.SetRow(d, i); Grid.SetColumn(d, 1);
            g.Children.Add(e); g.Children.Add(d);
        }
        return g;
    }
    public static Panel Form(params (UIElement Oge, AlanGenisligi Genislik)[] alanlar)
    {
        var f = new FormIzgarasi();
        foreach (var (o, g) in alanlar) { FormIzgarasi.SetGenislik(o, g); f.Children.Add(o); }
        return f;
    }

    // ---- inputs ----
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosMetin = null) => new(etiket, ogeler, secili, bosMetin);
    public static SecimAlani AramaliSecim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? ipucu, bool zorunlu)
    { var s = new SecimAlani(zorunlu && etiket is not null ? etiket + " *" : etiket, ogeler, secili, null, true) { ToolTip = ipucu }; return s; }
    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null, bool zorunlu = false, object? p5 = null, object? p6 = null)
        => new(zorunlu && etiket is not null ? etiket + " *" : etiket, deger, ipucu);
    public static SayiAlani Sayi(string? etiket, decimal? deger, int basamak, string? birim = null, bool buyuk = false, object? p6 = null, object? p7 = null, decimal? min = null, decimal? max = null)
    {
        var s = new SayiAlani(etiket, deger, basamak, birim, min, max);
        if (buyuk) s.Kutu.FontSize = 28;
        return s;
    }
    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);
    public static OnayAlani OnayKutusu(string metin) => new(metin);
    public static Button Buton(string metin, string stil, string? ikon, Action? tikla = null, string? ipucu = null)
    {
        var b = new Button { Content = metin, ToolTip = ipucu, Padding = new Thickness(10, 4, 10, 4) };
        if (Renk(stil) is Brush r) { b.Background = r; b.Foreground = Brushes.White; }
        if (tikla is not null) b.Click += (_, _) => tikla();
        return b;
    }
    public static FrameworkElement Baglanti(string metin, Action tikla)
    {
        var t = new TextBlock { Text = metin, Foreground = Renk("mavi"), TextDecorations = TextDecorations.Underline, Cursor = System.Windows.Input.Cursors.Hand };
        t.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        return t;
    }
    public static UIElement Segment(IEnumerable<(string Metin, bool Secili, Action Tikla)> secenekler)
        => Yatay(4, secenekler.Select(s => (UIElement)Buton(s.Metin, s.Secili ? "ana" : "ikincil", null, s.Tikla)).ToArray());

    // ---- table ----
    public static UIElement Tablo(TabloSutunu[] sutunlar, IEnumerable<object?[]> satirlar, object?[]? toplam = null, Action<int>? satir = null,
        string? emptyText = null, bool cizgili = true, Func<int, string?>? satirRengi = null, bool hover = true)
    {
        var liste = satirlar.ToList();
        if (liste.Count == 0 && emptyText is not null) return Yazi(emptyText, true);
        var g = new Grid();
        foreach (var s in sutunlar)
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                MinWidth = s.MinGenislik,
                Width = s.Genislik switch { "Auto" => GridLength.Auto, null or "*" => new GridLength(1, GridUnitType.Star), var w when w.EndsWith('*') => new GridLength(double.Parse(w[..^1], System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star), var w => new GridLength(double.Parse(w, System.Globalization.CultureInfo.InvariantCulture)) },
            });
        void Satir(int r, object?[] hucreler, bool baslik, int? indeks)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { Background = baslik ? Brushes.WhiteSmoke : cizgili && r % 2 == 0 ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(10, 0, 0, 0)) };
            if (indeks is int i && satirRengi?.Invoke(i) is string rk && Renk(rk) is SolidColorBrush b) zemin.Background = new SolidColorBrush(Color.FromArgb(40, b.Color.R, b.Color.G, b.Color.B));
            Action? tikla = indeks is int j && satir is not null ? () => satir(j) : null;
            if (tikla is not null) { zemin.Cursor = System.Windows.Input.Cursors.Hand; zemin.MouseLeftButtonUp += (_, _) => tikla(); }
            Grid.SetRow(zemin, r); Grid.SetColumnSpan(zemin, Math.Max(1, sutunlar.Length)); g.Children.Add(zemin);
            for (int c = 0; c < sutunlar.Length && c < hucreler.Length; c++)
            {
                UIElement h = hucreler[c] as UIElement ?? Yazi(Cevir.Metin(hucreler[c]), kalin: baslik);
                if (h is FrameworkElement f) { f.Margin = new Thickness(6, 3, 6, 3); if (sutunlar[c].SagaYasla) f.HorizontalAlignment = HorizontalAlignment.Right; }
                if (sutunlar[c].Gizli) h.Visibility = Visibility.Collapsed;
                // The cells lie over the background, so each one carries the row's click too.
                if (tikla is not null) h.MouseLeftButtonUp += (_, _) => tikla();
                Grid.SetRow(h, r); Grid.SetColumn(h, c); g.Children.Add(h);
            }
        }
        Satir(0, sutunlar.Select(s => (object?)s.Baslik).ToArray(), true, null);
        for (int i = 0; i < liste.Count; i++) Satir(i + 1, liste[i], false, i);
        if (toplam is not null) Satir(liste.Count + 1, toplam.Select(x => x is string s ? Kalin(s) : x).ToArray(), false, null);
        return g;
    }
}
