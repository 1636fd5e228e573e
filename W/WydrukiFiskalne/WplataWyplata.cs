/*
 * Holds a cash amount as a string together with a till number, cashier name and status string.
 */
namespace WydrukiFiskalne
{
    public class WplataWyplata
    {
        public string Kwota;
        // Parametry do wyboru
        public string NumerKasy;
        public string NazwaKasjera;

        public string Status = "-1 Brak połączenia";

        public WplataWyplata()
        {
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
            // Kwota defaults to the string "0", and the till and cashier default to "1" and
            // "KIEROWNIK".
            Kwota = "0";
        }
    }
}
