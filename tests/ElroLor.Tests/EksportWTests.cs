using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Centrala;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    /// <summary>Edition W's FLIXBUS, FLIXBUS2, FLIXBUS_ANDROID and BRAMEREL formats: the tickets,
    /// the filed input, the export to the FTP server (stubs/ftp, started by .ci/run) and the web
    /// service stand-in.</summary>
    [Collection("Okna")]
    public class EksportWTests
    {
        /// <summary>
        /// Rates 23,00 and 8,00 each appear twice, at A/E and B/F. The FLIXBUS receipt is expected
        /// to use the later letters, E and F.
        /// </summary>
        readonly Drukarka d = new Drukarka { Stawki = new[] { "23,00", "8,00", "5,00", "0,00", "23,00", "8,00", "100,00" } };
        readonly string kat = Srodowisko.NowyKatalog();
        /// <summary>
        /// Upload target read straight from disk to see what the FTP server received.
        /// </summary>
        const string ImportFtp = "/home/elrolor/import";

        public EksportWTests() { d.Start(0); }

        string Format(string format, string plik, string tresc)
        {
            File.WriteAllText(Path.Combine(kat, plik), tresc);
            return Srodowisko.Uruchom(true, kat, "-drukarka", "POSNET", "-port", "127.0.0.1:" + d.Port, "-format", format, "-plik_wej", plik);
        }

        /// <summary>
        /// A missing folder gives an empty list, so the Contains and Except checks work before a
        /// run has created it.
        /// </summary>
        static string[] Pliki(string katalog) { return Directory.Exists(katalog) ? Directory.GetFiles(katalog).Select(Path.GetFileName).ToArray() : new string[0]; }
        static string W(string podkatalog) { return Path.Combine(Srodowisko.KatalogW, podkatalog); }

        /// <summary>
        /// The order value 59.98 equals the ticket 39.99 plus the luggage 19.99.
        /// </summary>
        static string Zamowienie(string id) { return @"<?xml version=""1.0"" encoding=""utf-8""?><printjob><order id=""" + id + @""" payment_method=""cash"" value=""59.98"">
            <item name=""Kraków - Wrocław"" type=""ticket"" quantity=""1"" price=""39.99"" vat=""8"" carrier=""FlixBus"" ride=""N123 08:00""/>
            <item name=""Bagaż"" type=""extra"" quantity=""1"" price=""19.99"" vat=""23"" carrier=""FlixBus""/></order></printjob>"; }

        [Fact]
        public async Task FlixbusDrukujeIWysylaNaFtpICentrali()
        {
            Serwis centrala = new Serwis(ImportFtp); centrala.Start(0);
            // Child processes started after this inherit the variable, which points the program at
            // the local Serwis.
            Environment.SetEnvironmentVariable("ELROLOR_WEBSERVICE_URL", "http://127.0.0.1:" + centrala.Port);
            string id = "FB" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Format("FLIXBUS", id + ".xml", Zamowienie(id));
            var linie = d.Dziennik.Single().Linie;
            Assert.Contains("BILET 8_2  1 x 39,99 = 39,99 F", linie);
            Assert.Contains("OPŁATA 23_2  1 x 19,99 = 19,99 E", linie);
            Assert.Contains(id + ".xml", Pliki(W("printed")));
            Assert.Contains(id + ".xml", Pliki(W("wydrukowane")));
            // The name after the order id starts with 1 here. In the second run it starts with 77,
            // the number typed into the "wydrukowany" dialog.
            string wyslany = Pliki(ImportFtp).Single(f => f.StartsWith(id + "-1-MAG1-"));
            // Exactly one notice reached the service, naming the uploaded file under KLIENT1/.
            Assert.Equal(new[] { "KLIENT1/" + wyslany }, centrala.Przyjete);
            Assert.DoesNotContain(Pliki(W("kopia")), f => f.StartsWith(id));
            Assert.True(File.Exists(Path.Combine(kat, "ElroLor.inx")));

            string id2 = "FB" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var blad = Srodowisko.Okno("wydruku", null, "Return");
            var numer = Srodowisko.Okno("wydrukowany", "77", "Return");
            // A value of 50.00 against items worth 59.98 makes the run raise the "wydruku" dialog.
            Format("FLIXBUS", id2 + ".xml", Zamowienie(id2).Replace(@"value=""59.98""", @"value=""50.00"""));
            Assert.True(await blad && await numer);
            Assert.Contains(Pliki(ImportFtp), f => f.StartsWith(id2 + "-77-MAG1-"));
            centrala.Stop();
        }

        [Fact]
        public void Flixbus2KopiujeDoLokalnegoFtp()
        {
            // FLIXBUS2 copies into KLIENT2/import, named by ELROLOR_CUSTOMER_CODE, under the
            // repository's ftp folder.
            string import = Path.Combine(Srodowisko.Repo, "ftp", "KLIENT2", "import");
            Directory.CreateDirectory(import);
            // Unlike the other test, this service takes fixed port 80 rather than port 0.
            Serwis sklep = new Serwis(Path.Combine(Srodowisko.Repo, "ftp")); sklep.Start(80);
            Environment.SetEnvironmentVariable("ELROLOR_CUSTOMER_CODE", "KLIENT2");
            string id = "FB" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // FLIXBUS2 input is the bare order element, without the XML declaration and the
            // printjob wrapper.
            Format("FLIXBUS2", id + ".xml", Zamowienie(id).Replace(@"<?xml version=""1.0"" encoding=""utf-8""?><printjob>", "").Replace("</printjob>", ""));
            // Cleared right after the run so later tests do not inherit the customer code.
            Environment.SetEnvironmentVariable("ELROLOR_CUSTOMER_CODE", null);
            string plik = Pliki(import).Single(f => f.StartsWith(id + "-1-MAG1-"));
            Assert.Equal(new[] { "KLIENT2/" + plik }, sklep.Przyjete);
            Assert.DoesNotContain(Pliki(W("kopia")), f => f.StartsWith(id));
            sklep.Stop();
        }

        [Fact]
        public async Task FlixbusAndroidFiskalnyNiefiskalnyIBlad()
        {
            // The W folders are shared across tests and runs, so a random six-digit prefix lets
            // StartsWith(n) find only this run's status files.
            string n = new Random().Next(100000, 999999).ToString();
            Format("FLIXBUS_ANDROID", n + "_fisc_1.json", @"{""id"": ""A" + n + @""", ""payment_method"": ""CC"", ""value"": ""39.99"",
                ""items"": [{""name"": ""Kraków - Wrocław"", ""type"": ""ticket"", ""quantity"": ""1"", ""price"": ""39.99"", ""vat"": ""8"", ""carrier"": ""FlixBus""}]}");
            Assert.Contains("Karta 39,99", d.Dziennik.Last().Linie);
            Format("FLIXBUS_ANDROID", n + "_nonfisc_2.json", @"{""id"": ""A" + n + @""", ""trips"": [{""departure_station"": {""name"": ""Kraków MDA""},
                ""arrival_station"": {""name"": ""Wrocław""}, ""passengers"": [{""firstname"": ""Jan"", ""lastname"": ""Kowalski""}]}]}");
            Assert.Contains("Jan Kowalski", d.Dziennik.Last().Linie);
            Format("FLIXBUS_ANDROID", n + "_nonfisc_3.json", @"{""order_id"": ""B" + n + @""", ""order_date"": ""2026-12-14"", ""qr_code_message"": ""QR" + n + @""",
                ""tickets"": [{""ticket_id"": ""T-1"", ""product_name"": ""Bilet normalny"", ""price_gross"": ""39.99""}]}");
            Assert.Contains("BILET B" + n, d.Dziennik.Last().Linie);
            Assert.Contains("[kod QR" + n + "]", d.Dziennik.Last().Linie);
            string[] statusy = Pliki(W("status")).Where(f => f.StartsWith(n)).ToArray();
            // Three runs, two of them non-fiscal, leave one status file each.
            Assert.Equal(3, statusy.Length);
            Assert.StartsWith("0 OK", File.ReadAllText(Path.Combine(W("status"), statusy[0])));

            var pytanie = Srodowisko.Okno("rezerwowa", null, "Tab", "space");
            var ponownie = Srodowisko.Okno("nie zosta", null, "Tab", "space");
            // A value of 30.00 against a 39.99 item makes the run ask two questions, each answered
            // with Tab then space.
            Format("FLIXBUS_ANDROID", n + "_fisc_4.json", @"{""id"": ""C" + n + @""", ""value"": ""30.00"",
                ""items"": [{""name"": ""Kraków - Wrocław"", ""type"": ""ticket"", ""quantity"": ""1"", ""price"": ""39.99"", ""vat"": ""8""}]}");
            Assert.True(await pytanie && await ponownie);
            // After the first failed run the input is filed under niewydrukowane.
            Assert.Contains(n + "_fisc_4.json", Pliki(W("niewydrukowane")));
            pytanie = Srodowisko.Okno("rezerwowa", null, "Tab", "space");
            ponownie = Srodowisko.Okno("nie zosta", null, "Tab", "space");
            // The same file name and content sent again fails again, and this time the input no
            // longer stays in the working folder.
            Format("FLIXBUS_ANDROID", n + "_fisc_4.json", @"{""id"": ""C" + n + @""", ""value"": ""30.00"",
                ""items"": [{""name"": ""Kraków - Wrocław"", ""type"": ""ticket"", ""quantity"": ""1"", ""price"": ""39.99"", ""vat"": ""8""}]}");
            Assert.True(await pytanie && await ponownie);
            Assert.False(File.Exists(Path.Combine(kat, n + "_fisc_4.json")));
            Assert.Contains("Could not resolve host", File.ReadAllText(Path.Combine(kat, "ElroLor.log")));
        }

        [Fact]
        public async Task BramerelZatrzymujeSieNaNieznanejDrukarce()
        {
            // The name follows the customer_date_number_store pattern with a random number. After
            // the error at 367 the input stays in the working folder.
            string plik = "KLIENT1_20261214_1_MAG1_" + new Random().Next(100000, 999999) + ".eh";
            Format("BRAMEREL", plik, "dowolna treść");
            Assert.Contains("-4 Nieznana drukarka!", File.ReadAllText(Path.Combine(kat, "ElroLor.log")));
            Assert.True(File.Exists(Path.Combine(kat, plik)));

            string[] niewydrukowane = Pliki(W("niewydrukowane"));
            var komunikat = Srodowisko.Okno("^OK$", null, "Return");
            // Unlike BRAMEREL, BRAMEREL2 shows an OK message, removes its input and files a copy
            // prefixed XXXX_ under niewydrukowane, found by comparing with the snapshot taken just
            // before.
            Format("BRAMEREL2", "zamowienie.eh", "dowolna treść");
            Assert.True(await komunikat);
            Assert.False(File.Exists(Path.Combine(kat, "zamowienie.eh")));
            Assert.Contains(Pliki(W("niewydrukowane")).Except(niewydrukowane), f => f.StartsWith("XXXX_"));
            // Neither format sent anything to the printer or created ElroLor.serial.
            Assert.Empty(d.Dziennik);
            Assert.False(File.Exists(Path.Combine(Srodowisko.KatalogW, "ElroLor.serial")));
        }
    }
}
