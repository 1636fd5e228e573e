/*
 * Runs jobs with -ej 1 and checks the EJ block of the console JSON: its error code and message,
 * and the HTML and INI files written for the electronic copy. A receipt job names one
 * plikHtml/plikIni pair, while report jobs list files in plikiHtml and plikiIni. A second receipt
 * extends the same HTML file. Beside that file, Akt.wydruk is as long as the printer's Aktualny
 * buffer. A byte added to that buffer by hand shows how an unreadable record is reported.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PosnetDrukarka;
using Xunit;

namespace ElroLor.Tests
{
    /// <summary>Electronic journal download ("-ej 1") in both editions (false = L, true = W).</summary>
    public class KopiaElektronicznaTests
    {
        /// <summary>
        /// Unikatowy is EJ followed by the first nine hex digits of a new GUID in upper case, so
        /// each test instance's printer has a different value.
        /// </summary>
        readonly Drukarka d = new Drukarka { Unikatowy = "EJ" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper() };
        readonly string kat = Srodowisko.NowyKatalog();

        public KopiaElektronicznaTests() { d.Start(0); }

        /// <summary>
        /// Puts -ej 1 before any extra arguments; Srodowisko.Zlecenie appends them after the
        /// POSNET, port and order.json arguments.
        /// </summary>
        JObject Zlecenie(bool w, string json, params string[] dodatkowe) { return Srodowisko.Zlecenie(w, d.Port, kat, json, new[] { "-ej", "1" }.Concat(dodatkowe).ToArray()); }

        /// <summary>
        /// A single 7.50 item at rate 8, paid 7.50 with cs; nazwa is pasted into the JSON
        /// unescaped, so it must not contain quotes or backslashes.
        /// </summary>
        static string Paragon(string nazwa) { return @"{""paragon"": {""pozycje"": [{""nazwa"": """ + nazwa + @""", ""ilosc"": 1, ""cena"": 7.5, ""stawka"": 8, ""wartosc"": 7.5}],
            ""platnosci"": [{""forma"": ""cs"", ""wartosc"": 7.5}], ""suma"": 7.5}}"; }

        [Theory, InlineData(false), InlineData(true)]
        public void ParagonPobieraKopieIJaWznawia(bool w)
        {
            JObject o = Zlecenie(w, Paragon("Żurek łódzki"));
            Assert.Equal(0, (int)o["EJ"]["kodBledu"]);
            string html = (string)o["EJ"]["plikHtml"], ini = (string)o["EJ"]["plikIni"];
            // The path must be absolute because the test reads the file from its own working
            // directory, not the program's.
            Assert.True(Path.IsPathRooted(html), html);
            // The Polish letters reach the HTML intact, and the rate 8 item line ends with the
            // letter B.
            Assert.Contains("Żurek łódzki  1 x 7,50 = 7,50 B", File.ReadAllText(html));
            Assert.Contains("nr_parag=1", File.ReadAllText(ini));

            o = Zlecenie(w, Paragon("Kompot"));
            Assert.Equal(0, (int)o["EJ"]["kodBledu"]);
            // The second receipt is added to the same HTML file rather than replacing it, so both
            // item names must be present.
            string tekst = File.ReadAllText(html);
            Assert.Contains("Żurek łódzki", tekst);
            Assert.Contains("Kompot", tekst);
            // Akt.wydruk sits next to the HTML file and must hold exactly as many bytes as the
            // printer's current copy buffer.
            Assert.Equal(d.Aktualny.Count, new FileInfo(Path.Combine(Path.GetDirectoryName(html), "Akt.wydruk")).Length);
        }

        [Theory, InlineData(false), InlineData(true)]
        public void RaportDobowyIRaportEJPobierajaPlikiDnia(bool w)
        {
            // This receipt runs without -ej, so only the following daily report job fetches the
            // copy.
            Srodowisko.Zlecenie(w, d.Port, kat, Paragon("Kawa"));
            JObject o = Zlecenie(w, @"{""raport_dobowy"": {}}");
            Assert.Equal(0, (int)o["kodBledu"]);
            Assert.Equal(0, (int)o["EJ"]["kodBledu"]);
            // Exactly one report file is returned, named after report number 1 as 0001.DAY.html.
            string html = (string)o["EJ"]["plikiHtml"].Single();
            Assert.EndsWith("0001.DAY.html", html);
            Assert.Contains("RAPORT DOBOWY FISKALNY NR 1", File.ReadAllText(html));
            Assert.Contains("typ=RAPORT DOBOWY", File.ReadAllText((string)o["EJ"]["plikiIni"].Single()));

            Srodowisko.Zlecenie(w, d.Port, kat, Paragon("Herbata"));
            Srodowisko.Zlecenie(w, d.Port, kat, @"{""raport_dobowy"": {}}");
            // With -ej_dni 1 the first file returned belongs to report 2 and holds the Herbata
            // receipt; the -drukarka value differs between the editions.
            o = Zlecenie(w, @"{""raport_ej"": {}}", "-ej_dni", "1", "-drukarka", w ? "THERMAL" : "POSNET");
            Assert.Equal(0, (int)o["EJ"]["kodBledu"]);
            Assert.EndsWith("0002.DAY.html", (string)o["EJ"]["plikiHtml"][0]);
            Assert.Contains("Herbata", File.ReadAllText((string)o["EJ"]["plikiHtml"][0]));
        }

        [Theory, InlineData(false), InlineData(true)]
        public void NieznanyRekordKopii(bool w)
        {
            Srodowisko.Zlecenie(w, d.Port, kat, Paragon("Kawa"));
            // Appending the byte 'Z' places a record the copy reader doesn't know after the first
            // receipt.
            d.Aktualny.Add((byte)'Z');
            JObject o = Zlecenie(w, Paragon("Sok"));
            // The receipt itself still succeeds; only the EJ block fails, with -3 and a message
            // quoting the bad record character.
            Assert.Equal(0, (int)o["kodBledu"]);
            Assert.Equal(-3, (int)o["EJ"]["kodBledu"]);
            Assert.Contains("'Z'", (string)o["EJ"]["komunikatBledu"]);
        }
    }
}
