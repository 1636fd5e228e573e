/*
 * Carries the settings and result of a daily report: till number, cashier name, a Bilet flag, a
 * report folder, a description, and a key/value dictionary that starts empty.
 */
using System.Collections.Generic;

namespace WydrukiFiskalne
{
    public class RaportDobowy
    {
        public string Status = "-1 Brak połączenia";
        // Parametry do wyboru
        public string NumerKasy;
        public string NazwaKasjera;

        public Dictionary<string, string> KluczeIWartosci;

        public bool Bilet;
        public string KatalogRap;
        public string Opis;

        public RaportDobowy()
        {
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
            KluczeIWartosci = new Dictionary<string, string>();
            KatalogRap = "";
            Opis = "";
            Bilet = false;
        }
    }
}
