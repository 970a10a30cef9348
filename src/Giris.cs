/*
 * Passes a new AtikDengeSektoru and the arguments to Baslat.Calistir, whose result becomes the
 * exit code.
 */
using CY.Arayuz;
using CY.Veri;

namespace AtikDenge;

public static class Giris
{
    [System.STAThread]
    public static int Main(string[] args)
    {
        return Baslat.Calistir(new AtikDengeSektoru(), args);
    }
}
