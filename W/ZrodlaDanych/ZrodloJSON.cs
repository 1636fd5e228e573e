/*
 * Reads a JSON command file into a nested dictionary, copies its sections into model objects from
 * WydrukiFiskalne, and lets results be written back into the same dictionary and saved. The
 * constructor parses the whole file once. PodajRozkaz takes the first top-level key as the current
 * command and stores it in AktRozkaz, which WypelnijUlgi, WypelnijSlowniki and
 * ZapiszKluczeIWartosci depend on, while most other readers look up a fixed section such as
 * "paragon" or "karta". Within a section, optional values are mostly read one at a time inside
 * their own try blocks, so a missing or malformed key leaves that property unchanged or at a
 * default while the rest still load. ZapiszStatus, ZapiszNrParagonu and ZapiszKluczeIWartosci only
 * change the in-memory dictionary, and nothing reaches disk until ZapiszPlik serializes it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using WydrukiFiskalne;

namespace ZrodlaDanych
{
    public class ZrodloJSON
    {
        /// <summary>
        /// Holds the whole parsed file for the object's lifetime. The readers below cast nested
        /// JSON objects to Dictionary&lt;string, object&gt; and arrays to ArrayList. The Zapisz
        /// methods edit this dictionary in place, so later reads see those edits too.
        /// </summary>
        private Dictionary<string, object> Slownik = null;
        /// <summary>
        /// Key of the current command, set by PodajRozkaz, including the call inside ZapiszStatus.
        /// It starts as "", so a lookup through it before PodajRozkaz has run finds no entry.
        /// </summary>
        private string AktRozkaz = "";

        #region Konstruktor deserializuje Plik JSON

        //-------------------------------------------------------

        public ZrodloJSON(string Plik)
        {
            // Nothing in the constructor catches exceptions, so a missing file or malformed JSON
            // propagates to the caller and no object is created.
            string OdczytanyPlik = File.ReadAllText(Plik);
            JavaScriptSerializer Serializer = new JavaScriptSerializer();
            // Raises the default length limit so that large dictionary or inventory files can be
            // read. Writing uses the same limit.
            Serializer.MaxJsonLength = 1000000000;
            // The top level must be a JSON object. Its keys name the sections that the Wypelnij
            // methods look up, such as "paragon", "wyplata" or "monitor".
            Slownik = Serializer.Deserialize<Dictionary<string, object>>(OdczytanyPlik);
            AktRozkaz = "";
        }

        //-------------------------------------------------------

        #endregion

        #region ZapiszPlik zapisuje slownik do Pliku

        //-------------------------------------------------------------

        public void ZapiszPlik(string Plik)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 1000000000;
            // The whole dictionary is written back, including the status and values added since
            // loading. This replaces the file contents.
            string JSONPlain = serializer.Serialize(this.Slownik);
            // The dictionary and AktRozkaz are left as they are, so the object can be edited
            // further and saved again, to the same path or to another one.
            File.WriteAllText(Plik, JSONPlain);
        }

        //-------------------------------------------------------------

        #endregion

        #region PodajRozkaz

        //-------------------------------------------------------------

        public string PodajRozkaz()
        {
            // Cleared first so that, for a file with no top-level keys, AktRozkaz ends as "" and
            // does not keep an earlier command.
            AktRozkaz = "";
            // The loop returns on its first pass, so only the first key the dictionary enumerates
            // becomes the command, and any further top-level keys are ignored here. Example: for
            // {"paragon":{...}} it returns "paragon" and stores it in AktRozkaz.
            foreach (string Klucz in Slownik.Keys)
            {
                AktRozkaz = Klucz;
                return Klucz;
            }
            // Reached only when the dictionary has no keys at all.
            return "";
        }

        //-------------------------------------------------------------

        #endregion

        #region ZapiszStatus

        //-------------------------------------------------------------

        public void ZapiszStatus(string Status)
        {
            // Calls PodajRozkaz again, so it writes under the first key even if AktRozkaz was
            // never set.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik[PodajRozkaz()];
            // The first key's value must be a JSON object, or the cast above throws
            // InvalidCastException. An existing "status" is overwritten. As a side effect
            // AktRozkaz is now set, so a following ZapiszKluczeIWartosci call can find the
            // command.
            Dane["status"] = Status;
        }

        #endregion

        #region ZapiszNrParagonu

        //-------------------------------------------------------------

        public void ZapiszNrParagonu(string NrParagonu)
        {
            // Writes only into the "paragon" object, and throws if the file holds no such key.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["paragon"];
            // The number is stored as a string, so ZapiszPlik writes it as a JSON string even when
            // it looks numeric. An earlier "numer_paragonu" is replaced.
            Dane["numer_paragonu"] = NrParagonu;
        }

        #endregion

        #region ZapiszKluczeIWartosci

        //-------------------------------------------------------------

        public void ZapiszKluczeIWartosci(Dictionary<string, string>KluczeIWartosci)
        {
            if (KluczeIWartosci.Count > 0)
            {
                // Uses AktRozkaz, so PodajRozkaz must have run before. Otherwise the lookup with
                // "" throws KeyNotFoundException. An empty dictionary skips the lookup entirely.
                Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik[AktRozkaz];
                foreach (string Klucz in KluczeIWartosci.Keys)
                {
                    // Each pair adds a key or overwrites an existing one in the current command's
                    // object, so a caller can both update and extend the command data. All values
                    // go in as strings.
                    Dane[Klucz] = KluczeIWartosci[Klucz];
                }
            }
        }

        #endregion

        #region WypelnijMonitorowanie

        //-------------------------------------------------------------

        public void WypelnijMonitorowanie(Monitorowanie m)
        {
            // The fixed "monitor" section is required. Nothing in this method is guarded, so a
            // missing section or field throws KeyNotFoundException to the caller.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["monitor"];
            // Both the serial number and the key are required.
            m.NrSeryjny = Dane["nr_seryjny"].ToString();
            m.Klucz = Dane["klucz"].ToString();
        }

        #endregion

        #region WypelnijWplate

        //-------------------------------------------------------------

        public void WypelnijWplate(WplataWyplata w)
        {
            // The section must exist. If this line throws, the caller's object is left untouched.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["wplata"];
            // The amount is required, and a missing "kwota" throws. The till and cashier are
            // optional and are read separately.
            w.Kwota = Dane["kwota"].ToString();
            // Each optional block has its own try, so a missing "kasa" does not stop "kasjer" from
            // being read. On failure the property keeps whatever the caller had set.
            try
            {
                Dictionary<string, object> KasaDane = (Dictionary<string, object>)Dane["kasa"];
                w.NumerKasy = KasaDane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, object> KasjerDane = (Dictionary<string, object>)Dane["kasjer"];
                w.NazwaKasjera = KasjerDane["nazwa"].ToString();
            }
            catch { }
        }

        #endregion

        #region WypelnijWyplate

        //-------------------------------------------------------------

        public void WypelnijWyplate(WplataWyplata w)
        {
            // Fills the same WplataWyplata type as WypelnijWplate. Only the method called decides
            // which section, "wplata" or "wyplata", is read.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["wyplata"];
            // Same layout as a deposit, read from "wyplata".
            w.Kwota = Dane["kwota"].ToString();

            try
            {
                Dictionary<string, object> KasaDane = (Dictionary<string, object>)Dane["kasa"];
                w.NumerKasy = KasaDane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, object> KasjerDane = (Dictionary<string, object>)Dane["kasjer"];
                w.NazwaKasjera = KasjerDane["nazwa"].ToString();
            }
            catch { }
        }

        #endregion

        #region WypelnijRaportDobowy

        //-------------------------------------------------------------

        public void WypelnijRaportDobowy(RaportDobowy w)
        {
            // Only the section itself is required. Every key inside it is optional.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["raport_dobowy"];
            try
            {
                Dictionary<string, object> KasaDane = (Dictionary<string, object>)Dane["kasa"];
                w.NumerKasy = KasaDane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, object> KasjerDane = (Dictionary<string, object>)Dane["kasjer"];
                w.NazwaKasjera = KasjerDane["nazwa"].ToString();
            }
            catch { }
            if (Dane.ContainsKey("bilet"))
            {
                try
                {
                    // Ticket mode is set only for the exact string "1". Any other value leaves
                    // Bilet unchanged.
                    if (Dane["bilet"].ToString() == "1") w.Bilet = true;
                }
                catch 
                {
                    // A JSON null under "bilet" makes ToString throw, and this branch then sets
                    // Bilet to false. Any non-"1" text instead keeps the earlier value.
                    w.Bilet = false;
                }
            }
            if (Dane.ContainsKey("katalog"))
            {
                try
                {
                    // Because of the ContainsKey check, a missing key leaves KatalogRap untouched.
                    // The catch only fires for a JSON null, which becomes "".
                    w.KatalogRap = Dane["katalog"].ToString();
                }
                catch
                {
                    w.KatalogRap = "";
                }
            }
            if (Dane.ContainsKey("opis"))
            {
                try
                {
                    // Same pattern as "katalog": an absent key keeps the old Opis, and a JSON null
                    // gives "".
                    w.Opis = Dane["opis"].ToString();
                }
                catch
                {
                    w.Opis = "";
                }
            }
        }

        #endregion

        #region WypelnijRaportZmianowy

        //-------------------------------------------------------------

        public void WypelnijRaportZmianowy(RaportZmianowy w)
        {
            // Both keys inside are optional. Only the "raport_zmianowy" section must exist.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["raport_zmianowy"];
            try
            {
                w.NazwaZmiany = Dane["nazwa"].ToString();
            }
            catch { }
            try
            {
                // The match is exact after ToString, so "true", "tak" or " 1" do not set zeroing
                // here, unlike the broader test for "zmien_naglowek" in WypelnijParagon.
                string Zer = Dane["zerowanie"].ToString();
                // Zeroing is accepted as "t", "T" or "1". Other values leave Zerowanie unchanged.
                if (Zer == "t" || Zer == "T" || Zer == "1") w.Zerowanie = true;
            }
            catch { }
        }

        #endregion

        #region WypelnijWysuw

        //-------------------------------------------------------------

        public void WypelnijWysuw(Wysuw w)
        {
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["wysuw"];
            // Example: {"linie": 3} or {"linie": "3"} gives IleLinii 3, while {"linie": "abc"} or
            // "3.5" makes Convert.ToInt32 throw FormatException and gives 1. The "wysuw" section
            // itself is still required.
            try
            {
                // A missing or non-numeric "linie" feeds one line.
                w.IleLinii = Convert.ToInt32(Dane["linie"].ToString());
            }
            catch { w.IleLinii = 1; }
        }

        #endregion

        #region WypelnijSzuflade

        //-------------------------------------------------------------

        public void WypelnijSzuflade(Szuflada s)
        {
        }

        #endregion

        #region WypelnijTest

        //-------------------------------------------------------------

        public void WypelnijTest(Test t)
        { 
        }

        #endregion

        #region WypelnijInfo

        //-------------------------------------------------------------

        public void WypelnijInfo(Info i)
        {
        }

        #endregion

        #region WypelnijWage

        //-------------------------------------------------------------

        public void WypelnijWage(Waga w)
        {
        }

        #endregion

        #region WypelnijWyswietlacz

        //-------------------------------------------------------------

        public void WypelnijWyswietlacz(Wyswietlacz w)
        {
            // The "wyswietlacz" section must exist. A missing or null "linie" leaves Linie as the
            // caller set it.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["wyswietlacz"];

            try
            {
                w.Linie = Dane["linie"].ToString();
            }
            catch { } 
        }

        #endregion

        #region WypelnijSuperformatke

        //-------------------------------------------------------------

        public void WypelnijSuperformatke(Superformatka w)
        {
            // Printout data comes from the "wydruk" section, which must exist. Header, body and
            // copy count are otherwise optional.
            Dictionary<string, object> Dane = (Dictionary<string, object>)Slownik["wydruk"];

            try
            {
                // If "naglowek" is missing, "tresc" is not read either.
                w.Naglowek = Dane["naglowek"].ToString();
                w.Tresc = Dane["tresc"].ToString();
            }
            catch { } 

            try
            {
                // An invalid copy count leaves Ilosc unchanged.
                w.Ilosc = Convert.ToInt32(Dane["liczba_kopii"].ToString());
            }
            catch { }
        }

        #endregion

        #region WypelnijUlgi
        //-------------------------------------------------------------

        public void WypelnijUlgi(Ulgi u)
        {
            int i, n;
            // Reads from the current command, so PodajRozkaz must run first. A bad entry stops the
            // loop, and later discounts keep default values. Each entry is an array of [number,
            // description, percent].
            Dictionary<string, object> dane = (Dictionary<string, object>)Slownik[AktRozkaz];
            try
            {
                // A missing "ulgi" throws before the allocation, so UlgiUstawowe keeps its earlier
                // array. An empty list gives a zero-length array.
                System.Collections.ArrayList UlgiDane = (System.Collections.ArrayList)dane["ulgi"];
                n = UlgiDane.Count;
                u.UlgiUstawowe = new Ulgi.Ulga[n];
                for (i = 0; i < n; i = i + 1)
                {
                    System.Collections.ArrayList UlgaDane = (System.Collections.ArrayList)UlgiDane[i];
                    // These conversions take the raw JSON values, without the '.'-to-','
                    // replacement used in WypelnijParagon. Example: [2, "x", 37] gives Numer 2,
                    // Opis "x" and Procent 37.
                    u.UlgiUstawowe[i].Numer = Convert.ToInt32(UlgaDane[0]);
                    u.UlgiUstawowe[i].Opis = UlgaDane[1].ToString();
                    u.UlgiUstawowe[i].Procent = Convert.ToDecimal(UlgaDane[2]);
                }
            }
            catch { }
        }

        #endregion

        #region WypelnijSlowniki

        //-------------------------------------------------------------

        public void WypelnijSlowniki(Slowniki t)
        {
            int i, n;
            // Each section is read on its own, so a fault in one list does not stop the others.
            // Rows are positional arrays, for example a cashier row is [number, name, password].
            Dictionary<string, object> dane = (Dictionary<string, object>)Slownik[AktRozkaz];

            try
            {
                // Each section builds a new array before reading its rows, so a failure midway
                // leaves the new array partly filled rather than the earlier one.
                System.Collections.ArrayList KasjerzyDane = (System.Collections.ArrayList)dane["kasjerzy"];
                n = KasjerzyDane.Count;
                t.Kasjerzy = new Slowniki.Kasjer[n];
                for (i = 0; i < n; i = i + 1)
                {
                    System.Collections.ArrayList KasjerDane = (System.Collections.ArrayList)KasjerzyDane[i];
                    // Columns are positional: [0] number, [1] name, [2] password. A row with fewer
                    // than three columns throws and ends only the cashier section.
                    t.Kasjerzy[i].Numer = KasjerDane[0].ToString();
                    t.Kasjerzy[i].Nazwa = KasjerDane[1].ToString();
                    t.Kasjerzy[i].Haslo = KasjerDane[2].ToString();
                }
            }
            catch { }

            try
            {
                System.Collections.ArrayList GrupyDane = (System.Collections.ArrayList)dane["grupy"];
                n = GrupyDane.Count;
                t.Grupy = new Slowniki.Grupa[n];
                for (i = 0; i < n; i = i + 1)
                {
                    System.Collections.ArrayList GrupaDane = (System.Collections.ArrayList)GrupyDane[i];
                    // Groups and units use two-column rows of [number, name].
                    t.Grupy[i].Numer = GrupaDane[0].ToString();
                    t.Grupy[i].Nazwa = GrupaDane[1].ToString();
                }
            }
            catch { }

            try
            {
                System.Collections.ArrayList JednostkiDane = (System.Collections.ArrayList)dane["jednostki"];
                n = JednostkiDane.Count;
                t.Jednostki = new Slowniki.Jednostka[n];
                for (i = 0; i < n; i = i + 1)
                {
                    System.Collections.ArrayList JednostkaDane = (System.Collections.ArrayList)JednostkiDane[i];
                    t.Jednostki[i].Numer = JednostkaDane[0].ToString();
                    t.Jednostki[i].Nazwa = JednostkaDane[1].ToString();
                }
            }
            catch { }

            try
            {
                System.Collections.ArrayList TowaryDane = (System.Collections.ArrayList)dane["towary"];
                n = TowaryDane.Count;
                t.Towary = new Slowniki.Towar[n];
                for (i = 0; i < n; i = i + 1)
                {
                    System.Collections.ArrayList TowarDane = (System.Collections.ArrayList)TowaryDane[i];
                    // Goods rows need at least six columns, read in order as PLU, barcode, name,
                    // price, rate and group, all kept as text. A shorter row ends the goods
                    // section.
                    t.Towary[i].NumerPLU = TowarDane[0].ToString();
                    t.Towary[i].KodKreskowy = TowarDane[1].ToString();
                    t.Towary[i].Nazwa = TowarDane[2].ToString();
                    t.Towary[i].Cena = TowarDane[3].ToString();
                    t.Towary[i].Stawka = TowarDane[4].ToString();
                    t.Towary[i].Grupa = TowarDane[5].ToString();
                    // The seventh and eighth columns are optional. Deposit is true only for "1",
                    // and the unit defaults to "1".
                    t.Towary[i].CzyKaucja = false;
                    try
                    {
                        if (TowarDane[6].ToString() == "1") t.Towary[i].CzyKaucja = true;
                    }
                    catch { }
                    // Default unit used when a goods row has no eighth column.
                    t.Towary[i].Jednostka = "1";
                    try
                    {
                        t.Towary[i].Jednostka = TowarDane[7].ToString();
                    }
                    catch { }
                }
            }
            catch { }
        }

        #endregion

        #region WypelnijInwentaryzacje

        //-------------------------------------------------------------

        public void WypelnijInwentaryzacje(Inwentaryzacja i)
        {
            // The section must exist. Each header field is optional and keeps the caller's value
            // when absent.
            Dictionary<string, object> dane = (Dictionary<string, object>)Slownik["inwentaryzacja"];
            try
            {
                i.Numer = dane["numer"].ToString();
            }
            catch { }
            try
            {
                i.Nazwa = dane["nazwa"].ToString();
            }
            catch { }
            try
            {
                i.Data = dane["data"].ToString();
            }
            catch { }
            try
            {
                i.Godzina = dane["godzina"].ToString();
            }
            catch { }
            try
            {
                System.Collections.ArrayList KomisjaDane = (System.Collections.ArrayList)dane["komisja"];
                int j = 0;
                int n = KomisjaDane.Count;
                // A missing "komisja" throws before this allocation, so Komisja then keeps its
                // earlier array.
                i.Komisja = new string[n];
                // The foreach cast to string throws on a non-string element. The array then stays
                // partly filled and the remaining slots are null.
                foreach (string Element in KomisjaDane)
                {
                    i.Komisja[j] = Element;
                    j = j + 1; 
                }           
            }
            catch { }
            try
            {
                // Description lines follow the same pattern as the committee list, including the
                // partial fill on a non-string element.
                System.Collections.ArrayList OpisDane = (System.Collections.ArrayList)dane["opis"];
                int j = 0;
                int n = OpisDane.Count;
                i.Opis = new string[n];
                foreach (string Element in OpisDane)
                {
                    i.Opis[j] = Element;
                    j = j + 1;
                }
            }
            catch { }
            try
            {
                System.Collections.ArrayList SpisDane = (System.Collections.ArrayList)dane["spis"];
                int j = 0;
                int n = SpisDane.Count;
                i.Spis = new Inwentaryzacja.SpisPozycja[n];
                // A position without "ilosc" or with a bad value stops the loop, and later
                // positions keep default values.
                foreach (Dictionary<string, object> Poz in SpisDane)
                {
                    try
                    {
                        // Code and name each fall back to "" on their own, so only the quantity
                        // decides whether a position breaks the loop.
                        i.Spis[j].Kod = Poz["kod"].ToString();
                    }
                    catch
                    {
                        i.Spis[j].Kod = "";
                    }
                    try
                    {
                        i.Spis[j].Nazwa = Poz["nazwa"].ToString();
                    }
                    catch
                    {
                        i.Spis[j].Nazwa = "";
                    }
                    // Quantity goes through the same '.'-to-',' replacement as the receipt
                    // amounts.
                    i.Spis[j].Ilosc = Convert.ToDecimal(Poz["ilosc"].ToString().Replace('.', ','));

                    // Example: for [{"ilosc":"2.5"}, {"kod":"A"}], the first position gets its
                    // quantity from the text "2,5" with empty code and name, and the second throws
                    // on the missing "ilosc", leaving the rest at default values.
                    j = j + 1;
                }
            }
            catch { }
        }

        #endregion

        #region WypelnijKarte

        //-------------------------------------------------------------

        public void WypelnijKarte(Karta k)
        {
            // Only the "karta" section must exist. Every field inside it is optional, copied as
            // text, and keeps the caller's value when absent.
            Dictionary<string, object> dane = (Dictionary<string, object>)Slownik["karta"];
            try
            {
                k.Kwota = dane["kwota"].ToString();
            }
            catch { }
            try
            {
                k.Wynik = dane["wynik"].ToString();
            }
            catch { }
            try
            {
                k.Waluta = dane["waluta"].ToString();
            }
            catch { }
            try
            {
                k.KwotaDCC = dane["kwota_dcc"].ToString();
            }
            catch { }
            try
            {
                k.KursDCC = dane["kurs_dcc"].ToString();
            }
            catch { }
            try
            {
                k.WalutaDCC = dane["waluta_dcc"].ToString();
            }
            catch { }
            try
            {
                k.TID = dane["tid"].ToString();
            }
            catch { }
            try
            {
                k.MID = dane["mid"].ToString();
            }
            catch { }
            try
            {
                k.Zwrot = dane["zwrot"].ToString();
            }
            catch { }
            try
            {
                k.Kopia = dane["kopia"].ToString();
            }
            catch { }
            try
            {
                k.Podpis = dane["podpis"].ToString();
            }
            catch { }
            try
            {
                k.PIN = dane["pin"].ToString();
            }
            catch { }
            try
            {
                k.Mobile = dane["mobile"].ToString();
            }
            catch { }
            try
            {
                k.AID = dane["aid"].ToString();
            }
            catch { }
            try
            {
                k.AAC = dane["aac"].ToString();
            }
            catch { }
            try
            {
                k.ATC = dane["atc"].ToString();
            }
            catch { }
            try
            {
                k.TC = dane["tc"].ToString();
            }
            catch { }
            try
            {
                k.NumerPotwierdzenia = dane["numer_potwierdzenia"].ToString();
            }
            catch { }
            try
            {
                k.TekstPotwierdzenia = dane["tekst_potwierdzenia"].ToString();
            }
            catch { }
            try
            {
                k.NazwaKarty = dane["nazwa_karty"].ToString();
            }
            catch { }
            try
            {
                k.NumerKarty = dane["numer_karty"].ToString();
            }
            catch { }
            try
            {
                k.WaznoscKarty = dane["waznosc_karty"].ToString();
            }
            catch { }
            try
            {
                k.Czytnik = dane["czytnik"].ToString();
            }
            catch { }
            try
            {
                k.KodAutoryzacji = dane["kod_autoryzacji"].ToString();
            }
            catch { }
            try
            {
                k.ZrodloAutoryzacji = dane["zrodlo_autoryzacji"].ToString();
            }
            catch { }
            try
            {
                k.Opis = dane["opis"].ToString();
            }
            catch { }
            try
            {
                // Till and cashier are nested objects, read the same way as in the deposit and
                // withdrawal sections.
                Dictionary<string, object> KasaDane = (Dictionary<string, object>)dane["kasa"];
                k.NumerKasy = KasaDane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, object> KasjerDane = (Dictionary<string, object>)dane["kasjer"];
                k.NazwaKasjera = KasjerDane["nazwa"].ToString();
            }
            catch { }
        }

        #endregion

        #region WypelnijKarty

        //-------------------------------------------------------------

        public void WypelnijKarty(Karty k)
        {
            Dictionary<string, object> dane = (Dictionary<string, object>)Slownik["karty"];
            // Numeric keys greater than zero are card entries indexed by that number. Zero,
            // negative and non-numeric keys are not treated as cards. ListaKart must accept those
            // indexes, and a repeated number replaces the earlier card.
            foreach (string Klucz in dane.Keys)
            {
                // These header keys are matched inside the same loop as the cards, so their
                // position among the card entries does not matter.
                if (Klucz == "nazwa") k.Nazwa = dane[Klucz].ToString();
                if (Klucz == "zmiana") k.Zmiana = dane[Klucz].ToString();
                if (Klucz == "numer_raportu") k.NumerRaportu = dane[Klucz].ToString();
                int KartaNr = 0;
                try
                {
                    // Example: key "2" parses to 2 and fills ListaKart[2]. Key "kasa" makes
                    // Convert.ToInt32 throw FormatException, falls to the catch and is skipped
                    // here.
                    KartaNr = Convert.ToInt32(Klucz);
                }
                catch
                {
                    KartaNr = 0;
                }

                if (KartaNr > 0)
                {
                    // A new Karta is created before any field is read, so fields missing from the
                    // entry are those of a fresh Karta and not of any earlier card at that index.
                    k.ListaKart[KartaNr] = new Karta();
                    // Unlike the sub-sums, this cast has no try. A card key whose value is not an
                    // object throws out of the method.
                    Dictionary<string, object> KartaElem = (Dictionary<string, object>)dane[Klucz];
                    try
                    {
                        k.ListaKart[KartaNr].Kwota = KartaElem["kwota"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].Wynik = KartaElem["wynik"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].Waluta = KartaElem["waluta"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].KwotaDCC = KartaElem["kwota_dcc"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].KursDCC = KartaElem["kurs_dcc"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].WalutaDCC = KartaElem["waluta_dcc"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].TID = KartaElem["tid"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].MID = KartaElem["mid"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].Zwrot = KartaElem["zwrot"].ToString();
                    }
                    catch { }
                    try
                    {
                        // Cancellation, date and time are read only for these list entries.
                        // WypelnijKarte does not read them.
                        k.ListaKart[KartaNr].Anulowanie = KartaElem["anulowanie"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].Data = KartaElem["data"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].Godzina = KartaElem["godzina"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].NumerPotwierdzenia = KartaElem["numer_potwierdzenia"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].NazwaKarty = KartaElem["nazwa_karty"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].NumerKarty = KartaElem["numer_karty"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].WaznoscKarty = KartaElem["waznosc_karty"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].Czytnik = KartaElem["czytnik"].ToString();
                    }
                    catch { }
                    try
                    {
                        k.ListaKart[KartaNr].KodAutoryzacji = KartaElem["kod_autoryzacji"].ToString();
                    }
                    catch { }
                }
                //---------------------------------
                if (Klucz == "podsumy")
                {
                    // One outer try covers the whole block, so a sub-sum value that is not an
                    // object stops the remaining sub-sums but not the loop over the card keys. The
                    // layout is, for example, {"1": {"typ": ..., "ilosc": ..., "kwota": ...}}.
                    try
                    {
                        Dictionary<string, object> PodsumyElem = (Dictionary<string, object>)dane[Klucz];
                        foreach (string KluczPodsumy in PodsumyElem.Keys)
                        {
                            int PodsumaNr = 0;
                            try
                            {
                                PodsumaNr = Convert.ToInt32(KluczPodsumy);
                            }
                            catch
                            {
                                PodsumaNr = 0;
                            }

                            // Sub-sums are indexed by positive numeric keys in the same way, and
                            // other keys are skipped.
                            if (PodsumaNr > 0)
                            {
                                k.Podsumy[PodsumaNr] = new Podsuma();
                                Dictionary<string, object> PodsumaElem = (Dictionary<string, object>)PodsumyElem[KluczPodsumy];
                                try
                                {
                                    k.Podsumy[PodsumaNr].Typ = PodsumaElem["typ"].ToString();
                                }
                                catch { }
                                try
                                {
                                    k.Podsumy[PodsumaNr].Ilosc = PodsumaElem["ilosc"].ToString();
                                }
                                catch { }
                                try
                                {
                                    k.Podsumy[PodsumaNr].Kwota = PodsumaElem["kwota"].ToString();
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
                //---------------------------------
                if (Klucz == "podsumy_dcc")
                {
                    // DCC sub-sums use the same layout and rules but fill PodsumyDCC.
                    try
                    {
                        Dictionary<string, object> PodsumyElem = (Dictionary<string, object>)dane[Klucz];
                        foreach (string KluczPodsumy in PodsumyElem.Keys)
                        {
                            int PodsumaNr = 0;
                            try
                            {
                                PodsumaNr = Convert.ToInt32(KluczPodsumy);
                            }
                            catch
                            {
                                PodsumaNr = 0;
                            }

                            if (PodsumaNr > 0)
                            {
                                k.PodsumyDCC[PodsumaNr] = new Podsuma();
                                Dictionary<string, object> PodsumaElem = (Dictionary<string, object>)PodsumyElem[KluczPodsumy];
                                try
                                {
                                    k.PodsumyDCC[PodsumaNr].Typ = PodsumaElem["typ"].ToString();
                                }
                                catch { }
                                try
                                {
                                    k.PodsumyDCC[PodsumaNr].Ilosc = PodsumaElem["ilosc"].ToString();
                                }
                                catch { }
                                try
                                {
                                    k.PodsumyDCC[PodsumaNr].Kwota = PodsumaElem["kwota"].ToString();
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            // Read after the loop by direct lookup. Inside the loop, "kasa" and "kasjer" fail the
            // number parse and are skipped.
            try
            {
                Dictionary<string, object> KasaDane = (Dictionary<string, object>)dane["kasa"];
                k.NumerKasy = KasaDane["numer"].ToString();
            }
            catch { }
            try
            {
                Dictionary<string, object> KasjerDane = (Dictionary<string, object>)dane["kasjer"];
                k.NazwaKasjera = KasjerDane["nazwa"].ToString();
            }
            catch { }
        }

        #endregion

        #region WypelnijParagon

        //-------------------------------------------------------------

        public void WypelnijParagon(Paragon p)
        {
            int i, n;
            // The "paragon" section is required. Unlike the other readers, this one also throws
            // its own exceptions when a whole receipt has no readable items or payments.
            Dictionary<string, object> dane = (Dictionary<string, object>)Slownik["paragon"];

            // The default is the whole receipt. An unknown or missing "fragment" keeps it, and
            // matching ignores case and surrounding spaces. "linia" and "linie" map to the same
            // part, and so do "stopka" and "zakoncz".
            p.CzescParagonu = CzesciParagonu.CalyParagon;
            string CzescParagonu = "";
            try
            {
                CzescParagonu = dane["fragment"].ToString().ToLower().Trim();
            }
            catch { }
            // Example: " Linie " is lowered and trimmed to "linie" and selects LinieParagonu.
            if (CzescParagonu == "naglowek") p.CzescParagonu = CzesciParagonu.NaglowekParagonu;   
            if (CzescParagonu == "linia") p.CzescParagonu = CzesciParagonu.LinieParagonu;
            if (CzescParagonu == "linie") p.CzescParagonu = CzesciParagonu.LinieParagonu;
            if (CzescParagonu == "rabat_dok") p.CzescParagonu = CzesciParagonu.RabatDok;
            if (CzescParagonu == "stopka") p.CzescParagonu = CzesciParagonu.StopkaParagonu;
            if (CzescParagonu == "zakoncz") p.CzescParagonu = CzesciParagonu.StopkaParagonu;
            if (CzescParagonu == "anuluj") p.CzescParagonu = CzesciParagonu.AnulowanieParagonu;    
            try
            {
                // Missing or unparsable totals become 0 instead of keeping an earlier value. The
                // text "12.50" is changed to "12,50" before Convert.ToDecimal parses it with the
                // current culture.
                p.Suma = Convert.ToDecimal(dane["suma"].ToString().Replace('.', ','));
            }
            catch
            {
                p.Suma = 0;
            }
            try
            {
                p.Reszta = Convert.ToDecimal(dane["reszta"].ToString().Replace('.', ','));
            }
            catch
            {
                p.Reszta = 0;
            }
            try
            {
                System.Collections.ArrayList PozycjeDane = (System.Collections.ArrayList)dane["pozycje"];
                i = 0;
                n = PozycjeDane.Count;
                // The new array is sized to the item count before any item is parsed.
                p.Rekordy = new Paragon.Rekord[n];
                // A list element that is not a JSON object fails this foreach cast and is handled
                // like a bad item.
                foreach (Dictionary<string, object> Poz in PozycjeDane)
                {
                    // The quantity, price, rate and value of an item have no try of their own. A
                    // missing or unparsable one ends the whole item loop. Items already read stay
                    // in Rekordy, and the rest keep default values. For a whole receipt this
                    // becomes the "Brak pozycji!" exception. For a fragment the error is dropped
                    // silently.
                    p.Rekordy[i].Ilosc = Convert.ToDecimal(Poz["ilosc"].ToString().Replace('.', ','));
                    p.Rekordy[i].Cena = Convert.ToDecimal(Poz["cena"].ToString().Replace('.', ','));
                    p.Rekordy[i].Stawka = Convert.ToDecimal(Poz["stawka"].ToString().Replace('.', ','));
                    p.Rekordy[i].Wartosc = Convert.ToDecimal(Poz["wartosc"].ToString().Replace('.', ','));
                    // From here on each field is optional and gets a fixed default when its key is
                    // absent, so every read record has a known value in every field.
                    if (Poz.ContainsKey("plu"))
                    {
                        try
                        {
                            p.Rekordy[i].NrPlu = Poz["plu"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[i].NrPlu = "";
                        }
                    }  
                    else p.Rekordy[i].NrPlu = "";
                    if (Poz.ContainsKey("nazwa")) p.Rekordy[i].Nazwa = Poz["nazwa"].ToString(); else p.Rekordy[i].Nazwa = "";
                    if (Poz.ContainsKey("nazwa_format")) p.Rekordy[i].NazwaFormat = Poz["nazwa_format"].ToString(); else p.Rekordy[i].NazwaFormat = ""; 
                    // The pre-discount price defaults to the item price, so an item with no
                    // discount has CenaPrzedRabatem equal to Cena. For example, cena 10.00 gives
                    // CenaPrzedRabatem 10.00.
                    p.Rekordy[i].CenaPrzedRabatem = p.Rekordy[i].Cena;
                    if (Poz.ContainsKey("cena_przed_rabatem"))
                    {
                        try
                        {
                            p.Rekordy[i].CenaPrzedRabatem = Convert.ToDecimal(Poz["cena_przed_rabatem"].ToString().Replace('.', ','));
                        }
                        catch
                        {
                            p.Rekordy[i].CenaPrzedRabatem = p.Rekordy[i].Cena;
                        }
                    }
                    // The pre-discount value likewise defaults to Wartosc when
                    // "wartosc_przed_rabatem" is missing or unparsable.
                    p.Rekordy[i].WartoscPrzedRabatem = p.Rekordy[i].Wartosc;
                    if (Poz.ContainsKey("wartosc_przed_rabatem"))
                    {
                        try
                        {
                            p.Rekordy[i].WartoscPrzedRabatem = Convert.ToDecimal(Poz["wartosc_przed_rabatem"].ToString().Replace('.', ','));
                        }
                        catch
                        {
                            p.Rekordy[i].WartoscPrzedRabatem = p.Rekordy[i].Wartosc;
                        }
                    }
                    p.Rekordy[i].StawkaLitera = "";
                    if (Poz.ContainsKey("stawka_litera"))
                    {
                        try
                        {
                            p.Rekordy[i].StawkaLitera = Poz["stawka_litera"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[i].StawkaLitera = "";
                        }
                    }
                
                    p.Rekordy[i].CzyKaucja = false;
                    if (Poz.ContainsKey("kaucja"))
                    {
                        try
                        {
                            // Deposit, storno and ticket flags are true only for the exact text
                            // "1". A JSON 1 converts to "1", but a JSON true gives "True" and
                            // leaves the flag false.
                            if (Poz["kaucja"].ToString() == "1") p.Rekordy[i].CzyKaucja = true;
                        }
                        catch
                        {
                            p.Rekordy[i].CzyKaucja = false;
                        }
                    }
                    p.Rekordy[i].CzyStorno = false;
                    if (Poz.ContainsKey("storno"))
                    {
                        try
                        {
                            if (Poz["storno"].ToString() == "1") p.Rekordy[i].CzyStorno = true;
                        }
                        catch
                        {
                            p.Rekordy[i].CzyStorno = false;
                        }
                    }
                    p.Rekordy[i].CzyBilet = false;
                    if (Poz.ContainsKey("bilet"))
                    {
                        try
                        {
                            if (Poz["bilet"].ToString() == "1") p.Rekordy[i].CzyBilet = true;
                        }
                        catch
                        {
                            p.Rekordy[i].CzyBilet = false;
                        }
                    }
                    p.Rekordy[i].Kurs = "";
                    if (Poz.ContainsKey("kurs"))
                    {
                        try
                        {
                            p.Rekordy[i].Kurs = Poz["kurs"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[i].Kurs = "";
                        }
                    }
                    p.Rekordy[i].Trasa = "";
                    if (Poz.ContainsKey("trasa"))
                    {
                        try
                        {
                            p.Rekordy[i].Trasa = Poz["trasa"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[i].Trasa = "";
                        }
                    }
                    p.Rekordy[i].NrUlgi = 0;
                    if (Poz.ContainsKey("ulga_nr"))
                    {
                        try
                        {
                            // Discount number and amount default to 0 when absent or unparsable,
                            // so a record without a discount carries NrUlgi 0 and KwotaUlgi 0.
                            p.Rekordy[i].NrUlgi = Convert.ToInt32(Poz["ulga_nr"].ToString());
                        }
                        catch
                        {
                            p.Rekordy[i].NrUlgi = 0;
                        }
                    }
                    p.Rekordy[i].KwotaUlgi = 0.0m;
                    if (Poz.ContainsKey("ulga_kwota"))
                    {
                        try
                        {
                            p.Rekordy[i].KwotaUlgi = Convert.ToDecimal(Poz["ulga_kwota"].ToString().Replace('.', ','));
                        }
                        catch
                        {
                            p.Rekordy[i].KwotaUlgi = 0.0m;
                        }
                    }
                    p.Rekordy[i].NrSeryjny = "";
                    if (Poz.ContainsKey("nr_seryjny"))
                    {
                        try
                        {
                            p.Rekordy[i].NrSeryjny = Poz["nr_seryjny"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[i].NrSeryjny = "";
                        }
                    }
                    // When both are present, "numer_seryjny" is read after "nr_seryjny" and wins.
                    if (Poz.ContainsKey("numer_seryjny"))
                    {
                        try
                        {
                            p.Rekordy[i].NrSeryjny = Poz["numer_seryjny"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[i].NrSeryjny = "";
                        }
                    }
                    p.Rekordy[i].Opis = "";
                    if (Poz.ContainsKey("opis"))
                    {
                        try
                        {
                            p.Rekordy[i].Opis = Poz["opis"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[i].Opis = "";
                        }
                    }
                    p.Rekordy[i].NazwaRabatu = "";
                    if (Poz.ContainsKey("nazwa_rabatu"))
                    {
                        try
                        {
                            p.Rekordy[i].NazwaRabatu = Poz["nazwa_rabatu"].ToString();
                        }
                        catch
                        {
                            p.Rekordy[i].NazwaRabatu = "";
                        }
                    }
                    // i counts only fully read items and indexes Rekordy in step with the foreach.
                    i = i + 1;
                }
            }
            catch (Exception e)
            {
                // Only a whole receipt (CalyParagon) must have items. Header, line, discount,
                // footer and cancel fragments may leave out "pozycje" and keep Rekordy as it was.
                if (p.CzescParagonu == CzesciParagonu.CalyParagon) throw new Exception("Brak pozycji! "+ e.ToString());
            }
            try
            {
                // Both the name and the value are needed. If "wartosc" fails, the name is already
                // assigned.
                Dictionary<string, object> RabatDokDane = (Dictionary<string, object>)dane["rabat_dok"];
                p.RabatDokNazwa = RabatDokDane["nazwa"].ToString();
                p.RabatDokWartosc = Convert.ToDecimal(RabatDokDane["wartosc"].ToString().Replace('.', ',')); 
            }
            catch 
            { 
            }
             
            try
            {
                // An unparsable entry ends the loop, and the entries before it stay filled.
                System.Collections.ArrayList StawkiDane = (System.Collections.ArrayList)dane["suma_stawki"];
                i = 0;
                n = StawkiDane.Count;
                // Podsumy is replaced only when "suma_stawki" is present as a list. A missing key
                // leaves the earlier array.
                p.Podsumy = new Paragon.Podsuma[n];
                foreach (Dictionary<string, object> Stawka in StawkiDane)
                {
                    // Example: {"stawka": "23", "wartosc": "4.60"} gives Stawka 23, and the value
                    // is parsed from the text "4,60".
                    p.Podsumy[i].Stawka = Convert.ToDecimal(Stawka["stawka"].ToString().Replace('.', ','));
                    p.Podsumy[i].Wartosc = Convert.ToDecimal(Stawka["wartosc"].ToString().Replace('.', ','));
                    i = i + 1;
                }
            }
            catch { }
            try
            {
                System.Collections.ArrayList PlatnoscDane = (System.Collections.ArrayList)dane["platnosci"];
                i = 0;
                n = PlatnoscDane.Count;
                // Unlike items and rates, each payment's text fields have their own fallbacks, so
                // only "wartosc" can end the loop.
                p.Platnosci = new Paragon.Platnosc[n];
                foreach (Dictionary<string, object> Platnosc in PlatnoscDane)
                {
                    try
                    {
                        p.Platnosci[i].Forma = Platnosc["forma"].ToString();
                    }
                    catch
                    {
                        // A payment without "forma" defaults to "cs".
                        p.Platnosci[i].Forma = "cs";
                    }
                    try
                    {
                        p.Platnosci[i].Nazwa = Platnosc["nazwa"].ToString();
                    }
                    catch
                    {
                        p.Platnosci[i].Nazwa = "";
                    }
                    try
                    {
                        p.Platnosci[i].Termin = Platnosc["termin"].ToString();
                    }
                    catch
                    {
                        p.Platnosci[i].Termin = "";
                    }
                    p.Platnosci[i].Wartosc = Convert.ToDecimal(Platnosc["wartosc"].ToString().Replace('.', ','));
                    i = i + 1;
                }
            }
            catch 
            {
                // As with the items, the payment list is required only for a whole receipt. A
                // payment with a missing or bad "wartosc" also ends up here, because that parse is
                // not guarded.
                if (p.CzescParagonu == CzesciParagonu.CalyParagon) throw new Exception("Brak form płatności!");
            }
            try
            {
                Dictionary<string, object> KasjerDane = (Dictionary<string, object>)dane["kasjer"];
                try
                {
                    // A "kasjer" object without a usable "numer" gets cashier number 1. If "nazwa"
                    // is then missing, the outer catch leaves KasjerNazwa unset, but the number
                    // stays.
                    p.KasjerNumer = Convert.ToDecimal(KasjerDane["numer"].ToString().Replace('.', ','));
                }
                catch
                {
                    p.KasjerNumer = 1;
                }
                p.KasjerNazwa = KasjerDane["nazwa"].ToString();
            }
            catch
            {
            }  
            try
            {
                // The till number is kept as text, while the cashier number above is parsed as a
                // decimal.
                Dictionary<string, object> KasaDane = (Dictionary<string, object>)dane["kasa"];
                p.KasaNumer = KasaDane["numer"].ToString();
            }
            catch { }  
            try
            {
                Dictionary<string, object> MagazynDane = (Dictionary<string, object>)dane["magazyn"];
                p.MagazynNumer = MagazynDane["numer"].ToString();
                // Both warehouse fields are read in one try, so a missing "nazwa" leaves
                // MagazynNumer assigned but MagazynNazwa unchanged.
                p.MagazynNazwa = MagazynDane["nazwa"].ToString();
            }
            catch { } 

            try
            {
                // Customer, header and description fields are each optional and keep the caller's
                // value when missing.
                p.NIPKlienta = dane["nip"].ToString();
            }
            catch { }
            try
            {
                p.AdresKlienta = dane["adres_klienta"].ToString();
            }
            catch { }
            try
            {
                p.NazwaKlienta = dane["nazwa_klienta"].ToString();
            }
            catch { }
            try
            {
                p.Naglowek = dane["naglowek"].ToString();
            }
            catch { }
            try
            {
                p.Opis = dane["opis"].ToString();
            }
            catch { }
            try
            {
                // Accepted true values are "1", "t", "true" and "tak", in any case. Anything else
                // leaves ZmienNaglowek as it was.
                string kn = dane["zmien_naglowek"].ToString().ToLower();
                if (kn == "1" || kn == "t" || kn =="true" || kn == "tak") p.ZmienNaglowek = true;
            }
            catch { }
            try
            {
                p.NrDokumentu = dane["numer_dokumentu"].ToString();
                // NrDokumentuJakoPasek becomes true only when "numer_dokumentu" is present. A
                // missing key throws before this assignment.
                p.NrDokumentuJakoPasek = true;
            }
            catch { } 
            // The POS document number falls back to NrDokumentu, and "numer_dokumentu_pos"
            // overrides it when present. This line must stay after the "numer_dokumentu" block.
            p.NrDokumentuPOS = p.NrDokumentu;
            try
            {
                p.NrDokumentuPOS = dane["numer_dokumentu_pos"].ToString();
            }
            catch { } 
            try
            {
                // Document date, transaction number, advance and second description are plain text
                // copies, and each is optional.
                p.DataDokumentu = dane["data_dokumentu"].ToString();
            }
            catch { }
            try
            {
                p.NrTransakcji = dane["numer_transakcji"].ToString();
            }
            catch { } 
            try
            {
                p.NrZaliczki = dane["zaliczka"].ToString();
            }
            catch { }  
            try
            {
                p.Opis2 = dane["opis2"].ToString();
            }
            catch { }
            // The receipt-level flags follow the rule in WypelnijRaportDobowy: "1" sets true,
            // other text keeps the earlier value, and a JSON null resets the flag to false.
            if (dane.ContainsKey("bilet"))
            {
                try
                {
                    if (dane["bilet"].ToString() == "1") p.Bilet = true;
                }
                catch 
                {
                    p.Bilet = false;
                }
            }
            if (dane.ContainsKey("zwrot"))
            {
                try
                {
                    if (dane["zwrot"].ToString() == "1") p.Zwrot = true;
                }
                catch
                {
                    p.Zwrot = false;
                }
            }
            // Invoice flag, with the same three outcomes as "bilet" and "zwrot".
            if (dane.ContainsKey("faktura"))
            {
                try
                {
                    if (dane["faktura"].ToString() == "1") p.Faktura = true;
                }
                catch
                {
                    p.Faktura = false;
                }
            }
        }

        #endregion

    }

    //-------------------------------------------------------------
}
