/*
 * Groups card transactions for a report: a dictionary of Karta objects keyed by int, the report
 * number, name and shift, and two sets of Podsuma totals, one plain and one for DCC. Podsuma here
 * is the top-level class with string fields, not the Paragon.Podsuma struct.
 */
using System.Collections.Generic;

namespace WydrukiFiskalne
{
    public class Podsuma
    {
        public string Typ;
        public string Ilosc;
        public string Kwota;

        public Podsuma()
        {
            Typ = "";
            Ilosc = "";
            Kwota = "";
        }
    }

    public class Karty
    {
        public Dictionary<int, Karta> ListaKart;

        public string NumerRaportu;
        public string Nazwa;
        public string Zmiana;

        public string Status = "-1 Brak połączenia";

        public Dictionary<int, Podsuma> Podsumy;
        public Dictionary<int, Podsuma> PodsumyDCC;

        // Parametry do wyboru
        public string NumerKasy;
        public string NazwaKasjera;

        /// <summary>
        /// All three dictionaries start empty rather than null, and Zmiana defaults to "0".
        /// </summary>
        public Karty()
        {
            ListaKart = new Dictionary<int, Karta>();
            NumerRaportu = "";
            Nazwa = "";
            Zmiana = "0";
            Podsumy = new Dictionary<int, Podsuma>();
            PodsumyDCC = new Dictionary<int, Podsuma>();
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
        }
    }
}
