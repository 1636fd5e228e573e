/*
 * Holds the display text as a single string that is empty by default, plus a status string.
 */
namespace WydrukiFiskalne
{
    public class Wyswietlacz
    {
        public string Status = "-1 Brak połączenia";

        public string Linie = "";
    }
}
