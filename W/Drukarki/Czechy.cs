/*
 * Prints receipts on a serial printer after reporting each sale to the Czech EET service. Every
 * print method follows the same steps. It opens the port with OtworzPort and builds fixed-width
 * text with LinieCenter and LiniaRozsun against WLinii. It then sends that text through
 * ZapiszDoPortu and closes the port with ZamknijPort. Results go back as a status string on the
 * passed-in object, either "0 OK" or "-2 " plus an error text. DrukujParagon also stores the
 * receipt header in a file, which the deposit and non-fiscal prints read back later.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace Drukarki
{
    public class Czechy : DrukarkaFiskalna
    {
        /// <summary>
        /// Set to "-1 ..." by the constructor, and none of the methods below change it. Each print
        /// reports through the Status of its own argument instead.
        /// </summary>
        public string Status;
        public string NrParagonu;
        /// <summary>
        /// Characters per printed line. Every centring, padding and separator row is computed from
        /// it, so changing it reflows all layouts.
        /// </summary>
        public int WLinii = 48;
        /// <summary>
        /// Currency suffix appended to item lines, totals and deposit amounts.
        /// </summary>
        public string Waluta = "Kč";

        /// <summary>
        /// Replaced by each OtworzPort call and null until the first one. Writing before any open
        /// throws, which ZapiszDoPortu turns into a "-2" status.
        /// </summary>
        System.IO.Ports.SerialPort MyPort = null;

        /// <summary>
        /// NrPortu is only the port number, because OtworzPort prefixes "COM". Podtyp is cleared,
        /// so receipts send the full VAT breakdown unless a caller sets it to "SUMA".
        /// </summary>
        public Czechy(string NrPortu)
	    {
            Port = NrPortu;
            Status = "-1 Brak połączenia";
            NrParagonu = "0";
            SzybkieBledy = true;
            Podtyp = "";
        }

        /// <summary>
        /// Returns false when Open throws. Every print method then returns at once without setting
        /// any Status.
        /// </summary>
        public bool OtworzPort()
        {
            // A new SerialPort is built on every call, so the IsOpen check below is always false
            // for this object; a port left open by an earlier failed call is closed first.
            if (MyPort != null) MyPort.Close();
            MyPort = new System.IO.Ports.SerialPort("COM" + Port);
            MyPort.ReadTimeout = 2000;
            MyPort.WriteTimeout = 500;
            MyPort.BaudRate = 19200;
            MyPort.DataBits = 8;
            MyPort.StopBits = System.IO.Ports.StopBits.One;
            MyPort.Parity = System.IO.Ports.Parity.None;
            if (MyPort.IsOpen) MyPort.Close();
            try
            {
                // Open can throw when the port does not exist or is already in use. The exception
                // is swallowed here and becomes a false result.
                MyPort.Open();
            }
            catch (Exception)
            {
                return false;
            }
            if (MyPort.IsOpen) return true; else return false;
        }

        /// <summary>
        /// Encodes the text with Windows code page 1250, so characters outside that page are
        /// replaced before sending. It then optionally appends a barcode block and the feed-and-cut
        /// block. Any exception is returned as "-2 " plus its message, otherwise "0 OK". Bytes
        /// written before a failure have already gone to the printer.
        /// </summary>
        public string ZapiszDoPortu(string t, bool Odcinacz = false, string KodKreskowy = "")
        {
            byte[] wejscie = System.Text.Encoding.GetEncoding(1250).GetBytes(t);
            int ile = wejscie.Length;
            string result = "0 OK";
            try
            {
                MyPort.Write(wejscie, 0, ile);
                // dorzucamy kod kreskowy
                if (KodKreskowy != "")
                {
                    // The block is 12 fixed bytes followed by the code. Each character contributes
                    // the low byte of its char, so a 7-character number gives a 19-byte write.
                    byte[] wejscie2 = new byte[KodKreskowy.Length + 12];
                    wejscie2[0] = 0x1d;
                    wejscie2[1] = 0x48;
                    wejscie2[2] = 0x32;
                    wejscie2[3] = 0x1d;
                    wejscie2[4] = 0x77;
                    wejscie2[5] = 0x02;

                    wejscie2[6] = 0x1d;
                    wejscie2[7] = 0x6b;
                    wejscie2[8] = 0x49;
                    // The length counts the two code-set bytes ({A) too and is stored in one byte,
                    // so a code longer than 253 characters wraps the count.
                    wejscie2[9] = (byte)(KodKreskowy.Length + 2);

                    wejscie2[10] = 0x7b;
                    wejscie2[11] = 0x41;
                    for (int i = 0; i < KodKreskowy.Length; i++) wejscie2[12 + i] = (byte)KodKreskowy[i];

                    MyPort.Write(wejscie2, 0, KodKreskowy.Length + 12);
                }

                if (Odcinacz)
                {
                    // Only bytes 3 to 11 are written: seven of the ten bytes valued 10 and the two
                    // trailing bytes. Indexes 0 to 2 never reach the printer.
                    byte[] wysuwIOdciecie = new byte[12];
                    wysuwIOdciecie[0] = 10;
                    wysuwIOdciecie[1] = 10;
                    wysuwIOdciecie[2] = 10;
                    wysuwIOdciecie[3] = 10;
                    wysuwIOdciecie[4] = 10;
                    wysuwIOdciecie[5] = 10;
                    wysuwIOdciecie[6] = 10;
                    wysuwIOdciecie[7] = 10;
                    wysuwIOdciecie[8] = 10;
                    wysuwIOdciecie[9] = 10;
                    wysuwIOdciecie[10] = 0x1b;
                    wysuwIOdciecie[11] = 0x6d;
                    MyPort.Write(wysuwIOdciecie, 3, 9);
                }


                result = "0 OK";
            }
            catch (Exception Ex)
            {
                result = "-2 " + Ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Raw-byte variant, used here for the drawer command. It does no encoding and adds no
        /// barcode, but keeps the same status convention and the optional feed-and-cut block.
        /// </summary>
        public string ZapiszDoPortu(byte[] byteArray, bool Odcinacz = false)
        {
            int ile = byteArray.Length;
            string result = "0 OK";
            try
            {
                MyPort.Write(byteArray, 0, ile);

                if (Odcinacz)
                {
                    byte[] wysuwIOdciecie = new byte[12];
                    wysuwIOdciecie[0] = 10;
                    wysuwIOdciecie[1] = 10;
                    wysuwIOdciecie[2] = 10;
                    wysuwIOdciecie[3] = 10;
                    wysuwIOdciecie[4] = 10;
                    wysuwIOdciecie[5] = 10;
                    wysuwIOdciecie[6] = 10;
                    wysuwIOdciecie[7] = 10;
                    wysuwIOdciecie[8] = 10;
                    wysuwIOdciecie[9] = 10;
                    wysuwIOdciecie[10] = 0x1b;
                    wysuwIOdciecie[11] = 0x6d;
                    MyPort.Write(wysuwIOdciecie, 3, 9);
                }


                result = "0 OK";
            }
            catch (Exception Ex)
            {
                result = "-2 " + Ex.Message;
            }
            return result;
        }

        public bool ZamknijPort()
        {
            // Throws if no port was ever opened. Callers reach it only after OtworzPort returned
            // true.
            MyPort.Close();
            return true;
        }

        /// <summary>
        /// Centres each '\n'-separated line by prefixing (WLinii - length) / 2 spaces, using
        /// integer division. For example, "DPH" gets (48 - 3) / 2 = 22 spaces. Lines of 47 or more
        /// characters are left as they are. Nothing is added on the right, and no trailing newline
        /// is appended.
        /// </summary>
        public string LinieCenter(string t)
        {
            string[] linie = t.Split('\n');
            for (int i = 0; i < linie.Length; i++)
            {
                string s = linie[i];
                int dl = s.Length;
                dl = (WLinii - dl) / 2;
                if (dl > 0) linie[i] = new string(' ', dl) + s;
            }
            return string.Join("\n", linie);
        }

        /// <summary>
        /// Puts t1 at the left and t2 at the right of one WLinii-wide line. For example,
        /// "Provozovna:1" (12 characters) and "Pokladna:3" (10) get 26 spaces between them. No
        /// newline is appended.
        /// </summary>
        public string LiniaRozsun(string t1, string t2)
        {
            int dl1 = WLinii - t1.Length - t2.Length;
            if (dl1 > 0)
            {
                return t1 + new string(' ',dl1) + t2;
            }
            else
            {
                // sumaryczna wielkość tekstów t1+t2 nie mieści się w jednej linii
                string z = "";
                // Reached when the texts do not fit, including a combined length of exactly
                // WLinii. t1 then goes on its own padded line, cut to WLinii if longer. t2 goes on
                // the next line, right-aligned or cut to its first WLinii characters.
                dl1 = WLinii - t1.Length;
                if (dl1 > 0) z = t1 + new string(' ',dl1) + "\n"; else z = t1.Substring(0, WLinii) + "\n";
                dl1 = WLinii - t2.Length;
                if (dl1 > 0) z = z + new string(' ', dl1) + t2; else z = z + t2.Substring(0, WLinii);
                return z;
            }
        }

        /// <summary>
        /// Reports the sale first and prints it last, because the printed FIK, BKP or PKP come from
        /// the EET request built from the VAT groups. If the port cannot be opened, the sale is
        /// neither reported nor printed. A null BKP, PKP or SOAP request throws out of the method
        /// before anything is printed.
        /// </summary>
        public override void DrukujParagon(WydrukiFiskalne.Paragon p)
        {
            if (!OtworzPort()) return;

            System.DateTime teraz = DateTime.Now;
            System.DateTime datadok = teraz;
            try
            {
                // Expects DataDokumentu to start with "yyyy-MM-dd HH:mm:ss". A shorter string or
                // another layout throws, and the current time is used instead.
                datadok = System.DateTime.ParseExact(p.DataDokumentu.Substring(0, 19), "yyyy'-'MM'-'dd' 'HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                datadok = teraz;
            }

            // parametry w pliku Elrolor.eet
            // nazwa pliku danych EET - zakładamy, że plik jest w katalogu z programem
            // haslo do pliku danych EET

            string dirprog = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            // Defaults used when the settings file is missing or lacks a key.
            string plikeet = "EET_CA1_Playground-CZ1212121218.p12";
            string hasloeet = "eet";
            string klient = "CZ1212121218";
            string provozovna = "1";

            // czy produkcyjne?
            bool prod = false;

            // Each line is split at its first '=' only, so values may themselves contain '='. Keys
            // are trimmed and compared case-insensitively. Lines without '=' and unknown keys are
            // ignored, and a repeated key keeps its last value. A plik value without the default
            // identifier switches prod on, which selects the production server below.
            if (System.IO.File.Exists(dirprog + System.IO.Path.DirectorySeparatorChar + "ElroLor.eet"))
            {
                string[] ini = System.IO.File.ReadAllLines(dirprog + System.IO.Path.DirectorySeparatorChar + "ElroLor.eet");
                for (int i=0;i<ini.Length;i++)
                {
                    string wiersz = ini[i];
                    string[] para = wiersz.Split(new char[] { '=' }, 2);
                    if (para.Length == 2)
                    {
                        if (para[0].Trim().ToLower() == "plik")
                        {
                            plikeet = para[1].Trim();
                            if (!plikeet.Contains("CZ1212121218")) prod = true;
                        }
                        if (para[0].Trim().ToLower() == "haslo")
                        {
                            hasloeet = para[1].Trim();
                        }
                        if (para[0].Trim().ToLower() == "klient")
                        {
                            klient = para[1].Trim();
                        }
                        if (para[0].Trim().ToLower() == "provozovna")
                        {
                            provozovna = para[1].Trim();
                        }
                    }
                }
            }

            // obliczamy stawki,wartości netto i brutto
            Dictionary<string, decimal> listastawek = new Dictionary<string, decimal>();
            // Both dictionaries are keyed by the printed rate label. That label is the record's
            // StawkaLitera or, when it is blank, "ZW" for a negative Stawka and "21%" for a rate
            // of 21. listastawek holds the numeric rate, with a negative rate read as 0 and the
            // last record winning for a shared label. listawartositawek sums the gross Wartosc per
            // label.
            Dictionary<string, decimal> listawartositawek = new Dictionary<string, decimal>();
            // Net and VAT accumulators for four bands: so1/so2 for rate 0, so3/so4 above 17,
            // so5/so6 above 12 up to 17, and so7/so8 for any other positive rate. They feed the
            // base and tax fields of the EET request.
            decimal so1 = 0.0M;
            decimal so2 = 0.0M;
            decimal so3 = 0.0M;
            decimal so4 = 0.0M;
            decimal so5 = 0.0M;
            decimal so6 = 0.0M;
            decimal so7 = 0.0M;
            decimal so8 = 0.0M;

            // Records with the same label merge into one group. The EET sums and the printed DPH
            // table therefore have one row per label.
            for (int i = 0; i < p.Rekordy.Length; i++)
            {
                string stawka = p.Rekordy[i].StawkaLitera;
                if (stawka.Trim()=="")
                {
                    if (p.Rekordy[i].Stawka < 0) stawka = "ZW"; else stawka = p.Rekordy[i].Stawka.ToString("0") + "%";
                }
                decimal stawka2 = p.Rekordy[i].Stawka;
                if (stawka2 < 0) stawka2 = 0.0M;
                listastawek[stawka] = stawka2;
                if (listawartositawek.ContainsKey(stawka))
                    listawartositawek[stawka] += p.Rekordy[i].Wartosc;
                else
                    listawartositawek[stawka] = p.Rekordy[i].Wartosc;
            }

            // sumy netto i VAT dla grup stawek
            foreach (string key in listastawek.Keys)
            {
                decimal stawka = listastawek[key];
                decimal wartosc = listawartositawek[key];
                // Net is derived from gross and rounded to 2 places per label, and VAT is the
                // remainder, so net plus VAT equals gross exactly. For example, 121.00 at 21 %
                // gives net 100.00 and VAT 21.00 in so3/so4. 115.00 at 15 % gives 100.00 and 15.00
                // in so5/so6.
                decimal wartoscnetto = Math.Round(wartosc * (100M / (100M + stawka)), 2, MidpointRounding.AwayFromZero);
                decimal wartoscvat= wartosc - wartoscnetto;
                if (stawka== 0M)
                {
                    so1 += wartoscnetto;
                    so2 += wartoscvat;
                }
                else
                {
                    if (stawka> 17M)
                    {
                        so3 += wartoscnetto;
                        so4 += wartoscvat;
                    }
                    else
                    {
                        if (stawka> 12M)
                        {
                            so5 += wartoscnetto;
                            so6 += wartoscvat;
                        }
                        else
                        {
                            so7 += wartoscnetto;
                            so8 += wartoscvat;
                        }
                    }
                }
            }

            openeet_lite.EetRegisterRequest eet;
            
            // With Podtyp "SUMA" only the total is reported. Otherwise the band sums go as
            // zakl_dan1..3 and dan1..3, and the rate-0 net goes as zakl_nepodl_dph. For a refund
            // (Zwrot) every amount is negated.
            if (Podtyp == "SUMA") 
                eet = openeet_lite.EetRegisterRequest.builder().dic_popl(klient).id_provoz(provozovna).id_pokl(p.KasaNumer).porad_cis(p.NrDokumentuPOS).dat_trzby(datadok.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")).celk_trzba(Convert.ToDouble(p.Zwrot == false ? p.Suma : -p.Suma)).rezim(0).pkcs12(dirprog+System.IO.Path.DirectorySeparatorChar+ plikeet).pkcs12password(hasloeet).dumpDataPath(dirprog).build();
            else 
                eet = openeet_lite.EetRegisterRequest.builder().dic_popl(klient).id_provoz(provozovna).id_pokl(p.KasaNumer).porad_cis(p.NrDokumentuPOS).dat_trzby(datadok.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")).celk_trzba(Convert.ToDouble(p.Zwrot == false ? p.Suma : -p.Suma)).zakl_dan1(Convert.ToDouble(p.Zwrot == false ? so3 : -so3)).dan1(Convert.ToDouble(p.Zwrot == false ? so4 : -so4)).zakl_dan2(Convert.ToDouble(p.Zwrot == false ? so5 : -so5)).dan2(Convert.ToDouble(p.Zwrot == false ? so6 : -so6)).zakl_dan3(Convert.ToDouble(p.Zwrot == false ? so7 : -so7)).dan3(Convert.ToDouble(p.Zwrot == false ? so8 : -so8)).zakl_nepodl_dph(Convert.ToDouble(p.Zwrot == false ? so1 : -so1)).rezim(0).pkcs12(dirprog + System.IO.Path.DirectorySeparatorChar + plikeet).pkcs12password(hasloeet).dumpDataPath(dirprog).build();


            // BKP and PKP are obtained before sending, so they are available for printing even if
            // the server call below fails.
            var bkp = eet.formatBkp();
            if (bkp == null) throw new ApplicationException("BKP is null");
            var pkp = eet.formatPkp();
            if (pkp == null) throw new ApplicationException("PKP is null");

            // The SOAP text is built once, then both logged and sent.
            var request = eet.generateSoapRequest();
            if (request == null) throw new ApplicationException("SOAP request is null");


            string fik = "";

            try
            {
                // The non-production server is used unless prod was set from the settings file.
                string serwer = "https://pg.eet.cz:443/eet/services/EETServiceSOAP/v3";
                if (prod == true) serwer = "https://prod.eet.cz:443/eet/services/EETServiceSOAP/v3";

                // Request and response are appended to eet.log in the program folder, each stamped
                // with the current time.
                System.IO.File.AppendAllText(dirprog + System.IO.Path.DirectorySeparatorChar + "eet.log", DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") +
                "\ndata_dokumentu=" + datadok.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") + "\nserwer=" + serwer + "\n" +
                "REQUEST:\n" + request + "\n\n");

                var response = eet.sendRequest(request, serwer);

                System.IO.File.AppendAllText(dirprog + System.IO.Path.DirectorySeparatorChar + "eet.log", DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") +
                    "\nRESPONSE:\n" + response + "\n\n");

                    if (response == null) throw new ApplicationException("response is null");
                    // When the response has no fik marker, NrParagonu is left empty and the
                    // receipt prints BKP and PKP instead of FIK.
                    if (response.IndexOf("Potvrzeni fik=") < 0)
                {
                    p.NrParagonu = "";
                }
                else
                {
                    // Skips the 14-character marker plus one more character, then takes 39
                    // characters. A response that ends sooner throws into the catch below, which
                    // leaves the FIK empty.
                    fik = response.Substring(response.IndexOf("Potvrzeni fik=")+15, 39);
                    p.NrParagonu = fik;
                }
            }
            catch (Exception Ex)
            {
                // Any failure in sending or parsing is logged, and the receipt still prints,
                // without a FIK.
                p.NrParagonu = "";
                System.IO.File.AppendAllText(dirprog + System.IO.Path.DirectorySeparatorChar + "eet.log", DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") +
                "\nERROR:\n" + Ex.Message + "\n\n");
            }

            StringBuilder st = new StringBuilder();

            // nagłówek
            if (p.Naglowek.Trim() != "")
            {
                // The trimmed header is centred for this receipt. It is written to elrolor.header
                // only when it differs from the stored copy, so later deposit and non-fiscal
                // prints reuse it.
                st.Append(LinieCenter(p.Naglowek.Trim()));
                // zapisujemy do pliku dla pozostałych wydruków
                if (System.IO.File.Exists(dirprog + System.IO.Path.DirectorySeparatorChar + "elrolor.header"))
                {
                    string naglowek = System.IO.File.ReadAllText(dirprog + System.IO.Path.DirectorySeparatorChar + "elrolor.header");
                    if (naglowek != p.Naglowek.Trim())
                    {
                        System.IO.File.WriteAllText(dirprog + System.IO.Path.DirectorySeparatorChar + "elrolor.header", p.Naglowek.Trim());
                    }
                }
                else
                {
                    System.IO.File.WriteAllText(dirprog + System.IO.Path.DirectorySeparatorChar + "elrolor.header", p.Naglowek.Trim());
                }
            }

            st.Append("\n");
            // kreska
            st.Append(new string('-',WLinii));
            st.Append("\n");
            // These three rows are appended back to back, with no newlines between them.
            st.Append(LiniaRozsun("Provozovna:" + provozovna, "Pokladna:" + p.KasaNumer));
            st.Append(LiniaRozsun("Datum:" + datadok.ToString("dd.MM.yyyy"), "Číslo účtenky:" + p.NrDokumentuPOS));
            st.Append(LiniaRozsun("Čas:" + datadok.ToString("HH:mm:ss"), ""));


            // kreska
            st.Append("\n");
            st.Append(new string('-', WLinii));
            st.Append("\n");

            // Each item prints a name line (NazwaFormat, otherwise PLU number plus name) and then
            // a right-aligned amount line. PadLeft never truncates, so an amount line longer than
            // WLinii prints at full length.
            for (int i = 0; i < p.Rekordy.Length; i++)
            {
                if (p.Rekordy[i].NazwaFormat.Trim() != "")
                    st.Append(p.Rekordy[i].NazwaFormat.Trim());
                else
                    st.Append((p.Rekordy[i].NrPlu + " " + p.Rekordy[i].Nazwa).Trim());
                st.Append("\n");
                string stawka = p.Rekordy[i].StawkaLitera;
                if (stawka.Trim() == "")
                {
                    if (p.Rekordy[i].Stawka < 0) stawka = "ZW"; else stawka = p.Rekordy[i].Stawka.ToString("0") + "%";
                }
                decimal stawka2 = p.Rekordy[i].Stawka;
                if (stawka2 < 0) stawka2 = 0.0M;
                // Produces lines such as "2.000 * 10.50 = 21.00 Kč 21%". On refunds, quantity and
                // value are negated while the unit price stays positive.
                string linia = (p.Rekordy[i].Ilosc.ToString("0.000") + " * " + p.Rekordy[i].Cena.ToString("0.00") + " = " + p.Rekordy[i].Wartosc.ToString("0.00") + " " + Waluta + " " + stawka).PadLeft(WLinii,' ');
                if (p.Zwrot) linia = ((-p.Rekordy[i].Ilosc).ToString("0.000") + " * " + p.Rekordy[i].Cena.ToString("0.00") + " = " + (-p.Rekordy[i].Wartosc).ToString("0.00") + " " + Waluta + " " + stawka).PadLeft(WLinii, ' ');
                st.Append(linia);
                st.Append("\n");
            }

            // kreska
            st.Append(new string('-', WLinii));
            st.Append("\n");

            // DPH
            st.Append(LinieCenter("DPH"));
            st.Append("\n");

            // Column widths of 8, 14 and 10 give a 32-character left part. LiniaRozsun then places
            // the gross total at the right edge.
            string wz1 = "sazba".PadRight(8) + "častka bez DPH".PadLeft(14) + "dan-DPH".PadLeft(10);
            string wz2 = "celkem";
            st.Append(LiniaRozsun(wz1, wz2));
            st.Append("\n");

            // ponownie dla stawek - wydruk podsumowania stawek
            foreach (string key in listastawek.Keys)
            {
                decimal stawka = listastawek[key];
                decimal wartosc = listawartositawek[key];
                // Uses the same per-label rounding as the EET sums, so the printed net and VAT
                // match what was reported.
                decimal wartoscnetto = Math.Round(wartosc * (100M / (100M + stawka)), 2, MidpointRounding.AwayFromZero); 
                decimal wartoscvat = wartosc - wartoscnetto;
                if (p.Zwrot == false)
                {
                    // Labels that already contain '%' print only the rate. Letter or "ZW" labels
                    // print the label plus the rate, for example "ZW 0%". Labels longer than 8
                    // characters push the columns right, because PadRight never cuts.
                    if (key.Contains("%"))
                        wz1 = (listastawek[key].ToString("0") + "%").PadRight(8) + wartoscnetto.ToString("0.00").PadLeft(14) + wartoscvat.ToString("0.00").PadLeft(10);
                    else
                        wz1 = (key + " " + listastawek[key].ToString("0") + "%").PadRight(8) + wartoscnetto.ToString("0.00").PadLeft(14) + wartoscvat.ToString("0.00").PadLeft(10);
                    wz2 = wartosc.ToString("0.00");
                }
                else
                {
                    if (key.Contains("%"))
                        wz1 = (listastawek[key].ToString("0") + "%").PadRight(8) + (-wartoscnetto).ToString("0.00").PadLeft(14) + (-wartoscvat).ToString("0.00").PadLeft(10);
                    else
                        wz1 = (key + " " + listastawek[key].ToString("0") + "%").PadRight(8) + (-wartoscnetto).ToString("0.00").PadLeft(14) + (-wartoscvat).ToString("0.00").PadLeft(10);
                    wz2 = (-wartosc).ToString("0.00");
                }
                st.Append(LiniaRozsun(wz1, wz2));
                st.Append("\n");
            }

            // kreska
            st.Append(new string('-', WLinii));
            st.Append("\n");
            st.Append("\n");

            // suma
            if (p.Zwrot==false)            
                st.Append(LinieCenter("Celková částka: " + p.Suma.ToString("0.00") + " " + Waluta));
            else
                st.Append(LinieCenter("Celková částka: " + (-p.Suma).ToString("0.00") + " " + Waluta));
                st.Append("\n");
            st.Append("\n");

            // kreska
            st.Append(new string('-', WLinii));
            st.Append("\n");

            // płatności
            for (int i = 0; i < p.Platnosci.Length; i++)
            {
                // Maps payment form codes to printed names: "dc" and "cc" to Karta, "vc" to
                // Dluhopis, "vs" and "vr" to Poukaz, "ot" to Ostatní, and any other code to
                // Hotovost. The payment's own name is appended unless it equals that form's
                // default name, compared case-insensitively.
                string nazwaformapl = "Hotovost";
                if (p.Platnosci[i].Forma == "dc")
                {
                    nazwaformapl = "Karta";
                    if (p.Platnosci[i].Nazwa.ToLower() != "karta") nazwaformapl = nazwaformapl + " " + p.Platnosci[i].Nazwa;
                }
                if (p.Platnosci[i].Forma == "cc")
                {
                    nazwaformapl = "Karta";
                    if (p.Platnosci[i].Nazwa.ToLower() != "karta") nazwaformapl = nazwaformapl + " " + p.Platnosci[i].Nazwa;
                }
                if (p.Platnosci[i].Forma == "vc")
                {
                    nazwaformapl = "Dluhopis";
                    if (p.Platnosci[i].Nazwa.ToLower() != "bon") nazwaformapl = nazwaformapl + " " + p.Platnosci[i].Nazwa;
                }
                if (p.Platnosci[i].Forma == "vs")
                {
                    nazwaformapl = "Poukaz";
                    if (p.Platnosci[i].Nazwa.ToLower() != "voucher") nazwaformapl = nazwaformapl + " " + p.Platnosci[i].Nazwa;
                }
                if (p.Platnosci[i].Forma == "vr")
                {
                    nazwaformapl = "Poukaz";
                    if (p.Platnosci[i].Nazwa.ToLower() != "voucher") nazwaformapl = nazwaformapl + " " + p.Platnosci[i].Nazwa;
                }
                if (p.Platnosci[i].Forma == "ot")
                {
                    nazwaformapl = "Ostatní";
                    if (p.Platnosci[i].Nazwa.ToLower() != "inna" && p.Platnosci[i].Nazwa.ToLower() != "inne") nazwaformapl = nazwaformapl + " " + p.Platnosci[i].Nazwa;
                }

                // On refunds each payment amount is negated, matching the negated total.
                if (p.Zwrot == false)
                    st.Append(LiniaRozsun(nazwaformapl, p.Platnosci[i].Wartosc.ToString("0.00")));
                else
                    st.Append(LiniaRozsun(nazwaformapl, (-p.Platnosci[i].Wartosc).ToString("0.00")));
                    st.Append("\n");
            }

            // kreska
            st.Append(new string('-', WLinii));
            st.Append("\n");

            // tryb pracy
            st.Append("Režim tržby: běžný");
            st.Append("\n");

            // Without a confirmed FIK the receipt carries BKP and PKP. With one it carries FIK and
            // BKP.
            if (fik == "")
            {
                // brak potwierdzonego FIK
                st.Append(LinieCenter("BKP"));
                st.Append("\n");
                st.Append(LinieCenter(bkp));
                st.Append("\n\n");
                st.Append(LinieCenter("PKP"));
                st.Append("\n");
                st.Append(LinieCenter(pkp));
                st.Append("\n\n");
            }
            else
            {
                // potwierdzony FIK
                st.Append(LinieCenter("FIK"));
                st.Append("\n");
                st.Append(LinieCenter(fik));
                st.Append("\n\n");
                st.Append(LinieCenter("BKP"));
                st.Append("\n");
                st.Append(LinieCenter(bkp));
                st.Append("\n\n");
            }

            // Opis, if not blank, closes the receipt as a centred text.
            if (p.Opis.Trim() != "")
            {
                st.Append(LinieCenter(p.Opis.Trim()));
                st.Append("\n\n");
            }

            // zapisujemy wydruk do logu
            System.IO.File.AppendAllText(dirprog + System.IO.Path.DirectorySeparatorChar + "eet.log", 
                DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") + "\nPRINT:\n" +
                st.ToString() + "\n\n");

            // na paragonie kod kreskowy z numerem dokumentu
            p.Status = ZapiszDoPortu(st.ToString(), Odcinacz:true, KodKreskowy: p.NrDokumentu);
            // The port is closed whatever status the write reported.
            ZamknijPort();
        }

        /// <summary>
        /// Empty: it neither opens the port nor sets p.Status.
        /// </summary>
        public override void DrukujParagonJakoSkupWaluty(WydrukiFiskalne.Paragon p)
        {
        }

        /// <summary>
        /// Empty: it neither opens the port nor sets p.Status.
        /// </summary>
        public override void DrukujParagonJakoWplateWyplate(WydrukiFiskalne.Paragon p, int CzyWplata)
        {
        }

        /// <summary>
        /// Empty: it neither opens the port nor sets p.Status.
        /// </summary>
        public override void DrukujParagonJakoBilet(WydrukiFiskalne.Paragon p, int BezOdstepu = 1)
        {
        }

        /// <summary>
        /// CzyWplata equal to 1 prints a deposit, and any other value prints a withdrawal. The
        /// header is the one last stored by DrukujParagon, or a placeholder when none is stored.
        /// </summary>
        public override void DrukujWplateWyplate(WydrukiFiskalne.WplataWyplata w, int CzyWplata)
        {
            if (!OtworzPort()) return;

            // nagłówek w pliku Elrolor.header

            string dirprog = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            string naglowek = "\n(pusty nagłówek)\n";
            if (System.IO.File.Exists(dirprog + System.IO.Path.DirectorySeparatorChar + "elrolor.header"))
            {
                // The stored header is the raw trimmed text, so here it prints uncentred.
                naglowek = System.IO.File.ReadAllText(dirprog+System.IO.Path.DirectorySeparatorChar + "elrolor.header");
            }

            System.DateTime teraz = DateTime.Now;

            StringBuilder st = new StringBuilder();
            
            // nagłówek
            st.Append(naglowek);
            st.Append("\n");
            // kreska
            st.Append(new string('-', WLinii));
            st.Append("\n");
            st.Append(LiniaRozsun("Datum:" + teraz.ToString("dd.MM.yyyy"),""));
            st.Append(LiniaRozsun("Čas:" + teraz.ToString("HH:mm:ss"), ""));

            // kreska
            st.Append("\n");
            st.Append(new string('-', WLinii));
            st.Append("\n");
            if (CzyWplata==1)
                st.Append("Vklad:\n");
            else
                st.Append("Výplata:\n");
            // The empty left text puts the amount at the right edge. Kwota uses its default string
            // conversion rather than the two-decimal format used on receipts.
            st.Append(LiniaRozsun("", w.Kwota + " " + Waluta));

            // kreska
            st.Append(new string('-', WLinii));
            st.Append("\n");
            
            w.Status = ZapiszDoPortu(st.ToString(), Odcinacz: true);
            ZamknijPort();
        }

        /// <summary>
        /// The report methods below only set Status to "0 OK". Nothing is sent to the printer.
        /// </summary>
        public override void DrukujRaportDobowy(WydrukiFiskalne.RaportDobowy r)
        {
            r.Status = "0 OK";
        }

        public override void DrukujRaportOkresowy(WydrukiFiskalne.RaportOkresowy o)
        {
            o.Status = "0 OK";
        }

        public override void DrukujRaportZmianowy(WydrukiFiskalne.RaportZmianowy z)
        {
            z.Status = "0 OK";
        }

        /// <summary>
        /// Like the reports, it only sets Status to "0 OK" without printing.
        /// </summary>
        public override void DrukujPotwierdzenieKarty(WydrukiFiskalne.Karta k)
        {
            k.Status = "0 OK";
        }

        public override void DrukujRaportKart(WydrukiFiskalne.Karty k)
        {
            k.Status = "0 OK";
        }

        public override void DrukujInwentaryzacje(WydrukiFiskalne.Inwentaryzacja i)
        {
            i.Status = "0 OK";
        }

        /// <summary>
        /// The layout is always WLinii wide, whatever SzerokoscAuto and Wydruk80mm hold. Naglowek
        /// and Tresc of w are centred line by line under the stored header.
        /// </summary>
        public override void DrukujWydrukNiefiskalny(WydrukiFiskalne.Superformatka w, bool SzerokoscAuto = true, bool Wydruk80mm = false)
        {
            if (!OtworzPort()) return;

            // nagłówek w pliku Elrolor.header

            string dirprog = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
            string naglowek = "\n(pusty nagłówek)\n";
            if (System.IO.File.Exists(dirprog + System.IO.Path.DirectorySeparatorChar + "elrolor.header"))
            {
                naglowek = System.IO.File.ReadAllText(dirprog + System.IO.Path.DirectorySeparatorChar + "elrolor.header");
            }

            System.DateTime teraz = DateTime.Now;

            StringBuilder st = new StringBuilder();

            // nagłówek
            st.Append(naglowek);
            st.Append("\n");
            // kreska
            st.Append(new string('-', WLinii));
            st.Append("\n");
            st.Append(LiniaRozsun("Datum:" + teraz.ToString("dd.MM.yyyy"), ""));
            st.Append(LiniaRozsun("Čas:" + teraz.ToString("HH:mm:ss"), ""));

            // kreska
            st.Append("\n");
            st.Append(new string('-', WLinii));
            st.Append("\n");
            st.Append(LinieCenter(w.Naglowek));

            // kreska
            st.Append("\n");
            st.Append(new string('-', WLinii));
            st.Append("\n");
            st.Append(LinieCenter(w.Tresc));
            st.Append("\n");

            // kreska
            st.Append(new string('-', WLinii));
            st.Append("\n");

            w.Status = ZapiszDoPortu(st.ToString(), Odcinacz: true);
            ZamknijPort();

        }

        /// <summary>
        /// Opens the drawer without printing or cutting. The second 5-byte sequence repeats the
        /// first with only its third byte changed.
        /// </summary>
        public override void WysunSzuflade(WydrukiFiskalne.Szuflada s)
        {
            if (!OtworzPort()) return;
            // ESC p 0 20 100
            byte[] wysuwIOdciecie = new byte[10];
            wysuwIOdciecie[0] = 27;
            wysuwIOdciecie[1] = 112;
            wysuwIOdciecie[2] = 48;
            wysuwIOdciecie[3] = 20;
            wysuwIOdciecie[4] = 100;
            wysuwIOdciecie[5] = 27;
            wysuwIOdciecie[6] = 112;
            wysuwIOdciecie[7] = 49;
            wysuwIOdciecie[8] = 20;
            wysuwIOdciecie[9] = 100;

            s.Status = ZapiszDoPortu(wysuwIOdciecie);
            ZamknijPort();
        }

        /// <summary>
        /// Left empty, like every member from here to the end of the class. The string-returning
        /// ones give an empty string.
        /// </summary>
        public override void TestDrukarki(WydrukiFiskalne.Test t)
        {
        }

        public override void Wyswietlacz(WydrukiFiskalne.Wyswietlacz w)
        {
        }

        public override void Wysuw(WydrukiFiskalne.Wysuw w)
        {
        }

        public override void WypelnijInfo(WydrukiFiskalne.Info i)
        {
        }

        public override void WypelnijUlgi(WydrukiFiskalne.Ulgi u)
        {
        }

        public override string CzytajSerial()
        {
            return "";
        }

        public override void Obcinacz(int o)
        {
        }

        public override string PobierzStatus()
        {
            return "";
        }

        public override string EJ_Start()
        {
            return "";
        }

        public override string EJ_Przekaz(int dlg_in, byte[] bufor_in, ref int dlg_out, ref byte[] buf_out)
        {
            return "";
        }

        public override string EJ_Stop()
        {
            return "";
        }
    }
}
