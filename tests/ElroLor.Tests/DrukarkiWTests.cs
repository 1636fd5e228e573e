using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    /// <summary>Edition W's other printers: THERMAL/INNOVA (POSNET stand-in), CZECHY/CZECHY_SUMA and
    /// ESCPOS on a serial port (a pty from socat linked as COM7 in the working folder; the far end
    /// keeps the bytes) or, for ESCPOS, a printer queue (the spooler stand-in).</summary>
    public class DrukarkiWTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own working folder and
        /// its own socat process.
        /// </summary>
        readonly string kat = Srodowisko.NowyKatalog();
        readonly Process socat;
        static readonly Encoding CP1250 = Kodowanie();

        /// <summary>
        /// On .NET Core, GetEncoding(1250) throws unless the code-pages provider is registered
        /// first; the static field runs this once per test class.
        /// </summary>
        static Encoding Kodowanie() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1250); }

        public DrukarkiWTests()
        {
            // The -u flag copies one way only, from the pty into the file. raw and echo=0 keep
            // bytes unchanged and send nothing back to the program. append keeps earlier output,
            // which is why Zlecenie measures an offset.
            socat = Process.Start(new ProcessStartInfo("socat", "-u pty,raw,echo=0,link=" + kat + "/COM7 OPEN:" + kat + "/com7.bin,creat,append") { UseShellExecute = false });
            // Waits at most 50 × 100 ms = 5 s for the link to appear and continues even if it does
            // not.
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(kat, "COM7")); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// Kill throws if socat has already exited, so the exception is swallowed.
        /// </summary>
        public void Dispose() { try { socat.Kill(); } catch { } }

        /// <summary>Runs the order on the printer and returns what the serial port received since.</summary>
        string Zlecenie(string drukarka, string port, string json)
        {
            // The file length before the run is the start of this run's output. Example: 120 bytes
            // before and 40 appended gives the last 40 bytes.
            long od = File.Exists(Path.Combine(kat, "com7.bin")) ? new FileInfo(Path.Combine(kat, "com7.bin")).Length : 0;
            File.WriteAllText(Path.Combine(kat, "order.json"), json);
            string wyj = Srodowisko.Uruchom(true, kat, "-drukarka", drukarka, "-port", port, "-plik_wej", "order.json");
            Assert.Contains("\"kodBledu\": 0", wyj);
            // Gives socat time to copy the last bytes into com7.bin after the program has exited.
            Thread.Sleep(300);
            return CP1250.GetString(File.ReadAllBytes(Path.Combine(kat, "com7.bin")).Skip((int)od).ToArray());
        }

        /// <summary>
        /// Gross values 90 + 60 + 30 = 180 over three rates (21, 15, 10), paid 100 in cash plus 80
        /// in a form the CZECHY printout shows as Karta.
        /// </summary>
        const string Paragon = @"{""paragon"": {""numer_dokumentu_pos"": ""17"", ""numer_dokumentu"": ""FV/17"", ""pozycje"": [
            {""nazwa"": ""Pivo"", ""ilosc"": 2, ""cena"": 45, ""stawka"": 21, ""wartosc"": 90},
            {""nazwa"": ""Knedlík"", ""ilosc"": 1, ""cena"": 60, ""stawka"": 15, ""wartosc"": 60},
            {""nazwa"": ""Noviny"", ""ilosc"": 1, ""cena"": 30, ""stawka"": 10, ""wartosc"": 30}],
            ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 100}, {""forma"": ""cc"", ""wartosc"": 80}], ""suma"": 180}}";

        [Theory, InlineData("THERMAL"), InlineData("INNOVA")]
        public void ThermalParagonRaportIKarta(string drukarka)
        {
            Drukarka d = new Drukarka(); d.Start(0);
            string port = "127.0.0.1:" + d.Port;
            File.WriteAllText(Path.Combine(kat, "order.json"), @"{""paragon"": {""pozycje"": [{""nazwa"": ""Kawa"", ""ilosc"": 1, ""cena"": 8, ""stawka"": 23, ""wartosc"": 8}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 8}], ""suma"": 8}}");
            Assert.Contains("\"numer_paragonu\": \"1\"", Srodowisko.Uruchom(true, kat, "-drukarka", drukarka, "-port", port, "-plik_wej", "order.json"));
            // The same order run a second time must get receipt number 2, so the printer's receipt
            // counter carries across runs.
            Assert.Contains("\"numer_paragonu\": \"2\"", Srodowisko.Uruchom(false, kat, "-drukarka", drukarka, "-port", port, "-plik_wej", "order.json"));
            File.WriteAllText(Path.Combine(kat, "order.json"), @"{""karta"": {""wynik"": ""0"", ""kwota"": ""8.00"", ""waluta"": ""PLN""}}");
            Srodowisko.Uruchom(true, kat, "-drukarka", drukarka, "-port", port, "-plik_wej", "order.json");
            File.WriteAllText(Path.Combine(kat, "order.json"), @"{""raport_dobowy"": {}}");
            // The daily report's receipt counter equals the two receipts printed above; the card
            // run did not add to it.
            Assert.Contains("\"licznikParag\": \"2\"", Srodowisko.Uruchom(true, kat, "-drukarka", drukarka, "-port", port, "-plik_wej", "order.json"));
            // One journal entry per run, in order: receipt, receipt, card, daily report.
            Assert.Equal(new[] { 1, 1, 0, 3 }, d.Dziennik.Select(x => x.Typ));
            d.Stop();
        }

        [Fact]
        public void CzechyRejestrujeSprzedazWEetIDrukujeBkpPkp()
        {
            // The key goes under this fixed name in the W folder with the password "eet". It is
            // valid from a day ago so that clock skew cannot make it not yet valid.
            string p12 = Path.Combine(Srodowisko.KatalogW, "EET_CA1_Playground-CZ1212121218.p12");
            using (RSA rsa = RSA.Create(2048))
            {
                var cert = new CertificateRequest("CN=CZ1212121218", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
                File.WriteAllBytes(p12, cert.Export(X509ContentType.Pkcs12, "eet"));
            }
            string log = Path.Combine(Srodowisko.KatalogW, "eet.log");
            long od = File.Exists(log) ? new FileInfo(log).Length : 0;

            string wydruk = Zlecenie("CZECHY", "7", Paragon);
            // Worked numbers: 90 gross at 21% gives a base of 90 / 1.21 = 74.38 and tax 15.62. The
            // next line, 30 gross at 10%, gives 27.27 and 2.73, printed with decimal commas.
            Assert.Contains("21%              74,38     15,62           90,00", wydruk);
            Assert.Contains("10%              27,27      2,73           30,00", wydruk);
            // The BKP is the 40 hex digits of a SHA-1 hash in five groups of 8. The PKP is a
            // base64 2048-bit RSA signature of 256 bytes, or 344 characters, hence at least 300.
            Assert.Matches(@"BKP\s+([0-9A-F]{8}-){4}[0-9A-F]{8}", wydruk);
            Assert.Matches(@"PKP\s+[A-Za-z0-9+/]{300,}={0,2}", wydruk);
            Assert.Contains("Karta                                      80,00", wydruk);
            // The document number goes inside a GS k barcode command whose length byte 7 covers
            // the seven characters "{AFV/17". Ordinal comparison is used because culture-aware
            // matching can skip control characters.
            Assert.Contains("\x1dkI\x07{AFV/17", wydruk, StringComparison.Ordinal);
            string wpis = Encoding.UTF8.GetString(File.ReadAllBytes(log).Skip((int)od).ToArray());
            Assert.Contains("celk_trzba=\"180.00\"", wpis);
            // The log entry uses dot decimals, unlike the comma decimals of the printout.
            Assert.Contains("zakl_dan1=\"74.38\"", wpis);

            od = new FileInfo(log).Length;
            Zlecenie("CZECHY_SUMA", "7", Paragon);
            wpis = Encoding.UTF8.GetString(File.ReadAllBytes(log).Skip((int)od).ToArray());
            Assert.Contains("celk_trzba=\"180.00\"", wpis);
            // CZECHY_SUMA registers the total only, with no per-rate base or tax fields.
            Assert.DoesNotContain("zakl_dan1", wpis);
        }

        [Fact]
        public void CzechyKwityWydrukISzuflada()
        {
            Assert.Contains("100.00 Kč", Zlecenie("CZECHY", "7", @"{""wplata"": {""kwota"": ""100.00""}}"));
            Assert.Contains("Stolik 4", Zlecenie("CZECHY", "7", @"{""wydruk"": {""naglowek"": ""ZAMÓWIENIE"", ""tresc"": ""Stolik 4""}}"));
            // A drawer order sends exactly two ESC p pulses, for drawer pins 0 and 1, and nothing
            // else.
            Assert.Equal("\u001bp0\u0014d\u001bp1\u0014d", Zlecenie("CZECHY", "7", @"{""szuflada"": {}}"));
        }

        [Fact]
        public void EscposNaPorcieSzeregowymINaKolejce()
        {
            string paragon = Zlecenie("ESCPOS", "7", @"{""paragon"": {""numer_dokumentu"": ""FV/17"", ""pozycje"": [{""nazwa"": ""Kawa"", ""ilosc"": 1, ""cena"": 8, ""stawka"": 23, ""wartosc"": 8}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 8}], ""suma"": 8}}");
            Assert.Contains("Kawa", paragon);
            Assert.Contains("\x1dkI\x07{AFV/17", paragon, StringComparison.Ordinal);
            // NUL padding after the last command is trimmed, so the receipt must finish with ESC
            // m.
            Assert.EndsWith("\x1bm", paragon.TrimEnd('\0'));
            Assert.Contains("40.50", Zlecenie("ESCPOS", "7", @"{""wyplata"": {""kwota"": ""40.50""}}"));
            Assert.NotEmpty(Zlecenie("ESCPOS", "7", @"{""szuflada"": {}}"));

            File.WriteAllText(Path.Combine(kat, "order.json"), @"{""wydruk"": {""naglowek"": ""ZAMOWIENIE"", ""tresc"": ""Stolik 4""}}");
            // KUCHNIA names a printer queue, not a serial port, so the result is checked in the
            // spool folder rather than in com7.bin.
            Srodowisko.Uruchom(true, kat, "-drukarka", "ESCPOS", "-port", "KUCHNIA", "-plik_wej", "order.json");
            string[] zadania = Directory.GetFiles(Path.Combine(kat, "spool", "KUCHNIA"));
            Assert.Contains(zadania, z => File.ReadAllText(z).Contains("Stolik 4"));
        }
    }
}
