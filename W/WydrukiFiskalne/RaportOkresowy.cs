/*
 * Holds a period report request with a date range, till number and cashier name, and a key/value
 * dictionary that starts empty.
 */
using System.Collections.Generic;
using System;

namespace WydrukiFiskalne
{
    public class RaportOkresowy
    {
        public string Status = "-1 Brak połączenia";
        // Parametry do wyboru
        public string NumerKasy;
        public string NazwaKasjera;
        public string DataOd;
        public string DataDo;

        public Dictionary<string, string> KluczeIWartosci;

        public RaportOkresowy()
        {
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
            // Both dates default to today's local date, written as a four-digit year, month and
            // day joined by dashes, which gives a one-day range.
            DataOd = DateTime.Now.ToString("yyyy-MM-dd");
            DataDo = DateTime.Now.ToString("yyyy-MM-dd");
            KluczeIWartosci = new Dictionary<string, string>();
        }
    }
}
