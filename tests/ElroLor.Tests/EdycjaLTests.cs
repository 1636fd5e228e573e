using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    public class EdycjaLTests
    {
        const string Paragon = @"{""paragon"": {""pozycje"": [
            {""nazwa"": ""Chleb żytni"", ""ilosc"": 2, ""cena"": 4.50, ""stawka"": 5, ""wartosc"": 9.00},
            {""nazwa"": ""Mleko"", ""ilosc"": 1, ""cena"": 3.20, ""stawka"": 8, ""wartosc"": 3.20}],
            ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 20.00}], ""suma"": 12.20}}";

        [Fact]
        public void ParagonDrukujeSieINumerujeKolejno()
        {
            Drukarka d = new Drukarka(); d.Start(0);
            string kat = Srodowisko.NowyKatalog();

            JObject w = Srodowisko.Zlecenie(false, d.Port, kat, Paragon);
            Assert.Equal(0, (int)w["kodBledu"]);
            Assert.Equal("1", (string)w["rezultat"]["numer_paragonu"]);
            JObject plik = JObject.Parse(File.ReadAllText(Path.Combine(kat, "order.json")));
            Assert.Equal("0 OK", (string)plik["paragon"]["status"]);
            Assert.Equal("1", (string)plik["paragon"]["numer_paragonu"]);
            Dokument dok = d.Dziennik.Last();
            Assert.Contains("Chleb żytni  2 x 4,50 = 9,00 C", dok.Linie);
            Assert.Contains("SUMA PLN 12,20", dok.Linie);

            w = Srodowisko.Zlecenie(false, d.Port, kat, Paragon);
            Assert.Equal("2", (string)w["rezultat"]["numer_paragonu"]);
            d.Stop();
        }

        [Fact]
        public void ParagonBezPozycjiNieDrukujeNic()
        {
            Drukarka d = new Drukarka(); d.Start(0);
            JObject w = Srodowisko.Zlecenie(false, d.Port, Srodowisko.NowyKatalog(),
                @"{""paragon"": {""platnosci"": [{""forma"": ""cs"", ""wartosc"": 1}], ""suma"": 1}}");
            Assert.Equal(-2, (int)w["kodBledu"]);
            Assert.DoesNotContain(d.Polecenia, p => p.StartsWith("trinit"));
            Assert.Empty(d.Dziennik);
            d.Stop();
        }
    }
}
