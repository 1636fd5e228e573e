/*
 * Describes an inventory count with header text fields, description and committee lines, and an
 * array of counted items with codes, names and decimal quantities, plus a status string.
 */
namespace WydrukiFiskalne
{
    public class Inwentaryzacja
    {
        public string Numer;
        public string Nazwa;
        public string Data;
        public string Godzina;
        public string[] Opis;
        public string[] Komisja;
        /// <summary>
        /// This is a struct, so an element copied out of Spis into a local is a separate value and
        /// changes must be made through Spis[i] directly.
        /// </summary>
        public struct SpisPozycja
        {
            public string Kod { get; set; }
            public string Nazwa { get; set; }
            public decimal Ilosc { get; set; }
        }
        public SpisPozycja[] Spis = new SpisPozycja[0];

        public string Status = "-1 Brak połączenia";

        /// <summary>
        /// Sets every text field to an empty string and every array to length zero, so no member is
        /// null after construction.
        /// </summary>
        public Inwentaryzacja()
        {
            Numer = "";
            Nazwa = "";
            Data = "";
            Godzina = "";
            Opis = new string[0];
            Komisja = new string[0];
            Spis = new SpisPozycja[0];
        }
    }
}
