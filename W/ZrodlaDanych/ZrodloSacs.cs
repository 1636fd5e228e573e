/*
 * Loads a semicolon-separated list of receipt items from a text file and fills a Paragon with its
 * records, payments and total. It also writes a status and a receipt number back to a file. The
 * constructor reads and trims the text. WypelnijParagon parses that text. ZapiszStatus and
 * ZapiszNrParagonu set the two values that ZapiszPlik writes as two CRLF-ended lines; until they
 * are called, ZapiszPlik writes the constructor's defaults.
 */
using System;
using System.IO;
using WydrukiFiskalne;

namespace ZrodlaDanych
{
    public class ZrodloSacs
    {

        private string TekstPliku;
        private string Status;
        private string NumerParagonu;

        public ZrodloSacs(string Plik)
        {
            // Trimming drops a trailing newline, so the split below yields no empty last line.
            TekstPliku = File.ReadAllText(Plik).Trim();
            Status = "-1 Brak połączenia";
            NumerParagonu = "0";
        }

        public void ZapiszPlik(string Plik)
        {
            File.WriteAllText(Plik, Status + "\r\n" + NumerParagonu + "\r\n");
        }

        public string PodajRozkaz()
        {
            return "paragon";
        }

        public void ZapiszStatus(string _Status)
        {
            Status = _Status;
        }

        public void ZapiszNrParagonu(string _NrParagonu)
        {
            NumerParagonu = _NrParagonu;
        }

        public void WypelnijParagon(Paragon p)
        {
            int i, j;
            decimal Gotowka = 0.0m, Karta = 0.0m, Suma = 0.0m;
            string[] TekstyPozycji = new string[0];
            string[] TablicaSkladnikow = new string[0];

            // Each line becomes one record; a '\r' left by CRLF line endings is removed by the
            // per-line Trim.
            TablicaSkladnikow = TekstPliku.Split(new char[] { '\n' });

            p.NrDokumentu = "DOK123";
            p.NrDokumentuJakoPasek = true;

            i = 0; j = TablicaSkladnikow.Length; p.Rekordy = new Paragon.Rekord[j];
            for (i = 0; i < j; i++)
            {
                // Expected fields are PLU, name, quantity, price and payment flag; a line with
                // fewer than five fields throws here.
                TekstyPozycji = TablicaSkladnikow[i].Trim().Split(new char[] { ';' });
                p.Rekordy[i].NrPlu = TekstyPozycji[0];
                p.Rekordy[i].Nazwa = TekstyPozycji[1];
                p.Rekordy[i].NazwaFormat = "";
                // Convert.ToDecimal parses with the current culture, so "1.5" is rewritten as
                // "1,5" to read the comma as the decimal separator.
                p.Rekordy[i].Ilosc = Convert.ToDecimal(TekstyPozycji[2].Replace('.', ','));
                // The price uses default to-even rounding, so 2.345 becomes 2.34.
                p.Rekordy[i].Cena = Math.Round(Convert.ToDecimal(TekstyPozycji[3].Replace('.', ',')), 2);
                p.Rekordy[i].CenaPrzedRabatem = p.Rekordy[i].Cena;
                // Value is rounded to the grosz, half up, e.g. 1.5 x 3.33 = 5.00.
                p.Rekordy[i].Wartosc = Math.Round(p.Rekordy[i].Ilosc * p.Rekordy[i].Cena, 2, MidpointRounding.AwayFromZero);
                p.Rekordy[i].WartoscPrzedRabatem = Math.Round(p.Rekordy[i].Ilosc * p.Rekordy[i].CenaPrzedRabatem, 2, MidpointRounding.AwayFromZero);
                p.Rekordy[i].Stawka = 23;
                p.Rekordy[i].StawkaLitera = "";
                p.Rekordy[i].CzyKaucja = false;
                // A flag of "0" counts the line as cash; any other flag counts it as card.
                if (TekstyPozycji[4].Trim() == "0") Gotowka += p.Rekordy[i].Wartosc; else Karta += p.Rekordy[i].Wartosc;
                Suma += p.Rekordy[i].Wartosc;
            }

            // Mixed payment gives two entries, cash first.
            if (Gotowka > 0.0m && Karta > 0.0m)
            {
                p.Platnosci = new Paragon.Platnosc[2];
                p.Platnosci[0].Forma = "cs"; p.Platnosci[0].Nazwa = ""; p.Platnosci[0].Wartosc = Gotowka;
                p.Platnosci[1].Forma = "dc"; p.Platnosci[1].Nazwa = ""; p.Platnosci[1].Wartosc = Karta;
            }
            else
            {
                if (Gotowka > 0.0m)
                {
                    p.Platnosci = new Paragon.Platnosc[1];
                    p.Platnosci[0].Forma = "cs"; p.Platnosci[0].Nazwa = ""; p.Platnosci[0].Wartosc = Gotowka;
                }
                else
                {
                    // When both sums are zero, this branch yields one card payment of 0.
                    p.Platnosci = new Paragon.Platnosc[1];
                    p.Platnosci[0].Forma = "dc"; p.Platnosci[0].Nazwa = ""; p.Platnosci[0].Wartosc = Karta;
                }
            }

            p.Suma = Suma;
            // No change is given, because the payments add up exactly to Suma.
            p.Reszta = 0.0m;
        }
    }
}
