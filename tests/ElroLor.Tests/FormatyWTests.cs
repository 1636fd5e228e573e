using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    /// <summary>Edition W's partner formats (FORMAT ... PLIK_WEJ ...) on the POSNET printer stand-in.</summary>
    [Collection("Okna")]
    public class FormatyWTests
    {
        readonly Drukarka d = new Drukarka();
        readonly string kat = Srodowisko.NowyKatalog();

        public FormatyWTests() { d.Start(0); }

        /// <summary>
        /// Extra arguments go after the fixed ones, for example "-plik_wyj RESPONSE.TXT" for ICE.
        /// </summary>
        string Format(string format, string plik, string tresc, params string[] dodatkowe)
        {
            File.WriteAllText(Path.Combine(kat, plik), tresc);
            return Srodowisko.Uruchom(true, kat, new[] { "-drukarka", "POSNET", "-port", "127.0.0.1:" + d.Port, "-format", format, "-plik_wej", plik }.Concat(dodatkowe).ToArray());
        }

        /// <summary>
        /// Returns full paths, so the Except comparisons match whole paths.
        /// </summary>
        static string[] Pliki(string podkatalog)
        {
            string k = Path.Combine(Srodowisko.KatalogW, podkatalog);
            return Directory.Exists(k) ? Directory.GetFiles(k) : new string[0];
        }

        /// <summary>
        /// Worked total: Pizza 1 × 32.00 plus Cola 2 × (8.00 − 0.50) = 15.00 gives 47.00, matching
        /// TotalPrice. The receipt line at 423 shows the undiscounted 2 × 8,00 = 16,00.
        /// </summary>
        const string Dodo = @"{""Type"": ""Sale"", ""Payload"": {""Order"": {""Number"": ""1234"", ""CreateDate"": ""2026-12-14T10:15:00"", ""PaymentType"": ""Cash"",
            ""Price"": {""TotalPrice"": 47.00, ""Discount"": 0}, ""Products"": [
            {""Name"": ""Pizza Margherita"", ""Quantity"": 1, ""PricePerProduct"": {""Price"": 32.00, ""Discount"": 0, ""Taxes"": [{""Type"": ""VAT"", ""Rate"": 8}]}, ""AddedIngredients"": [{""Name"": ""Oliwki""}]},
            {""Name"": ""Cola"", ""Quantity"": 2, ""PricePerProduct"": {""Price"": 8.00, ""Discount"": 0.50, ""Taxes"": [{""Type"": ""VAT"", ""Rate"": 23}]}, ""AddedIngredients"": []}]},
            ""CashRegister"": {""Number"": ""3""}, ""Customer"": {""Identifiers"": {""NIP"": """"}}}}";

        [Fact]
        public void DodoParagonRaportIBledy()
        {
            // Output may start with a BOM or padding, so both are trimmed before comparing.
            Assert.Equal("1", Format("DODO", "sale.json", Dodo).Trim('\uFEFF', ' '));
            Assert.Equal(0, Srodowisko.KodWyjscia);
            var linie = d.Dziennik.Last().Linie;
            Assert.Contains("Cola  2 x 8,00 = 16,00 A", linie);
            Assert.Contains("  Oliwki", linie);

            Format("DODO", "z.json", @"{""Type"": ""ZReport""}");
            Assert.Equal(0, Srodowisko.KodWyjscia);
            Assert.Equal(1, d.NrRaportu);

            // An order without products must fail with exit code 254.
            Assert.Contains("Brak pozycji!", Format("DODO", "zly.json", @"{""Type"": ""Sale"", ""Payload"": {""Order"": {}}}"));
            Assert.Equal(254, Srodowisko.KodWyjscia);

            Assert.Contains("Błąd kwoty total", Format("DODO", "suma.json", Dodo.Replace(@"""TotalPrice"": 47.00", @"""TotalPrice"": 40.00")));
            // Only the low byte of the error code reaches the exit code: 0x00430000 + 2008 has low
            // byte 0xD8 = 216.
            Assert.Equal((0x00430000 + 2008) & 0xFF, Srodowisko.KodWyjscia);

            // Only the Order-level Discount matches this pattern; the product-level ones are
            // followed by a comma or a non-zero value. The sale still succeeds, and the output
            // rises to 2 because the two failed sales above did not advance it.
            Assert.Equal("2", Format("DODO", "bez_rabatu.json", Dodo.Replace(@", ""Discount"": 0},", "},")).Trim('\uFEFF', ' '));
        }

        [Fact]
        public void IceParagonKwityTekstINaglowek()
        {
            Format("ICE", "SETTINGS.TXT", "KANTOR ŁÓDŹ\nul. Piotrkowska 1\n", "-plik_wyj", "RESPONSE.TXT");
            // The trailing newline of SETTINGS.TXT is dropped from the header.
            Assert.Equal("KANTOR ŁÓDŹ\nul. Piotrkowska 1", d.Naglowek);

            string[] archiwum = Pliki("ARCHIVE");
            string grupa = "\nJan Kowalski\nul. Polna 1\n00-001 Warszawa\n";
            // Four documents, one PF followed by three NF, each followed by a three-line address
            // group. EUR gives 10 × 4.30 = 43.00 at rate 23.
            Format("ICE", "RECEIPT.TXT", "PF;Anna;1;DOC/1;;SELL\nEUR;10;4.30;23;43.00" + grupa + "NF;Anna;1;DOC/2;;BUY\nUSD;5;4.00;PN;20.00" + grupa
                + "NF;Anna;1;DOC/3;;BUY\nGBP;2;5.00;ZW;10.00" + grupa + "NF;Anna;1;DOC/4;;SELL\nCHF;1;4.50;ZW;4.50" + grupa, "-plik_wyj", "RESPONSE.TXT");
            Assert.Equal("1", File.ReadAllText(Path.Combine(kat, "RESPONSE.TXT")));
            Assert.False(File.Exists(Path.Combine(kat, "RECEIPT.TXT")));
            // The whole batch adds exactly one archive file, and RECEIPT.TXT is removed.
            Assert.Single(Pliki("ARCHIVE").Except(archiwum));
            Assert.Equal(new[] { 1, 0, 0, 0 }, d.Dziennik.Skip(0).Select(x => x.Typ).ToArray());
            Assert.Contains("EUR/23  10 x 4,30 = 43,00 A", d.Dziennik[0].Linie);
            Assert.DoesNotContain(d.Dziennik[0].Linie, l => l.Contains("Nr seryjny"));
            Assert.Contains("DOC/3", d.Dziennik[2].Linie);

            Format("ICE", "TEXT.TXT", "Anna\nPOSITION 12\nKurs EUR 4,30\nŻyczymy miłego dnia\n", "-plik_wyj", "RESPONSE.TXT");
            Assert.Equal("1", File.ReadAllText(Path.Combine(kat, "RESPONSE.TXT")));
            Assert.Contains("Życzymy miłego dnia", d.Dziennik.Last().Linie);
        }

        [Fact]
        public async Task IceBladWydrukuIdzieDoERR()
        {
            string[] bledne = Pliki("ERR");
            var pierwsze = Srodowisko.Okno("wydruku", null, "Tab", "space");
            var drugie = Srodowisko.Okno("nie zosta", null, "Tab", "space");
            // The rate 77 makes the print fail: two dialogs appear, RESPONSE.TXT gets 0, the input
            // goes to ERR and the printer receives nothing.
            Format("ICE", "RECEIPT.TXT", "PF;Anna;1;DOC/7;;SELL\nEUR;1;4.30;77;4.30\na\nb\nc\n", "-plik_wyj", "RESPONSE.TXT");
            Assert.True(await pierwsze && await drugie);
            Assert.Equal("0", File.ReadAllText(Path.Combine(kat, "RESPONSE.TXT")));
            Assert.Single(Pliki("ERR").Except(bledne));
            Assert.Empty(d.Dziennik);
        }

        [Fact]
        public async Task SacsPytaONipINumerujeDokument()
        {
            string licznik = Path.Combine(Srodowisko.KatalogW, "sacs.licznik");
            // Seeded with 41, so this document becomes number 42, shown zero-padded to ten digits
            // as PF/0000000042, and the counter file is rewritten as 42.
            File.WriteAllText(licznik, "41");
            string[] wydrukowane = Pliki("wydrukowane");
            var nip = Srodowisko.Okno("NIP klienta", "5260250274", "Return");
            // Worked sum: 8.50 + 2 × 4.25 + 1.5 × 3.33 + 1.5 × 3.33, where each 1.5 × 3.33 = 4.995
            // must come out as 5.00 to give the asserted 27,00.
            string wyj = Format("SACS", "zam.sacs", "100;Kawa;1;8.50;0\n200;Ciastko;2;4.25;1\n300;Sok;1.5;3.33;0\n400;Woda;1.5;3.33;0\n");
            // The program output is the failure message if the NIP dialog never appeared.
            Assert.True(await nip, wyj);
            var linie = d.Dziennik.Single().Linie;
            Assert.Contains("NIP nabywcy: 5260250274", linie);
            Assert.Contains("[kod PF/0000000042]", linie);
            Assert.Contains("Karta 8,50", linie);
            Assert.Contains("SUMA PLN 27,00", linie);
            Assert.DoesNotContain(linie, l => l.Contains("Nr seryjny"));
            Assert.Equal("42", File.ReadAllText(licznik));
            // The drawer-open command must also have been sent to the printer.
            Assert.Contains("opendrwr", d.Polecenia);
            Assert.Contains(Pliki("wydrukowane").Except(wydrukowane), f => f.Contains("PF0000000042_1_"));
        }
    }
}
