using AtikDenge;
using CY.Arayuz;
using CY.Veri;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AtikDenge.Tests;

/// <summary>Test databases: one demo built through the program's own start path, copied per test.</summary>
public static class Ortam
{
    private static readonly string Klasor = Directory.CreateTempSubdirectory("atd-test-").FullName;
    private static readonly Lazy<string> Demo = new(() =>
    {
        string yol = Yol("demo");
        using (Baslat.DemoKur(new AtikDengeSektoru(), yol)) { }
        return yol;
    });

    public static string Yol(string ad) => Path.Combine(Klasor, ad + "-" + Guid.NewGuid().ToString("N") + ".db");

    /// <summary>A fresh copy of the demo database, opened as the program opens it (no user = manager).</summary>
    public static Uygulama DemoAc()
    {
        string kopya = Yol("kopya");
        File.Copy(Demo.Value, kopya);
        return Baslat.Ac(new AtikDengeSektoru(), kopya);
    }

    /// <summary>Runs the program's entry point and returns its exit code and console output.</summary>
    public static (int Kod, string Cikti) Calistir(params string[] args)
    {
        var eski = Console.Out;
        var yaz = new StringWriter();
        Console.SetOut(yaz);
        try { return (Giris.Main(args), yaz.ToString()); }
        finally { Console.SetOut(eski); }
    }

    public static long Kod(Uygulama app, string kod) => Atd.AtikIdBul(app, kod) ?? 0;
    public static long Alan(Uygulama app, string kod) => app.Db.DegerTam("SELECT `id` FROM `depo_alani` WHERE `kod` = ?", kod);
    public static long Cari(Uygulama app, string unvan) => app.Db.DegerTam("SELECT `id` FROM `cari` WHERE `unvan` = ?", unvan);
}
