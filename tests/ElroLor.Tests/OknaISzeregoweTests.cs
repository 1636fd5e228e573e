/*
 * Covers runs that depend on outside programs: the edition W report window driven with xdotool
 * under openbox, serial ports emulated by socat ptys, and the printer port search with -port 0.
 * socat links a pty path to the Drukarka's TCP port, so a program that opens that path talks to
 * the printer. The class belongs to the Okna collection so that window searches by title see no
 * other program's windows. Tests write files beside the built programs, which every test shares.
 * Dispose kills the helper processes, deletes those files and stops the printer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other test, as
    /// Srodowisko.Okno finds windows by title only.
    /// </summary>
    [CollectionDefinition("Okna", DisableParallelization = true)]
    public class OknaKolekcja { }

    /// <summary>The report window (ICE with no file), POSNET on a serial port (a pty from socat
    /// forwarding to the printer stand-in) and the printer port search (PORT 0).</summary>
    [Collection("Okna")]
    public class OknaISzeregoweTests : IDisposable
    {
        readonly Drukarka d = new Drukarka();
        readonly string kat = Srodowisko.NowyKatalog();
        /// <summary>
        /// Helper processes a test may start; either can stay null, and Dispose skips it through
        /// the null-conditional call.
        /// </summary>
        Process socat, openbox;

        public OknaISzeregoweTests() { d.Start(0); }

        public void Dispose()
        {
            // Errors from Kill are swallowed, for instance for a process that has already ended,
            // so the files are still deleted and the printer stopped.
            foreach (Process p in new[] { socat, openbox }) try { p?.Kill(); } catch { }
            // Deletes the files tests write into edition W's folder and the saved port beside
            // edition L's dll; File.Delete doesn't throw when a file is absent.
            foreach (string f in new[] { "ElroLor.conf", "ElroLor.port", "SETTINGS.TXT" }) File.Delete(Path.Combine(Srodowisko.KatalogW, f));
            File.Delete(Path.Combine(Path.GetDirectoryName(Srodowisko.ProgramL), "ElroLor.port"));
            d.Stop();
        }

        /// <summary>A serial port whose far end is the printer stand-in.</summary>
        void Port(string link)
        {
            // socat creates a raw pty without echo at the link path and forwards it to the
            // printer's TCP port; ignoreeof keeps the pty open when the program closes its end.
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,ignoreeof,link=" + link + " TCP:127.0.0.1:" + d.Port) { UseShellExecute = false });
            // Waits at most fifty 100 ms steps, about five seconds, for socat to create the link,
            // and carries on even if it never appears.
            for (int i = 0; i < 50 && !File.Exists(link); i++) Thread.Sleep(100);
        }

        static void Xdotool(params string[] a)
        {
            // Each argument is added on its own, so no shell quoting is needed, and the call
            // blocks until xdotool exits.
            ProcessStartInfo psi = new ProcessStartInfo("xdotool") { UseShellExecute = false, RedirectStandardError = true };
            foreach (string x in a) psi.ArgumentList.Add(x);
            using (Process p = Process.Start(psi)) p.WaitForExit();
        }

        [Fact]
        public void OknoRaportowNaglowekIZamkniecie()
        {
            // The header shown in the window starts from SETTINGS.TXT; the test expects the typed
            // line to end up both on the printer and back in this file.
            File.WriteAllText(Path.Combine(Srodowisko.KatalogW, "ElroLor.conf"), "header=1\n");
            File.WriteAllText(Path.Combine(Srodowisko.KatalogW, "SETTINGS.TXT"), "KANTOR\nul. Piotrkowska 1\n");
            // openbox gives xdotool a window manager for windowactivate; half a second lets it
            // come up before any window appears.
            openbox = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false, RedirectStandardError = true });
            Thread.Sleep(500);
            // The person's actions run on a separate task, because Uruchom below blocks the test
            // thread until the program exits.
            var osoba = System.Threading.Tasks.Task.Run(() =>
            {
                // With no text and no keys, Okno only waits for the raporty window and activates
                // it.
                Srodowisko.Okno("raporty", null).Wait();
                string w = "";
                using (Process p = Process.Start(new ProcessStartInfo("xdotool", "search --name raporty") { RedirectStandardOutput = true, UseShellExecute = false }))
                    w = p.StandardOutput.ReadToEnd().Split('\n')[0].Trim();
                // Clicks use fixed offsets inside the window; together with Ctrl+End, Return and
                // the typed text they add the line Zapraszamy at the end of the header, then press
                // the control at y=290.
                Xdotool("mousemove", "--window", w, "190", "200", "click", "1");
                Xdotool("key", "--window", w, "ctrl+End", "Return");
                Xdotool("type", "--window", w, "Zapraszamy");
                Xdotool("mousemove", "--window", w, "190", "290", "click", "1");
                Thread.Sleep(1500);
                // Both answer helpers start before the click at y=28 that brings up their windows,
                // so neither window is missed; each answers with Return.
                var zerowy = Srodowisko.Okno("Pytanie", null, "Return");
                var odpowiedz = Srodowisko.Okno("Odpowied", null, "Return");
                Xdotool("mousemove", "--window", w, "190", "28", "click", "1");
                zerowy.Wait(); odpowiedz.Wait();
                Thread.Sleep(500);
                Xdotool("mousemove", "--window", w, "190", "110", "click", "1");
                Thread.Sleep(1500);
                // Closing the window with Alt+F4 ends the program, which is what lets Uruchom
                // return.
                Xdotool("windowactivate", "--sync", w);
                Xdotool("key", "alt+F4");
            });
            // Format ICE with an empty -plik_wej makes edition W open the report window instead of
            // reading a file.
            Srodowisko.Uruchom(true, kat, "-drukarka", "POSNET", "-port", "127.0.0.1:" + d.Port, "-format", "ICE", "-plik_wej", "");
            // The person task gets five more seconds once the program has ended.
            Assert.True(osoba.Wait(5000));
            Assert.Equal("KANTOR\nul. Piotrkowska 1\nZapraszamy", d.Naglowek);
            Assert.Contains("dailyrep", d.Polecenia.Select(p => p.Split(' ')[0]));
            Assert.Equal(0, d.NrRaportu);
            string dzis = DateTime.Now.ToString("yyyy-MM-dd");
            // The periodic report covers today only, with both dates in yyyy-MM-dd from the local
            // clock.
            Assert.Contains("periodicrepbydates fd=" + dzis + " td=" + dzis, d.Polecenia);
            Assert.Contains("Zapraszamy", File.ReadAllText(Path.Combine(Srodowisko.KatalogW, "SETTINGS.TXT")));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void PosnetNaPorcieSzeregowym(bool w)
        {
            // The pty is linked as COM5 in the working folder, and the program reaches it through
            // -port 5.
            Port(Path.Combine(kat, "COM5"));
            File.WriteAllText(Path.Combine(kat, "order.json"), @"{""paragon"": {""pozycje"": [{""nazwa"": ""Kawa"", ""ilosc"": 1, ""cena"": 8, ""stawka"": 23, ""wartosc"": 8}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 8}], ""suma"": 8}}");
            Assert.Contains("\"numer_paragonu\": \"1\"", Srodowisko.Uruchom(w, kat, "-drukarka", "POSNET", "-port", "5", "-plik_wej", "order.json"));
            // The rate 23 item prints with the letter A.
            Assert.Contains("Kawa  1 x 8,00 = 8,00 A", d.Dziennik.Single().Linie);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void MilczacaDrukarkaNaPorcieSzeregowym(bool w)
        {
            // This pty's far end runs sleep 200 and never answers, so the info job must not report
            // kodBledu 0.
            socat = Process.Start(new ProcessStartInfo("socat") { UseShellExecute = false, ArgumentList = { "pty,raw,echo=0,link=" + kat + "/COM6", "SYSTEM:sleep 200" } });
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(kat, "COM6")); i++) Thread.Sleep(100);
            File.WriteAllText(Path.Combine(kat, "order.json"), @"{""info"": {}}");
            Assert.DoesNotContain("\"kodBledu\": 0", Srodowisko.Uruchom(w, kat, "-drukarka", "POSNET", "-port", "6", "-plik_wej", "order.json"));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void SzukaniePortuDrukarki(bool w)
        {
            // The pty is linked as /dev/ttyUSB9 so that a port search over /dev can find it.
            Port("/dev/ttyUSB9");
            File.WriteAllText(Path.Combine(kat, "order.json"), @"{""test"": {}}");
            // UkryjSys is thread-static and is set only for edition L, whose port list would
            // otherwise come from /sys; it is reset straight after the run.
            Srodowisko.UkryjSys = !w;
            string wyj = Srodowisko.Uruchom(w, kat, "-drukarka", "POSNET", "-port", "0", "-plik_wej", "order.json");
            Srodowisko.UkryjSys = false;
            Assert.Contains("\"kodBledu\": 0", wyj);
            string log = File.ReadAllText(Path.Combine(kat, "ElroLor.log"));
            // The search identifies the printer by its serial number and saves the found port in
            // ElroLor.port, in W's folder or beside L's dll, without writing ElroLor.serial into
            // the working folder.
            Assert.Contains("Odczytany nr seryjny: ABC12345678", log);
            string zapisany = Path.Combine(w ? Srodowisko.KatalogW : Path.GetDirectoryName(Srodowisko.ProgramL), "ElroLor.port");
            Assert.Equal("/dev/ttyUSB9", File.ReadAllText(zapisany));
            Assert.False(File.Exists(Path.Combine(kat, "ElroLor.serial")));
            if (w)
            {
                // Edition W then reuses the saved port through -port 0 for an ICE receipt file;
                // RESPONSE.TXT gets receipt number 1 and the item prints as EUR/23.
                File.WriteAllText(Path.Combine(kat, "RECEIPT.TXT"), "PF;Anna;1;DOC/1;;SELL\nEUR;1;4.30;23;4.30\na\nb\nc\n");
                Srodowisko.Uruchom(true, kat, "-drukarka", "POSNET", "-port", "0", "-format", "ICE", "-plik_wej", "RECEIPT.TXT", "-plik_wyj", "RESPONSE.TXT");
                Assert.Equal("1", File.ReadAllText(Path.Combine(kat, "RESPONSE.TXT")));
                Assert.Contains("EUR/23  1 x 4,30 = 4,30 A", d.Dziennik.Single().Linie);
            }
        }
    }
}
