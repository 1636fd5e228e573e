/*
 * Prints a receipt as a series of transport tickets on a Posnet fiscal printer by sending native
 * API requests one at a time. It checks the printer, reads the printer's seven VAT rate slots and
 * sorts receipt lines into ticket groups of at most ten. It then opens a ticket transaction,
 * prints each group between ticketstart and ticketend, and adds an optional bill discount.
 * Payments and the closing totals follow, and the receipt number is read back last. Every step
 * builds a request in the shared hRequest field, posts it, waits, checks its status and destroys
 * it before the next one. Results and errors are reported only through p.Status.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// BezOdstepu is sent as "fe" in the ftrcfg request: 1 gives "2" and any other value gives
        /// "0". On success p.Status becomes "0 OK" and p.NrParagonu holds the printer's counter.
        /// Errors put a code-prefixed text in p.Status: "-2" for input checks, "-4" plus the
        /// exception message for a failed wait, or PobierzStatus() for a non-OK request status.
        /// </summary>
        public override void DrukujParagonJakoBilet(WydrukiFiskalne.Paragon p, int BezOdstepu = 1)
        {
            // If the session cannot be started the method returns at once, without touching
            // p.Status or calling PosnetStop.
            if (PosnetStart() == false)
                return;

            try
            {
                // When the state check returns false the session is closed without setting
                // p.Status here. Only an exception from the check produces a "-4" status.
                if (SprawdzStanDrukarki() == false)
                {
                    PosnetStop();
                    return;
                }
            }
            catch (Exception ex)
            {
                p.Status = "-4 " + ex.Message;
                PosnetStop();
                return;
            }

            // A receipt with no lines is rejected before anything is sent to the printer.
            if (p.Rekordy.Length < 1)
            {
                p.Status = "-2 Brak pozycji w paragonie!";
                PosnetStop();
                return;
            }
            // Each ten-space string becomes an unmanaged ANSI buffer of ten characters plus a
            // terminator. POS_GetResponseValue later fills these buffers with at most 10
            // characters, and the code reads them back with PtrToStringAnsi.
            string sVatA = "          ";
            IntPtr tVatA = Marshal.StringToHGlobalAnsi(sVatA);
            string sVatB = "          ";
            IntPtr tVatB = Marshal.StringToHGlobalAnsi(sVatB);
            string sVatC = "          ";
            IntPtr tVatC = Marshal.StringToHGlobalAnsi(sVatC);
            string sVatD = "          ";
            IntPtr tVatD = Marshal.StringToHGlobalAnsi(sVatD);
            string sVatE = "          ";
            IntPtr tVatE = Marshal.StringToHGlobalAnsi(sVatE);
            string sVatF = "          ";
            IntPtr tVatF = Marshal.StringToHGlobalAnsi(sVatF);
            string sVatG = "          ";
            IntPtr tVatG = Marshal.StringToHGlobalAnsi(sVatG);

            // The vatget request reads the printer's rate table, and its response keys "va" to
            // "vg" are read below. The wait is given a limit of 3000. An exception from the wait
            // becomes a "-4" status.
            var cmd = Marshal.StringToHGlobalAnsi("vatget");
            hRequest = POS_CreateRequest(hLocalDevice, cmd);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
                p.Status = "-4 " + e.Message;
                PosnetStop();
                return;
            }
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStop();
                return;
            }

            // For each slot, the value is trimmed and a comma becomes a dot so the
            // invariant-culture parse accepts it, so "23,00" turns into "23.00" and parses as 23.
            // A slot whose rate equals 100 is stored as "-1". In that case a line whose Stawka is
            // -1 matches that slot in the numeric lookup below.
            cmd = Marshal.StringToHGlobalAnsi("va");
            POS_GetResponseValue(hRequest, cmd, tVatA, 10);
            sVatA = Marshal.PtrToStringAnsi(tVatA).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVatA, System.Globalization.CultureInfo.InvariantCulture) == 100) sVatA = "-1";

            cmd = Marshal.StringToHGlobalAnsi("vb");
            POS_GetResponseValue(hRequest, cmd, tVatB, 10);
            sVatB = Marshal.PtrToStringAnsi(tVatB).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVatB, System.Globalization.CultureInfo.InvariantCulture) == 100) sVatB = "-1";

            cmd = Marshal.StringToHGlobalAnsi("vc");
            POS_GetResponseValue(hRequest, cmd, tVatC, 10);
            sVatC = Marshal.PtrToStringAnsi(tVatC).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVatC, System.Globalization.CultureInfo.InvariantCulture) == 100) sVatC = "-1";

            cmd = Marshal.StringToHGlobalAnsi("vd");
            POS_GetResponseValue(hRequest, cmd, tVatD, 10);
            sVatD = Marshal.PtrToStringAnsi(tVatD).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVatD, System.Globalization.CultureInfo.InvariantCulture) == 100) sVatD = "-1";

            cmd = Marshal.StringToHGlobalAnsi("ve");
            POS_GetResponseValue(hRequest, cmd, tVatE, 10);
            sVatE = Marshal.PtrToStringAnsi(tVatE).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVatE, System.Globalization.CultureInfo.InvariantCulture) == 100) sVatE = "-1";

            cmd = Marshal.StringToHGlobalAnsi("vf");
            POS_GetResponseValue(hRequest, cmd, tVatF, 10);
            sVatF = Marshal.PtrToStringAnsi(tVatF).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVatF, System.Globalization.CultureInfo.InvariantCulture) == 100) sVatF = "-1";

            cmd = Marshal.StringToHGlobalAnsi("vg");
            POS_GetResponseValue(hRequest, cmd, tVatG, 10);
            sVatG = Marshal.PtrToStringAnsi(tVatG).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVatG, System.Globalization.CultureInfo.InvariantCulture) == 100) sVatG = "-1";

            // Only the first slot from A to F that holds "0.00" keeps that value, and any later
            // slot holding "0.00" becomes "-2". Every check compares only with earlier slots,
            // which are changed after it, so each check sees the original values. For example,
            // B="0.00" and D="0.00" turn D into "-2" while B stays. Slot G takes no part in this
            // check.
            if (sVatF == "0.00")
            {
                if (sVatE == "0.00" || sVatD == "0.00" || sVatC == "0.00" || sVatB == "0.00" || sVatA == "0.00") sVatF = "-2";
            }
            if (sVatE == "0.00")
            {
                if (sVatD == "0.00" || sVatC == "0.00" || sVatB == "0.00" || sVatA == "0.00") sVatE = "-2";
            }
            if (sVatD == "0.00")
            {
                if (sVatC == "0.00" || sVatB == "0.00" || sVatA == "0.00") sVatD = "-2";
            }
            if (sVatC == "0.00")
            {
                if (sVatB == "0.00" || sVatA == "0.00") sVatC = "-2";
            }
            if (sVatB == "0.00")
            {
                if (sVatA == "0.00") sVatB = "-2";
            }

            if (sVatF == "0,00")
            {
                if (sVatE == "0,00" || sVatD == "0,00" || sVatC == "0,00" || sVatB == "0,00" || sVatA == "0,00") sVatF = "-2";
            }
            if (sVatE == "0,00")
            {
                if (sVatD == "0,00" || sVatC == "0,00" || sVatB == "0,00" || sVatA == "0,00") sVatE = "-2";
            }
            if (sVatD == "0,00")
            {
                if (sVatC == "0,00" || sVatB == "0,00" || sVatA == "0,00") sVatD = "-2";
            }
            if (sVatC == "0,00")
            {
                if (sVatB == "0,00" || sVatA == "0,00") sVatC = "-2";
            }
            if (sVatB == "0,00")
            {
                if (sVatA == "0,00") sVatB = "-2";
            }

            // The vatget request is destroyed only after all seven values have been read from its
            // response, because hRequest is reused next.
            POS_DestroyRequest(hRequest);

            // Two groups are created up front: bil for lines without a discount number, and
            // doplata, flagged oplata_dodatkowa, for non-ticket lines. Groups print in list order,
            // so these two come first whenever they have lines. Groups added later follow in the
            // order they were created.
            List<Bilet> Bilety = new List<Bilet>();
            Bilet bil = new Bilet();
            Bilety.Add(bil);
            Bilet doplata = new Bilet();
            doplata.oplata_dodatkowa = true;
            Bilety.Add(doplata);
            for (int i = 0; i < p.Rekordy.Length; i++)
            {
                // Lines with a price of zero or less are left out of every group and never
                // printed.
                if (p.Rekordy[i].Cena <= 0) continue;

                if (p.Rekordy[i].CzyBilet == true)
                {
                    // A line with a discount number joins the first existing group that has the
                    // same nrUlgi and fewer than 10 lines. If no such group exists, a new ulgowy
                    // group is appended. For example, twelve lines with NrUlgi 37 give one group
                    // of 10 and a second group of 2.
                    if (p.Rekordy[i].NrUlgi > 0)
                    {
                        bool dodano = false;
                        for (int j = 0; j < Bilety.Count; j++)
                        {
                            if (Bilety[j].nrUlgi == p.Rekordy[i].NrUlgi && Bilety[j].nrPozycji.Count < 10)
                            {
                                Bilety[j].nrPozycji.Add(i);
                                dodano = true;
                                break;
                            }
                        }
                        if (dodano == false)
                        {
                            Bilet nowy = new Bilet();
                            nowy.nrUlgi = p.Rekordy[i].NrUlgi;
                            nowy.ulgowy = true;
                            nowy.nrPozycji.Add(i);
                            Bilety.Add(nowy);
                        }
                    }
                    else
                    {
                        // When the current group reaches 10 lines, a fresh group is appended and
                        // becomes current. This can leave an empty group at the end, which the
                        // printing loop skips.
                        bil.nrPozycji.Add(i);
                        if (bil.nrPozycji.Count >= 10)
                        {
                            bil = new Bilet();
                            Bilety.Add(bil);
                        }
                    }
                }
                else
                {
                    // Non-ticket lines go to the surcharge group, which rolls over at 10 lines the
                    // same way as the ticket group.
                    doplata.nrPozycji.Add(i);
                    if (doplata.nrPozycji.Count >= 10)
                    {
                        doplata = new Bilet();
                        Bilety.Add(doplata);
                    }
                }
            }

            // The ftrcfg request carries "fe", taken from BezOdstepu, and "ln" as a single space.
            // It is completed before the ticket transaction is opened.
            cmd = Marshal.StringToHGlobalAnsi("ftrcfg");
            hRequest = POS_CreateRequest(hLocalDevice, cmd);
            cmd = Marshal.StringToHGlobalAnsi("fe");
            string buff;
            if (BezOdstepu == 1)
                buff = "2";
            else
                buff = "0";
            IntPtr buff2 = Marshal.StringToHGlobalAnsi(buff);
            POS_PushRequestParam(hRequest, cmd, buff2);
            cmd = Marshal.StringToHGlobalAnsi("ln");
            buff = " ";
            buff2 = Marshal.StringToHGlobalAnsi(buff);
            POS_PushRequestParam(hRequest, cmd, buff2);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

            try
            {
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
                p.Status = "-4 " + e.Message;
                PosnetStop();
                return;
            }
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStop();
                return;
            }
            POS_DestroyRequest(hRequest);

            // After trticketinit, some failure paths call PosnetStopBilet or PosnetStopParagon
            // instead of PosnetStop.
            cmd = Marshal.StringToHGlobalAnsi("trticketinit");
            hRequest = POS_CreateRequest(hLocalDevice, cmd);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
                p.Status = "-4 " + e.Message;
                PosnetStop();
                return;
            }
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStop();
                return;
            }
            POS_DestroyRequest(hRequest);

            for (int bb = 0; bb < Bilety.Count; bb++)
            {
                // Groups with no lines are skipped, such as an unused starting group or one left
                // empty after a rollover.
                if (Bilety[bb].nrPozycji.Count > 0)
                {
                    Bilet bilet = Bilety[bb];

                    cmd = Marshal.StringToHGlobalAnsi("ticketstart");
                    hRequest = POS_CreateRequest(hLocalDevice, cmd);
                    cmd = Marshal.StringToHGlobalAnsi("ti"); //nr wydruku - wymagany ciag znakow
                    // Every ticket in this receipt carries the same trimmed document number.
                    buff = p.NrDokumentu.Trim();
                    buff2 = Marshal.StringToHGlobalAnsi(buff);
                    POS_PushRequestParam(hRequest, cmd, buff2);

                    // Discount groups send "ty" = "1" and, when nrUlgi is positive, "rd" set to
                    // that number. Surcharge groups send "ty" = "2". Plain ticket groups send
                    // neither parameter.
                    if (bilet.ulgowy == true)
                    {
                        cmd = Marshal.StringToHGlobalAnsi("ty"); //typ linii - ilosc
                        buff = "1";
                        buff2 = Marshal.StringToHGlobalAnsi(buff);
                        POS_PushRequestParam(hRequest, cmd, buff2);

                        if (bilet.nrUlgi > 0)
                        {
                            cmd = Marshal.StringToHGlobalAnsi("rd"); //wymagany przy biletach ulgowych - ilosc
                            buff = bilet.nrUlgi.ToString();
                            buff2 = Marshal.StringToHGlobalAnsi(buff);
                            POS_PushRequestParam(hRequest, cmd, buff2);
                        }

                    }

                    if (bilet.oplata_dodatkowa == true)
                    {
                        cmd = Marshal.StringToHGlobalAnsi("ty"); //typ linii - opłata 
                        buff = "2";
                        buff2 = Marshal.StringToHGlobalAnsi(buff);
                        POS_PushRequestParam(hRequest, cmd, buff2);
                    }
                    POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

                    try
                    {
                        POS_WaitForRequestCompleted2(hRequest, 3000);
                    }
                    catch (Exception e)
                    {
                        p.Status = "-4 " + e.Message;
                        PosnetStop();
                        return;
                    }
                    // If the wait throws, PosnetStop is called. If the status is not OK,
                    // PosnetStopBilet is called.
                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                    {
                        p.Status = PobierzStatus();
                        PosnetStopBilet();
                        return;
                    }
                    POS_DestroyRequest(hRequest);

                    for (int j = 0; j < bilet.nrPozycji.Count; j++)
                    {
                        var ID_linii = bilet.nrPozycji[j];
                        cmd = Marshal.StringToHGlobalAnsi("ticketline");
                        hRequest = POS_CreateRequest(hLocalDevice, cmd);
                        cmd = Marshal.StringToHGlobalAnsi("na");
                        // The line name is the prefix plus the rate letter if one is set.
                        // Otherwise it is the numeric rate with no decimals, or "ZW" when the rate
                        // is negative. For example, Stawka 23 with no letter gives "BILET 23". The
                        // result is cut to 80 characters.
                        if (p.Rekordy[ID_linii].CzyBilet)
                            buff = "BILET " + ((p.Rekordy[ID_linii].StawkaLitera != "") ? p.Rekordy[ID_linii].StawkaLitera : ((p.Rekordy[ID_linii].Stawka >= 0.0m) ? p.Rekordy[ID_linii].Stawka.ToString("0") : "ZW"));
                        else
                            buff = "OPŁATA " + ((p.Rekordy[ID_linii].StawkaLitera != "") ? p.Rekordy[ID_linii].StawkaLitera : ((p.Rekordy[ID_linii].Stawka >= 0.0m) ? p.Rekordy[ID_linii].Stawka.ToString("0") : "ZW"));
                        if (buff.Length > 80) buff = buff.Substring(0, 80);
                        buff2 = Marshal.StringToHGlobalAnsi(buff);
                        POS_PushRequestParam(hRequest, cmd, buff2);

                        cmd = Marshal.StringToHGlobalAnsi("il");
                        // The quantity is formatted with the current culture, so a comma decimal
                        // separator is turned into a dot, and 1,5 becomes "1.5".
                        buff = p.Rekordy[ID_linii].Ilosc.ToString().Replace(',', '.');
                        buff2 = Marshal.StringToHGlobalAnsi(buff);
                        POS_PushRequestParam(hRequest, cmd, buff2);

                        cmd = Marshal.StringToHGlobalAnsi("pr");
                        // Amounts are sent as whole hundredths, so a price of 12.34 becomes
                        // "1234".
                        buff = (Convert.ToDecimal(p.Rekordy[ID_linii].CenaPrzedRabatem) * 100).ToString("0");
                        buff2 = Marshal.StringToHGlobalAnsi(buff);
                        POS_PushRequestParam(hRequest, cmd, buff2);

                        // The "rw" value is the change in hundredths. A drop from 10.00 to 8.50
                        // sends "rw" = "150" alone. A rise from 8.50 to 10.00 sends "rd" = "N"
                        // followed by "rw" = "150". Lines with no change send neither parameter.
                        if (p.Rekordy[ID_linii].WartoscPrzedRabatem != p.Rekordy[ID_linii].Wartosc)
                        {
                            if (p.Rekordy[ID_linii].WartoscPrzedRabatem > p.Rekordy[ID_linii].Wartosc)
                            {
                                cmd = Marshal.StringToHGlobalAnsi("rw"); //wymagany przy rabatach lub narzutach pozycji
                                buff = (Convert.ToDecimal(p.Rekordy[ID_linii].WartoscPrzedRabatem - p.Rekordy[ID_linii].Wartosc) * 100).ToString("0");
                                buff2 = Marshal.StringToHGlobalAnsi(buff);
                                POS_PushRequestParam(hRequest, cmd, buff2);
                            }
                            else
                            {
                                cmd = Marshal.StringToHGlobalAnsi("rd"); //wymagany przy rabatach lub narzutach pozycji
                                buff = "N";
                                buff2 = Marshal.StringToHGlobalAnsi(buff);
                                POS_PushRequestParam(hRequest, cmd, buff2);

                                cmd = Marshal.StringToHGlobalAnsi("rw"); //wymagany przy rabatach lub narzutach pozycji
                                buff = (Convert.ToDecimal(p.Rekordy[ID_linii].Wartosc - p.Rekordy[ID_linii].WartoscPrzedRabatem) * 100).ToString("0");
                                buff2 = Marshal.StringToHGlobalAnsi(buff);
                                POS_PushRequestParam(hRequest, cmd, buff2);
                            }
                        }

                        // The "vt" value is the slot index, 0 to 6 for slots A to G. It is
                        // resolved either from the line's rate letter or from its numeric rate.
                        cmd = Marshal.StringToHGlobalAnsi("vt");
                        buff = "";

                        if (p.Rekordy[ID_linii].StawkaLitera != "")
                        {
                            switch (p.Rekordy[ID_linii].StawkaLitera)
                            {
                                // Letters A to G map straight to their slot index without checking
                                // the rate stored in the printer.
                                case "A":
                                    buff = "0";
                                    break;

                                case "B":
                                    buff = "1";
                                    break;

                                case "C":
                                    buff = "2";
                                    break;

                                case "D":
                                    buff = "3";
                                    break;

                                case "E":
                                    buff = "4";
                                    break;

                                case "F":
                                    buff = "5";
                                    break;

                                case "G":
                                    buff = "6";
                                    break;

                                // "23_2" and "8_2" search only slots E, F and G for a rate of 23
                                // or 8, and the first match wins. If no slot matches, or the
                                // letter is not listed at all, buff stays empty and the
                                // unknown-rate error below applies.
                                case "23_2":
                                    if (Convert.ToDecimal(sVatE, System.Globalization.CultureInfo.InvariantCulture) == 23) { buff = "4"; break; }
                                    if (Convert.ToDecimal(sVatF, System.Globalization.CultureInfo.InvariantCulture) == 23) { buff = "5"; break; }
                                    if (Convert.ToDecimal(sVatG, System.Globalization.CultureInfo.InvariantCulture) == 23) { buff = "6"; break; }
                                    break;

                                case "8_2":
                                    if (Convert.ToDecimal(sVatE, System.Globalization.CultureInfo.InvariantCulture) == 8) { buff = "4"; break; }
                                    if (Convert.ToDecimal(sVatF, System.Globalization.CultureInfo.InvariantCulture) == 8) { buff = "5"; break; }
                                    if (Convert.ToDecimal(sVatG, System.Globalization.CultureInfo.InvariantCulture) == 8) { buff = "6"; break; }
                                    break;
                            }
                        }
                        else
                        {
                            // Without a letter, the first slot from A to G whose rate equals the
                            // line's Stawka is used. With A=23, B=8 and C=5, a Stawka of 8 gives
                            // "1". Slots set to "-2" or "-1" match only a Stawka of that value.
                            if (p.Rekordy[ID_linii].Stawka == Convert.ToDecimal(sVatA, System.Globalization.CultureInfo.InvariantCulture) && buff == "") buff = "0";
                            if (p.Rekordy[ID_linii].Stawka == Convert.ToDecimal(sVatB, System.Globalization.CultureInfo.InvariantCulture) && buff == "") buff = "1";
                            if (p.Rekordy[ID_linii].Stawka == Convert.ToDecimal(sVatC, System.Globalization.CultureInfo.InvariantCulture) && buff == "") buff = "2";
                            if (p.Rekordy[ID_linii].Stawka == Convert.ToDecimal(sVatD, System.Globalization.CultureInfo.InvariantCulture) && buff == "") buff = "3";
                            if (p.Rekordy[ID_linii].Stawka == Convert.ToDecimal(sVatE, System.Globalization.CultureInfo.InvariantCulture) && buff == "") buff = "4";
                            if (p.Rekordy[ID_linii].Stawka == Convert.ToDecimal(sVatF, System.Globalization.CultureInfo.InvariantCulture) && buff == "") buff = "5";
                            if (p.Rekordy[ID_linii].Stawka == Convert.ToDecimal(sVatG, System.Globalization.CultureInfo.InvariantCulture) && buff == "") buff = "6";
                        }

                        // The error text shows the line's rate and letter next to all seven slot
                        // values as held at this point, including any "-1" or "-2" markers.
                        if (buff == "")
                        {
                            p.Status = "-2 Nieznana stawka VAT! Stawka: " + p.Rekordy[ID_linii].Stawka.ToString() + "(" + p.Rekordy[ID_linii].StawkaLitera + "), w drukarce: " + sVatA + " " + sVatB + " " + sVatC + " " + sVatD + " " + sVatE + " " + sVatF + " " + sVatG;
                            PosnetStopBilet();
                            return;
                        }

                        buff2 = Marshal.StringToHGlobalAnsi(buff);
                        POS_PushRequestParam(hRequest, cmd, buff2);

                        // Only ticket lines send a route, trimmed and cut to 56 characters.
                        if (p.Rekordy[ID_linii].CzyBilet)
                        {
                            cmd = Marshal.StringToHGlobalAnsi("ro");
                            buff = p.Rekordy[ID_linii].Trasa.Trim();
                            if (buff.Length > 56) buff = buff.Substring(0, 56);
                            buff2 = Marshal.StringToHGlobalAnsi(buff);
                            POS_PushRequestParam(hRequest, cmd, buff2);
                        }

                        // The description is "Kurs " plus the course value, trimmed, then a space
                        // and NazwaFormat, or Nazwa when NazwaFormat is empty. With an empty
                        // course it reads "Kurs Nazwa". The text is cut to 50 characters.
                        cmd = Marshal.StringToHGlobalAnsi("op");
                        if (p.Rekordy[ID_linii].NazwaFormat != "")
                        {
                            buff = "Kurs " + p.Rekordy[ID_linii].Kurs;
                            buff = buff.Trim() + " " + p.Rekordy[ID_linii].NazwaFormat;
                        }
                        else
                        {
                            buff = "Kurs " + p.Rekordy[ID_linii].Kurs;
                            buff = buff.Trim() + " " + p.Rekordy[ID_linii].Nazwa;
                        }
                        if (buff.Length > 50) buff = buff.Substring(0, 50);
                        buff2 = Marshal.StringToHGlobalAnsi(buff);
                        POS_PushRequestParam(hRequest, cmd, buff2);


                        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

                        try
                        {
                            POS_WaitForRequestCompleted2(hRequest, 3000);
                        }
                        catch (Exception e)
                        {
                            p.Status = "-4 " + e.Message;
                            PosnetStopBilet();
                            return;
                        }
                        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                        {
                            p.Status = PobierzStatus();
                            PosnetStopBilet();
                            return;
                        }
                        POS_DestroyRequest(hRequest);
                    }

                    // Each group is closed with its own ticketend, so the next group starts a new
                    // ticket with another ticketstart.
                    cmd = Marshal.StringToHGlobalAnsi("ticketend");
                    hRequest = POS_CreateRequest(hLocalDevice, cmd);
                    POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(hRequest, 3000);
                    }
                    catch (Exception e)
                    {
                        p.Status = "-4 " + e.Message;
                        PosnetStop();
                        return;
                    }
                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                    {
                        p.Status = PobierzStatus();
                        PosnetStopBilet();
                        return;
                    }
                    POS_DestroyRequest(hRequest);
                }
            }
            // The bill discount is sent only when positive, after all tickets have been printed
            // and before any payment. Its value is in hundredths, so 2.50 becomes "250". The name
            // is sent without being shortened.
            if (p.RabatDokWartosc > 0)
            {
                cmd = Marshal.StringToHGlobalAnsi("trdiscntbill");
                hRequest = POS_CreateRequest(hLocalDevice, cmd);
                cmd = Marshal.StringToHGlobalAnsi("na");
                buff = p.RabatDokNazwa;
                buff2 = Marshal.StringToHGlobalAnsi(buff);
                POS_PushRequestParam(hRequest, cmd, buff2);

                cmd = Marshal.StringToHGlobalAnsi("rw");
                buff = (p.RabatDokWartosc * 100).ToString("0"); //koniecznie przed wyliczeniem sumy 
                buff2 = Marshal.StringToHGlobalAnsi(buff);
                POS_PushRequestParam(hRequest, cmd, buff2);
                POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

                try
                {
                    POS_WaitForRequestCompleted2(hRequest, 3000);
                }
                catch (Exception e)
                {
                    p.Status = "-4 " + e.Message;
                    PosnetStopParagon();
                    return;
                }
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                {
                    p.Status = PobierzStatus();
                    PosnetStopParagon();
                    return;
                }
                POS_DestroyRequest(hRequest);
            }
            // The suma variable adds up every payment in hundredths as an int, and is later sent
            // as "fp" in trticketend.
            int suma = 0;
            for (int i = 0; i < p.Platnosci.Length; i++)
            {
                cmd = Marshal.StringToHGlobalAnsi("trpayment");
                hRequest = POS_CreateRequest(hLocalDevice, cmd);
                // The payment type defaults to "6". cs maps to "0", dc and cc to "2", vc to "4",
                // vs and vr to "7", and ot to "6". When the name equals the generic name for its
                // form, ignoring case, it is blanked in the caller's Platnosci array itself.
                cmd = Marshal.StringToHGlobalAnsi("ty"); //wymagany gdy na
                buff = "6";
                if (p.Platnosci[i].Forma == "cs") { buff = "0"; if (p.Platnosci[i].Nazwa.ToLower() == "gotówka") p.Platnosci[i].Nazwa = ""; }
                if (p.Platnosci[i].Forma == "dc") { buff = "2"; if (p.Platnosci[i].Nazwa.ToLower() == "karta") p.Platnosci[i].Nazwa = ""; }
                if (p.Platnosci[i].Forma == "cc") { buff = "2"; if (p.Platnosci[i].Nazwa.ToLower() == "karta") p.Platnosci[i].Nazwa = ""; }
                if (p.Platnosci[i].Forma == "vc") { buff = "4"; if (p.Platnosci[i].Nazwa.ToLower() == "bon") p.Platnosci[i].Nazwa = ""; }
                if (p.Platnosci[i].Forma == "vs") { buff = "7"; if (p.Platnosci[i].Nazwa.ToLower() == "voucher") p.Platnosci[i].Nazwa = ""; }
                if (p.Platnosci[i].Forma == "vr") { buff = "7"; if (p.Platnosci[i].Nazwa.ToLower() == "voucher") p.Platnosci[i].Nazwa = ""; }
                if (p.Platnosci[i].Forma == "ot") { buff = "6"; if (p.Platnosci[i].Nazwa.ToLower() == "inna") p.Platnosci[i].Nazwa = ""; if (p.Platnosci[i].Nazwa.ToLower() == "inne") p.Platnosci[i].Nazwa = ""; }
                buff2 = Marshal.StringToHGlobalAnsi(buff);
                POS_PushRequestParam(hRequest, cmd, buff2);

                cmd = Marshal.StringToHGlobalAnsi("na");
                buff = p.Platnosci[i].Nazwa;
                // The payment name is cut to 25 characters before sending.
                if (buff.Length > 25) buff = buff.Substring(0, 25);
                buff2 = Marshal.StringToHGlobalAnsi(buff);
                POS_PushRequestParam(hRequest, cmd, buff2);

                cmd = Marshal.StringToHGlobalAnsi("wa");
                buff = (p.Platnosci[i].Wartosc * 100).ToString("0");
                buff2 = Marshal.StringToHGlobalAnsi(buff);
                suma += Convert.ToInt32(p.Platnosci[i].Wartosc * 100);
                POS_PushRequestParam(hRequest, cmd, buff2);

                POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

                try
                {
                    POS_WaitForRequestCompleted2(hRequest, 3000);
                }
                catch (Exception e)
                {
                    p.Status = "-4 " + e.Message;
                    PosnetStopParagon();
                    return;
                }
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                {
                    p.Status = PobierzStatus();
                    PosnetStopParagon();
                    return;
                }
                POS_DestroyRequest(hRequest);
            }

            // trticketend sends the receipt total p.Suma and the payment sum, both in hundredths.
            // For example, Suma 25.50 paid as 20.00 plus 5.50 sends "to" = "2550" and "fp" =
            // "2550".
            cmd = Marshal.StringToHGlobalAnsi("trticketend");
            hRequest = POS_CreateRequest(hLocalDevice, cmd);
            cmd = Marshal.StringToHGlobalAnsi("to");
            buff = (p.Suma * 100).ToString("0");
            buff2 = Marshal.StringToHGlobalAnsi(buff);
            POS_PushRequestParam(hRequest, cmd, buff2);
            cmd = Marshal.StringToHGlobalAnsi("fp");
            buff = suma.ToString("0");
            buff2 = Marshal.StringToHGlobalAnsi(buff);
            POS_PushRequestParam(hRequest, cmd, buff2);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

            try
            {
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
                p.Status = "-4 " + e.Message;
                PosnetStop();
                return;
            }
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStopBilet();
                return;
            }
            POS_DestroyRequest(hRequest);

            // scnt reads the "bn" value into a ten-character buffer. The value is stored in
            // NrParagonu exactly as returned, without trimming, and only after that does the
            // status become "0 OK".
            buff = "          ";
            IntPtr tBuff = Marshal.StringToHGlobalAnsi(buff);
            cmd = Marshal.StringToHGlobalAnsi("scnt");
            hRequest = POS_CreateRequest(hLocalDevice, cmd);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
                p.Status = "-4 " + e.Message;
                PosnetStopParagon();
                return;
            }
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStop();
                return;
            }
            cmd = Marshal.StringToHGlobalAnsi("bn");
            POS_GetResponseValue(hRequest, cmd, tBuff, 10);
            buff = Marshal.PtrToStringAnsi(tBuff);
            p.NrParagonu = buff;
            p.Status = "0 OK";

            // PosnetStop is called here only after a successful run. Every earlier exit returns on
            // its own path.
            PosnetStop();
        }
    }
}
