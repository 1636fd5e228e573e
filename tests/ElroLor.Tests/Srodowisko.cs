using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ElroLor.Tests
{
    /// <summary>Starts the built programs of both editions in a folder of the test's own.</summary>
    public static class Srodowisko
    {
        public static readonly string Repo = Korzen();
        static readonly string Konf = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        public static readonly string ProgramL = Path.Combine(Repo, "L", "bin", Konf, "net10.0", "ElroLor.dll");
        public static readonly string ProgramW = Path.Combine(Repo, "W", "bin", Konf, "net48", "ElroLor.exe");

        static string Korzen()
        {
            string d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "ElroLor.sln"))) d = Path.GetDirectoryName(d);
            return d;
        }

        public static string NowyKatalog()
        {
            string d = Path.Combine(Path.GetTempPath(), "elrolor-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static readonly string KatalogW = Path.GetDirectoryName(ProgramW);
        [ThreadStatic] public static int KodWyjscia;
        [ThreadStatic] public static bool UkryjSys;
        /// <summary>How long a program may run, and a window helper may look for its window.</summary>
        public const int Limit = 120000;
        static CancellationTokenSource Okna = new CancellationTokenSource();

        /// <summary>Runs edition L (dotnet) or W (mono) in folder kat; returns its console output.</summary>
        public static string Uruchom(bool edycjaW, string kat, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(UkryjSys ? "unshare" : edycjaW ? "mono" : "dotnet") { WorkingDirectory = kat, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // Edition L lists serial ports from /sys, where a pty never shows: with UkryjSys it runs
            // in a mount namespace with /sys/class hidden, so the list comes from /dev.
            if (UkryjSys) foreach (string a in new[] { "-m", "sh", "-c", "mount -t tmpfs none /sys/class && exec \"$@\"", "sh", edycjaW ? "mono" : "dotnet" }) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(edycjaW ? ProgramW : ProgramL);
            psi.Environment["LD_PRELOAD"] = Path.Combine(KatalogW, "libptyshim.so");
            foreach (string a in args) psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
                var wyj = p.StandardOutput.ReadToEndAsync();
                var blad = p.StandardError.ReadToEndAsync();
                bool zakonczony = p.WaitForExit(Limit);
                if (!zakonczony) p.Kill(true);
                // Window helpers started for this program stop looking once it has ended.
                CancellationTokenSource okna = Okna;
                Okna = new CancellationTokenSource();
                okna.Cancel();
                if (!zakonczony) throw new Xunit.Sdk.XunitException("Program nie skończył się w " + Limit / 1000 + " s: " + psi.FileName + " " + string.Join(" ", psi.ArgumentList));
                KodWyjscia = p.ExitCode;
                return wyj.Result + blad.Result;
            }
        }

        /// <summary>Writes the order file, runs the JSON job on the POSNET printer and returns the console JSON.</summary>
        public static JObject Zlecenie(bool edycjaW, int port, string kat, string json, params string[] dodatkowe)
        {
            File.WriteAllText(Path.Combine(kat, "order.json"), json);
            string[] args = new[] { "-drukarka", "POSNET", "-port", "127.0.0.1:" + port, "-plik_wej", "order.json" };
            string wyj = Uruchom(edycjaW, kat, Polacz(args, dodatkowe));
            int i = wyj.IndexOf('{');
            return i < 0 ? throw new Exception(wyj) : JObject.Parse(wyj.Substring(i, wyj.LastIndexOf('}') - i + 1));
        }

        static string Xdotool(params string[] a)
        {
            ProcessStartInfo psi = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string x in a) psi.ArgumentList.Add(x);
            using (Process p = Process.Start(psi)) { string w = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return w; }
        }

        /// <summary>Answers a window of the running program as a person would: waits for a window
        /// whose title contains tytul (ASCII), types tekst and presses the keys. Gives true once it
        /// has answered, false when the next program to end has ended or the limit has passed first.
        /// Tests that answer windows share the collection "Okna", so no other program's window shows.</summary>
        public static Task<bool> Okno(string tytul, string tekst, params string[] klawisze)
        {
            CancellationToken koniec = Okna.Token;
            Stopwatch czas = Stopwatch.StartNew();
            return Task.Run(() =>
            {
                string w = "";
                while (w == "" && !koniec.IsCancellationRequested && czas.ElapsedMilliseconds < Limit)
                {
                    w = Xdotool("search", "--name", tytul).Split('\n')[0].Trim();
                    if (w == "") Thread.Sleep(200);
                }
                if (w == "") return false;
                Xdotool("windowactivate", "--sync", w);
                Thread.Sleep(300);
                if (tekst != null) Xdotool("type", "--window", w, tekst);
                Xdotool(new[] { "key", "--window", w }.Concat(klawisze).ToArray());
                return true;
            });
        }

        static string[] Polacz(string[] a, string[] b)
        {
            string[] w = new string[a.Length + b.Length];
            a.CopyTo(w, 0); b.CopyTo(w, a.Length);
            return w;
        }
    }
}
