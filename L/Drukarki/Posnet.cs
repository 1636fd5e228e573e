/*
 * Drives a fiscal printer over TCP or a serial line by building request frames in memory, sending
 * them and parsing the reply, behind POS_ methods shaped like a native device API that take
 * handles and IntPtr strings. A caller stores parameters with POS_SetDeviceParam and opens the
 * device. For each command it then calls POS_CreateRequest, POS_PushRequestParam once per field,
 * POS_PostRequest and POS_WaitForRequestCompleted, and reads results with POS_GetRequestStatus and
 * POS_GetResponseValue. The outgoing frame and the reply live in shared fields rather than per
 * handle, so only one request can be in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO.Ports;
using System.Text;

using System.Runtime.InteropServices;


namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {
		/// <summary>
		/// Receives the exception message (or a short text) whenever a POS_ method fails; it is
		/// never cleared on success.
		/// </summary>
		public string lastError;
		public string Status;
		public string NrParagonu;

		// Domyslne bufory
		byte[] byteArray;
		/// <summary>
		/// byteArray holds the outgoing frame and byteLength is its next write index;
		/// byteArray2/byteLength2 hold the reply, and byteArray3 is a one-byte read scratch. Each
		/// is 4096 bytes, allocated in the constructor, and writing past that throws
		/// IndexOutOfRangeException.
		/// </summary>
		int byteLength;
		byte[] byteArray2;
		int byteLength2;
		byte[] byteArray3;
		int byteLength3;

		// zmienne do komunikacji po tcpip
		private TcpClient remote = null;
		private NetworkStream networkStream = null;
		private SerialPort serialPort;
		private bool JestTCP = false;
		private bool JestSerial = false;

		/// <summary>
		/// Parameter code to string value, filled by POS_SetDeviceParam and read by POS_OpenDevice
		/// for the TCP address and port.
		/// </summary>
		private Dictionary<uint, string> PosnetParams = new Dictionary<uint, string>();
		/// <summary>
		/// Request handle to its last status: pending while reading, then OK or the number parsed
		/// from the reply.
		/// </summary>
		private Dictionary<uint, uint> requestStatusDictionary = new Dictionary<uint, uint>();
		/// <summary>
		/// Incremented before each handle is returned, so the first request gets 1235.
		/// </summary>
		uint hRequestCounter = 1234; // unique request id


		private uint hDevice = 0;
		private uint hLocalDevice = 0;
		private uint hRequest = 0;
		private uint hRequest2 = 0;
		private string OstatniStatus = "";

		// Konstruktor
		public Posnet(string NrPortu)
		{
			// On .NET Core and later, code page 1250 used for parameters and replies is
			// unavailable without this registration, and GetEncoding would throw.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

			this.Transmisja = new StringBuilder();

			byteArray = new byte[4096];
			this.byteLength = 0;
			byteArray2 = new byte[4096];
			this.byteLength2 = 0;
			byteArray3 = new byte[4096];
			this.byteLength3 = 0;

			this.Port = NrPortu;
			this.Status = "-1 Brak połączenia";
			this.NrParagonu = "0";
			this.SzybkieBledy = true;
			this.BledyDoPliku = false;
			this.PlikWyj = "";
			this.Podtyp = "";

			// To jest TCPIP
			if (this.Port.Contains(".") && !this.Port.Contains("dev"))
			{
				this.JestTCP = true;
				this.JestSerial = false;
			}
			else // to jest serial; albo just port albo dev/ttyXX
			{
				this.JestTCP = false;
				this.JestSerial = true;
			}
		}

		private void crc()
		{
			// wyliczanie sum kontrolnych
			byte[] T1 = new byte[256] {0x0, 0x10, 0x20, 0x30,
		0x40, 0x50, 0x60, 0x70, 0x81, 0x91, 0xA1, 0xB1, 0xC1, 0xD1, 0xE1, 0xF1,
		0x12, 0x02, 0x32, 0x22, 0x52, 0x42, 0x72, 0x62, 0x93, 0x83, 0xB3, 0xA3,
		0xD3, 0xC3, 0xF3, 0xE3, 0x24, 0x34, 0x04, 0x14, 0x64, 0x74, 0x44, 0x54,
		0xA5, 0xB5, 0x85, 0x95, 0xE5, 0xF5, 0xC5, 0xD5, 0x36, 0x26, 0x16, 0x6,
		0x76, 0x66, 0x56, 0x46, 0xB7, 0xA7, 0x97, 0x87, 0xF7, 0xE7, 0xD7, 0xC7,
		0x48, 0x58, 0x68, 0x78, 0x8, 0x18, 0x28, 0x38, 0xC9, 0xD9, 0xE9, 0xF9,
		0x89, 0x99, 0xA9, 0xB9, 0x5A, 0x4A, 0x7A, 0x6A, 0x1A, 0xA, 0x3A, 0x2A,
		0xDB, 0xCB, 0xFB, 0xEB, 0x9B, 0x8B, 0xBB, 0xAB, 0x6C, 0x7C, 0x4C, 0x5C,
		0x2C, 0x3C, 0xC, 0x1C, 0xED, 0xFD, 0xCD, 0xDD, 0xAD, 0xBD, 0x8D, 0x9D,
		0x7E, 0x6E, 0x5E, 0x4E, 0x3E, 0x2E, 0x1E, 0xE, 0xFF, 0xEF, 0xDF, 0xCF,
		0xBF, 0xAF, 0x9F, 0x8F, 0x91, 0x81, 0xB1, 0xA1, 0xD1, 0xC1, 0xF1, 0xE1,
		0x10, 0x0, 0x30, 0x20, 0x50, 0x40, 0x70, 0x60, 0x83, 0x93, 0xA3, 0xB3,
		0xC3, 0xD3, 0xE3, 0xF3, 0x2, 0x12, 0x22, 0x32, 0x42, 0x52, 0x62, 0x72,
		0xB5, 0xA5, 0x95, 0x85, 0xF5, 0xE5, 0xD5, 0xC5, 0x34, 0x24, 0x14, 0x4,
		0x74, 0x64, 0x54, 0x44, 0xA7, 0xB7, 0x87, 0x97, 0xE7, 0xF7, 0xC7, 0xD7,
		0x26, 0x36, 0x6, 0x16, 0x66, 0x76, 0x46, 0x56, 0xD9, 0xC9, 0xF9, 0xE9,
		0x99, 0x89, 0xB9, 0xA9, 0x58, 0x48, 0x78, 0x68, 0x18, 0x8, 0x38, 0x28,
		0xCB, 0xDB, 0xEB, 0xFB, 0x8B, 0x9B, 0xAB, 0xBB, 0x4A, 0x5A, 0x6A, 0x7A,
		0xA, 0x1A, 0x2A, 0x3A, 0xFD, 0xED, 0xDD, 0xCD, 0xBD, 0xAD, 0x9D, 0x8D,
		0x7C, 0x6C, 0x5C, 0x4C, 0x3C, 0x2C, 0x1C, 0xC, 0xEF, 0xFF, 0xCF, 0xDF,
		0xAF, 0xBF, 0x8F, 0x9F, 0x6E, 0x7E, 0x4E, 0x5E, 0x2E, 0x3E, 0xE, 0x1E};

			byte[] T2 = new byte[256] {0x0, 0x21, 0x42, 0x63,
		0x84, 0xA5, 0xC6, 0xE7, 0x8, 0x29, 0x4A, 0x6B, 0x8C, 0xAD, 0xCE, 0xEF,
		0x31, 0x10, 0x73, 0x52, 0xB5, 0x94, 0xF7, 0xD6, 0x39, 0x18, 0x7B, 0x5A,
		0xBD, 0x9C, 0xFF, 0xDE, 0x62, 0x43, 0x20, 0x1, 0xE6, 0xC7, 0xA4, 0x85,
		0x6A, 0x4B, 0x28, 0x9, 0xEE, 0xCF, 0xAC, 0x8D, 0x53, 0x72, 0x11, 0x30,
		0xD7, 0xF6, 0x95, 0xB4, 0x5B, 0x7A, 0x19, 0x38, 0xDF, 0xFE, 0x9D, 0xBC,
		0xC4, 0xE5, 0x86, 0xA7, 0x40, 0x61, 0x2, 0x23, 0xCC, 0xED, 0x8E, 0xAF,
		0x48, 0x69, 0xA, 0x2B, 0xF5, 0xD4, 0xB7, 0x96, 0x71, 0x50, 0x33, 0x12,
		0xFD, 0xDC, 0xBF, 0x9E, 0x79, 0x58, 0x3B, 0x1A, 0xA6, 0x87, 0xE4, 0xC5,
		0x22, 0x3, 0x60, 0x41, 0xAE, 0x8F, 0xEC, 0xCD, 0x2A, 0xB, 0x68, 0x49,
		0x97, 0xB6, 0xD5, 0xF4, 0x13, 0x32, 0x51, 0x70, 0x9F, 0xBE, 0xDD, 0xFC,
		0x1B, 0x3A, 0x59, 0x78, 0x88, 0xA9, 0xCA, 0xEB, 0xC, 0x2D, 0x4E, 0x6F,
		0x80, 0xA1, 0xC2, 0xE3, 0x4, 0x25, 0x46, 0x67, 0xB9, 0x98, 0xFB, 0xDA,
		0x3D, 0x1C, 0x7F, 0x5E, 0xB1, 0x90, 0xF3, 0xD2, 0x35, 0x14, 0x77, 0x56,
		0xEA, 0xCB, 0xA8, 0x89, 0x6E, 0x4F, 0x2C, 0xD, 0xE2, 0xC3, 0xA0, 0x81,
		0x66, 0x47, 0x24, 0x5, 0xDB, 0xFA, 0x99, 0xB8, 0x5F, 0x7E, 0x1D, 0x3C,
		0xD3, 0xF2, 0x91, 0xB0, 0x57, 0x76, 0x15, 0x34, 0x4C, 0x6D, 0xE, 0x2F,
		0xC8, 0xE9, 0x8A, 0xAB, 0x44, 0x65, 0x6, 0x27, 0xC0, 0xE1, 0x82, 0xA3,
		0x7D, 0x5C, 0x3F, 0x1E, 0xF9, 0xD8, 0xBB, 0x9A, 0x75, 0x54, 0x37, 0x16,
		0xF1, 0xD0, 0xB3, 0x92, 0x2E, 0xF, 0x6C, 0x4D, 0xAA, 0x8B, 0xE8, 0xC9,
		0x26, 0x7, 0x64, 0x45, 0xA2, 0x83, 0xE0, 0xC1, 0x1F, 0x3E, 0x5D, 0x7C,
		0x9B, 0xBA, 0xD9, 0xF8, 0x17, 0x36, 0x55, 0x74, 0x93, 0xB2, 0xD1, 0xF0};


			byte crchi, crclo;
			byte data;
			byte di;
			string s;

			crchi = 0;
			crclo = 0;
			// Starts at index 1 so the leading 0x02 byte is left out; each byte updates the
			// two-byte state through T1 and T2.
			for (int i = 1; i < this.byteLength; i++)
			{
				data = byteArray[i];
				di = (byte)(crchi ^ data);
				crchi = (byte)(crclo ^ T1[di]);
				crclo = T2[di];
			}
			// For example, crchi 0x1A and crclo 0x2B give "1A2B", written after 0x23 and followed
			// by 0x03, six trailer bytes in all.
			s = crchi.ToString("X2") + crclo.ToString("X2");

			byteArray[byteLength++] = 0x23;
			for (int i = 0; i < 4; i++)
			{
				byteArray[byteLength++] = (byte)s[i];
			}
			byteArray[byteLength++] = 0x03;
		}



		public uint POS_CreateDeviceHandle(uint deviceType)
		{
			return 123;
		}

		public uint POS_SetDeviceParam(uint hDevice, uint paramCode, IntPtr paramValue)
		{
			string param3 = Marshal.PtrToStringAnsi(paramValue);
			// A later call with the same code replaces the earlier value.
			PosnetParams[paramCode] = param3;
			return 0;
		}


		public uint POS_OpenDevice(uint hGlobalDevice)
		{
			if (this.JestTCP)
			{
				// Both parameters must be set first; these lookups and the port conversion sit
				// outside the try, so a missing key or non-numeric port throws to the caller.
				string IP = PosnetParams[POSNET_DEV_PARAM_IP];  // np. 192.168.1.100;
				int TCPport = System.Convert.ToInt32(PosnetParams[POSNET_DEV_PARAM_IPPORT]);  // np. 12345;
				try
				{
					remote = new TcpClient();
					var connTask = remote.ConnectAsync(IP, TCPport);
						// Waits at most 5000 ms for the connection; on timeout the client is
						// closed and 0 returned.
						if(((IAsyncResult)connTask).AsyncWaitHandle.WaitOne(5000)){
						networkStream = remote.GetStream();
						networkStream.ReadTimeout = 3000;
					}else {
                        lastError = "Timeout";
                        remote.Close();
                        return 0;
					}
					
				}
				catch (Exception ex)
				{
					this.lastError = ex.Message;
					return 0;
				}
			}
			else // Serial
			{
				try
				{
					// A numeric port such as "3" becomes "COM3"; for "/dev/ttyUSB0" ToInt32
					// throws, the empty catch swallows it, and the name is kept.
					if (System.Convert.ToInt32(this.Port) > 0)
					{
						this.Port = "COM" + this.Port;
					}
				}
				catch
				{
				}
				try
				{
					serialPort = new SerialPort();
					serialPort.PortName = this.Port;//Set your board COM
					serialPort.BaudRate = 9600;
					serialPort.Parity = Parity.None;
					serialPort.DataBits = 8;
					serialPort.StopBits = StopBits.One;
					serialPort.Handshake = Handshake.XOnXOff;
					serialPort.ReadTimeout = 3000;
					serialPort.Open();
				}
				catch (Exception ex)
				{
					this.lastError = ex.Message;
					return 0;
				}
			}

			// A nonzero return marks success and 0 failure.
			return 123;
		}

		public uint POS_CloseDevice(uint hLocalDevice)
		{
			// Here 0 means success and 1 failure, the reverse of POS_OpenDevice.
			if (this.JestTCP)
			{
				try
				{
					networkStream.Close();
					remote.Close();
					remote.Dispose();
				}
				catch (Exception ex)
				{
					this.lastError = ex.Message;
					return 1;
				}
			}
			else // serial
			{
				try
				{
					serialPort.Close();
					serialPort.Dispose();
				}
				catch (Exception ex)
				{
					this.lastError = ex.Message;
					return 1;
				}
			}
			return 0;
		}

		public uint POS_DestroyDeviceHandle(uint hGlobalDevice)
		{
			return 0;
		}

		public uint POS_CreateRequest(uint hLocalDevice, IntPtr param)
		{
			// Resetting the length makes the new frame overwrite the previous one in the shared
			// buffer.
			this.byteLength = 0;

			string s = Marshal.PtrToStringAnsi(param);
			byteArray[byteLength++] = 0x02;

			for (int i = 0; i < s.Length; i++)
			{
				// Each char is cast to byte, keeping only its low 8 bits.
				byteArray[byteLength++] = ((byte)s[i]);
			}
			byteArray[byteLength++] = 0x09;
			byteArray[byteLength++] = 0x40;
			byteArray[byteLength++] = 0x31;
			byteArray[byteLength++] = 0x32;
			byteArray[byteLength++] = 0x33;
			byteArray[byteLength++] = 0x34;
			byteArray[byteLength++] = 0x09;
			// The handle only indexes the status dictionary; it is not tied to the frame buffer.
			hRequestCounter++;
			return hRequestCounter;
		}

		public uint POS_PushRequestParam(uint hRequest, IntPtr param1, IntPtr param2)
		{
			string param_1 = Marshal.PtrToStringAnsi(param1);
			string param_2 = Marshal.PtrToStringAnsi(param2);
            
			// Field name bytes come first, then the value in code page 1250, then a 0x09
			// separator.
			for (int i = 0; i < param_1.Length; i++)
			{
				byteArray[byteLength++] = ((byte)param_1[i]);
			}

			
			byte[] buffer= Encoding.GetEncoding(1250).GetBytes(param_2);
			
			for (int i = 0; i < buffer.Length; i++)
			{
				byteArray[byteLength++] = buffer[i];
			}
			
			byteArray[byteLength++] = 0x09;
			return 0;
		}

		public uint POS_PostRequest(uint hRequest, byte mode)
		{
			int i;
			// crc appends the checksum trailer, so it must run once, after the last
			// POS_PushRequestParam.
			this.crc();
			this.Transmisja.Append("\n-> ");
			try
			{   // przesyłamy dane
				if (this.JestTCP)
				{
					networkStream.ReadTimeout = 3000;
					networkStream.Write(byteArray, 0, byteLength);
					// Only the TCP path records sent bytes in Transmisja.
					for (i = 0; i < byteLength; i++)
						this.Transmisja.Append(Convert.ToChar(byteArray[i]));
				}
				else
				{
					serialPort.Write(byteArray, 0, byteLength);
				}
			}
			catch (Exception ex)
			{
				this.lastError = ex.Message;
				return 1;
			}
			return 0;
		}

		public uint POS_WaitForRequestCompleted(uint hRequest, uint timeout)
		{
			byte ch = 0;
			byteLength2 = 0;
			// Stays pending if reading fails below, so POS_GetRequestStatus then reports pending.
			requestStatusDictionary[hRequest] = POSNET_STATUS_PENDING;
			this.Transmisja.Append("\n<- ");
			try
			{
				// Reads one byte at a time until a 0 or 0x03 arrives; that terminator is stored in
				// the reply too.
				do
				{
					int lrc;
					if (JestTCP)
					{
						networkStream.ReadTimeout = 3000;
						lrc = networkStream.Read(byteArray3, 0, 1);
						this.Transmisja.Append(Convert.ToChar(byteArray3[0]));
					}
					else
					{
						lrc = serialPort.Read(byteArray3, 0, 1);
					}

					// NetworkStream.Read returns 0 when the peer has closed; a serial read timeout
					// throws instead and is caught below.
					if (lrc < 1)
					{
						return 1;
					}
					ch = byteArray3[0];
					if (byteLength2 >= byteArray2.Length)
					{
						this.lastError = "Odpowiedź zbyt długa";
						return 1;
					}
					byteArray2[byteLength2++] = ch;
				} while ((ch != 0) && (ch != 3));
				requestStatusDictionary[hRequest] = POSNET_STATUS_OK;

				// A 0x09 followed by '?' carries the status: "\t?17#..." gives 17, a non-numeric
				// value gives uint.MaxValue, and with no such field the status stays OK. The last
				// match wins.
				for (int i = 0; i < byteLength2 - 6; i++) // -6 oznacza znak konca komunikatu 0x03 + znak # + 4 znaków CRC
				{
					if (byteArray2[i] == 9 && byteArray2[i + 1] == 0x3f)
					{
						string wynikZwrocony = "";
						for (int k = i + 2; k < this.byteLength2 && byteArray2[k] != 35; k++)
						{ // 35 to znak #
							wynikZwrocony += ((char)byteArray2[k]).ToString();
						}
						try
						{
							requestStatusDictionary[hRequest] = Convert.ToUInt32(wynikZwrocony);
						}
						catch
						{
							requestStatusDictionary[hRequest] = uint.MaxValue;
						}

					}
				}

			}
			catch (Exception e)
			{
				this.lastError = e.ToString();
				return 1;
			}
			return 0;
		}

		public uint POS_GetRequestStatus(uint hRequest)
		{
			// Throws KeyNotFoundException for a handle never passed to
			// POS_WaitForRequestCompleted.
			return requestStatusDictionary[hRequest];
		}

		public uint POS_GetResponseValue(uint hRequest, IntPtr paramName, IntPtr retVal, uint retValLen)
		{
			string param_1 = Marshal.PtrToStringAnsi(paramName);
			string retSZ = "";
			// paramName needs at least two characters. A field matches on 0x09 plus those two
			// characters, and its value starts three bytes later.
			for (int i = 0; i < byteLength2 - 3; i++)
			{
				if (byteArray2[i] == 9 && byteArray2[i + 1] == param_1[0] && byteArray2[i + 2] == param_1[1])
				{
					int fieldLen = 0;
					// Copying stops at a control byte, at '#', at the reply's end, or when k
					// reaches i + retValLen.
					for (int k = i + 3; k < this.byteLength2 && (byteArray2[k] >= 32 && byteArray2[k] != 0x23 && k < i + retValLen); k++)
					{
						retSZ += Convert.ToChar(byteArray2[k]).ToString();
						fieldLen++;
					}
					// The raw bytes are decoded as windows-1250, a null is appended, and the text
					// is re-encoded as UTF-8 for the caller.
					string buf = Encoding.GetEncoding("windows-1250").GetString(byteArray2, i + 3, fieldLen)  + '\0';

					var ba = Encoding.UTF8.GetBytes(buf);
					// For example, a 10-byte ba with retValLen 8 copies 8 bytes and sets byte 7 to
					// 0 so the result stays terminated. Each match writes again, so the last
					// occurrence wins.
					int copyLen = (int)Math.Min((uint)ba.Length, retValLen);
					if (copyLen > 0)
					{
						Marshal.Copy(ba, 0, retVal, copyLen);
						if (copyLen < ba.Length)
						{
							Marshal.WriteByte(retVal, copyLen - 1, 0);
						}
					}
				}
			}

			// Returns 0 even when no field matched; retVal is then left unchanged.
			return 0;
		}

		public uint POS_DestroyRequest(uint hRequest)
		{
			return 0;
		}
	}
}
