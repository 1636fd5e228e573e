/*
 * Plain data holders for fiscal printing work: receipts, card payments and their summaries, daily,
 * periodic and shift reports, inventory, reliefs, scale, cash in/out, drawer and display. Each
 * type has only public fields or auto-properties and a constructor that fills in defaults. There
 * are no methods, no shared state and no required call order. Every top-level class except Podsuma
 * starts Status at "-1 Brak połączenia", so an object that nothing has filled in still reports
 * that value. Card, report and cash amounts are kept as text, while receipt, inventory, relief and
 * scale amounts are decimal, so the two groups are not directly interchangeable.
 */
using System;
using System.Collections.Generic;

namespace WydrukiFiskalne
{
    // ---------------------------------------------------------------
    //  Info
    // ---------------------------------------------------------------
    public class Info
    {
        public string Status;
        /// <summary>
        /// The constructor does not set NrSeryjny, so it stays null until assigned. The other
        /// fields have defaults.
        /// </summary>
        public string NrSeryjny;
        /// <summary>
        /// Starts as an empty dictionary, not null, so it can be enumerated or added to straight
        /// away. Add with an existing key throws, while the indexer overwrites.
        /// </summary>
        public Dictionary<string, string> KluczeIWartosci;

        public Info()
        {
            Status = "-1 Brak połączenia";
            KluczeIWartosci = new Dictionary<string, string>();
        }
    }

    // ---------------------------------------------------------------
    //  Inwentaryzacja
    // ---------------------------------------------------------------
    public class Inwentaryzacja
    {
        public string Numer;
        public string Nazwa;
        public string Data;
        public string Godzina;
        /// <summary>
        /// All three arrays start at zero length rather than null. Arrays have a fixed size, so
        /// adding entries means assigning a new array.
        /// </summary>
        public string[] Opis;
        public string[] Komisja;
        public SpisPozycja[] Spis;
        public string Status;

        public Inwentaryzacja()
        {
            Numer = "";
            Nazwa = "";
            Data = "";
            Godzina = "";
            Opis = new string[0];
            Komisja = new string[0];
            Spis = new SpisPozycja[0];
            Status = "-1 Brak połączenia";
        }

        /// <summary>
        /// A struct, so a default element has null Kod and Nazwa and an Ilosc of 0. Spis[i].Ilosc =
        /// x changes the array element in place, but a copy held in a local variable changes only
        /// the copy.
        /// </summary>
        public struct SpisPozycja
        {
            public string Kod { get; set; }
            public string Nazwa { get; set; }
            public decimal Ilosc { get; set; }
        }
    }

    // ---------------------------------------------------------------
    //  Karta
    // ---------------------------------------------------------------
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
        /// <summary>
        /// Amounts and rates are text. Kwota starts with two decimal places ("0.00"), while
        /// KwotaDCC and KursDCC start with one ("0.0").
        /// </summary>
        public string Kwota;
        public string Wynik;
        public string WalutaDCC;
        public string KwotaDCC;
        public string KursDCC;
        public string Data;
        public string Godzina;
        public string Anulowanie;
        public string Zwrot;
        public string Kopia;
        public string Podpis;
        public string PIN;
        public string Mobile;
        public string NumerKasy;
        public string NazwaKasjera;
        public string Status;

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
            // Waluta is the only currency default. WalutaDCC starts empty.
            Waluta = "PLN";
            Kwota = "0.00";
            Wynik = "";
            WalutaDCC = "";
            KwotaDCC = "0.0";
            KursDCC = "0.0";
            Data = "";
            Godzina = "";
            // Anulowanie, Zwrot, Kopia, Podpis, PIN and Mobile hold yes/no flags as the text "0",
            // not as bool.
            Anulowanie = "0";
            Zwrot = "0";
            Kopia = "0";
            Podpis = "0";
            PIN = "0";
            Mobile = "0";
            // NumerKasy "1" and NazwaKasjera "KIEROWNIK" are the same defaults used by the report,
            // cash and printout classes.
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  Podsuma (karty)
    // ---------------------------------------------------------------
    public class Podsuma
    {
        /// <summary>
        /// This is the only top-level class without a Status field. All three values are strings
        /// that start empty.
        /// </summary>
        public string Typ;
        public string Ilosc;
        public string Kwota;

        public Podsuma()
        {
            Typ = "";
            Ilosc = "";
            Kwota = "";
        }
    }

    // ---------------------------------------------------------------
    //  Karty
    // ---------------------------------------------------------------
    public class Karty
    {
        /// <summary>
        /// Cards are keyed by int rather than kept in an array. A repeated key fails with Add but
        /// replaces the entry through the indexer.
        /// </summary>
        public Dictionary<int, Karta> ListaKart;
        public string NumerRaportu;
        public string Nazwa;
        public string Zmiana;
        public string Status;
        /// <summary>
        /// Both summary maps hold the top-level string-based Podsuma class, because Karty declares
        /// no nested type of that name.
        /// </summary>
        public Dictionary<int, Podsuma> Podsumy;
        public Dictionary<int, Podsuma> PodsumyDCC;
        public string NumerKasy;
        public string NazwaKasjera;

        public Karty()
        {
            ListaKart = new Dictionary<int, Karta>();
            NumerRaportu = "";
            Nazwa = "";
            // Zmiana is text and starts at "0".
            Zmiana = "0";
            Status = "-1 Brak połączenia";
            Podsumy = new Dictionary<int, Podsuma>();
            PodsumyDCC = new Dictionary<int, Podsuma>();
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
        }
    }

    // ---------------------------------------------------------------
    //  Paragon
    // ---------------------------------------------------------------
    public enum CzesciParagonu
    {
        /// <summary>
        /// The members are numbered 0 to 6 in this order, so reordering them changes any value
        /// stored as an integer. The type's default is TylkoNaglowek (0), which the Paragon
        /// constructor replaces with CalyParagon.
        /// </summary>
        TylkoNaglowek,
        CalyParagon,
        NaglowekParagonu,
        LinieParagonu,
        StopkaParagonu,
        RabatDok,
        AnulowanieParagonu
    }

    public class Paragon
    {
        public bool Bilet;
        public bool Zwrot;
        public string NrDokumentu;
        public bool NrDokumentuJakoPasek;
        public string NrDokumentuPOS;
        public string DataDokumentu;
        public string NrTransakcji;
        public string NrZaliczki;
        public Rekord[] Rekordy;
        /// <summary>
        /// Inside Paragon, the name Podsuma resolves to the nested decimal struct Paragon.Podsuma,
        /// not the top-level string class, because a nested type shadows the namespace one.
        /// </summary>
        public Podsuma[] Podsumy;
        public Platnosc[] Platnosci;
        public decimal Suma;
        public decimal Reszta;
        public decimal RabatDokWartosc;
        public string RabatDokNazwa;
        /// <summary>
        /// KasjerNumer is decimal, while KasaNumer and MagazynNumer are strings. The defaults are
        /// 1m, "1" and "12345".
        /// </summary>
        public decimal KasjerNumer;
        public string KasjerNazwa;
        public string KasaNumer;
        public string MagazynNumer;
        public string MagazynNazwa;
        public string Status;
        public string NrParagonu;
        public string NIPKlienta;
        public string Naglowek;
        public string Opis;
        public string Opis2;
        public bool ZmienNaglowek;
        public CzesciParagonu CzescParagonu;

        public Paragon()
        {
            // Set explicitly because the enum's zero value would otherwise select TylkoNaglowek.
            CzescParagonu = CzesciParagonu.CalyParagon;
            NrDokumentu = "";
            NrDokumentuPOS = "";
            NrDokumentuJakoPasek = false;
            DataDokumentu = "";
            NrTransakcji = "";
            NrZaliczki = "";
            Rekordy = new Rekord[0];
            Podsumy = new Podsuma[0];
            Platnosci = new Platnosc[0];
            // Decimal keeps the money values exact. Suma, Reszta and RabatDokWartosc all start at
            // zero.
            Suma = 0m;
            Reszta = 0m;
            RabatDokWartosc = 0m;
            RabatDokNazwa = "";
            KasaNumer = "1";
            MagazynNumer = "12345";
            MagazynNazwa = "";
            KasjerNumer = 1m;
            KasjerNazwa = "KIEROWNIK";
            Status = "-1 Brak połączenia";
            // NrParagonu is text and starts at "0". NrDokumentu and NrDokumentuPOS start empty.
            NrParagonu = "0";
            NIPKlienta = "";
            Naglowek = "";
            Opis = "";
            Opis2 = "";
            ZmienNaglowek = false;
            Bilet = false;
            Zwrot = false;
        }

        // Zagnieżdżone struktury dla Paragon
        public struct Rekord
        {
            /// <summary>
            /// Rekord is a struct, so unset string properties are null, numbers are 0 and flags are
            /// false. Rekordy[i].Cena = x edits the array element in place, while a copy edits
            /// nothing in the array.
            /// </summary>
            public string NrPlu { get; set; }
            public string Nazwa { get; set; }
            public string NazwaFormat { get; set; }
            public decimal Ilosc { get; set; }
            public decimal Cena { get; set; }
            public decimal CenaPrzedRabatem { get; set; }
            public decimal Wartosc { get; set; }
            public decimal WartoscPrzedRabatem { get; set; }
            /// <summary>
            /// The rate is carried both as a number (Stawka) and as a letter (StawkaLitera).
            /// Nothing in this type keeps the two consistent.
            /// </summary>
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
        }

        public struct Podsuma
        {
            /// <summary>
            /// This per-rate total pairs a decimal rate with its decimal value. It is separate from
            /// the string-based top-level Podsuma used by Karty.
            /// </summary>
            public decimal Stawka { get; set; }
            public decimal Wartosc { get; set; }
        }

        public struct Platnosc
        {
            /// <summary>
            /// Forma and Nazwa are free text and Wartosc is a decimal amount. A default element has
            /// null strings and a Wartosc of 0.
            /// </summary>
            public string Forma { get; set; }
            public string Nazwa { get; set; }
            public decimal Wartosc { get; set; }
        }
    }

    // ---------------------------------------------------------------
    //  RaportDobowy
    // ---------------------------------------------------------------
    public class RaportDobowy
    {
        public string Status;
        public string NumerKasy;
        public string NazwaKasjera;
        public Dictionary<string, string> KluczeIWartosci;
        public bool Bilet;
        /// <summary>
        /// KatalogRap and Opis start empty and Bilet starts false. KluczeIWartosci starts as an
        /// empty dictionary.
        /// </summary>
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
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  RaportOkresowy
    // ---------------------------------------------------------------
    public class RaportOkresowy
    {
        public string Status;
        public string NumerKasy;
        public string NazwaKasjera;
        public string DataOd;
        public string DataDo;
        public Dictionary<string, string> KluczeIWartosci;

        public RaportOkresowy()
        {
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
            // Both dates take the local clock at construction and format it as yyyy-MM-dd ("MM" is
            // months, not minutes), so the default range covers that single day. The custom format
            // uses the current culture's calendar.
            DataOd = DateTime.Now.ToString("yyyy-MM-dd");
            DataDo = DateTime.Now.ToString("yyyy-MM-dd");
            KluczeIWartosci = new Dictionary<string, string>();
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  RaportZmianowy
    // ---------------------------------------------------------------
    public class RaportZmianowy
    {
        public string Status;
        public string NumerKasy;
        public string NazwaKasjera;
        public string NazwaZmiany;
        /// <summary>
        /// Zerowanie starts false and NazwaZmiany starts as the literal "---".
        /// </summary>
        public bool Zerowanie;
        public Dictionary<string, string> KluczeIWartosci;

        public RaportZmianowy()
        {
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
            Zerowanie = false;
            NazwaZmiany = "---";
            KluczeIWartosci = new Dictionary<string, string>();
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  Superformatka
    // ---------------------------------------------------------------
    public class Superformatka
    {
        public string Naglowek;
        public string Tresc;
        public string KodQR;
        /// <summary>
        /// Ilosc starts at 1, not 0. The text fields start empty.
        /// </summary>
        public int Ilosc;
        public string KasaNumer;
        public string KasjerNazwa;
        public string Status;

        public Superformatka()
        {
            Naglowek = "";
            Tresc = "";
            KodQR = "";
            Ilosc = 1;
            KasaNumer = "1";
            KasjerNazwa = "KIEROWNIK";
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  Szuflada
    // ---------------------------------------------------------------
    public class Szuflada
    {
        /// <summary>
        /// Carries only a Status; there is no other data to return.
        /// </summary>
        public string Status;

        public Szuflada()
        {
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  Test
    // ---------------------------------------------------------------
    public class Test
    {
        public string Status;

        public Test()
        {
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  Ulgi
    // ---------------------------------------------------------------
    public class Ulgi
    {
        /// <summary>
        /// Starts as an empty array. Each Ulga pairs an int Numer with a description and a decimal
        /// Procent.
        /// </summary>
        public Ulga[] UlgiUstawowe;
        public string Status;

        public Ulgi()
        {
            UlgiUstawowe = new Ulga[0];
            Status = "-1 Brak połączenia";
        }

        public struct Ulga
        {
            public int Numer { get; set; }
            public string Opis { get; set; }
            public decimal Procent { get; set; }
        }
    }

    // ---------------------------------------------------------------
    //  Waga
    // ---------------------------------------------------------------
    public class Waga
    {
        public string Status;
        /// <summary>
        /// 0.0m keeps its one decimal place, so its default string form is "0.0" rather than "0".
        /// </summary>
        public decimal ZmierzonaWaga;

        public Waga()
        {
            ZmierzonaWaga = 0.0m;
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  WplataWyplata
    // ---------------------------------------------------------------
    public class WplataWyplata
    {
        /// <summary>
        /// The amount is text and starts at "0".
        /// </summary>
        public string Kwota;
        public string Status;
        public string NumerKasy;
        public string NazwaKasjera;

        public WplataWyplata()
        {
            NumerKasy = "1";
            NazwaKasjera = "KIEROWNIK";
            Kwota = "0";
            Status = "-1 Brak połączenia";
        }
    }

    // ---------------------------------------------------------------
    //  Wyswietlacz
    // ---------------------------------------------------------------
    public class Wyswietlacz
    {
        public string Status;
        /// <summary>
        /// All display content is held in one string, Linie, which starts empty.
        /// </summary>
        public string Linie;

        public Wyswietlacz()
        {
            Status = "-1 Brak połączenia";
            Linie = "";
        }
    }
}
