/*
 * Drives a fiscal printer through a native request API: each step copies a command name and
 * parameter values into unmanaged ANSI strings, creates a request on hLocalDevice, pushes named
 * parameters, posts it in spool mode, waits up to 3000 ms, checks its status, reads response
 * fields and destroys it. Every request lives in the shared hRequest field, so status and response
 * reads refer to the most recent POS_CreateRequest. PosnetStart must succeed first, and later
 * exits end with PosnetStop or, once a document may be open, PosnetStopParagon. CzescParagonu
 * picks the stages, so one document can span several calls, while derived totals last only one
 * call.
 */
using System;
using ZrodlaDanych;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Sends one receipt or invoice to the printer as a fixed sequence of requests: header
        /// check, VAT read, document open, lines, discount, payments, NIP, footer, close, extra
        /// lines, number read. Every exit sets p.Status to a code followed by text: "0 OK" on
        /// success, "-2" for data rejected here, "-4" plus the exception message when a wait
        /// throws, and PobierzStatus() when the printer reports an error. p.NrParagonu is set only
        /// on the successful path.
        /// </summary>
        public override void DrukujParagon(WydrukiFiskalne.Paragon p)
        {
            // Opis is read once into Opcje, and every later stage decision compares against this
            // local copy, so the set of stages is fixed at the start of the call.
            WydrukiFiskalne.CzesciParagonu Opcje = p.CzescParagonu;
            // When PosnetStart fails the method returns at once, before any request is created,
            // without calling PosnetStop and without assigning p.Status itself.
            if (!PosnetStart())
                return;
            // cmd and pcmd are reused for every request name and every parameter key; each
            // StringToHGlobalAnsi call makes a fresh unmanaged ANSI copy, so reassigning cmd
            // afterwards does not change a pointer that was already passed to the API.
            string cmd;
            IntPtr pcmd;
            try
            {
                // SprawdzStanDrukarki runs inside the try so an exception from it is reported as
                // "-4" with its message; a plain false result only calls PosnetStop, and this
                // method does not assign p.Status on that path.
                if (!SprawdzStanDrukarki())
                {
                    PosnetStop();
                    return;
                }
            }
            catch(Exception ex)
            {
                p.Status = "-4 " + ex.Message;
                PosnetStop();
                return;
            }

            // The header step runs only when a change is requested and the text is non-empty.
            // Trailing whitespace is trimmed first so it does not cause a mismatch with the header
            // read back from the printer.
            if(p.ZmienNaglowek && p.Naglowek != "")
            {
                p.Naglowek = p.Naglowek.TrimEnd();
                // The 1024 spaces only size the unmanaged buffer the printer writes into.
                // PtrToStringAnsi then reads it up to the first terminating zero.
                string sNag = new string(' ', 1024);
                // pNag is the unmanaged copy of the 1024 spaces, and POS_GetResponseValue writes
                // the header answer into this same memory, which PtrToStringAnsi reads back
                // further down.
                IntPtr pNag = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sNag);

                // hdrget is posted with no parameters; the current header is read from the tx
                // field of this same request once the status check has passed.
                cmd = "hdrget";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                // POS_CreateRequest stores its handle in the shared hRequest field; the wait,
                // status check, response read and destroy below all act on that field, so no other
                // request may be created before POS_DestroyRequest.
                this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
                // Every request in this method is posted in POSNET_REQMODE_SPOOL mode and then
                // waited on before its status is checked, so each printer step finishes or fails
                // before the next one is built.
                POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                try
                {
                    // Each wait allows 3000 ms. A throw is reported as "-4" with its message, and
                    // the printer's own error status is read afterwards.
                    POS_WaitForRequestCompleted2(this.hRequest, 3000);
                }
                catch(Exception ex)
                {
                    p.Status = "-4 " + ex.Message;
                    PosnetStop();
                    return;
                }
                // A non-OK status aborts the header step with the text from PobierzStatus before
                // any comparison is made, so a header that cannot be read is never rewritten in
                // this call.
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                {
                    p.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }

                // tx is the response field holding the header text; the same key is later used as
                // the parameter name of hdrset.
                cmd = "tx";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                // The header value read back is limited to 500 bytes, which is less than the
                // 1024-byte buffer.
                POS_GetResponseValue(hRequest, pcmd, pNag, 500);
               
                // sNag is compared as read, without trimming, so any difference from p.Naglowek in
                // case, spacing or line breaks sends the flow into the rewrite path.
                sNag = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pNag);
                // The hdrget request is destroyed before scomm is created, which frees hRequest
                // for the next handle.
                POS_DestroyRequest(hRequest);

                // The header is rewritten only when the trimmed text differs from what the printer
                // returned, so an unchanged header costs just one read.
                if (p.Naglowek != sNag)
                {
                    //sprawdzanie stanu totalizerów
                    string sZerowanie = new string(' ', 10);
                    // pZerowanie receives the tz answer; the ten spaces only size the buffer, and
                    // the read below is limited to 10.
                    IntPtr pZerowanie = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sZerowanie);
                    // scomm is posted without parameters and serves only to read tz, which decides
                    // whether hdrset is sent at all.
                    cmd = "scomm";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
                    POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);

                    // A thrown wait is deliberately swallowed here, so the flow continues to the
                    // status check or, outside TylkoNaglowek mode, straight to reading tz.
                    try
                    {
                        POS_WaitForRequestCompleted2(this.hRequest, 3000);
                    }
                    catch (Exception ex)
                    {
                        //brać jak timeout
                    }
                    // In TylkoNaglowek mode, a failed scomm aborts the method. In other modes, the status
                    // is ignored and tz is read from whatever the request holds.
                    if (Opcje == WydrukiFiskalne.CzesciParagonu.TylkoNaglowek)
                    {
                        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                        {
                            p.Status = PobierzStatus();
                            PosnetStop();
                            return;
                        }
                    }



                    cmd = "tz";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // tz is read from the scomm request after the wait, with the limit of 10
                    // matching the length of the buffer string.
                    POS_GetResponseValue(hRequest, pcmd, pZerowanie, 10);

                    // If nothing is written into the buffer it still holds the ten spaces, which
                    // match none of the accepted answers, so the header is then left unchanged.
                    sZerowanie = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pZerowanie);
                    POS_DestroyRequest(hRequest);

                    // The new header is sent only when tz reads "T", "t" or "1". Any other answer,
                    // including an empty one, counts as totals not being zero.
                    if (sZerowanie == "T" || sZerowanie == "t" || sZerowanie == "1")
                    {
                        cmd = "hdrset";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        // A fresh request is created for hdrset after the scomm request was
                        // destroyed above, and tx is its only parameter.
                        this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                        cmd = "tx";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        // p.Naglowek was trimmed before the comparison, so the value sent here is
                        // exactly the value that differed from the printer's header.
                        string sNaglowek = p.Naglowek;
                        IntPtr pNaglowek = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sNaglowek);
                        POS_PushRequestParam(this.hRequest, pcmd, pNaglowek);
                        POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);

                        try
                        {
                            // Outside TylkoNaglowek mode both a thrown wait and a non-OK status of
                            // hdrset are ignored, so the receipt goes on with whatever header the
                            // printer keeps.
                            POS_WaitForRequestCompleted2(this.hRequest, 3000);
                        }
                        catch (Exception ex)
                        {
                            //brać jak timeout
                        }
                        if (Opcje == WydrukiFiskalne.CzesciParagonu.TylkoNaglowek)
                        {
                            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                            {
                                p.Status = PobierzStatus();
                                PosnetStop();
                                return;
                            }
                        }

                        // The hdrset request is destroyed whether it succeeded or not outside
                        // TylkoNaglowek mode; in that mode a failure has already returned before
                        // reaching this line.
                        POS_DestroyRequest(hRequest);
                    }
                    else
                    {
                        // Outside TylkoNaglowek mode, non-zero totals only skip the header change, and
                        // the receipt is still printed with the old header.
                        if (Opcje == WydrukiFiskalne.CzesciParagonu.TylkoNaglowek)
                        {
                            // With non-zero totals in TylkoNaglowek mode the caller gets a "-2"
                            // status and no hdrset request is sent.
                            p.Status = "-2 Niezerowe totalizery! Należy wykonać raport dobowy";
                            PosnetStop();
                            return;
                        }

                    }
                }
            }


            // TylkoNaglowek mode stops after the header step. It reports success without printing any
            // document.
            if (Opcje == WydrukiFiskalne.CzesciParagonu.TylkoNaglowek)
            {
                // Reaching here in TylkoNaglowek mode means the header already matched, was
                // rewritten, or the step was skipped because ZmienNaglowek was false or Naglowek
                // empty; all of these report "0 OK".
                p.Status = "0 OK";
                PosnetStop();
                return;
            }


            // A receipt sent in parts does only the part it is given; CalyParagon does all of them.
            bool Otwieraj = Opcje == WydrukiFiskalne.CzesciParagonu.CalyParagon || Opcje == WydrukiFiskalne.CzesciParagonu.NaglowekParagonu;
            // Example: StopkaParagonu sets only Zamykaj, so no document is opened and no lines or
            // discount are sent, yet the VAT rates are still read and payments, NIP, footer and
            // trend follow; NaglowekParagonu sets only Otwieraj and the call ends at the !Zamykaj
            // exit right after opening.
            bool Linie = Opcje == WydrukiFiskalne.CzesciParagonu.CalyParagon || Opcje == WydrukiFiskalne.CzesciParagonu.LinieParagonu;
            bool Rabat = Opcje == WydrukiFiskalne.CzesciParagonu.CalyParagon || Opcje == WydrukiFiskalne.CzesciParagonu.RabatDok;
            bool Zamykaj = Opcje == WydrukiFiskalne.CzesciParagonu.CalyParagon || Opcje == WydrukiFiskalne.CzesciParagonu.StopkaParagonu;
            // AnulowanieParagonu leaves all four flags false and is handled before any VAT read,
            // but after the header step above has run. This path calls PosnetStopParagon and
            // returns "0 OK" without calling PosnetStop.
            if (Opcje == WydrukiFiskalne.CzesciParagonu.AnulowanieParagonu)
            {
                PosnetStopParagon();
                p.Status = "0 OK";
                return;
            }

            // A document without records is rejected before any VAT read or document opening.
            if(p.Rekordy.Length < 1 && Linie)
            {
                // Only calls that send lines check for records, so a header-only, discount-only or
                // footer-only call with an empty Rekordy array continues past this point.
                p.Status = "-2 Brak pozycji w paragonie!";
                PosnetStop();
                return;
            }

            //CZYTANIE DEF. VAT
            string sVat1 = new string(' ', 10);
            // Seven buffers, one per rate slot read from the response fields va to vg; each is
            // sized by ten spaces and every read below is limited to 10.
            IntPtr pVat1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sVat1);
            string sVat2 = new string(' ', 10);
            IntPtr pVat2 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sVat2);
            string sVat3 = new string(' ', 10);
            IntPtr pVat3 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sVat3);
            string sVat4 = new string(' ', 10);
            IntPtr pVat4 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sVat4);
            string sVat5 = new string(' ', 10);
            IntPtr pVat5 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sVat5);
            string sVat6 = new string(' ', 10);
            IntPtr pVat6 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sVat6);
            string sVat7 = new string(' ', 10);
            IntPtr pVat7 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sVat7);

            // vatget is not guarded by any stage flag, so it runs for every part that gets this
            // far, including calls that send no lines and never use the slot values.
            cmd = "vatget";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
            POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                POS_WaitForRequestCompleted2(this.hRequest, 3000);
            }
            catch (Exception ex)
            {
                p.Status = "-4 " + ex.Message;
                PosnetStop();
                return;
            }
            // A failed rate read ends with PosnetStop, since no document has been opened in this
            // call at this point.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStop();
                return;
            }

            // All seven fields come from the single vatget response, so the request stays alive
            // until the last one has been read and adjusted.
            cmd = "va";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            POS_GetResponseValue(hRequest, pcmd, pVat1, 10);
            sVat1 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pVat1).Trim().Replace(',', '.');
            // The printer may answer with a comma decimal, so it is normalised to a dot before
            // parsing with InvariantCulture. For example, "23,00" becomes "23.00". A rate of 100
            // is replaced with "-1" so that no item rate can match that slot. A value that cannot
            // be parsed makes Convert.ToDecimal throw here, outside any try block.
            if (Convert.ToDecimal(sVat1, System.Globalization.CultureInfo.InvariantCulture) == 100)
                sVat1 = "-1";
            // vb to vg follow the va pattern: their own buffer, Trim, comma to dot, and "-1" for a
            // rate of 100, for example "100,00" becomes "100.00" and then "-1".
            cmd = "vb";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            POS_GetResponseValue(hRequest, pcmd, pVat2, 10);
            sVat2 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pVat2).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVat2, System.Globalization.CultureInfo.InvariantCulture) == 100)
                sVat2 = "-1";
            cmd = "vc";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            POS_GetResponseValue(hRequest, pcmd, pVat3, 10);
            sVat3 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pVat3).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVat3, System.Globalization.CultureInfo.InvariantCulture) == 100)
                sVat3 = "-1";
            cmd = "vd";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            POS_GetResponseValue(hRequest, pcmd, pVat4, 10);
            sVat4 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pVat4).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVat4, System.Globalization.CultureInfo.InvariantCulture) == 100)
                sVat4 = "-1";
            cmd = "ve";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            POS_GetResponseValue(hRequest, pcmd, pVat5, 10);
            sVat5 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pVat5).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVat5, System.Globalization.CultureInfo.InvariantCulture) == 100)
                sVat5 = "-1";
            cmd = "vf";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            POS_GetResponseValue(hRequest, pcmd, pVat6, 10);
            sVat6 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pVat6).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVat6, System.Globalization.CultureInfo.InvariantCulture) == 100)
                sVat6 = "-1";
            cmd = "vg";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            POS_GetResponseValue(hRequest, pcmd, pVat7, 10);
            sVat7 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pVat7).Trim().Replace(',', '.');
            if (Convert.ToDecimal(sVat7, System.Globalization.CultureInfo.InvariantCulture) == 100)
                sVat7 = "-1";
            // When several slots read "0.00", only the lowest-lettered one keeps that value and
            // every later one becomes "-2". The checks run from vf down to vb, so each slot is
            // compared with the original values of the slots before it. Example: va 23.00, vb
            // 0.00, vc 0.00 leaves vb as "0.00" and turns vc into "-2". The numeric lookup below
            // therefore maps a zero rate to a single slot, and the error text shows the extra ones
            // as -2.
            if(sVat6 == "0.00" && (sVat5 == "0.00" || sVat4 == "0.00" || sVat3 == "0.00" || sVat2 == "0.00" || sVat1 == "0.00"))
            {
                sVat6 = "-2";
            }
            if (sVat5 == "0.00" && (sVat4 == "0.00" || sVat3 == "0.00" || sVat2 == "0.00" || sVat1 == "0.00"))
            {
                sVat5 = "-2";
            }
            if (sVat4 == "0.00" && (sVat3 == "0.00" || sVat2 == "0.00" || sVat1 == "0.00"))
            {
                sVat4 = "-2";
            }
            if (sVat3 == "0.00" && (sVat2 == "0.00" || sVat1 == "0.00"))
            {
                sVat3 = "-2";
            }
            if (sVat2 == "0.00" && (sVat1 == "0.00"))
            {
                sVat2 = "-2";
            }
            if (sVat6 == "0,00" && (sVat5 == "0,00" || sVat4 == "0,00" || sVat3 == "0,00" || sVat2 == "0,00" || sVat1 == "0,00"))
            {
                sVat6 = "-2";
            }
            if (sVat5 == "0,00" && (sVat4 == "0,00" || sVat3 == "0,00" || sVat2 == "0,00" || sVat1 == "0,00"))
            {
                sVat5 = "-2";
            }
            if (sVat4 == "0,00" && (sVat3 == "0,00" || sVat2 == "0,00" || sVat1 == "0,00"))
            {
                sVat4 = "-2";
            }
            if (sVat3 == "0,00" && (sVat2 == "0,00" || sVat1 == "0,00"))
            {
                sVat3 = "-2";
            }
            if (sVat2 == "0,00" && (sVat1 == "0,00"))
            {
                sVat2 = "-2";
            }
            // The vatget request is destroyed only after every rate field has been read and the
            // duplicate zero slots adjusted.
            POS_DestroyRequest(hRequest);

            //ROZPOCZECIE DRUKOWANIA
            decimal kaucjaWPaindu = 0.0M;
            decimal kaucjaWSpindzie = 0.0M;
            // czyTylkoKaucja remains true only if every record is a deposit. czyKaucja becomes
            // true if at least one is. Both are checked again when opening and closing the
            // document.
            bool czyTylkoKaucja = p.Rekordy.Length > 0;
            bool czyKaucja = false;
            // Example: records [sale, deposit] give czyTylkoKaucja false and czyKaucja true;
            // [deposit, deposit] give both true; an empty array gives both false, because the
            // starting value needs a positive Length.
            for (int i = 0; i < p.Rekordy.Length; i++)
            {
                if (!p.Rekordy[i].CzyKaucja)
                {
                    czyTylkoKaucja = false;
                }
                if (p.Rekordy[i].CzyKaucja)
                {
                    czyKaucja = true;
                }
            }



            if (Otwieraj)
            {
                // The opening request depends on the content: trinit for a receipt with sale lines,
                // trpackinit for a receipt holding only deposits, and trfvinit for an invoice.
                if (!p.Faktura)
                {
                    if (!czyTylkoKaucja)
                    {
                        // A sale receipt opens with trinit and a single bm parameter fixed at "0".
                        cmd = "trinit";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                        cmd = "bm";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text = "0";
                        IntPtr ptext = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext);
                    }
                    else
                    {
                        // A receipt holding only deposits opens with trpackinit, which carries no
                        // parameters.
                        cmd = "trpackinit";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
                        //otwarcie paragonu z kaucja
                    }
                }
                else
                {
                    // An invoice opens with trfvinit carrying nb, na, ni, ad, pd and pt, all
                    // pushed into this one request before it is posted.
                    cmd = "trfvinit";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                    cmd = "nb";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // nb carries p.NrDokumentuPOS as given, with no length cut.
                    string text8 = p.NrDokumentuPOS;
                    IntPtr ptext8 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text8);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext8);

                    ////faktura
                    cmd = "na";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // na, ni and ad carry the buyer's name, NIP and address as given, with no
                    // length cut; only the NIP gets the single-space substitute when empty.
                    string text9 = p.NazwaKlienta;
                    IntPtr ptext9 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text9);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext9);

                    cmd = "ni";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text10;
                    // An empty NIP is sent as a single space rather than an empty value.
                    if (p.NIPKlienta == "")
                        text10 = " ";
                    else
                        text10 = p.NIPKlienta;
                    IntPtr ptext10 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text10);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext10);

                    cmd = "ad";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text11 = p.AdresKlienta;
                    IntPtr ptext11 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text11);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext11);

                    // The invoice takes its payment term and payment name from Platnosci[0], so an
                    // invoice needs at least one payment entry.
                    cmd = "pd";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // Platnosci[0] is read here, and for an invoice the payment loop further down
                    // is skipped, so only the first entry's Termin and Nazwa reach the printer.
                    string text12 = p.Platnosci[0].Termin;
                    IntPtr ptext12 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text12);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext12);

                    cmd = "pt";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text13 = p.Platnosci[0].Nazwa;
                    IntPtr ptext13 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text13);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext13);

                }

                // The opening request built in whichever branch ran is posted once here; a failure
                // of this request still ends with PosnetStop rather than PosnetStopParagon.
                POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                try
                {
                    POS_WaitForRequestCompleted2(this.hRequest, 3000);
                }
                catch (Exception ex)
                {
                    p.Status = "-4 " + ex.Message;
                    PosnetStop();
                    return;
                }
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                {
                    p.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }
                // The opening request is destroyed before trfvbuyer or the first line creates the
                // next one.
                POS_DestroyRequest(hRequest);
                // The invoice buyer and number are sent again after opening, with their own requests.
                // Only a thrown wait aborts these two. A non-OK status is ignored, and the request is
                // destroyed as usual.
                if (p.Faktura)
                {
                    // trfvbuyer repeats na, ni and ad from the opening request, with the same
                    // single-space rule for an empty NIP, and adds sc "2".
                    cmd = "trfvbuyer";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                    cmd = "na";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text9 = p.NazwaKlienta;
                    IntPtr ptext9 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text9);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext9);

                    cmd = "ni";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text10;
                    if (p.NIPKlienta == "")
                        text10 = " ";
                    else
                        text10 = p.NIPKlienta;
                    IntPtr ptext10 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text10);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext10);

                    cmd = "ad";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text11 = p.AdresKlienta;
                    IntPtr ptext11 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text11);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext11);

                    cmd = "sc";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text13 = "2";
                    IntPtr ptext13 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text13);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext13);

                    POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(this.hRequest, 3000);
                    }
                    catch (Exception ex)
                    {
                        // From here on a document may be open on the printer, so error exits use
                        // PosnetStopParagon instead of PosnetStop.
                        p.Status = "-4 " + ex.Message;
                        PosnetStopParagon();
                        return;
                    }
                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                    {
                    }
                    POS_DestroyRequest(hRequest);


                    // trfvnumber repeats nb from p.NrDokumentuPOS and adds sc "0"; like trfvbuyer,
                    // only a thrown wait aborts it.
                    cmd = "trfvnumber";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                    cmd = "nb";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text8 = p.NrDokumentuPOS;
                    IntPtr ptext8 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text8);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext8);

                    cmd = "sc";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text14 = "0";
                    IntPtr ptext14 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text14);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext14);


                    POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(this.hRequest, 3000);
                    }
                    catch (Exception ex)
                    {
                        p.Status = "-4 " + ex.Message;
                        PosnetStopParagon();
                        return;
                    }
                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                    {
                    }
                    POS_DestroyRequest(hRequest);

                }
            }


            // Linie is part of the loop condition, so the whole loop is skipped when lines are not
            // part of this call; each record is sent either as trline or, for a deposit, as
            // trpack.
            for (int i = 0; Linie && i < p.Rekordy.Length; i++)
            {
                if (!p.Rekordy[i].CzyKaucja)
                {
                    // A sale line builds its trline request in stages: optional op, na, il, pr,
                    // the optional rw, rd and rn, then vt, and it is posted only after a rate slot
                    // has been found.
                    cmd = "trline";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                    // The description joins Opis and the serial number with no separator between
                    // them, and is cut to 50 characters. Each read sits in its own empty catch, so
                    // a failing property leaves only that part out.
                    string opis = "";
                    try
                    {
                        if (p.Rekordy[i].Opis != "")
                        {
                            opis += p.Rekordy[i].Opis;
                        }
                    }
                    catch { }
                    try
                    {
                        if (!string.IsNullOrEmpty(p.Rekordy[i].NrSeryjny))
                        {
                            // Example: Opis "Kabel" and NrSeryjny "123" give "KabelNr seryjny
                            // 123", which fits within the 50-character limit.
                            opis += "Nr seryjny " + p.Rekordy[i].NrSeryjny;
                        }
                    }
                    catch { }




                    // op is pushed only when the combined description is non-empty, so a line
                    // without Opis or serial number carries no op parameter.
                    if (opis != "")
                    {
                        // Example: a 60-character combined description keeps its first 50
                        // characters, so a long Opis can cut the serial number text off.
                        if (opis.Length > 50)
                            opis = opis.Substring(0, 50);

                        cmd = "op";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text0 = opis;
                        IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext0);
                    }

                    cmd = "na";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text1;
                    // NazwaFormat takes priority. Otherwise the PLU number and name are joined
                    // with a space. The result is cut to 40 characters.
                    if (p.Rekordy[i].NazwaFormat.Trim() != "")
                        text1 = p.Rekordy[i].NazwaFormat.Trim();
                    else
                        text1 = (p.Rekordy[i].NrPlu + " " + p.Rekordy[i].Nazwa).Trim();

                    // Example: an empty NazwaFormat with NrPlu "12" and Nazwa "Chleb" gives "12
                    // Chleb"; with an empty NrPlu the leading space is removed by Trim and na is
                    // just "Chleb".
                    if (text1.Length > 40)
                        text1 = text1.Substring(0, 40);
                    IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext1);
                    cmd = "il";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // The quantity is formatted in the current culture, so a comma is turned into
                    // the dot the printer expects. For example, 1,5 becomes "1.5".
                    string text2 = p.Rekordy[i].Ilosc.ToString().Replace(',', '.');
                    IntPtr ptext2 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text2);
                    // Ilosc is formatted without a format string, so the decimal keeps its own
                    // scale; 2.000m is sent as "2.000" and 2m as "2".
                    POS_PushRequestParam(this.hRequest, pcmd, ptext2);
                    cmd = "pr";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // Prices and amounts are sent as whole hundredths. For example, 12.34 becomes
                    // "1234".
                    string text3 = (p.Rekordy[i].CenaPrzedRabatem * 100.0M).ToString("0");
                    // The "0" format rounds the scaled value to a whole number, so any fraction of
                    // a hundredth in the price does not reach the printer.
                    IntPtr ptext3 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text3);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext3);
                    // A difference between the pre-discount and final value becomes a per-line
                    // adjustment. A lower final value sends rw as a discount, for example 10.00
                    // down to 8.50 gives "150". A higher final value also sends rd = "N" with the
                    // positive difference.
                    if (p.Rekordy[i].WartoscPrzedRabatem != p.Rekordy[i].Wartosc)
                    {
                        if (p.Rekordy[i].WartoscPrzedRabatem > p.Rekordy[i].Wartosc)
                        {
                            cmd = "rw";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            // rw carries an amount, not a percentage: value before discount minus
                            // final value, in hundredths.
                            string textrw = ((p.Rekordy[i].WartoscPrzedRabatem - p.Rekordy[i].Wartosc) * 100.0M).ToString("0");
                            IntPtr ptextrw = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(textrw);
                            POS_PushRequestParam(this.hRequest, pcmd, ptextrw);
                        }
                        else
                        {
                            // For a surcharge rd "N" is pushed before rw, and rw gets final value
                            // minus value before discount, for example 10.00 raised to 11.20 gives
                            // "120".
                            cmd = "rd";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            string textrw = "N";
                            IntPtr ptextrw = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(textrw);
                            POS_PushRequestParam(this.hRequest, pcmd, ptextrw);

                            cmd = "rw";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            string textrw2 = ((p.Rekordy[i].Wartosc - p.Rekordy[i].WartoscPrzedRabatem) * 100.0M).ToString("0");
                            IntPtr ptextrw2 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(textrw2);
                            POS_PushRequestParam(this.hRequest, pcmd, ptextrw2);
                        }


                        // The discount name is cut to 25 characters through SafeSubstring.
                        if (p.Rekordy[i].NazwaRabatu != "")
                        {
                            cmd = "rn";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            string textt = Extensions.SafeSubstring(p.Rekordy[i].NazwaRabatu, 0, 25);
                            IntPtr ptextt = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(textt);
                            POS_PushRequestParam(this.hRequest, pcmd, ptextt);
                        }
                    }
                    // vt carries the slot index "0" to "6", not the rate itself; the index picks
                    // one of the seven rates read by vatget.
                    cmd = "vt";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text5 = "";


                    // An explicit letter takes priority over the numeric rate. A to G map to slot
                    // indexes 0 to 6. Any other letter leaves text5 empty, and the line is then
                    // rejected below.
                    if (p.Rekordy[i].StawkaLitera != "")
                    {
                        // The letter is matched exactly, so a lowercase "a" fits no case and
                        // leaves text5 empty.
                        switch (p.Rekordy[i].StawkaLitera)
                        {
                            case "A":
                                text5 = "0";
                                break;
                            case "B":
                                text5 = "1";
                                break;
                            case "C":
                                text5 = "2";
                                break;
                            case "D":
                                text5 = "3";
                                break;
                            case "E":
                                text5 = "4";
                                break;
                            case "F":
                                text5 = "5";
                                break;
                            case "G":
                                text5 = "6";
                                break;
                            // "23_2" searches only slots E, F and G, in that order, for a 23%
                            // rate. If none of them holds 23, text5 stays empty and the line is
                            // rejected.
                            case "23_2":
                                // After the adjustments above a slot string may be "-1" or "-2";
                                // these parse to negative numbers and can never equal 23.
                                if (Convert.ToDecimal(sVat5, System.Globalization.CultureInfo.InvariantCulture) == 23.0M)
                                {
                                    text5 = "4";
                                    // This break leaves the switch as soon as slot E matches; the
                                    // F and G branches reach the break after the else-if chain.
                                    break;
                                }
                                else if (Convert.ToDecimal(sVat6, System.Globalization.CultureInfo.InvariantCulture) == 23.0M)
                                {
                                    text5 = "5";
                                }
                                else if (Convert.ToDecimal(sVat7, System.Globalization.CultureInfo.InvariantCulture) == 23.0M)
                                {
                                    text5 = "6";
                                }
                                break;
                            // This works the same way as "23_2", but searches slots E to G for 8%.
                            case "8_2":
                                if (Convert.ToDecimal(sVat5, System.Globalization.CultureInfo.InvariantCulture) == 8.0M)
                                {
                                    text5 = "4";
                                    break;
                                }
                                else if (Convert.ToDecimal(sVat6, System.Globalization.CultureInfo.InvariantCulture) == 8.0M)
                                {
                                    text5 = "5";
                                }
                                else if (Convert.ToDecimal(sVat7, System.Globalization.CultureInfo.InvariantCulture) == 8.0M)
                                {
                                    text5 = "6";
                                }
                                break;
                        }

                    }
                    else
                    {

                        // With no letter given, the first slot whose rate equals Stawka wins. The
                        // text5 == "" guard prevents a later slot with the same rate from
                        // overwriting an earlier match.
                        if (p.Rekordy[i].Stawka == Convert.ToDecimal(sVat1, System.Globalization.CultureInfo.InvariantCulture) && text5 == "")
                            text5 = "0";

                        // Example: printer rates va 23.00, vb 8.00, vc 0.00 and an item Stawka of
                        // 8 give text5 "1"; a Stawka of 0 gives "2", and any later zero slot was
                        // already turned into "-2" so it cannot compete.
                        if (p.Rekordy[i].Stawka == Convert.ToDecimal(sVat2, System.Globalization.CultureInfo.InvariantCulture) && text5 == "")
                            text5 = "1";

                        if (p.Rekordy[i].Stawka == Convert.ToDecimal(sVat3, System.Globalization.CultureInfo.InvariantCulture) && text5 == "")
                            text5 = "2";

                        if (p.Rekordy[i].Stawka == Convert.ToDecimal(sVat4, System.Globalization.CultureInfo.InvariantCulture) && text5 == "")
                            text5 = "3";

                        if (p.Rekordy[i].Stawka == Convert.ToDecimal(sVat5, System.Globalization.CultureInfo.InvariantCulture) && text5 == "")
                            text5 = "4";

                        if (p.Rekordy[i].Stawka == Convert.ToDecimal(sVat6, System.Globalization.CultureInfo.InvariantCulture) && text5 == "")
                            text5 = "5";

                        if (p.Rekordy[i].Stawka == Convert.ToDecimal(sVat7, System.Globalization.CultureInfo.InvariantCulture) && text5 == "")
                            text5 = "6";

                    }
                    // An unmatched rate aborts the open document. The message lists all seven slot
                    // values as read and adjusted, to show what the printer offers.
                    if (text5 == "")
                    {
                        p.Status = "-2 Nieznana stawka VAT! Stawka: " + p.Rekordy[i].Stawka.ToString() + "(" + p.Rekordy[i].StawkaLitera + "), w drukarce: " + sVat1 + " " + sVat2 + " " + sVat3 + " " + sVat4 + " " + sVat5 + " " + sVat6 + " " + sVat7;
                        PosnetStopParagon();
                        return;
                    }
                    // The slot index is pushed last; the request then holds every parameter of the
                    // line and is posted.
                    IntPtr ptext5 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text5);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext5);


                    POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(this.hRequest, 3000);
                    }
                    catch (Exception ex)
                    {
                        p.Status = "-4 " + ex.Message;
                        PosnetStopParagon();
                        return;
                    }
                    // From here on a rejected line ends the call through PosnetStopParagon with
                    // the text from PobierzStatus.
                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                    {
                        p.Status = PobierzStatus();
                        PosnetStopParagon();
                        return;
                    }
                    POS_DestroyRequest(hRequest);
                }
                else
                {
                    // Deposit lines use trpack. ne is "0" for a positive quantity and "1" for zero
                    // or negative. The quantity is sent as an absolute value with three decimals,
                    // so -2 becomes "2.000".
                    cmd = "trpack";
                    // trpack does not use NazwaFormat, Nazwa, the discount fields or a VAT slot;
                    // only na, ne, il and pr are sent.
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
                    // na is pushed only for a non-empty NrPlu and carries the trimmed PLU number
                    // rather than the item name.
                    if (p.Rekordy[i].NrPlu != "")
                    {
                        cmd = "na";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text1 = p.Rekordy[i].NrPlu.Trim();
                        IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext1);
                    }
                    cmd = "ne";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text2;
                    // Example: Ilosc 3 gives ne "0"; Ilosc -1 or 0 gives ne "1".
                    if (p.Rekordy[i].Ilosc > 0.0M) text2 = "0"; else text2 = "1";
                    IntPtr ptext2 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text2);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext2);
                    cmd = "il";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text3 = (Math.Abs(p.Rekordy[i].Ilosc)).ToString("0.000").Replace(',', '.');
                    IntPtr ptext3 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text3);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext3);
                    cmd = "pr";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // The deposit price comes from Cena, not CenaPrzedRabatem, for example 0.50
                    // becomes "50".
                    string text4 = (p.Rekordy[i].Cena * 100.0m).ToString("0");
                    IntPtr ptext4 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text4);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext4);

                    POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(this.hRequest, 3000);
                    }
                    catch (Exception ex)
                    {
                        p.Status = "-4 " + ex.Message;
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

                    // A zero quantity adds to neither deposit total.
                    if (p.Rekordy[i].Ilosc > 0.0m)
                        kaucjaWPaindu += p.Rekordy[i].Wartosc;
                    // For negative quantities the absolute value is added, for example Ilosc -1
                    // with Wartosc -0.50 adds 0.50 here, while Ilosc 2 with Wartosc 1.00 added
                    // 1.00 to kaucjaWPaindu above.
                    if (p.Rekordy[i].Ilosc < 0.0m)
                        kaucjaWSpindzie += Math.Abs(p.Rekordy[i].Wartosc);

                }
            }

            // A bill-level discount is sent only when it is greater than zero.
            if (Rabat && p.RabatDokWartosc > 0.0M)
            {
                // trdiscntbill carries the name in na and the amount in rw, both for the whole
                // document.
                cmd = "trdiscntbill";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
                //nazwa
                cmd = "na";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                // RabatDokNazwa is sent without a length cut, unlike the per-line discount name.
                string text1 = p.RabatDokNazwa;
                IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                POS_PushRequestParam(this.hRequest, pcmd, ptext1);

                cmd = "rw";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                // Example: a document discount of 5.25 is sent as rw "525".
                string text2 = (p.RabatDokWartosc * 100.0M).ToString("0");
                IntPtr ptext2 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text2);
                POS_PushRequestParam(this.hRequest, pcmd, ptext2);

                POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                try
                {
                    POS_WaitForRequestCompleted2(this.hRequest, 3000);
                }
                catch (Exception ex)
                {
                    p.Status = "-4 " + ex.Message;
                    PosnetStopParagon();
                    return;
                }
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                {
                    p.Status = PobierzStatus();
                    PosnetStopParagon();
                    return;
                }
                // The discount request is destroyed before the !Zamykaj check, so a discount-only
                // call ends with no live handle in hRequest.
                POS_DestroyRequest(hRequest);
            }

            // Payments are sent only for receipts. sumaPaindu adds each amount in hundredths, so
            // 10.00 plus 5.50 gives 1550. Convert.ToInt32 limits this total to the int range.
            // The payments, the footer and trend close the receipt; the closing part carries "suma".
            if (!Zamykaj)
            {
                // Parts that do not close end here with "0 OK" and PosnetStop, without sending
                // payments, NIP, footer or trend.
                p.Status = "0 OK";
                PosnetStop();
                return;
            }

            // sumaPaindu is filled only by the receipt payment loop and later sent as fp in trend.
            int sumaPaindu = 0;
            if (!p.Faktura)
            {

                // Each payment entry gets its own trpayment request with ty, na and wa; an empty
                // Platnosci array sends no payment and leaves fp at "0".
                for (int i = 0; i < p.Platnosci.Length; i++)
                {
                    cmd = "trpayment";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
                    cmd = "ty";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // Any form not listed falls back to type "6".
                    string text0 = "6";
                    // A name equal to its form's generic word is cleared before sending. This
                    // changes p.Platnosci itself, so the caller sees the empty name afterwards.
                    if (p.Platnosci[i].Forma == "cs")
                    {
                        text0 = "0";
                        // ToLower makes the generic-word test case-insensitive, so "GOTÓWKA" is
                        // cleared as well as "gotówka".
                        if (p.Platnosci[i].Nazwa.ToLower() == "gotówka")
                            p.Platnosci[i].Nazwa = "";
                    }
                    // dc and cc both map to type "2" and clear the word "karta".
                    if (p.Platnosci[i].Forma == "dc")
                    {
                        text0 = "2";
                        if (p.Platnosci[i].Nazwa.ToLower() == "karta")
                            p.Platnosci[i].Nazwa = "";
                    }
                    if (p.Platnosci[i].Forma == "cc")
                    {
                        text0 = "2";
                        if (p.Platnosci[i].Nazwa.ToLower() == "karta")
                            p.Platnosci[i].Nazwa = "";
                    }
                    if (p.Platnosci[i].Forma == "vc")
                    {
                        text0 = "4";
                        if (p.Platnosci[i].Nazwa.ToLower() == "bon")
                            p.Platnosci[i].Nazwa = "";
                    }
                    // vs and vr both map to type "7" and clear "voucher".
                    if (p.Platnosci[i].Forma == "vs")
                    {
                        text0 = "7";
                        if (p.Platnosci[i].Nazwa.ToLower() == "voucher")
                            p.Platnosci[i].Nazwa = "";
                    }
                    if (p.Platnosci[i].Forma == "vr")
                    {
                        text0 = "7";
                        if (p.Platnosci[i].Nazwa.ToLower() == "voucher")
                            p.Platnosci[i].Nazwa = "";
                    }
                    // ot maps to "6", the same as the fallback, and clears either "inna" or
                    // "inne"; an unlisted Forma also gets "6" but keeps its name.
                    if (p.Platnosci[i].Forma == "ot")
                    {
                        text0 = "6";
                        if (p.Platnosci[i].Nazwa.ToLower() == "inna")
                            p.Platnosci[i].Nazwa = "";
                        if (p.Platnosci[i].Nazwa.ToLower() == "inne")
                            p.Platnosci[i].Nazwa = "";
                    }
                    // ty is pushed before na is built, and the name read for na is the one
                    // possibly cleared above.
                    IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext0);
                    cmd = "na";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text11 = p.Platnosci[i].Nazwa;
                    // The payment name is cut to 25 characters.
                    if (text11.Length > 25) text11 = text11.Substring(0, 25);
                    IntPtr ptext11 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text11);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext11);
                    cmd = "wa";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text1 = (p.Platnosci[i].Wartosc * 100.0M).ToString("0");
                    // wa and sumaPaindu are both derived from Wartosc * 100, the first through the
                    // "0" format and the second through Convert.ToInt32.
                    sumaPaindu += Convert.ToInt32(p.Platnosci[i].Wartosc * 100.0M);
                    IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext1);

                    POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(this.hRequest, 3000);
                    }
                    catch (Exception ex)
                    {
                        p.Status = "-4 " + ex.Message;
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
            }

            // czyIdzieFaktura becomes true only when trnipset was sent and its status was not OK;
            // it then switches the footer from till and cashier to the NIP.
            bool czyIdzieFaktura = false;

            // A rejected trnipset does not abort. It only sets czyIdzieFaktura, so the NIP is
            // printed in the footer lines instead.
            if (!p.Faktura)
            {
                // Invoices skip trnipset; their NIP went out as ni in trfvinit and trfvbuyer.
                if (p.NIPKlienta != "")
                {
                    cmd = "trnipset";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
                    cmd = "ni";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    // The NIP is sent as given; the single-space substitute does not apply because
                    // this branch runs only for a non-empty NIP.
                    string text0 = p.NIPKlienta;
                    IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext0);

                    POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(this.hRequest, 3000);
                    }
                    catch (Exception ex)
                    {
                        p.Status = "-4 " + ex.Message;
                        PosnetStopParagon();
                        return;
                    }
                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                        czyIdzieFaktura = true;
                    POS_DestroyRequest(hRequest);
                }
            }


            // ftrcfg collects cn, cc, ca, the optional bc or sn, ln and lb into one request, which
            // is posted once after all of them are pushed.
            cmd = "ftrcfg";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

            if (czyIdzieFaktura && p.NIPKlienta != "")
            {
                // A NIP longer than 17 characters is split into "NIP: " plus the NIP. The first 8
                // characters go to cn and the rest to cc. For example, an 18-character NIP yields
                // cn "NIP: " followed by its first 3 digits, and cc holds the remaining 15.
                if (p.NIPKlienta.Length > 17)
                {
                    //wyświetlanie na ekranie trzeba przerzucalc jak div komunikatu ma 8 i wiecej znakow
                    cmd = "cn";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text0 = ("NIP: " + p.NIPKlienta).Substring(0, 8);
                    IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext0);

                    cmd = "cc";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text1 = ("NIP: " + p.NIPKlienta).Substring(8);
                    IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext1);

                }
                else
                {
                    // A NIP of 17 characters or fewer goes unchanged into cc with cn set to
                    // "NIP:", for example "1234567890" gives cn "NIP:" and cc "1234567890".
                    cmd = "cn";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text0 = "NIP:";
                    IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext0);

                    cmd = "cc";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text1 = p.NIPKlienta;
                    IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext1);


                }
            }
            else
            {
                // Without a footer NIP, cn carries the till number, cut to 8 characters, and cc
                // carries the cashier name, cut to 32 characters.
                cmd = "cn";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                string text0;
                // Example: a KasaNumer of "KASA-0001", 9 characters, is sent as "KASA-000"; a
                // KasjerNazwa longer than 32 characters keeps its first 32.
                if (p.KasaNumer.Length > 8)
                {
                    text0 = p.KasaNumer.Substring(0, 8);
                    IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext0);
                }
                else
                {
                    text0 = p.KasaNumer;
                    IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext0);
                }

                cmd = "cc";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                string text1;
                if (p.KasjerNazwa.Length > 32)
                {
                    text1 = p.KasjerNazwa.Substring(0, 32);
                    IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext1);
                }
                else
                {
                    text1 = p.KasjerNazwa;
                    IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext1);
                }
            }

            // ca "1" is pushed on every path that reaches the footer, whatever went into cn and
            // cc.
            cmd = "ca";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            string text000 = "1";
            IntPtr ptext000 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text000);
            POS_PushRequestParam(this.hRequest, pcmd, ptext000);


            // bc and sn are alternatives, so one footer request never carries both.
            if (p.NrDokumentu != "")
            {
                // The document number is printed either as a barcode (bc) or as text (sn). An
                // empty number sends neither.
                if (p.NrDokumentuJakoPasek)
                {
                    cmd = "bc";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text0 = p.NrDokumentu;
                    IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext0);
                }
                else
                {
                    cmd = "sn";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    string text0 = p.NrDokumentu;
                    IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                    POS_PushRequestParam(this.hRequest, pcmd, ptext0);
                }
            }
            // p.Opis goes into ln without any length cut.
            if(p.Opis != "")
            {
                cmd = "ln";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                string text0 = p.Opis;

                IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                POS_PushRequestParam(this.hRequest, pcmd, ptext0);            
            }
            else
            {
                // An empty Opis is sent as a single space, so ln is always pushed.
                cmd = "ln";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                string text0 = " ";

                IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                POS_PushRequestParam(this.hRequest, pcmd, ptext0);
            }
            // lb "0" is likewise pushed on every footer.
            cmd = "lb";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            string text022 = "0";
            IntPtr ptext022 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text022);
            POS_PushRequestParam(this.hRequest, pcmd, ptext022);

            POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                POS_WaitForRequestCompleted2(this.hRequest, 3000);
            }
            catch (Exception ex)
            {
                p.Status = "-4 " + ex.Message;
                PosnetStopParagon();
                return;
            }
            // A rejected footer configuration aborts before trend, so trend is not sent in this
            // call.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStopParagon();
                return;
            }
            POS_DestroyRequest(hRequest);

            // trend carries the total in to, the optional deposit totals op and om, the payment
            // sum fp and the optional fe, all in one request.
            cmd = "trend";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
            cmd = "to";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            // The total is sent in hundredths and excludes deposits. Deposits taken are subtracted
            // and deposits returned are added back. Example: Suma 20.00, taken 1.00, returned 0.50
            // gives (20.00 - 1.00 + 0.50) * 100 = "1950".
            string text0test = (Convert.ToDecimal(p.Suma - kaucjaWPaindu + kaucjaWSpindzie) * 100.0M).ToString("0");
            IntPtr ptext0test = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0test);
            POS_PushRequestParam(this.hRequest, pcmd, ptext0test);
            // op and om are pushed only when the matching deposit total is positive, so a document
            // without deposits sends neither.
            if (kaucjaWPaindu > 0.0M)
            {
                cmd = "op";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                // Example: deposits taken of 1.00 give op "100"; returned deposits of 0.50 give om
                // "50".
                string text0kaucja = (Convert.ToDecimal(kaucjaWPaindu) * 100.0M).ToString("0");
                IntPtr ptext0kaucja = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0kaucja);
                POS_PushRequestParam(this.hRequest, pcmd, ptext0kaucja);
            }
            if (kaucjaWSpindzie > 0.0M)
            {
                cmd = "om";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                string text0kaucja = (Convert.ToDecimal(kaucjaWSpindzie) * 100.0M).ToString("0");
                IntPtr ptext0kaucja = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0kaucja);
                POS_PushRequestParam(this.hRequest, pcmd, ptext0kaucja);
            }
            cmd = "fp";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            // fp carries the sum of all payments in hundredths from the loop above. It stays 0 for
            // an invoice because that loop is skipped.
            string text1test = sumaPaindu.ToString("0");
            IntPtr ptext1test = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1test);
            POS_PushRequestParam(this.hRequest, pcmd, ptext1test);
            // fe is pushed on the same condition that later opens the extra-lines block: mixed
            // deposit and sale lines, or a transaction number, order number, advance number or
            // Opis2. These two conditions must stay in step.
            if ((!czyTylkoKaucja && czyKaucja) || p.NrTransakcji != "" || p.NrZamowienia != "" || p.NrZaliczki != "" || p.Opis2 != "")
            {
                // fe carries "0" whenever the extra-lines block will follow for a receipt.
                cmd = "fe";
                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                string text2test = "0";
                IntPtr ptext2test = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text2test);
                POS_PushRequestParam(this.hRequest, pcmd, ptext2test);
            }

            POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                POS_WaitForRequestCompleted2(this.hRequest, 3000);
            }
            catch (Exception ex)
            {
                p.Status = "-4 " + ex.Message;
                PosnetStopParagon();
                return;
            }
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStopParagon();
                return;
            }
            // The closing request is destroyed before the extra lines and the counter read create
            // new ones.
            POS_DestroyRequest(hRequest);

            if (!p.Faktura)
            {
                // Extra lines run only for receipts, after the main document has been closed.
                // Deposit lines come first, then the transaction number, order number, advance
                // numbers and Opis2, and finally trftrend.
                if ((czyKaucja && !czyTylkoKaucja) || p.NrTransakcji != "" || p.NrZamowienia != "" || p.NrZaliczki != "" || p.Opis2 != "")
                {
                    if (czyKaucja && !czyTylkoKaucja)
                    {
                        // Deposit records are sent again with trpackprnend, using the same ne,
                        // quantity and price rules as trpack above. This happens only when the
                        // receipt mixes deposits with sale lines.
                        for (int i = 0; i < p.Rekordy.Length; i++)
                        {
                            //wydruk kaucji
                            if (p.Rekordy[i].CzyKaucja)
                            {
                                // trpackprnend carries na, ne, il and pr built exactly like
                                // trpack, and is sent only for deposit records.
                                cmd = "trpackprnend";
                                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                                this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);
                                if (p.Rekordy[i].NrPlu != "")
                                {
                                    cmd = "na";
                                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                                    string text1 = p.Rekordy[i].NrPlu.Trim();
                                    IntPtr ptext1 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text1);
                                    POS_PushRequestParam(this.hRequest, pcmd, ptext1);
                                }
                                cmd = "ne";
                                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                                string text2;
                                if (p.Rekordy[i].Ilosc > 0.0M) text2 = "0"; else text2 = "1";
                                IntPtr ptext2 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text2);
                                POS_PushRequestParam(this.hRequest, pcmd, ptext2);
                                cmd = "il";
                                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                                string text3 = (Math.Abs(p.Rekordy[i].Ilosc)).ToString("0.000").Replace(',', '.');
                                IntPtr ptext3 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text3);
                                POS_PushRequestParam(this.hRequest, pcmd, ptext3);
                                cmd = "pr";
                                pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                                string text4 = (p.Rekordy[i].Cena * 100.0m).ToString("0");
                                IntPtr ptext4 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text4);
                                POS_PushRequestParam(this.hRequest, pcmd, ptext4);

                                POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                                try
                                {
                                    POS_WaitForRequestCompleted2(this.hRequest, 3000);
                                }
                                catch (Exception ex)
                                {
                                    p.Status = "-4 " + ex.Message;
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
                        }
                    }

                    if (p.NrTransakcji != "")
                    {

                        // The transaction number line is a trftrln with id "0" and the number in
                        // na, sent without a length cut.
                        cmd = "trftrln";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                        cmd = "id";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text11 = "0";
                        IntPtr ptext11 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text11);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext11);

                        cmd = "na";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text00 = p.NrTransakcji;
                        IntPtr ptext00 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text00);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext00);

                        POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                        try
                        {
                            POS_WaitForRequestCompleted2(this.hRequest, 3000);
                        }
                        catch (Exception ex)
                        {
                            p.Status = "-4 " + ex.Message;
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
                    if (p.NrZamowienia != "")
                    {

                        // The order number line uses id "13" and adds sw "1" and sh "1" before na;
                        // the number itself is not cut.
                        cmd = "trftrln";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                        cmd = "id";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text11 = "13";
                        IntPtr ptext11 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text11);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext11);

                        cmd = "sw";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text7 = "1";
                        IntPtr ptext7 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text7);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext7);

                        cmd = "sh";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text8 = "1";
                        IntPtr ptext8 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text8);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext8);

                        cmd = "na";
                        pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                        string text00 = p.NrZamowienia;
                        IntPtr ptext00 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text00);
                        POS_PushRequestParam(this.hRequest, pcmd, ptext00);

                        POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                        try
                        {
                            POS_WaitForRequestCompleted2(this.hRequest, 3000);
                        }
                        catch (Exception ex)
                        {
                            p.Status = "-4 " + ex.Message;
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

                    if (p.NrZaliczki != "")
                    {
                        // Each line of NrZaliczki becomes its own request, cut to 40 characters.
                        // Splitting only on '\n' keeps any '\r', and a trailing newline produces
                        // an empty final line.
                        string[] NrZaliczek = p.NrZaliczki.Split('\n');

                        // Example: "Z/1\nZ/2" produces two trftrln requests with id "10" and na
                        // "Z/1" and "Z/2"; "A\r\nB" sends "A\r" and "B".
                        foreach (var nrZaliczki in NrZaliczek)
                        {
                            string nrZaliczki2 = nrZaliczki;
                            if (nrZaliczki2.Length > 40)
                                nrZaliczki2 = nrZaliczki2.Substring(0, 40);

                            cmd = "trftrln";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                            cmd = "id";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            string text11 = "10";
                            IntPtr ptext11 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text11);
                            POS_PushRequestParam(this.hRequest, pcmd, ptext11);

                            cmd = "na";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            string text0 = nrZaliczki2;
                            IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                            POS_PushRequestParam(this.hRequest, pcmd, ptext0);

                            POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                            try
                            {
                                POS_WaitForRequestCompleted2(this.hRequest, 3000);
                            }
                            catch (Exception ex)
                            {
                                p.Status = "-4 " + ex.Message;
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
                    }

                    if (p.Opis2 != "")
                    {
                        // Opis2 follows the same per-line rules as NrZaliczki, but uses id 33.
                        string[] NrZaliczek = p.Opis2.Split('\n');

                        foreach (var nrZaliczki in NrZaliczek)
                        {
                            string nrZaliczki2 = nrZaliczki;
                            if (nrZaliczki2.Length > 40)
                                nrZaliczki2 = nrZaliczki2.Substring(0, 40);

                            cmd = "trftrln";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                            cmd = "id";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            string text11 = "33";
                            IntPtr ptext11 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text11);
                            POS_PushRequestParam(this.hRequest, pcmd, ptext11);

                            cmd = "na";
                            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                            string text0 = nrZaliczki2;
                            IntPtr ptext0 = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text0);
                            POS_PushRequestParam(this.hRequest, pcmd, ptext0);

                            POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                            try
                            {
                                POS_WaitForRequestCompleted2(this.hRequest, 3000);
                            }
                            catch (Exception ex)
                            {
                                p.Status = "-4 " + ex.Message;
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
                    }

                    // trftrend closes the block of extra lines started by the trftrln and
                    // trpackprnend requests above.
                    cmd = "trftrend";
                    // trftrend is sent once, after all deposit, transaction, order, advance and
                    // Opis2 lines, and its failure aborts through PosnetStopParagon like those
                    // lines.
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

                    POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
                    try
                    {
                        POS_WaitForRequestCompleted2(this.hRequest, 3000);
                    }
                    catch (Exception ex)
                    {
                        p.Status = "-4 " + ex.Message;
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
            }
            //get nr dok
            string sNrDok = new string(' ', 10);
            // pNrDok receives the counter answer; like the other buffers it is sized by ten
            // spaces.
            IntPtr pNrDok = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sNrDok);
            // scnt returns the counters after closing. bn is read for a receipt and fn for an
            // invoice, so the field must match the branch that opened the document. The 10-space
            // buffer limits the value to 10 characters.
            cmd = "scnt";
            pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
            // scnt runs on every path that sent trend in this call, for receipts and invoices
            // alike, after any extra lines.
            this.hRequest = POS_CreateRequest(hLocalDevice, pcmd);

            POS_PostRequest(this.hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                POS_WaitForRequestCompleted2(this.hRequest, 3000);
            }
            catch (Exception ex)
            {
                p.Status = "-4 " + ex.Message;
                PosnetStopParagon();
                return;
            }
            // This check uses PosnetStop rather than PosnetStopParagon because the document has
            // already been closed by trend at this point.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                p.Status = PobierzStatus();
                PosnetStop();
                return;
            }
            else
            {
                if (!p.Faktura)
                {
                    cmd = "bn";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    POS_GetResponseValue(hRequest, pcmd, pNrDok, 10);
                    sNrDok = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pNrDok);
                }
                else
                {
                    cmd = "fn";
                    pcmd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cmd);
                    POS_GetResponseValue(hRequest, pcmd, pNrDok, 10);
                    // The invoice counter from fn is read into the same buffer, and it also ends
                    // up in p.NrParagonu unless every record was a deposit.
                    sNrDok = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pNrDok);
                }

                // A receipt made only of deposits reports "0" as its number instead of the counter
                // read from the printer.
                if(!czyTylkoKaucja)
                    p.NrParagonu = sNrDok;
                else
                    p.NrParagonu = "0";    //kaucja 0 zero

                // Example: a receipt with sale lines whose bn reads "123" ends with NrParagonu
                // "123" and Status "0 OK".
                p.Status = "0 OK";
                PosnetStop();
                return;
            }
        }
    }
}
