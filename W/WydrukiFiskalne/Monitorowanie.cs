/*
 * Carries a serial number and a key string, both empty at construction, with a status string that
 * starts as "-1 Brak połączenia".
 */
namespace WydrukiFiskalne
{
	public class Monitorowanie
    {
        public string Status = "-1 Brak połączenia";

        public string NrSeryjny;
        public string Klucz;

        public Monitorowanie()
        {
            NrSeryjny = "";
            Klucz = "";
        }
    }
}
