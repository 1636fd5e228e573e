/*
 * Checks that a receipt sent as several paragon jobs, each tagged with a fragment kind, reaches
 * the printer as one document in both editions. Every job goes through Srodowisko.Zlecenie, which
 * writes order.json into the test's own folder and runs the program against the Drukarka on
 * d.Port. The order used is naglowek, one or more linie, then zakoncz or anuluj. The printer's
 * journal stays empty until the closing fragment.
 */
using System.Linq;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    /// <summary>A receipt sent in parts ("fragment") in both editions (false = L, true = W).</summary>
    public class FragmentyTests
    {
        readonly Drukarka d = new Drukarka();
        readonly string kat = Srodowisko.NowyKatalog();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a freshly started printer
        /// whose counters begin at zero.
        /// </summary>
        public FragmentyTests() { d.Start(0); }

        /// <summary>
        /// Wraps the fragment in a paragon object, runs one job and returns only kodBledu, where 0
        /// means the job succeeded.
        /// </summary>
        int Czesc(bool w, string json) { return (int)Srodowisko.Zlecenie(w, d.Port, kat, "{\"paragon\": " + json + "}")["kodBledu"]; }

        /// <summary>
        /// Two item lines worth 8.00 + 7.00 = 15.00; the 5.00 item sent afterwards brings the total
        /// to the 20 given in zakoncz.
        /// </summary>
        const string Linie = @"{""fragment"": ""linie"", ""pozycje"": [{""nazwa"": ""Kawa"", ""ilosc"": 1, ""cena"": 8, ""stawka"": 23, ""wartosc"": 8},
            {""nazwa"": ""Ciastko"", ""ilosc"": 2, ""cena"": 3.5, ""stawka"": 8, ""wartosc"": 7}]}";

        [Theory, InlineData(false), InlineData(true)]
        public void CzesciSkladajaJedenParagon(bool w)
        {
            Assert.Equal(0, Czesc(w, @"{""fragment"": ""naglowek""}"));
            Assert.Equal(0, Czesc(w, Linie));
            Assert.Equal(0, Czesc(w, @"{""fragment"": ""linie"", ""pozycje"": [{""nazwa"": ""Sok"", ""ilosc"": 1, ""cena"": 5, ""stawka"": 5, ""wartosc"": 5}]}"));
            Assert.Empty(d.Dziennik);
            var o = Srodowisko.Zlecenie(w, d.Port, kat, @"{""paragon"": {""fragment"": ""zakoncz"", ""suma"": 20, ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 20}]}}");
            Assert.Equal("1", (string)o["rezultat"]["numer_paragonu"]);
            Dokument p = d.Dziennik.Single();
            // All three items from the two linie fragments end up in the one document; lines
            // containing " x " are the item lines.
            Assert.Equal(3, p.Linie.Count(l => l.Contains(" x ")));
            Assert.Contains("SUMA PLN 20,00", p.Linie);
            Assert.Equal(1, d.Polecenia.Count(x => x == "opendrwr"));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void AnulowanieCzesciowegoParagonu(bool w)
        {
            Czesc(w, @"{""fragment"": ""naglowek""}");
            Czesc(w, Linie);
            // Cancelling an unfinished receipt still returns 0, marks its one document as
            // cancelled and counts it; a linie fragment without a new naglowek is then refused.
            Assert.Equal(0, Czesc(w, @"{""fragment"": ""anuluj""}"));
            Assert.True(d.Dziennik.Single().Anulowany);
            Assert.Equal(1, d.LiczbaAnulowanych);
            Assert.NotEqual(0, Czesc(w, Linie));
        }
    }
}
