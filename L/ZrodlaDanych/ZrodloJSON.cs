/*
 * Loads a JSON command file into a tree of nested dictionaries, finds the command it holds, copies
 * that command's fields into the matching print-job objects, and writes status data back into the
 * same tree so it can be saved. The constructor parses the file once through the private
 * converter, which turns every JSON object into Dictionary<string, object> and every array into
 * ArrayList; every reader below casts to those two types. Most Wypelnij methods read a fixed
 * top-level key and skip missing or malformed optional fields, while WypelnijParagon throws when a
 * whole receipt has no items or no payments. PodajRozkaz must run before ZapiszKluczeIWartosci and
 * WypelnijUlgi, because only it sets the current command key. ZapiszPlik writes out whatever has
 * been changed since loading.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using WydrukiFiskalne;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Globalization;


namespace ZrodlaDanych
{
    //Parsuje JSONa
    public class ZrodloJSON
    {
        /// <summary>
        /// Parsed document: top-level keys are command names, and each value is normally a nested
        /// Dictionary&lt;string, object&gt; built by KonwerterSlownikow; the Zapisz methods change
        /// these nested dictionaries in place.
        /// </summary>
        private Dictionary<string, Object> Slownik;
        /// <summary>
        /// Key of the current command; it is set only by PodajRozkaz, and ZapiszKluczeIWartosci and
        /// WypelnijUlgi index Slownik with it.
        /// </summary>
        private string AktRozkaz;

        /// <summary>
        /// Reads and parses the whole file at once; read or parse errors propagate to the caller,
        /// and no instance is created.
        /// </summary>
        public ZrodloJSON(string Plik)
        {
            // reading from a JSON file
            string json = File.ReadAllText(Plik);
            // The custom converter is what makes nested objects come out as Dictionary<string,
            // object> and arrays as ArrayList, so the casts in every reader depend on it.
            Slownik = JsonConvert.DeserializeObject<Dictionary<string, Object>>(json, new KonwerterSlownikow());
            // Starts with no current command, so PodajRozkaz has to run before any method that
            // reads AktRozkaz.
            AktRozkaz = "";
        }

        /// <summary>
        /// Serializes the current tree, including any status, receipt number or key/value changes
        /// made through the Zapisz methods, and replaces the file's contents.
        /// </summary>
        public void ZapiszPlik(string Plik)
        {
                // Serialized with default settings and no converter, so the dictionaries and
                // ArrayLists are written back as JSON objects and arrays.
                string json = JsonConvert.SerializeObject(Slownik);
                File.WriteAllText(Plik, json);
        }

        /// <summary>
        /// Returns the first top-level key in the dictionary's enumeration order and remembers it
        /// as the current command, so the file is treated as holding a single command.
        /// </summary>
        public string PodajRozkaz()
        {
            AktRozkaz = "";

            // The loop exits on its first pass; it is used only to take the first key without
            // knowing its value.
            foreach (var key in Slownik.Keys)
            {
                AktRozkaz = key;
                return key;
            }

            // No keys at all: the result is empty, and AktRozkaz stays cleared from the line
            // above.
            return "";
        }

        /// <summary>
        /// Writes a "status" entry into the current command's object, which ZapiszPlik can then
        /// persist.
        /// </summary>
        public void ZapiszStatus(string Status)
        {
            // Calls PodajRozkaz, so this also sets AktRozkaz. It throws if the file has no command
            // or the command's value is not a JSON object.
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik[this.PodajRozkaz()];
            Rozkaz["status"] = Status;
        }

        /// <summary>
        /// Writes the receipt number under "numer_paragonu", always in the "paragon" command,
        /// whichever command is current.
        /// </summary>
        public void ZapiszNrParagonu(string NrParagonu)
        {
            // Throws KeyNotFoundException if the file has no "paragon" command.
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["paragon"];
            Rozkaz["numer_paragonu"] = NrParagonu;
        }

        /// <summary>
        /// Copies every pair into the current command's object, adding new keys or overwriting
        /// existing ones; each value is stored as a string.
        /// </summary>
        public void ZapiszKluczeIWartosci(Dictionary<string, string> KluczeIWartosci)
        {
            // An empty collection returns here without touching Slownik, so it is the only case
            // that works before PodajRozkaz has set AktRozkaz.
            if (KluczeIWartosci.Count > 0)
            {
                // Needs AktRozkaz from an earlier PodajRozkaz call; otherwise the lookup uses a
                // key the document lacks and throws.
                Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik[AktRozkaz];

                foreach (string klucz in KluczeIWartosci.Keys)
                {
                    Rozkaz[klucz] = KluczeIWartosci[klucz];
                }
            }
        }

        /// <summary>
        /// Fills a cash-in job from the "wplata" command: "kwota" is required, and the till number
        /// and cashier name are optional.
        /// </summary>
        public void WypelnijWplate(WplataWyplata w)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["wplata"];
            // Outside any try, so a missing "kwota" key or a null value throws out of the method.
            w.Kwota = Rozkaz["kwota"].ToString();
            try
            {
                // Expects "kasa" to be a nested object with "numer"; if it is missing, null or of
                // another type, the catch leaves NumerKasy as it was.
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasa"];
                w.NumerKasy = Dane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasjer"];
                w.NazwaKasjera = Dane["nazwa"].ToString();
            }
            catch { }
        }

        /// <summary>
        /// Same layout as WypelnijWplate but read from the "wyplata" command; "kwota" is required
        /// and "kasa"/"kasjer" are optional.
        /// </summary>
        public void WypelnijWyplate(WplataWyplata w)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["wyplata"];
            // A missing or null "kwota" throws here, before any optional field is read.
            w.Kwota = Rozkaz["kwota"].ToString();
            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasa"];
                w.NumerKasy = Dane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasjer"];
                w.NazwaKasjera = Dane["nazwa"].ToString();
            }
            catch { }
        }

        /// <summary>
        /// Fills the daily report from "raport_dobowy"; every field is optional, and absent ones
        /// leave the target's values as they were.
        /// </summary>
        public void WypelnijRaportDobowy(RaportDobowy w)
        {
            // The command itself must exist and be an object, otherwise this cast or lookup
            // throws.
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["raport_dobowy"];

            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasa"];
                w.NumerKasy = Dane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasjer"];
                w.NazwaKasjera = Dane["nazwa"].ToString();
            }
            catch { }

            // Bilet becomes true only when the value's text is exactly "1": the string "1" and the
            // number 1 both qualify, but JSON true gives "True" and leaves Bilet unchanged.
            if (Rozkaz.ContainsKey("bilet"))
            {
                try
                {
                    if (Rozkaz["bilet"].ToString() == "1")
                    {
                        w.Bilet = true;
                    }
                }
                catch
                {
                    w.Bilet = false;
                }
            }

            // A present key with a null value makes ToString throw, and the catch stores an empty
            // string; an absent key leaves KatalogRap untouched.
            if (Rozkaz.ContainsKey("katalog"))
            {
                try
                {
                    w.KatalogRap = Rozkaz["katalog"].ToString();
                }
                catch
                {
                    w.KatalogRap = "";
                }
            }

            if (Rozkaz.ContainsKey("opis"))
            {
                try
                {
                    w.Opis = Rozkaz["opis"].ToString();
                }
                catch
                {
                    w.Opis = "";
                }
            }
        }

        /// <summary>
        /// Fills the shift report from "raport_zmianowy": an optional shift name and a reset flag.
        /// </summary>
        public void WypelnijRaportZmianowy(RaportZmianowy w)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["raport_zmianowy"];

            try
            {
                w.NazwaZmiany = Rozkaz["nazwa"].ToString();
            }
            catch { }

            try
            {
                // Accepts "t", "T" or "1" as true. Any other value, or a missing key, leaves
                // Zerowanie unchanged, so this line never sets it to false.
                string Zer = Rozkaz["zerowanie"].ToString();
                if ((Zer == "t") || (Zer == "T") || (Zer == "1"))
                {
                    w.Zerowanie = true;
                }
            }
            catch { }
        }

        public void WypelnijSzuflade(Szuflada s)
        {
        }

        public void WypelnijTest(Test t)
        {
        }

        public void WypelnijInfo(Info i)
        {
        }

        public void WypelnijWage(Waga w)
        {
        }

        /// <summary>
        /// Copies the display text from the "wyswietlacz" command; a missing "linie" leaves Linie
        /// unchanged.
        /// </summary>
        public void WypelnijWyswietlacz(Wyswietlacz w)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["wyswietlacz"];

            try
            {
                w.Linie = Rozkaz["linie"].ToString();
            }
            catch { }
        }

        /// <summary>
        /// Copies header and body from the "wydruk" command in one try block, so if "tresc" is
        /// missing the header is still set and the body stays as it was.
        /// </summary>
        public void WypelnijSuperformatke(Superformatka w)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["wydruk"];

            try
            {
                w.Naglowek = Rozkaz["naglowek"].ToString();
                w.Tresc = Rozkaz["tresc"].ToString();
            }
            catch { }
        }

        /// <summary>
        /// Reads the statutory discount table from the current command (AktRozkaz), so PodajRozkaz
        /// must have run first or the lookup throws outside the try.
        /// </summary>
        public void WypelnijUlgi(Ulgi u)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik[AktRozkaz];
            try
            {
                // Expects "ulgi" to be an array of three-element arrays [number, description,
                // percent], for example [[1, "opis", 51]] giving Numer 1, Opis "opis" and Procent
                // 51.
                ArrayList Lista = (ArrayList)Rozkaz["ulgi"];
                int IleUlg = Lista.Count;
                // The array is allocated before the loop, so a bad row stops the loop in the catch
                // and leaves that row and all later rows at their default values.
                u.UlgiUstawowe = new Ulgi.Ulga[IleUlg];
                for (int i = 0; i < IleUlg; i++)
                {
                    // Each row must itself be a JSON array, which the converter delivers as
                    // ArrayList.
                    ArrayList Element = (ArrayList)Lista[i];
                    u.UlgiUstawowe[i].Numer = Convert.ToInt32(Element[0]);
                    u.UlgiUstawowe[i].Opis = Element[1].ToString();
                    // Unlike the other decimal fields, this uses Convert.ToDecimal on the raw
                    // value with no comma replacement, so a string percent is parsed under the
                    // current culture.
                    u.UlgiUstawowe[i].Procent = Convert.ToDecimal(Element[2]);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills a stocktaking job from "inwentaryzacja": four optional scalar fields, two string
        /// lists and the list of counted items.
        /// </summary>
        public void WypelnijInwentaryzacje(Inwentaryzacja i)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["inwentaryzacja"];
            // Each scalar field has its own try, so one missing key does not stop the others.
            try { i.Numer = Rozkaz["numer"].ToString(); }
            catch { }
            try { i.Nazwa = Rozkaz["nazwa"].ToString(); }
            catch { }
            try { i.Data = Rozkaz["data"].ToString(); }
            catch { }
            try { i.Godzina = Rozkaz["godzina"].ToString(); }
            catch { }
            try
            {
                // "komisja" must be an array of strings; its length sets the size of Komisja.
                ArrayList Lista = (ArrayList)Rozkaz["komisja"];
                int Licznik = 0;
                int Rozmiar = Lista.Count;
                i.Komisja = new string[Rozmiar];
                // The foreach casts every element to string, so a number or object in the list
                // throws, and the catch leaves the remaining slots null.
                foreach (string Element in Lista)
                {
                    i.Komisja[Licznik] = Element;
                    Licznik++;
                }
            }
            catch { }
            try
            {
                ArrayList Lista = (ArrayList)Rozkaz["opis"];
                int Licznik = 0;
                int Rozmiar = Lista.Count;
                i.Opis = new string[Rozmiar];
                foreach (string Element in Lista)
                {
                    i.Opis[Licznik] = Element;
                    Licznik++;
                }
            }
            catch { }
            try
            {
                // "spis" is an array of objects; each becomes one SpisPozycja at the same
                // position.
                ArrayList Lista = (ArrayList)Rozkaz["spis"];
                int Licznik = 0;
                int Rozmiar = Lista.Count;
                i.Spis = new Inwentaryzacja.SpisPozycja[Rozmiar];
                foreach (Dictionary<string, Object> Element in Lista)
                {
                    // Code and name default to empty strings when missing, but a failing "ilosc"
                    // on the next line ends the whole loop.
                    try { i.Spis[Licznik].Kod = Element["kod"].ToString(); }
                    catch { i.Spis[Licznik].Kod = ""; }
                    try { i.Spis[Licznik].Nazwa = Element["nazwa"].ToString(); }
                    catch { i.Spis[Licznik].Nazwa = ""; }
                    // A double read from JSON turns into text under the current culture, which may
                    // use a comma; swapping ',' for '.' and parsing invariantly turns "2,5" into
                    // 2.5 either way.
                    i.Spis[Licznik].Ilosc = Convert.ToDecimal(Element["ilosc"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                    Licznik++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills a card-payment job from "karta"; each field is optional and copied as text, so a
        /// missing key leaves that property unchanged.
        /// </summary>
        public void WypelnijKarte(Karta k) 
        {
            // The "karta" command must exist and be an object, otherwise this line throws before
            // any field is read.
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["karta"];

            try { k.Kwota = Rozkaz["kwota"].ToString(); }
            catch { }
            try { k.Wynik = Rozkaz["wynik"].ToString(); }
            catch { }
            try { k.Waluta = Rozkaz["waluta"].ToString(); }
            catch { }
            try { k.KwotaDCC = Rozkaz["kwota_dcc"].ToString(); }
            catch { }
            try { k.KursDCC = Rozkaz["kurs_dcc"].ToString(); }
            catch { }
            try { k.WalutaDCC = Rozkaz["waluta_dcc"].ToString(); }
            catch { }
            try { k.TID = Rozkaz["tid"].ToString(); }
            catch { }
            try { k.MID = Rozkaz["mid"].ToString(); }
            catch { }
            try { k.Zwrot = Rozkaz["zwrot"].ToString(); }
            catch { }
            try { k.Kopia = Rozkaz["kopia"].ToString(); }
            catch { }
            try { k.Podpis = Rozkaz["podpis"].ToString(); }
            catch { }
            try { k.PIN = Rozkaz["pin"].ToString(); }
            catch { }
            try { k.Mobile = Rozkaz["mobile"].ToString(); }
            catch { }
            try { k.AID = Rozkaz["aid"].ToString(); }
            catch { }
            try { k.AAC = Rozkaz["aac"].ToString(); }
            catch { }
            try { k.ATC = Rozkaz["atc"].ToString(); }
            catch { }
            try { k.TC = Rozkaz["tc"].ToString(); }
            catch { }
            try { k.NumerPotwierdzenia = Rozkaz["numer_potwierdzenia"].ToString(); }
            catch { }
            try { k.TekstPotwierdzenia = Rozkaz["tekst_potwierdzenia"].ToString(); }
            catch { }
            try { k.NazwaKarty = Rozkaz["nazwa_karty"].ToString(); }
            catch { }
            try { k.NumerKarty = Rozkaz["numer_karty"].ToString(); }
            catch { }
            try { k.WaznoscKarty = Rozkaz["waznosc_karty"].ToString(); }
            catch { }
            try { k.Czytnik = Rozkaz["czytnik"].ToString(); }
            catch { }
            try { k.KodAutoryzacji = Rozkaz["kod_autoryzacji"].ToString(); }
            catch { }
            try { k.ZrodloAutoryzacji = Rozkaz["zrodlo_autoryzacji"].ToString(); }
            catch { }
            try { k.Opis = Rozkaz["opis"].ToString(); }
            catch { }
            // The till number and cashier name are nested objects, read the same way as in the
            // cash-in and cash-out jobs.
            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasa"];
                k.NumerKasy = Dane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasjer"];
                k.NazwaKasjera = Dane["nazwa"].ToString();
            }
            catch { }
        }

        /// <summary>
        /// Fills the card-transaction summary from "karty", whose keys mix fixed names, numbered
        /// transactions ("1", "2", …) and the numbered subtotal maps "podsumy" and "podsumy_dcc".
        /// </summary>
        public void WypelnijKarty(Karty k)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["karty"];

            // A key is checked against every branch in turn; a fixed name such as "nazwa" also
            // reaches the number parse, which fails, and is then skipped by the index test.
            foreach (var key in Rozkaz.Keys)
            {
                if (key == "nazwa")
                {
                    k.Nazwa = Rozkaz[key].ToString();
                }

                if (key == "zmiana")
                {
                    k.Zmiana = Rozkaz[key].ToString();
                }

                if (key == "numer_raportu")
                {
                    k.NumerRaportu = Rozkaz[key].ToString();
                }

                // A key that is not an integer, or is too large for Int32, ends up as index 0 and
                // is ignored.
                int index = 0;
                try
                {
                    index = Convert.ToInt32(key);
                }
                catch
                {
                    index = 0;
                }

                // Only keys of 1 or more become transactions; for example key "3" fills
                // ListaKart[3], while "0" or "-1" are skipped.
                if (index > 0)
                {
                    // A new Karta is stored for each numbered key, so a repeated number replaces
                    // the earlier entry.
                    k.ListaKart[index] = new Karta();
                    // This cast is outside any try, so a numbered key whose value is not a JSON
                    // object throws out of the method.
                    Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz[key];
                    try { k.ListaKart[index].Kwota = Dane["kwota"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].Wynik = Dane["wynik"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].Waluta = Dane["waluta"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].KwotaDCC = Dane["kwota_dcc"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].KursDCC = Dane["kurs_dcc"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].WalutaDCC = Dane["waluta_dcc"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].TID = Dane["tid"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].MID = Dane["mid"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].Zwrot = Dane["zwrot"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].Anulowanie = Dane["anulowanie"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].Data = Dane["data"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].Godzina = Dane["godzina"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].NumerPotwierdzenia = Dane["numer_potwierdzenia"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].NazwaKarty = Dane["nazwa_karty"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].NumerKarty = Dane["numer_karty"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].WaznoscKarty = Dane["waznosc_karty"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].Czytnik = Dane["czytnik"].ToString(); }
                    catch { }
                    try { k.ListaKart[index].KodAutoryzacji = Dane["kod_autoryzacji"].ToString(); }
                    catch { }
                }

                // Subtotals use the same numbering scheme: keys 1 or more inside "podsumy" fill
                // Podsumy at that number, and any other key is skipped.
                if (key == "podsumy")
                {
                    try
                    {
                        // The whole subtotal block shares one try, so a non-object subtotal entry
                        // stops the processing of later entries.
                        Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz[key];
                        foreach (var element in Dane.Keys)
                        {
                            int PodsumaNr = 0;
                            try
                            {
                                PodsumaNr = Convert.ToInt32(element);
                            }
                            catch
                            {
                                PodsumaNr = 0;
                            }

                            if (PodsumaNr > 0)
                            {
                                k.Podsumy[PodsumaNr] = new Podsuma();
                                Dictionary<string, Object> PodsumaElem = (Dictionary<string, Object>)Dane[element];
                                try { k.Podsumy[PodsumaNr].Typ = PodsumaElem["typ"].ToString(); }
                                catch { }
                                try { k.Podsumy[PodsumaNr].Ilosc = PodsumaElem["ilosc"].ToString(); }
                                catch { }
                                try { k.Podsumy[PodsumaNr].Kwota = PodsumaElem["kwota"].ToString(); }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                // Same as "podsumy" but filling PodsumyDCC; the string loop variable works because
                // the keys are already strings.
                if (key == "podsumy_dcc")
                {
                    try
                    {
                        Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz[key];
                        foreach (string element in Dane.Keys)
                        {
                            int PodsumaNr = 0;
                            try
                            {
                                PodsumaNr = Convert.ToInt32(element);
                            }
                            catch
                            {
                                PodsumaNr = 0;
                            }

                            if (PodsumaNr > 0)
                            {
                                k.PodsumyDCC[PodsumaNr] = new Podsuma();
                                Dictionary<string, Object> PodsumaElem = (Dictionary<string, Object>)Dane[element];
                                try { k.PodsumyDCC[PodsumaNr].Typ = PodsumaElem["typ"].ToString(); }
                                catch { }
                                try { k.PodsumyDCC[PodsumaNr].Ilosc = PodsumaElem["ilosc"].ToString(); }
                                catch { }
                                try { k.PodsumyDCC[PodsumaNr].Kwota = PodsumaElem["kwota"].ToString(); }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            // The till and cashier are read after the loop, directly by key, and both are
            // optional.
            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasa"];
                k.NumerKasy = Dane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["kasjer"];
                k.NazwaKasjera = Dane["nazwa"].ToString();
            }
            catch { }
        }

        /// <summary>
        /// Fills a receipt, or one fragment of it, from "paragon". Missing items or payments throw
        /// only when the whole receipt is being sent, and most other fields fall back to defaults.
        /// </summary>
        public void WypelnijParagon(Paragon p)
        {
            Dictionary<string, Object> Rozkaz = (Dictionary<string, Object>)Slownik["paragon"];
            // Default part; any "fragment" value not matched below, or a missing one, keeps it as
            // the whole receipt, which makes items and payments required.
            p.CzescParagonu = CzesciParagonu.CalyParagon;
            string Rodzaj = "";
            try
            {
                // Lowercased and trimmed, so " Naglowek " matches "naglowek".
                Rodzaj = Rozkaz["fragment"].ToString().ToLower().Trim();
            }
            catch
            {
            }

            if (Rodzaj == "naglowek")
            {
                p.CzescParagonu = CzesciParagonu.NaglowekParagonu;
            }

            // "linia" and "linie" both select the line section; "stopka" and "zakoncz" below both
            // select the footer.
            if (Rodzaj == "linia")
            {
                p.CzescParagonu = CzesciParagonu.LinieParagonu;
            }

            if (Rodzaj == "linie")
            {
                p.CzescParagonu = CzesciParagonu.LinieParagonu;
            }

            if (Rodzaj == "rabat_dok")
            {
                p.CzescParagonu = CzesciParagonu.RabatDok;
            }


            if (Rodzaj == "stopka")
            {
                p.CzescParagonu = CzesciParagonu.StopkaParagonu;
            }

            if (Rodzaj == "zakoncz")
            {
                p.CzescParagonu = CzesciParagonu.StopkaParagonu;
            }

            if (Rodzaj == "anuluj")
            {
                p.CzescParagonu = CzesciParagonu.AnulowanieParagonu;
            }

            // A missing or unparsable total becomes 0, as does the change amount below; "12,50" is
            // parsed as 12.50.
            try { p.Suma = Convert.ToDecimal(Rozkaz["suma"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture); }
            catch { p.Suma = 0; }
            try { p.Reszta = Convert.ToDecimal(Rozkaz["reszta"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture); }
            catch { p.Reszta = 0; }

            try
            {
                // The converter gives "pozycje" as an ArrayList. Serializing it back to JSON and
                // parsing it as List<Dictionary<string, object>> yields a typed list; if "pozycje"
                // is JSON null the result is null and the Count below throws into the catch.
                List<Dictionary<string, Object>> Lista =
                    JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(JsonConvert.SerializeObject(Rozkaz["pozycje"]), new KonwerterSlownikow());
                int Licznik = 0;
                int Rozmiar = Lista.Count;
                // Allocated before the loop, so an item that fails leaves that slot and all later
                // slots at their defaults.
                p.Rekordy = new Paragon.Rekord[Rozmiar];
                foreach (Dictionary<string, Object> Element in Lista)
                {
                    // Quantity, price, VAT rate and value are required on every item; any failure
                    // ends item parsing and goes to the catch below.
                    p.Rekordy[Licznik].Ilosc = Convert.ToDecimal(Element["ilosc"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                    p.Rekordy[Licznik].Cena = Convert.ToDecimal(Element["cena"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                    p.Rekordy[Licznik].Stawka = Convert.ToDecimal(Element["stawka"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                    p.Rekordy[Licznik].Wartosc = Convert.ToDecimal(Element["wartosc"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                    if (Element.ContainsKey("plu"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].NrPlu = Element["plu"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[Licznik].NrPlu = "";
                        }
                    }
                    else
                    {
                        p.Rekordy[Licznik].NrPlu = "";
                    }

                    if (Element.ContainsKey("nazwa"))
                    {
                        // Outside a try, so a "nazwa" that is present but null throws here and
                        // ends item parsing like a missing price.
                        p.Rekordy[Licznik].Nazwa = Element["nazwa"].ToString();
                    }
                    else
                    {
                        p.Rekordy[Licznik].Nazwa = "";
                    }

                    if (Element.ContainsKey("nazwa_format"))
                    {
                        p.Rekordy[Licznik].NazwaFormat = Element["nazwa_format"].ToString();
                    }
                    else
                    {
                        p.Rekordy[Licznik].NazwaFormat = "";
                    }

                    // The pre-discount price defaults to the price itself; for example cena 10.00
                    // with no "cena_przed_rabatem" gives CenaPrzedRabatem 10.00, and an unparsable
                    // value also falls back to Cena.
                    p.Rekordy[Licznik].CenaPrzedRabatem = p.Rekordy[Licznik].Cena;
                    if (Element.ContainsKey("cena_przed_rabatem"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].CenaPrzedRabatem = Convert.ToDecimal(Element["cena_przed_rabatem"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            p.Rekordy[Licznik].CenaPrzedRabatem = p.Rekordy[Licznik].Cena;
                        }
                    }

                    // The pre-discount value falls back to "wartosc" in the same way, so an item
                    // with no discount data shows no discount.
                    p.Rekordy[Licznik].WartoscPrzedRabatem = p.Rekordy[Licznik].Wartosc;
                    if (Element.ContainsKey("wartosc_przed_rabatem"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].WartoscPrzedRabatem = Convert.ToDecimal(Element["wartosc_przed_rabatem"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            p.Rekordy[Licznik].WartoscPrzedRabatem = p.Rekordy[Licznik].Wartosc;
                        }
                    }

                    p.Rekordy[Licznik].StawkaLitera = "";
                    if (Element.ContainsKey("stawka_litera"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].StawkaLitera = Element["stawka_litera"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[Licznik].StawkaLitera = "";
                        }
                    }

                    p.Rekordy[Licznik].CzyKaucja = false;
                    if (Element.ContainsKey("kaucja"))
                    {
                        try
                        {
                            // As with the other flags in this method, only text exactly equal to
                            // "1" sets it; any other value leaves the false set just above.
                            if (Element["kaucja"].ToString() == "1")
                            {
                                p.Rekordy[Licznik].CzyKaucja = true;
                            }
                        }
                        catch
                        {
                            p.Rekordy[Licznik].CzyKaucja = false;
                        }
                    }

                    p.Rekordy[Licznik].CzyStorno = false;
                    if (Element.ContainsKey("storno"))
                    {
                        try
                        {
                            if (Element["storno"].ToString() == "1")
                            {
                                p.Rekordy[Licznik].CzyStorno = true;
                            }
                        }
                        catch
                        {
                            p.Rekordy[Licznik].CzyStorno = false;
                        }
                    }

                    p.Rekordy[Licznik].CzyBilet = false;
                    if (Element.ContainsKey("bilet"))
                    {
                        try
                        {
                            if (Element["bilet"].ToString() == "1")
                            {
                                p.Rekordy[Licznik].CzyBilet = true;
                            }
                        }
                        catch
                        {
                            p.Rekordy[Licznik].CzyBilet = false;
                        }
                    }

                    p.Rekordy[Licznik].Kurs = "";
                    if (Element.ContainsKey("kurs"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].Kurs = Element["kurs"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[Licznik].Kurs = "";
                        }
                    }

                    p.Rekordy[Licznik].Trasa = "";
                    if (Element.ContainsKey("trasa"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].Trasa = Element["trasa"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[Licznik].Trasa = "";
                        }
                    }

                    p.Rekordy[Licznik].NrUlgi = 0;
                    if (Element.ContainsKey("ulga_nr"))
                    {
                        try
                        {
                            // Parsed from text, so "2" gives 2, while "2.5" or "abc" throw and
                            // give 0.
                            p.Rekordy[Licznik].NrUlgi = Convert.ToInt32(Element["ulga_nr"].ToString());
                        }
                        catch
                        {
                            p.Rekordy[Licznik].NrUlgi = 0;
                        }
                    }

                    p.Rekordy[Licznik].KwotaUlgi = 0;
                    if (Element.ContainsKey("ulga_kwota"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].KwotaUlgi = Convert.ToDecimal(Element["ulga_kwota"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            p.Rekordy[Licznik].KwotaUlgi = 0.0M;
                        }
                    }

                    // Two key spellings are accepted; "numer_seryjny" is read second, so when both
                    // are present its value wins.
                    p.Rekordy[Licznik].NrSeryjny = "";
                    if (Element.ContainsKey("nr_seryjny"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].NrSeryjny = Element["nr_seryjny"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[Licznik].NrSeryjny = "";
                        }
                    }

                    if (Element.ContainsKey("numer_seryjny"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].NrSeryjny = Element["numer_seryjny"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[Licznik].NrSeryjny = "";
                        }
                    }

                    p.Rekordy[Licznik].Opis = "";
                    if (Element.ContainsKey("opis"))
                    {
                        try
                        {
                            p.Rekordy[Licznik].Opis = Element["opis"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[Licznik].Opis = "";
                        }
                    }

                    Licznik++;
                }
            }
            catch (Exception e)
            {
                // Missing items matter only for a whole receipt: the exception carries the
                // original error text. For a fragment the error is ignored, and Rekordy keeps
                // whatever was filled so far.
                if (p.CzescParagonu == CzesciParagonu.CalyParagon)
                {
                    throw new Exception("Brak pozycji! " + e.ToString());
                }
            }

            //Rabat na dokument  
            try
            {
                // Document discount needs a nested object with "nazwa" and "wartosc"; if only
                // "wartosc" fails, the name is already set and the value stays as it was.
                Dictionary<string, Object> Dane = (Dictionary<string, Object>)Rozkaz["rabat_dok"];
                p.RabatDokNazwa = Dane["nazwa"].ToString();
                p.RabatDokWartosc = Convert.ToDecimal(Dane["wartosc"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
            }
            catch
            {
            }

            //sumy stawek   
            try
            {
                // "suma_stawki" is used as the converter's ArrayList directly; each element must
                // be an object with "stawka" and "wartosc", and a bad element ends the loop.
                ArrayList Lista = (ArrayList)Rozkaz["suma_stawki"];
                int Licznik = 0;
                int Rozmiar = Lista.Count;
                p.Podsumy = new Paragon.Podsuma[Rozmiar];
                foreach (Dictionary<string, Object> Element in Lista)
                {
                    p.Podsumy[Licznik].Stawka = Convert.ToDecimal(Element["stawka"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                    p.Podsumy[Licznik].Wartosc = Convert.ToDecimal(Element["wartosc"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                    Licznik++;
                }
            }
            catch { }

            //platnosci, try/catch bez wyjątków, blokujący jeżeli nie zdefiniowany
            try
            {
                // Same JSON round trip as for items, giving a typed list of payment objects.
                List<Dictionary<string, Object>> Lista =
                    JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(JsonConvert.SerializeObject(Rozkaz["platnosci"]), new KonwerterSlownikow());
                int Licznik = 0;
                int Rozmiar = Lista.Count;
                p.Platnosci = new Paragon.Platnosc[Rozmiar];
                foreach (Dictionary<string, Object> Element in Lista)
                {
                    // A payment without "forma" defaults to "cs", and a missing name defaults to
                    // empty, but "wartosc" on the next line is required.
                    try { p.Platnosci[Licznik].Forma = Element["forma"].ToString(); }
                    catch { p.Platnosci[Licznik].Forma = "cs"; }
                    try { p.Platnosci[Licznik].Nazwa = Element["nazwa"].ToString(); }
                    catch { p.Platnosci[Licznik].Nazwa = ""; }
                    p.Platnosci[Licznik].Wartosc = Convert.ToDecimal(Element["wartosc"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                    Licznik++;
                }
            }
            catch
            {
                // Missing or malformed payments throw only for a whole receipt; fragments tolerate
                // them.
                if (p.CzescParagonu == CzesciParagonu.CalyParagon)
                {
                    throw new Exception("Brak form płatności!");
                }
            }

            //dane kasjera
            try
            {
                // The cashier number defaults to 1 when missing or not a number, and is set before
                // the name, so a missing "nazwa" still leaves that number in place.
                Dictionary<string, Object> Kasjer = (Dictionary<string, Object>)Rozkaz["kasjer"];
                try
                {
                    p.KasjerNumer = Convert.ToDecimal(Kasjer["numer"].ToString().Replace(',', '.'), CultureInfo.InvariantCulture);
                }
                catch
                {
                    p.KasjerNumer = 1;
                }
                p.KasjerNazwa = Kasjer["nazwa"].ToString();
            }
            catch { }

            //numer kasy
            try
            {
                Dictionary<string, Object> Kasa = (Dictionary<string, Object>)Rozkaz["kasa"];
                p.KasaNumer = Kasa["numer"].ToString();
            }
            catch { }

            //NIP nabywcy
            try { p.NIPKlienta = Rozkaz["nip"].ToString(); }
            catch { }
            //Naglowek
            try { p.Naglowek = Rozkaz["naglowek"].ToString(); }
            catch { }
            //Stopka/Opis
            try { p.Opis = Rozkaz["opis"].ToString();  }
            catch { }
            //ZmianyNaglowka
            try
            {
                // Lowercased first, so "1", "t", "true" and "tak" match in any case; a JSON true
                // becomes "True" and then "true", so it counts.
                string ZmienNaglowek = Rozkaz["zmien_naglowek"].ToString().ToLower();
                if (ZmienNaglowek == "1" || ZmienNaglowek == "t" || ZmienNaglowek == "true" || ZmienNaglowek == "tak")
                {
                    p.ZmienNaglowek = true;
                }
            }
            catch { }
            //NrDokumentu
            try
            {
                // The barcode flag is set only after the number was read, so a missing
                // "numer_dokumentu" leaves both properties unchanged.
                p.NrDokumentu = Rozkaz["numer_dokumentu"].ToString();
                p.NrDokumentuJakoPasek = true;
            }
            catch { }

            //NrDokumentuPOS
            p.NrDokumentuPOS = p.NrDokumentu;
            // This step must follow the one above: the POS number falls back to the document
            // number unless "numer_dokumentu_pos" overrides it.
            try { p.NrDokumentuPOS = Rozkaz["numer_dokumentu_pos"].ToString(); }
            catch { }

            //Data Dokumentu
            try { p.DataDokumentu = Rozkaz["data_dokumentu"].ToString(); }
            catch { }

            //Nr Transakcji
            try { p.NrTransakcji = Rozkaz["numer_transakcji"].ToString(); }
            catch { }


            //Nr Zaliczki
            try { p.NrZaliczki = Rozkaz["zaliczka"].ToString(); }
            catch { }

            //Opis2
            try { p.Opis2 = Rozkaz["opis2"].ToString(); }
            catch { }

            //Bilet
            if (Rozkaz.ContainsKey("bilet"))
            {
                try
                {
                    // Bilet and Zwrot follow the same rule: only text "1" sets true, and otherwise
                    // the property is left as it was unless reading throws.
                    if (Rozkaz["bilet"].ToString() == "1")
                    {
                        p.Bilet = true;
                    }
                }
                catch
                {
                    p.Bilet = false;
                }
            }

            //Zwrot
            if (Rozkaz.ContainsKey("zwrot"))
            {
                try
                {
                    if (Rozkaz["zwrot"].ToString() == "1")
                    {
                        p.Zwrot = true;
                    }
                }
                catch
                {
                    p.Zwrot = false;
                }
            }
        }

        /// <summary>
        /// Json.NET converter that builds Dictionary&lt;string, object&gt; for objects and
        /// ArrayList for arrays, even where the target type is just object.
        /// </summary>
        private class KonwerterSlownikow : CustomCreationConverter<IDictionary<string, object>>
        {
            /// <summary>
            /// Called by the base class to create the container for each JSON object it reads.
            /// </summary>
            public override IDictionary<string, object> Create(Type objectType)
            {
                return new Dictionary<string, object>();
            }

            /// <summary>
            /// Accepting typeof(object) routes every untyped dictionary value and array element
            /// through ReadJson, so nested objects become dictionaries too.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                // in addition to handling IDictionary<string, object>
                // we want to handle the deserialization of dict value
                // which is of type object
                return objectType == typeof(object) || base.CanConvert(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // For an object the base class creates the dictionary and fills it through the
                // same serializer, which reaches this converter again at each level; for a null
                // token it returns null, so a later ToString on that value throws.
                if (reader.TokenType == Newtonsoft.Json.JsonToken.StartObject
                    || reader.TokenType == Newtonsoft.Json.JsonToken.Null)
                    return base.ReadJson(reader, objectType, existingValue, serializer);
                // arrays come as ArrayList, as the readers expect
                if (reader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
                {
                    // Each element is read recursively with target type object, so an array of
                    // objects becomes an ArrayList of Dictionary<string, object>, which is the
                    // shape the "spis" and "suma_stawki" readers cast to.
                    ArrayList Lista = new ArrayList();
                    // Reading stops at the matching EndArray, leaving the reader on that token, as
                    // Json.NET expects once a converter has finished.
                    while (reader.Read() && reader.TokenType != Newtonsoft.Json.JsonToken.EndArray)
                        Lista.Add(ReadJson(reader, typeof(object), null, serializer));
                    return Lista;
                }

                // if the next token is not an object
                // then fall back on standard deserializer (strings, numbers etc.)
                return serializer.Deserialize(reader);
            }
        }
    }
}
