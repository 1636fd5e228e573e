/*
 * Drives a Posnet fiscal printer for several device jobs: it prints a stock-taking form, syncs
 * statutory ticket reductions, reads device data and can set the cutter, read the serial or poll
 * the printer state. Most public methods open the link with PosnetStart and close it with
 * PosnetStop. Work goes through the shared hRequest handle, either via the
 * PosnetCreateRequest/PosnetRequestParam/PosnetPostRequestWithStatus helpers or via raw POS_*
 * calls with ANSI strings from Marshal. Result codes go back as text such as "0 OK" in the Status
 * of the object passed in, and on failure PobierzStatus() supplies the device status.
 */
using System;
using WydrukiFiskalne;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Builds form 42 in a fixed order: formstart, a heading line, optional name, number and
        /// date lines, description lines, Komisja lines, one line per Spis item, a total and
        /// formend, with a formcmd cm=0 between blocks. Every step checks
        /// PosnetPostRequestWithStatus. On a nonzero result it copies PobierzStatus() to i.Status
        /// and calls PosnetStopFormatka("42") before returning. Only the formend failure calls
        /// PosnetStop instead.
        /// </summary>
        public override void DrukujInwentaryzacje(Inwentaryzacja i)
        {
            // When the link cannot be opened the method returns at once and leaves i.Status as it
            // was, so callers must not read a stale Status as a result.
            if (!PosnetStart())
                return;
            // Every request in this method carries fn=42, so the start, lines, commands and end
            // all address the same form.
            PosnetCreateRequest("formstart");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fh", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }

            // The first line is field 0 and holds fixed text. It is printed for every call,
            // whatever the Inwentaryzacja contains.
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fl", "0");
            PosnetRequestParam("s1", "inwentaryzacji");
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }

            // The same formcmd cm=0 request is sent after each group of lines. Keep it between
            // blocks when adding or moving lines so the grouping stays the same.
            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }


            // Nazwa is optional: a null or empty value skips field 11 entirely.
            if (!string.IsNullOrEmpty(i.Nazwa))
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "11");
                PosnetRequestParam("s1", i.Nazwa);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    i.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }
            }

            // Numer is only tested for length, so it must be non-null; an empty string skips field
            // 12.
            if (i.Numer.Length > 0)
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "12");
                PosnetRequestParam("s1", i.Numer);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    i.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

            }

            // Both strings need at least 6 characters, or the whole field 9 line is skipped, e.g.
            // a 5-character Godzina drops the date as well. The two values travel in a single s1
            // value separated by a newline.
            if ((i.Data.Length >= 6) && (i.Godzina.Length >= 6))
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "9");
                PosnetRequestParam("s1", (i.Data + "\n" + i.Godzina));
                if (PosnetPostRequestWithStatus() != 0)
                {
                    i.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }
            }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }

            // Opis must be a non-null array with non-null entries. Empty entries are skipped, so
            // an array of three with one empty string prints two field 10 lines.
            for (int n = 0; n < i.Opis.Length; n++)
            {
                if (i.Opis[n].Length > 0)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "10");
                    PosnetRequestParam("s1", i.Opis[n]);
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        i.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }
            }
            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }

            // Komisja follows the same rule as Opis, but each non-empty entry goes to field 56.
            for (int n = 0; n < i.Komisja.Length; n++)
            {
                if (i.Komisja[n].Length > 0)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "56");
                    PosnetRequestParam("s1", i.Komisja[n]);
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        i.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }
            }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }


            // suma only counts items whose line was accepted, because the addition comes after the
            // status check. It feeds the total line.
            decimal suma = 0;
            for (int n = 0; n < i.Spis.Length; n++)
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "14");
                // The quantity gets at most three decimals and no trailing zeros, and any comma
                // becomes a dot whatever the culture. For example, 2.50 gives "2.5" and 3 gives
                // "3".
                string s = i.Spis[n].Ilosc.ToString("0.###").Replace(',', '.');
                // Kod, a space and Nazwa are padded with 48 spaces, so the Substring below always
                // has enough characters for any quantity text shorter than 36.
                string s1 = i.Spis[n].Kod + " " + i.Spis[n].Nazwa + "                                                ";
                // This cuts the text to 36 - len(s) - 1 characters and appends a space and the
                // quantity, which right-aligns it in a 36-character line. Example: Kod "A1", Nazwa
                // "Mleko", s "2.5" gives 32 characters ("A1 Mleko" plus 24 spaces), then " 2.5",
                // 36 in total. Longer names are truncated.
                s1 = s1.Substring(0, 36 - s.Length - 1) + " " + s;
                PosnetRequestParam("s1", s1);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    i.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }
                suma += i.Spis[n].Ilosc;
            }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fl", "27");
            // This total uses the same "0.###" format but has no comma-to-dot replacement, so its
            // decimal separator follows the current culture, unlike the item lines.
            PosnetRequestParam("s1", ("razem: " + suma.ToString("0.###")));
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }


            // Closes form 42. A failure here calls PosnetStop rather than PosnetStopFormatka,
            // because the form end itself is the step that failed.
            PosnetCreateRequest("formend");
            PosnetRequestParam("fn", "42");
            if (PosnetPostRequestWithStatus() != 0)
            {
                i.Status = PobierzStatus();
                PosnetStop();
                return;
            }

            // Reached only when every request above returned 0.
            i.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// First makes sure reduction group 1 exists with name "ustawowe" and description "Ulgi
        /// ustawowe", then reconciles each UlgiUstawowe entry with the device by its Numer. Each
        /// item is read first and written only when it is missing or differs, so repeating the call
        /// with unchanged data sends only reads. Any failed write sets u.Status from
        /// PobierzStatus(), closes the link and stops; entries after it are not processed.
        /// </summary>
        public override void WypelnijUlgi(Ulgi u)
        {
            if (!PosnetStart())
                return;

            // ulga ustawowa

            PosnetCreateRequest("ticketreductiongroupread");
            PosnetRequestParam("id", "1");
            // Any nonzero result of the read counts as "group missing" and leads to a write
            // attempt, whatever the actual cause.
            if (PosnetPostRequestWithStatus() != 0)
            {
                // brak grupy ulgi ustawowej -> tworzymy

                PosnetCreateRequest("ticketreductiongroupwrite");
                PosnetRequestParam("id", "1");
                PosnetRequestParam("na", "ustawowe");
                PosnetRequestParam("de", "Ulgi ustawowe");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    u.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }

            }
            else
            {
                // grupa ulg istnieje -> sprawdzamy jej parametry czy sie zgadzaja

                string na;
                // The space-filled string is copied to unmanaged memory to serve as the output
                // buffer, and its length matches the 40 passed to POS_GetResponseValue. Trim
                // strips the padding before the comparison.
                string nav = new string(' ', 40);
                IntPtr navp = Marshal.StringToHGlobalAnsi(nav);

                IntPtr namep = Marshal.StringToHGlobalAnsi("na");
                // Reads the "na" field of the response held in this.hRequest, i.e. the group read
                // that just succeeded.
                POS_GetResponseValue(this.hRequest, namep, navp, 40);
                na = Marshal.PtrToStringAnsi(navp).Trim();

                string de;
                // The description buffer holds 20 characters, enough for the 13-character "Ulgi
                // ustawowe" compared below.
                string dev = new string(' ', 20);
                IntPtr devp = Marshal.StringToHGlobalAnsi(dev);

                namep = Marshal.StringToHGlobalAnsi("de");
                POS_GetResponseValue(this.hRequest, namep, devp, 20);
                de = Marshal.PtrToStringAnsi(devp).Trim();

                // If either field differs, both are rewritten together with the same values used
                // when creating the group.
                if ((na != "ustawowe") || (de != "Ulgi ustawowe"))
                {
                    PosnetCreateRequest("ticketreductiongroupwrite");
                    PosnetRequestParam("id", "1");
                    PosnetRequestParam("na", "ustawowe");
                    PosnetRequestParam("de", "Ulgi ustawowe");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        u.Status = PobierzStatus();
                        PosnetStop();
                        return;
                    }
                }
            }

            for (int n = 0; n < u.UlgiUstawowe.Length; n++)
            {
                // max opisu 40 znakow
                string ulga_nazwa = u.UlgiUstawowe[n].Opis;
                // Names are cut to 40 characters. The comparison below uses this cut value, so an
                // Opis longer than 40 matches a stored name equal to its first 40 characters.
                if (ulga_nazwa.Length > 40)
                    ulga_nazwa = ulga_nazwa.Substring(0, 40);

                // procent ulgi * 100
                string ulga_procent = (u.UlgiUstawowe[n].Procent * 100).ToString("0");

                PosnetCreateRequest("ticketreductionread");
                // The entry's Numer is used as the reduction id both for the read and for any
                // write below.
                PosnetRequestParam("id", u.UlgiUstawowe[n].Numer.ToString());
                if (PosnetPostRequestWithStatus() != 0)
                {
                    // brak ulgi o danym numerze -> tworzymy

                    PosnetCreateRequest("ticketreductionwrite");
                    PosnetRequestParam("id", u.UlgiUstawowe[n].Numer.ToString());
                    PosnetRequestParam("na", ulga_nazwa);
                    PosnetRequestParam("am", ulga_procent);
                    // gi carries "1", the same id as the group set up above, in both the create
                    // and the update write.
                    PosnetRequestParam("gi", "1");

                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        u.Status = PobierzStatus();
                        PosnetStop();
                        return;
                    }
                }
                else
                {
                    // ulga o danym numerze istnieje -> sprawdzamy jej parametry czy sie zgadzaja

                    string na;
                    // The name buffer is 50 characters, larger than the 40-character cap put on
                    // names before writing.
                    string nav = new string(' ', 50);
                    IntPtr navp = Marshal.StringToHGlobalAnsi(nav);

                    IntPtr namep = Marshal.StringToHGlobalAnsi("na");
                    POS_GetResponseValue(this.hRequest, namep, navp, 50);
                    na = Marshal.PtrToStringAnsi(navp).Trim();

                    string amt;
                    string amtv = new string(' ', 30);
                    IntPtr amtvp = Marshal.StringToHGlobalAnsi(amtv);

                    namep = Marshal.StringToHGlobalAnsi("am");
                    POS_GetResponseValue(this.hRequest, namep, amtvp, 30);
                    // The trimmed "am" text is compared character for character with ulga_procent,
                    // so any formatting difference on the device side causes a rewrite.
                    amt = Marshal.PtrToStringAnsi(amtvp).Trim();

                    // A change in either name or percentage rewrites the whole entry with the id,
                    // name, percentage and group.
                    if ((na != ulga_nazwa) || (amt != ulga_procent))
                    {
                        PosnetCreateRequest("ticketreductionwrite");
                        PosnetRequestParam("id", u.UlgiUstawowe[n].Numer.ToString());
                        PosnetRequestParam("na", ulga_nazwa);
                        PosnetRequestParam("am", ulga_procent);
                        PosnetRequestParam("gi", "1");

                        if (PosnetPostRequestWithStatus() != 0)
                        {
                            u.Status = PobierzStatus();
                            PosnetStop();
                            return;
                        }
                    }
                }
            }

            // Set only after the group and every entry were checked or written without error.
            u.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Collects serial, model, version, fiscalisation data, VAT rates A–G and receipt totals
        /// into i.KluczeIWartosci. Results are stored only at the end, so a failed request returns
        /// with nothing filled and the device status.
        /// </summary>
        public override void WypelnijInfo(Info i)
        {
            IntPtr namep;

            if (!PosnetStart())
                return;

            // Each value gets a space-filled string copied to unmanaged memory as its output
            // buffer. The buffer length matches the size passed to POS_GetResponseValue for that
            // value.
            string SerialN = new string(' ', 20);
            IntPtr SerialNv = Marshal.StringToHGlobalAnsi(SerialN);

            namep = Marshal.StringToHGlobalAnsi("scnt");
            // hRequest is reassigned for each query, so every value has to be read before the next
            // POS_CreateRequest replaces the handle.
            hRequest = POS_CreateRequest(hLocalDevice, namep);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            // Every query is spooled and waited on with the value 5000 before its status is
            // checked. A failed scnt, sid, vatget or stot query ends the method with i.Status set.
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            { i.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }

            namep = Marshal.StringToHGlobalAnsi("nu");
            POS_GetResponseValue(hRequest, namep, SerialNv, 20);

            // The serial is kept raw here; its spaces are removed when it is stored at the end.
            SerialN = Marshal.PtrToStringAnsi(SerialNv);


            string Wersja = new string(' ', 30);
            IntPtr WersjaV = Marshal.StringToHGlobalAnsi(Wersja);

            string TypDrukarki = new string(' ', 30);
            IntPtr TypDrukarkiV = Marshal.StringToHGlobalAnsi(TypDrukarki);


            // One sid response supplies two values: the model name "nm" and the version "vr".
            namep = Marshal.StringToHGlobalAnsi("sid");
            hRequest = POS_CreateRequest(hLocalDevice, namep);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            { i.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }

            namep = Marshal.StringToHGlobalAnsi("nm");
            POS_GetResponseValue(hRequest, namep, TypDrukarkiV, 30);

            TypDrukarki = Marshal.PtrToStringAnsi(TypDrukarkiV);


            namep = Marshal.StringToHGlobalAnsi("vr");
            POS_GetResponseValue(hRequest, namep, WersjaV, 30);

            Wersja = Marshal.PtrToStringAnsi(WersjaV);


            string FiskalizacjaData = new string(' ', 30);
            IntPtr FiskalizacjaDataV = Marshal.StringToHGlobalAnsi(FiskalizacjaData);

            string FiskalizacjaNIP = new string(' ', 30);
            IntPtr FiskalizacjaNIPV = Marshal.StringToHGlobalAnsi(FiskalizacjaNIP);


            namep = Marshal.StringToHGlobalAnsi("fmrecfisc");
            hRequest = POS_CreateRequest(hLocalDevice, namep);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // Unlike the other queries, a failed fmrecfisc is not fatal. Date and NIP become empty
            // strings and the method goes on.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                FiskalizacjaData = "";
                FiskalizacjaNIP = "";
            }
            else
            {
                namep = Marshal.StringToHGlobalAnsi("da");
                POS_GetResponseValue(hRequest, namep, FiskalizacjaDataV, 30);

                FiskalizacjaData = Marshal.PtrToStringAnsi(FiskalizacjaDataV).Trim();


                namep = Marshal.StringToHGlobalAnsi("ni");
                POS_GetResponseValue(hRequest, namep, FiskalizacjaNIPV, 30);

                FiskalizacjaNIP = Marshal.PtrToStringAnsi(FiskalizacjaNIPV).Trim();
            }

            string StawkaA = new string(' ', 10);
            IntPtr StawkaAV = Marshal.StringToHGlobalAnsi(StawkaA);

            string StawkaB = new string(' ', 10);
            IntPtr StawkaBV = Marshal.StringToHGlobalAnsi(StawkaB);

            string StawkaC = new string(' ', 10);
            IntPtr StawkaCV = Marshal.StringToHGlobalAnsi(StawkaC);

            string StawkaD = new string(' ', 10);
            IntPtr StawkaDV = Marshal.StringToHGlobalAnsi(StawkaD);

            string StawkaE = new string(' ', 10);
            IntPtr StawkaEV = Marshal.StringToHGlobalAnsi(StawkaE);

            string StawkaF = new string(' ', 10);
            IntPtr StawkaFV = Marshal.StringToHGlobalAnsi(StawkaF);

            string StawkaG = new string(' ', 10);
            IntPtr StawkaGV = Marshal.StringToHGlobalAnsi(StawkaG);


            namep = Marshal.StringToHGlobalAnsi("vatget");
            hRequest = POS_CreateRequest(hLocalDevice, namep);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            { i.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }

            namep = Marshal.StringToHGlobalAnsi("va");
            POS_GetResponseValue(hRequest, namep, StawkaAV, 10);

            StawkaA = Marshal.PtrToStringAnsi(StawkaAV);
            // Each VAT rate is mapped the same way: a reply of 101 becomes an empty string, 100
            // becomes "ZW", and anything else keeps its text with commas changed to dots, e.g.
            // "23,00" becomes "23.00". Convert.ToDecimal parses with the current culture and is
            // outside any try, so an unparseable rate throws out of the method.
            if (Convert.ToDecimal(StawkaA) == (decimal)101) StawkaA = "";
            else if (Convert.ToDecimal(StawkaA) == (decimal)100) StawkaA = "ZW";
            else StawkaA = StawkaA.Replace(',', '.');

            namep = Marshal.StringToHGlobalAnsi("vb");
            POS_GetResponseValue(hRequest, namep, StawkaBV, 10);

            StawkaB = Marshal.PtrToStringAnsi(StawkaBV);
            if (Convert.ToDecimal(StawkaB) == (decimal)101) StawkaB = "";
            else if (Convert.ToDecimal(StawkaB) == (decimal)100) StawkaB = "ZW";
            else StawkaB = StawkaB.Replace(',', '.');

            namep = Marshal.StringToHGlobalAnsi("vc");
            POS_GetResponseValue(hRequest, namep, StawkaCV, 10);

            StawkaC = Marshal.PtrToStringAnsi(StawkaCV);
            if (Convert.ToDecimal(StawkaC) == (decimal)101) StawkaC = "";
            else if (Convert.ToDecimal(StawkaC) == (decimal)100) StawkaC = "ZW";
            else StawkaC = StawkaC.Replace(',', '.');

            namep = Marshal.StringToHGlobalAnsi("vd");
            POS_GetResponseValue(hRequest, namep, StawkaDV, 10);

            StawkaD = Marshal.PtrToStringAnsi(StawkaDV);
            if (Convert.ToDecimal(StawkaD) == (decimal)101) StawkaD = "";
            else if (Convert.ToDecimal(StawkaD) == (decimal)100) StawkaD = "ZW";
            else StawkaD = StawkaD.Replace(',', '.');

            namep = Marshal.StringToHGlobalAnsi("ve");
            POS_GetResponseValue(hRequest, namep, StawkaEV, 10);

            StawkaE = Marshal.PtrToStringAnsi(StawkaEV);
            if (Convert.ToDecimal(StawkaE) == (decimal)101) StawkaE = "";
            else if (Convert.ToDecimal(StawkaE) == (decimal)100) StawkaE = "ZW";
            else StawkaE = StawkaE.Replace(',', '.');

            namep = Marshal.StringToHGlobalAnsi("vf");
            POS_GetResponseValue(hRequest, namep, StawkaFV, 10);

            StawkaF = Marshal.PtrToStringAnsi(StawkaFV);
            if (Convert.ToDecimal(StawkaF) == (decimal)101) StawkaF = "";
            else if (Convert.ToDecimal(StawkaF) == (decimal)100) StawkaF = "ZW";
            else StawkaF = StawkaF.Replace(',', '.');

            namep = Marshal.StringToHGlobalAnsi("vg");
            POS_GetResponseValue(hRequest, namep, StawkaGV, 10);

            StawkaG = Marshal.PtrToStringAnsi(StawkaGV);
            if (Convert.ToDecimal(StawkaG) == (decimal)101) StawkaG = "";
            else if (Convert.ToDecimal(StawkaG) == (decimal)100) StawkaG = "ZW";
            else StawkaG = StawkaG.Replace(',', '.');

            // The vatget handle is released only after all seven rates have been read from it.
            POS_DestroyRequest(hRequest);


            string totalParagA = new string(' ', 20);
            IntPtr totalParagAV = Marshal.StringToHGlobalAnsi(totalParagA);

            string totalParagB = new string(' ', 20);
            IntPtr totalParagBV = Marshal.StringToHGlobalAnsi(totalParagB);

            string totalParagC = new string(' ', 20);
            IntPtr totalParagCV = Marshal.StringToHGlobalAnsi(totalParagC);

            string totalParagD = new string(' ', 20);
            IntPtr totalParagDV = Marshal.StringToHGlobalAnsi(totalParagD);

            string totalParagE = new string(' ', 20);
            IntPtr totalParagEV = Marshal.StringToHGlobalAnsi(totalParagE);

            string totalParagF = new string(' ', 20);
            IntPtr totalParagFV = Marshal.StringToHGlobalAnsi(totalParagF);

            string totalParagG = new string(' ', 20);
            IntPtr totalParagGV = Marshal.StringToHGlobalAnsi(totalParagG);

            string totalParagLicznik = new string(' ', 20);
            IntPtr totalParagLicznikV = Marshal.StringToHGlobalAnsi(totalParagLicznik);

            string totalParagAnulowane = new string(' ', 20);
            IntPtr totalParagAnulowaneV = Marshal.StringToHGlobalAnsi(totalParagAnulowane);

            string totalParagAnulowaneLicznik = new string(' ', 20);
            IntPtr totalParagAnulowaneLicznikV = Marshal.StringToHGlobalAnsi(totalParagAnulowaneLicznik);

            namep = Marshal.StringToHGlobalAnsi("stot");
            hRequest = POS_CreateRequest(hLocalDevice, namep);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            { i.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }

            namep = Marshal.StringToHGlobalAnsi("pa");
            POS_GetResponseValue(hRequest, namep, totalParagAV, 20);

            totalParagA = Marshal.PtrToStringAnsi(totalParagAV);
            // The integer reply is split into whole units and hundredths, e.g. "12345" gives 123
            // and 45, so "123.45", and "5" gives "0.05". Text that Convert.ToInt32 cannot parse or
            // that exceeds Int32 is replaced with "0.00". The same conversion is repeated for pb
            // through pg and ct.
            try { totalParagA = Convert.ToInt32(totalParagA) / 100 + "." + (Convert.ToInt32(totalParagA) % 100).ToString("00"); }
            catch { totalParagA = "0.00"; }


            namep = Marshal.StringToHGlobalAnsi("pb");
            POS_GetResponseValue(hRequest, namep, totalParagBV, 20);

            totalParagB = Marshal.PtrToStringAnsi(totalParagBV);
            try { totalParagB = Convert.ToInt32(totalParagB) / 100 + "." + (Convert.ToInt32(totalParagB) % 100).ToString("00"); }
            catch { totalParagB = "0.00"; }


            namep = Marshal.StringToHGlobalAnsi("pc");
            POS_GetResponseValue(hRequest, namep, totalParagCV, 20);

            totalParagC = Marshal.PtrToStringAnsi(totalParagCV);
            try { totalParagC = Convert.ToInt32(totalParagC) / 100 + "." + (Convert.ToInt32(totalParagC) % 100).ToString("00"); }
            catch { totalParagC = "0.00"; }


            namep = Marshal.StringToHGlobalAnsi("pd");
            POS_GetResponseValue(hRequest, namep, totalParagDV, 20);

            totalParagD = Marshal.PtrToStringAnsi(totalParagDV);
            try { totalParagD = Convert.ToInt32(totalParagD) / 100 + "." + (Convert.ToInt32(totalParagD) % 100).ToString("00"); }
            catch { totalParagD = "0.00"; }


            namep = Marshal.StringToHGlobalAnsi("pe");
            POS_GetResponseValue(hRequest, namep, totalParagEV, 20);

            totalParagE = Marshal.PtrToStringAnsi(totalParagEV);
            try { totalParagE = Convert.ToInt32(totalParagE) / 100 + "." + (Convert.ToInt32(totalParagE) % 100).ToString("00"); }
            catch { totalParagE = "0.00"; }


            namep = Marshal.StringToHGlobalAnsi("pf");
            POS_GetResponseValue(hRequest, namep, totalParagFV, 20);

            totalParagF = Marshal.PtrToStringAnsi(totalParagFV);
            try { totalParagF = Convert.ToInt32(totalParagF) / 100 + "." + (Convert.ToInt32(totalParagF) % 100).ToString("00"); }
            catch { totalParagF = "0.00"; }


            namep = Marshal.StringToHGlobalAnsi("pg");
            POS_GetResponseValue(hRequest, namep, totalParagGV, 20);

            totalParagG = Marshal.PtrToStringAnsi(totalParagGV);
            try { totalParagG = Convert.ToInt32(totalParagG) / 100 + "." + (Convert.ToInt32(totalParagG) % 100).ToString("00"); }
            catch { totalParagG = "0.00"; }


            namep = Marshal.StringToHGlobalAnsi("ct");
            POS_GetResponseValue(hRequest, namep, totalParagAnulowaneV, 20);

            totalParagAnulowane = Marshal.PtrToStringAnsi(totalParagAnulowaneV);
            try { totalParagAnulowane = Convert.ToInt32(totalParagAnulowane) / 100 + "." + (Convert.ToInt32(totalParagAnulowane) % 100).ToString("00"); }
            catch { totalParagAnulowane = "0.00"; }


            namep = Marshal.StringToHGlobalAnsi("cn");
            // The two counters "cn" and "pn" are stored as returned, untrimmed and not converted.
            // They are read with size 10 into 20-character buffers.
            POS_GetResponseValue(hRequest, namep, totalParagAnulowaneLicznikV, 10);

            totalParagAnulowaneLicznik = Marshal.PtrToStringAnsi(totalParagAnulowaneLicznikV);


            namep = Marshal.StringToHGlobalAnsi("pn");
            POS_GetResponseValue(hRequest, namep, totalParagLicznikV, 10);

            totalParagLicznik = Marshal.PtrToStringAnsi(totalParagLicznikV);

            // The stot handle is released and the link closed before any result is stored, so
            // KluczeIWartosci only changes once every fatal query has succeeded.
            POS_DestroyRequest(hRequest);

            PosnetStop();

            // Only the serial has its spaces removed. Version, model and the counters keep
            // whatever padding the buffer returned.
            i.KluczeIWartosci["nrSeryjny"] = SerialN.Replace(" ", "");
            i.KluczeIWartosci["wersja"] = Wersja;
            i.KluczeIWartosci["typ"] = TypDrukarki;

            i.KluczeIWartosci["fiskalizacjaData"] = FiskalizacjaData;
            i.KluczeIWartosci["fiskalizacjaNIP"] = FiskalizacjaNIP;

            i.KluczeIWartosci["stawkaA"] = StawkaA;
            i.KluczeIWartosci["stawkaB"] = StawkaB;
            i.KluczeIWartosci["stawkaC"] = StawkaC;
            i.KluczeIWartosci["stawkaD"] = StawkaD;
            i.KluczeIWartosci["stawkaE"] = StawkaE;
            i.KluczeIWartosci["stawkaF"] = StawkaF;
            i.KluczeIWartosci["stawkaG"] = StawkaG;

            i.KluczeIWartosci["totalParagA"] = totalParagA;
            i.KluczeIWartosci["totalParagB"] = totalParagB;
            i.KluczeIWartosci["totalParagC"] = totalParagC;
            i.KluczeIWartosci["totalParagD"] = totalParagD;
            i.KluczeIWartosci["totalParagE"] = totalParagE;
            i.KluczeIWartosci["totalParagF"] = totalParagF;
            i.KluczeIWartosci["totalParagG"] = totalParagG;

            i.KluczeIWartosci["licznikParag"] = totalParagLicznik;

            i.KluczeIWartosci["totalParagAnulowane"] = totalParagAnulowane;
            i.KluczeIWartosci["licznikParagAnulowane"] = totalParagAnulowaneLicznik;

            i.Status = "0 OK";
        }

        /// <summary>
        /// Sends cuttercfgset with ct set to o as decimal text, e.g. 1 gives "1". The request
        /// status is never read and the method returns nothing, so callers cannot tell whether the
        /// setting was accepted.
        /// </summary>
        public override void Obcinacz(int o)
        {
            IntPtr namep;

            if (!PosnetStart())
                return;

            namep = Marshal.StringToHGlobalAnsi("cuttercfgset");
            hRequest = POS_CreateRequest(hLocalDevice, namep);

            namep = Marshal.StringToHGlobalAnsi("ct");
            IntPtr valp = Marshal.StringToHGlobalAnsi(o.ToString());
            POS_PushRequestParam(hRequest, namep, valp);

            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);

            PosnetStop();
        }

        /// <summary>
        /// Uses the same scnt query and "nu" field as WypelnijInfo. It returns "" when the link or
        /// the query fails, and otherwise the serial with all spaces removed, e.g. "AB 123" gives
        /// "AB123".
        /// </summary>
        public override string CzytajSerial()
        {
            if (!PosnetStart())
                return "";

            string SerialN = new string(' ', 20);
            IntPtr SerialNv = Marshal.StringToHGlobalAnsi(SerialN);

            IntPtr namep = Marshal.StringToHGlobalAnsi("scnt");
            hRequest = POS_CreateRequest(hLocalDevice, namep);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            { POS_DestroyRequest(hRequest); PosnetStop(); return ""; }

            namep = Marshal.StringToHGlobalAnsi("nu");
            POS_GetResponseValue(hRequest, namep, SerialNv, 20);

            SerialN = Marshal.PtrToStringAnsi(SerialNv);

            PosnetStop();

            return SerialN.Replace(" ", "");
        }

        /// <summary>
        /// Has no body: nothing is sent to the device and the Wyswietlacz argument is ignored.
        /// </summary>
        public override void Wyswietlacz(Wyswietlacz w)
        {
        }

        /// <summary>
        /// Polls in two phases: "!sprn" until field pr reads "0", then "!sdev" until field ds reads
        /// "0". It does not call PosnetStart, so the caller must already hold an open link, and it
        /// uses hRequest2 so hRequest keeps its value. It returns false as soon as a query fails
        /// and true once both phases report "0". With SzybkieBledy it throws on the first nonzero
        /// state instead of waiting.
        /// </summary>
        public bool SprawdzStanDrukarki()
        {
            IntPtr namep;

            string Stan = new string(' ', 20);
            IntPtr StanOdp = Marshal.StringToHGlobalAnsi(Stan);

            do
            {
                // The request is rebuilt on every pass, since each loop iteration needs a fresh
                // reply.
                namep = Marshal.StringToHGlobalAnsi("!sprn");
                hRequest2 = POS_CreateRequest(hLocalDevice, namep);
                POS_PostRequest(hRequest2, POSNET_REQMODE_SPOOL);
                POS_WaitForRequestCompleted(hRequest2, 5000);
                if (POS_GetRequestStatus(hRequest2) != POSNET_STATUS_OK)
                    return false;

                namep = Marshal.StringToHGlobalAnsi("pr");
                POS_GetResponseValue(hRequest2, namep, StanOdp, 20);

                Stan = Marshal.PtrToStringAnsi(StanOdp);
                // In waiting mode, pr codes 1, 2, 3 and 10 write the open-mechanism message and 4
                // and 5 the paper message. Other nonzero codes write nothing but still keep the
                // loop going. WriteAllText replaces the file each time.
                if (Stan.Trim() != "0")
                {
                    if (!SzybkieBledy)
                    {
                        if ((BledyDoPliku) && (PlikWyj != ""))
                        {
                            if (Stan.Trim() == "1") File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Otwarty mechanizm!<br>Proszę poprawić.");
                            if (Stan.Trim() == "2") File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Otwarty mechanizm!<br>Proszę poprawić.");
                            if (Stan.Trim() == "3") File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Otwarty mechanizm!<br>Proszę poprawić.");
                            if (Stan.Trim() == "4") File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Brak papieru!<br>Proszę wymienić papier.");
                            if (Stan.Trim() == "5") File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Brak papieru!<br>Proszę wymienić papier.");
                            if (Stan.Trim() == "10") File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Otwarty mechanizm!<br>Proszę poprawić.");
                            // The one-second pause sits inside the file branch, so when
                            // BledyDoPliku is off or PlikWyj is empty the loop re-polls
                            // immediately.
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        // In fast mode, code 1 throws the lever message, 3 the cover message, and
                        // 4 and 5 the paper message. Every other nonzero code, including 2 and 10,
                        // falls through to the generic mechanism exception.
                        if (Stan.Trim() == "1") throw new System.Exception("Podniesiona dźwignia!");
                        if (Stan.Trim() == "3") throw new System.Exception("Podniesiona pokrywa!");
                        if (Stan.Trim() == "4") throw new System.Exception("Brak papieru!");
                        if (Stan.Trim() == "5") throw new System.Exception("Brak papieru!");
                        throw new System.Exception("Błąd mechanizmu drukarki!");
                    }
                }
            }
            while (Stan.Trim() != "0");


            // New buffers are allocated for the second phase, so the "ds" and "pe" reads do not
            // start from the pr value left in the old buffer.
            Stan = new string(' ', 20);
            StanOdp = Marshal.StringToHGlobalAnsi(Stan);

            string Stan2 = new string(' ', 20);
            IntPtr Stan2Odp = Marshal.StringToHGlobalAnsi(Stan2);

            do
            {
                namep = Marshal.StringToHGlobalAnsi("!sdev");
                hRequest2 = POS_CreateRequest(hLocalDevice, namep);
                // This phase posts in immediate mode, while every other request in this class is
                // spooled.
                POS_PostRequest(hRequest2, POSNET_REQMODE_IMMEDIATE);
                POS_WaitForRequestCompleted(hRequest2, 5000);
                if (POS_GetRequestStatus(hRequest2) != POSNET_STATUS_OK)
                    return false;

                namep = Marshal.StringToHGlobalAnsi("ds");
                POS_GetResponseValue(hRequest2, namep, StanOdp, 20);
                Stan = Marshal.PtrToStringAnsi(StanOdp);

                namep = Marshal.StringToHGlobalAnsi("pe");
                POS_GetResponseValue(hRequest2, namep, Stan2Odp, 20);

                Stan2 = Marshal.PtrToStringAnsi(Stan2Odp);
                // Any pe value other than "0" or "N" writes a near-end-of-paper note but does not
                // stop the loop. A ds message written later in the same pass replaces it, because
                // WriteAllText overwrites the file.
                if ((Stan2.Trim() != "0") && (Stan2.Trim() != "N") && (!SzybkieBledy) && (BledyDoPliku) && (PlikWyj != ""))
                    File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Zbliża się koniec papieru...");

                if (Stan.Trim() != "0")
                {
                    if (!SzybkieBledy)
                    {
                        if ((BledyDoPliku) && (PlikWyj != ""))
                        {
                            // ds "1" asks the user to leave the printer menu; every other nonzero
                            // ds asks them to confirm a message on the printer.
                            if (Stan.Trim() == "1")
                                File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Proszę wyjść z menu na drukarce!");
                            else
                                File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Proszę potwierdzić komunikat na drukarce!");
                            Thread.Sleep(1000);
                        }

                    }
                    else
                    {
                        if (Stan.Trim() == "1") throw new System.Exception("Proszę wyjść z menu na drukarce!");
                        throw new System.Exception("Proszę potwierdzić komunikat na drukarce!");
                    }
                }
            }
            while (Stan.Trim() != "0");

            // Reached only when both phases ended with state "0".
            return true;
        }

        /// <summary>
        /// Only tests that PosnetStart succeeds and does not call PosnetStop afterwards. The reply
        /// keeps the "code text" form used elsewhere: "-1 ..." on failure, "0 OK" on success.
        /// </summary>
        public override string EJ_Start()
        {
            if (!PosnetStart())
                return "-1 Brak połączenia z kopią elektroniczną!";

            return "0 OK";
        }
    }
}
