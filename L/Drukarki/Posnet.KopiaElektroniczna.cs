/*
 * Sends a block of bytes to the printer's electronic copy as a hex string and collects its
 * hex-encoded reply into a caller-supplied byte array. EJ_Przekaz posts a spooled request holding
 * id, fl and da parameters, waits for it, then reads the fl and da response values. While fl is
 * neither "2" nor "3", it posts a follow-up request with fl set to "0" and appends each da chunk.
 * The hRequest field holds the current request across these steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
        /// <summary>
        /// Ticket data holder; the constructor starts with no surcharge, no discount, a zero
        /// discount percent and an empty position list.
        /// </summary>
        public class Bilet
        {
            public Bilet()
            {
                oplata_dodatkowa = false;
                ulgowy = false;
                procentUlgi = 0.0M;
                nrUlgi = 0;
                nrPozycji = new List<int>();
            }
            public bool oplata_dodatkowa;
            public bool ulgowy;
            public decimal procentUlgi;
            public int nrUlgi;
            public List<int> nrPozycji;
        }

        private static uint POSNET_DEBUG_NONE = 0;
        private static uint POSNET_INTERFACE_RS232 = 1;
        private static uint POSNET_INTERFACE_ETH = 3;

        private static uint POSNET_DEV_PARAM_COMSETTINGS = 0x00020001;
        private static uint POSNET_DEV_PARAM_IP = 0x00020005;
        private static uint POSNET_DEV_PARAM_IPPORT = 0x00020006;

        private static byte POSNET_REQMODE_SPOOL = 0;
        private static byte POSNET_REQMODE_IMMEDIATE = 1;

        private static uint POSNET_STATUS_PENDING = 0x00010004;
        private static uint POSNET_STATUS_OK = 0x00000000;

        #region kopia_elektroniczna

        /// <summary>
        /// Reads only the first dlg_in bytes of bufor_in, so dlg_in must not exceed its length.
        /// buf_out is filled in place and must already be large enough for the decoded reply.
        /// </summary>
        public override string EJ_Przekaz(int dlg_in, byte[] bufor_in, ref int dlg_out, ref byte[] buf_out)
        {
            IntPtr s2;
            s2 = Marshal.StringToHGlobalAnsi("svc");
            hRequest = POS_CreateRequest(hLocalDevice, s2);
            s2 = Marshal.StringToHGlobalAnsi("id");
            var p2 = Marshal.StringToHGlobalAnsi("1");
            POS_PushRequestParam(hRequest, s2, p2);
            s2 = Marshal.StringToHGlobalAnsi("fl");
            p2 = Marshal.StringToHGlobalAnsi("3");
            POS_PushRequestParam(hRequest, s2, p2);
            s2 = Marshal.StringToHGlobalAnsi("da");
            StringBuilder sb = new StringBuilder();
            // Each byte becomes two uppercase hex digits, e.g. {0x1A, 0xFF} gives "1AFF".
            for (int i = 0; i < dlg_in; i++)
            {
                sb.Append(bufor_in[i].ToString("X2"));
            }
            p2 = Marshal.StringToHGlobalAnsi(sb.ToString());
            POS_PushRequestParam(hRequest, s2, p2);

            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

            // Waits at most 5000 ms; a request that is not OK by then yields the "-1" result.
            POS_WaitForRequestCompleted(hRequest, 5000);
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
                return "-1 Brak połączenia z kopią elektroniczną!";
            }

            string odp = "";
            string status = "";
            do
            {
                // A 512-space string gives unmanaged memory of at least 512 bytes, which is the
                // size passed to POS_GetResponseValue.
                String receivedValue = new string(' ', 512);
                var ptrReceivedValue = Marshal.StringToHGlobalAnsi(receivedValue);
                s2 = Marshal.StringToHGlobalAnsi("fl");
                POS_GetResponseValue(hRequest, s2, ptrReceivedValue, 512);
                receivedValue = Marshal.PtrToStringAnsi(ptrReceivedValue);
                status = receivedValue.Trim();

                receivedValue = new string(' ', 512);
                ptrReceivedValue = Marshal.StringToHGlobalAnsi(receivedValue);
                s2 = Marshal.StringToHGlobalAnsi("da");
                POS_GetResponseValue(hRequest, s2, ptrReceivedValue, 512);
                receivedValue = Marshal.PtrToStringAnsi(ptrReceivedValue);
                odp = odp + receivedValue.Trim();
                // Status "0" with no data is reported as an error, not as the end of the reply.
                if (status == "0" && receivedValue.Trim() == "")
                {
                    POS_DestroyRequest(hRequest);
                    return "-2 Kopia elektroniczna zwraca puste dane!";
                }
                // Statuses "2" and "3" end the loop; any other status asks the device for the next
                // chunk.
                if (status != "2" && status != "3") // trzeba zrobic nowe zapytanie
                {
                    POS_DestroyRequest(hRequest);
                    s2 = Marshal.StringToHGlobalAnsi("svc");
                    hRequest = POS_CreateRequest(hLocalDevice, s2);
                    s2 = Marshal.StringToHGlobalAnsi("id");
                    p2 = Marshal.StringToHGlobalAnsi("1");
                    POS_PushRequestParam(hRequest, s2, p2);
                    s2 = Marshal.StringToHGlobalAnsi("fl");
                    p2 = Marshal.StringToHGlobalAnsi("0");
                    POS_PushRequestParam(hRequest, s2, p2);

                    POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

                    POS_WaitForRequestCompleted(hRequest, 5000);
                    if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
                    {
                        return "-1 Brak połączenia z kopią elektroniczną!";
                    }
                }
            } while (status != "2" && status != "3");
            POS_DestroyRequest(hRequest);

            // Two hex characters make one byte, so "1AFF" gives dlg_out 2 and bytes 0x1A, 0xFF. A
            // trailing odd character is dropped.
            dlg_out = odp.Length / 2;
            for (int i = 0; i < dlg_out; i++)
            {
                buf_out[i] = Convert.ToByte(odp.Substring(i * 2, 2), 16);
            }
            return "0 OK";
        }

        /// <summary>
        /// Reports "0 OK" no matter what PosnetStop does.
        /// </summary>
        public override string EJ_Stop()
        {
            PosnetStop();
            return "0 OK";
        }

        #endregion
    }
}
