/*
 * Models a receipt request together with its result. It covers which part of a receipt to handle,
 * document numbers, item lines, tax subtotals and payments, totals and a document discount,
 * cashier, till and store data, invoice customer details and header overrides. The nested structs
 * hold one item, one subtotal and one payment each. Status and NrParagonu start as "-1 Brak
 * połączenia" and "0" until they are overwritten.
 */
namespace WydrukiFiskalne
{
    /// <summary>
    /// Values are assigned explicitly from 0 to 6, so reordering the members does not change their
    /// numbers.
    /// </summary>
    public enum CzesciParagonu
    {
        TylkoNaglowek = 0,
        CalyParagon = 1,
        NaglowekParagonu = 2,
        LinieParagonu = 3,
        StopkaParagonu = 4,
        RabatDok = 5,
        AnulowanieParagonu = 6
    }
    public class Paragon
    {
        public CzesciParagonu CzescParagonu = CzesciParagonu.CalyParagon;

        // Drukowanie paragonu
        public bool Bilet;
        public bool Zwrot;
        public bool Faktura;
        public string NrDokumentu;
        public bool NrDokumentuJakoPasek;
        public string NrDokumentuPOS;
        public string DataDokumentu;
        public string NrTransakcji;
        public string NrZamowienia;
        public string NrZaliczki;
        /// <summary>
        /// This is a struct, so assigning Rekordy[i].Nazwa changes the array element in place, but
        /// editing a copy held in a local or a foreach variable leaves the array unchanged.
        /// default(Rekord) has null strings, zero amounts and false flags.
        /// </summary>
        public struct Rekord
        {
            public string NrPlu { get; set; }
            public string Nazwa { get; set; }
            public string NazwaFormat { get; set; }
            public decimal Ilosc { get; set; }
            public decimal Cena { get; set; }
            public decimal CenaPrzedRabatem { get; set; }
            public decimal Wartosc { get; set; }
            public decimal WartoscPrzedRabatem { get; set; }
            public decimal Stawka { get; set; }
            public string StawkaLitera { get; set; }
            public bool CzyKaucja { get; set; }
            public bool CzyStorno { get; set; }
            public int NrUlgi { get; set; }
            public decimal KwotaUlgi { get; set; }
            public bool CzyBilet { get; set; }
            public string Kurs { get; set; }
            public string Trasa { get; set; }
            public string NrSeryjny { get; set; }
            public string Opis { get; set; }
            public string NazwaRabatu { get; set; }
        }
        /// <summary>
        /// Pairs a rate with a value, and inside Paragon this nested struct takes precedence over
        /// the top-level Podsuma class of the same name.
        /// </summary>
        public struct Podsuma
        {
            public decimal Stawka { get; set; }
            public decimal Wartosc { get; set; }
        }
        public struct Platnosc
        {
            public string Forma { get; set; }
            public string Nazwa { get; set; }
            public decimal Wartosc { get; set; }
            public string Termin { get; set; }
        }
        /// <summary>
        /// Arrays have a fixed length, so adding lines means assigning a new array. All three start
        /// empty rather than null, here and again in the constructor.
        /// </summary>
        public Rekord[] Rekordy = new Rekord[] { };
        public Podsuma[] Podsumy = new Podsuma[] { };
        public Platnosc[] Platnosci = new Platnosc[] { };
        public decimal Suma;
        public decimal Reszta;
        public decimal RabatDokWartosc;
        public string RabatDokNazwa;
        /// <summary>
        /// KasjerNumer is a decimal while KasaNumer and MagazynNumer are strings.
        /// </summary>
        public decimal KasjerNumer = 1;
        public string KasjerNazwa = "KIEROWNIK";
        public string KasaNumer = "1";
        public string MagazynNumer = "12345";
        public string MagazynNazwa;
        // Zwracane
        public string Status = "-1 Brak połączenia";
        public string NrParagonu = "0";

        // Wymagane, gdy paragon jest fakturą
        public string NIPKlienta;
        public string NazwaKlienta;
        public string AdresKlienta;

        // Do szybkiej zmiany naglowka w obrębie tego samego numeru wydruku
        public string Naglowek = "";
        public string Opis = "";
        public string Opis2 = "";
        public bool ZmienNaglowek = false;

        /// <summary>
        /// Leaves no string field null. Fields without an initializer, such as RabatDokNazwa,
        /// MagazynNazwa and the customer fields, get empty strings here, and the rest are set again
        /// to their initializer values. CzescParagonu is not touched here and keeps its initializer
        /// value.
        /// </summary>
        public Paragon()
        {
            NrDokumentu = "";
            NrDokumentuPOS = "";
            NrDokumentuJakoPasek = false;
            DataDokumentu = "";
            NrTransakcji = "";
            NrZamowienia = "";
            NrZaliczki = "";
            Rekordy = new Rekord[] { };
            Podsumy = new Podsuma[] { };
            Platnosci = new Platnosc[] { };
            Suma = 0;
            Reszta = 0;
            RabatDokWartosc = 0;
            RabatDokNazwa = "";
            KasaNumer = "1";
            MagazynNumer = "12345";
            MagazynNazwa = "";
            KasjerNumer = 1;
            KasjerNazwa = "KIEROWNIK";
            Status = "-1 Brak połączenia";
            NrParagonu = "0";
            NIPKlienta = "";
            Naglowek = "";
            Opis = "";
            Opis2 = "";
            ZmienNaglowek = false;
            NazwaKlienta = "";
            AdresKlienta = "";
            Bilet = false;
            Zwrot = false;
            Faktura = false;
        }
    }
}
