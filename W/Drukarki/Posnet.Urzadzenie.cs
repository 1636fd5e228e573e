/*
 * Reads information from a fiscal printer, sets its cutter, feeds paper, checks its state and
 * relays electronic journal data, all through the POS_ request functions. Nearly every operation
 * follows one pattern: create a request from a command name passed as an ANSI pointer, push any
 * parameters, post it in spool mode, wait up to 5000 ms, check the status against
 * POSNET_STATUS_OK, read named response fields into space-filled ANSI buffers, then destroy the
 * request. Most public methods open and close the link themselves with PosnetStart and PosnetStop.
 * The journal methods split this across calls: EJ_Start opens the link, EJ_Przekaz uses it any
 * number of times, and EJ_Stop closes it. SprawdzStanDrukarki works on its own handle, hRequest2,
 * and sets PapierSieKonczy, which WypelnijInfo then reports.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Drukarki
{
    public partial class Posnet : Drukarki.DrukarkaFiskalna
    {
        //
        public override void WypelnijInfo(WydrukiFiskalne.Info i)
        {
            // If the link cannot be opened, the method returns without touching i, so i.Status
            // keeps whatever value the caller gave it.
            if (!PosnetStart()) return;

            // The status is set before the state check so that it changes only if
            // SprawdzStanDrukarki throws. That happens when SzybkieBledy is set, and the message
            // is then stored with a "-4 " prefix.
            i.Status = "0 OK";

            try
            {
                SprawdzStanDrukarki();
            }
            catch (Exception ex)
            {
                i.Status = "-4 " + ex.Message;
            }

            //NumerFabryczny
            string a;
            IntPtr a1;
            // The 20 spaces make a buffer for the native call: StringToHGlobalAnsi copies them
            // plus a terminator into unmanaged memory, the device writes up to 20 characters
            // there, and PtrToStringAnsi reads back up to the first null. Every other space-filled
            // string below works the same way, with its length matching the limit passed to
            // POS_GetResponseValue.
            string nrFabryczny = "                    ";
            IntPtr nrFabryczny1 = Marshal.StringToHGlobalAnsi(nrFabryczny);
            // Command names and response field names are all passed as fresh ANSI pointers built
            // from short strings like this one.
            a = "factorynumberget"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            // Spool mode queues the request behind others. The wait is capped at 5000 ms, and the
            // status is read afterwards to tell success from timeout or error.
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // A failed factory number query is not fatal; the field is left empty. The serial
            // number, sid, vatget and stot queries, on the other hand, return early with the
            // device status and leave i without values.
            if (POS_GetRequestStatus(hRequest) == POSNET_STATUS_OK)
            {
                a = "fc"; a1 = Marshal.StringToHGlobalAnsi(a);
                // Field "fc" of the factorynumberget response is read into the 20-character
                // buffer.
                POS_GetResponseValue(hRequest, a1, nrFabryczny1, 20);
                nrFabryczny = Marshal.PtrToStringAnsi(nrFabryczny1);
            }
            else
                nrFabryczny = "";

            //NumerSeryjny i wersja
            string nrSeryjny = "                    ";
            IntPtr nrSeryjny1 = Marshal.StringToHGlobalAnsi(nrSeryjny);
            // The scnt response supplies field "nu". Unlike the factory number, a failure here is
            // fatal to the method.
            a = "scnt"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // A failed query ends the method with the device status, as do sid, vatget and stot.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK) { i.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }
            a = "nu"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, nrSeryjny1, 20);
            nrSeryjny = Marshal.PtrToStringAnsi(nrSeryjny1);

            //Informacje
            string wersja = "                              ";
            // These are 30-character buffers for the sid fields "vr" and "nm". Both are read from
            // the same response before the next request replaces hRequest.
            IntPtr wersja1 = Marshal.StringToHGlobalAnsi(wersja);
            string typ = "                              ";
            IntPtr typ1 = Marshal.StringToHGlobalAnsi(typ);

            // A single sid request answers both the type ("nm") and the version ("vr") queries.
            a = "sid"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK) { i.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }
            a = "nm"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, typ1, 30);
            typ = Marshal.PtrToStringAnsi(typ1);
            a = "vr"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, wersja1, 30);
            wersja = Marshal.PtrToStringAnsi(wersja1);

            //Fiskalizacja
            string fiskalizacjaData = "                              ";
            IntPtr fiskalizacjaData1 = Marshal.StringToHGlobalAnsi(fiskalizacjaData);
            string fiskalizacjaNIP = "                              ";
            IntPtr fiskalizacjaNIP1 = Marshal.StringToHGlobalAnsi(fiskalizacjaNIP);

            // The fmrecfisc query is optional in the same way as factorynumberget. On failure the
            // date and NIP stay empty, and the method goes on.
            a = "fmrecfisc"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) == POSNET_STATUS_OK)
            {
                a = "da"; a1 = Marshal.StringToHGlobalAnsi(a);
                POS_GetResponseValue(hRequest, a1, fiskalizacjaData1, 30);
                // Trim removes the padding left over from the space-filled buffer, so an unset
                // field becomes an empty string.
                fiskalizacjaData = Marshal.PtrToStringAnsi(fiskalizacjaData1).Trim();
                a = "ni"; a1 = Marshal.StringToHGlobalAnsi(a);
                POS_GetResponseValue(hRequest, a1, fiskalizacjaNIP1, 30);
                fiskalizacjaNIP = Marshal.PtrToStringAnsi(fiskalizacjaNIP1).Trim();
            }
            else
            {
                fiskalizacjaData = "";
                fiskalizacjaNIP = "";
            }

            //Stawki VAT
            string stawkaA = "          ";
            // These are seven 10-character buffers, one per rate field from "va" to "vg". All are
            // read from a single vatget response.
            IntPtr stawkaA1 = Marshal.StringToHGlobalAnsi(stawkaA);
            string stawkaB = "          ";
            IntPtr stawkaB1 = Marshal.StringToHGlobalAnsi(stawkaB);
            string stawkaC = "          ";
            IntPtr stawkaC1 = Marshal.StringToHGlobalAnsi(stawkaC);
            string stawkaD = "          ";
            IntPtr stawkaD1 = Marshal.StringToHGlobalAnsi(stawkaD);
            string stawkaE = "          ";
            IntPtr stawkaE1 = Marshal.StringToHGlobalAnsi(stawkaE);
            string stawkaF = "          ";
            IntPtr stawkaF1 = Marshal.StringToHGlobalAnsi(stawkaF);
            string stawkaG = "          ";
            IntPtr stawkaG1 = Marshal.StringToHGlobalAnsi(stawkaG);

            // If vatget fails, the method ends with the device status, so none of the rates or
            // totals is stored in i.
            a = "vatget"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK) { i.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }
            a = "va"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, stawkaA1, 10);
            stawkaA = Marshal.PtrToStringAnsi(stawkaA1);
            // The rate text goes through Convert.ToDecimal, which uses the current culture. A
            // value of 101 becomes an empty string, 100 becomes "ZW", and any other value keeps
            // its text with the comma changed to a dot, e.g. "23,00" becomes "23.00". These
            // conversions have no try block, so text that does not parse throws out of
            // WypelnijInfo.
            if (Convert.ToDecimal(stawkaA) == 101) stawkaA = ""; else if (Convert.ToDecimal(stawkaA) == 100) stawkaA = "ZW"; else stawkaA = stawkaA.Replace(',', '.');
            a = "vb"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, stawkaB1, 10);
            stawkaB = Marshal.PtrToStringAnsi(stawkaB1);
            // Field "vb" gets the same 101 / 100 / comma-to-dot mapping as "va". So do "vc"
            // through "vg" below.
            if (Convert.ToDecimal(stawkaB) == 101) stawkaB = ""; else if (Convert.ToDecimal(stawkaB) == 100) stawkaB = "ZW"; else stawkaB = stawkaB.Replace(',', '.');
            a = "vc"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, stawkaC1, 10);
            stawkaC = Marshal.PtrToStringAnsi(stawkaC1);
            if (Convert.ToDecimal(stawkaC) == 101) stawkaC = ""; else if (Convert.ToDecimal(stawkaC) == 100) stawkaC = "ZW"; else stawkaC = stawkaC.Replace(',', '.');
            a = "vd"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, stawkaD1, 10);
            stawkaD = Marshal.PtrToStringAnsi(stawkaD1);
            if (Convert.ToDecimal(stawkaD) == 101) stawkaD = ""; else if (Convert.ToDecimal(stawkaD) == 100) stawkaD = "ZW"; else stawkaD = stawkaD.Replace(',', '.');
            a = "ve"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, stawkaE1, 10);
            stawkaE = Marshal.PtrToStringAnsi(stawkaE1);
            if (Convert.ToDecimal(stawkaE) == 101) stawkaE = ""; else if (Convert.ToDecimal(stawkaE) == 100) stawkaE = "ZW"; else stawkaE = stawkaE.Replace(',', '.');
            a = "vf"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, stawkaF1, 10);
            stawkaF = Marshal.PtrToStringAnsi(stawkaF1);
            if (Convert.ToDecimal(stawkaF) == 101) stawkaF = ""; else if (Convert.ToDecimal(stawkaF) == 100) stawkaF = "ZW"; else stawkaF = stawkaF.Replace(',', '.');
            a = "vg"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, stawkaG1, 10);
            stawkaG = Marshal.PtrToStringAnsi(stawkaG1);
            if (Convert.ToDecimal(stawkaG) == 101) stawkaG = ""; else if (Convert.ToDecimal(stawkaG) == 100) stawkaG = "ZW"; else stawkaG = stawkaG.Replace(',', '.');
            // The vatget request is destroyed here because hRequest is about to be replaced by the
            // stot request.
            POS_DestroyRequest(hRequest);

            //Sprzedaż
            string totalParagA = "                    ";
            // These are 20-character buffers for the seven totals, the cancelled total and the two
            // counters, all filled from one stot response.
            IntPtr totalParagA1 = Marshal.StringToHGlobalAnsi(totalParagA);
            string totalParagB = "                    ";
            IntPtr totalParagB1 = Marshal.StringToHGlobalAnsi(totalParagB);
            string totalParagC = "                    ";
            IntPtr totalParagC1 = Marshal.StringToHGlobalAnsi(totalParagC);
            string totalParagD = "                    ";
            IntPtr totalParagD1 = Marshal.StringToHGlobalAnsi(totalParagD);
            string totalParagE = "                    ";
            IntPtr totalParagE1 = Marshal.StringToHGlobalAnsi(totalParagE);
            string totalParagF = "                    ";
            IntPtr totalParagF1 = Marshal.StringToHGlobalAnsi(totalParagF);
            string totalParagG = "                    ";
            IntPtr totalParagG1 = Marshal.StringToHGlobalAnsi(totalParagG);
            string licznikParag = "                    ";
            IntPtr licznikParag1 = Marshal.StringToHGlobalAnsi(licznikParag);
            string licznikParagAnulowane = "                    ";
            IntPtr licznikParagAnulowane1 = Marshal.StringToHGlobalAnsi(licznikParagAnulowane);
            string totalParagAnulowane = "                    ";
            IntPtr totalParagAnulowane1 = Marshal.StringToHGlobalAnsi(totalParagAnulowane);

            // If stot fails, the method ends with the device status, and i gets none of the values
            // gathered so far.
            a = "stot"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK) { i.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }
            a = "pa"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, totalParagA1, 20);
            totalParagA = Marshal.PtrToStringAnsi(totalParagA1);
            try
            {
                // The total is read as a whole number of hundredths. Integer division and modulo
                // split it, e.g. "12345" gives 123 and 45, so "123.45", while "7" gives "0.07".
                // Empty, non-numeric or out-of-Int32 text falls into the catch and yields "0.00".
                totalParagA = (Convert.ToInt32(totalParagA) / 100).ToString() + "." + (Convert.ToInt32(totalParagA) % 100).ToString("00");
            }
            catch
            {
                totalParagA = "0.00";
            }
            a = "pb"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, totalParagB1, 20);
            totalParagB = Marshal.PtrToStringAnsi(totalParagB1);
            try
            {
                // Field "pb" uses the same hundredths conversion and the same "0.00" fallback. So
                // do "pc" through "pg" below.
                totalParagB = (Convert.ToInt32(totalParagB) / 100).ToString() + "." + (Convert.ToInt32(totalParagB) % 100).ToString("00");
            }
            catch
            {
                totalParagB = "0.00";
            }
            a = "pc"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, totalParagC1, 20);
            totalParagC = Marshal.PtrToStringAnsi(totalParagC1);
            try
            {
                totalParagC = (Convert.ToInt32(totalParagC) / 100).ToString() + "." + (Convert.ToInt32(totalParagC) % 100).ToString("00");
            }
            catch
            {
                totalParagC = "0.00";
            }
            a = "pd"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, totalParagD1, 20);
            totalParagD = Marshal.PtrToStringAnsi(totalParagD1);
            try
            {
                totalParagD = (Convert.ToInt32(totalParagD) / 100).ToString() + "." + (Convert.ToInt32(totalParagD) % 100).ToString("00");
            }
            catch
            {
                totalParagD = "0.00";
            }
            a = "pe"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, totalParagE1, 20);
            totalParagE = Marshal.PtrToStringAnsi(totalParagE1);
            try
            {
                totalParagE = (Convert.ToInt32(totalParagE) / 100).ToString() + "." + (Convert.ToInt32(totalParagE) % 100).ToString("00");
            }
            catch
            {
                totalParagE = "0.00";
            }
            a = "pf"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, totalParagF1, 20);
            totalParagF = Marshal.PtrToStringAnsi(totalParagF1);
            try
            {
                totalParagF = (Convert.ToInt32(totalParagF) / 100).ToString() + "." + (Convert.ToInt32(totalParagF) % 100).ToString("00");
            }
            catch
            {
                totalParagF = "0.00";
            }
            a = "pg"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, totalParagG1, 20);
            totalParagG = Marshal.PtrToStringAnsi(totalParagG1);
            try
            {
                totalParagG = (Convert.ToInt32(totalParagG) / 100).ToString() + "." + (Convert.ToInt32(totalParagG) % 100).ToString("00");
            }
            catch
            {
                totalParagG = "0.00";
            }

            //anulowane
            a = "ct"; a1 = Marshal.StringToHGlobalAnsi(a);
            // The cancelled total "ct" uses the same hundredths conversion, e.g. "250" gives
            // "2.50", and falls back to "0.00" on bad input.
            POS_GetResponseValue(hRequest, a1, totalParagAnulowane1, 20);
            totalParagAnulowane = Marshal.PtrToStringAnsi(totalParagAnulowane1);
            try
            {
                totalParagAnulowane = (Convert.ToInt32(totalParagAnulowane) / 100).ToString() + "." + (Convert.ToInt32(totalParagAnulowane) % 100).ToString("00");
            }
            catch
            {
                totalParagAnulowane = "0.00";
            }
            a = "cn"; a1 = Marshal.StringToHGlobalAnsi(a);
            // The cancelled counter "cn" is stored exactly as returned, with no conversion or
            // trimming. Its read limit is 10 even though its buffer holds 20.
            POS_GetResponseValue(hRequest, a1, licznikParagAnulowane1, 10);
            licznikParagAnulowane = Marshal.PtrToStringAnsi(licznikParagAnulowane1);

            //ile paragonów
            a = "pn"; a1 = Marshal.StringToHGlobalAnsi(a);
            // The counter "pn" is also kept as raw text, read with a limit of 10.
            POS_GetResponseValue(hRequest, a1, licznikParag1, 10);
            licznikParag = Marshal.PtrToStringAnsi(licznikParag1);
            // This is the last request of the method; everything needed is already in managed
            // strings.
            POS_DestroyRequest(hRequest);


            // The link is closed before i is filled, because filling i needs no more device calls.
            PosnetStop();

            // Only the factory and serial numbers have all their spaces removed. The version and
            // type are stored with any padding as read.
            i.KluczeIWartosci["nrFabryczny"] = nrFabryczny.Replace(" ", "");
            i.KluczeIWartosci["nrSeryjny"] = nrSeryjny.Replace(" ", "");
            i.KluczeIWartosci["wersja"] = wersja;
            i.KluczeIWartosci["typ"] = typ;
            i.KluczeIWartosci["fiskalizacjaData"] = fiskalizacjaData;
            i.KluczeIWartosci["fiskalizacjaNIP"] = fiskalizacjaNIP;
            i.KluczeIWartosci["stawkaA"] = stawkaA;
            i.KluczeIWartosci["stawkaB"] = stawkaB;
            i.KluczeIWartosci["stawkaC"] = stawkaC;
            i.KluczeIWartosci["stawkaD"] = stawkaD;
            i.KluczeIWartosci["stawkaE"] = stawkaE;
            i.KluczeIWartosci["stawkaF"] = stawkaF;
            i.KluczeIWartosci["stawkaG"] = stawkaG;
            i.KluczeIWartosci["totalParagA"] = totalParagA;
            i.KluczeIWartosci["totalParagB"] = totalParagB;
            i.KluczeIWartosci["totalParagC"] = totalParagC;
            i.KluczeIWartosci["totalParagD"] = totalParagD;
            i.KluczeIWartosci["totalParagE"] = totalParagE;
            i.KluczeIWartosci["totalParagF"] = totalParagF;
            i.KluczeIWartosci["totalParagG"] = totalParagG;
            i.KluczeIWartosci["licznikParag"] = licznikParag;
            i.KluczeIWartosci["totalParagAnulowane"] = totalParagAnulowane;
            i.KluczeIWartosci["licznikParagAnulowane"] = licznikParagAnulowane;

            // PapierSieKonczy was set by the !sdev loop of SprawdzStanDrukarki earlier in this
            // call, and is stored here as "1" or "0".
            i.KluczeIWartosci["papierSieKonczy"] = (PapierSieKonczy ? "1" : "0");

            // This line is reached only when scnt, sid, vatget and stot all succeeded. It replaces
            // any "-4" status set by the state check at the start.
            i.Status = "0 OK";
        }

        /// <summary>
        /// Sends cuttercfgset with parameter "ct" set to the decimal text of o, e.g. 1 becomes "1".
        /// The request status is not read, so nothing tells the caller whether the setting took
        /// effect.
        /// </summary>
        public override void Obcinacz(int o)
        {
            if (!PosnetStart()) return;

            string a;
            IntPtr a1;
            a = "cuttercfgset"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            a = "ct"; a1 = Marshal.StringToHGlobalAnsi(a);
            string o1;
            o1 = o.ToString();
            IntPtr o2 = Marshal.StringToHGlobalAnsi(o1);
            // Parameters are attached as name/value pairs and must be pushed before
            // POS_PostRequest sends the request.
            POS_PushRequestParam(hRequest, a1, o2);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);

            PosnetStop();
        }

        /// <summary>
        /// Runs the same scnt / "nu" query as WypelnijInfo. It returns "" when the link or the
        /// query fails, so a failure looks the same as an empty serial number.
        /// </summary>
        public override string CzytajSerial()
        {
            if (!PosnetStart()) return "";

            //NumerSeryjny
            string a;
            IntPtr a1;
            string r = "                    ";
            IntPtr r1 = Marshal.StringToHGlobalAnsi(r);
            a = "scnt"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK) { POS_DestroyRequest(hRequest); PosnetStop(); return ""; }
            a = "nu"; a1 = Marshal.StringToHGlobalAnsi(a);
            POS_GetResponseValue(hRequest, a1, r1, 20);
            r = Marshal.PtrToStringAnsi(r1);
            POS_DestroyRequest(hRequest);
            PosnetStop();
            // All spaces are removed, so a padded reply like "AB 123  " comes back as "AB123".
            return r.Replace(" ", "");
        }

        /// <summary>
        /// The display operation has no body, so w is left unchanged, including its status.
        /// </summary>
        public override void Wyswietlacz(WydrukiFiskalne.Wyswietlacz w)
        {
        }

        /// <summary>
        /// Sends papfeed with parameter "ln" set to w.IleLinii as decimal text.
        /// PosnetPostRequestWithStatus posts the request, and a nonzero result puts the text from
        /// PobierzStatus into w.Status.
        /// </summary>
        public override void Wysuw(WydrukiFiskalne.Wysuw w)
        {
            if (!PosnetStart()) return;

            string a;
            IntPtr a1;
            a = "papfeed"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            a = "ln"; a1 = Marshal.StringToHGlobalAnsi(a);
            string w1;
            w1 = w.IleLinii.ToString();
            IntPtr w2 = Marshal.StringToHGlobalAnsi(w1);
            POS_PushRequestParam(hRequest, a1, w2);

            // Both branches close the link; they differ only in the status written to w.
            if (PosnetPostRequestWithStatus() != 0)
            {
                w.Status = PobierzStatus();
                PosnetStop();
            }
            else
            {
                w.Status = "0 OK";
                PosnetStop();
            }
        }

        //
        public bool SprawdzStanDrukarki()
        {
            // Polls two queries in turn. The first repeats !sprn until field "pr" is "0", and the
            // second repeats !sdev until field "ds" is "0". Either loop returns false as soon as a
            // query fails, and true comes back only after both loops finish. Every nonzero status
            // is reported in one of three ways: a dialog, a text written to PlikWyj, or an
            // exception when SzybkieBledy is set.
            string a;
            IntPtr a1;

            //sprawdz stan drukarki
            string status = "                    ";
            IntPtr status1 = Marshal.StringToHGlobalAnsi(status);
            // Without SzybkieBledy, each pass waits either for the dialog to close or for a
            // one-second sleep after writing the file, then asks again. If BledyDoPliku is set but
            // PlikWyj is empty, nothing is written and nothing sleeps, so the query repeats at
            // once. With SzybkieBledy, the first nonzero status throws, so the loop never runs
            // twice.
            do
            {
                //status drukarki
                a = "!sprn"; a1 = Marshal.StringToHGlobalAnsi(a);
                // This loop uses hRequest2, a handle separate from hRequest. Each pass creates a
                // new request on it.
                hRequest2 = POS_CreateRequest(hLocalDevice, a1);
                POS_PostRequest(hRequest2, POSNET_REQMODE_SPOOL);
                POS_WaitForRequestCompleted(hRequest2, 5000);
                if (POS_GetRequestStatus(hRequest2) != POSNET_STATUS_OK)
                    return false;
                a = "pr"; a1 = Marshal.StringToHGlobalAnsi(a);
                POS_GetResponseValue(hRequest2, a1, status1, 20);
                status = Marshal.PtrToStringAnsi(status1);

                //uśmiechnięta drukarka ;-)
                if (status.Trim() != "0")
                {
                    if (!SzybkieBledy)
                    {
                        if (!BledyDoPliku)
                        {
                            //wyswietl komunikat (okno)
                            FormOstrzezenie f = new FormOstrzezenie();
                            f.Text = "ElroLor - drukarka POSNET";
                            f.label1.Text = "Błąd mechanizmu drukarki!";
                            // In the dialog, codes 1, 3, 4 and 5 get their own texts (4 and 5
                            // share one), and any other nonzero code keeps the generic text set
                            // just above.
                            if (status.Trim() == "1")
                                f.label1.Text = "Podniesiona dźwignia!!";
                            if (status.Trim() == "3")
                                f.label1.Text = "Podniesiona pokrywa!!";
                            if (status.Trim() == "4")
                                f.label1.Text = "Brak papieru!";
                            if (status.Trim() == "5")
                                f.label1.Text = "Brak papieru!";
                            f.ShowDialog();
                            f.Close();
                        }
                        else
                        {
                            //zapisz komunikat do pliku (PlikWyj) - tu najważniejsze
                            if (PlikWyj != "")
                            {
                                // WriteAllText replaces the file's contents, so the file only ever
                                // holds the latest message. Codes 1, 2, 3 and 10 share one text
                                // and 4 and 5 share another; any other code writes nothing but
                                // still sleeps for one second.
                                if (status.Trim() == "1")
                                    System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Otwarty mechanizm!<br>Proszę poprawić.");
                                if (status.Trim() == "2")
                                    System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Otwarty mechanizm!<br>Proszę poprawić.");
                                if (status.Trim() == "3")
                                    System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Otwarty mechanizm!<br>Proszę poprawić.");
                                if (status.Trim() == "4")
                                    System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Brak papieru!<br>Proszę wymienić papier.");
                                if (status.Trim() == "5")
                                    System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Brak papieru!<br>Proszę wymienić papier.");
                                if (status.Trim() == "10")
                                    System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Otwarty mechanizm!<br>Proszę poprawić.");
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                    else
                    {
                        // Each code gets its own message, and any unlisted nonzero code falls
                        // through to the generic exception. WypelnijInfo catches these and stores
                        // them with the "-4 " prefix.
                        if (status.Trim() == "1")
                            throw new Exception("Podniesiona dźwignia!");
                        if (status.Trim() == "3")
                            throw new Exception("Podniesiona pokrywa!");
                        if (status.Trim() == "4")
                            throw new Exception("Brak papieru!");
                        if (status.Trim() == "5")
                            throw new Exception("Brak papieru!");
                        throw new Exception("Błąd mechanizmu drukarki!");
                    }
                }
            }
            while (status.Trim() != "0");


            //komunikat drukarki
            status = "                    ";
            // The second loop reads two fields per pass: "ds" into status and "pe" into status2.
            status1 = Marshal.StringToHGlobalAnsi(status);
            string status2 = "                    ";
            IntPtr status3 = Marshal.StringToHGlobalAnsi(status2);
            do
            {
                a = "!sdev"; a1 = Marshal.StringToHGlobalAnsi(a);
                hRequest2 = POS_CreateRequest(hLocalDevice, a1);
                // This is the only request here posted in immediate mode rather than spool mode.
                POS_PostRequest(hRequest2, POSNET_REQMODE_IMMEDIATE);
                POS_WaitForRequestCompleted(hRequest2, 5000);
                if (POS_GetRequestStatus(hRequest2) != POSNET_STATUS_OK)
                    return false;

                //status drukarki
                a = "ds"; a1 = Marshal.StringToHGlobalAnsi(a);
                POS_GetResponseValue(hRequest2, a1, status1, 20);
                status = Marshal.PtrToStringAnsi(status1);

                //sprawdz koniec papieru
                a = "pe"; a1 = Marshal.StringToHGlobalAnsi(a);
                POS_GetResponseValue(hRequest2, a1, status3, 20);
                status2 = Marshal.PtrToStringAnsi(status3);
                // A "pe" value other than "0" or "N" sets PapierSieKonczy in every mode, but it
                // does not keep the loop going. The loop's exit depends only on "ds". A file
                // message is written only in file mode without SzybkieBledy, and that write does
                // not sleep.
                if (status2.Trim() != "0" && status2.Trim() != "N")
                {
                    if (!SzybkieBledy)
                    {
                        if (BledyDoPliku && PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Zbliża się koniec papieru...");
                        }
                    }
                    PapierSieKonczy = true;
                }
                else
                {
                    PapierSieKonczy = false;
                }

                //uśmiechnięta drukarka ;-)
                if (status.Trim() != "0")
                {
                    // A nonzero "ds" is handled like the first loop: a dialog, a file message or
                    // an exception. Code "1" gets its own text, and every other code gets the
                    // confirmation text.
                    if (!SzybkieBledy)
                    {
                        if (!BledyDoPliku)
                        {
                            //wyswietl komunikat (okno)
                            FormOstrzezenie f = new FormOstrzezenie();
                            f.Text = "ElroLor - drukarka POSNET";
                            f.label1.Text = "Proszę potwierdzić komunikat na drukarce!";
                            if (status.Trim() == "1")
                                f.label1.Text = "Proszę wyjść z menu na drukarce!";
                            f.ShowDialog();
                            f.Close();
                        }
                        else
                        {
                            //zapisz komunikat do pliku (PlikWyj) - tu najważniejsze
                            if (PlikWyj != "")
                            {
                                if (status.Trim() == "1")
                                    System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Proszę wyjść z menu na drukarce!");
                                else
                                    System.IO.File.WriteAllText(PlikWyj, "Komunikat drukarki:<br>Proszę potwierdzić komunikat na drukarce!");
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                    else
                    {
                        // Code "1" and any other nonzero code each throw their own message. The
                        // exception leaves both loops and hRequest2 as they are.
                        if (status.Trim() == "1")
                            throw new Exception("Proszę wyjść z menu na drukarce!");
                        throw new Exception("Proszę potwierdzić komunikat na drukarce!");
                    }
                }
            }
            while (status.Trim() != "0");

            // Reached only after "pr" and "ds" have both read "0".
            return true;
        }

        /// <summary>
        /// Opens the link and leaves it open for the EJ_Przekaz calls that follow, until EJ_Stop
        /// closes it.
        /// </summary>
        public override string EJ_Start()
        {
            if (!PosnetStart())
                return "-1 Brak połączenia z kopią elektroniczną!";
            return "0 OK";
        }

        /// <summary>
        /// Expects EJ_Start to have opened the link, since it does not call PosnetStart itself. It
        /// sends svc with id "1", fl "3" and da holding the input as hex, then collects the reply
        /// as hex text, possibly over several requests, and decodes it into buf_out.
        /// </summary>
        public override string EJ_Przekaz(int dlg_in, byte[] bufor_in, ref int dlg_out, ref byte[] buf_out)
        {
            //wyslij przekazanie dokumentow
            string a;
            IntPtr a1;
            a = "svc"; a1 = Marshal.StringToHGlobalAnsi(a);
            hRequest = POS_CreateRequest(hLocalDevice, a1);
            a = "id"; a1 = Marshal.StringToHGlobalAnsi(a);
            string x = "1";
            IntPtr x1 = Marshal.StringToHGlobalAnsi(x);
            POS_PushRequestParam(hRequest, a1, x1);
            a = "fl"; a1 = Marshal.StringToHGlobalAnsi(a);
            x = "3";
            x1 = Marshal.StringToHGlobalAnsi(x);
            POS_PushRequestParam(hRequest, a1, x1);
            a = "da"; a1 = Marshal.StringToHGlobalAnsi(a);
            StringBuilder sb = new StringBuilder();
            // Only the first dlg_in bytes are encoded, two uppercase hex digits each, e.g. {0x0A,
            // 0xFF} becomes "0AFF". A dlg_in larger than bufor_in throws an index exception.
            for (int i = 0; i < dlg_in; i++)
                sb.Append(bufor_in[i].ToString("X2"));
            x = sb.ToString();
            x1 = Marshal.StringToHGlobalAnsi(x);
            POS_PushRequestParam(hRequest, a1, x1);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // When the first request fails, the method returns before any reply is read, leaving
            // dlg_out and buf_out unchanged.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                return "-1 Brak połączenia z kopią elektroniczną!";

            //pobierz wyniki
            string dane = "";
            string status = "";
            // Each pass reads "fl" and "da" from the current response and appends the trimmed "da"
            // to dane. An fl of "2" or "3" ends the loop. Any other value sends a follow-up svc
            // with id "1" and fl "0", and no data, to fetch the next part.
            do
            {
                // This is a fresh 512-character buffer for each field read, matching the 512 limit
                // passed to POS_GetResponseValue.
                string odp = new string(' ', 512);
                IntPtr odpPtr = Marshal.StringToHGlobalAnsi(odp);
                a = "fl"; a1 = Marshal.StringToHGlobalAnsi(a);
                POS_GetResponseValue(hRequest, a1, odpPtr, 512);
                odp = Marshal.PtrToStringAnsi(odpPtr);
                status = odp.Trim();
                odp = new string(' ', 512);
                odpPtr = Marshal.StringToHGlobalAnsi(odp);
                a = "da"; a1 = Marshal.StringToHGlobalAnsi(a);
                POS_GetResponseValue(hRequest, a1, odpPtr, 512);
                odp = Marshal.PtrToStringAnsi(odpPtr);

                dane += odp.Trim();
                // An fl of "0" with an empty "da" counts as an empty reply. The method returns -2
                // without decoding what was gathered so far.
                if (status == "0" && odp.Trim() == "")
                {
                    POS_DestroyRequest(hRequest);
                    return "-2 Kopia elektroniczna zwraca puste dane!";
                }

                //gdy nie skończono to nastepne zapytanie
                if (status != "2" && status != "3")
                {
                    POS_DestroyRequest(hRequest);

                    a = "svc"; a1 = Marshal.StringToHGlobalAnsi(a);
                    hRequest = POS_CreateRequest(hLocalDevice, a1);
                    a = "id"; a1 = Marshal.StringToHGlobalAnsi(a);
                    x = "1";
                    x1 = Marshal.StringToHGlobalAnsi(x);
                    POS_PushRequestParam(hRequest, a1, x1);
                    a = "fl"; a1 = Marshal.StringToHGlobalAnsi(a);
                    x = "0";
                    x1 = Marshal.StringToHGlobalAnsi(x);
                    POS_PushRequestParam(hRequest, a1, x1);
                    POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                    POS_WaitForRequestCompleted(hRequest, 5000);
                    // If a follow-up fails, the method returns -1. Data collected in earlier
                    // passes is not returned.
                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                        return "-1 Brak połączenia z kopią elektroniczną!";
                }
            }
            while (status != "2" && status != "3");
            POS_DestroyRequest(hRequest);

            //wyslij wyniki
            dlg_out = dane.Length / 2;
            for (int i = 0; i < dlg_out; i++)
            {
                buf_out[i] = Convert.ToByte(dane.Substring(i * 2, 2), 16);
            }
            return "0 OK";
        }

        /// <summary>
        /// Closes the link opened by EJ_Start. It always reports "0 OK".
        /// </summary>
        public override string EJ_Stop()
        {
            PosnetStop();
            return "0 OK";
        }
        /// <summary>
        /// Klasa przechowująca informację biletu do dołączenia
        /// </summary>
        public class Bilet
        {
            /// <summary>
            /// Czy bilet jest OPŁATĄ DODATKOWĄ
            /// </summary>
            public bool oplata_dodatkowa;
            /// <summary>
            /// Czy bilet jest ULGOWY
            /// </summary>
            public bool ulgowy;
            /// <summary>
            /// Procent ulgi 0.50 oznacza 50%
            /// </summary>
            public decimal procentUlgi;
            /// <summary>
            /// Numer ulgi (2 - uluszczony, 3 - urodzinowy)
            /// </summary>
            public int nrUlgi;
            /// <summary>
            /// Pozycje do powiazania z biletem
            /// </summary>
            public List<int> nrPozycji;

            /// <summary>
            /// Starts with no flags, zero relief values and an empty nrPozycji list, so positions
            /// can be added without a null check.
            /// </summary>
            public Bilet()
            {
                oplata_dodatkowa = false;
                ulgowy = false;
                procentUlgi = 0.0M;
                nrUlgi = 0;
                nrPozycji = new List<int>();
            }
        }

        #region POSNET API

        /// <summary>
        /// These are interface types, device parameter identifiers, request modes and status codes
        /// passed to or compared with the POS_ functions.
        /// </summary>
        private static uint POSNET_INTERFACE_RS232 = 0x01;
        private static uint POSNET_INTERFACE_ETH = 0x03;
        private static uint POSNET_DEV_PARAM_COMSETTINGS = 0x00020001;
        private static uint POSNET_DEV_PARAM_IP = 0x00020005;
        private static uint POSNET_DEV_PARAM_IPPORT = 0x00020006;
        /// <summary>
        /// Spool mode is used by every request posted here except the !sdev poll, which uses
        /// immediate mode.
        /// </summary>
        private static byte POSNET_REQMODE_SPOOL = 0x00;
        private static byte POSNET_REQMODE_IMMEDIATE = 0x01;
        private static uint POSNET_STATUS_PENDING = 0x00010004;
        /// <summary>
        /// Every POS_GetRequestStatus result is compared against this value to decide success.
        /// </summary>
        private static uint POSNET_STATUS_OK = 0x00000000;


        //API sockets.dll - do hosta

        #endregion
    }
}
