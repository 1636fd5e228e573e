/*
 * Holds the data of one card payment as strings: terminal and authorization codes, card details,
 * amounts in the base and DCC currency, date and time, and yes/no flags. The constructor fills
 * every field, so none is null, and a status string travels with the data.
 */
namespace WydrukiFiskalne
{
    public class Karta
    {
        public string TID;
        public string MID;
        public string NumerPotwierdzenia;
        public string TekstPotwierdzenia;
        public string NazwaKarty;
        public string NumerKarty;
        public string WaznoscKarty;
        public string Czytnik;
        public string KodAutoryzacji;
        public string ZrodloAutoryzacji;
        public string Opis;
        public string AID;
        public string AAC;
        public string ATC;
        public string TC;
        public string Waluta;
        public string Kwota;
        public string Wynik;
        public string WalutaDCC;
        public string KwotaDCC;
        public string KursDCC;
        public string Data;
        public string Godzina;
        /// <summary>
        /// Anulowanie through Mobile are flags kept as strings that default to "0", not as bool
        /// values.
        /// </summary>
        public string Anulowanie;
        public string Zwrot;
        public string Kopia;
        public string Podpis;
        public string PIN;
        public string Mobile;
        // Parametry do wyboru
        public string NumerKasy;
        public string NazwaKasjera;

        public string Status = "-1 Brak połączenia";

        /// <summary>
        /// Waluta defaults to "PLN", Kwota to "0.00" with two decimals, KwotaDCC and KursDCC to
        /// "0.0" with one, NumerKasy to "1" and NazwaKasjera to "KIEROWNIK", and every other text
        /// field starts empty.
        /// </summary>
        public Karta()
        {
            TID = "";
            MID = "";
            NumerPotwierdzenia = "";
            TekstPotwierdzenia = "";
            NazwaKarty = "";
            NumerKarty = "";
            WaznoscKarty = "";
            Czytnik = "";
            KodAutoryzacji = "";
            ZrodloAutoryzacji = "";
            Opis = "";
            AID = "";
            AAC = "";
            ATC = "";
            TC = "";
            Waluta = "PLN";
            Kwota = "0.00";
            Wynik = "";
            WalutaDCC = "";
            KwotaDCC = "0.0";
            KursDCC = "0.0";
            Data = "";
            Godzina = "";
            Anulowanie = "0";
            Zwrot = "0";
            Kopia = "0";
            Podpis = "0";
            PIN = "0";
            Mobile = "0";
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
        }
    }
}
