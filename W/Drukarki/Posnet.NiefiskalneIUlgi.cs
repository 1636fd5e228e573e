/*
 * Sends three kinds of non-fiscal work to a Posnet printer: a free-text printout from a
 * Superformatka, an inventory report, and the synchronisation of statutory ticket reductions. Each
 * method opens the device with PosnetStart and builds requests one at a time with
 * PosnetCreateRequest and PosnetRequestParam. On the first failing step, it copies PobierzStatus
 * into the passed object's Status and closes the session. Printouts are wrapped in a device form:
 * formstart, then lines and commands carrying the same form number, then formend. Failures inside
 * the form call PosnetStopFormatka with that number, while a failed formend or reduction write
 * calls PosnetStop. Status becomes "0 OK" only when a method runs to its end.
 */
using System;
using System.Runtime.InteropServices;


namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Prints w.Tresc line by line inside a device form and, when KodQR is set, adds a QR code
        /// before the form ends. With SzerokoscAuto true, the printer's reported paper width
        /// overrides the Wydruk80mm argument; with it false, the caller's Wydruk80mm picks the
        /// form. The narrow and wide branches send the same sequence and differ only in form number
        /// (200 or 201), the fh value and how far the header is cut.
        /// </summary>
        public override void DrukujWydrukNiefiskalny(WydrukiFiskalne.Superformatka w, bool SzerokoscAuto = true, bool Wydruk80mm = false)
        {
            // A failed start returns without touching w.Status.
            if (!PosnetStart()) return;
            // Chooses how each text line is sent. While it is true, lines go out as
            // formformattedline with no length cut here, and the requests guarded by
            // !metoda_bez_tekstu are not sent.
            bool metoda_bez_tekstu = true;

            // Logs the cashier in before printing; the name is cut to 32 characters and the
            // register number to 8.
            PosnetCreateRequest("login");
            if (w.KasjerNazwa.Length > 32) { PosnetRequestParam("na", w.KasjerNazwa.Substring(0, 32)); }
            else PosnetRequestParam("na", w.KasjerNazwa);
            if (w.KasaNumer.Length > 8) { PosnetRequestParam("nk", w.KasaNumer.Substring(0, 8)); }
            else PosnetRequestParam("nk", w.KasaNumer);

            // A failed login only records the status and printing goes on; if every later step
            // succeeds, the final "0 OK" replaces that status.
            if (PosnetPostRequestWithStatus() != 0) w.Status = PobierzStatus();
            // Splits on '\n' only; a '\r' left from CRLF text stays at the end of each piece until
            // TrimEnd removes it in the loop.
            string[] linie = w.Tresc.Split('\n');


            if (SzerokoscAuto)
            {
                //sprawdź szerokosc Posneta (57/80mm)
                string szerokosc = "                    ";
                IntPtr pszerokosc = Marshal.StringToHGlobalAnsi(szerokosc);
                string param = "prnwidthget";
                IntPtr p = Marshal.StringToHGlobalAnsi(param);
                // Built and posted directly with the POS_ calls, spooled and waited on for up to
                // 5000 ms. Its failure is seen only through POS_GetRequestStatus below and does
                // not stop the printout.
                hRequest = POS_CreateRequest(hLocalDevice, p);
                POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                POS_WaitForRequestCompleted(hRequest, 5000);

                // If the width query fails, the narrow form is used even when the caller passed
                // Wydruk80mm = true.
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK) Wydruk80mm = false;
                else
                {
                    param = "wd";
                    p = Marshal.StringToHGlobalAnsi(param);
                    POS_GetResponseValue(hRequest, p, pszerokosc, 20);
                    szerokosc = Marshal.PtrToStringAnsi(pszerokosc).Trim();
                    // A "wd" value of "0" selects the wide form; any other value, including an
                    // empty reply, selects the narrow one.
                    if (szerokosc == "0")
                        Wydruk80mm = true;
                    else Wydruk80mm = false;
                }
            }
            if (!Wydruk80mm)
            {
                /* standardowy paragon Posnet Thermal */
                PosnetCreateRequest("formstart");
                // Narrow form 200. The header is cut to its first 40 characters and then trimmed,
                // so a 45-character header keeps characters 0 to 39 without their outer spaces.
                PosnetRequestParam("fn", "200");
                PosnetRequestParam("fh", "84");
                PosnetRequestParam("al", (w.Naglowek.Length > 40) ? w.Naglowek.Substring(0, 40).Trim() : w.Naglowek.Trim());

                // A failure to start the form records the status and passes the same form number
                // to PosnetStopFormatka before returning.
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStopFormatka("200");
                    return;
                }
                if (!metoda_bez_tekstu)
                {
                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "200");
                    PosnetRequestParam("cm", "1");

                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("200");
                        return;
                    }
                }
                /* linijka tekstu */
                foreach (string linia in linie)
                {
                    // Removes trailing spaces, tabs and any '\r'; an all-blank line becomes "" and
                    // is later sent as a single space.
                    string linia2 = linia.TrimEnd();
                    // The phrase is matched regardless of case, and its character at offset 7, the
                    // space, becomes '_', so "paragon fiskalny" prints as "paragon_fiskalny". The
                    // replacement is built from the untrimmed linia, so that line keeps its
                    // trailing whitespace.
                    if (linia.ToUpper().Contains("PARAGON FISKALNY"))
                    {
                        int i = linia.ToUpper().IndexOf("PARAGON FISKALNY");
                        char[] zmiana = linia.ToCharArray();
                        zmiana[i + 7] = '_';
                        linia2 = new string(zmiana);
                    }

                    bool czyciac = false;
                    // Each leading "&s" is stripped and sent as a formcmd with cm=1. For example,
                    // "&sabc" sends one command and prints "abc", and "&s" sends one command and
                    // then a blank line. "&s&s" strips once, leaves "&s" of length 2 and skips the
                    // line with no second command.
                    while (linia2.IndexOf("&s") == 0)
                    {
                        linia2 = linia2.Substring(2);

                        PosnetCreateRequest("formcmd");
                        PosnetRequestParam("fn", "200");
                        PosnetRequestParam("cm", "1");

                        // These commands are posted directly and their status is not checked, so a
                        // failed command does not stop the printout.
                        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                        POS_WaitForRequestCompleted(hRequest, 5000);
                        if (linia2.Length == 2) { czyciac = true; break; }
                    }
                    if (czyciac) { continue; }

                    if (!metoda_bez_tekstu)
                    {
                        PosnetCreateRequest("formline");
                        PosnetRequestParam("fn", "200");
                        PosnetRequestParam("fl", "711");
                        if (linia2.Length > 38)
                            PosnetRequestParam("s1", linia2.Substring(0, 38));
                        else
                        {
                            if (linia2 == "")
                                PosnetRequestParam("s1", " ");
                            else
                                PosnetRequestParam("s1", linia2);
                        }
                        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                        POS_WaitForRequestCompleted(hRequest, 5000);

                        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                        {
                            w.Status = PobierzStatus();
                            PosnetStopFormatka("200");
                            return;
                        }
                    }
                    else
                    {
                        // Each line goes to form 200 as formformattedline; an empty line is sent
                        // as a single space.
                        PosnetCreateRequest("formformattedline");
                        PosnetRequestParam("fn", "200");
                        if (linia2 == "")
                            PosnetRequestParam("s1", " ");
                        else
                            PosnetRequestParam("s1", linia2);

                        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                        POS_WaitForRequestCompleted(hRequest, 5000);

                        // The first failing line records the status, calls PosnetStopFormatka and
                        // ends the printout, so no later lines are sent.
                        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                        {
                            w.Status = PobierzStatus();
                            PosnetStopFormatka("200");
                            return;
                        }
                    }



                }
                if (!metoda_bez_tekstu)
                {
                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "200");
                    PosnetRequestParam("cm", "1");

                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("200");
                        return;
                    }
                }
                /* koniec formatki i wydruk */
                if (w.KodQR != "")
                {
                    PosnetCreateRequest("qrcode");
                    PosnetRequestParam("tx", w.KodQR);
                    PosnetRequestParam("el", "2");
                    PosnetRequestParam("px", "6");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("200");
                        return;
                    }
                    PosnetCreateRequest("formbarcode2d");
                    PosnetRequestParam("fn", "200");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("200");
                        return;
                    }
                }

                // A failure of formend calls PosnetStop instead of PosnetStopFormatka.
                PosnetCreateRequest("formend");
                PosnetRequestParam("fn", "200");

                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }
            }
            else
            {
                // Wide form 201 with fh 0 and the header cut to 56 characters before trimming; the
                // rest of this branch mirrors the narrow one with form number 201.
                PosnetCreateRequest("formstart");
                PosnetRequestParam("fn", "201");
                PosnetRequestParam("fh", "0");
                PosnetRequestParam("al", (w.Naglowek.Length > 56) ? w.Naglowek.Substring(0, 56).Trim() : w.Naglowek.Trim());

                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStopFormatka("201");
                    return;
                }
                if (!metoda_bez_tekstu)
                {
                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "201");
                    PosnetRequestParam("cm", "1");

                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("201");
                        return;
                    }
                }
                /* linijka tekstu */
                foreach (string linia in linie)
                {
                    string linia2 = linia.TrimEnd();
                    // Same case-insensitive '_' substitution at offset 7 as in the narrow branch.
                    if (linia.ToUpper().Contains("PARAGON FISKALNY"))
                    {
                        int i = linia.ToUpper().IndexOf("PARAGON FISKALNY");
                        char[] zmiana = linia.ToCharArray();
                        zmiana[i + 7] = '_';
                        linia2 = new string(zmiana);
                    }
                    bool czycisc2 = false;
                    // Same leading "&s" handling as the narrow branch, with unchecked cm=1
                    // commands sent to form 201.
                    while (linia2.IndexOf("&s") == 0)
                    {
                        linia2 = linia2.Substring(2);

                        PosnetCreateRequest("formcmd");
                        PosnetRequestParam("fn", "201");
                        PosnetRequestParam("cm", "1");

                        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                        POS_WaitForRequestCompleted(hRequest, 5000);
                        if (linia2.Length == 2) { czycisc2 = true; break; }
                    }
                    if (czycisc2) { continue; }
                    if (!metoda_bez_tekstu)
                    {
                        PosnetCreateRequest("formline");
                        PosnetRequestParam("fn", "201");
                        PosnetRequestParam("fl", "0");
                        if (linia2.Length > 54)
                            PosnetRequestParam("s1", linia2.Substring(0, 54));
                        else
                        {
                            if (linia2 == "")
                                PosnetRequestParam("s1", " ");
                            else
                                PosnetRequestParam("s1", linia2);
                        }
                        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                        POS_WaitForRequestCompleted(hRequest, 5000);

                        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                        {
                            w.Status = PobierzStatus();
                            PosnetStopFormatka("201");
                            return;
                        }
                    }
                    else
                    {
                        // Lines go to form 201 as formformattedline, and blank ones are sent as a
                        // single space.
                        PosnetCreateRequest("formformattedline");
                        PosnetRequestParam("fn", "201");
                        if (linia2 == "")
                            PosnetRequestParam("s1", " ");
                        else
                            PosnetRequestParam("s1", linia2);

                        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                        POS_WaitForRequestCompleted(hRequest, 5000);

                        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                        {
                            w.Status = PobierzStatus();
                            PosnetStopFormatka("201");
                            return;
                        }
                    }

                }
                if (!metoda_bez_tekstu)
                {
                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "201");
                    PosnetRequestParam("cm", "1");

                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("201");
                        return;
                    }
                }

                /* koniec formatki i wydruk */
                if (w.KodQR != "")
                {
                    // Same QR parameters as the narrow branch, placed in form 201.
                    PosnetCreateRequest("qrcode");
                    PosnetRequestParam("tx", w.KodQR);
                    PosnetRequestParam("el", "2");
                    PosnetRequestParam("px", "6");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("201");
                        return;
                    }
                    PosnetCreateRequest("formbarcode2d");
                    PosnetRequestParam("fn", "201");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("201");
                        return;
                    }
                }

                PosnetCreateRequest("formend");
                PosnetRequestParam("fn", "201");

                // A failure of formend calls PosnetStop instead of PosnetStopFormatka.
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }
            }
            // Reached only after formend succeeded, so any earlier login failure status is
            // overwritten here.
            w.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Prints an inventory report in form 42: a heading, then sections separated by formcmd
        /// cm=0. The sections are name, number and date, then description lines, committee lines,
        /// item rows and a total. Every request is checked, and the first failure records i.Status
        /// and calls PosnetStopFormatka("42").
        /// </summary>
        public override void DrukujInwentaryzacje(WydrukiFiskalne.Inwentaryzacja i)
        {
            if (!PosnetStart()) return;
            PosnetCreateRequest("formstart");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fh", "0");
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fl", "0");
            // Fixed heading text printed with line format 0.
            PosnetRequestParam("s1", "inwentaryzacji");
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }

            // Name (format 11) and number (format 12) are printed only when non-empty; an empty
            // Nazwa or Numer leaves no line.
            if (i.Nazwa.Length > 0)
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "11");
                PosnetRequestParam("s1", i.Nazwa);
                if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }
            }

            if (i.Numer.Length > 0)
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "12");
                PosnetRequestParam("s1", i.Numer);
                if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }
            }

            // Date and time go into one format-9 request, joined by a newline, only when both are
            // at least 6 characters long; if either is shorter, neither is printed.
            if (i.Data.Length >= 6 && i.Godzina.Length >= 6)
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "9");
                PosnetRequestParam("s1", i.Data + "\n" + i.Godzina);
                if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }
            }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }

            // Description lines use format 10, and empty entries are skipped; an empty Opis prints
            // nothing between the two separators.
            for (int x = 0; x < i.Opis.Length; x++)
            {
                if (i.Opis[x].Length > 0)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "10");
                    PosnetRequestParam("s1", i.Opis[x]);
                    if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }
                }
            }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }

            // Committee lines use format 56, and empty entries are skipped.
            for (int x = 0; x < i.Komisja.Length; x++)
            {
                if (i.Komisja[x].Length > 0)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "56");
                    PosnetRequestParam("s1", i.Komisja[x]);
                    if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }
                }
            }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }

            decimal isuma = 0;
            // Each item row uses format 14 and is exactly 36 characters long. Code, space and name
            // are padded with 48 spaces and cut to 35 minus the quantity length, then a space and
            // the quantity follow. For example, Kod "A1", Nazwa "Mleko" and ilosc "2.5" give a
            // 32-character cut plus " 2.5".
            for (int x = 0; x < i.Spis.Length; x++)
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "14");
                // Keeps up to three decimals with no trailing zeros, and replaces a comma decimal
                // separator with a dot; 2.500 becomes "2.5" and 3 becomes "3".
                string ilosc = i.Spis[x].Ilosc.ToString("0.###").Replace(',', '.');
                string wiersz = i.Spis[x].Kod + " " + i.Spis[x].Nazwa + "                                                ";
                wiersz = wiersz.Substring(0, 36 - ilosc.Length - 1) + " " + ilosc;
                PosnetRequestParam("s1", wiersz);
                if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }
                // Running total of the quantities, printed after the rows.
                isuma += i.Spis[x].Ilosc;
            }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fl", "27");
            // Total line with format 27 and the same "0.###" pattern; quantities 2 and 3 give
            // "razem: 5".
            PosnetRequestParam("s1", "razem: " + isuma.ToString("0.###"));
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStopFormatka("42"); return; }


            PosnetCreateRequest("formend");
            PosnetRequestParam("fn", "42");
            // A failure of formend calls PosnetStop; only success sets "0 OK".
            if (PosnetPostRequestWithStatus() != 0) { i.Status = PobierzStatus(); PosnetStop(); return; }
            i.Status = "0 OK";
            PosnetStop();
        }


        /// <summary>
        /// Makes the printer's ticket reduction tables match u. Group 1 must be named "ustawowe"
        /// with description "Ulgi ustawowe", and each entry of UlgiUstawowe must exist under its
        /// Numer with the given name and percentage in group 1. Each item is read first and written
        /// only when the read fails or its values differ, so a run with matching data sends only
        /// reads.
        /// </summary>
        public override void WypelnijUlgi(WydrukiFiskalne.Ulgi u)
        {
            if (!PosnetStart()) return;
            //pobierz grupę ulg ustawowych
            PosnetCreateRequest("ticketreductiongroupread");
            PosnetRequestParam("id", "1");
            // Any read failure leads to the write, and only a failed write aborts with a status.
            if (PosnetPostRequestWithStatus() != 0) //nie ma grupy ulg ustawowych to ją stwórz
            {
                PosnetCreateRequest("ticketreductiongroupwrite");
                PosnetRequestParam("id", "1");
                PosnetRequestParam("na", "ustawowe");
                PosnetRequestParam("de", "Ulgi ustawowe");
                if (PosnetPostRequestWithStatus() != 0) { u.Status = PobierzStatus(); PosnetStop(); return; }
            }
            else
            {
                // Name and description are read from the reply into space-filled buffers of 40 and
                // 20 characters and trimmed before comparison.
                string str = new string(' ', 40);
                IntPtr p = Marshal.StringToHGlobalAnsi(str);
                string param = "na";
                IntPtr param2 = Marshal.StringToHGlobalAnsi(param);
                POS_GetResponseValue(hRequest, param2, p, 40); //nazwa
                str = Marshal.PtrToStringAnsi(p).Trim();

                string desc = new string(' ', 20);
                p = Marshal.StringToHGlobalAnsi(desc);
                param = "de";
                param2 = Marshal.StringToHGlobalAnsi(param);
                POS_GetResponseValue(hRequest, param2, p, 20); //opis
                desc = Marshal.PtrToStringAnsi(p).Trim();

                // The group is rewritten when either value differs from the expected one.
                if (str != "ustawowe" || desc != "Ulgi ustawowe")
                {
                    PosnetCreateRequest("ticketreductiongroupwrite");
                    PosnetRequestParam("id", "1");
                    PosnetRequestParam("na", "ustawowe");
                    PosnetRequestParam("de", "Ulgi ustawowe");
                    if (PosnetPostRequestWithStatus() != 0) { u.Status = PobierzStatus(); PosnetStop(); return; }
                }
            }

            for (int i = 0; i < u.UlgiUstawowe.Length; i++)
            {

                string opis = u.UlgiUstawowe[i].Opis;
                // Names are cut to 40 characters, and the cut value is used both for writing and
                // for the comparison below.
                if (opis.Length > 40) opis = opis.Substring(0, 40);
                // Turns the fraction into a whole-number percentage string; 0.37 gives "37" and
                // 0.5 gives "50".
                string Procent = (u.UlgiUstawowe[i].Procent * 100).ToString("0");

                PosnetCreateRequest("ticketreductionread");
                PosnetRequestParam("id", u.UlgiUstawowe[i].Numer.ToString());
                // Any failed read of id Numer leads to creating the reduction in group 1. A failed
                // create stops the loop, so later reductions stay unchanged.
                if (PosnetPostRequestWithStatus() != 0) //nie ma ulgi to ją utwórz
                {
                    PosnetCreateRequest("ticketreductionwrite");
                    PosnetRequestParam("id", u.UlgiUstawowe[i].Numer.ToString());
                    PosnetRequestParam("na", opis);
                    PosnetRequestParam("am", Procent);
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
                    // The stored name and amount are read with 50- and 30-character buffers and
                    // trimmed.
                    string str = new string(' ', 50);
                    IntPtr p = Marshal.StringToHGlobalAnsi(str);
                    string param = "na";
                    IntPtr param2 = Marshal.StringToHGlobalAnsi(param);
                    POS_GetResponseValue(hRequest, param2, p, 50); //nazwa
                    str = Marshal.PtrToStringAnsi(p).Trim();

                    string desc = new string(' ', 30);
                    p = Marshal.StringToHGlobalAnsi(desc);
                    param = "am";
                    param2 = Marshal.StringToHGlobalAnsi(param);
                    POS_GetResponseValue(hRequest, param2, p, 30);
                    desc = Marshal.PtrToStringAnsi(p).Trim();
                    // Rewrites the whole entry when the stored name or amount differs. The amount
                    // is compared as text, so it must equal the "0"-formatted Procent exactly.
                    if (str != opis || desc != Procent)
                    {
                        PosnetCreateRequest("ticketreductionwrite");
                        PosnetRequestParam("id", u.UlgiUstawowe[i].Numer.ToString());
                        PosnetRequestParam("na", opis);
                        PosnetRequestParam("am", Procent);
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
            // Set only after every reduction either matched or was written.
            u.Status = "0 OK";
            PosnetStop();
        }
    }
}
