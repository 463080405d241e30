/*
 * Starts one of the server stand-ins on 127.0.0.1; each stops by itself after the given minutes.
 *
 * Usage: mono ServerStandIns.exe iiko [port=9080] [data file=iiko-data.json] [minutes=60]
 *        mono ServerStandIns.exe glitchtip [port=9000] [sentry key=kdspublickey] [minutes=60]
 */
using System;
using System.IO;
using System.Threading;

namespace ServerStandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string Arg(int index, string fallback) => args.Length > index ? args[index] : fallback;
            var glitchTip = Arg(0, "") == "glitchtip";
            if (!glitchTip && Arg(0, "") != "iiko")
            {
                Console.WriteLine("Usage: ServerStandIns.exe iiko|glitchtip [port] [data file|sentry key] [minutes]");
                return 1;
            }
            var port = int.Parse(Arg(1, glitchTip ? "9000" : "9080"));
            var minutes = double.Parse(Arg(3, "60"));
            using (glitchTip
                ? (IDisposable)new GlitchTipStandIn(port, Arg(2, "kdspublickey"))
                : new IikoServerStandIn(port, Arg(2, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iiko-data.json"))))
            {
                Console.WriteLine($"{(glitchTip ? "GlitchTip" : "iikoServer")} stand-in on http://127.0.0.1:{port}/ for {minutes} min.");
                Thread.Sleep(TimeSpan.FromMinutes(minutes));
            }
            return 0;
        }
    }
}
