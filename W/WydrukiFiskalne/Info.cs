/*
 * Carries a status string, a serial number and an open set of string key/value pairs, with no
 * logic of its own.
 */
using System.Collections.Generic;

namespace WydrukiFiskalne
{
	public class Info
    {
        public string Status = "-1 Brak połączenia";

        public string NrSeryjny;
        public Dictionary<string, string> KluczeIWartosci;
        public Info()
        {
            // The dictionary is created empty so entries can be added without a null check, while
            // NrSeryjny has no initializer and starts as null.
            KluczeIWartosci = new Dictionary<string, string>();
        }
    }
}
