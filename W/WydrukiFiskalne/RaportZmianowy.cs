/*
 * Holds a shift report request with till number, cashier name, shift name and a Zerowanie flag,
 * plus a key/value dictionary that starts empty.
 */
using System.Collections.Generic;

namespace WydrukiFiskalne
{
    public class RaportZmianowy
    {
        public string Status = "-1 Brak połączenia";
        // Parametry do wyboru
        public string NumerKasy;
        public string NazwaKasjera;
        public string NazwaZmiany;
        public bool Zerowanie;

        public Dictionary<string, string> KluczeIWartosci;

        public RaportZmianowy()
        {
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
            // Zerowanie starts false, and NazwaZmiany starts as "---" rather than empty.
            Zerowanie = false;
            NazwaZmiany = "---";
            KluczeIWartosci = new Dictionary<string, string>();
        }
    }
}
