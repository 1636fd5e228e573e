/*
 * Prints non-sales documents on a fiscal printer through a native device library, and reports each
 * result in the receipt's Status as a "code text" string. PosnetStart opens a device handle, over
 * TCP when the port string contains a dot and over serial otherwise. Each printed line is then one
 * request: PosnetCreateRequest replaces hRequest, PosnetRequestParam pushes named string values
 * onto it, and PosnetPostRequestWithStatus posts it and waits. PobierzStatus reads hRequest and
 * OstatniStatus to describe the last failure. Every path that passes PosnetStart ends by closing
 * the local handle and destroying the global one.
 */
using System;
using System.Runtime.InteropServices;
using WydrukiFiskalne;


namespace Drukarki
{
	public partial class Posnet : DrukarkaFiskalna
	{
		/// <summary>
		/// The constructor sets this to "-1 Brak połączenia", and no method here changes it; the
		/// print methods write their results to Paragon.Status.
		/// </summary>
		public string Status;
		/// <summary>
		/// The constructor starts this at "0".
		/// </summary>
		public string NrParagonu;
		public bool PapierSieKonczy;

		/// <summary>
		/// Global handle from POS_CreateDeviceHandle, set by PosnetStart and destroyed by
		/// PosnetStop and the other Stop methods.
		/// </summary>
		private uint hDevice;

		/// <summary>
		/// Handle returned by POS_OpenDevice for hDevice; zero means the open failed, and every
		/// request is created against it.
		/// </summary>
		private uint hLocalDevice;

		/// <summary>
		/// The request currently being built or waited on; each PosnetCreateRequest overwrites it,
		/// so PobierzStatus always describes the most recent request.
		/// </summary>
		private uint hRequest;

		private uint hRequest2;

		/// <summary>
		/// Empty means the last wait raised no exception; PosnetPostRequestWithStatus clears it
		/// before every post.
		/// </summary>
		private string OstatniStatus = "";

        /// <remarks>
        /// WSAData
        /// </remarks>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		internal struct WSAData
		{
			/// <summary>
			/// The field order and the fixed ANSI buffer sizes must match the native Winsock
			/// structure, so the out parameter of WSAStartup marshals into the right offsets.
			/// </summary>
			public short wVersion;
			public short wHighVersion;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			public String szDescription;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 129)]
			public String szSystemStatus;
			public short iMaxSockets;
			public short iMaxUdpDg;
			public IntPtr lpVendorInfo;
		}

        /// <remarks>
        /// WSAStartup
        /// </remarks>
        [DllImport("wsock32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
		internal static extern int WSAStartup([In]Int16 wVersionRequested,
		   out WSAData lpWSAData);

		/// <summary>
		/// Port is either a serial port number or a TCP host with an optional ":port"; Baud is only
		/// used on the serial path, e.g. Port "3" with the default Baud becomes
		/// "COM3,9600,8,N,1,S".
		/// </summary>
		public Posnet(string NrPortu, string _Baud = "9600")
		{
			Port = NrPortu;
			Baud = _Baud;
			Status = "-1 Brak połączenia";
			NrParagonu = "0";
			SzybkieBledy = true;
			BledyDoPliku = false;
			PlikWyj = "";
			Podtyp = "";
			PapierSieKonczy = false;
		}

        #region DLL

        /// <remarks>
        /// POS_CreateDeviceHandle
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_CreateDeviceHandle(uint deviceType);

        /// <remarks>
        /// POS_SetDeviceParam
        /// </remarks>
		[DllImport("libposcmbth.dll")]
		private static extern uint POS_SetDeviceParam(uint hDevice,
		   uint paramCode, IntPtr paramValue);

        /// <remarks>
        /// POS_OpenDevice
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_OpenDevice(uint hGlobalDevice);

        /// <remarks>
        /// POS_CloseDevice
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_CloseDevice(uint hLocalDevice);

        /// <remarks>
        /// POS_DestroyDeviceHandle
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_DestroyDeviceHandle(uint hGlobalDevice);

        /// <remarks>
        /// POS_CreateRequest
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_CreateRequest
		   (uint hLocalDevice, IntPtr param);

        /// <remarks>
        /// POS_PushRequestParam
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_PushRequestParam
		   (uint hRequest, IntPtr param1, IntPtr param2);

        /// <remarks>
        /// POS_PostRequest
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_PostRequest
		   (uint hRequest, Byte mode);

        /// <remarks>
        /// POS_WaitForRequestCompleted
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_WaitForRequestCompleted
		   (uint hRequest, uint timeout);

        /// <remarks>
        /// POS_GetRequestStatus
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_GetRequestStatus(uint hRequest);

        /// <remarks>
        /// POS_GetResponseValue
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_GetResponseValue
		   (uint hRequest, IntPtr paramName, IntPtr retVal, uint retValLen);

        /// <remarks>
        /// POS_DestroyRequest
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_DestroyRequest(uint hRequest);

        /// <remarks>
        /// POS_GetErrorString
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern IntPtr POS_GetErrorString(uint status, IntPtr lang);

        /// <remarks>
        /// POS_SetDebugLevel
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_SetDebugLevel
		   (uint hGlobalDevice, uint debugLevel);

        /// <remarks>
        /// POS_SetDebugFileName
        /// </remarks>
        [DllImport("libposcmbth.dll")]
		private static extern uint POS_SetDebugFileName
		   (uint hGlobalDevice, IntPtr fileName);

        /// <remarks>
        /// POS_WaitForRequestCompleted2
        /// </remarks>
        private uint POS_WaitForRequestCompleted2(uint hRequest, uint timeout)
		{
			// Returns 1 when SprawdzStanDrukarki reports false, 0 once the request status is OK,
			// and otherwise the last wait result after the status stops being pending; the only
			// caller ignores this value and reads the status again itself.
			uint R; //rtn
			uint Stan; //get

			// Each pass restarts the timeout, so a request that stays pending is waited on for
			// several timeouts in total.
			do
			{
				R = POS_WaitForRequestCompleted(hRequest, timeout);
				Stan = POS_GetRequestStatus(hRequest);

				// The printer check comes before the OK test, so a false check ends the wait with
				// 1 even if the request has already finished.
				if(SprawdzStanDrukarki() == false) return 1;
				if(Stan == POSNET_STATUS_OK) return 0;
			}

			while(Stan == POSNET_STATUS_PENDING);

			return R;
		}
        #endregion

        /// <remarks>
        /// PosnetStart
        /// </remarks>
        private bool PosnetStart()
		{
			// A dot in Port selects the Ethernet interface; anything else is treated as a serial
			// port number.
			if(Port.Contains("."))
			{
				hDevice = POS_CreateDeviceHandle(POSNET_INTERFACE_ETH);
				WSAData data;

				if(Port.Contains(":"))
				{
					// "host:port" is split on ':', and only the first two parts are used.
					string IP = Port.Split(':')[0];
					string PORTIP = Port.Split(':')[1];

					IntPtr TmpAsIntPtr = Marshal.StringToHGlobalAnsi(IP);
					POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_IP,
					   TmpAsIntPtr);

					IntPtr TmpAsIntPtr2 = Marshal.StringToHGlobalAnsi(PORTIP);
					POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_IPPORT,
					   TmpAsIntPtr2);					
				}

				else
				{
					IntPtr TmpAsIntPtr = Marshal.StringToHGlobalAnsi(Port);
					POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_IP,
					   TmpAsIntPtr);

					//default
					string portIP = "6666";
					IntPtr TmpAsIntPtr2 = Marshal.StringToHGlobalAnsi(portIP);
					POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_IPPORT,
					   TmpAsIntPtr2);
				}

				// Winsock is initialised only on the Ethernet path, after the address parameters
				// are set and before POS_OpenDevice.
				WSAStartup(0x0101, out data);
			}

			else
			{
				hDevice = POS_CreateDeviceHandle(POSNET_INTERFACE_RS232);
				// Port must be the bare number, because "COM" is prefixed here; the rest of the
				// string fixes 8 data bits, no parity and 1 stop bit.
				string tmp = string.Format("COM{0},{1},8,N,1,S", Port, Baud);
				IntPtr TmpAsIntPtr = Marshal.StringToHGlobalAnsi(tmp);
				POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_COMSETTINGS, TmpAsIntPtr);
			}

			// On a zero local handle, the global handle is destroyed and false is returned;
			// callers then return without touching Paragon.Status.
			hLocalDevice = POS_OpenDevice(hDevice);

			if(hLocalDevice == 0) { POS_DestroyDeviceHandle(hDevice); return false; }
			return true;
		}

        /// <remarks>
        /// PosnetStop
        /// </remarks>
        private void PosnetStop()
		{
			// The local handle was opened from the global one, so it is closed before the global
			// handle is destroyed.
			POS_CloseDevice(hLocalDevice);
			POS_DestroyDeviceHandle(hDevice);
		}

        /// <remarks>
        /// PosnetStopFormatka
        /// </remarks>
        private void PosnetStopFormatka(string NrFormatki)
		{
			// Error path of a form print: ends the given form number with formend, waits up to
			// 5000 ms without checking the result, then closes the device.
			PosnetCreateRequest("formend");
			PosnetRequestParam("fn", NrFormatki);

			POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
			POS_WaitForRequestCompleted(hRequest, 5000);
			POS_DestroyRequest(hRequest);

			POS_CloseDevice(hLocalDevice);
			POS_DestroyDeviceHandle(hDevice);
		}

        /// <remarks>
        /// PosnetStopParagon
        /// </remarks>
        private void PosnetStopParagon()
		{
			// Sends trcancel to abort an open transaction, waits up to 5000 ms without checking
			// the outcome, then closes the device exactly as PosnetStop does.
			string Tmp = "trcancel";
			IntPtr TmpAsIntPtr = Marshal.StringToHGlobalAnsi(Tmp);
			hRequest = POS_CreateRequest(hLocalDevice, TmpAsIntPtr);

			POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
			POS_WaitForRequestCompleted(hRequest, 5000);
			POS_DestroyRequest(hRequest);

			POS_CloseDevice(hLocalDevice);
			POS_DestroyDeviceHandle(hDevice);
		}

        /// <remarks>
        /// PosnetStopBilet
        /// </remarks>
        private void PosnetStopBilet()
		{
			// Same sequence as PosnetStopParagon: trcancel, a 5000 ms wait, then the device is
			// closed.
			string Tmp = "trcancel";
			IntPtr TmpAsIntPtr = Marshal.StringToHGlobalAnsi(Tmp);
			hRequest = POS_CreateRequest(hLocalDevice, TmpAsIntPtr);

			POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
			POS_WaitForRequestCompleted(hRequest, 5000);
			POS_DestroyRequest(hRequest);

			POS_CloseDevice(hLocalDevice);
			POS_DestroyDeviceHandle(hDevice);
		}

        /// <remarks>
        /// PosnetCreateRequest
        /// </remarks>
        private void PosnetCreateRequest(string Rozkaz)
		{
			// Starts a new request with the given command name; parameters must be pushed after
			// this and before posting.
			IntPtr RozkazPtr = Marshal.StringToHGlobalAnsi(Rozkaz);
			hRequest = POS_CreateRequest(hLocalDevice, RozkazPtr);
		}

        /// <remarks>
        /// PosnetRequestParam
        /// </remarks>
        private void PosnetRequestParam(string Nazwa, string Wartosc)
		{
			IntPtr NazwaPtr = Marshal.StringToHGlobalAnsi(Nazwa);
			IntPtr WartoscPtr = Marshal.StringToHGlobalAnsi(Wartosc);
			// An empty value is sent as a single space, so "" and " " reach the printer the same
			// way.
			if (Wartosc == "") WartoscPtr = Marshal.StringToHGlobalAnsi(" ");
			POS_PushRequestParam(hRequest, NazwaPtr, WartoscPtr);
		}

        /// <remarks>
        /// PosnetPostRequestWithStatus
        /// </remarks>
        private int PosnetPostRequestWithStatus()
		{
			OstatniStatus = "";
			// Requests are posted in spool mode and then waited on for up to 3000 ms per pass of
			// POS_WaitForRequestCompleted2.
			POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

			try
			{
				POS_WaitForRequestCompleted2(hRequest, 3000);
			}

			catch(System.Exception e)
			{
				// The "-4" prefix keeps the same "code text" shape as the other status strings,
				// and PobierzStatus returns this text in place of the device error until the next post.
				OstatniStatus = "-4 " + e.Message;
				return -4;
			}
			
			// A zero status is success for every caller; a status above int.MaxValue throws
			// OverflowException here, outside the try.
			return checked((int) POS_GetRequestStatus(hRequest));
		}

		/// <summary>
		/// POS_GetErrorString
		/// </summary>
        /// <returns>OstatniStatus</returns>
		public override string PobierzStatus()
		{
			// OstatniStatus holds the exception text of the last wait, until the next request is
			// posted.
			if(OstatniStatus != "") return OstatniStatus;
			
			// "PL" is passed as the language argument of POS_GetErrorString; the result is the
			// numeric status, a space, then the library's text for that status.
			string Tmp = "PL";
			IntPtr TmpAsIntPtr = Marshal.StringToHGlobalAnsi(Tmp);
			string R = POS_GetRequestStatus(hRequest).ToString() + " " +
			   Marshal.PtrToStringAnsi(POS_GetErrorString(
			   POS_GetRequestStatus(hRequest), TmpAsIntPtr));

			return R;
		}

		/// <summary>
		/// DrukujParagonJakoSkupWaluty
		/// </summary>
        public override void DrukujParagonJakoSkupWaluty(Paragon p)
		{
			// An empty receipt is rejected before the device is opened, so nothing needs closing
			// on this path.
			if(p.Rekordy.Length < 1)
			{
				p.Status = "-2 Brak pozycji w paragonie!";
				return;
			}

			// If the device cannot be opened, p.Status keeps whatever value it had.
			if(PosnetStart() == false) return;


			///login
			PosnetCreateRequest("login");

			// The cashier name is cut to 32 characters and the register number to 8; a
			// 40-character name sends only its first 32.
			if(p.KasjerNazwa.Length > 32)
				PosnetRequestParam("na",
				   p.KasjerNazwa.Substring(0, 32));
			else
				PosnetRequestParam("na", p.KasjerNazwa);

			if(p.KasaNumer.Length > 8)
				PosnetRequestParam("nk",
				   p.KasaNumer.Substring(0, 8));
			else
				PosnetRequestParam("nk", p.KasaNumer);

			// A failed login records the status but does not stop the sequence; later steps keep
			// going and may overwrite p.Status.
			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
			}

			///formstart
			PosnetCreateRequest("formstart");
			// Form number 200 is used for every request in this document, and formend closes it
			// either on an error or at the end.
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fh", "45");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				// Each later failure ends form 200 and closes the device through
				// PosnetStopFormatka, leaving the step's status in p.Status.
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "1");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "1");
			PosnetRequestParam("s1", p.NrDokumentu);

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "287");
			// PLU number and price travel in a single s1 value separated by a newline; the price
			// has two decimals, so 4.5 becomes "4.50" with the current culture's separator.
			PosnetRequestParam("s1", p.Rekordy[0].NrPlu
			   + "\n" + p.Rekordy[0].Cena.ToString("0.00"));

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "288");
			// The quantity gets six decimals and is right-aligned to 21 characters, e.g. 2 becomes
			// "2.000000" (8 characters) with 13 leading spaces.
			PosnetRequestParam("s1", p.Rekordy[0].Ilosc.ToString("0.000000")
			   .PadLeft(21, ' '));

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "289");
			PosnetRequestParam("sh", "1");
			PosnetRequestParam("sw", "1");
			// The amount is sent with two decimals, like the price above.
			PosnetRequestParam("s1", p.Rekordy[0].Wartosc.ToString("0.00"));

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "0");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			//czy dokument jako kod kreskowy-> nowy Posnet
			if(p.NrDokumentuJakoPasek == true && p.NrDokumentu != "")
			{
				PosnetCreateRequest("formbarcode");
				PosnetRequestParam("fn", "200");
				PosnetRequestParam("bc", p.NrDokumentu);

				if(PosnetPostRequestWithStatus() != 0)
				{
					p.Status = PobierzStatus();
					PosnetStopFormatka("200");
					return;
				}
			}

			// This second formcmd with cm 0 is sent whether or not the barcode step ran.
			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "0");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}


			///////////////////////////////////////////
			//umieszczenie NIP klienta
			if(p.NIPKlienta != "") //zeby nie drukowalo pysto
			{
				PosnetCreateRequest("formline");
				PosnetRequestParam("fn", "200");
				PosnetRequestParam("fl", "711");

				string nip = "NIP KLIENTA: " + p.NIPKlienta;
				if(nip.Length > 38)
					PosnetRequestParam("s1", nip.Substring(0, 38));
				else
				{
					if(nip == "")
						PosnetRequestParam("s1", " ");
					else
						PosnetRequestParam("s1", nip);
                }

				if(PosnetPostRequestWithStatus() != 0)
				{
					p.Status = PobierzStatus();
					PosnetStopFormatka("200");
					return;
				}				
			} //PosNet NIP
			//umieszczenie opisu na koncu paragonu
			if(p.Opis != "") //zeby nie drukowalo pysto
			{
				//rozbicie na linie
				string[] Linie = p.Opis.Split('\n');

				foreach(string opiscio in Linie)
				{
					PosnetCreateRequest("formline");
					PosnetRequestParam("fn", "200");
					PosnetRequestParam("fl", "711");

					if(opiscio.Length > 38)
						PosnetRequestParam("s1", opiscio.Substring(0, 38));
					else
					{
						// An empty line is sent as a space, so blank lines in Opis still produce a
						// printed line.
						if(opiscio == "")
							PosnetRequestParam("s1", " ");
						else
							PosnetRequestParam("s1", opiscio);
					}
					
					if(PosnetPostRequestWithStatus() != 0)
					{
						p.Status = PobierzStatus();
						PosnetStopFormatka("200");
						return;
					}
				}
			} ///opis firmy


			// Only a zero status from formend gives "0 OK"; on failure the device is closed
			// without sending formend again.
			PosnetCreateRequest("formend");
			PosnetRequestParam("fn", "200");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStop();
				return;
			}
			else
			{                      
				p.Status = "0 OK";
				PosnetStop();
				return;
			}
		}

		/// <summary>
		/// DrukujParagonJakoWplateWyplate
		/// </summary>
        public override void DrukujParagonJakoWplateWyplate(Paragon p, int CzyWplata)
		{
			// Same flow as DrukujParagonJakoSkupWaluty, but it prints a cash deposit or payout
			// form built only from the first record's value.
			if(p.Rekordy.Length < 1)
			{
				p.Status = "-2 Brak pozycji w paragonie!";
				return;
			}

			if(PosnetStart() == false) return;


			///login
			PosnetCreateRequest("login");

			if(p.KasjerNazwa.Length > 32)
				PosnetRequestParam("na",
				   p.KasjerNazwa.Substring(0, 32));
			else
				PosnetRequestParam("na", p.KasjerNazwa);

			if(p.KasaNumer.Length > 8)
				PosnetRequestParam("nk",
				   p.KasaNumer.Substring(0, 8));
			else
				PosnetRequestParam("nk", p.KasaNumer);

			// As in the other print method, a login failure is recorded but the form is still
			// started.
			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
			}

			///formstart
			PosnetCreateRequest("formstart");
			PosnetRequestParam("fn", "200");

			// Zero selects the payout form; any other value selects the deposit form.
			if(CzyWplata == 0)
				PosnetRequestParam("fh", "59"); //Dowod wypłaty
			else
				PosnetRequestParam("fh", "58"); //Dowod wpłaty

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "1");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "1");
			PosnetRequestParam("s1", p.NrDokumentu);

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");

			// The amount line number follows the same choice: zero gives 596, any other value 595.
			if(CzyWplata == 0)
				PosnetRequestParam("fl", "596"); //Wyplata
			else
				PosnetRequestParam("fl", "595"); //Wplata

			PosnetRequestParam("s1", p.Rekordy[0].Wartosc.ToString("0.00"));

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			///wplata
			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "289");
			PosnetRequestParam("sh", "1");
			PosnetRequestParam("sw", "1");
			PosnetRequestParam("s1", p.Rekordy[0].Wartosc.ToString("0.00"));

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "0");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			//czy dokument jako kod kreskowy-> nowy Posnet
			if(p.NrDokumentuJakoPasek == true && p.NrDokumentu != "")
			{
				PosnetCreateRequest("formbarcode");
				PosnetRequestParam("fn", "200");
				PosnetRequestParam("bc", p.NrDokumentu);

				if(PosnetPostRequestWithStatus() != 0)
				{
					p.Status = PobierzStatus();
					PosnetStopFormatka("200");
					return;
				}
			}

			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "0");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}


			///////////////////////////////////////////
			//umieszczenie NIP klienta
			if(p.NIPKlienta != "") //zeby nie drukowalo pysto
			{
				PosnetCreateRequest("formline");
				PosnetRequestParam("fn", "200");
				PosnetRequestParam("fl", "711");

				string nip = "NIP KLIENTA: " + p.NIPKlienta;
				// Same 38-character cut as in the other method, which leaves room for 25
				// characters after the 13-character prefix.
				if(nip.Length > 38)
					PosnetRequestParam("s1", nip.Substring(0, 38));
				else
				{
					if(nip == "")
						PosnetRequestParam("s1", " ");
					else
						PosnetRequestParam("s1", nip);
				}

				if(PosnetPostRequestWithStatus() != 0)
				{
					p.Status = PobierzStatus();
					PosnetStopFormatka("200");
					return;
				}
			} //PosNet NIP

			//umieszczenie opisu na koncu paragonu
			if(p.Opis != "") //zeby nie drukowalo pysto
			{
				//rozbicie na linie
				string[] Linie = p.Opis.Split('\n');

				// Description lines are sent one request each, cut at 38 characters, with empty
				// lines sent as a space.
				foreach(string opiscio in Linie)
				{
					PosnetCreateRequest("formline");
					PosnetRequestParam("fn", "200");
					PosnetRequestParam("fl", "711");

					if(opiscio.Length > 38)
						PosnetRequestParam("s1", opiscio.Substring(0, 38));
					else
					{
						if(opiscio == "")
							PosnetRequestParam("s1", " ");
						else
							PosnetRequestParam("s1", opiscio);
					}
					
					if(PosnetPostRequestWithStatus() != 0)
					{
						p.Status = PobierzStatus();
						PosnetStopFormatka("200");
						return;
					}
				}
			} ///opis firmy

			// Closing formend decides the final result: "0 OK" on zero status, otherwise the
			// library status text, and the device is closed in both cases.
			PosnetCreateRequest("formend");
			PosnetRequestParam("fn", "200");

			if(PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStop();
				return;
			}
			else
			{
				p.Status = "0 OK";
				PosnetStop();
				return;
			}			
		}
    }
}
