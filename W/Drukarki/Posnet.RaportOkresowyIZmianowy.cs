/*
 * Implements the Posnet versions of the fiscal printer operations: a periodic report, a shift
 * report, a device test and opening the cash drawer. Each operation opens the device with
 * PosnetStart, runs native POS_ requests one at a time and closes with PosnetStop. Each request
 * follows the same sequence: create, push parameters, post, wait, check status, read response
 * fields, destroy. The request handle field hRequest and the device field hLocalDevice are shared
 * by all of them. Each outcome goes into the Status of the passed object: "0 OK", "-4 " plus an
 * exception message, or the text from PobierzStatus.
 */
using System;
using System.Runtime.InteropServices;   // do wywolan DLL

using WydrukiFiskalne;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Logs in, reads the seven VAT rates (vatget) and the receipt totals and counters (stot),
        /// then prints the periodic report for o.DataOd to o.DataDo. The values read earlier are
        /// copied into o.KluczeIWartosci only after the report request succeeds. Every earlier exit
        /// leaves the dictionary untouched by this method.
        /// </summary>
        public override void DrukujRaportOkresowy (RaportOkresowy o)
        {
            // If the device cannot be opened, the method returns before sending any request and
            // does not set o.Status itself.
            if (! PosnetStart ())
                return;

            // The login request goes through the PosnetCreateRequest / PosnetRequestParam helpers,
            // unlike the later requests, which call the POS_ functions directly. Its parameters
            // are the cashier name ("na") and the cash register number ("nk").
            PosnetCreateRequest ("login");

            // tymczasowo:
            if (o.NazwaKasjera.Length > 32)
            {
                // Names longer than 32 characters are cut to their first 32. A 40-character name
                // therefore sends characters 0 to 31.
                PosnetRequestParam("na", o.NazwaKasjera.Substring(0, 32));
            }
            else
            {
                // Names of 32 characters or fewer are sent unchanged.
                PosnetRequestParam("na", o.NazwaKasjera);
            }

            // tymczasowo:
            if (o.NumerKasy.Length > 8)
            {
                // The register number is capped at 8 characters, so "123456789" is sent as
                // "12345678".
                PosnetRequestParam("nk", o.NumerKasy.Substring(0, 8));
            }
            else
            {
                PosnetRequestParam("nk", o.NumerKasy);
            }

            // A nonzero result stores the device status in o.Status but does not end the method.
            // The VAT, totals and report steps still run, and if they succeed the final "0 OK"
            // replaces this status.
            if (PosnetPostRequestWithStatus() != 0)
            {
                o.Status = PobierzStatus();
            }

            //------------ WWW STAW VAT ---------------

            string results1 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            // StringToHGlobalAnsi copies the ten spaces plus a terminating zero into unmanaged
            // memory, giving an 11-byte buffer. Each rate read below passes a size of 10, which
            // stays inside that allocation.
            IntPtr ptrResults1 = Marshal.StringToHGlobalAnsi(results1);

            string results2 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults2 = Marshal.StringToHGlobalAnsi(results2);

            string results3 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults3 = Marshal.StringToHGlobalAnsi(results3);

            string results4 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults4 = Marshal.StringToHGlobalAnsi(results4);

            string results5 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults5 = Marshal.StringToHGlobalAnsi(results5);

            string results6 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults6 = Marshal.StringToHGlobalAnsi(results6);

            string results7 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            // Buffers 1 to 7 hold the rates for letters A to G, in the same order as the response
            // fields va to vg and the keys stawkaA to stawkaG.
            IntPtr ptrResults7 = Marshal.StringToHGlobalAnsi(results7);


            // cmd and cmdPtr are reused for every command name and field name. Each assignment to
            // cmdPtr makes a new unmanaged ANSI copy, because the POS_ calls take pointers, not
            // managed strings.
            string cmd;
            IntPtr cmdPtr;

            // value and valuePtr carry only the parameter values pushed onto the report request.
            string value;
            IntPtr valuePtr;

            cmd = "vatget";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // The new request replaces whatever the shared hRequest field held. That is why the
            // vatget and stot blocks each destroy their request before the next one is created.
            hRequest = POS_CreateRequest(hLocalDevice, cmdPtr);
            // The request is posted in spool mode, and the method then waits for it explicitly.
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            // The wait's return value is ignored. Success is decided only by POS_GetRequestStatus
            // below.
            POS_WaitForRequestCompleted(hRequest, 5000);

            // A failed vatget ends the method with the device status and no report printed.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                o.Status = PobierzStatus();
                // The request is destroyed before the device is closed, on this early exit as well
                // as on the normal path.
                POS_DestroyRequest(hRequest);
                PosnetStop();
                return;
            }

            // va through vg are seven fields of the one completed vatget request, each read into
            // its own buffer.
            cmd = "va";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // The device fills the buffer, and PtrToStringAnsi then reads up to the first zero
            // byte. Any spaces the device leaves in place stay in the string.
            POS_GetResponseValue(hRequest, cmdPtr, ptrResults1, 10);
            results1 = Marshal.PtrToStringAnsi(ptrResults1);

            // Convert.ToDecimal parses with the current culture. 101 becomes an empty string, 100
            // becomes "ZW", and anything else keeps its text with commas turned into dots. For
            // example, "23,00" under a comma-decimal culture parses to 23, matches neither code
            // and becomes "23.00". A string that cannot be parsed throws, and this method has no
            // handler for it.
            if (Convert.ToDecimal(results1) == 101)
                results1 = "";
            else if (Convert.ToDecimal(results1) == 100)
                results1 = "ZW";
            else
                results1 = results1.Replace(',', '.');
            
            // Rate B is read and decoded exactly like rate A, including the 101 and 100 special
            // values.
            cmd = "vb";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults2, 10);
            results2 = Marshal.PtrToStringAnsi(ptrResults2);

            if (Convert.ToDecimal(results2) == 101)
                results2 = "";
            else if (Convert.ToDecimal(results2) == 100)
                results2 = "ZW";
            else
                results2 = results2.Replace(',', '.');

            // Rate C, same decoding.
            cmd = "vc";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults3, 10);
            results3 = Marshal.PtrToStringAnsi(ptrResults3);

            if (Convert.ToDecimal(results3) == 101)
                results3 = "";
            else if (Convert.ToDecimal(results3) == 100)
                results3 = "ZW";
            else
                results3 = results3.Replace(',', '.');

            // Rate D, same decoding.
            cmd = "vd";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults4, 10);
            results4 = Marshal.PtrToStringAnsi(ptrResults4);

            if (Convert.ToDecimal(results4) == 101)
                results4 = "";
            else if (Convert.ToDecimal(results4) == 100)
                results4 = "ZW";
            else
                results4 = results4.Replace(',', '.');

            // Rate E, same decoding.
            cmd = "ve";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults5, 10);
            results5 = Marshal.PtrToStringAnsi(ptrResults5);

            if (Convert.ToDecimal(results5) == 101)
                results5 = "";
            else if (Convert.ToDecimal(results5) == 100)
                results5 = "ZW";
            else
                results5 = results5.Replace(',', '.');

            // Rate F, same decoding.
            cmd = "vf";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults6, 10);
            results6 = Marshal.PtrToStringAnsi(ptrResults6);

            if (Convert.ToDecimal(results6) == 101)
                results6 = "";
            else if (Convert.ToDecimal(results6) == 100)
                results6 = "ZW";
            else
                results6 = results6.Replace(',', '.');

            // Rate G, the last of the seven rates.
            cmd = "vg";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults7, 10);
            results7 = Marshal.PtrToStringAnsi(ptrResults7);

            if (Convert.ToDecimal(results7) == 101)
                results7 = "";
            else if (Convert.ToDecimal(results7) == 100)
                results7 = "ZW";
            else
                results7 = results7.Replace(',', '.');

            // The vatget request is destroyed only after all seven values have been copied into
            // managed strings.
            POS_DestroyRequest(hRequest);

            //------------ TOTALE ---------------

            string results10 = "                    ";   // 20 bajtow - totale paragonow    
            // Twenty spaces plus the terminator give a 21-byte buffer, and each totals read passes
            // size 20. Buffers 10 to 16 line up with fields pa to pg and keys totalParagA to
            // totalParagG.
            IntPtr ptrResults10 = Marshal.StringToHGlobalAnsi(results10);

            string results11 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults11 = Marshal.StringToHGlobalAnsi(results11);

            string results12 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults12 = Marshal.StringToHGlobalAnsi(results12);

            string results13 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults13 = Marshal.StringToHGlobalAnsi(results13);

            string results14 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults14 = Marshal.StringToHGlobalAnsi(results14);

            string results15 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults15 = Marshal.StringToHGlobalAnsi(results15);

            string results16 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults16 = Marshal.StringToHGlobalAnsi(results16);

            // The receipt counter buffer is allocated with twenty spaces, but the read below for
            // field pn passes size 10.
            string results17 = "                    ";   // 10 bajtow - licznik paragonow    
            IntPtr ptrResults17 = Marshal.StringToHGlobalAnsi(results17);

            string results18 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults18 = Marshal.StringToHGlobalAnsi(results18);

            // The cancelled-receipt counter buffer is also twenty spaces wide and is read with
            // size 10 from field cn.
            string results19 = "                    ";   // 10 bajtow - licznik paragonow    
            IntPtr ptrResults19 = Marshal.StringToHGlobalAnsi(results19);

            cmd = "stot";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // The stot request reuses hRequest, which is safe because the vatget request was
            // already destroyed.
            hRequest = POS_CreateRequest(hLocalDevice, cmdPtr);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            // As with vatget, only the status check that follows decides whether the totals can be
            // read.
            POS_WaitForRequestCompleted(hRequest, 5000);

            // A failed stot ends the method with the device status and no report printed.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                o.Status = PobierzStatus();
                POS_DestroyRequest(hRequest);
                PosnetStop();
                return;
            }

            // pa through pg are the per-rate receipt totals, which the code treats as whole
            // numbers in hundredths.
            cmd = "pa";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults10, 20);
            results10 = Marshal.PtrToStringAnsi(ptrResults10);

            try
            {
                // The integer is split into units and hundredths. "12345" gives 12345/100 = 123
                // and 12345%100 = 45, so "123.45". "7" gives "0.07".
                results10 = ( Convert.ToInt32(results10) / 100 ).ToString() + "." + ( Convert.ToInt32(results10) % 100 ).ToString("00");
            }
            catch
            {
                // Any parse failure lands here: text that is not an integer, or a value above
                // Int32.MaxValue (2147483647, i.e. 21474836.47). As a result, a real zero and an
                // unreadable total both appear as "0.00".
                results10 = "0.00";
            }

            cmd = "pb";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults11, 20);
            results11 = Marshal.PtrToStringAnsi(ptrResults11);

            try
            {
                // Total for rate B, same hundredths conversion and "0.00" fallback.
                results11 = ( Convert.ToInt32(results11) / 100 ).ToString() + "." + ( Convert.ToInt32(results11) % 100 ).ToString("00");
            }
            catch
            {
                results11 = "0.00";
            }

            cmd = "pc";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults12, 20);
            results12 = Marshal.PtrToStringAnsi(ptrResults12);

            try
            {
                // Total for rate C, same conversion.
                results12 = ( Convert.ToInt32(results12) / 100 ).ToString() + "." + ( Convert.ToInt32(results12) % 100 ).ToString("00");
            }
            catch
            {
                results12 = "0.00";
            }

            cmd = "pd";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults13, 20);
            results13 = Marshal.PtrToStringAnsi(ptrResults13);

            try
            {
                // Total for rate D, same conversion.
                results13 = ( Convert.ToInt32(results13) / 100 ).ToString() + "." + ( Convert.ToInt32(results13) % 100 ).ToString("00");
            }
            catch
            {
                results13 = "0.00";
            }

            cmd = "pe";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults14, 20);
            results14 = Marshal.PtrToStringAnsi(ptrResults14);

            try
            {
                // Total for rate E, same conversion.
                results14 = ( Convert.ToInt32(results14) / 100 ).ToString() + "." + ( Convert.ToInt32(results14) % 100 ).ToString("00");
            }
            catch
            {
                results14 = "0.00";
            }

            cmd = "pf";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults15, 20);
            results15 = Marshal.PtrToStringAnsi(ptrResults15);

            try
            {
                // Total for rate F, same conversion.
                results15 = ( Convert.ToInt32(results15) / 100 ).ToString() + "." + ( Convert.ToInt32(results15) % 100 ).ToString("00");
            }
            catch
            {
                results15 = "0.00";
            }

            cmd = "pg";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults16, 20);
            results16 = Marshal.PtrToStringAnsi(ptrResults16);

            try
            {
                // Total for rate G, same conversion.
                results16 = ( Convert.ToInt32(results16) / 100 ).ToString() + "." + ( Convert.ToInt32(results16) % 100 ).ToString("00");
            }
            catch
            {
                results16 = "0.00";
            }

            cmd = "ct";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // The ct field goes into buffer 18. It is later stored as totalParagAnulowane, the
            // cancelled-receipts total.
            POS_GetResponseValue(hRequest, cmdPtr, ptrResults18, 20);
            results18 = Marshal.PtrToStringAnsi(ptrResults18);

            try
            {
                // The ct amount is converted with the same hundredths formula and the same "0.00"
                // fallback as the per-rate totals.
                results18 = ( Convert.ToInt32(results18) / 100 ).ToString() + "." + ( Convert.ToInt32(results18) % 100 ).ToString("00");
            }
            catch
            {
                results18 = "0.00";
            }

            cmd = "cn";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // The cancelled-receipt counter is stored as returned, with no scaling and no parse.
            POS_GetResponseValue(hRequest, cmdPtr, ptrResults19, 10);
            results19 = Marshal.PtrToStringAnsi(ptrResults19);

            cmd = "pn";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // The receipt counter is also kept as returned text.
            POS_GetResponseValue(hRequest, cmdPtr, ptrResults17, 10);
            // pn goes into buffer 17 and becomes licznikParag without any numeric check, so
            // whatever text the device returns passes straight through.
            results17 = Marshal.PtrToStringAnsi(ptrResults17);

            // All stot fields are copied before the request is destroyed. From here on, results1
            // to results19 are plain managed strings waiting for the report outcome.
            POS_DestroyRequest(hRequest);

            //------------ RAPORT OKRESOWY ---------------
            cmd = "periodicrepbydates";
            // The periodic report is requested by date range.
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            hRequest = POS_CreateRequest(hLocalDevice, cmdPtr);

            cmd = "fd";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);
            value = o.DataOd;
            valuePtr = Marshal.StringToHGlobalAnsi(value);
            // DataOd is pushed as "fd" exactly as given. No date formatting or validation happens
            // in this method.
            POS_PushRequestParam(hRequest, cmdPtr, valuePtr);

            cmd = "td";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);
            value = o.DataDo;
            valuePtr = Marshal.StringToHGlobalAnsi(value);
            // DataDo is pushed as "td", also exactly as given.
            POS_PushRequestParam(hRequest, cmdPtr, valuePtr);

            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

            try
            {
                // Unlike the earlier 5000 waits, the report uses POS_WaitForRequestCompleted2 with
                // 3000 inside a try block, so an exception from the wait can be turned into a
                // status.
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
                // The exception's message is stored after the code -4, in the same "code text"
                // shape as "0 OK".
                o.Status = "-4 " + e.Message;
                PosnetStop();
                return;
            }

            // A report that finished with a non-OK status ends the method here. The rates and
            // totals already read are discarded, and the status comes from the device.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                o.Status = PobierzStatus();
                PosnetStop();
                return;
            }

            // This point is reached only when login, vatget, stot and the report have all run and
            // the last three succeeded. Rates are stored as decoded: "", "ZW" or a dotted number.
            o.KluczeIWartosci["stawkaA"] = results1;
            o.KluczeIWartosci["stawkaB"] = results2;
            o.KluczeIWartosci["stawkaC"] = results3;
            o.KluczeIWartosci["stawkaD"] = results4;
            o.KluczeIWartosci["stawkaE"] = results5;
            o.KluczeIWartosci["stawkaF"] = results6;
            o.KluczeIWartosci["stawkaG"] = results7;

            // Totals are stored as "units.hundredths" strings, or "0.00" where parsing failed.
            o.KluczeIWartosci["totalParagA"] = results10;
            o.KluczeIWartosci["totalParagB"] = results11;
            o.KluczeIWartosci["totalParagC"] = results12;
            o.KluczeIWartosci["totalParagD"] = results13;
            o.KluczeIWartosci["totalParagE"] = results14;
            o.KluczeIWartosci["totalParagF"] = results15;
            o.KluczeIWartosci["totalParagG"] = results16;

            // Both counters are stored as the raw text returned by the device.
            o.KluczeIWartosci["licznikParag"] = results17;

            o.KluczeIWartosci["totalParagAnulowane"] = results18;
            o.KluczeIWartosci["licznikParagAnulowane"] = results19;

            // "0 OK" is set last, replacing any status recorded by the failed login check above.
            o.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Prints the shift report for z.NazwaZmiany, optionally with zeroing. It uses the same
        /// vatget and stot reads and the same dictionary filling as the periodic report, but sends
        /// no login request first.
        /// </summary>
        public override void DrukujRaportZmianowy (RaportZmianowy z)
        {
            // If the device does not open, the method returns without setting z.Status itself.
            if (! PosnetStart ())
                return;

            //------------ WWW STAW VAT ---------------
            string results1 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            // This is the same 11-byte rate buffer setup as in the periodic report, one buffer per
            // letter A to G.
            IntPtr ptrResults1 = Marshal.StringToHGlobalAnsi(results1);

            string results2 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults2 = Marshal.StringToHGlobalAnsi(results2);

            string results3 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults3 = Marshal.StringToHGlobalAnsi(results3);

            string results4 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults4 = Marshal.StringToHGlobalAnsi(results4);

            string results5 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults5 = Marshal.StringToHGlobalAnsi(results5);

            string results6 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults6 = Marshal.StringToHGlobalAnsi(results6);

            string results7 = "          ";   // 5 bajtow + 5 akurat na wiekie stawki (liczniki)
            IntPtr ptrResults7 = Marshal.StringToHGlobalAnsi(results7);


            string cmd;
            IntPtr cmdPtr;

            string value;
            IntPtr valuePtr;

            cmd = "vatget";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // vatget runs just as in the periodic report, reusing the shared hRequest field.
            hRequest = POS_CreateRequest(hLocalDevice, cmdPtr);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);

            // A failed vatget ends the method with the device status in z.Status.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                z.Status = PobierzStatus();
                // The request is destroyed before closing, so this early exit releases the handle
                // the same way the normal path does.
                POS_DestroyRequest(hRequest);
                PosnetStop();
                return;
            }

            cmd = "va";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults1, 10);
            results1 = Marshal.PtrToStringAnsi(ptrResults1);

            // Same decoding as the periodic report: 101 becomes "", 100 becomes "ZW", and anything
            // else has commas turned into dots. The parse depends on the current culture.
            if (Convert.ToDecimal(results1) == 101)
                results1 = "";
            else if (Convert.ToDecimal(results1) == 100)
                results1 = "ZW";
            else
                results1 = results1.Replace(',', '.');

            cmd = "vb";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults2, 10);
            results2 = Marshal.PtrToStringAnsi(ptrResults2);

            // Rate B, same decoding.
            if (Convert.ToDecimal(results2) == 101)
                results2 = "";
            else if (Convert.ToDecimal(results2) == 100)
                results2 = "ZW";
            else
                results2 = results2.Replace(',', '.');

            cmd = "vc";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults3, 10);
            results3 = Marshal.PtrToStringAnsi(ptrResults3);

            // Rate C, same decoding.
            if (Convert.ToDecimal(results3) == 101)
                results3 = "";
            else if (Convert.ToDecimal(results3) == 100)
                results3 = "ZW";
            else
                results3 = results3.Replace(',', '.');

            cmd = "vd";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults4, 10);
            results4 = Marshal.PtrToStringAnsi(ptrResults4);

            // Rate D, same decoding.
            if (Convert.ToDecimal(results4) == 101)
                results4 = "";
            else if (Convert.ToDecimal(results4) == 100)
                results4 = "ZW";
            else
                results4 = results4.Replace(',', '.');

            cmd = "ve";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults5, 10);
            results5 = Marshal.PtrToStringAnsi(ptrResults5);

            // Rate E, same decoding.
            if (Convert.ToDecimal(results5) == 101)
                results5 = "";
            else if (Convert.ToDecimal(results5) == 100)
                results5 = "ZW";
            else
                results5 = results5.Replace(',', '.');

            cmd = "vf";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults6, 10);
            results6 = Marshal.PtrToStringAnsi(ptrResults6);

            // Rate F, same decoding.
            if (Convert.ToDecimal(results6) == 101)
                results6 = "";
            else if (Convert.ToDecimal(results6) == 100)
                results6 = "ZW";
            else
                results6 = results6.Replace(',', '.');

            cmd = "vg";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults7, 10);
            results7 = Marshal.PtrToStringAnsi(ptrResults7);

            // Rate G, same decoding.
            if (Convert.ToDecimal(results7) == 101)
                results7 = "";
            else if (Convert.ToDecimal(results7) == 100)
                results7 = "ZW";
            else
                results7 = results7.Replace(',', '.');

            // All seven rates have been copied into managed strings before this destroy.
            POS_DestroyRequest(hRequest);


            //------------ TOTALE ---------------
            string results10 = "                    ";   // 20 bajtow - totale paragonow    
            // These 21-byte buffers are read with size 20, one per total from pa to pg, plus ct.
            IntPtr ptrResults10 = Marshal.StringToHGlobalAnsi(results10);

            string results11 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults11 = Marshal.StringToHGlobalAnsi(results11);

            string results12 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults12 = Marshal.StringToHGlobalAnsi(results12);

            string results13 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults13 = Marshal.StringToHGlobalAnsi(results13);

            string results14 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults14 = Marshal.StringToHGlobalAnsi(results14);

            string results15 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults15 = Marshal.StringToHGlobalAnsi(results15);

            string results16 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults16 = Marshal.StringToHGlobalAnsi(results16);

            string results17 = "                    ";   // 10 bajtow - licznik paragonow    
            IntPtr ptrResults17 = Marshal.StringToHGlobalAnsi(results17);

            string results18 = "                    ";   // 20 bajtow - totale paragonow    
            IntPtr ptrResults18 = Marshal.StringToHGlobalAnsi(results18);

            string results19 = "                    ";   // 10 bajtow - licznik paragonow    
            IntPtr ptrResults19 = Marshal.StringToHGlobalAnsi(results19);

            cmd = "stot";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // stot is created only after the vatget request has been destroyed.
            hRequest = POS_CreateRequest(hLocalDevice, cmdPtr);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);

            // A failed stot ends the method with the device status in z.Status.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                z.Status = PobierzStatus();
                POS_DestroyRequest(hRequest);
                PosnetStop();
                return;
            }

            cmd = "pa";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults10, 20);
            results10 = Marshal.PtrToStringAnsi(ptrResults10);

            try
            {
                // The amount in hundredths is split the same way here: "250" becomes "2.50", and a
                // failed parse becomes "0.00".
                results10 = ( Convert.ToInt32(results10) / 100 ).ToString() + "." + ( Convert.ToInt32(results10) % 100 ).ToString("00");
            }
            catch
            {
                results10 = "0.00";
            }

            cmd = "pb";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults11, 20);
            results11 = Marshal.PtrToStringAnsi(ptrResults11);

            try
            {
                // Rate B total, same conversion.
                results11 = ( Convert.ToInt32(results11) / 100 ).ToString() + "." + ( Convert.ToInt32(results11) % 100 ).ToString("00");
            }
            catch
            {
                results11 = "0.00";
            }

            cmd = "pc";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults12, 20);
            results12 = Marshal.PtrToStringAnsi(ptrResults12);

            try
            {
                // Rate C total, same conversion.
                results12 = ( Convert.ToInt32(results12) / 100 ).ToString() + "." + ( Convert.ToInt32(results12) % 100 ).ToString("00");
            }
            catch
            {
                results12 = "0.00";
            }

            cmd = "pd";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults13, 20);
            results13 = Marshal.PtrToStringAnsi(ptrResults13);

            try
            {
                // Rate D total, same conversion.
                results13 = ( Convert.ToInt32(results13) / 100 ).ToString() + "." + ( Convert.ToInt32(results13) % 100 ).ToString("00");
            }
            catch
            {
                results13 = "0.00";
            }

            cmd = "pe";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults14, 20);
            results14 = Marshal.PtrToStringAnsi(ptrResults14);

            try
            {
                // Rate E total, same conversion.
                results14 = ( Convert.ToInt32(results14) / 100 ).ToString() + "." + ( Convert.ToInt32(results14) % 100 ).ToString("00");
            }
            catch
            {
                results14 = "0.00";
            }

            cmd = "pf";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults15, 20);
            results15 = Marshal.PtrToStringAnsi(ptrResults15);

            try
            {
                // Rate F total, same conversion.
                results15 = ( Convert.ToInt32(results15) / 100 ).ToString() + "." + ( Convert.ToInt32(results15) % 100 ).ToString("00");
            }
            catch
            {
                results15 = "0.00";
            }

            cmd = "pg";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults16, 20);
            results16 = Marshal.PtrToStringAnsi(ptrResults16);

            try
            {
                // Rate G total, same conversion.
                results16 = ( Convert.ToInt32(results16) / 100 ).ToString() + "." + ( Convert.ToInt32(results16) % 100 ).ToString("00");
            }
            catch
            {
                results16 = "0.00";
            }

            cmd = "ct";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults18, 20);
            results18 = Marshal.PtrToStringAnsi(ptrResults18);

            try
            {
                // The cancelled-receipts total from ct gets the same hundredths formatting.
                results18 = ( Convert.ToInt32(results18) / 100 ).ToString() + "." + ( Convert.ToInt32(results18) % 100 ).ToString("00");
            }
            catch
            {
                results18 = "0.00";
            }

            cmd = "cn";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults19, 10);
            // The cn counter is kept as raw text, read with size 10.
            results19 = Marshal.PtrToStringAnsi(ptrResults19);

            cmd = "pn";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            POS_GetResponseValue(hRequest, cmdPtr, ptrResults17, 10);
            // The pn receipt counter is also kept as raw text.
            results17 = Marshal.PtrToStringAnsi(ptrResults17);

            POS_DestroyRequest(hRequest);

            // Raport Zmianowy
            cmd = "shiftrep";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);

            // The shift report is a new request on hRequest, created after the stot request was
            // destroyed.
            hRequest = POS_CreateRequest(hLocalDevice, cmdPtr);

            cmd = "sh";
            cmdPtr = Marshal.StringToHGlobalAnsi(cmd);
            value = z.NazwaZmiany;
            if (value.Length > 8)
                value = value.Substring(0, 8);
            valuePtr = Marshal.StringToHGlobalAnsi(value);
            POS_PushRequestParam(hRequest, cmdPtr, valuePtr);

            // The "zr" parameter is pushed, always with value "1", only when Zerowanie is true.
            // Otherwise the request carries no "zr" parameter at all.
            if(z.Zerowanie)
            {
                cmd = "zr";
                cmdPtr = Marshal.StringToHGlobalAnsi(cmd);
                value = "1";
                valuePtr = Marshal.StringToHGlobalAnsi(value);
                POS_PushRequestParam(hRequest, cmdPtr, valuePtr);
            }

            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

            try
            {
                // The wait uses the same 3000 timeout inside a try block as the periodic report,
                // so an exception becomes a "-4" status instead of leaving the method.
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
                z.Status = "-4 " + e.Message;
                PosnetStop();
                return;
            }

            // On a non-OK report status the values read earlier are dropped and z.KluczeIWartosci
            // is left untouched.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                z.Status = PobierzStatus();
                PosnetStop();
                return;
            }

            // The same keys as the periodic report are written, with the same formats, but only
            // after the shift report succeeded.
            z.KluczeIWartosci["stawkaA"] = results1;
            z.KluczeIWartosci["stawkaB"] = results2;
            z.KluczeIWartosci["stawkaC"] = results3;
            z.KluczeIWartosci["stawkaD"] = results4;
            z.KluczeIWartosci["stawkaE"] = results5;
            z.KluczeIWartosci["stawkaF"] = results6;
            z.KluczeIWartosci["stawkaG"] = results7;

            z.KluczeIWartosci["totalParagA"] = results10;
            z.KluczeIWartosci["totalParagB"] = results11;
            z.KluczeIWartosci["totalParagC"] = results12;
            z.KluczeIWartosci["totalParagD"] = results13;
            z.KluczeIWartosci["totalParagE"] = results14;
            z.KluczeIWartosci["totalParagF"] = results15;
            z.KluczeIWartosci["totalParagG"] = results16;

            z.KluczeIWartosci["licznikParag"] = results17;

            z.KluczeIWartosci["totalParagAnulowane"] = results18;
            z.KluczeIWartosci["licznikParagAnulowane"] = results19;

            // Success is reported only after every step passed. Unlike the periodic report, no
            // earlier step here writes a status that this line would replace.
            z.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Opens and closes the device without sending any request, so "0 OK" means only that
        /// PosnetStart succeeded.
        /// </summary>
        public override void TestDrukarki (Test t)
        {
            if (! PosnetStart ())
                return;

            t.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Sends the opendrwr request and reports its status in s.Status. Both branches close the
        /// device.
        /// </summary>
        public override void WysunSzuflade(Szuflada s)
        {
            if (! PosnetStart ())
                return;

            string command = "opendrwr";
            IntPtr commandPtr = Marshal.StringToHGlobalAnsi(command);

            hRequest = POS_CreateRequest(hLocalDevice, commandPtr);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            // The wait result is ignored here as well, and the status check that follows decides
            // the outcome.
            POS_WaitForRequestCompleted(hRequest, 5000);

            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                // A non-OK request status is reported as the text from PobierzStatus.
                s.Status = PobierzStatus();
                PosnetStop();
            }
            else
            {
                s.Status = "0 OK";
                PosnetStop();
            }
        }
    }
}
