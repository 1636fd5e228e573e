/*
 * Reads VAT rates and receipt totals from a Posnet fiscal device, then has it print a periodic or
 * shift report; it also runs small commands for a printer test, opening the drawer and feeding
 * paper. Each public method opens a session with PosnetStart, returns at once if that fails, and
 * calls PosnetStop on each return after that. The report methods send three requests in a fixed
 * order through the shared hRequest field: vatget for rates, stot for totals, then the print
 * request. The first two are destroyed before the next one is created. Values read earlier are
 * copied into KluczeIWartosci only after the print request succeeds, and Status then becomes "0
 * OK".
 */
using System;
using System.Runtime.InteropServices;
using WydrukiFiskalne;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Logs the cashier in, reads the seven rates and the receipt totals, then asks for a
        /// report covering the dates in o.DataOd and o.DataDo. If any step fails, o.Status holds
        /// the failure text, and KluczeIWartosci gets no values from this call.
        /// </summary>
        public override void DrukujRaportOkresowy(RaportOkresowy o)
        {
            // If the session cannot start, the method returns without setting o.Status.
            if (!PosnetStart()) return;
            // The login request takes the cashier name as "na" and the register number as "nk",
            // both cut to the lengths that follow.
            PosnetCreateRequest("login");
            // Only the first 32 characters of the name are sent. A 40-character name loses its
            // last 8, while a name of 32 characters or fewer goes through unchanged.
            if (o.NazwaKasjera.Length > 32)
                PosnetRequestParam("na", o.NazwaKasjera.Substring(0, 32));
            else
                PosnetRequestParam("na", o.NazwaKasjera);
            // The register number is cut to 8 characters in the same way, so "KASA-00012" is sent
            // as "KASA-000".
            if (o.NumerKasy.Length > 8)
                PosnetRequestParam("nk", o.NumerKasy.Substring(0, 8));
            else
                PosnetRequestParam("nk", o.NumerKasy);
            // A failed login only records the status. The method does not return here and goes on
            // to the rate read. If every later step succeeds, o.Status is overwritten with "0 OK"
            // at the end.
            if (PosnetPostRequestWithStatus() != 0) { o.Status = PobierzStatus(); }
            IntPtr xmlTag, xmlValue;
            // Each 10-space string only sets the size of the unmanaged ANSI buffer the device
            // writes a rate into. StringToHGlobalAnsi allocates the 10 characters plus a
            // terminating null.
            String stawka1 = "          ";
            IntPtr stawka1Ptr = Marshal.StringToHGlobalAnsi(stawka1);
            String stawka2 = "          ";
            IntPtr stawka2Ptr = Marshal.StringToHGlobalAnsi(stawka2);
            String stawka3 = "          ";
            IntPtr stawka3Ptr = Marshal.StringToHGlobalAnsi(stawka3);
            String stawka4 = "          ";
            IntPtr stawka4Ptr = Marshal.StringToHGlobalAnsi(stawka4);
            String stawka5 = "          ";
            IntPtr stawka5Ptr = Marshal.StringToHGlobalAnsi(stawka5);
            String stawka6 = "          ";
            IntPtr stawka6Ptr = Marshal.StringToHGlobalAnsi(stawka6);
            String stawka7 = "          ";
            IntPtr stawka7Ptr = Marshal.StringToHGlobalAnsi(stawka7);

            // vatget asks the device for its rate table; the fields va through vg are read from
            // its response.
            xmlTag = Marshal.StringToHGlobalAnsi("vatget");
            hRequest = POS_CreateRequest(hLocalDevice, xmlTag);
            // The request is posted in spool mode and given 5000 to finish. Its result is checked
            // right after, before any response field is read.
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // A failed rate read ends the method with the device status in o.Status.
            if (POS_GetRequestStatus(hRequest) != 0u) { o.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }

            xmlTag = Marshal.StringToHGlobalAnsi("va");
            // The device writes the va field into stawka1Ptr, with at most 10 characters allowed.
            // The text is then read back up to the first null.
            POS_GetResponseValue(hRequest, xmlTag, stawka1Ptr, 10);
            stawka1 = Marshal.PtrToStringAnsi(stawka1Ptr);
            // A rate whose numeric value is 101 is stored as an empty string, and 100 is stored as
            // "ZW". Any other value is kept as text with a comma turned into a dot, so "23,00"
            // becomes "23.00". Convert.ToDecimal parses with the current culture.
            if (Convert.ToDecimal(stawka1) == 101) stawka1 = "";
            else if (Convert.ToDecimal(stawka1) == 100) stawka1 = "ZW";
            else
                stawka1 = stawka1.Replace(',', '.');
            // vb through vg go through the same read and mapping, and end up as rates B to G in
            // KluczeIWartosci.
            xmlTag = Marshal.StringToHGlobalAnsi("vb");
            POS_GetResponseValue(hRequest, xmlTag, stawka2Ptr, 10);
            stawka2 = Marshal.PtrToStringAnsi(stawka2Ptr);
            if (Convert.ToDecimal(stawka2) == 101) stawka2 = "";
            else if (Convert.ToDecimal(stawka2) == 100) stawka2 = "ZW";
            else
                stawka2 = stawka2.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vc");
            POS_GetResponseValue(hRequest, xmlTag, stawka3Ptr, 10);
            stawka3 = Marshal.PtrToStringAnsi(stawka3Ptr);
            if (Convert.ToDecimal(stawka3) == 101) stawka3 = "";
            else if (Convert.ToDecimal(stawka3) == 100) stawka3 = "ZW";
            else
                stawka3 = stawka3.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vd");
            POS_GetResponseValue(hRequest, xmlTag, stawka4Ptr, 10);
            stawka4 = Marshal.PtrToStringAnsi(stawka4Ptr);
            if (Convert.ToDecimal(stawka4) == 101) stawka4 = "";
            else if (Convert.ToDecimal(stawka4) == 100) stawka4 = "ZW";
            else
                stawka4 = stawka4.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("ve");
            POS_GetResponseValue(hRequest, xmlTag, stawka5Ptr, 10);
            stawka5 = Marshal.PtrToStringAnsi(stawka5Ptr);
            if (Convert.ToDecimal(stawka5) == 101) stawka5 = "";
            else if (Convert.ToDecimal(stawka5) == 100) stawka5 = "ZW";
            else
                stawka5 = stawka5.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vf");
            POS_GetResponseValue(hRequest, xmlTag, stawka6Ptr, 10);
            stawka6 = Marshal.PtrToStringAnsi(stawka6Ptr);
            if (Convert.ToDecimal(stawka6) == 101) stawka6 = "";
            else if (Convert.ToDecimal(stawka6) == 100) stawka6 = "ZW";
            else
                stawka6 = stawka6.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vg");
            POS_GetResponseValue(hRequest, xmlTag, stawka7Ptr, 10);
            stawka7 = Marshal.PtrToStringAnsi(stawka7Ptr);
            if (Convert.ToDecimal(stawka7) == 101) stawka7 = "";
            else if (Convert.ToDecimal(stawka7) == 100) stawka7 = "ZW";
            else
                stawka7 = stawka7.Replace(',', '.');
            // The vatget request is destroyed before hRequest is given the stot request.
            POS_DestroyRequest(hRequest);

            // These 20-space strings size the buffers for the totals and counters read from the
            // stot response.
            String totalstawkaa = "                    ";
            IntPtr totalstawkaaPtr = Marshal.StringToHGlobalAnsi(totalstawkaa);
            String totalstawkab = "                    ";
            IntPtr totalstawkabPtr = Marshal.StringToHGlobalAnsi(totalstawkab);
            String totalstawkac = "                    ";
            IntPtr tStawkaCPtr = Marshal.StringToHGlobalAnsi(totalstawkac);
            String totalstawkad = "                    ";
            IntPtr tStawkaDPtr = Marshal.StringToHGlobalAnsi(totalstawkad);
            String totalstawkae = "                    ";
            IntPtr tStawkaEPtr = Marshal.StringToHGlobalAnsi(totalstawkae);
            String totalstawkaf = "                    ";
            IntPtr tStawkaFPtr = Marshal.StringToHGlobalAnsi(totalstawkaf);
            String totalstawkag = "                    ";
            IntPtr tStawkaGPtr = Marshal.StringToHGlobalAnsi(totalstawkag);
            String totalanulowane = "                    ";
            IntPtr totalanulowanePtr = Marshal.StringToHGlobalAnsi(totalanulowane);
            String licznikanulowane = "                    ";
            IntPtr licznikanulowanePtr = Marshal.StringToHGlobalAnsi(licznikanulowane);
            String licznikparagonow = "                    ";
            IntPtr licznikparagonowPtr = Marshal.StringToHGlobalAnsi(licznikparagonow);

            // stot reads the seven per-rate totals (pa to pg), the cancelled total (ct) and two
            // counters (cn, pn) from a single response.
            xmlTag = Marshal.StringToHGlobalAnsi("stot");
            hRequest = POS_CreateRequest(hLocalDevice, xmlTag);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // A failed totals read leaves the same way as a failed rate read.
            if (POS_GetRequestStatus(hRequest) != 0u) { o.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }
            // pa is read with a capacity of 20 characters, twice the rate buffers, so totals with
            // more digits fit.
            xmlTag = Marshal.StringToHGlobalAnsi("pa");
            POS_GetResponseValue(hRequest, xmlTag, totalstawkaaPtr, 20);
            totalstawkaa = Marshal.PtrToStringAnsi(totalstawkaaPtr);
            try
            {
                // The device value is taken as an integer count of hundredths and split into whole
                // and fractional parts. For example, "12345" becomes 123 and 45, giving "123.45";
                // "7" becomes 0 and 07, giving "0.07". Integer division keeps the result free of
                // culture-dependent decimal separators.
                totalstawkaa = (Convert.ToInt32(totalstawkaa) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkaa) % 100).ToString("00");
            }
            catch
            {
                // Any text that does not parse as an Int32, such as a space-filled buffer or a
                // value beyond Int32 range, is stored as "0.00" rather than stopping the report.
                totalstawkaa = "0.00";
            }
            // pb to pg repeat the pa conversion, each into its own buffer and variable.
            xmlTag = Marshal.StringToHGlobalAnsi("pb");
            POS_GetResponseValue(hRequest, xmlTag, totalstawkabPtr, 20);
            totalstawkab = Marshal.PtrToStringAnsi(totalstawkabPtr);
            try
            {
                totalstawkab = (Convert.ToInt32(totalstawkab) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkab) % 100).ToString("00");
            }
            catch
            {
                totalstawkab = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pc");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaCPtr, 20);
            totalstawkac = Marshal.PtrToStringAnsi(tStawkaCPtr);
            try
            {
                totalstawkac = (Convert.ToInt32(totalstawkac) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkac) % 100).ToString("00");
            }
            catch
            {
                totalstawkac = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pd");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaDPtr, 20);
            totalstawkad = Marshal.PtrToStringAnsi(tStawkaDPtr);
            try
            {
                totalstawkad = (Convert.ToInt32(totalstawkad) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkad) % 100).ToString("00");
            }
            catch
            {
                totalstawkad = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pe");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaEPtr, 20);
            totalstawkae = Marshal.PtrToStringAnsi(tStawkaEPtr);
            try
            {
                totalstawkae = (Convert.ToInt32(totalstawkae) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkae) % 100).ToString("00");
            }
            catch
            {
                totalstawkae = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pf");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaFPtr, 20);
            totalstawkaf = Marshal.PtrToStringAnsi(tStawkaFPtr);
            try
            {
                totalstawkaf = (Convert.ToInt32(totalstawkaf) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkaf) % 100).ToString("00");
            }
            catch
            {
                totalstawkaf = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pg");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaGPtr, 20);
            totalstawkag = Marshal.PtrToStringAnsi(tStawkaGPtr);
            try
            {
                totalstawkag = (Convert.ToInt32(totalstawkag) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkag) % 100).ToString("00");
            }
            catch
            {
                totalstawkag = "0.00";
            }
            // The cancelled-receipts total uses the same hundredths-to-text conversion and the
            // same "0.00" fallback.
            xmlTag = Marshal.StringToHGlobalAnsi("ct");
            POS_GetResponseValue(hRequest, xmlTag, totalanulowanePtr, 20);
            totalanulowane = Marshal.PtrToStringAnsi(totalanulowanePtr);
            try
            {
                totalanulowane = (Convert.ToInt32(totalanulowane) / 100).ToString() + '.' + (Convert.ToInt32(totalanulowane) % 100).ToString("00");
            }
            catch
            {
                totalanulowane = "0.00";
            }
            // The two counters are kept as raw text without conversion. Each is read with a
            // capacity of 10, even though its buffer holds 20 spaces.
            xmlTag = Marshal.StringToHGlobalAnsi("cn");
            POS_GetResponseValue(hRequest, xmlTag, licznikanulowanePtr, 10);
            licznikanulowane = Marshal.PtrToStringAnsi(licznikanulowanePtr);
            xmlTag = Marshal.StringToHGlobalAnsi("pn");
            POS_GetResponseValue(hRequest, xmlTag, licznikparagonowPtr, 10);
            licznikparagonow = Marshal.PtrToStringAnsi(licznikparagonowPtr);
            // stot is destroyed here, so only the print request stays open on hRequest.
            POS_DestroyRequest(hRequest);

            // The periodic report request gets its range from "fd" and "td". o.DataOd and o.DataDo
            // are passed as they are, with no format check here.
            xmlTag = Marshal.StringToHGlobalAnsi("periodicrepbydates");
            hRequest = POS_CreateRequest(hLocalDevice, xmlTag);
            xmlTag = Marshal.StringToHGlobalAnsi("fd");
            xmlValue = Marshal.StringToHGlobalAnsi(o.DataOd);
            POS_PushRequestParam(hRequest, xmlTag, xmlValue);
            xmlTag = Marshal.StringToHGlobalAnsi("td");
            xmlValue = Marshal.StringToHGlobalAnsi(o.DataDo);
            POS_PushRequestParam(hRequest, xmlTag, xmlValue);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            try
            {
                // This wait uses a 3000 limit and a second wait function, and it sits in a try
                // block. Any exception it throws ends the method with a "-4 " status.
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (System.Exception ex)
            {
                // The status starts with "-4" followed by the exception message, so callers can
                // tell this case apart from device status codes.
                o.Status = "-4 " + ex.Message;
                PosnetStop();
                return;
            }
            // A nonzero request status means the report was not accepted. PobierzStatus supplies
            // the text, and the rates and totals read earlier are not stored.
            if (POS_GetRequestStatus(hRequest) != 0u) { o.Status = PobierzStatus(); PosnetStop(); return; }
            // Keys stawkaA to stawkaG take the mapped rates from va to vg, in that order.
            o.KluczeIWartosci["stawkaA"] = stawka1;
            o.KluczeIWartosci["stawkaB"] = stawka2;
            o.KluczeIWartosci["stawkaC"] = stawka3;
            o.KluczeIWartosci["stawkaD"] = stawka4;
            o.KluczeIWartosci["stawkaE"] = stawka5;
            o.KluczeIWartosci["stawkaF"] = stawka6;
            o.KluczeIWartosci["stawkaG"] = stawka7;
            // totalParagA to totalParagG hold the formatted totals from pa to pg. The cancelled
            // total and both counters follow under their own keys.
            o.KluczeIWartosci["totalParagA"] = totalstawkaa;
            o.KluczeIWartosci["totalParagB"] = totalstawkab;
            o.KluczeIWartosci["totalParagC"] = totalstawkac;
            o.KluczeIWartosci["totalParagD"] = totalstawkad;
            o.KluczeIWartosci["totalParagE"] = totalstawkae;
            o.KluczeIWartosci["totalParagF"] = totalstawkaf;
            o.KluczeIWartosci["totalParagG"] = totalstawkag;
            o.KluczeIWartosci["licznikParag"] = licznikparagonow;
            o.KluczeIWartosci["totalParagAnulowane"] = totalanulowane;
            o.KluczeIWartosci["licznikParagAnulowane"] = licznikanulowane;
            // "0 OK" is set only after all values are stored, so a caller that sees it can expect
            // every key below to be present.
            o.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Follows the same rate and totals reads as the periodic report, then prints a shift
        /// report named by z.NazwaZmiany, with optional zeroing. Unlike the periodic report, no
        /// login request is sent first.
        /// </summary>
        public override void DrukujRaportZmianowy(RaportZmianowy z)
        {
            // As in the periodic report, a failed start leaves z.Status unset.
            if (!PosnetStart()) return;
            IntPtr xmlTag, xmlValue;
            // These buffers and the rate mapping match the periodic report, so the same rate and
            // total keys are filled for both report types.
            String stawka1 = "          ";
            IntPtr stawka1Ptr = Marshal.StringToHGlobalAnsi(stawka1);
            String stawka2 = "          ";
            IntPtr stawka2Ptr = Marshal.StringToHGlobalAnsi(stawka2);
            String stawka3 = "          ";
            IntPtr stawka3Ptr = Marshal.StringToHGlobalAnsi(stawka3);
            String stawka4 = "          ";
            IntPtr stawka4Ptr = Marshal.StringToHGlobalAnsi(stawka4);
            String stawka5 = "          ";
            IntPtr stawka5Ptr = Marshal.StringToHGlobalAnsi(stawka5);
            String stawka6 = "          ";
            IntPtr stawka6Ptr = Marshal.StringToHGlobalAnsi(stawka6);
            String stawka7 = "          ";
            IntPtr stawka7Ptr = Marshal.StringToHGlobalAnsi(stawka7);

            // vatget again supplies the seven rates, which are read from va to vg below.
            xmlTag = Marshal.StringToHGlobalAnsi("vatget");
            hRequest = POS_CreateRequest(hLocalDevice, xmlTag);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // As in the periodic report, a failed read here ends with the device status.
            if (POS_GetRequestStatus(hRequest) != 0u) { z.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }

            xmlTag = Marshal.StringToHGlobalAnsi("va");
            POS_GetResponseValue(hRequest, xmlTag, stawka1Ptr, 10);
            stawka1 = Marshal.PtrToStringAnsi(stawka1Ptr);
            // 101 is mapped to an empty string and 100 to "ZW"; any other value keeps its digits,
            // with a comma replaced by a dot.
            if (Convert.ToDecimal(stawka1) == 101) stawka1 = "";
            else if (Convert.ToDecimal(stawka1) == 100) stawka1 = "ZW";
            else
                stawka1 = stawka1.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vb");
            POS_GetResponseValue(hRequest, xmlTag, stawka2Ptr, 10);
            stawka2 = Marshal.PtrToStringAnsi(stawka2Ptr);
            if (Convert.ToDecimal(stawka2) == 101) stawka2 = "";
            else if (Convert.ToDecimal(stawka2) == 100) stawka2 = "ZW";
            else
                stawka2 = stawka2.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vc");
            POS_GetResponseValue(hRequest, xmlTag, stawka3Ptr, 10);
            stawka3 = Marshal.PtrToStringAnsi(stawka3Ptr);
            if (Convert.ToDecimal(stawka3) == 101) stawka3 = "";
            else if (Convert.ToDecimal(stawka3) == 100) stawka3 = "ZW";
            else
                stawka3 = stawka3.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vd");
            POS_GetResponseValue(hRequest, xmlTag, stawka4Ptr, 10);
            stawka4 = Marshal.PtrToStringAnsi(stawka4Ptr);
            if (Convert.ToDecimal(stawka4) == 101) stawka4 = "";
            else if (Convert.ToDecimal(stawka4) == 100) stawka4 = "ZW";
            else
                stawka4 = stawka4.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("ve");
            POS_GetResponseValue(hRequest, xmlTag, stawka5Ptr, 10);
            stawka5 = Marshal.PtrToStringAnsi(stawka5Ptr);
            if (Convert.ToDecimal(stawka5) == 101) stawka5 = "";
            else if (Convert.ToDecimal(stawka5) == 100) stawka5 = "ZW";
            else
                stawka5 = stawka5.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vf");
            POS_GetResponseValue(hRequest, xmlTag, stawka6Ptr, 10);
            stawka6 = Marshal.PtrToStringAnsi(stawka6Ptr);
            if (Convert.ToDecimal(stawka6) == 101) stawka6 = "";
            else if (Convert.ToDecimal(stawka6) == 100) stawka6 = "ZW";
            else
                stawka6 = stawka6.Replace(',', '.');
            xmlTag = Marshal.StringToHGlobalAnsi("vg");
            POS_GetResponseValue(hRequest, xmlTag, stawka7Ptr, 10);
            stawka7 = Marshal.PtrToStringAnsi(stawka7Ptr);
            if (Convert.ToDecimal(stawka7) == 101) stawka7 = "";
            else if (Convert.ToDecimal(stawka7) == 100) stawka7 = "ZW";
            else
                stawka7 = stawka7.Replace(',', '.');
            // The rate request must be destroyed before hRequest is reused for stot.
            POS_DestroyRequest(hRequest);

            String totalstawkaa = "                    ";
            IntPtr totalstawkaaPtr = Marshal.StringToHGlobalAnsi(totalstawkaa);
            String totalstawkab = "                    ";
            IntPtr totalstawkabPtr = Marshal.StringToHGlobalAnsi(totalstawkab);
            String totalstawkac = "                    ";
            IntPtr tStawkaCPtr = Marshal.StringToHGlobalAnsi(totalstawkac);
            String totalstawkad = "                    ";
            IntPtr tStawkaDPtr = Marshal.StringToHGlobalAnsi(totalstawkad);
            String totalstawkae = "                    ";
            IntPtr tStawkaEPtr = Marshal.StringToHGlobalAnsi(totalstawkae);
            String totalstawkaf = "                    ";
            IntPtr tStawkaFPtr = Marshal.StringToHGlobalAnsi(totalstawkaf);
            String totalstawkag = "                    ";
            IntPtr tStawkaGPtr = Marshal.StringToHGlobalAnsi(totalstawkag);
            String totalanulowane = "                    ";
            IntPtr totalanulowanePtr = Marshal.StringToHGlobalAnsi(totalanulowane);
            String licznikanulowane = "                    ";
            IntPtr licznikanulowanePtr = Marshal.StringToHGlobalAnsi(licznikanulowane);
            String licznikparagonow = "                    ";
            IntPtr licznikparagonowPtr = Marshal.StringToHGlobalAnsi(licznikparagonow);

            // The totals request is posted and waited on with the same 5000 limit as vatget.
            xmlTag = Marshal.StringToHGlobalAnsi("stot");
            hRequest = POS_CreateRequest(hLocalDevice, xmlTag);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // On failure the request is destroyed and the session stopped, so the next call starts
            // from a closed session.
            if (POS_GetRequestStatus(hRequest) != 0u) { z.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }
            xmlTag = Marshal.StringToHGlobalAnsi("pa");
            POS_GetResponseValue(hRequest, xmlTag, totalstawkaaPtr, 20);
            totalstawkaa = Marshal.PtrToStringAnsi(totalstawkaaPtr);
            try
            {
                // A value of "250000" gives 2500 and 00, which yields "2500.00"; text that cannot
                // be parsed falls back to "0.00" in the catch.
                totalstawkaa = (Convert.ToInt32(totalstawkaa) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkaa) % 100).ToString("00");
            }
            catch
            {
                totalstawkaa = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pb");
            POS_GetResponseValue(hRequest, xmlTag, totalstawkabPtr, 20);
            totalstawkab = Marshal.PtrToStringAnsi(totalstawkabPtr);
            try
            {
                totalstawkab = (Convert.ToInt32(totalstawkab) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkab) % 100).ToString("00");
            }
            catch
            {
                totalstawkab = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pc");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaCPtr, 20);
            totalstawkac = Marshal.PtrToStringAnsi(tStawkaCPtr);
            try
            {
                totalstawkac = (Convert.ToInt32(totalstawkac) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkac) % 100).ToString("00");
            }
            catch
            {
                totalstawkac = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pd");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaDPtr, 20);
            totalstawkad = Marshal.PtrToStringAnsi(tStawkaDPtr);
            try
            {
                totalstawkad = (Convert.ToInt32(totalstawkad) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkad) % 100).ToString("00");
            }
            catch
            {
                totalstawkad = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pe");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaEPtr, 20);
            totalstawkae = Marshal.PtrToStringAnsi(tStawkaEPtr);
            try
            {
                totalstawkae = (Convert.ToInt32(totalstawkae) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkae) % 100).ToString("00");
            }
            catch
            {
                totalstawkae = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pf");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaFPtr, 20);
            totalstawkaf = Marshal.PtrToStringAnsi(tStawkaFPtr);
            try
            {
                totalstawkaf = (Convert.ToInt32(totalstawkaf) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkaf) % 100).ToString("00");
            }
            catch
            {
                totalstawkaf = "0.00";
            }
            xmlTag = Marshal.StringToHGlobalAnsi("pg");
            POS_GetResponseValue(hRequest, xmlTag, tStawkaGPtr, 20);
            totalstawkag = Marshal.PtrToStringAnsi(tStawkaGPtr);
            try
            {
                totalstawkag = (Convert.ToInt32(totalstawkag) / 100).ToString() + '.' + (Convert.ToInt32(totalstawkag) % 100).ToString("00");
            }
            catch
            {
                totalstawkag = "0.00";
            }
            // The cancelled total uses the same conversion as the per-rate totals.
            xmlTag = Marshal.StringToHGlobalAnsi("ct");
            POS_GetResponseValue(hRequest, xmlTag, totalanulowanePtr, 20);
            totalanulowane = Marshal.PtrToStringAnsi(totalanulowanePtr);
            try
            {
                totalanulowane = (Convert.ToInt32(totalanulowane) / 100).ToString() + '.' + (Convert.ToInt32(totalanulowane) % 100).ToString("00");
            }
            catch
            {
                totalanulowane = "0.00";
            }
            // The counters are read with a capacity of 10 and stored unconverted, as in the
            // periodic report.
            xmlTag = Marshal.StringToHGlobalAnsi("cn");
            POS_GetResponseValue(hRequest, xmlTag, licznikanulowanePtr, 10);
            licznikanulowane = Marshal.PtrToStringAnsi(licznikanulowanePtr);
            xmlTag = Marshal.StringToHGlobalAnsi("pn");
            POS_GetResponseValue(hRequest, xmlTag, licznikparagonowPtr, 10);
            licznikparagonow = Marshal.PtrToStringAnsi(licznikparagonowPtr);
            POS_DestroyRequest(hRequest);

            // shiftrep takes the shift name as "sh" and, when zeroing is requested, an extra "zr"
            // parameter.
            xmlTag = Marshal.StringToHGlobalAnsi("shiftrep");
            hRequest = POS_CreateRequest(hLocalDevice, xmlTag);
            xmlTag = Marshal.StringToHGlobalAnsi("sh");
            // The shift name is cut to its first 8 characters, so "POPOLUDNIE" is sent as
            // "POPOLUDN".
            String zmiana = z.NazwaZmiany;
            if (zmiana.Length > 8) zmiana = zmiana.Substring(0, 8);

            xmlValue = Marshal.StringToHGlobalAnsi(zmiana);
            POS_PushRequestParam(hRequest, xmlTag, xmlValue);
            // "zr" is sent as "1" only when Zerowanie is true; otherwise the parameter is left out
            // entirely. The zmiana variable is reused here to hold that value.
            if (z.Zerowanie)
            {
                xmlTag = Marshal.StringToHGlobalAnsi("zr");
                zmiana = "1";
                xmlValue = Marshal.StringToHGlobalAnsi(zmiana);
                POS_PushRequestParam(hRequest, xmlTag, xmlValue);
            }
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            // An exception from the wait is caught and ends the method before the request status
            // is read.
            try
            {
                POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (System.Exception ex)
            {
                // The status takes the same "-4 " prefix with the exception message as in the
                // periodic report.
                z.Status = "-4 " + ex.Message;
                PosnetStop();
                return;
            }
            // A rejected shift report leaves KluczeIWartosci without this call's values and puts
            // the device status in z.Status.
            if (POS_GetRequestStatus(hRequest) != 0u) { z.Status = PobierzStatus(); PosnetStop(); return; }
            // The keys match the periodic report, so code reading either report type can use the
            // same names.
            z.KluczeIWartosci["stawkaA"] = stawka1;
            z.KluczeIWartosci["stawkaB"] = stawka2;
            z.KluczeIWartosci["stawkaC"] = stawka3;
            z.KluczeIWartosci["stawkaD"] = stawka4;
            z.KluczeIWartosci["stawkaE"] = stawka5;
            z.KluczeIWartosci["stawkaF"] = stawka6;
            z.KluczeIWartosci["stawkaG"] = stawka7;
            z.KluczeIWartosci["totalParagA"] = totalstawkaa;
            z.KluczeIWartosci["totalParagB"] = totalstawkab;
            z.KluczeIWartosci["totalParagC"] = totalstawkac;
            z.KluczeIWartosci["totalParagD"] = totalstawkad;
            z.KluczeIWartosci["totalParagE"] = totalstawkae;
            z.KluczeIWartosci["totalParagF"] = totalstawkaf;
            z.KluczeIWartosci["totalParagG"] = totalstawkag;
            z.KluczeIWartosci["licznikParag"] = licznikparagonow;
            z.KluczeIWartosci["totalParagAnulowane"] = totalanulowane;
            z.KluczeIWartosci["licznikParagAnulowane"] = licznikanulowane;
            // Success is reported only after every key has been written.
            z.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Succeeds whenever a session can be opened and closed; no request is sent to the device.
        /// </summary>
        public override void TestDrukarki(Test t)
        {
            // If the start fails, the method returns without setting t.Status.
            if (!PosnetStart()) return;
            t.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Sends the drawer-opening command and reports its result in s.Status.
        /// </summary>
        public override void WysunSzuflade(WydrukiFiskalne.Szuflada s)
        {
            if (!PosnetStart()) return;

            // opendrwr takes no parameters; only the request name is sent.
            IntPtr xmlTag = Marshal.StringToHGlobalAnsi("opendrwr");
            hRequest = POS_CreateRequest(hLocalDevice, xmlTag);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // On failure the status comes from PobierzStatus. The request is not destroyed on this
            // path or on the success path.
            if (POS_GetRequestStatus(hRequest) != 0u) { s.Status = PobierzStatus(); PosnetStop(); return; }
            s.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Feeds w.IleLinii lines with papfeed.
        /// </summary>
        public override void Wysuw(WydrukiFiskalne.Wysuw w)
        {
            // If the session cannot be opened, w.Status is left unset.
            if (!PosnetStart()) return;

            PosnetCreateRequest("papfeed");
            // The line count is sent as the text of the integer in "ln".
            PosnetRequestParam("ln", w.IleLinii.ToString());
            // A nonzero result from the post-and-status helper ends the method with the device
            // status in w.Status.
            if (PosnetPostRequestWithStatus() != 0) { w.Status = PobierzStatus(); PosnetStop(); return; }
            w.Status = "0 OK";
            PosnetStop();
        }
    }
}
