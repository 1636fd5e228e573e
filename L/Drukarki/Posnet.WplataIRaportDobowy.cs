/*
 * Implements two DrukarkaFiskalna overrides on the partial Posnet class that drive the fiscal
 * device through the POS_ interop calls and the Posnet helper methods. DrukujWplateWyplate logs
 * the cashier in, then posts one "cash" request carrying an amount in hundredths and the CzyWplata
 * flag. DrukujRaportDobowy logs in, reads seven rate values ("vatget") and the per-rate totals and
 * counters ("stot"), optionally prints r.Opis on form "200", runs "dailyrep", rereads totals plus
 * "no" and "da" with "fmrecrd", and publishes the results to r.KluczeIWartosci and an optional
 * semicolon-separated file. Both methods call PosnetStart first, build and post requests on the
 * shared hRequest field against hLocalDevice, and call PosnetStop (or PosnetStopFormatka while a
 * form is open) before every return that follows a successful start. Outcomes reach the caller
 * only through the Status string of the passed object and, for the report, its dictionary.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using WydrukiFiskalne;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Sends the login and then one "cash" request. w.Status ends as "0 OK" only when the cash
        /// request reports POSNET_STATUS_OK; otherwise it holds PobierzStatus(). CzyWplata is sent
        /// as the "wp" parameter through int.ToString, so this code gives no meaning to particular
        /// values.
        /// </summary>
        public override void DrukujWplateWyplate(WplataWyplata w, int CzyWplata)
        {

            // When PosnetStart returns false, the method leaves without touching w.Status and
            // without calling PosnetStop. The caller then sees whatever status the object already
            // had.
            if (!PosnetStart())
            {
                return;
            }
            // Login comes first. The cashier name is cut to its first 32 characters and the
            // register number to its first 8 before sending, so a 40-character name sends
            // characters 0 to 31. Both Length checks need non-null strings.
            PosnetCreateRequest("login");
            if (w.NazwaKasjera.Length > 32)
            {
                PosnetRequestParam("na", w.NazwaKasjera.Substring(0, 32));
            }
            else
            {
                PosnetRequestParam("na", w.NazwaKasjera);
            }
            if (w.NumerKasy.Length > 8)
            {
                PosnetRequestParam("nk", w.NumerKasy.Substring(0, 8));
            }
            else
            {
                PosnetRequestParam("nk", w.NumerKasy);
            }

            // A failed login only records the status. Execution continues to the cash request,
            // whose outcome overwrites w.Status either way.
            if (PosnetPostRequestWithStatus() != 0)
            {
                w.Status = PobierzStatus();
            }

            // From here on, the request is built with raw POS_ calls on the hRequest field instead
            // of the Posnet helpers. Each parameter name and value is marshalled to ANSI unmanaged
            // memory.
            IntPtr lNazwa = Marshal.StringToHGlobalAnsi("cash");
            hRequest = POS_CreateRequest(hLocalDevice, lNazwa);
            IntPtr lwart = Marshal.StringToHGlobalAnsi("kw");
            // Kwota is turned into hundredths. Dots become commas, Convert.ToDecimal parses with
            // the current culture, the result is multiplied by 100, and formatting with "0" drops
            // any remaining fraction by rounding. Under a comma-decimal culture, "12.34" becomes
            // "12,34", then 12.34, then 1234.00, and finally "1234". Text that does not parse
            // raises an exception that this method does not catch.
            IntPtr lval = Marshal.StringToHGlobalAnsi((Convert.ToDecimal(w.Kwota.Replace('.', ',')) * 100).ToString("0"));
            POS_PushRequestParam(hRequest, lwart, lval);
            lwart = Marshal.StringToHGlobalAnsi("wp");
            lval = Marshal.StringToHGlobalAnsi(CzyWplata.ToString());
            POS_PushRequestParam(hRequest, lwart, lval);
            // The request is spooled and then awaited with 5000 as the wait argument. The wait's
            // result is not checked, so success is judged only by POS_GetRequestStatus afterwards.
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                w.Status = PobierzStatus();
                PosnetStop();
                return;
            }
            // Reaching this line means the cash request reported POSNET_STATUS_OK.
            w.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Login, then reads of rates and totals, then an optional printout of r.Opis, then
        /// "dailyrep" with today's date, then a second totals read, and finally the results go into
        /// r.KluczeIWartosci and optionally a file in r.KatalogRap. r.Status becomes "0 OK" only
        /// when every checked step succeeds; a failing checked step sets r.Status and returns.
        /// </summary>
        public override void DrukujRaportDobowy(RaportDobowy r)
        {

            // The date is built by hand as a four-digit year, two-digit month and two-digit day
            // joined by dashes, so it does not depend on the current culture's date format. It is
            // sent later as the "da" parameter of "dailyrep".
            DateTime d = DateTime.Now;
            string dt = d.Year.ToString("0000") + "-" + d.Month.ToString("00") + "-" + d.Day.ToString("00");

            // The serial is read before PosnetStart. An empty result ends the method with r.Status
            // untouched and no device session opened. The serial also becomes part of the report
            // file name.
            string serial = CzytajSerial();
            if (serial == "")
            {
                return;
            }

            IntPtr lNazwa;
            IntPtr lwart;
            IntPtr lval;

            // As in DrukujWplateWyplate, a false start returns without setting r.Status or calling
            // PosnetStop.
            if (!PosnetStart())
            {
                return;
            }
            // Login mirrors DrukujWplateWyplate: the name is cut to 32 characters and the register
            // number to 8. A failed login only records r.Status and does not stop the method.
            PosnetCreateRequest("login");
            if (r.NazwaKasjera.Length > 32)
            {
                PosnetRequestParam("na", r.NazwaKasjera.Substring(0, 32));
            }
            else
            {
                PosnetRequestParam("na", r.NazwaKasjera);
            }
            if (r.NumerKasy.Length > 8)
            {
                PosnetRequestParam("nk", r.NumerKasy.Substring(0, 8));
            }
            else
            {
                PosnetRequestParam("nk", r.NumerKasy);
            }

            if (PosnetPostRequestWithStatus() != 0)
            {
                r.Status = PobierzStatus();
            }

            // Each rate result buffer is an unmanaged ANSI copy of ten spaces, eleven bytes with
            // the terminator. Each read below passes 10 as the buffer size, and the str variables
            // are then reassigned from the buffers.
            string str1 = "          ";
            IntPtr wynik1 = Marshal.StringToHGlobalAnsi(str1);
            string str2 = "          ";
            IntPtr wynik2 = Marshal.StringToHGlobalAnsi(str2);
            string str3 = "          ";
            IntPtr wynik3 = Marshal.StringToHGlobalAnsi(str3);
            string str4 = "          ";
            IntPtr wynik4 = Marshal.StringToHGlobalAnsi(str4);
            string str5 = "          ";
            IntPtr wynik5 = Marshal.StringToHGlobalAnsi(str5);
            string str6 = "          ";
            IntPtr wynik6 = Marshal.StringToHGlobalAnsi(str6);
            string str7 = "          ";
            IntPtr wynik7 = Marshal.StringToHGlobalAnsi(str7);

            // "vatget" takes no parameters. Its response is read key by key with
            // POS_GetResponseValue while hRequest still refers to it, so the request is destroyed
            // only after all seven values are read.
            lNazwa = Marshal.StringToHGlobalAnsi("vatget");
            hRequest = POS_CreateRequest(hLocalDevice, lNazwa);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // A failed rate read ends the method with the device status.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                r.Status = PobierzStatus();
                POS_DestroyRequest(hRequest);
                PosnetStop();
                return;
            }
            // Each of "va" to "vg" is normalised the same way. A value equal to 101 becomes an
            // empty string, a value equal to 100 becomes "ZW", and any other value keeps its
            // digits with the comma turned into a dot, so "23,00" becomes "23.00". The comparisons
            // use Convert.ToDecimal, which throws on text it cannot parse; that exception is not
            // caught here.
            lwart = Marshal.StringToHGlobalAnsi("va");
            POS_GetResponseValue(hRequest, lwart, wynik1, 10);
            str1 = Marshal.PtrToStringAnsi(wynik1);
            if (Convert.ToDecimal(str1) == 101)
            {
                str1 = "";
            }
            else if (Convert.ToDecimal(str1) == 100)
            {
                str1 = "ZW";
            }
            else
            {
                str1 = str1.Replace(',', '.');
            }

            // Same normalisation as "va", stored in str2 for the B row.
            lwart = Marshal.StringToHGlobalAnsi("vb");
            POS_GetResponseValue(hRequest, lwart, wynik2, 10);
            str2 = Marshal.PtrToStringAnsi(wynik2);
            if (Convert.ToDecimal(str2) == 101)
            {
                str2 = "";
            }
            else if (Convert.ToDecimal(str2) == 100)
            {
                str2 = "ZW";
            }
            else
            {
                str2 = str2.Replace(',', '.');
            }

            lwart = Marshal.StringToHGlobalAnsi("vc");
            POS_GetResponseValue(hRequest, lwart, wynik3, 10);
            str3 = Marshal.PtrToStringAnsi(wynik3);
            if (Convert.ToDecimal(str3) == 101)
            {
                str3 = "";
            }
            else if (Convert.ToDecimal(str3) == 100)
            {
                str3 = "ZW";
            }
            else
            {
                str3 = str3.Replace(',', '.');
            }

            lwart = Marshal.StringToHGlobalAnsi("vd");
            POS_GetResponseValue(hRequest, lwart, wynik4, 10);
            str4 = Marshal.PtrToStringAnsi(wynik4);
            if (Convert.ToDecimal(str4) == 101)
            {
                str4 = "";
            }
            else if (Convert.ToDecimal(str4) == 100)
            {
                str4 = "ZW";
            }
            else
            {
                str4 = str4.Replace(',', '.');
            }

            lwart = Marshal.StringToHGlobalAnsi("ve");
            POS_GetResponseValue(hRequest, lwart, wynik5, 10);
            str5 = Marshal.PtrToStringAnsi(wynik5);
            if (Convert.ToDecimal(str5) == 101)
            {
                str5 = "";
            }
            else if (Convert.ToDecimal(str5) == 100)
            {
                str5 = "ZW";
            }
            else
            {
                str5 = str5.Replace(',', '.');
            }

            lwart = Marshal.StringToHGlobalAnsi("vf");
            POS_GetResponseValue(hRequest, lwart, wynik6, 10);
            str6 = Marshal.PtrToStringAnsi(wynik6);
            if (Convert.ToDecimal(str6) == 101)
            {
                str6 = "";
            }
            else if (Convert.ToDecimal(str6) == 100)
            {
                str6 = "ZW";
            }
            else
            {
                str6 = str6.Replace(',', '.');
            }

            lwart = Marshal.StringToHGlobalAnsi("vg");
            POS_GetResponseValue(hRequest, lwart, wynik7, 10);
            str7 = Marshal.PtrToStringAnsi(wynik7);
            if (Convert.ToDecimal(str7) == 101)
            {
                str7 = "";
            }
            else if (Convert.ToDecimal(str7) == 100)
            {
                str7 = "ZW";
            }
            else
            {
                str7 = str7.Replace(',', '.');
            }

            // All seven rate strings are final at this point. The request is released before the
            // totals request reuses the hRequest field.
            POS_DestroyRequest(hRequest);

            // The totals buffers are twenty spaces each, twenty-one bytes with the terminator.
            // They are allocated once and reused by both the "stot" read and the later "fmrecrd"
            // read.
            string str31 = "                    ";
            IntPtr wynik31 = Marshal.StringToHGlobalAnsi(str31);
            string str32 = "                    ";
            IntPtr wynik32 = Marshal.StringToHGlobalAnsi(str32);
            string str33 = "                    ";
            IntPtr wynik33 = Marshal.StringToHGlobalAnsi(str33);
            string str34 = "                    ";
            IntPtr wynik34 = Marshal.StringToHGlobalAnsi(str34);
            string str35 = "                    ";
            IntPtr wynik35 = Marshal.StringToHGlobalAnsi(str35);
            string str36 = "                    ";
            IntPtr wynik36 = Marshal.StringToHGlobalAnsi(str36);
            string str37 = "                    ";
            IntPtr wynik37 = Marshal.StringToHGlobalAnsi(str37);
            string str41 = "                    ";
            IntPtr wynik41 = Marshal.StringToHGlobalAnsi(str41);
            string str42 = "                    ";
            IntPtr wynik42 = Marshal.StringToHGlobalAnsi(str42);
            string str43 = "                    ";
            IntPtr wynik43 = Marshal.StringToHGlobalAnsi(str43);


            // These totals are read before the daily report. They are the values that get reported
            // if the later "fmrecrd" read fails.
            lNazwa = Marshal.StringToHGlobalAnsi("stot");
            hRequest = POS_CreateRequest(hLocalDevice, lNazwa);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // A failed totals read also ends the method with the device status.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                r.Status = PobierzStatus();
                POS_DestroyRequest(hRequest);
                PosnetStop();
                return;
            }

            // Each total arrives as an integer count of hundredths and is rendered using integer
            // division and remainder. "123456" gives 1234 and 56, so "1234.56"; "5" gives "0.05".
            // Text that is empty, is not an integer, or is outside the Int32 range throws inside
            // the try and is replaced by "0.00".
            lwart = Marshal.StringToHGlobalAnsi("pa");
            POS_GetResponseValue(hRequest, lwart, wynik31, 20);
            str31 = Marshal.PtrToStringAnsi(wynik31);
            try
            {
                str31 = (Convert.ToInt32(str31) / 100).ToString() + "." + (Convert.ToInt32(str31) % 100).ToString("00");
            }
            catch
            {
                str31 = "0.00";
            }

            lwart = Marshal.StringToHGlobalAnsi("pb");
            POS_GetResponseValue(hRequest, lwart, wynik32, 20);
            str32 = Marshal.PtrToStringAnsi(wynik32);
            try
            {
                str32 = (Convert.ToInt32(str32) / 100).ToString() + "." + (Convert.ToInt32(str32) % 100).ToString("00");
            }
            catch
            {
                str32 = "0.00";
            }

            lwart = Marshal.StringToHGlobalAnsi("pc");
            POS_GetResponseValue(hRequest, lwart, wynik33, 20);
            str33 = Marshal.PtrToStringAnsi(wynik33);
            try
            {
                str33 = (Convert.ToInt32(str33) / 100).ToString() + "." + (Convert.ToInt32(str33) % 100).ToString("00");
            }
            catch
            {
                str33 = "0.00";
            }

            lwart = Marshal.StringToHGlobalAnsi("pd");
            POS_GetResponseValue(hRequest, lwart, wynik34, 20);
            str34 = Marshal.PtrToStringAnsi(wynik34);
            try
            {
                str34 = (Convert.ToInt32(str34) / 100).ToString() + "." + (Convert.ToInt32(str34) % 100).ToString("00");
            }
            catch
            {
                str34 = "0.00";
            }

            lwart = Marshal.StringToHGlobalAnsi("pe");
            POS_GetResponseValue(hRequest, lwart, wynik35, 20);
            str35 = Marshal.PtrToStringAnsi(wynik35);
            try
            {
                str35 = (Convert.ToInt32(str35) / 100).ToString() + "." + (Convert.ToInt32(str35) % 100).ToString("00");
            }
            catch
            {
                str35 = "0.00";
            }

            lwart = Marshal.StringToHGlobalAnsi("pf");
            POS_GetResponseValue(hRequest, lwart, wynik36, 20);
            str36 = Marshal.PtrToStringAnsi(wynik36);
            try
            {
                str36 = (Convert.ToInt32(str36) / 100).ToString() + "." + (Convert.ToInt32(str36) % 100).ToString("00");
            }
            catch
            {
                str36 = "0.00";
            }

            lwart = Marshal.StringToHGlobalAnsi("pg");
            POS_GetResponseValue(hRequest, lwart, wynik37, 20);
            str37 = Marshal.PtrToStringAnsi(wynik37);
            try
            {
                str37 = (Convert.ToInt32(str37) / 100).ToString() + "." + (Convert.ToInt32(str37) % 100).ToString("00");
            }
            catch
            {
                str37 = "0.00";
            }

            // "ct" gets the same hundredths formatting as the per-rate totals and ends up as
            // totalParagAnulowane.
            lwart = Marshal.StringToHGlobalAnsi("ct");
            POS_GetResponseValue(hRequest, lwart, wynik41, 20);
            str41 = Marshal.PtrToStringAnsi(wynik41);
            try
            {
                str41 = (Convert.ToInt32(str41) / 100).ToString() + "." + (Convert.ToInt32(str41) % 100).ToString("00");
            }
            catch
            {
                str41 = "0.00";
            }

            // The "cn" and "pn" counters are read with size 10 and kept as raw text, with no
            // hundredths conversion and no try/catch. They become licznikParagAnulowane and
            // licznikParag respectively.
            lwart = Marshal.StringToHGlobalAnsi("cn");
            POS_GetResponseValue(hRequest, lwart, wynik42, 10);
            str42 = Marshal.PtrToStringAnsi(wynik42);

            lwart = Marshal.StringToHGlobalAnsi("pn");
            POS_GetResponseValue(hRequest, lwart, wynik43, 10);
            str43 = Marshal.PtrToStringAnsi(wynik43);

            POS_DestroyRequest(hRequest);

            // The printout runs only for a non-empty r.Opis. Its sequence is "ftrcfg" with "fe"
            // "2", form start, body lines, form end, then "ftrcfg" with "fe" "0". Each failing
            // step returns after PosnetStop or PosnetStopFormatka.
            if (r.Opis != "")
            {

                lNazwa = Marshal.StringToHGlobalAnsi("ftrcfg");
                hRequest = POS_CreateRequest(hLocalDevice, lNazwa);
                lwart = Marshal.StringToHGlobalAnsi("fe");
                lval = Marshal.StringToHGlobalAnsi("2");
                POS_PushRequestParam(hRequest, lwart, lval);
                lwart = Marshal.StringToHGlobalAnsi("ln");
                lval = Marshal.StringToHGlobalAnsi(" ");
                POS_PushRequestParam(hRequest, lwart, lval);
                POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                // This wait uses POS_WaitForRequestCompleted2 with 3000. If it throws, r.Status
                // becomes "-4 " followed by the exception message, and the method stops the
                // session and returns.
                try
                {
                    POS_WaitForRequestCompleted2(hRequest, 3000);
                }
                catch (Exception e)
                {
                    r.Status = "-4 " + e.Message;
                    PosnetStop();
                    return;
                }
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                {
                    r.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }

                // Form "200" is opened with "fh" "85". From here until "formend" succeeds,
                // failures call PosnetStopFormatka("200") instead of plain PosnetStop.
                PosnetCreateRequest("formstart");
                PosnetRequestParam("fn", "200");
                PosnetRequestParam("fh", "85");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    r.Status = PobierzStatus();
                    PosnetStopFormatka("200");
                    return;
                }
                // A "formcmd" with "cm" "1" is sent both before and after the body lines, with
                // identical parameters.
                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "200");
                PosnetRequestParam("cm", "1");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    r.Status = PobierzStatus();
                    PosnetStopFormatka("200");
                    return;
                }

                // Opis is split on '\n' only, and each piece gets one "formline" request. Each
                // piece is cut to 38 characters, and an empty piece is sent as a single space, so
                // "abc\n\nxyz" sends "abc", " " and "xyz". Any failing line aborts the rest of the
                // printout and the report.
                string[] linie = r.Opis.Split('\n');
                foreach (string linia in linie)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "200");
                    PosnetRequestParam("fl", "711");
                    if (linia.Length > 38)
                    {
                        PosnetRequestParam("s1", linia.Substring(0, 38));
                    }
                    else if (linia == "")
                    {
                        PosnetRequestParam("s1", " ");
                    }
                    else
                    {
                        PosnetRequestParam("s1", linia);
                    }
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        r.Status = PobierzStatus();
                        PosnetStopFormatka("200");
                        return;
                    }
                }

                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "200");
                PosnetRequestParam("cm", "1");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    r.Status = PobierzStatus();
                    PosnetStopFormatka("200");
                    return;
                }

                // Once "formend" is sent, its own failure uses PosnetStop rather than
                // PosnetStopFormatka.
                PosnetCreateRequest("formend");
                PosnetRequestParam("fn", "200");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    r.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }

                // "ftrcfg" is sent again with "fe" "0" and no "ln" parameter. It uses the same
                // wait and error handling as the first "ftrcfg".
                lNazwa = Marshal.StringToHGlobalAnsi("ftrcfg");
                hRequest = POS_CreateRequest(hLocalDevice, lNazwa);
                lwart = Marshal.StringToHGlobalAnsi("fe");
                lval = Marshal.StringToHGlobalAnsi("0");
                POS_PushRequestParam(hRequest, lwart, lval);
                POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                try
                {
                    POS_WaitForRequestCompleted2(hRequest, 3000);
                }
                catch (Exception e)
                {
                    r.Status = "-4 " + e.Message;
                    PosnetStop();
                    return;
                }
                if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                {
                    r.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }

            }

            // This is the daily report itself, parameterised only by the "da" string built at the
            // start. If it fails, or its wait throws, the method returns before any results are
            // stored in r.KluczeIWartosci.
            lNazwa = Marshal.StringToHGlobalAnsi("dailyrep");
            hRequest = POS_CreateRequest(hLocalDevice, lNazwa);
            lwart = Marshal.StringToHGlobalAnsi("da");
            lval = Marshal.StringToHGlobalAnsi(dt);
            POS_PushRequestParam(hRequest, lwart, lval);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
                r.Status = "-4 " + e.Message;
                PosnetStop();
                return;
            }
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                r.Status = PobierzStatus();
                PosnetStop();
                return;
            }

            // The buffers for "no" and "da" are thirty spaces each and are read with size 20. If
            // "fmrecrd" fails, str51 and str52 keep these spaces, and Trim in the file name
            // reduces them to empty strings.
            string str51 = "                              ";
            IntPtr wynik51 = Marshal.StringToHGlobalAnsi(str51);
            string str52 = "                              ";
            IntPtr wynik52 = Marshal.StringToHGlobalAnsi(str52);

            // The "fmrecrd" read is optional: a non-OK status skips the block without setting
            // r.Status, and the totals and counters from "stot" stay in place. On success, every
            // total and counter is re-read into the same buffers with the same formatting.
            lNazwa = Marshal.StringToHGlobalAnsi("fmrecrd");
            hRequest = POS_CreateRequest(hLocalDevice, lNazwa);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) == POSNET_STATUS_OK)
            {
                lwart = Marshal.StringToHGlobalAnsi("pa");
                POS_GetResponseValue(hRequest, lwart, wynik31, 20);
                str31 = Marshal.PtrToStringAnsi(wynik31);
                try
                {
                    str31 = (Convert.ToInt32(str31) / 100).ToString() + "." + (Convert.ToInt32(str31) % 100).ToString("00");
                }
                catch
                {
                    str31 = "0.00";
                }

                lwart = Marshal.StringToHGlobalAnsi("pb");
                POS_GetResponseValue(hRequest, lwart, wynik32, 20);
                str32 = Marshal.PtrToStringAnsi(wynik32);
                try
                {
                    str32 = (Convert.ToInt32(str32) / 100).ToString() + "." + (Convert.ToInt32(str32) % 100).ToString("00");
                }
                catch
                {
                    str32 = "0.00";
                }

                lwart = Marshal.StringToHGlobalAnsi("pc");
                POS_GetResponseValue(hRequest, lwart, wynik33, 20);
                str33 = Marshal.PtrToStringAnsi(wynik33);
                try
                {
                    str33 = (Convert.ToInt32(str33) / 100).ToString() + "." + (Convert.ToInt32(str33) % 100).ToString("00");
                }
                catch
                {
                    str33 = "0.00";
                }

                lwart = Marshal.StringToHGlobalAnsi("pd");
                POS_GetResponseValue(hRequest, lwart, wynik34, 20);
                str34 = Marshal.PtrToStringAnsi(wynik34);
                try
                {
                    str34 = (Convert.ToInt32(str34) / 100).ToString() + "." + (Convert.ToInt32(str34) % 100).ToString("00");
                }
                catch
                {
                    str34 = "0.00";
                }

                lwart = Marshal.StringToHGlobalAnsi("pe");
                POS_GetResponseValue(hRequest, lwart, wynik35, 20);
                str35 = Marshal.PtrToStringAnsi(wynik35);
                try
                {
                    str35 = (Convert.ToInt32(str35) / 100).ToString() + "." + (Convert.ToInt32(str35) % 100).ToString("00");
                }
                catch
                {
                    str35 = "0.00";
                }

                lwart = Marshal.StringToHGlobalAnsi("pf");
                POS_GetResponseValue(hRequest, lwart, wynik36, 20);
                str36 = Marshal.PtrToStringAnsi(wynik36);
                try
                {
                    str36 = (Convert.ToInt32(str36) / 100).ToString() + "." + (Convert.ToInt32(str36) % 100).ToString("00");
                }
                catch
                {
                    str36 = "0.00";
                }

                lwart = Marshal.StringToHGlobalAnsi("pg");
                POS_GetResponseValue(hRequest, lwart, wynik37, 20);
                str37 = Marshal.PtrToStringAnsi(wynik37);
                try
                {
                    str37 = (Convert.ToInt32(str37) / 100).ToString() + "." + (Convert.ToInt32(str37) % 100).ToString("00");
                }
                catch
                {
                    str37 = "0.00";
                }

                lwart = Marshal.StringToHGlobalAnsi("ct");
                POS_GetResponseValue(hRequest, lwart, wynik41, 20);
                str41 = Marshal.PtrToStringAnsi(wynik41);
                try
                {
                    str41 = (Convert.ToInt32(str41) / 100).ToString() + "." + (Convert.ToInt32(str41) % 100).ToString("00");
                }
                catch
                {
                    str41 = "0.00";
                }

                lwart = Marshal.StringToHGlobalAnsi("cn");
                POS_GetResponseValue(hRequest, lwart, wynik42, 10);
                str42 = Marshal.PtrToStringAnsi(wynik42);

                lwart = Marshal.StringToHGlobalAnsi("pn");
                POS_GetResponseValue(hRequest, lwart, wynik43, 10);
                str43 = Marshal.PtrToStringAnsi(wynik43);

                // "no" and "da" are read only from this response. They are kept as raw text and
                // used only in the report file name.
                lwart = Marshal.StringToHGlobalAnsi("no");
                POS_GetResponseValue(hRequest, lwart, wynik51, 20);
                str51 = Marshal.PtrToStringAnsi(wynik51);

                lwart = Marshal.StringToHGlobalAnsi("da");
                POS_GetResponseValue(hRequest, lwart, wynik52, 20);
                str52 = Marshal.PtrToStringAnsi(wynik52);

                // Dashes, colons and semicolons are removed and the result is trimmed before it
                // goes into the file name, so "12-34:56" becomes "123456". Colons are not allowed
                // in Windows file names.
                str52 = str52.Replace("-", "").Replace(":", "").Replace(";", "").Trim();
            }

            // hRequest is destroyed here whether or not "fmrecrd" succeeded.
            POS_DestroyRequest(hRequest);

            // obsluga wyniku i raport
            r.KluczeIWartosci["stawkaA"] = str1;
            // The A to G keys pair each rate string with its total. The letters match the
            // "va"–"vg" and "pa"–"pg" keys read from the device.
            r.KluczeIWartosci["stawkaB"] = str2;
            r.KluczeIWartosci["stawkaC"] = str3;
            r.KluczeIWartosci["stawkaD"] = str4;
            r.KluczeIWartosci["stawkaE"] = str5;
            r.KluczeIWartosci["stawkaF"] = str6;
            r.KluczeIWartosci["stawkaG"] = str7;
            r.KluczeIWartosci["totalParagA"] = str31;
            r.KluczeIWartosci["totalParagB"] = str32;
            r.KluczeIWartosci["totalParagC"] = str33;
            r.KluczeIWartosci["totalParagD"] = str34;
            r.KluczeIWartosci["totalParagE"] = str35;
            r.KluczeIWartosci["totalParagF"] = str36;
            r.KluczeIWartosci["totalParagG"] = str37;
            // "pn" goes to licznikParag, while "cn" goes to licznikParagAnulowane next to the "ct"
            // total in totalParagAnulowane.
            r.KluczeIWartosci["licznikParag"] = str43;
            r.KluczeIWartosci["totalParagAnulowane"] = str41;
            r.KluczeIWartosci["licznikParagAnulowane"] = str42;
            // The text report is written only for a non-empty KatalogRap. It holds a header row,
            // one row per rate letter with rate and total separated by semicolons, a blank line,
            // and the two counters. A rate stored as an empty string leaves an empty middle field,
            // as in "A;;0.00".
            if (r.KatalogRap != "")
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Stawka;Procent;Wartosc");
                sb.AppendLine("A;" + str1 + ";" + str31);
                sb.AppendLine("B;" + str2 + ";" + str32);
                sb.AppendLine("C;" + str3 + ";" + str33);
                sb.AppendLine("D;" + str4 + ";" + str34);
                sb.AppendLine("E;" + str5 + ";" + str35);
                sb.AppendLine("F;" + str6 + ";" + str36);
                sb.AppendLine("G;" + str7 + ";" + str37);
                sb.AppendLine("");
                sb.AppendLine("Paragony wydrukowane: " + str43);
                sb.AppendLine("Paragony anulowane:   " + str42);
                try
                {
                    // The name joins raport_dobowy_, the serial, str52 and str51 with underscores.
                    // After a failed "fmrecrd" both values are blank and the name ends in
                    // "__.txt". Any write failure is swallowed and does not change the status set
                    // below.
                    File.WriteAllText(Path.Combine(r.KatalogRap, "raport_dobowy_" + serial + "_" + str52.Trim() + "_" + str51.Trim() + ".txt"), sb.ToString());
                }
                catch
                {
                }
            }
            // This point is reached only after "dailyrep" succeeded. "0 OK" replaces any status
            // recorded by a failed login and does not depend on "fmrecrd" or on the file write.
            r.Status = "0 OK";


            // The session is closed on the success path, just as on every earlier return after
            // PosnetStart.
            PosnetStop();

        }
    }
}
