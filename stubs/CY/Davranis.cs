// Stand-in for the CY framework (CY.Veri): the registry that stores what a sector registers.
// Written from the call sites in src/; not the original framework.
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

/// <summary>Per-sector hook registry. Registration methods are not overloaded (the lambdas are implicitly typed).</summary>
public class Davranis
{
    private static List<T> Liste<T>(Dictionary<string, List<T>> d, string tablo)
        => d.TryGetValue(tablo, out var l) ? l : d[tablo] = [];

    public Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> Sanallar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Kayit, Uygulama, object?>> DetayEkleri { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new(StringComparer.Ordinal);
    public Dictionary<(string Tablo, int No), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public Dictionary<string, List<(string Alan, Func<Uygulama, object?> Deger)>> Varsayilanlar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Action<Kayit, Uygulama, long?>>> FormOnceler { get; } = new(StringComparer.Ordinal);
    public SortedDictionary<int, Func<Uygulama, object?>> PanoOzeller { get; } = [];
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new(StringComparer.Ordinal);
    public List<Action<Uygulama>> Baslangiclar { get; } = [];
    public List<Action<Uygulama>> Demolar { get; } = [];
    public List<(string Ad, Action<Uygulama> Govde)> Testler { get; } = [];

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesap) => Liste(Sanallar, tablo).Add((alan, hesap));
    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Liste(KaydetOnceler, tablo).Add(f);
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => Liste(KaydetSonralar, tablo).Add(f);
    public void SilOnce(string tablo, Action<Kayit, Uygulama> f) => Liste(SilOnceler, tablo).Add(f);
    public void SilSonra(string tablo, Action<Kayit, Uygulama> f) => Liste(SilSonralar, tablo).Add(f);
    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> f) => ListeKosullari[tablo] = f;
    public void DetayEk(string tablo, Func<Kayit, Uygulama, object?> f) => DetayEkleri[tablo] = f;
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> f) => SatirRenkleri[tablo] = f;
    public void IslemKosulu(string tablo, int islemNo, Func<Kayit, Uygulama, bool> f) => IslemKosullari[(tablo, islemNo)] = f;
    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> f) => Liste(Varsayilanlar, tablo).Add((alan, f));
    public void FormOnce(string tablo, Action<Kayit, Uygulama, long?> f) => Liste(FormOnceler, tablo).Add(f);
    public void PanoOzel(int sira, Func<Uygulama, object?> f) => PanoOzeller[sira] = f;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object?> f) => Raporlar[ad] = f;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> f) => Sayfalar[ad] = f;
    public void BelgeKosulu(string belgeAdi, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belgeAdi] = f;
    public void Baslangic(Action<Uygulama> f) => Baslangiclar.Add(f);
    public void Demo(Action<Uygulama> f) => Demolar.Add(f);
    public void Test(string ad, Action<Uygulama> govde) => Testler.Add((ad, govde));
}
