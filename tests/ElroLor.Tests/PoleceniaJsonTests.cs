/*
 * Drives each JSON command of the program against a Drukarka and checks three things: the console
 * JSON (kodBledu, komunikatBledu, rezultat), the status the program writes back into order.json,
 * and the commands and documents the printer recorded. Most tests run once per edition. Error
 * codes coming from the printer differ between editions, which Kod accounts for. The program's own
 * negative codes are compared unchanged in both editions. Tests set the printer's Awarie, Pr, Ds
 * and Szerokosc beforehand to force failures, printer states and paper width.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    /// <summary>The JSON commands of both editions (false = L, true = W) on the POSNET printer stand-in.</summary>
    public class PoleceniaJsonTests
    {
        readonly Drukarka d = new Drukarka();
        readonly string kat = Srodowisko.NowyKatalog();

        /// <summary>
        /// xUnit creates a new instance for every test, so each test starts a fresh printer whose
        /// receipt and report counters begin at zero.
        /// </summary>
        public PoleceniaJsonTests() { d.Start(0); }

        JObject Zlecenie(bool w, string json, params string[] dodatkowe) { return Srodowisko.Zlecenie(w, d.Port, kat, json, dodatkowe); }
        /// <summary>
        /// Reads order.json back after a job; the program records the status and results under the
        /// key of the command it ran.
        /// </summary>
        JObject Plik() { return JObject.Parse(File.ReadAllText(Path.Combine(kat, "order.json"))); }
        /// <summary>
        /// Edition W reports a printer error offset by 0x00430000 and edition L as the bare code,
        /// e.g. error 30 is 30 in L and 0x0043001E in W.
        /// </summary>
        static int Kod(bool w, int kod) { return w ? 0x00430000 + kod : kod; }
        /// <summary>
        /// The most recently printed document in the printer's journal.
        /// </summary>
        Dokument Ostatni() { return d.Dziennik.Last(); }

        /// <summary>
        /// Three items with a line discount on Ser (20.00 to 18.00) and a 2.00 document discount: 9
        /// + 18 + 30 - 2 = 55.00, which matches suma and the cs 20.00 plus cc 35.00 payments.
        /// </summary>
        const string Paragon = @"{""paragon"": {""pozycje"": [
            {""plu"": ""100"", ""nazwa"": ""Chleb"", ""ilosc"": 2, ""cena"": 4.50, ""stawka"": 5, ""wartosc"": 9.00},
            {""nazwa"": ""Ser"", ""ilosc"": 1, ""cena"": 18.00, ""cena_przed_rabatem"": 20.00, ""wartosc"": 18.00, ""wartosc_przed_rabatem"": 20.00, ""nazwa_rabatu"": ""Promocja"", ""stawka"": 8},
            {""nazwa"": ""Wino"", ""ilosc"": 1, ""cena"": 30.00, ""stawka"": 23, ""stawka_litera"": ""A"", ""wartosc"": 30.00, ""nr_seryjny"": ""SN-1""}],
            ""rabat_dok"": {""nazwa"": ""Stały klient"", ""wartosc"": 2.00},
            ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 20.00}, {""forma"": ""cc"", ""nazwa"": ""Visa"", ""wartosc"": 35.00}],
            ""suma"": 55.00, ""nip"": ""5260250274"", ""numer_dokumentu"": ""FV/1/2026"", ""numer_transakcji"": ""T-77"", ""opis2"": ""Dziękujemy"",
            ""kasa"": {""numer"": ""2""}, ""kasjer"": {""nazwa"": ""Ewa""}}}";

        [Theory, InlineData(false), InlineData(true)]
        public void ParagonDrukujeSieZRabatamiIStopkaINumerujeKolejno(bool w)
        {
            JObject o = Zlecenie(w, Paragon);
            Assert.Equal(0, (int)o["kodBledu"]);
            Assert.Equal("1", (string)o["rezultat"]["numer_paragonu"]);
            // Besides the console JSON, the program writes the status "0 OK" and the receipt
            // number into the paragon object of order.json.
            Assert.Equal("0 OK", (string)Plik()["paragon"]["status"]);
            Assert.Equal("1", (string)Plik()["paragon"]["numer_paragonu"]);
            var linie = Ostatni().Linie;
            // Rate 5 prints as the letter C, and the plu 100 comes before the name; the line
            // discount gets its own line under the item.
            Assert.Contains("100 Chleb  2 x 4,50 = 9,00 C", linie);
            Assert.Contains("  rabat -2,00 = 18,00", linie);
            Assert.Contains("  Nr seryjny SN-1", linie);
            Assert.Contains("Rabat Stały klient -2,00", linie);
            Assert.Contains("Visa 35,00", linie);
            Assert.Contains("SUMA PLN 55,00", linie);
            Assert.Contains("NIP nabywcy: 5260250274", linie);
            Assert.Contains("[kod FV/1/2026]", linie);
            // The transaction number and opis2 are the last two lines printed, in that order.
            Assert.Equal(new[] { "T-77", "Dziękujemy" }, linie.Skip(linie.Count - 2));

            // An identical second job gets number 2, because the printer keeps counting across
            // program runs.
            o = Zlecenie(w, Paragon);
            Assert.Equal("2", (string)o["rezultat"]["numer_paragonu"]);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void ParagonBezPozycjiNieDrukujeNic(bool w)
        {
            JObject o = Zlecenie(w, @"{""paragon"": {""platnosci"": [{""forma"": ""cs"", ""wartosc"": 1}], ""suma"": 1}}");
            // A receipt without pozycje fails with -2 before anything reaches the printer: trinit
            // is never sent and no document is printed.
            Assert.Equal(-2, (int)o["kodBledu"]);
            Assert.DoesNotContain(d.Polecenia, p => p.StartsWith("trinit"));
            Assert.Empty(d.Dziennik);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void ParagonZKaucjami(bool w)
        {
            // Piwo is the only sale at 8.00, and the kaucja items are settled separately, 1.00
            // taken and 5.00 returned, so the payment is 8 + 1 - 5 = 4, which matches suma.
            JObject o = Zlecenie(w, @"{""paragon"": {""pozycje"": [
                {""nazwa"": ""Piwo"", ""ilosc"": 2, ""cena"": 4, ""stawka"": 23, ""wartosc"": 8},
                {""plu"": ""Butelka"", ""nazwa"": ""Butelka"", ""ilosc"": 2, ""cena"": 0.5, ""stawka"": 0, ""wartosc"": 1, ""kaucja"": 1},
                {""plu"": ""Skrzynka"", ""nazwa"": ""Skrzynka"", ""ilosc"": -1, ""cena"": 5, ""stawka"": 0, ""wartosc"": -5, ""kaucja"": 1}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 4}], ""suma"": 4}}");
            Assert.Equal(0, (int)o["kodBledu"]);
            // trend carries the sale total and the two kaucja sums in hundredths: to=800, op=100
            // and om=500.
            Assert.Contains(d.Polecenia, p => p.StartsWith("trend to=800") && p.Contains("op=100") && p.Contains("om=500"));
            // The negative kaucja quantity prints as a return line with a positive value and a
            // quantity with three decimals.
            Assert.Contains("Zwrot opakowania Skrzynka 1.000 x 5,00 = 5,00", Ostatni().Linie);
        }

        [Fact]
        public void FakturaEdycjiW()
        {
            // Edition W only: faktura 1 prints an invoice, which raises NrFaktury to 1, is stored
            // as document Typ 2 and carries the buyer's name.
            JObject o = Zlecenie(true, @"{""paragon"": {""faktura"": 1, ""nip"": ""5260250274"", ""nazwa_klienta"": ""Łąka Sp. z o.o."", ""adres_klienta"": ""ul. Polna 2"",
                ""pozycje"": [{""nazwa"": ""Usługa"", ""ilosc"": 1, ""cena"": 123, ""stawka"": 23, ""wartosc"": 123}],
                ""platnosci"": [{""forma"": ""cc"", ""wartosc"": 123}], ""suma"": 123}}");
            Assert.Equal(0, (int)o["kodBledu"]);
            Assert.Equal(1, d.NrFaktury);
            Assert.Equal(2, Ostatni().Typ);
            Assert.Contains("Nabywca: Łąka Sp. z o.o.", Ostatni().Linie);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void ParagonJakoBilety(bool w)
        {
            // bilet 1 switches the receipt to ticket commands: trticketinit, then one ticketline
            // for each item.
            JObject o = Zlecenie(w, @"{""paragon"": {""bilet"": 1, ""pozycje"": [
                {""nazwa"": ""Bilet normalny"", ""ilosc"": 1, ""cena"": 20, ""stawka"": 8, ""wartosc"": 20, ""kurs"": ""K1"", ""trasa"": ""Kraków - Tarnów""},
                {""nazwa"": ""Bilet ulgowy"", ""ilosc"": 1, ""cena"": 10, ""stawka"": 8, ""wartosc"": 10, ""kurs"": ""K1"", ""trasa"": ""Kraków - Tarnów"", ""ulga_nr"": 37, ""ulga_kwota"": 10}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 30}], ""suma"": 30}}");
            Assert.Equal("1", (string)o["rezultat"]["numer_paragonu"]);
            Assert.Contains(d.Polecenia, p => p.StartsWith("trticketinit"));
            Assert.Equal(2, d.Polecenia.Count(p => p.StartsWith("ticketline")));
            Assert.Contains("SUMA PLN 30,00", Ostatni().Linie);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void ZmianaNaglowka(bool w)
        {
            // zmien_naglowek with "tak" sends the two-line header to the printer before the
            // receipt, so the receipt already opens with its first line.
            JObject o = Zlecenie(w, @"{""paragon"": {""zmien_naglowek"": ""tak"", ""naglowek"": ""SKLEP ŻABKA\nul. Długa 5"",
                ""pozycje"": [{""nazwa"": ""Woda"", ""ilosc"": 1, ""cena"": 2, ""stawka"": 23, ""wartosc"": 2}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 2}], ""suma"": 2}}");
            Assert.Equal(0, (int)o["kodBledu"]);
            Assert.Equal("SKLEP ŻABKA\nul. Długa 5", d.Naglowek);
            Assert.Equal("SKLEP ŻABKA", Ostatni().Linie[0]);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void WplataIWyplata(bool w)
        {
            // kwota accepts a dot or a comma as the decimal separator, and both forms print with a
            // comma.
            Assert.Equal(0, (int)Zlecenie(w, @"{""wplata"": {""kwota"": ""100.00"", ""kasjer"": {""nazwa"": ""Ola""}}}")["kodBledu"]);
            Assert.Contains("Kwota 100,00", Ostatni().Linie);
            Assert.Equal(0, (int)Zlecenie(w, @"{""wyplata"": {""kwota"": ""40,50""}}")["kodBledu"]);
            Assert.Equal(new[] { "WYPŁATA Z KASY", "Kwota 40,50" }, Ostatni().Linie.Skip(Ostatni().Linie.Count - 2));
            // The status is written under the wyplata key, the key of the command that ran last.
            Assert.Equal("0 OK", (string)Plik()["wyplata"]["status"]);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void RaportDobowyZapisujePlikTekstowy(bool w)
        {
            Zlecenie(w, Paragon);
            // katalog sets where the text report file is written; here it is the test folder,
            // which is searched below for raport_dobowy_*.txt.
            JObject o = Zlecenie(w, @"{""raport_dobowy"": {""katalog"": """ + kat + @""", ""opis"": ""Koniec dnia""}}");
            Assert.Equal(0, (int)o["kodBledu"]);
            Assert.Equal("1", (string)o["rezultat"]["licznikParag"]);
            Assert.Equal(1, d.NrRaportu);
            Assert.Contains(d.Dziennik, x => x.Linie.Contains("Koniec dnia"));
            string raport = File.ReadAllText(Directory.GetFiles(kat, "raport_dobowy_*.txt").Single());
            // Commas are turned into dots first, so the rate A row matches whichever separator the
            // edition writes.
            Assert.Contains("A;23.00;28.94", raport.Replace(",", "."));
            Assert.Contains("Paragony wydrukowane: 1", raport);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void RaportZmianowyIInfo(bool w)
        {
            Zlecenie(w, Paragon);
            // The shift report counts the one printed receipt and no cancelled ones, and sends
            // shiftrep with the given name.
            JObject o = Zlecenie(w, @"{""raport_zmianowy"": {""nazwa"": ""Zmiana 1"", ""zerowanie"": ""1""}}");
            Assert.Equal("1", (string)o["rezultat"]["licznikParag"]);
            Assert.Equal("0", (string)o["rezultat"]["licznikParagAnulowane"]);
            Assert.Contains(d.Polecenia, p => p.StartsWith("shiftrep sh=Zmiana 1"));
            o = Zlecenie(w, @"{""info"": {}}");
            // info reports the serial number and shows rate E as ZW; the serial number is also
            // written into order.json.
            Assert.Equal("ABC12345678", (string)o["rezultat"]["nrSeryjny"]);
            Assert.Equal("ZW", (string)o["rezultat"]["stawkaE"]);
            Assert.Equal("ABC12345678", (string)Plik()["info"]["nrSeryjny"]);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void SzufladaTestIWysuw(bool w)
        {
            Assert.Equal(0, (int)Zlecenie(w, @"{""szuflada"": {}}")["kodBledu"]);
            Assert.Equal(0, (int)Zlecenie(w, @"{""test"": {}}")["kodBledu"]);
            // wysuw succeeds only in edition W, which sends papfeed ln=1; edition L answers -3.
            Assert.Equal(w ? 0 : -3, (int)Zlecenie(w, @"{""wysuw"": {}}")["kodBledu"]);
            Assert.Contains("opendrwr", d.Polecenia);
            Assert.Equal(w, d.Polecenia.Contains("papfeed ln=1"));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void PotwierdzeniaKartIRaportKart(bool w)
        {
            // Card fields shared by the three karta jobs; only wynik and zwrot change between
            // them.
            string karta = @"""kwota"": ""55.00"", ""waluta"": ""PLN"", ""tid"": ""T123"", ""numer_karty"": ""****1234"", ""podpis"": ""1"", ""kwota_dcc"": ""12.50"", ""kurs_dcc"": ""4.40"", ""waluta_dcc"": ""EUR""";
            Assert.Equal(0, (int)Zlecenie(w, "{\"karta\": {\"wynik\": \"0\", " + karta + "}}")["kodBledu"]);
            Assert.Contains("Waluta DCC: EUR 12.50", Ostatni().Linie);
            Zlecenie(w, "{\"karta\": {\"wynik\": \"5\", " + karta + "}}");
            Zlecenie(w, "{\"karta\": {\"wynik\": \"0\", \"zwrot\": \"1\", " + karta + "}}");
            // Each karta job opens form 22, and the third token of that command follows the
            // outcome: wynik 0 gives fh=0, wynik 5 gives fh=4, and a zwrot gives fh=3.
            Assert.Equal(new[] { "fh=0", "fh=4", "fh=3" }, d.Polecenia.Where(p => p.StartsWith("formstart fn=22")).Select(p => p.Split(' ')[2]));
            // karty prints a card report built from the podsumy entries, which are keyed by
            // number.
            JObject o = Zlecenie(w, @"{""karty"": {""nazwa"": ""Raport kart"", ""numer_raportu"": ""5"", ""podsumy"": {""1"": {""typ"": ""VISA"", ""ilosc"": ""2"", ""kwota"": ""100.00""}}}}");
            Assert.Equal(0, (int)o["kodBledu"]);
            Assert.Contains("VISA", Ostatni().Linie);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void Inwentaryzacja(bool w)
        {
            // spis quantities are text and may use a comma; the item line shows 3.5 with a dot,
            // while the total 12 + 3.5 prints as 15,5.
            JObject o = Zlecenie(w, @"{""inwentaryzacja"": {""numer"": ""INW/1"", ""nazwa"": ""Spis roczny"", ""opis"": [""Magazyn A""], ""komisja"": [""Jan Kowalski"", ""Anna Nowak""],
                ""spis"": [{""kod"": ""100"", ""nazwa"": ""Chleb"", ""ilosc"": ""12""}, {""kod"": ""200"", ""nazwa"": ""Mleko"", ""ilosc"": ""3,5""}]}}");
            Assert.Equal(0, (int)o["kodBledu"]);
            var linie = Ostatni().Linie;
            Assert.Contains("Magazyn A", linie);
            Assert.Contains("Anna Nowak", linie);
            Assert.Contains(linie, l => l.StartsWith("200 Mleko") && l.EndsWith("3.5"));
            Assert.Contains("razem: 15,5", linie);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void WydrukNiefiskalnyNaObuSzerokosciach(bool w)
        {
            string dluga = new string('x', 45);
            d.Szerokosc = "1";
            Assert.Equal(0, (int)Zlecenie(w, @"{""wydruk"": {""naglowek"": ""ZAMÓWIENIE"", ""tresc"": ""Stolik 4\nZupa x2""}}")["kodBledu"]);
            // The header and each line of tresc follow the form's first five lines.
            Assert.Equal(new[] { "ZAMÓWIENIE", "Stolik 4", "Zupa x2" }, Ostatni().Linie.Skip(5).Take(3));
            d.Szerokosc = "0";
            Zlecenie(w, @"{""wydruk"": {""naglowek"": ""ZAMÓWIENIE"", ""tresc"": """ + dluga + @"""}}");
            // The form number follows the printer's Szerokosc: 1 gives fn=200 and 0 gives fn=201;
            // the 45-character line still prints whole on the latter.
            Assert.Equal(new[] { "fn=200", "fn=201" }, d.Polecenia.Where(p => p.StartsWith("formstart")).Select(p => p.Split(' ')[1]));
            Assert.Contains(dluga, Ostatni().Linie);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void UlgiZapisujaSieRaz(bool w)
        {
            // Each ulga is [number, name, percent]; the printer stores the percent times 100, so
            // 51 becomes 5100.
            string ulgi = @"{""ulgi"": {""ulgi"": [[37, ""Ulga studencka"", 51], [78, ""Ulga dla dzieci"", 37]]}}";
            Assert.Equal(0, (int)Zlecenie(w, ulgi)["kodBledu"]);
            Assert.Equal(new[] { "Ulga studencka", "5100" }, d.Ulgi["37"]);
            // Sending the same list a second time must add no command containing write.
            int zapisy = d.Polecenia.Count(p => p.Contains("write"));
            Assert.Equal(0, (int)Zlecenie(w, ulgi)["kodBledu"]);
            Assert.Equal(zapisy, d.Polecenia.Count(p => p.Contains("write")));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void BrakPolaINieznanePolecenie(bool w)
        {
            // A wplata without kwota fails with -2 and a message naming the field.
            JObject o = Zlecenie(w, @"{""wplata"": {""kasa"": {""numer"": ""1""}}}");
            Assert.Equal(-2, (int)o["kodBledu"]);
            Assert.Contains("kwota", (string)o["komunikatBledu"]);
            // An unknown command gives -3; neither failure sends anything to the printer.
            o = Zlecenie(w, @"{""kawa"": {}}");
            Assert.Equal(-3, (int)o["kodBledu"]);
            Assert.Equal("Nieznane polecenie: kawa", (string)o["komunikatBledu"]);
            Assert.Empty(d.Polecenia);
            // A missing input file gives -2 with the file's name; the output is stripped of a
            // byte-order mark and whitespace before parsing.
            o = JObject.Parse(Srodowisko.Uruchom(w, kat, "-drukarka", "POSNET", "-port", "127.0.0.1:" + d.Port, "-plik_wej", "brak.json").Trim('\uFEFF', ' ', '\r', '\n'));
            Assert.Equal(-2, (int)o["kodBledu"]);
            Assert.Contains("brak.json", (string)o["komunikatBledu"]);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void NieudanyOdczytStawekISumDajeBladDrukarki(bool w)
        {
            // Awarie makes the printer fail the named command with the given code; a failed vatget
            // or stot read ends the job with that printer error, and no daily report is counted.
            d.Awarie["vatget"] = 30;
            Assert.Equal(Kod(w, 30), (int)Zlecenie(w, @"{""raport_dobowy"": {}}")["kodBledu"]);
            Assert.Equal(Kod(w, 30), (int)Zlecenie(w, @"{""raport_zmianowy"": {""nazwa"": ""Zmiana 1""}}")["kodBledu"]);
            Assert.Equal(Kod(w, 30), (int)Zlecenie(w, @"{""info"": {}}")["kodBledu"]);
            d.Awarie.Clear(); d.Awarie["stot"] = 30;
            Assert.Equal(Kod(w, 30), (int)Zlecenie(w, @"{""raport_zmianowy"": {""nazwa"": ""Zmiana 1""}}")["kodBledu"]);
            Assert.Equal(Kod(w, 30), (int)Zlecenie(w, @"{""info"": {}}")["kodBledu"]);
            Assert.Equal(0, d.NrRaportu);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void BledyDrukarkiZTablicy(bool w)
        {
            // A payment of 5 against suma 10 is refused by the printer with 2054 and a message
            // containing "nie pokrywają".
            JObject o = Zlecenie(w, @"{""paragon"": {""pozycje"": [{""nazwa"": ""Kawa"", ""ilosc"": 1, ""cena"": 10, ""stawka"": 23, ""wartosc"": 10}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 5}], ""suma"": 10}}");
            Assert.Equal(Kod(w, 2054), (int)o["kodBledu"]);
            Assert.Contains("nie pokrywają", (string)o["komunikatBledu"]);
            o = Zlecenie(w, @"{""paragon"": {""pozycje"": [{""nazwa"": ""Cukier"", ""ilosc"": 1, ""cena"": 3, ""stawka"": 23, ""stawka_litera"": ""F"", ""wartosc"": 3}],
                ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 3}], ""suma"": 3}}");
            // The unknown rate letter F gives 2000; after both failures no receipt has been
            // numbered and exactly one receipt was cancelled.
            Assert.Equal(Kod(w, 2000), (int)o["kodBledu"]);
            Assert.Equal(0, d.NrParagonu);
            Assert.Equal(1, d.LiczbaAnulowanych);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void PodniesionaDzwigniaIBrakDrukarki(bool w)
        {
            // With Pr set to 1 the program stops with -4 and reports the raised lever; Ds set to 2
            // yields a message asking for confirmation.
            d.Pr = "1";
            JObject o = Zlecenie(w, Paragon);
            Assert.Equal(-4, (int)o["kodBledu"]);
            Assert.Contains("Podniesiona dźwignia!", (string)o["komunikatBledu"]);
            d.Pr = "0"; d.Ds = "2";
            Assert.Contains("Proszę potwierdzić komunikat", (string)Zlecenie(w, Paragon)["komunikatBledu"]);
            // Once the printer is stopped the connection fails, giving -1.
            d.Stop();
            o = Zlecenie(w, @"{""test"": {}}");
            Assert.Equal(-1, (int)o["kodBledu"]);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void SzybkieBledy2PiszeKoniec(bool w)
        {
            // With -szybkie_bledy 2 and -plik_wyj, a successful run writes only KONIEC to
            // wynik.txt.
            JObject o = Zlecenie(w, @"{""info"": {}}", "-szybkie_bledy", "2", "-plik_wyj", "wynik.txt");
            Assert.Equal(0, (int)o["kodBledu"]);
            Assert.Equal("KONIEC", File.ReadAllText(Path.Combine(kat, "wynik.txt")));
        }
    }
}
