using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    public class EdycjaWTests
    {
        const string Paragon = @"{""paragon"": {""pozycje"": [
            {""nazwa"": ""Żurek"", ""ilosc"": 1, ""cena"": 7.50, ""stawka"": 8, ""wartosc"": 7.50},
            {""nazwa"": ""Kawa"", ""ilosc"": 2, ""cena"": 6.00, ""stawka"": 23, ""wartosc"": 12.00}],
            ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 19.50}], ""suma"": 19.50}}";

        [Theory]
        [InlineData("POSNET")]
        [InlineData("THERMAL")]
        public void ParagonPrzezBibliotekeProducenta(string drukarka)
        {
            Drukarka d = new Drukarka(); d.Start(0);
            string kat = Srodowisko.NowyKatalog();
            File.WriteAllText(Path.Combine(kat, "order.json"), Paragon);
            string wyj = Srodowisko.Uruchom(true, kat, "-drukarka", drukarka, "-port", "127.0.0.1:" + d.Port, "-plik_wej", "order.json");
            JObject w = JObject.Parse(wyj.Substring(wyj.IndexOf('{')));
            Assert.Equal(0, (int)w["kodBledu"]);
            Assert.Equal("1", (string)w["rezultat"]["numer_paragonu"]);
            Assert.Equal("0 OK", (string)JObject.Parse(File.ReadAllText(Path.Combine(kat, "order.json")))["paragon"]["status"]);
            Assert.Contains("Żurek  1 x 7,50 = 7,50 B", d.Dziennik.Single().Linie);
            d.Stop();
        }

        [Fact]
        public void BladDrukarkiWracaJakoStatusSterownika()
        {
            Drukarka d = new Drukarka(); d.Start(0);
            JObject w = Srodowisko.Zlecenie(true, d.Port, Srodowisko.NowyKatalog(), @"{""paragon"": {""pozycje"": [
                {""nazwa"": ""Cukier"", ""ilosc"": 1, ""cena"": 3, ""stawka"": 23, ""stawka_litera"": ""F"", ""wartosc"": 3}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 3}], ""suma"": 3}}");
            Assert.Equal(0x00430000 + 2000, (int)w["kodBledu"]);
            Assert.Contains("VAT", (string)w["komunikatBledu"]);
            Assert.Equal(0, d.NrParagonu);
            d.Stop();
        }
    }
}
