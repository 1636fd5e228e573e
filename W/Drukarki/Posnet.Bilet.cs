/*
 * Prints a receipt on a fiscal printer as a series of tickets, using the same request cycle for
 * every command: create a request by command name, push name/value parameters, post it in spool
 * mode, wait up to 3000 ms, check its status, then destroy it. The method first reads the
 * printer's seven VAT rate slots, then groups the receipt records into tickets of at most ten
 * lines. It prints each ticket line by line, registers the payments and closes the transaction
 * with the total and the paid amount. The hRequest and hLocalDevice fields carry the current
 * request and device handle between these steps, and each exit after the first checks reports its
 * outcome through p.Status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using ZrodlaDanych;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Results go into p.Status: "0 OK" on success, "-4 " plus the exception text when talking
        /// to the device throws, "-2 ..." for receipt data the printer cannot take, or the text
        /// from PobierzStatus() when the device rejects a request. The method may change p.Rekordy
        /// and p.Platnosci in place, through merged amounts and cleared payment names, and it fills
        /// p.NrParagonu at the end. BezOdstepu only chooses the value of the "fe" setting.
        /// </summary>
        public override void DrukujParagonJakoBilet(WydrukiFiskalne.Paragon p, int BezOdstepu = 1)
        {
            // Nothing is sent when the connection cannot be started, and p.Status is left as it
            // was.
            if (!PosnetStart()) return;

            try
            {
                // The state check runs inside try, so a check that throws is reported as "-4". A
                // check that returns false ends the call without writing any status.
                if (!SprawdzStanDrukarki())
                {
                    PosnetStop();
                    return;
                }
            }
            catch (Exception e)
            {
                p.Status = "-4 " + e.Message;
                PosnetStop();
                return;
            }

            // An empty record array ends here with "-2". A receipt whose records all have Cena <=
            // 0 passes this check but prints no ticket lines, because grouping skips such records.
            if (p.Rekordy.Length < 1)
            {
                p.Status = "-2 Brak pozycji w paragonie!";
                PosnetStop();
                return;
            }
            else
            {
                //Pozyskiwanie danych o stawkach VAT
                string _vatvalueA = "          ";
                // The ten spaces only size the unmanaged ANSI buffers into which
                // POS_GetResponseValue later writes each slot's rate, with a limit of 10 passed on
                // every read.
                IntPtr _vatvalueAPtr = Marshal.StringToHGlobalAnsi(_vatvalueA);

                string _vatvalueB = "          ";
                IntPtr _vatvalueBPtr = Marshal.StringToHGlobalAnsi(_vatvalueB);

                string _vatvalueC = "          ";
                IntPtr _vatvalueCPtr = Marshal.StringToHGlobalAnsi(_vatvalueC);

                string _vatvalueD = "          ";
                IntPtr _vatvalueDPtr = Marshal.StringToHGlobalAnsi(_vatvalueD);

                string _vatvalueE = "          ";
                IntPtr _vatvalueEPtr = Marshal.StringToHGlobalAnsi(_vatvalueE);

                string _vatvalueF = "          ";
                IntPtr _vatvalueFPtr = Marshal.StringToHGlobalAnsi(_vatvalueF);

                string _vatvalueG = "          ";
                IntPtr _vatvalueGPtr = Marshal.StringToHGlobalAnsi(_vatvalueG);

                string _vatget = "vatget";
                IntPtr _vatgetPtr = Marshal.StringToHGlobalAnsi(_vatget);
                // A single "vatget" request is answered with all seven rate fields, which are read
                // below from the same handle as va through vg.
                hRequest = POS_CreateRequest(hLocalDevice, _vatgetPtr);
                POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                try
                {
                    // The wait is bounded at 3000 ms, and an exception from it is reported as "-4"
                    // with its message instead of escaping the method.
                    POS_WaitForRequestCompleted2(hRequest, 3000);
                }
                catch (Exception e)
                {
                    p.Status = "-4 " + e.Message;
                    PosnetStop();
                    return;
                }
                // A failed status is turned into text by PobierzStatus before the stop call runs.
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                {

                    p.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }
                _vatget = "va";
                _vatgetPtr = Marshal.StringToHGlobalAnsi(_vatget);
                POS_GetResponseValue(hRequest, _vatgetPtr, _vatvalueAPtr, 10);
                // The device text is trimmed and a decimal comma is turned into a dot so that
                // InvariantCulture parsing works; for example, "23,00" becomes "23.00" and parses
                // as 23. A slot reading 100 is replaced by "-1", so a record rate of 100 can never
                // map to that slot.
                _vatvalueA = Marshal.PtrToStringAnsi(_vatvalueAPtr).Trim().Replace(',', '.');
                if (Convert.ToDecimal(_vatvalueA, CultureInfo.InvariantCulture) == 100) _vatvalueA = "-1";
                _vatget = "vb";
                _vatgetPtr = Marshal.StringToHGlobalAnsi(_vatget);
                POS_GetResponseValue(hRequest, _vatgetPtr, _vatvalueBPtr, 10);
                _vatvalueB = Marshal.PtrToStringAnsi(_vatvalueBPtr).Trim().Replace(',', '.');
                if (Convert.ToDecimal(_vatvalueB, CultureInfo.InvariantCulture) == 100) _vatvalueB = "-1";
                _vatget = "vc";
                _vatgetPtr = Marshal.StringToHGlobalAnsi(_vatget);
                POS_GetResponseValue(hRequest, _vatgetPtr, _vatvalueCPtr, 10);
                _vatvalueC = Marshal.PtrToStringAnsi(_vatvalueCPtr).Trim().Replace(',', '.');
                if (Convert.ToDecimal(_vatvalueC, CultureInfo.InvariantCulture) == 100) _vatvalueC = "-1";
                _vatget = "vd";
                _vatgetPtr = Marshal.StringToHGlobalAnsi(_vatget);
                POS_GetResponseValue(hRequest, _vatgetPtr, _vatvalueDPtr, 10);
                _vatvalueD = Marshal.PtrToStringAnsi(_vatvalueDPtr).Trim().Replace(',', '.');
                if (Convert.ToDecimal(_vatvalueD, CultureInfo.InvariantCulture) == 100) _vatvalueD = "-1";
                _vatget = "ve";
                _vatgetPtr = Marshal.StringToHGlobalAnsi(_vatget);
                POS_GetResponseValue(hRequest, _vatgetPtr, _vatvalueEPtr, 10);
                _vatvalueE = Marshal.PtrToStringAnsi(_vatvalueEPtr).Trim().Replace(',', '.');
                if (Convert.ToDecimal(_vatvalueE, CultureInfo.InvariantCulture) == 100) _vatvalueE = "-1";
                _vatget = "vf";
                _vatgetPtr = Marshal.StringToHGlobalAnsi(_vatget);
                POS_GetResponseValue(hRequest, _vatgetPtr, _vatvalueFPtr, 10);
                _vatvalueF = Marshal.PtrToStringAnsi(_vatvalueFPtr).Trim().Replace(',', '.');
                if (Convert.ToDecimal(_vatvalueF, CultureInfo.InvariantCulture) == 100) _vatvalueF = "-1";
                _vatget = "vg";
                _vatgetPtr = Marshal.StringToHGlobalAnsi(_vatget);
                POS_GetResponseValue(hRequest, _vatgetPtr, _vatvalueGPtr, 10);
                _vatvalueG = Marshal.PtrToStringAnsi(_vatvalueGPtr).Trim().Replace(',', '.');
                if (Convert.ToDecimal(_vatvalueG, CultureInfo.InvariantCulture) == 100) _vatvalueG = "-1";

                // Only the first of several slots holding 0.00 keeps that value, and later ones
                // become "-2", so a zero rate maps to the lowest such slot. For example, A=23.00,
                // B=8.00, C=0.00 and D=0.00 turn D into "-2", and a record with Stawka 0 is then
                // sent with vt "2". The checks run from F down to B, each compares only against
                // earlier letters, and G is never rewritten.
                if (_vatvalueF == "0.00" && (_vatvalueE == "0.00" || _vatvalueD == "0.00" || _vatvalueC == "0.00" || _vatvalueB == "0.00" || _vatvalueA == "0.00")) _vatvalueF = "-2";
                if (_vatvalueE == "0.00" && (_vatvalueD == "0.00" || _vatvalueC == "0.00" || _vatvalueB == "0.00" || _vatvalueA == "0.00")) _vatvalueE = "-2";
                if (_vatvalueD == "0.00" && (_vatvalueC == "0.00" || _vatvalueB == "0.00" || _vatvalueA == "0.00")) _vatvalueD = "-2";
                if (_vatvalueC == "0.00" && (_vatvalueB == "0.00" || _vatvalueA == "0.00")) _vatvalueC = "-2";
                if (_vatvalueB == "0.00" && _vatvalueA == "0.00") _vatvalueB = "-2";
                if (_vatvalueF == "0,00" && (_vatvalueE == "0,00" || _vatvalueD == "0,00" || _vatvalueC == "0,00" || _vatvalueB == "0,00" || _vatvalueA == "0,00")) _vatvalueF = "-2";
                if (_vatvalueE == "0,00" && (_vatvalueD == "0,00" || _vatvalueC == "0,00" || _vatvalueB == "0,00" || _vatvalueA == "0,00")) _vatvalueE = "-2";
                if (_vatvalueD == "0,00" && (_vatvalueC == "0,00" || _vatvalueB == "0,00" || _vatvalueA == "0,00")) _vatvalueD = "-2";
                if (_vatvalueC == "0,00" && (_vatvalueB == "0,00" || _vatvalueA == "0,00")) _vatvalueC = "-2";
                if (_vatvalueB == "0,00" && _vatvalueA == "0,00") _vatvalueB = "-2";
                // The rate request is destroyed only after all seven values have been copied out
                // of its response.
                POS_DestroyRequest(hRequest);

                //Generowanie wydruku
                int MaxPozycjiNaBilecie = 10;
                // Each Bilet collects record indexes in nrPozycji, with at most
                // MaxPozycjiNaBilecie = 10 per ticket. The list starts with an empty regular
                // ticket b and an empty surcharge ticket, and tickets still empty at print time
                // are skipped.
                List<Bilet> bilety = new List<Bilet>();
                Bilet b = new Bilet();
                bilety.Add(b);
                Bilet bilet_oplata_dodatkowa = new Bilet();
                bilet_oplata_dodatkowa.oplata_dodatkowa = true;
                bilety.Add(bilet_oplata_dodatkowa);

                // Records are routed in order. A record with Cena <= 0 is skipped, a ticket with a
                // relief number goes to a reduced ticket of that number, any other ticket goes to
                // the current regular ticket b, and a non-ticket record goes to the current
                // surcharge ticket.
                for (int i = 0; i < p.Rekordy.Length; i++)
                {
                    if (p.Rekordy[i].Cena <= 0) continue;
                    if (p.Rekordy[i].CzyBilet)
                    {
                        if (p.Rekordy[i].NrUlgi > 0)
                        {
                            bool dodane = false;
                            // The record goes to the first ticket in list order whose nrUlgi
                            // matches and that has fewer than 10 lines. If none qualifies, a new
                            // reduced ticket flagged ulgowy is appended, so 23 records with NrUlgi
                            // 3 are split as 10, 10 and 3 across three tickets.
                            for (int j = 0; j < bilety.Count; j++)
                            {
                                if (bilety[j].nrUlgi == p.Rekordy[i].NrUlgi && bilety[j].nrPozycji.Count < MaxPozycjiNaBilecie)
                                {
                                    bilety[j].nrPozycji.Add(i);
                                    dodane = true;
                                    break;
                                }
                            }
                            if (!dodane)
                            {
                                Bilet ulgowy = new Bilet();
                                ulgowy.nrUlgi = p.Rekordy[i].NrUlgi;
                                ulgowy.ulgowy = true;
                                ulgowy.nrPozycji.Add(i);
                                bilety.Add(ulgowy);
                            }
                        }
                        else
                        {
                            // When b reaches 10 lines, a fresh regular ticket is appended and
                            // becomes b, so the 11th regular ticket record starts a new ticket. If
                            // no further record arrives, that fresh ticket stays empty and is
                            // skipped.
                            b.nrPozycji.Add(i);
                            if (b.nrPozycji.Count >= MaxPozycjiNaBilecie)
                            {
                                b = new Bilet();
                                bilety.Add(b);
                            }
                            continue;
                        }
                    }
                    else
                    {
                        bool dodane = false;
                        // Merging happens only when the current surcharge ticket holds exactly 9
                        // lines and the list holds exactly 8 tickets. In every other state the
                        // record is added as its own line.
                        if (bilet_oplata_dodatkowa.nrPozycji.Count == (MaxPozycjiNaBilecie - 1) && bilety.Count == 8)
                        {
                            //przesiadka - sprawdź czy jest już wcześniej taka pozycja i zsumuj
                            for (int j = i - 1; j >= 0; j--)
                            {
                                // The search walks backwards to the nearest earlier record with
                                // the same ticket flag, relief number, rate, rate letter and
                                // quantity, and a positive price. The current record's amounts are
                                // added onto it and its print name becomes "{kilka}". The current
                                // record is then zeroed, so later searches skip it and it joins no
                                // ticket. For example, record 4 at 2.50 and record 12 at 3.00
                                // leave record 4 at 5.50 and record 12 at 0.
                                if (p.Rekordy[j].CzyBilet == p.Rekordy[i].CzyBilet
                                    && p.Rekordy[j].NrUlgi == p.Rekordy[i].NrUlgi
                                    && p.Rekordy[j].Stawka == p.Rekordy[i].Stawka
                                    && p.Rekordy[j].StawkaLitera == p.Rekordy[i].StawkaLitera
                                    && p.Rekordy[j].Ilosc == p.Rekordy[i].Ilosc
                                    && p.Rekordy[j].Cena > 0) //jeśli pozycja jest zerowa - zignoruj
                                {
                                    //suma
                                    dodane = true;
                                    p.Rekordy[j].Cena += p.Rekordy[i].Cena;
                                    p.Rekordy[j].CenaPrzedRabatem += p.Rekordy[i].CenaPrzedRabatem;
                                    p.Rekordy[j].Wartosc += p.Rekordy[i].Wartosc;
                                    p.Rekordy[j].WartoscPrzedRabatem += p.Rekordy[i].WartoscPrzedRabatem;
                                    p.Rekordy[j].NazwaFormat = "{kilka}";
                                    p.Rekordy[i].Cena = 0;
                                    p.Rekordy[i].CenaPrzedRabatem = 0;
                                    p.Rekordy[i].Wartosc = 0;
                                    p.Rekordy[i].WartoscPrzedRabatem = 0;
                                    break;
                                }
                            }
                        }
                        if (!dodane)
                        {
                            // The 10th line on a surcharge ticket appends a new empty surcharge
                            // ticket, which receives the following non-ticket records.
                            bilet_oplata_dodatkowa.nrPozycji.Add(i);
                            if (bilet_oplata_dodatkowa.nrPozycji.Count >= MaxPozycjiNaBilecie)
                            {
                                bilet_oplata_dodatkowa = new Bilet();
                                bilet_oplata_dodatkowa.oplata_dodatkowa = true;
                                bilety.Add(bilet_oplata_dodatkowa);
                            }
                        }
                        continue;
                    }
                }

                //Przygotowanie drukarki
                string _ftrcfg = "ftrcfg";
                // The "ftrcfg" request sets "fe" to "2" when BezOdstepu is 1 and to "0" for any
                // other value, and sets "ln" to a single space. It must succeed before the
                // transaction is opened.
                IntPtr _ftrcfgPtr = Marshal.StringToHGlobalAnsi(_ftrcfg);
                hRequest = POS_CreateRequest(hLocalDevice, _ftrcfgPtr);
                _ftrcfg = "fe";
                _ftrcfgPtr = Marshal.StringToHGlobalAnsi(_ftrcfg);
                string _ftrcfg2;
                if (BezOdstepu == 1) _ftrcfg2 = "2";
                else _ftrcfg2 = "0";
                IntPtr _ftrcfg2Ptr = Marshal.StringToHGlobalAnsi(_ftrcfg2);
                POS_PushRequestParam(hRequest, _ftrcfgPtr, _ftrcfg2Ptr);
                _ftrcfg = "ln";
                _ftrcfgPtr = Marshal.StringToHGlobalAnsi(_ftrcfg);
                _ftrcfg2 = " ";
                _ftrcfg2Ptr = Marshal.StringToHGlobalAnsi(_ftrcfg2);
                POS_PushRequestParam(hRequest, _ftrcfgPtr, _ftrcfg2Ptr);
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
                // "trticketinit" opens the transaction that the tickets, the payments and the
                // final "trticketend" belong to, so it runs once before the ticket loop.
                string _trticketinit = "trticketinit";
                IntPtr _trticketinitPtr = Marshal.StringToHGlobalAnsi(_trticketinit);
                hRequest = POS_CreateRequest(hLocalDevice, _trticketinitPtr);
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

                // These locals are reused for every command name and parameter value. Each
                // StringToHGlobalAnsi call makes a new unmanaged copy, which the following push
                // reads.
                string str;
                IntPtr strPtr;
                IntPtr strPtr2;

                //Drukowanie biletów
                for (int biletIndex = 0; biletIndex < bilety.Count; biletIndex++)
                {
                    int i;

                    // Empty tickets produce no output, for example the initial b or surcharge
                    // ticket when no record of that kind exists.
                    if (bilety[biletIndex].nrPozycji.Count <= 0) continue;

                    Bilet bilet = bilety[biletIndex];

                    str = "ticketstart";
                    strPtr = Marshal.StringToHGlobalAnsi(str);
                    // Each ticket opens with "ticketstart", which carries the trimmed document
                    // number as "ti". Reduced tickets add "ty" "1" and their relief number as
                    // "rd", surcharge tickets add "ty" "2", and regular tickets send neither.
                    hRequest = POS_CreateRequest(hLocalDevice, strPtr);
                    str = "ti";
                    strPtr = Marshal.StringToHGlobalAnsi(str);
                    str = p.NrDokumentu.Trim();
                    strPtr2 = Marshal.StringToHGlobalAnsi(str);
                    POS_PushRequestParam(hRequest, strPtr, strPtr2);
                    if (bilet.ulgowy)
                    {
                        str = "ty";
                        strPtr = Marshal.StringToHGlobalAnsi(str);
                        str = "1";
                        strPtr2 = Marshal.StringToHGlobalAnsi(str);
                        POS_PushRequestParam(hRequest, strPtr, strPtr2);
                        if (bilet.nrUlgi > 0)
                        {
                            str = "rd";
                            strPtr = Marshal.StringToHGlobalAnsi(str);
                            str = bilet.nrUlgi.ToString();
                            strPtr2 = Marshal.StringToHGlobalAnsi(str);
                            POS_PushRequestParam(hRequest, strPtr, strPtr2);
                        }
                    }
                    if (bilet.oplata_dodatkowa)
                    {
                        str = "ty";
                        strPtr = Marshal.StringToHGlobalAnsi(str);
                        str = "2";
                        strPtr2 = Marshal.StringToHGlobalAnsi(str);
                        POS_PushRequestParam(hRequest, strPtr, strPtr2);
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

                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                    {
                        p.Status = PobierzStatus();
                        PosnetStopBilet();
                        return;
                    }

                    POS_DestroyRequest(hRequest);

                    // Each index of the ticket becomes one "ticketline" request, sent in the order
                    // the records were collected.
                    for (int _i = 0; _i < bilety[biletIndex].nrPozycji.Count; _i++)
                    {
                        i = bilety[biletIndex].nrPozycji[_i];

                        str = "ticketline";
                        strPtr = Marshal.StringToHGlobalAnsi(str);
                        hRequest = POS_CreateRequest(hLocalDevice, strPtr);
                        str = "na";
                        strPtr = Marshal.StringToHGlobalAnsi(str);
                        // The line name is "BILET " or "OPŁATA ", followed by the rate letter, or
                        // when there is no letter the rate as a whole number, or "ZW" for a
                        // negative rate; for example, Stawka 8 without a letter gives "BILET 8".
                        // The result is cut to 80 characters.
                        if (p.Rekordy[i].CzyBilet) str = "BILET " + (p.Rekordy[i].StawkaLitera != "" ? p.Rekordy[i].StawkaLitera : (p.Rekordy[i].Stawka >= 0.0m ? p.Rekordy[i].Stawka.ToString("0") : "ZW"));
                        else str = "OPŁATA " + (p.Rekordy[i].StawkaLitera != "" ? p.Rekordy[i].StawkaLitera : (p.Rekordy[i].Stawka >= 0.0m ? p.Rekordy[i].Stawka.ToString("0") : "ZW"));
                        if (str.Length > 80) str = str.Substring(0, 80);
                        strPtr2 = Marshal.StringToHGlobalAnsi(str);
                        POS_PushRequestParam(hRequest, strPtr, strPtr2);

                        str = "il";
                        strPtr = Marshal.StringToHGlobalAnsi(str);
                        // The quantity is formatted with the current culture's ToString, and a
                        // decimal comma is turned into a dot, so 1,5 is sent as "1.5".
                        str = p.Rekordy[i].Ilosc.ToString().Replace(',', '.');
                        strPtr2 = Marshal.StringToHGlobalAnsi(str);
                        POS_PushRequestParam(hRequest, strPtr, strPtr2);

                        str = "pr";
                        strPtr = Marshal.StringToHGlobalAnsi(str);
                        // Prices go to the device as whole numbers of hundredths, so a
                        // CenaPrzedRabatem of 12.34 is sent as "1234".
                        str = (p.Rekordy[i].CenaPrzedRabatem * 100).ToString("0");
                        strPtr2 = Marshal.StringToHGlobalAnsi(str);
                        POS_PushRequestParam(hRequest, strPtr, strPtr2);

                        // When the line values differ, a lower final value is sent as the discount
                        // amount "rw"; for example, 20.00 before and 18.50 after gives "150". A
                        // higher final value is sent as a markup, with "rd" "N" pushed before the
                        // "rw" amount. The optional "rn" name is cut to 25 characters.
                        if (p.Rekordy[i].WartoscPrzedRabatem != p.Rekordy[i].Wartosc)
                        {
                            if (p.Rekordy[i].WartoscPrzedRabatem > p.Rekordy[i].Wartosc)
                            {
                                str = "rw";
                                strPtr = Marshal.StringToHGlobalAnsi(str);
                                str = ((p.Rekordy[i].WartoscPrzedRabatem - p.Rekordy[i].Wartosc) * 100).ToString("0");//'rabat'
                                strPtr2 = Marshal.StringToHGlobalAnsi(str);
                                POS_PushRequestParam(hRequest, strPtr, strPtr2);
                            }
                            else
                            {
                                str = "rd";
                                strPtr = Marshal.StringToHGlobalAnsi(str);
                                str = "N";//'narzut'
                                strPtr2 = Marshal.StringToHGlobalAnsi(str);
                                POS_PushRequestParam(hRequest, strPtr, strPtr2);
                                str = "rw";
                                strPtr = Marshal.StringToHGlobalAnsi(str);
                                str = ((p.Rekordy[i].Wartosc - p.Rekordy[i].WartoscPrzedRabatem) * 100).ToString("0");
                                strPtr2 = Marshal.StringToHGlobalAnsi(str);
                                POS_PushRequestParam(hRequest, strPtr, strPtr2);
                            }

                            if (p.Rekordy[i].NazwaRabatu != "")
                            {
                                str = "rn";
                                strPtr = Marshal.StringToHGlobalAnsi(str);
                                str = p.Rekordy[i].NazwaRabatu.SafeSubstring(0, 25);
                                strPtr2 = Marshal.StringToHGlobalAnsi(str);
                                POS_PushRequestParam(hRequest, strPtr, strPtr2);
                            }
                        }
                        str = "vt";
                        strPtr = Marshal.StringToHGlobalAnsi(str);
                        str = "";

                        // "vt" is the printer slot index, from 0 to 6. A rate letter from A to G
                        // maps straight to its slot, while "23_2" and "8_2" pick the first of
                        // slots E, F and G that holds 23 or 8. Any other letter, or a special
                        // letter with no such slot, leaves vt empty.
                        if (p.Rekordy[i].StawkaLitera != "")
                        {
                            switch (p.Rekordy[i].StawkaLitera)
                            {
                                case "A": str = "0"; break;
                                case "B": str = "1"; break;
                                case "C": str = "2"; break;
                                case "D": str = "3"; break;
                                case "E": str = "4"; break;
                                case "F": str = "5"; break;
                                case "G": str = "6"; break;
                                case "23_2":
                                    {
                                        if (Convert.ToDecimal(_vatvalueE, CultureInfo.InvariantCulture) == 23) { str = "4"; break; }
                                        if (Convert.ToDecimal(_vatvalueF, CultureInfo.InvariantCulture) == 23) { str = "5"; break; }
                                        if (Convert.ToDecimal(_vatvalueG, CultureInfo.InvariantCulture) == 23) { str = "6"; break; }
                                        break;
                                    }
                                case "8_2":
                                    {
                                        if (Convert.ToDecimal(_vatvalueE, CultureInfo.InvariantCulture) == 8) { str = "4"; break; }
                                        if (Convert.ToDecimal(_vatvalueF, CultureInfo.InvariantCulture) == 8) { str = "5"; break; }
                                        if (Convert.ToDecimal(_vatvalueG, CultureInfo.InvariantCulture) == 8) { str = "6"; break; }
                                        break;
                                    }
                            }
                        }
                        else
                        {
                            // Without a letter, the record's rate is compared with the slots in
                            // order from A to G and the first equal slot wins, which is why
                            // duplicate 0.00 slots were rewritten to "-2" above. For example,
                            // slots 23, 8, 5 and 0 with Stawka 5 give "2".
                            if (p.Rekordy[i].Stawka == Convert.ToDecimal(_vatvalueA, CultureInfo.InvariantCulture) && str == "") str = "0";
                            if (p.Rekordy[i].Stawka == Convert.ToDecimal(_vatvalueB, CultureInfo.InvariantCulture) && str == "") str = "1";
                            if (p.Rekordy[i].Stawka == Convert.ToDecimal(_vatvalueC, CultureInfo.InvariantCulture) && str == "") str = "2";
                            if (p.Rekordy[i].Stawka == Convert.ToDecimal(_vatvalueD, CultureInfo.InvariantCulture) && str == "") str = "3";
                            if (p.Rekordy[i].Stawka == Convert.ToDecimal(_vatvalueE, CultureInfo.InvariantCulture) && str == "") str = "4";
                            if (p.Rekordy[i].Stawka == Convert.ToDecimal(_vatvalueF, CultureInfo.InvariantCulture) && str == "") str = "5";
                            if (p.Rekordy[i].Stawka == Convert.ToDecimal(_vatvalueG, CultureInfo.InvariantCulture) && str == "") str = "6";
                        }
                        // A rate with no matching slot aborts the whole printout with "-2", and
                        // the message lists the record's rate and letter and all seven slot values
                        // read from the printer.
                        if (str == "")
                        {
                            p.Status = "-2 Nieznana stawka VAT! Stawka: " + p.Rekordy[i].Stawka.ToString() + "(" + p.Rekordy[i].StawkaLitera + "), w drukarce: " + _vatvalueA + " " + _vatvalueB + " " + _vatvalueC + " " + _vatvalueD + " " + _vatvalueE + " " + _vatvalueF + " " + _vatvalueG;
                            PosnetStopBilet();
                            return;
                        }
                        strPtr2 = Marshal.StringToHGlobalAnsi(str);
                        POS_PushRequestParam(hRequest, strPtr, strPtr2);
                        // Only ticket records carry the route "ro", trimmed and cut to 56
                        // characters.
                        if (p.Rekordy[i].CzyBilet)
                        {
                            str = "ro";
                            strPtr = Marshal.StringToHGlobalAnsi(str);
                            str = p.Rekordy[i].Trasa.Trim();
                            if (str.Length > 56) str = str.Substring(0, 56);
                            strPtr2 = Marshal.StringToHGlobalAnsi(str);
                            POS_PushRequestParam(hRequest, strPtr, strPtr2);
                        }
                        str = "op";
                        strPtr = Marshal.StringToHGlobalAnsi(str);
                        // The "op" text is "Kurs " plus the trip number, trimmed, then NazwaFormat
                        // when it is set (such as "{kilka}" on merged records) or Nazwa otherwise.
                        // The result is cut to 50 characters.
                        if (p.Rekordy[i].NazwaFormat != "")
                            str = ("Kurs " + p.Rekordy[i].Kurs).Trim() + " " + p.Rekordy[i].NazwaFormat;
                        else str = ("Kurs " + p.Rekordy[i].Kurs).Trim() + " " + p.Rekordy[i].Nazwa;
                        if (str.Length > 50) str = str.Substring(0, 50);
                        strPtr2 = Marshal.StringToHGlobalAnsi(str);
                        POS_PushRequestParam(hRequest, strPtr, strPtr2);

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

                    // "ticketend" closes the current ticket before the next "ticketstart", and
                    // each non-empty ticket gets exactly one.
                    str = "ticketend";
                    strPtr = Marshal.StringToHGlobalAnsi(str);
                    hRequest = POS_CreateRequest(hLocalDevice, strPtr);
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

                //Płatności
                int zaplacono = 0;
                // Payments are registered after all tickets, each as its own "trpayment".
                // zaplacono adds up their amounts in hundredths for the closing request, so 10.00
                // and 5.50 give 1550.
                for (int i = 0; i < p.Platnosci.Length; i++)
                {
                    str = "trpayment";
                    strPtr = Marshal.StringToHGlobalAnsi(str);
                    hRequest = POS_CreateRequest(hLocalDevice, strPtr);
                    str = "ty";
                    strPtr = Marshal.StringToHGlobalAnsi(str);
                    str = "6";
                    // The payment type starts at "6" and is replaced by the code for a known form:
                    // cs gives 0, dc and cc give 2, vc gives 4, vs and vr give 7, and ot gives 6.
                    // A payment name that equals the generic word for its form after lower-casing
                    // is cleared in p.Platnosci, so only other names reach the "na" field, cut to
                    // 25 characters.
                    if (p.Platnosci[i].Forma == "cs") { str = "0"; if (p.Platnosci[i].Nazwa.ToLower() == "gotówka") p.Platnosci[i].Nazwa = ""; }
                    if (p.Platnosci[i].Forma == "dc") { str = "2"; if (p.Platnosci[i].Nazwa.ToLower() == "karta") p.Platnosci[i].Nazwa = ""; }
                    if (p.Platnosci[i].Forma == "cc") { str = "2"; if (p.Platnosci[i].Nazwa.ToLower() == "karta") p.Platnosci[i].Nazwa = ""; }
                    if (p.Platnosci[i].Forma == "vc") { str = "4"; if (p.Platnosci[i].Nazwa.ToLower() == "bon") p.Platnosci[i].Nazwa = ""; }
                    if (p.Platnosci[i].Forma == "vs") { str = "7"; if (p.Platnosci[i].Nazwa.ToLower() == "voucher") p.Platnosci[i].Nazwa = ""; }
                    if (p.Platnosci[i].Forma == "vr") { str = "7"; if (p.Platnosci[i].Nazwa.ToLower() == "voucher") p.Platnosci[i].Nazwa = ""; }
                    if (p.Platnosci[i].Forma == "ot") { str = "6"; if (p.Platnosci[i].Nazwa.ToLower() == "inna") p.Platnosci[i].Nazwa = ""; if (p.Platnosci[i].Nazwa.ToLower() == "inne") p.Platnosci[i].Nazwa = ""; }
                    strPtr2 = Marshal.StringToHGlobalAnsi(str);
                    POS_PushRequestParam(hRequest, strPtr, strPtr2);

                    str = "na";
                    strPtr = Marshal.StringToHGlobalAnsi(str);
                    str = p.Platnosci[i].Nazwa;
                    if (str.Length > 25) str = str.Substring(0, 25);
                    strPtr2 = Marshal.StringToHGlobalAnsi(str);
                    POS_PushRequestParam(hRequest, strPtr, strPtr2);

                    str = "wa";
                    strPtr = Marshal.StringToHGlobalAnsi(str);
                    // The amount is sent as a whole number of hundredths, and the same amount
                    // converted with Convert.ToInt32 is added to zaplacono.
                    str = (p.Platnosci[i].Wartosc * 100).ToString("0");
                    strPtr2 = Marshal.StringToHGlobalAnsi(str);
                    zaplacono += Convert.ToInt32(p.Platnosci[i].Wartosc * 100);
                    POS_PushRequestParam(hRequest, strPtr, strPtr2);

                    POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(hRequest, 3000);
                    }
                    catch (Exception e)
                    {
                        p.Status = "-4 " + e.Message;
                        // A payment that fails ends through PosnetStopParagon, the same stop
                        // routine used when the "scnt" wait throws.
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

                //Zamknięcie paragonu
                //Wykonywane zawsze po zaplaceniu, dzięki czemu nie ma problemu z niezaplaconymi paragonami
                string _trticketend = "trticketend";
                // "trticketend" sends the receipt total p.Suma as "to" and the summed payments as
                // "fp", both in hundredths. With Suma 15.50 and the payments above, it sends
                // "1550" and "1550".
                IntPtr _trticketendPtr = Marshal.StringToHGlobalAnsi(_trticketend);
                hRequest = POS_CreateRequest(hLocalDevice, _trticketendPtr);
                _trticketend = "to";
                _trticketendPtr = Marshal.StringToHGlobalAnsi(_trticketend);
                string _trticketenda = (p.Suma * 100).ToString("0");
                IntPtr _trticketendaPtr = Marshal.StringToHGlobalAnsi(_trticketenda);
                POS_PushRequestParam(hRequest, _trticketendPtr, _trticketendaPtr);
                _trticketend = "fp";
                _trticketendPtr = Marshal.StringToHGlobalAnsi(_trticketend);
                _trticketenda = zaplacono.ToString("0");
                _trticketendaPtr = Marshal.StringToHGlobalAnsi(_trticketenda);
                POS_PushRequestParam(hRequest, _trticketendPtr, _trticketendaPtr);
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

                //Pobranie numeru paragonu
                string _NrParagonu = "          ";
                // The ten-space string sizes the buffer that receives the receipt number "bn" from
                // the "scnt" request.
                IntPtr _NrParagonuPtr = Marshal.StringToHGlobalAnsi(_NrParagonu);

                _trticketend = "scnt";
                _trticketendPtr = Marshal.StringToHGlobalAnsi(_trticketend);
                hRequest = POS_CreateRequest(hLocalDevice, _trticketendPtr);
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
                _trticketend = "bn";
                _trticketendPtr = Marshal.StringToHGlobalAnsi(_trticketend);
                POS_GetResponseValue(hRequest, _trticketendPtr, _NrParagonuPtr, 10);
                _NrParagonu = Marshal.PtrToStringAnsi(_NrParagonuPtr);
                // The number is stored as the device returned it, without trimming, and only after
                // that is "0 OK" written.
                p.NrParagonu = _NrParagonu;
                p.Status = "0 OK";
                PosnetStop();
                return;
            }
        }
    }
}
