/*
 * Drives a Posnet fiscal printer through its request API for two jobs: a cash deposit or
 * withdrawal, and the daily report. Both methods start the device with PosnetStart and log the
 * cashier in. They then build requests either through the Posnet* helpers or directly with
 * POS_CreateRequest, POS_PushRequestParam, POS_PostRequest and a timed wait, and read answers with
 * POS_GetResponseValue into preallocated ANSI buffers. The request handle lives in the shared
 * hRequest field, so each request is created, posted and read before the next one reuses it.
 * Results go back as a status string on the passed object, "0 OK" on success; the daily report
 * also fills a key/value map and can write a text file.
 */
using System;
using System.Text;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Prints a cash movement. It logs the cashier in, then sends a "cash" request with the
        /// amount in hundredths as "kw" and CzyWplata as "wp". w.Status ends as "0 OK" or as the
        /// device status from PobierzStatus. PosnetStop runs on both outcomes once the device has
        /// started.
        /// </summary>
        public override void DrukujWplateWyplate(WydrukiFiskalne.WplataWyplata w, int CzyWplata)
        {
            // If the device cannot be started, the method returns without touching w.Status.
            if (PosnetStart() == false) return;

            PosnetCreateRequest("login");
            // The cashier name is cut to 32 characters and the till number to 8 before they go
            // into the login request; shorter values pass unchanged.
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
            // A failed login only records the status here. The method goes on to the cash request,
            // whose outcome then overwrites w.Status.
            if (PosnetPostRequestWithStatus() != 0)
            {
                w.Status = PobierzStatus();
            }

            string c = "cash";
            // From here the raw API is used: each parameter name and value is copied to unmanaged
            // ANSI memory, and the pointers are handed to the device library.
            IntPtr pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            hRequest = POS_CreateRequest(hLocalDevice, pc);

            c = "kw";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            // The amount text is turned into hundredths. Dots become commas, Convert.ToDecimal
            // parses the text with the current culture, the result is multiplied by 100, and
            // format "0" drops the decimals with rounding. For example, "12.50" reads as 12.50
            // where the comma is the decimal separator and is sent as "1250".
            string v = (System.Convert.ToDecimal(w.Kwota.Replace('.', ',')) * 100).ToString("0");
            IntPtr pv = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(v);
            POS_PushRequestParam(hRequest, pc, pv);

            c = "wp";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            // CzyWplata is sent as its plain decimal text, with no check of its value.
            v = CzyWplata.ToString();
            pv = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(v);
            POS_PushRequestParam(hRequest, pc, pv);

            // The request is queued in spool mode and waited on with a timeout argument of 5000.
            // Success is then judged only by POS_GetRequestStatus.
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);
            // Both branches stop the device before returning, so no path leaves it started.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                w.Status = PobierzStatus();
                PosnetStop();
                return;
            }
            else
            {
                w.Status = "0 OK";
                PosnetStop();
                return;
            }
        }

        /// <summary>
        /// Prints the daily fiscal report and collects its figures. It reads the VAT rates (vatget)
        /// and the receipt totals (stot), and prints r.Opis as a form when it is not empty. It then
        /// issues dailyrep for today's date and rereads the totals, report number and date from
        /// fmrecrd. The figures are stored in r.KluczeIWartosci and, when r.KatalogRap is set,
        /// written to a text file.
        /// </summary>
        public override void DrukujRaportDobowy(WydrukiFiskalne.RaportDobowy r)
        {
            DateTime d = DateTime.Now;
            // Today's date is built as a four-digit year, a two-digit month and a two-digit day
            // joined by hyphens. It is sent later as the "da" parameter of dailyrep.
            string da = d.Year.ToString("0000") + "-" + d.Month.ToString("00") + "-" + d.Day.ToString("00");

            // The serial number becomes part of the report file name. An empty one ends the method
            // before the device is started and leaves r.Status unchanged.
            string sn = CzytajSerial();
            if (sn == "")
            {
                return;
            }

            if (PosnetStart() == false) return;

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
            // As in the cash method, a failed login only records r.Status, and the report steps
            // still go on.
            if (PosnetPostRequestWithStatus() != 0)
            {
                r.Status = PobierzStatus();
            }

            // Each of these seven strings is ten spaces, so StringToHGlobalAnsi yields an
            // unmanaged buffer of that size. This matches the length 10 passed to
            // POS_GetResponseValue when a rate is read into it.
            string sa = "          ";
            IntPtr pva = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sa);
            string sb = "          ";
            IntPtr pvb = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sb);
            string sc = "          ";
            IntPtr pvc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sc);
            string sd = "          ";
            IntPtr pvd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sd);
            string se = "          ";
            IntPtr pve = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(se);
            string sf = "          ";
            IntPtr pvf = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sf);
            string sg = "          ";
            IntPtr pvg = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(sg);

            string c = "vatget";
            IntPtr pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            // vatget takes no parameters. It is posted in spool mode and waited on like the cash
            // request.
            hRequest = POS_CreateRequest(hLocalDevice, pc);

            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);

            // On a failed "vatget" (or "stot" below) the method ends with the device status.
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK) { r.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }

            c = "va";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pva, 10);
            sa = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pva);
            // Each rate comes back as text and is parsed with Convert.ToDecimal in the current
            // culture. A value equal to 101 becomes an empty string, 100 becomes "ZW", and any
            // other value keeps its text with commas turned into dots, so "23,00" becomes "23.00".
            // These parses have no try block, so unparsable text raises an exception to the
            // caller.
            if (System.Convert.ToDecimal(sa) == 101) sa = "";
            else if (System.Convert.ToDecimal(sa) == 100) sa = "ZW";
            else sa = sa.Replace(',', '.');
            
            // Rates B to G go through the same read and the same mapping as A, each into its own
            // buffer.
            c = "vb";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pvb, 10);
            sb = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pvb);
            if (System.Convert.ToDecimal(sb) == 101) sb = "";
            else if (System.Convert.ToDecimal(sb) == 100) sb = "ZW";
            else sb = sb.Replace(',', '.');

            c = "vc";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pvc, 10);
            sc = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pvc);
            if (System.Convert.ToDecimal(sc) == 101) sc = "";
            else if (System.Convert.ToDecimal(sc) == 100) sc = "ZW";
            else sc = sc.Replace(',', '.');

            c = "vd";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pvd, 10);
            sd = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pvd);
            if (System.Convert.ToDecimal(sd) == 101) sd = "";
            else if (System.Convert.ToDecimal(sd) == 100) sd = "ZW";
            else sd = sd.Replace(',', '.');

            c = "ve";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pve, 10);
            se = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pve);
            if (System.Convert.ToDecimal(se) == 101) se = "";
            else if (System.Convert.ToDecimal(se) == 100) se = "ZW";
            else se = se.Replace(',', '.');

            c = "vf";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pvf, 10);
            sf = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pvf);
            if (System.Convert.ToDecimal(sf) == 101) sf = "";
            else if (System.Convert.ToDecimal(sf) == 100) sf = "ZW";
            else sf = sf.Replace(',', '.');


            c = "vg";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pvg, 10);
            sg = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pvg);
            if (System.Convert.ToDecimal(sg) == 101) sg = "";
            else if (System.Convert.ToDecimal(sg) == 100) sg = "ZW";
            else sg = sg.Replace(',', '.');

            // The vatget handle is released before hRequest is reused for stot.
            POS_DestroyRequest(hRequest);

            // These twenty-space buffers hold the totals and counters and match the length 20 used
            // when reading totals. They are reused for the fmrecrd answers after the report.
            string ta = "                    ";
            IntPtr pta = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(ta);
            string tb = "                    ";
            IntPtr ptb = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(tb);
            string tc = "                    ";
            IntPtr ptc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(tc);
            string td = "                    ";
            IntPtr ptd = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(td);
            string te = "                    ";
            IntPtr pte = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(te);
            string tf = "                    ";
            IntPtr ptf = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(tf);
            string tg = "                    ";
            IntPtr ptg = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(tg);
            string ct = "                    ";
            IntPtr pct = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(ct);
            string cn = "                    ";
            IntPtr pcn = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(cn);
            string pn = "                    ";
            IntPtr ppn = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(pn);

            c = "stot";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            hRequest = POS_CreateRequest(hLocalDevice, pc);

            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);

            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK) { r.Status = PobierzStatus(); POS_DestroyRequest(hRequest); PosnetStop(); return; }

            c = "pa";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pta, 20);
            ta = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pta);
            try
            {
                // Totals arrive as whole hundredths and are shown with a dot and two decimals.
                // "12345" gives 123 and 45, so "123.45"; "7" gives "0.07". Any parse failure, such
                // as empty text or a value beyond Int32, gives "0.00".
                ta = (System.Convert.ToInt32(ta) / 100).ToString() + "." + (System.Convert.ToInt32(ta) % 100).ToString("00");
            }
            catch
            {
                ta = "0.00";
            }

            // Totals B to G and the ct value get the same hundredths formatting and the same
            // "0.00" fallback.
            c = "pb";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, ptb, 20);
            tb = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptb);
            try
            {
                tb = (System.Convert.ToInt32(tb) / 100).ToString() + "." + (System.Convert.ToInt32(tb) % 100).ToString("00");
            }
            catch
            {
                tb = "0.00";
            }

            c = "pc";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, ptc, 20);
            tc = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptc);
            try
            {
                tc = (System.Convert.ToInt32(tc) / 100).ToString() + "." + (System.Convert.ToInt32(tc) % 100).ToString("00");
            }
            catch
            {
                tc = "0.00";
            }

            c = "pd";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, ptd, 20);
            td = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptd);
            try
            {
                td = (System.Convert.ToInt32(td) / 100).ToString() + "." + (System.Convert.ToInt32(td) % 100).ToString("00");
            }
            catch
            {
                td = "0.00";
            }

            c = "pe";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pte, 20);
            te = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pte);
            try
            {
                te = (System.Convert.ToInt32(te) / 100).ToString() + "." + (System.Convert.ToInt32(te) % 100).ToString("00");
            }
            catch
            {
                te = "0.00";
            }

            c = "pf";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, ptf, 20);
            tf = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptf);
            try
            {
                tf = (System.Convert.ToInt32(tf) / 100).ToString() + "." + (System.Convert.ToInt32(tf) % 100).ToString("00");
            }
            catch
            {
                tf = "0.00";
            }

            c = "pg";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, ptg, 20);
            tg = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptg);
            try
            {
                tg = (System.Convert.ToInt32(tg) / 100).ToString() + "." + (System.Convert.ToInt32(tg) % 100).ToString("00");
            }
            catch
            {
                tg = "0.00";
            }

            c = "ct";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pct, 20);
            ct = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pct);
            try
            {
                ct = (System.Convert.ToInt32(ct) / 100).ToString() + "." + (System.Convert.ToInt32(ct) % 100).ToString("00");
            }
            catch
            {
                ct = "0.00";
            }

            // The two counters cn and pn are read as raw text with length 10 and are not
            // converted.
            c = "cn";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, pcn, 10);
            cn = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pcn);

            c = "pn";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            POS_GetResponseValue(hRequest, pc, ppn, 10);
            pn = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ppn);

            // The stot values stay in place as the report figures whenever fmrecrd below does not
            // succeed.
            POS_DestroyRequest(hRequest);

            IntPtr pv;
            // A non-empty r.Opis is printed before the report as a form. The sequence is ftrcfg
            // with fe "2" and ln " ", then formstart, formcmd, one formline per text line, formcmd
            // again, formend, and finally ftrcfg with fe "0". Every form request carries the same
            // form number, "200".
            if (r.Opis != "")
            {
                c = "ftrcfg";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                hRequest = POS_CreateRequest(hLocalDevice, pc);
                c = "fe";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                pv = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("2");
                POS_PushRequestParam(hRequest, pc, pv);
                c = "ln";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                pv = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(" ");
                POS_PushRequestParam(hRequest, pc, pv);
                POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
                try
                {
                    // The waits that use the 2 variant are wrapped in try. An exception sets the
                    // status to "-4 " followed by its message and stops the device.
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

                // Failures from formstart through the second formcmd pass the form number to
                // PosnetStopFormatka instead of calling PosnetStop. A formend failure calls
                // PosnetStop.
                PosnetCreateRequest("formstart");
                PosnetRequestParam("fn", "200");
                PosnetRequestParam("fh", "85");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    r.Status = PobierzStatus();
                    PosnetStopFormatka("200");
                    return;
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

                // Opis is split only on '\n'. With "\r\n" endings, each line keeps its '\r', which
                // counts toward the 38-character cut.
                string[] ss = r.Opis.Split(new char[] { '\n' });
                foreach (string s in ss)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "200");
                    PosnetRequestParam("fl", "711");
                    // Each line is cut to its first 38 characters, and an empty line is sent as a
                    // single space, so no formline carries an empty s1.
                    if (s.Length > 38)
                    {
                        PosnetRequestParam("s1", s.Substring(0, 38));
                    }
                    else
                    {
                        if (s == "")
                        {
                            PosnetRequestParam("s1", " ");
                        }
                        else
                        {
                            PosnetRequestParam("s1", s);
                        }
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

                PosnetCreateRequest("formend");
                PosnetRequestParam("fn", "200");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    r.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }

                // ftrcfg is sent again after formend, with fe set to "0" and no ln. Its failures
                // are handled like those of the first ftrcfg.
                c = "ftrcfg";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                hRequest = POS_CreateRequest(hLocalDevice, pc);
                c = "fe";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                pv = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi("0");
                POS_PushRequestParam(hRequest, pc, pv);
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

            // This is the report itself: dailyrep, with the date built at the start as "da". It
            // uses the same exception and status handling as the ftrcfg requests, and any failure
            // here ends the method before figures are stored.
            c = "dailyrep";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            hRequest = POS_CreateRequest(hLocalDevice, pc);
            c = "da";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            pv = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(da);
            POS_PushRequestParam(hRequest, pc, pv);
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

            // Thirty-space buffers receive the report number and date from fmrecrd, read with
            // length 20. If fmrecrd fails they keep their spaces, which Trim turns into empty
            // strings in the file name, giving raport_dobowy_<serial>__.txt.
            string an = "                              ";
            IntPtr pan = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(an);
            string ad = "                              ";
            IntPtr pad = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(ad);

            c = "fmrecrd";
            pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
            hRequest = POS_CreateRequest(hLocalDevice, pc);

            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            POS_WaitForRequestCompleted(hRequest, 5000);

            // Only a successful fmrecrd overwrites the stot totals and counters. Otherwise the
            // earlier values remain, and the method still stores them and reports "0 OK".
            if (POS_GetRequestStatus(hRequest) == POSNET_STATUS_OK)
            {

                c = "pa";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, pta, 20);
                ta = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pta);
                try
                {
                    ta = (System.Convert.ToInt32(ta) / 100).ToString() + "." + (System.Convert.ToInt32(ta) % 100).ToString("00");
                }
                catch
                {
                    ta = "0.00";
                }

                c = "pb";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, ptb, 20);
                tb = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptb);
                try
                {
                    tb = (System.Convert.ToInt32(tb) / 100).ToString() + "." + (System.Convert.ToInt32(tb) % 100).ToString("00");
                }
                catch
                {
                    tb = "0.00";
                }

                c = "pc";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, ptc, 20);
                tc = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptc);
                try
                {
                    tc = (System.Convert.ToInt32(tc) / 100).ToString() + "." + (System.Convert.ToInt32(tc) % 100).ToString("00");
                }
                catch
                {
                    tc = "0.00";
                }

                c = "pd";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, ptd, 20);
                td = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptd);
                try
                {
                    td = (System.Convert.ToInt32(td) / 100).ToString() + "." + (System.Convert.ToInt32(td) % 100).ToString("00");
                }
                catch
                {
                    td = "0.00";
                }

                c = "pe";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, pte, 20);
                te = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pte);
                try
                {
                    te = (System.Convert.ToInt32(te) / 100).ToString() + "." + (System.Convert.ToInt32(te) % 100).ToString("00");
                }
                catch
                {
                    te = "0.00";
                }

                c = "pf";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, ptf, 20);
                tf = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptf);
                try
                {
                    tf = (System.Convert.ToInt32(tf) / 100).ToString() + "." + (System.Convert.ToInt32(tf) % 100).ToString("00");
                }
                catch
                {
                    tf = "0.00";
                }

                c = "pg";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, ptg, 20);
                tg = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ptg);
                try
                {
                    tg = (System.Convert.ToInt32(tg) / 100).ToString() + "." + (System.Convert.ToInt32(tg) % 100).ToString("00");
                }
                catch
                {
                    tg = "0.00";
                }

                c = "ct";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, pct, 20);
                ct = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pct);
                try
                {
                    ct = (System.Convert.ToInt32(ct) / 100).ToString() + "." + (System.Convert.ToInt32(ct) % 100).ToString("00");
                }
                catch
                {
                    ct = "0.00";
                }

                c = "cn";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, pcn, 10);
                cn = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pcn);

                c = "pn";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, ppn, 10);
                pn = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(ppn);

                c = "no";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, pan, 20);
                an = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pan);

                c = "da";
                pc = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(c);
                POS_GetResponseValue(hRequest, pc, pad, 20);
                ad = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pad);
                // Removing '-', ':' and ';' and trimming leaves only the other characters of the
                // date for the file name part.
                ad = ad.Replace("-", "").Replace(":", "").Replace(";", "").Trim();
            }

            // The fmrecrd handle is released whether or not that request succeeded.
            POS_DestroyRequest(hRequest);

            // Rates A to G go under stawkaA to stawkaG and totals under totalParagA to
            // totalParagG. The receipt counter, the cancelled total and the cancelled counter get
            // their own keys. Each entry is set or replaced through the indexer.
            r.KluczeIWartosci["stawkaA"] = sa;
            r.KluczeIWartosci["stawkaB"] = sb;
            r.KluczeIWartosci["stawkaC"] = sc;
            r.KluczeIWartosci["stawkaD"] = sd;
            r.KluczeIWartosci["stawkaE"] = se;
            r.KluczeIWartosci["stawkaF"] = sf;
            r.KluczeIWartosci["stawkaG"] = sg;
            r.KluczeIWartosci["totalParagA"] = ta;
            r.KluczeIWartosci["totalParagB"] = tb;
            r.KluczeIWartosci["totalParagC"] = tc;
            r.KluczeIWartosci["totalParagD"] = td;
            r.KluczeIWartosci["totalParagE"] = te;
            r.KluczeIWartosci["totalParagF"] = tf;
            r.KluczeIWartosci["totalParagG"] = tg;
            r.KluczeIWartosci["licznikParag"] = pn;
            r.KluczeIWartosci["totalParagAnulowane"] = ct;
            r.KluczeIWartosci["licznikParagAnulowane"] = cn;

            // When a report directory is set, a semicolon-separated table of rate and total per
            // letter, plus the two counters, is written as
            // raport_dobowy_<serial>_<date>_<number>.txt. WriteAllText replaces an existing file
            // of that name. Any write error is swallowed, so r.Status is still set to "0 OK".
            if (r.KatalogRap != "")
            {
                StringBuilder sb2 = new StringBuilder();
                sb2.AppendLine("Stawka;Procent;Wartosc");
                sb2.AppendLine("A;" + sa + ";" + ta);
                sb2.AppendLine("B;" + sb + ";" + tb);
                sb2.AppendLine("C;" + sc + ";" + tc);
                sb2.AppendLine("D;" + sd + ";" + td);
                sb2.AppendLine("E;" + se + ";" + te);
                sb2.AppendLine("F;" + sf + ";" + tf);
                sb2.AppendLine("G;" + sg + ";" + tg);
                sb2.AppendLine("");
                sb2.AppendLine("Paragony wydrukowane: " + pn);
                sb2.AppendLine("Paragony anulowane:   " + cn);

                try
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(r.KatalogRap, "raport_dobowy_" + sn + "_" + ad.Trim() + "_" + an.Trim() + ".txt"), sb2.ToString());
                }
                catch
                {
                }

            }

            // Every path that gets through dailyrep reaches this point, even when fmrecrd or the
            // file write did not succeed.
            r.Status = "0 OK";
            PosnetStop();
        }
    }
}
