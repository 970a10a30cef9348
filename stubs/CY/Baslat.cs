// Stand-in for the CY framework (CY.Arayuz): program start and its modes (--demo, --test, --ekran,
// window). The headless modes touch no WPF type. Written from the call sites in src/; not the original framework.
using System.Runtime.CompilerServices;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>The sector's schema: the embedded resource "sema.sql" of the sector's assembly.</summary>
    public static string Sema(ArayuzSektoru sektor)
    {
        var asm = sektor.GetType().Assembly;
        string? ad = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("sema.sql", StringComparison.Ordinal));
        if (ad is null) return string.Empty;
        using var r = new StreamReader(asm.GetManifestResourceStream(ad)!);
        return r.ReadToEnd();
    }

    /// <summary>Opens the database, runs the schema, registers the sector and runs the Baslangic hooks.</summary>
    public static Uygulama Ac(ArayuzSektoru sektor, string yol)
    {
        var d = new Davranis();
        string? klasor = Path.GetDirectoryName(Path.GetFullPath(yol));
        if (klasor is not null) Directory.CreateDirectory(klasor);
        var app = new Uygulama(yol, d, Sema(sektor));
        sektor.Davranislar(d);
        foreach (var f in d.Baslangiclar) f(app);
        return app;
    }

    private static void Sil(string yol)
    {
        foreach (var y in new[] { yol, yol + "-wal", yol + "-shm", yol + "-journal" }) if (File.Exists(y)) File.Delete(y);
    }

    /// <summary>Fills a new database at the path with every Demo hook.</summary>
    public static Uygulama DemoKur(ArayuzSektoru sektor, string yol, Action<string, string>? bildir = null)
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Sil(yol);
        var app = Ac(sektor, yol);
        if (bildir is not null) app.Bildirildi += bildir;
        foreach (var f in app.Davranis.Demolar) f(app);
        return app;
    }

    /// <summary>Runs every Test hook, each on its own copy of one demo database; returns (name, failures).</summary>
    public static List<(string Ad, List<string> Hatalar)> TestleriCalistir(ArayuzSektoru sektor, Action<string>? yaz = null)
    {
        string klasor = Path.Combine(Path.GetTempPath(), "cy-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(klasor);
        string demo = Path.Combine(klasor, "demo.db");
        List<(string, List<string>)> sonuc = [];
        try
        {
            List<(string Ad, Action<Uygulama> Govde)> testler;
            using (var kur = DemoKur(sektor, demo)) testler = kur.Davranis.Testler;
            for (int i = 0; i < testler.Count; i++)
            {
                string kopya = Path.Combine(klasor, "test" + i + ".db");
                File.Copy(demo, kopya, true);
                using var app = Ac(sektor, kopya);
                List<string> hatalar;
                try { app.Davranis.Testler[i].Govde(app); hatalar = app.DogrulamaHatalari; }
                catch (Exception ex) { hatalar = [.. app.DogrulamaHatalari, ex.GetType().Name + ": " + ex.Message]; }
                sonuc.Add((testler[i].Ad, hatalar));
                yaz?.Invoke((hatalar.Count == 0 ? "PASS " : "FAIL ") + testler[i].Ad + string.Concat(hatalar.Select(h => "\n    - " + h)));
            }
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(klasor, true); } catch (IOException) { }
        }
        return sonuc;
    }

    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        string? ekran = null, yol = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--ekran" && i + 1 < args.Length) ekran = args[++i];
            else if (!args[i].StartsWith("--", StringComparison.Ordinal)) yol ??= args[i];
        }
        yol ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd + ".db");
        try
        {
            if (args.Contains("--test"))
            {
                var sonuc = TestleriCalistir(sektor, Console.WriteLine);
                int kalan = sonuc.Count(s => s.Hatalar.Count > 0);
                Console.WriteLine((sonuc.Count - kalan) + " passed, " + kalan + " failed");
                return kalan;
            }
            if (args.Contains("--demo"))
            {
                using var app = DemoKur(sektor, yol, (tur, mesaj) => Console.WriteLine("  [" + tur + "] " + mesaj));
                Console.WriteLine("Demo verisi: " + Path.GetFullPath(yol));
                foreach (var t in app.Db.Kolon("SELECT `name` FROM `sqlite_master` WHERE `type` = 'table' AND `name` NOT LIKE 'sqlite_%' ORDER BY `name`").Select(Cevir.Metin))
                    Console.WriteLine(t + ": " + app.Db.DegerTam("SELECT COUNT(*) FROM " + app.Db.Q(t)));
                return 0;
            }
            using (var app = Ac(sektor, yol))
            {
                if (OperatingSystem.IsWindows()) return ekran is not null ? EkranlariKaydet(sektor, app, ekran) : Pencere(sektor, app);
            }
            Console.WriteLine(sektor.Marka.Ad + ": the window needs Windows; here use --demo [file], --test, or --ekran <folder> (Windows).");
            return 2;
        }
        catch (Hata h)
        {
            Console.Error.WriteLine("Hata: " + h.Message);
            return 1;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Pencere(ArayuzSektoru sektor, Uygulama app) => Kabuk.Calistir(sektor, app);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int EkranlariKaydet(ArayuzSektoru sektor, Uygulama app, string klasor) => Kabuk.Ekranlar(sektor, app, klasor);
}
