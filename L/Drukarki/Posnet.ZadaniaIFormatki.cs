/*
 * Prints non-sales documents on a Posnet fiscal printer: a currency-purchase printout and a cash
 * in/out printout, both built as printer form 200. A print method opens the device with
 * PosnetStart, logs the cashier in, then sends form commands one at a time. Each command goes
 * through PosnetCreateRequest, one or more PosnetRequestParam calls, and
 * PosnetPostRequestWithStatus. All of these share the hRequest field, so a request must be created
 * before any parameter is pushed and posted. On any failure after formstart, PosnetStopFormatka
 * ends the form and closes the device. A successful run ends with formend and PosnetStop.
 */
namespace Drukarki
{
	using System;
	using System.Runtime.InteropServices;
	using WydrukiFiskalne;

	public partial class Posnet : DrukarkaFiskalna
	{
		public uint POS_SetDebugLevel(uint hGlobalDevice, uint debugLevel)
		{
			return 0;
		}

		public uint POS_SetDebugFileName(uint hGlobalDevice, IntPtr fileName)
		{
			return 0;
		}

		/// <summary>
		/// Waits in rounds of `timeout` while the request is still pending. Between rounds it asks
		/// SprawdzStanDrukarki whether the printer is still usable and returns 1 as soon as that
		/// check fails. Otherwise it returns the result of the last wait once the status leaves
		/// pending.
		/// </summary>
		private uint POS_WaitForRequestCompleted2(uint hRequest, uint timeout)
		{
			uint Status;
			uint res;

			do
			{
				res = POS_WaitForRequestCompleted(hRequest, timeout);

				Status = POS_GetRequestStatus(hRequest);

				if (Status == POSNET_STATUS_PENDING)
				{
					if (SprawdzStanDrukarki() == false)
					{
						return 1;
					}
				}
			}
			while (Status == POSNET_STATUS_PENDING);

			return res;
		}

		/// <summary>
		/// Creates the device handle and opens the channel into hLocalDevice. It returns false only
		/// when POS_OpenDevice yields 0.
		/// </summary>
		private bool PosnetStart()
		{
			if (JestTCP)
			{
				hDevice = POS_CreateDeviceHandle(POSNET_INTERFACE_ETH);

				if (Port.Contains(":"))
				{
					string IP = Port.Split(':')[0];
					string PORT = Port.Split(':')[1];

					IntPtr IPTmp = Marshal.StringToHGlobalAnsi(IP);
					POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_IP, IPTmp);

					IntPtr PORTTmp = Marshal.StringToHGlobalAnsi(PORT);
					POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_IPPORT, PORTTmp);
				}
				else
				{
					IntPtr IPTmp = Marshal.StringToHGlobalAnsi(Port);
					POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_IP, IPTmp);

					IntPtr PortTmp = Marshal.StringToHGlobalAnsi("6666");
					POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_IPPORT, PortTmp);
				}
			}
			else
			{
				// For serial, Port holds only the COM number. Port "3" gives "COM3,9600,8,N,1,S".
				hDevice = POS_CreateDeviceHandle(POSNET_INTERFACE_RS232);

				// Ustawienie parametrów
				IntPtr COMSETTINGS = Marshal.StringToHGlobalAnsi(string.Format("COM{0},9600,8,N,1,S", Port));
				POS_SetDeviceParam(hDevice, POSNET_DEV_PARAM_COMSETTINGS, COMSETTINGS);
			}

			// Otwarcie kanału
			hLocalDevice = POS_OpenDevice(hDevice);

			if (hLocalDevice == 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Closes the channel before destroying the handle it was opened from.
		/// </summary>
		private void PosnetStop()
		{
			// Zamknięcie kanału
			POS_CloseDevice(hLocalDevice);

			// Zwolnienie zasobów
			POS_DestroyDeviceHandle(hDevice);
		}

		/// <summary>
		/// Ends the named form before tearing down the device, so a failed printout does not leave
		/// the form open. It waits at most 5000 ms for the formend request and does not check its
		/// outcome.
		/// </summary>
		private void PosnetStopFormatka(string NrFormatki)
		{
			// Wysłanie polecenia
			PosnetCreateRequest("formend");
			PosnetRequestParam("fn", NrFormatki);
			POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

			// Oczekiwanie na wykonanie zlecenia
			POS_WaitForRequestCompleted(hRequest, 5000);

			// Zwolnienie zasobów
			POS_DestroyRequest(hRequest);

			// Zamknięcie kanału
			POS_CloseDevice(hLocalDevice);

			// Zwolnienie zasobów
			POS_DestroyDeviceHandle(hDevice);
		}

		/// <summary>
		/// Sends trcancel to the printer and waits up to 5000 ms. It then releases the request and
		/// the device in the same order as PosnetStop.
		/// </summary>
		private void PosnetStopParagon()
		{
			// Przygotowanie zlecenia
			IntPtr CMD = Marshal.StringToHGlobalAnsi("trcancel");
			hRequest = POS_CreateRequest(hLocalDevice, CMD);

			// Wysłanie polecenia
			POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

			// Oczekiwanie na wykonanie zlecenia
			POS_WaitForRequestCompleted(hRequest, 5000);

			// Zwolnienie zasobów
			POS_DestroyRequest(hRequest);

			// Zamknięcie kanału
			POS_CloseDevice(hLocalDevice);

			// Zwolnienie zasobów
			POS_DestroyDeviceHandle(hDevice);
		}

		private void PosnetStopBilet()
		{
			IntPtr CMD = Marshal.StringToHGlobalAnsi("trcancel");
			hRequest = POS_CreateRequest(hLocalDevice, CMD);
			POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
			POS_WaitForRequestCompleted(hRequest, 5000);
			POS_DestroyRequest(hRequest);
			POS_CloseDevice(hLocalDevice);
			POS_DestroyDeviceHandle(hDevice);
		}

		/// <summary>
		/// Replaces hRequest with a new request for command Rozkaz. The ANSI copy of the command is
		/// freed right after the request is created.
		/// </summary>
		private void PosnetCreateRequest(string Rozkaz)
		{
			IntPtr CMD = Marshal.StringToHGlobalAnsi(Rozkaz);
			hRequest = POS_CreateRequest(hLocalDevice, CMD);
			Marshal.FreeHGlobal(CMD);
		}

		/// <summary>
		/// The device gets a single space instead of an empty value. For example, ("s1", "") is
		/// pushed as ("s1", " "). Both ANSI buffers are freed once the parameter is pushed.
		/// </summary>
		private void PosnetRequestParam(string Nazwa, string Wartosc)
		{
			IntPtr NazwaPtr = Marshal.StringToHGlobalAnsi(Nazwa);
			IntPtr WartoscPtr = Marshal.StringToHGlobalAnsi(Wartosc);

			if (Wartosc == "")
			{
				Marshal.FreeHGlobal(WartoscPtr);
				WartoscPtr = Marshal.StringToHGlobalAnsi(" ");
			}

			POS_PushRequestParam(hRequest, NazwaPtr, WartoscPtr);
			Marshal.FreeHGlobal(NazwaPtr);
			Marshal.FreeHGlobal(WartoscPtr);
		}

		/// <summary>
		/// Returns 0 when the printer reports success, which is the only value the callers treat as
		/// success. Any exception from the wait loop is turned into -4, and its message is stored
		/// in OstatniStatus.
		/// </summary>
		private int PosnetPostRequestWithStatus()
		{
			// Wysłanie polecenia
			POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);

			// Oczekiwanie na wykonanie zlecenia
			try
			{
				// The return value of the loop is ignored. The outcome is read back from the
				// request status below instead.
				POS_WaitForRequestCompleted2(hRequest, 3000);
			}
			catch (Exception ex)
			{
				OstatniStatus = "-4 " + ex.Message;
				return -4;
			}

			return (int)POS_GetRequestStatus(hRequest);
		}

		/// <summary>
		/// A non-empty OstatniStatus takes priority over the device. Otherwise the text is built as
		/// "&lt;status code&gt; &lt;Polish error text for that code&gt; &lt;lastError&gt;", all
		/// taken from the current hRequest.
		/// </summary>
		public override string PobierzStatus()
		{
			if (OstatniStatus != "")
			{
				return OstatniStatus;
			}

			IntPtr ptrTmp = Marshal.StringToHGlobalAnsi("PL");
			return POS_GetRequestStatus(hRequest) + " " + Marshal.PtrToStringAnsi(POS_GetErrorString(POS_GetRequestStatus(hRequest), ptrTmp)) + " " + lastError;
		}

		/// <summary>
		/// Prints only the first record of the receipt, so a receipt with no records is rejected
		/// before the device is opened. If PosnetStart fails, the method returns without setting
		/// p.Status.
		/// </summary>
		public override void DrukujParagonJakoSkupWaluty(Paragon p)
		{
			if (p.Rekordy.Length < 1)
			{
				p.Status = "-2 Brak pozycji w paragonie!";
				return;
			}

			if (PosnetStart() == false)
			{
				return;
			}

			PosnetCreateRequest("login");

			// The cashier name is cut to 32 characters and the register number to 8. For example,
			// a 40-character name is sent as its first 32 characters.
			if (p.KasjerNazwa.Length > 32)
			{
				PosnetRequestParam("na", p.KasjerNazwa.Substring(0, 32));
			}
			else
			{
				PosnetRequestParam("na", p.KasjerNazwa);
			}

			if (p.KasaNumer.Length > 8)
			{
				PosnetRequestParam("nk", p.KasaNumer.Substring(0, 8));
			}
			else
			{
				PosnetRequestParam("nk", p.KasaNumer);
			}

			// A failed login only records the status. The form is still started below.
			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
			}

			// Tworzenie formatki		
			// Przygotowanie zlecenia
			PosnetCreateRequest("formstart");
			// Form 200 is reused for every later command in this method and is the number passed
			// to PosnetStopFormatka on failure.
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fh", "45");

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "1");

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Numer wydruku
			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "1");
			PosnetRequestParam("s1", p.NrDokumentu);

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Nazwa artykułu i cena
			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "287");
			// The PLU number and the price go in one field, separated by a newline. The price is
			// formatted with the current culture's decimal separator.
			PosnetRequestParam("s1", p.Rekordy[0].NrPlu + "\n" + p.Rekordy[0].Cena.ToString("0.00"));

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Ilosc i JM
			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "288");
			// The quantity is formatted with six decimals and right-aligned to 21 characters. For
			// example, 2.5 becomes "2.500000" with 13 leading spaces.
			PosnetRequestParam("s1", p.Rekordy[0].Ilosc.ToString("0.000000").PadLeft(21, ' '));

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Wartość
			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "289");
			PosnetRequestParam("sh", "1");
			PosnetRequestParam("sw", "1");
			PosnetRequestParam("s1", p.Rekordy[0].Wartosc.ToString("0.00"));

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Separator
			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "0");

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Drukowanie kodu kreskowego
			if (p.NrDokumentuJakoPasek == true && p.NrDokumentu != "")
			{
				PosnetCreateRequest("formbarcode");
				PosnetRequestParam("fn", "200");
				PosnetRequestParam("bc", p.NrDokumentu);

				if (PosnetPostRequestWithStatus() != 0)
				{
					p.Status = PobierzStatus();
					PosnetStopFormatka("200");
					return;
				}
			}

			// Separator
			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "0");

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// NIP kontrahenta
			if (p.NIPKlienta != "")
			{
				PosnetCreateRequest("formline");
				PosnetRequestParam("fn", "200");
				PosnetRequestParam("fl", "711");
				string OpisTmp = "NIP KLIENTA: " + p.NIPKlienta;

				// The "NIP KLIENTA: " prefix is 13 characters long, so any NIP longer than 25
				// characters is cut at the 38-character limit.
				if (OpisTmp.Length > 38)
				{
					PosnetRequestParam("s1", OpisTmp.Substring(0, 38));
				}
				else if (OpisTmp == "")
				{
					PosnetRequestParam("s1", " ");
				}
				else
				{
					PosnetRequestParam("s1", OpisTmp);
				}

				if (PosnetPostRequestWithStatus() != 0)
				{
					p.Status = PobierzStatus();
					PosnetStopFormatka("200");
					return;
				}
			}

			// Opis przy płatności gotówką
			if (p.Opis != "")
			{
				// Each newline-separated part of Opis becomes its own form line, cut to 38
				// characters. An empty part, for example from "a\n\nb", is sent as a single space.
				foreach (string Tmp in p.Opis.Split('\n'))
				{
					PosnetCreateRequest("formline");
					PosnetRequestParam("fn", "200");
					PosnetRequestParam("fl", "711");

					if (Tmp.Length > 38)
					{
						PosnetRequestParam("s1", Tmp.Substring(0, 38));
					}
					else if (Tmp == "")
					{
						PosnetRequestParam("s1", " ");
					}
					else
					{
						PosnetRequestParam("s1", Tmp);
					}

					if (PosnetPostRequestWithStatus() != 0)
					{
						p.Status = PobierzStatus();
						PosnetStopFormatka("200");
						return;
					}
				}
			}

			// Zakończenie tworzenie formatki
			PosnetCreateRequest("formend");
			PosnetRequestParam("fn", "200");

			// After formend has been sent, the form no longer needs ending, so PosnetStop is
			// enough in both branches. "0 OK" is set only here.
			if (PosnetPostRequestWithStatus() != 0)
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

		public override void DrukujParagonJakoWplateWyplate(Paragon p, int CzyWplata)
		{
			if (p.Rekordy.Length < 1)
			{
				p.Status = "-2 Brak pozycji w paragonie!";
				return;
			}

			if (PosnetStart() == false)
			{
				return;
			}

			PosnetCreateRequest("login");

			if (p.KasjerNazwa.Length > 32)
			{
				PosnetRequestParam("na", p.KasjerNazwa.Substring(0, 32));
			}
			else
			{
				PosnetRequestParam("na", p.KasjerNazwa);
			}

			if (p.KasaNumer.Length > 8)
			{
				PosnetRequestParam("nk", p.KasaNumer.Substring(0, 8));
			}
			else
			{
				PosnetRequestParam("nk", p.KasaNumer);
			}

			// As in the currency-purchase printout, a login failure is recorded but printing
			// continues.
			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
			}

			// Tworzenie formatki		
			// Przygotowanie zlecenia
			PosnetCreateRequest("formstart");
			PosnetRequestParam("fn", "200");

			if (CzyWplata == 0)
			{
				PosnetRequestParam("fh", "59");
			}
			else
			{
				PosnetRequestParam("fh", "58");
			}

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "1");

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Numer wydruku
			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "1");
			PosnetRequestParam("s1", p.NrDokumentu);

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Wpłata lub wypłata gotówki
			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");

			if (CzyWplata == 0)
			{
				PosnetRequestParam("fl", "596");
			}
			else
			{
				PosnetRequestParam("fl", "595");
			}

			PosnetRequestParam("s1", p.Rekordy[0].Wartosc.ToString("0.00"));

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Wartość
			PosnetCreateRequest("formline");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("fl", "289");
			PosnetRequestParam("sh", "1");
			PosnetRequestParam("sw", "1");
			PosnetRequestParam("s1", p.Rekordy[0].Wartosc.ToString("0.00"));

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Separator
			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "0");

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// Drukowanie kodu kreskowego
			if (p.NrDokumentuJakoPasek == true && p.NrDokumentu != "")
			{
				PosnetCreateRequest("formbarcode");
				PosnetRequestParam("fn", "200");
				PosnetRequestParam("bc", p.NrDokumentu);

				if (PosnetPostRequestWithStatus() != 0)
				{
					p.Status = PobierzStatus();
					PosnetStopFormatka("200");
					return;
				}
			}

			// Separator
			PosnetCreateRequest("formcmd");
			PosnetRequestParam("fn", "200");
			PosnetRequestParam("cm", "0");

			if (PosnetPostRequestWithStatus() != 0)
			{
				p.Status = PobierzStatus();
				PosnetStopFormatka("200");
				return;
			}

			// NIP klienta
			if (p.NIPKlienta != "")
			{
				PosnetCreateRequest("formline");
				PosnetRequestParam("fn", "200");
				PosnetRequestParam("fl", "711");
				string OpisTmp = "NIP KLIENTA: " + p.NIPKlienta;

				// NIP values longer than 25 characters are cut, because the prefix already takes
				// 13 of the 38 characters.
				if (OpisTmp.Length > 38)
				{
					PosnetRequestParam("s1", OpisTmp.Substring(0, 38));
				}
				else if (OpisTmp == "")
				{
					PosnetRequestParam("s1", " ");
				}
				else
				{
					PosnetRequestParam("s1", OpisTmp);
				}

				if (PosnetPostRequestWithStatus() != 0)
				{
					p.Status = PobierzStatus();
					PosnetStopFormatka("200");
					return;
				}
			}

			// Opis przy płatności gotówką
			if (p.Opis != "")
			{
				// Each part of the description is sent as its own form line, cut to 38 characters.
				// An empty part is sent as a space.
				foreach (string tmp in p.Opis.Split('\n'))
				{
					PosnetCreateRequest("formline");
					PosnetRequestParam("fn", "200");
					PosnetRequestParam("fl", "711");

					if (tmp.Length > 38)
					{
						PosnetRequestParam("s1", tmp.Substring(0, 38));
					}
					else if (tmp == "")
					{
						PosnetRequestParam("s1", " ");
					}
					else
					{
						PosnetRequestParam("s1", tmp);
					}

					if (PosnetPostRequestWithStatus() != 0)
					{
						p.Status = PobierzStatus();
						PosnetStopFormatka("200");
						return;
					}
				}
			}

			// Zakończenie tworzenie formatki
			PosnetCreateRequest("formend");
			PosnetRequestParam("fn", "200");

			// Both outcomes close the device with PosnetStop. Only success sets "0 OK".
			if (PosnetPostRequestWithStatus() != 0)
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
