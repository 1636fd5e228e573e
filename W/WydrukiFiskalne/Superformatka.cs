/*
 * Describes a free-form printout with a header, body text, QR code content, an Ilosc count, till
 * number and cashier name, plus a status string.
 */
namespace WydrukiFiskalne
{
	public class Superformatka
    {
        public string Naglowek;
        public string Tresc;
        public string KodQR;
        public int Ilosc;
        public string KasaNumer;
        public string KasjerNazwa;
        public string Status = "-1 Brak połączenia";

        public Superformatka()
        {
            Naglowek = "";
            Tresc = "";
            KodQR = "";
            // Ilosc starts at 1, and the text fields start empty.
            Ilosc = 1;
            KasaNumer = "1";
            KasjerNazwa = "KIEROWNIK";
        }
    }
}
