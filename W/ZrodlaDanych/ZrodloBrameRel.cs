/*
 * Parses one receipt text file into a Paragon and reports the printer's result back through a
 * two-line reply file. The constructor reads the whole file, and WypelnijParagon parses that
 * stored text. The text is read in blocks of five lines, one block per item. A trailing block
 * gives the document number and payments, and a footer text may be added. ZapiszStatus and
 * ZapiszNrParagonu store values that ZapiszPlik then writes. Until they are called, the reply
 * holds the defaults set in the constructor.
 */
using System;
using System.IO;
using System.Windows.Forms;
using WydrukiFiskalne;

namespace ZrodlaDanych
{
    public class ZrodloBrameRel
    {
        private string TekstPliku;
        private string Status;
        private string NumerParagonu;

        public ZrodloBrameRel(string Plik)
        {
            TekstPliku = File.ReadAllText(Plik);
            // Default reply until ZapiszStatus replaces it, so a reply written before any status
            // is stored reports no connection.
            Status = "-1 Brak połączenia";
            NumerParagonu = "0";
        }

        public void ZapiszPlik(string Plik)
        {
            // The reply is exactly two CRLF-terminated lines, status first and receipt number
            // second, holding whatever was last stored.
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
            int i, j, k, l;
            bool paragonPTU;
            string[] s = new string[0];
            string[] w = new string[0];
            string[] d = new string[0];
            // Splitting only on '\n' leaves any '\r' at the end of the last field of each line.
            s = TekstPliku.Split('\n');
            p.Suma = 0;
            p.Reszta = 0;


            //Rekordy

            i = 0;
            j = -1;
            k = s.Length;
            l = 1;
            paragonPTU = false;


            // One item slot per five-line block, with three lines left for the trailer: 10 item
            // lines, 2 trailer lines and the empty element after the final newline give (13-3)/5 =
            // 2 items.
            p.Rekordy = new Paragon.Rekord[(k - 3) / 5];

            // The last element is skipped, because a file ending in a newline leaves an empty
            // string there.
            for (i = 0; i < k - 1; i++)
            {

                // With a limit of 5, anything after the fourth comma stays whole in w[4], and w[4]
                // holds the ';'-separated values that are read as d.
                w = s[i].Split(new char[] { ',' }, 5);
                if (w.Length > 5)
                    d = (w[4] + w[5]).Split(';');
                else
                    d = w[4].Split(';');

                //PLU
                if (l == 1)
                {

                    // The trailer is detected only at a block start: either fewer than five lines
                    // remain, or the next line begins with "T". From then on, every line is read
                    // as trailer data.
                    if ((k - i) < 5 || s[i + 1].Substring(0, 1) == "T")
                    {
                        paragonPTU = true;
                        p.NrDokumentu = d[1];
                        p.NrDokumentuJakoPasek = true;
                    }
                    else
                    {
                        // j moves only on item blocks, so the lines with l = 2 and 3 fill the item
                        // opened here.
                        j++;
                        p.Rekordy[j].NrPlu = d[1];

                    }

                }

                //towar
                if (l == 2)
                {
                    if (!paragonPTU)
                    {
                        p.Rekordy[j].Nazwa = d[1];
                        if (d[2] != "")
                            p.Rekordy[j].Nazwa += " " + d[2];

                        p.Rekordy[j].NazwaFormat = "";
                    }
                    else
                    {
                        // The first trailer payment line replaces Platnosci with one entry. "3"
                        // maps to "dc" and "5" maps to "vc" with d[2] as its name. A blank code
                        // pays cash with the item total, and any other code also maps to "cs".
                        if (d[1].Trim() == "")
                        {
                            p.Platnosci = new Paragon.Platnosc[1];
                            p.Platnosci[0].Forma = "cs";
                            p.Platnosci[0].Nazwa = "";
                            p.Platnosci[0].Wartosc = p.Suma;
                        }
                        else
                        {
                            if (d[1] == "3")
                            {
                                p.Platnosci = new Paragon.Platnosc[1];
                                p.Platnosci[0].Forma = "dc";
                                p.Platnosci[0].Nazwa = "";


                                // Thousands commas are removed and the dot becomes a comma, so
                                // "1,234.50" turns into "1234,50" for a comma-decimal culture. If
                                // parsing fails or d[6] is missing, the payment falls back to the
                                // item total.
                                try { p.Platnosci[0].Wartosc = Convert.ToDecimal(d[6].Replace(",", "").Replace('.', ',')); }
                                catch { p.Platnosci[0].Wartosc = p.Suma; }

                            }
                            else
                            {
                                if (d[1] == "5")
                                {
                                    p.Platnosci = new Paragon.Platnosc[1];
                                    p.Platnosci[0].Forma = "vc";
                                    p.Platnosci[0].Nazwa = d[2];
                                    try { p.Platnosci[0].Wartosc = Convert.ToDecimal(d[6].Replace(",", "").Replace('.', ',')); }
                                    catch { p.Platnosci[0].Wartosc = p.Suma; }
                                }
                                else
                                {
                                    p.Platnosci = new Paragon.Platnosc[1];
                                    p.Platnosci[0].Forma = "cs";
                                    p.Platnosci[0].Nazwa = "";
                                    try { p.Platnosci[0].Wartosc = Convert.ToDecimal(d[6].Replace(",", "").Replace('.', ',')); }
                                    catch { p.Platnosci[0].Wartosc = p.Suma; }
                                }
                            }
                        }

                        


                    }
                }

                //ilosc, cena, suma, stawka
                if (l == 3)
                {
                    if (!paragonPTU)
                    {
                        string x;
                        int y;
                        x = d[1];
                        // The quantity and the price are split at the first space: "2 3.50" gives
                        // Ilosc 2 and Cena 3.50. A value with no space makes y -1, and Substring
                        // then throws.
                        y = x.IndexOf(' ');

                        p.Rekordy[j].Ilosc = Convert.ToDecimal(x.Substring(0, y).Replace(",", "").Replace('.', ','));
                        p.Rekordy[j].Cena = Convert.ToDecimal(x.Substring(y, x.Length - y).Replace(",", "").Replace('.', ','));
                        p.Rekordy[j].CenaPrzedRabatem = p.Rekordy[j].Cena;
                        // The rate is 23 unless d[2] gives another one. "ZW" in any case becomes
                        // -1, and text that does not parse as a number falls back to 23.
                        p.Rekordy[j].Stawka = 23;
                        if (d[2] != "")
                        {
                            if (d[2].ToUpper() == "ZW")
                            {
                                p.Rekordy[j].Stawka = -1;

                            }
                            else
                            try { p.Rekordy[j].Stawka = Convert.ToInt32(d[2]); }
                            catch { p.Rekordy[j].Stawka = 23; }

                        }
                        p.Rekordy[j].Wartosc = p.Rekordy[j].Ilosc * p.Rekordy[j].Cena;
                        p.Rekordy[j].WartoscPrzedRabatem = p.Rekordy[j].Wartosc;
                        p.Rekordy[j].CzyKaucja = false;

                        // Item blocks come before the trailer, so Suma is complete by the time
                        // payment fallbacks use it.
                        p.Suma += p.Rekordy[j].Wartosc;
                    }
                    else
                    {
                        if (d[1].Trim() != "")
                        {
                            // Each further trailer line with a non-blank code adds one payment.
                            // This depends on the l = 2 trailer line having created Platnosci
                            // first.
                            Array.Resize(ref p.Platnosci, p.Platnosci.Length + 1);
                            int q;
                            q = p.Platnosci.Length - 1;

                            if (d[1] == "3")
                            {
                                p.Platnosci[q].Forma = "dc";
                                p.Platnosci[q].Nazwa = "";
                                try { p.Platnosci[q].Wartosc = Convert.ToDecimal(d[6].Replace(",", "").Replace('.', ',')); }
                                catch { p.Platnosci[q].Wartosc = p.Suma; }

                            }
                            else
                            {
                                if (d[1] == "5")
                                {
                                    p.Platnosci[q].Forma = "vc";
                                    p.Platnosci[q].Nazwa = d[2];
                                    try { p.Platnosci[q].Wartosc = Convert.ToDecimal(d[6].Replace(",", "").Replace('.', ',')); }
                                    catch { p.Platnosci[q].Wartosc = p.Suma; }
                                }
                                else
                                {
                                    p.Platnosci[q].Forma = "cs";
                                    p.Platnosci[q].Nazwa = "";
                                    try { p.Platnosci[q].Wartosc = Convert.ToDecimal(d[6].Replace(",", "").Replace('.', ',')); }
                                    catch { p.Platnosci[q].Wartosc = p.Suma; }

                                }
                            }
                        }

                    }
                }
                if ((l >= 3) && (paragonPTU))
                    l = 3;
                else
                {
                    l++;
                    if (l > 5) l = 1;
                }
            }

            //Opisy
            string ld;
            // STOPKA.TXT, when present next to the executable, becomes the receipt description.
            // Otherwise Opis is left as it was.
            ld = Path.GetDirectoryName(Application.ExecutablePath);
            if (File.Exists(ld + @"\" + "STOPKA.TXT"))
            {
                p.Opis = File.ReadAllText(ld + @"\" + "STOPKA.TXT");
            }

        }
    }
}
