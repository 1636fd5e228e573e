/*
 * Reads a text file of five-line receipts, numbered from 1, and turns a chosen receipt into a
 * one-item Paragon. It can also load the whole file into a Superformatka for free-form printing.
 * Callers can first count the receipts with IleParagonow and check a receipt's header flags, kind
 * and VAT field before filling. Each method re-splits the stored text on '\n'. A two-line status
 * and receipt-number reply is written back the same way as for other sources. SafeSubstring cuts
 * strings without throwing when they are too short.
 */
using System;
using System.Text;
using System.IO;

namespace ZrodlaDanych
{
    public class ZrodloIce
    {
        private string TekstPliku;
        private string Status;
        private string NumerParagonu;

        public ZrodloIce(string Plik)
        {
            TekstPliku = File.ReadAllText(Plik);
            Status = "-1 Brak połączenia";
            NumerParagonu = "0";
        }

        public void ZapiszPlik(string Plik)
        {
            File.WriteAllText(Plik, Status + "\r\n" +NumerParagonu + "\r\n");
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

        public int IleParagonow()
        {
            string[] s;
            s = TekstPliku.Split('\n');
            // Integer division drops the extra empty element left by a trailing newline: 10 lines
            // plus that element give 11/5 = 2 receipts.
            return s.Length / 5;
        }

        public bool CzyFiskalny(int Ktory)
        {
            string[] s;
            s = TekstPliku.Split('\n');
            string[] w;
            // Receipt Ktory starts at line (Ktory-1)*5, and its header's first ';' field is "PF"
            // for a fiscal receipt.
            w = s[(Ktory - 1) * 5].Trim().Split(';');
            if (w[0] == "PF") return true; else return false;
        }
        public string Typ(int Ktory)
        {
            string[] s;
            s = TekstPliku.Split('\n');
            string[] w;
            w = s[(Ktory - 1) * 5].Trim().Split(';');
            return w[5].Trim().ToUpper();
        }
        public string TypVAT(int Ktory)
        {
            string[] s;
            s = TekstPliku.Split('\n');
            string[] w;
            w = s[(Ktory - 1) * 5 + 1].Trim().Split(';');
            return w[3].Trim().ToUpper();
        }

        public void WypelnijParagon(WydrukiFiskalne.Paragon p, int Ktory)
        {

            string[] linie = new string[0];
            string[] naglowek = new string[0];
            string[] rekord = new string[0];
            string partner, partner1, partner2;


            linie = TekstPliku.Split('\n');
            naglowek = linie[(Ktory - 1) * 5].Trim().Split(';');
            rekord = linie[(Ktory - 1) * 5 + 1].Trim().Split(';');

            partner = linie[(Ktory - 1) * 5 + 2].Trim();
            partner1 = linie[(Ktory - 1) * 5 + 3].Trim();
            partner2 = linie[(Ktory - 1) * 5 + 4].Trim();



            p.NrDokumentu = naglowek[3];
            p.NrDokumentuJakoPasek = true;
            p.NIPKlienta = naglowek[4];
            p.Rekordy = new WydrukiFiskalne.Paragon.Rekord[1];

            // Only the first four characters of the code become the PLU, while the code and rate
            // together form the printed name, capped at 40 characters.
            p.Rekordy[0].NrPlu = rekord[0].SafeSubstring(0, 4);
            p.Rekordy[0].Nazwa = "";
            p.Rekordy[0].NazwaFormat = (rekord[0].Trim()+ "/" +rekord[3].Trim()).SafeSubstring(0, 40);
            // Only the dot is changed to a comma here, and thousands separators are not removed.
            p.Rekordy[0].Ilosc = Convert.ToDecimal(rekord[1].Replace('.', ','));
            p.Rekordy[0].Cena = Convert.ToDecimal(rekord[2].Replace('.', ','));
            p.Rekordy[0].CenaPrzedRabatem = p.Rekordy[0].Cena;
            p.Rekordy[0].Wartosc = Convert.ToDecimal(rekord[4].Replace('.', ','));
            p.Rekordy[0].WartoscPrzedRabatem = p.Rekordy[0].Wartosc;

            p.Rekordy[0].StawkaLitera = "";
            p.Rekordy[0].Stawka = -1;
            // A rate that does not parse as a number stays -1, and "NP" becomes -2.
            try { p.Rekordy[0].Stawka = Convert.ToInt16(rekord[3]); } catch { p.Rekordy[0].Stawka = -1; };
            if (rekord[3].Trim().ToUpper() == "NP") p.Rekordy[0].Stawka = -2;
            p.Rekordy[0].CzyKaucja = false;

            // When quantity times price, rounded to 2 places, differs from the stated value, the
            // line prints as 1 × value: 3 × 0.33 = 0.99 against a value of 1.00 gives quantity 1
            // and price 1.00.
            if (Math.Round(p.Rekordy[0].Ilosc * p.Rekordy[0].Cena, 2) != p.Rekordy[0].Wartosc)
            {
                p.Rekordy[0].Ilosc = 1; p.Rekordy[0].Cena = p.Rekordy[0].Wartosc;
                p.Rekordy[0].CenaPrzedRabatem = p.Rekordy[0].Cena;

            }

            // The whole value is paid in cash, so the change is zero.
            p.Platnosci = new WydrukiFiskalne.Paragon.Platnosc[1];
            p.Platnosci[0].Forma = "cs";
            p.Platnosci[0].Nazwa = "";
            p.Platnosci[0].Wartosc = p.Rekordy[0].Wartosc;


            p.Suma = p.Rekordy[0].Wartosc;
            p.Reszta = 0;

            p.Opis = (partner + "\n" + partner1 + "\n" + partner2 + "\n").Trim();
            p.KasaNumer = naglowek[2];
            p.KasjerNazwa = naglowek[1];
            // A "FEE" receipt overrides the rate to -1 and the name to "PROWIZJA", whatever was
            // parsed above.
            if (naglowek[5].Trim().ToUpper() == "FEE")
            {
                p.Rekordy[0].Stawka = -1;
                p.Rekordy[0].NazwaFormat = "PROWIZJA";
            }


        }

        public void WypelnijSuperformatke(WydrukiFiskalne.Superformatka w)
        {
            string[] linie = new string[0];


            linie = TekstPliku.Split('\n');

            // If there are fewer than three lines, w is left untouched.
            if (linie.Length < 3) return;

            // If the first line starts with "POSITION", it holds the till number and the body
            // follows. If the second line does, the first line is the cashier. Otherwise the raw
            // text is printed as is.
            if (linie[0].ToUpper().SafeSubstring(0, 8) == "POSITION")
            {
                string posnr;
                string posnrsct;
                int i;

                posnr = linie[0].Trim();
                posnrsct = "";

                if (posnr.Length < 1) return;
                // Every digit after index 0 is collected in its original order: "POSITION 12"
                // gives "12", and "POS 1A2" gives "12".
                for (i = posnr.Length - 1; i > 0; i--)
                {
                    if ((posnr[i] >= '0') && (posnr[i] <= '9')) posnrsct = posnr[i] + posnrsct;
                }

                w.KasaNumer = posnrsct;
                w.KasjerNazwa = " ";
                w.Naglowek = "";

                var sb1 = new StringBuilder();

                // Rejoining with "\n" restores the body without a trailing separator. Any '\r'
                // stays in the lines.
                for (i = 1; i < linie.Length; i++)
                {
                    sb1.Append(linie[i]); 
                    if (i < linie.Length - 1)
                    {
                        sb1.Append("\n");
                    }
                }

                w.Tresc = sb1.ToString();

            }
            else if (linie[1].ToUpper().SafeSubstring(0, 8) == "POSITION")
            {


                string posnr;
                string posnrsct;
                int i;

                posnr = linie[1].Trim();
                posnrsct = "";

                if (posnr.Length < 1) return;
                for (i = posnr.Length - 1; i > 0; i--)
                {
                    if ((posnr[i] >= '0') && (posnr[i] <= '9')) posnrsct = posnr[i] + posnrsct;
                }

                w.KasaNumer = posnrsct;
                w.KasjerNazwa = linie[0].Trim();
                w.Naglowek = "";

                var sb1 = new StringBuilder();

                for (i = 2; i < linie.Length; i++)
                {
                    sb1.Append(linie[i]);
                    
                    if (i < linie.Length  - 1)
                    {
                        sb1.Append("\n");
                    }
                }

                w.Tresc = sb1.ToString();

            }
            else
            {
                // With no position line, single spaces fill the till and cashier fields and the
                // text is kept unchanged.
                w.KasaNumer = " ";
                w.KasjerNazwa = " ";
                w.Naglowek = "";
                w.Tresc = TekstPliku;
            }



        }



    }


    public static class Extensions
    {
       /// <summary>
       /// Returns "" when start is at or past the end, and the rest of the string when fewer than
       /// length characters remain. For example, "AB".SafeSubstring(0, 4) gives "AB".
       /// </summary>
       public static string SafeSubstring(this string text, int start, int length)
        {
            if (text == null) return null;
            return text.Length <= start ? ""
                : text.Length - start <= length ? text.Substring(start)
                : text.Substring(start, length);
        }
    }


}
