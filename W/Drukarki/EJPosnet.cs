/*
 * Reads the electronic journal of a fiscal printer through a framed request/reply exchange carried
 * by DrukarkaFiskalna, stores the fetched journal files in an EJ folder beside the executable (one
 * subfolder per printer serial), and converts their tagged binary records into an HTML view and an
 * INI-style index. PobierzAkt fetches the first file listed in EJ1 into Akt/Akt.wydruk. PobierzRap
 * walks EJ0 down to .DAY files and fetches each one into its own subfolder. Both build every
 * request with Ramka in bufor_in and send it with EJ_Przekaz, and the two reply bytes copied into
 * Klucz go into the next frame, so requests must run one after another on one instance. Downloads
 * resume from the local file's size, and each session is wrapped in EJ_Start, a closing CC_Bye
 * frame and EJ_Stop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Globalization;

namespace Drukarki
{
    /// <summary>
    /// Journal reader for one printer family, driven through the EJ base class. Its state is a set
    /// of request and reply buffers plus the Klucz session bytes, so an instance must not serve two
    /// sessions at the same time.
    /// </summary>
    public class EJPosnet: EJ
    {
        /// <summary>
        /// One .DAY file found in a subdirectory listing of the EJ0 tree. PobierzRap uses it to
        /// queue files before it decides which ones to fetch.
        /// </summary>
        private class DanePliku
        {
            /// <summary>
            /// Subdirectory name relative to the chosen EJ0 directory. It is used both in the
            /// device path and as a local folder under EJ/Serial.
            /// </summary>
            public string Katalog;
            public string Nazwa;
            /// <summary>
            /// File size taken from the directory entry. It is the target length that the download
            /// loop reads up to.
            /// </summary>
            public UInt32 Dlugosc;
            public DanePliku(string _k, string _n, UInt32 _d)
            {
                Katalog = _k;
                Nazwa = _n;
                Dlugosc = _d;
            }
        }

        /// <summary>
        /// Outgoing frame built by Ramka: a 12-byte header, the NUL-terminated argument, and
        /// nothing more. Its 512 bytes limit the argument to 499 characters.
        /// </summary>
        private byte[] bufor_in;
        /// <summary>
        /// Number of valid bytes in bufor_in, set by Ramka to 12 + argument length + 1.
        /// </summary>
        private int dlg_in;
        /// <summary>
        /// Reply buffer for directory listings. EJ_Przekaz gets it by ref, so the callee may
        /// replace it. In PobierzAkt it still holds the EJ1 listing while the file is fetched,
        /// because file data goes into a separate local buffer.
        /// </summary>
        private byte[] bufor_out;
        /// <summary>
        /// Length of the last reply written into bufor_out. Directory parsing stops at this bound.
        /// </summary>
        private int dlg_out;
        /// <summary>
        /// Two-byte value put into bytes 2-3 of every frame. It starts as 0,1 and is then replaced
        /// by bytes 2-3 of each reply, so skipping that copy after a reply would send a stale value
        /// in the next request.
        /// </summary>
        private byte[] Klucz;

        /// <summary>
        /// Command codes written into byte 0 of a frame. Only CC_GetDir, CC_GetFile and CC_Bye are
        /// sent here.
        /// </summary>
        private enum FSP_Command : byte
        {
            CC_Version = 0x10,
            CC_Err = 0x40,
            CC_GetDir = 0x41,
            CC_GetFile = 0x42,
            CC_Bye = 0x4A
        }
        /// <summary>
        /// Entry type byte at offset 8 of each directory-listing entry. End finishes the listing.
        /// Skip marks that the listing goes on and must be asked for again at a higher offset. Dir
        /// and File select what the caller collects.
        /// </summary>
        private enum RDTYPE : byte
        {
            End = 0x00,
            File = 0x01,
            Dir = 0x02,
            Skip = 0x2A
        }
        /// <summary>
        /// Allocates the frame buffers, resets Klucz to its starting value 0,1, and makes sure the
        /// EJ folder exists next to the executable.
        /// </summary>
        public EJPosnet()
        {
            bufor_in = new byte[512];
            bufor_out = new byte[16384];
            dlg_in = 0;
            dlg_out = 0;
            Klucz = new byte[2];
            Klucz[0] = 0;
            Klucz[1] = 1;
            // Application.ExecutablePath ties all journal storage to the program's own folder. The
            // same base is rebuilt in both download methods.
            string AppPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "EJ");
            if (!Directory.Exists(AppPath))
                Directory.CreateDirectory(AppPath);
        }

        /// <summary>
        /// Builds one request frame in bufor_in from a command byte, an ASCII argument and a 32-bit
        /// read offset, and sets dlg_in. Header layout: byte 0 command, byte 1 checksum, bytes 2-3
        /// Klucz, bytes 4-5 zero, bytes 6-7 argument length including its NUL (big-endian), bytes
        /// 8-11 offset (big-endian), then the argument and a NUL.
        /// </summary>
        private void Ramka(byte Komenda, String Dane, UInt32 Pozycja)
        {
            bufor_in[0] = Komenda;
            // Byte 1 must be zero while the sum is computed, because the loop below adds every
            // header byte, this one included.
            bufor_in[1] = 0;
            bufor_in[2] = Klucz[0];
            bufor_in[3] = Klucz[1];
            bufor_in[4] = 0;
            bufor_in[5] = 0;
            // Length field counts the terminating NUL. For example, "EJ1" has length 3, so the
            // field is 4, stored as bytes 0 and 4. A 299-character argument gives 300, stored as 1
            // and 44.
            bufor_in[6] = Convert.ToByte((Dane.Length + 1) / 256);
            bufor_in[7] = Convert.ToByte((Dane.Length + 1) % 256);
            // Offset is stored most significant byte first. For example, Pozycja 0x00012345
            // becomes bytes 00 01 23 45 at positions 8 to 11.
            bufor_in[8] = (byte)((Pozycja >> 24) & 0xFF);
            bufor_in[9] = (byte)((Pozycja >> 16) & 0xFF);
            bufor_in[10] = (byte)((Pozycja >> 8) & 0xFF);
            bufor_in[11] = (byte)(Pozycja & 0xFF);
            for (int i = 0; i < Dane.Length; i++)
                bufor_in[12 + i] = Convert.ToByte(Dane[i]);
            bufor_in[12 + Dane.Length] = 0;
            dlg_in = 12 + Dane.Length + 1;
            // The checksum starts from the frame length and adds every frame byte into a 16-bit
            // value that wraps on overflow. For "EJ1", dlg_in is 16, so the sum starts at 16.
            ushort suma = (UInt16)dlg_in;
            for (int i = 0; i < dlg_in; i++)
                suma += bufor_in[i];
            // Folds the high byte into the low byte, then keeps only the low byte. For example, a
            // sum of 0x0312 becomes 0x0315 and byte 1 is set to 0x15.
            suma += (ushort)(suma >> 8);
            bufor_in[1] = (byte)(suma % 256);
        }

        /// <summary>
        /// Brings the Akt journal file (the first entry of the EJ1 listing) up to date locally,
        /// converts the whole local copy to HTML and INI, and returns the transport or conversion
        /// status. It returns "0 OK" on success, a "-3 " message on a conversion error, or the
        /// first failing device status. PlikWyj, when not empty, is overwritten with progress text
        /// for an outside observer. The output paths are filled in even after a failure.
        /// </summary>
        public override string PobierzAkt(DrukarkaFiskalna d, ref string Serial, ref string NazwaPlikuHtml, ref string NazwaPlikuIni, string PlikWyj)
        {
            string AppPath = Path.GetDirectoryName(Application.ExecutablePath);
            // The serial number names the local folder, so journals of different printers never
            // share files.
            Serial = d.CzytajSerial();
            if (!Directory.Exists(Path.Combine(AppPath, "EJ")))
                Directory.CreateDirectory(Path.Combine(AppPath, "EJ"));
            if (!Directory.Exists(Path.Combine(AppPath, "EJ", Serial)))
                Directory.CreateDirectory(Path.Combine(AppPath, "EJ", Serial));
            if (!Directory.Exists(Path.Combine(AppPath, "EJ", Serial, "Akt")))
                Directory.CreateDirectory(Path.Combine(AppPath, "EJ", Serial, "Akt"));
            string s = d.EJ_Start();
            // If the session cannot start, no Bye is sent and the output paths stay unchanged.
            if (s != "0 OK")
                return s;
            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...");
            // Asks for the listing of EJ1 from offset 0. Only the first entry of the reply is used
            // below.
            Ramka((byte)(FSP_Command.CC_GetDir), "EJ1", 0);

            s = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
            if (s == "0 OK")
            {
                // Klucz is taken from the listing reply before any further frame is built, so the
                // following GetFile request carries it.
                Klucz[0] = bufor_out[2];
                Klucz[1] = bufor_out[3];
                string NazwaPliku = "";
                UInt32 DlugoscPoczatkowa = 0;
                UInt32 DlugoscMax = 0;
                bool TrzebaPobrac = false;

                // Akt.dane holds the raw EJ1 listing saved at the last successful fetch. Without
                // it there is no way to tell whether the local Akt.wydruk matches the device file,
                // so any existing copy is deleted and the fetch starts from zero.
                if (!File.Exists(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.dane")))
                {
                    if (File.Exists(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk")))
                        File.Delete(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk"));
                    TrzebaPobrac = true;
                    StringBuilder sb = new StringBuilder();
                    // The first listing entry starts at reply offset 12: its type is at 20, its
                    // NUL-terminated name starts at 21, and its 4-byte big-endian size sits at 16
                    // to 19.
                    for (int i = 21; i < bufor_out.Length && bufor_out[i] != 0; i++)
                        sb.Append(Convert.ToChar(bufor_out[i]));
                    NazwaPliku = "EJ1/" + sb.ToString();
                    DlugoscPoczatkowa = 0;
                    // Device file size, big-endian. For example, bytes 00 00 10 00 give 4096, the
                    // length the download loop reads up to.
                    DlugoscMax = (uint)(bufor_out[16] << 24) + (uint)(bufor_out[17] << 16) + (uint)(bufor_out[18] << 8) + bufor_out[19];
                }
                else
                {
                    FileInfo FileWydruk = null;
                    if (File.Exists(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk")))
                        FileWydruk = new FileInfo(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk"));
                    byte[] dane = File.ReadAllBytes(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.dane"));
                    // Compares the first four name bytes of the saved listing with the current
                    // one. A different file name, or a missing Akt.wydruk, means the device file
                    // was replaced, so the local copy is appended to Akt.wydruk.bak and the
                    // download restarts at offset 0.
                    if (dane[21] != bufor_out[21] || dane[22] != bufor_out[22] || dane[23] != bufor_out[23] || dane[24] != bufor_out[24] || FileWydruk == null)
                    {
                        if (FileWydruk != null)
                            File.AppendAllText(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk.bak"), File.ReadAllText(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk")));
                        // File.Delete does nothing when the file is absent, so this line also runs
                        // safely when only Akt.dane exists.
                        File.Delete(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk"));
                        TrzebaPobrac = true;
                        StringBuilder sb = new StringBuilder();
                        for (int i = 21; i < bufor_out.Length && bufor_out[i] != 0; i++)
                            sb.Append(Convert.ToChar(bufor_out[i]));
                        NazwaPliku = "EJ1/" + sb.ToString();
                        DlugoscMax = (uint)(bufor_out[16] << 24) + (uint)(bufor_out[17] << 16) + (uint)(bufor_out[18] << 8) + bufor_out[19];
                    }
                    else
                    {
                        DlugoscMax = (uint)(bufor_out[16] << 24) + (uint)(bufor_out[17] << 16) + (uint)(bufor_out[18] << 8) + bufor_out[19];
                        // Same file name and a shorter local copy means new data was appended on
                        // the device, so the fetch resumes at the local length. If the local copy
                        // is not shorter, nothing is fetched and only the conversion below runs.
                        if (FileWydruk.Length < DlugoscMax)
                        {
                            TrzebaPobrac = true;
                            StringBuilder sb = new StringBuilder();
                            for (int i = 21; i < bufor_out.Length && bufor_out[i] != 0; i++)
                                sb.Append(Convert.ToChar(bufor_out[i]));
                            NazwaPliku = "EJ1/" + sb.ToString();
                            DlugoscPoczatkowa = (uint)FileWydruk.Length;
                        }
                    }
                }

                if (TrzebaPobrac)
                {
                    // File data uses its own buffer and length, so bufor_out and dlg_out keep the
                    // listing that is saved into Akt.dane below.
                    byte[] bufor = new byte[16384];
                    int dlg = 0;
                    UInt32 PozycjaOdczytu = DlugoscPoczatkowa;
                    do
                    {
                        if (PlikWyj != "")
                        {
                            if (DlugoscMax != 0)
                            {
                                // Percentage of the bytes still to fetch in this session. For
                                // example, a start of 1000, a maximum of 5000 and a position of
                                // 3000 give 100*2000/4000 = 50.
                                long pr = 100 * (PozycjaOdczytu - DlugoscPoczatkowa) / (DlugoscMax - DlugoscPoczatkowa);
                                if (PlikWyj != "")
                                    File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki... " + pr.ToString() + "%");
                            }
                        }
                        // Requests the file from PozycjaOdczytu onward. The device decides how
                        // many bytes come back, and each reply carries data after its 12-byte
                        // header.
                        Ramka((byte)(FSP_Command.CC_GetFile), NazwaPliku, PozycjaOdczytu);
                        s = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg, ref bufor);
                        if (dlg > 0)
                        {
                            Klucz[0] = bufor[2];
                            Klucz[1] = bufor[3];
                        }
                        if (dlg > 12)
                        {
                            // Appends the payload to the local copy, then rewrites Akt.dane with
                            // the listing, so the saved listing only exists once at least one
                            // chunk is stored.
                            ZapiszDoPliku(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk"), bufor, 12, dlg - 12);
                            NadpiszPlik(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.dane"), bufor_out, 0, dlg_out);
                            // The offset grows by the payload size. For example, a 4012-byte reply
                            // adds 4000.
                            PozycjaOdczytu += (UInt32)(dlg - 12);
                        }
                    } while (PozycjaOdczytu < DlugoscMax && dlg > 12 && s == "0 OK");
                }
            }

            // The session is closed with CC_Bye on every path that got past EJ_Start, including
            // after a failed listing or transfer.
            Ramka((byte)(FSP_Command.CC_Bye), "", 0);
            string sBye = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
            // The Bye status only replaces s when everything before it succeeded, so the first
            // error is the one that is returned.
            if (s == "0 OK") s = sBye;
            d.EJ_Stop();
            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki... 100%");

            // Rebuilds the HTML and INI from the whole local Akt.wydruk on every call, not just
            // from the newly fetched part. A missing file or a bad record is caught below and
            // turned into a "-3 " status.
            try
            {
                byte[] Buffer = new byte[16384];
                bool JestPierwszy = true;
                StringBuilder html = new StringBuilder();
                StringBuilder ini = new StringBuilder();
                html.Append("<html><body bgcolor='#DDDDDD'>\n");
                // The file is a sequence of records, each starting with a one-byte tag that
                // decides how many bytes follow. Reading a wrong length for any tag shifts every
                // later record.
                FileStream fr = new FileStream(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk"), FileMode.Open, FileAccess.Read);
                while (fr.Position < fr.Length)
                {
                    fr.Read(Buffer, 0, 1);
                    switch ((char)Buffer[0])
                    {
                        // Each D record starts a new printout: a type byte, a 4-byte big-endian
                        // time in seconds counted from 2000-01-01 00:00:00, and a 4-byte
                        // big-endian id.
                        case 'D': // Data:czas - czas drukowania dokumentu fiskalnego, pole w tekście pomagające wskazać dokument alternatywnemu czytnikowi kopii elektronicznej.
                                  // D0000001F50F44CC0000000000000000000000000002D7A3
                            fr.Read(Buffer, 1, 9);
                            byte RodzajWydruku = Buffer[1];
                            System.UInt32 Czas = (uint)(Buffer[2] << 24) + (uint)(Buffer[3] << 16) + (uint)(Buffer[4] << 8) + Buffer[5];
                            System.UInt32 id = (uint)(Buffer[6] << 24) + (uint)(Buffer[7] << 16) + (uint)(Buffer[8] << 8) + Buffer[9];
                            // Closes the previous printout's pre block, except before the first
                            // one.
                            if (JestPierwszy)
                                JestPierwszy = false;
                            else
                                html.Append("</pre>\n<br>\n");
                            DateTime d1 = new DateTime(2000, 01, 01);
                            // poz_html is the UTF-8 byte offset in the HTML at which this
                            // printout's pre element begins. For example, Czas 86400 gives
                            // data=2000-01-02 00:00:00.
                            ini.Append("wydruk=" + id.ToString() + "\ndata=" + d1.Add(TimeSpan.FromSeconds(Czas)).ToString("yyyy-MM-dd HH:mm:ss") + "\nid_html=wydruk" + id.ToString() + "\npoz_html=" + Encoding.UTF8.GetByteCount(html.ToString()).ToString() + "\n");
                            html.Append("<pre style='display:inline-block; background-color:#FFFFFF' id='wydruk" + id.ToString() + "'>\n");
                            // Only type codes 0 to 3 produce a typ= line. Other values leave the
                            // entry without one.
                            switch (RodzajWydruku)
                            {
                                case 0x00: ini.Append("typ=NIEFISKALNY\n"); break;
                                case 0x01: ini.Append("typ=PARAGON\n"); break;
                                case 0x02: ini.Append("typ=FAKTURA\n"); break;
                                case 0x03: ini.Append("typ=RAPORT DOBOWY\n"); break;
                            }
                            break;
                        case 'E': // Dane kontekstowe paragonu, w polu danych kontekstowych jest preambuła otwierająca paragon zawierająca dane bezpośrednio znajdujące się nad oknem paragonu oraz nazwę sprzedawcy jak również stopki zawierającej dane znajdujące się pod oknem paragonu.
                            // The E tag is followed by a read of a fixed 1024 bytes, which are not
                            // used further.
                            fr.Read(Buffer, 1, 1024);
                            break;
                        case 'i':
                        case 'l': // Nagłówek
                            // For i and l the two bytes after the tag are a big-endian length that
                            // counts the tag and the length bytes too. For example, 00 10 means 16
                            // bytes in all, so 13 more are skipped.
                            fr.Read(Buffer, 1, 2);
                            int tmpl_dlg = Buffer[2] + 256 * Buffer[1];
                            fr.Read(Buffer, 3, tmpl_dlg - 3);
                            break;
                        case 'A': // Addressing: dane do informacji o przyporządkowaniu dokumentu lub datach.
                                  // A1101B1C0000001C00000000100027102504240952450B2F510D40
                            fr.Read(Buffer, 1, 2);
                            int Adr_dlg = Buffer[2];
                            fr.Read(Buffer, 3, Adr_dlg);
                            break;
                        case 'B': // Anulowanie paragonu zwykłe
                                  // B00000001
                            fr.Read(Buffer, 1, 4);
                            ini.Append("anulowany=0\n");
                            break;
                        case 'C': // Anulowanie paragonu zaawansowane
                                  // C00000001
                            fr.Read(Buffer, 1, 4);
                            ini.Append("anulowany=1\n");
                            break;
                        case 'F': // Fingerprint: informacja o sumie kontrolnej poprzedniego dokumentu. W przypadku gdy suma kontrolna jest w formacie HashAlternatynowy to w danych znajduje się 32 bajtowa wartość skrótu widoczna w informacji o przyporządkowaniu na dokumentcie.
                                  // F800A16978BD5B49
                            fr.Read(Buffer, 1, 14);
                            break;
                        case 'G': // EBitsReport: dane, na podstawie których obliczono skrót.
                                  // G00029110
                            fr.Read(Buffer, 1, 7);
                            break;
                        case 'H': // Informacja o numerze paragonu w postaci dwóch czterobajtowych pól określających numer początkowy i numer końcowy.
                                  // H00000001
                            fr.Read(Buffer, 1, 4);
                            // Only the first 4-byte big-endian number after H is read and written
                            // as nr_parag. For example, 00 00 00 01 gives nr_parag=1.
                            System.UInt32 nr_parag = (uint)(Buffer[1] << 24) + (uint)(Buffer[2] << 16) + (uint)(Buffer[3] << 8) + Buffer[4];
                            ini.Append("nr_parag=" + nr_parag.ToString() + "\n");
                            break;
                        case 'b': // HdoFbarrayLinesText: dwubajtowe pole DLUG określający długość pola, w którym zdefiniowane są parametry identyfikacji dokumentów.
                                  // b0023505B2F37345D40F6FFD422A797C322D83D039B27C6CD94C309BBD420F9BDE6
                            fr.Read(Buffer, 1, 2);
                            int tmpb_dlg = Buffer[2] + 256 * Buffer[1];
                            fr.Read(Buffer, 3, tmpb_dlg - 3);
                            string tmpb_text = Encoding.GetEncoding(1250).GetString(Buffer, 3, tmpb_dlg - 3);
                            for (int i = 0; i < tmpb_text.Length; i++)
                            {
                                // Control characters below 32 are dropped, and a space is added
                                // after every 'y' character.
                                if (tmpb_text[i] < 0 || tmpb_text[i] > 31)
                                {
                                    html.Append(tmpb_text[i]);
                                    if (tmpb_text[i] == 'y')
                                        html.Append(' ');
                                }
                            }
                            html.Append("\n");
                            break;
                        case '\n': // LF: dwubajtowy plik bajtu rozmiaru plus kod drukarki w postaci dwuznakowej oraz tekst wydrukowany w dokumencie w linii poprzedzony pionowym paskiem.
                                  // 0A16www     / gorącyZIMOWIóRKI 22,00
                            fr.Read(Buffer, 1, 1);
                            Adr_dlg = Buffer[1];
                            fr.Read(Buffer, 2, Adr_dlg);
                            string tmpText = Encoding.GetEncoding(1250).GetString(Buffer, 2, Adr_dlg);
                            // Each ESC and the character after it are removed, and the whole
                            // remaining line is wrapped in the markup chosen by that character.
                            // For example, ESC H then "Total" becomes <b>Total</b>. With several
                            // ESC codes the wrappers nest, and the last one handled is outermost.
                            // Unknown codes are only removed.
                            while (tmpText.IndexOf((char)27) >= 0)
                            {
                                int idx = tmpText.IndexOf((char)27);
                                char tmp = tmpText[idx + 1];
                                if (idx > 0) tmpText = tmpText.Substring(0, idx) + tmpText.Substring(idx + 2);
                                else tmpText = tmpText.Substring(idx + 2);
                                switch (tmp)
                                {
                                    case 'B':
                                    case 'E':
                                        tmpText = "<font style=\"font-size:200%; color:dimgray\">" + tmpText + "</font>";
                                        break;
                                    case 'W':
                                        tmpText = "<font style=\"font-size:200%\">" + tmpText + "</font>";
                                        break;
                                    case 'H':
                                        tmpText = "<b>" + tmpText + "</b>";
                                        break;
                                    case '4':
                                        tmpText = "<i>" + tmpText + "</i>";
                                        break;
                                    case '_':
                                        tmpText = "<u>" + tmpText + "</u>";
                                        break;
                                    case 'N':
                                        tmpText = "<del>" + tmpText + "</del>";
                                        break;
                                }
                            }
                            html.Append(tmpText + "\n");
                            break;
                        default:
                            // An unknown tag ends parsing. The HTML and INI built so far are still
                            // written, then the exception is turned into the "-3 " status, with
                            // the tag's file offset in hex.
                            if (!JestPierwszy)
                                html.Append("</pre>\n");
                            html.Append("</body></html>\n");
                            File.WriteAllText(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk.html"), html.ToString());
                            File.WriteAllText(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk.ini"), ini.ToString());
                            throw new Exception("Nieznane pole kopii elektronicznej: '" + Convert.ToChar(Buffer[0]).ToString() + "'! Pozycja w pliku: 0x" + (fr.Position - 1).ToString("X8"));
                    }
                }
                // On a normal end of file the open pre block is closed, and both outputs replace
                // any earlier versions.
                fr.Close();
                if (!JestPierwszy)
                    html.Append("</pre>\n");
                html.Append("</body></html>\n");
                File.WriteAllText(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk.html"), html.ToString());
                File.WriteAllText(Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk.ini"), ini.ToString());
            }
            catch (Exception ex)
            {
                s = "-3 " + ex.Message;
            }

            // Output paths are set even when parsing failed, so callers must check the returned
            // status before they use the files.
            NazwaPlikuHtml = Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk.html");
            NazwaPlikuIni = Path.Combine(AppPath, "EJ", Serial, "Akt", "Akt.wydruk.ini");
            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "KONIEC");

            return s;
        }
        /// <summary>
        /// Fetches the daily-report (.DAY) files from the EJ0 tree that are missing or shorter
        /// locally, converts each new local copy to HTML and INI once, and returns the status as
        /// PobierzAkt does. The HTML and INI paths of every converted file without a
        /// ".ini.zapisane" marker file are added to the two lists. IleDni &gt; 0 stops further
        /// downloads once a printout older than that many days has been seen.
        /// </summary>
        public override string PobierzRap(DrukarkaFiskalna d, int IleDni, ref string Serial, ref List<string> NazwaPlikuHtml, ref List<string> NazwaPlikuIni, string PlikWyj)
        {
            string AppPath = Path.GetDirectoryName(Application.ExecutablePath);
            // logfile stays empty in this method, so each ZapiszLog call below is skipped.
            string logfile = "";
            string s;
            Serial = d.CzytajSerial();
            if (!Directory.Exists(Path.Combine(AppPath, "EJ")))
                Directory.CreateDirectory(Path.Combine(AppPath, "EJ"));
            if (!Directory.Exists(Path.Combine(AppPath, "EJ", Serial)))
                Directory.CreateDirectory(Path.Combine(AppPath, "EJ", Serial));
            s = d.EJ_Start();
            if (s != "0 OK")
                return s;

            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...");
            // Lists the root EJ0 directory to find the subdirectory that holds the reports.
            Ramka((byte)(FSP_Command.CC_GetDir), "EJ0", 0);

            s = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
            if (logfile != "")
                ZapiszLog(logfile, "\r\n" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Odczyt kopii elektronicznej po raporcie dobowym...");
            if (s == "0 OK")
            {
                Klucz[0] = bufor_out[2];
                Klucz[1] = bufor_out[3];
                // Directory entries start at reply offset 12 and are each: 4 bytes not read, a
                // 4-byte big-endian size, a type byte, a NUL-terminated name, then padding to a
                // multiple of 4. For example, an entry at 12 named "ABC" has its NUL at 24, and
                // the next entry starts at 28.
                int i = 12;
                string Kat = "";
                string Nazwa = "";
                UInt32 DlugoscPoczatkowa = 0;
                UInt32 DlugoscMax = 0;
                UInt32 Dlugosc;
                byte RodzajWpisu;
                bool KoniecPetli = false;
                bool EndDir = false;
                do
                {
                    Dlugosc = (uint)(bufor_out[i + 4] << 24) + (uint)(bufor_out[i + 5] << 16) + (uint)(bufor_out[i + 6] << 8) + bufor_out[i + 7];
                    RodzajWpisu = bufor_out[i + 8];
                    StringBuilder sb = new StringBuilder();
                    for (i += 9; i < bufor_out.Length && bufor_out[i] != 0; i++)
                        sb.Append(Convert.ToChar(bufor_out[i]));
                    ++i;
                    // Rounds the index up to the next multiple of 4. For example, 25 becomes 28,
                    // and 28 stays as it is.
                    if ((i % 4) > 0) i += 4 - (i % 4);
                    Nazwa = sb.ToString();
                    if (RodzajWpisu == (int)RDTYPE.Skip)
                        EndDir = true;
                    if (RodzajWpisu == (int)RDTYPE.End)
                        KoniecPetli = true;
                    // Keeps the last directory entry whose name does not contain "SYSTEM". An
                    // empty Kat means nothing is fetched and the session goes straight to Bye.
                    if (RodzajWpisu == (int)RDTYPE.Dir)
                        if (Nazwa.IndexOf("SYSTEM") < 0)
                        {
                            Kat = "EJ0/" + Nazwa;
                        }
                } while (i < dlg_out && !EndDir && !KoniecPetli);
                if (Kat != "")
                {
                    List<string> l = new List<string>();
                    DlugoscPoczatkowa = 0;
                    // Lists Kat in pages. While an entry of type Skip is seen, the listing is
                    // asked for again with the offset increased by the size of the last reply, and
                    // each Dir name is collected into l.
                    do // Zczytywanie listy katalogów do tablicy l
                    {
                        Ramka((byte)(FSP_Command.CC_GetDir), Kat, DlugoscPoczatkowa);
                        s = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
                        if (s == "0 OK")
                        {
                            Klucz[0] = bufor_out[2];
                            Klucz[1] = bufor_out[3];
                            i = 12;
                            KoniecPetli = false;
                            EndDir = false;
                            do
                            {
                                Dlugosc = (uint)(bufor_out[i + 4] << 24) + (uint)(bufor_out[i + 5] << 16) + (uint)(bufor_out[i + 6] << 8) + bufor_out[i + 7];
                                RodzajWpisu = bufor_out[i + 8];
                                StringBuilder sb = new StringBuilder();
                                for (i += 9; i < dlg_out && bufor_out[i] != 0; i++)
                                    sb.Append(Convert.ToChar(bufor_out[i]));
                                ++i;
                                if ((i % 4) > 0) i += 4 - (i % 4);
                                Nazwa = sb.ToString();
                                if (RodzajWpisu == (int)RDTYPE.Skip)
                                    EndDir = true;
                                if (RodzajWpisu == (int)RDTYPE.End)
                                    KoniecPetli = true;
                                if (RodzajWpisu == (int)RDTYPE.Dir)
                                {
                                    l.Add(Nazwa);
                                }
                            } while (i < dlg_out && !EndDir && !KoniecPetli);
                            // The next page offset is the running total of reply lengths,
                            // including the 12-byte headers.
                            DlugoscPoczatkowa += (uint)dlg_out;
                        }
                    } while (EndDir && s == "0 OK");

                    if (l.Count > 0)
                    {
                        List<DanePliku> DanePlikow = new List<DanePliku>();
                        for (int nr = 0; nr < l.Count; nr++)
                        {
                            if (PlikWyj != "")
                                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...\nOdczyt listy plików: " + (nr + 1).ToString() + " / " + l.Count.ToString());
                            if (logfile != "")
                                ZapiszLog(logfile, "Odczyt listy plików: " + (nr + 1).ToString() + " / " + l.Count.ToString());
                            DlugoscPoczatkowa = 0;
                            // Lists each subdirectory in pages with the same Skip rule and queues
                            // its .DAY files with their sizes.
                            do // Pobieranie informacji o rozmiarach plików, w razie potrzeby także nazw plików z dodatkowych raportów, do kolejki DanePlikow
                            {
                                Ramka((byte)(FSP_Command.CC_GetDir), Kat + "/" + l[nr], DlugoscPoczatkowa);
                                s = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
                                if (s == "0 OK")
                                {
                                    Klucz[0] = bufor_out[2];
                                    Klucz[1] = bufor_out[3];
                                    i = 12;
                                    KoniecPetli = false;
                                    EndDir = false;
                                    do
                                    {
                                        Dlugosc = (uint)(bufor_out[i + 4] << 24) + (uint)(bufor_out[i + 5] << 16) + (uint)(bufor_out[i + 6] << 8) + bufor_out[i + 7];
                                        RodzajWpisu = bufor_out[i + 8];
                                        StringBuilder sb = new StringBuilder();
                                        for (i += 9; i < dlg_out && bufor_out[i] != 0; i++)
                                            sb.Append(Convert.ToChar(bufor_out[i]));
                                        ++i;
                                        if ((i % 4) > 0) i += 4 - (i % 4);
                                        Nazwa = sb.ToString();
                                        if (RodzajWpisu == (int)RDTYPE.Skip)
                                            EndDir = true;
                                        if (RodzajWpisu == (int)RDTYPE.End)
                                            KoniecPetli = true;
                                        if (RodzajWpisu == (int)RDTYPE.File)
                                            if (Nazwa.ToUpper().IndexOf(".DAY") > 0 && WKataloguBazowym(Path.Combine(AppPath, "EJ", Serial), l[nr], Nazwa))
                                            {
                                                DanePlikow.Add(new DanePliku(l[nr], Nazwa, Dlugosc));
                                            }
                                    } while (i < dlg_out && !EndDir && !KoniecPetli);
                                    DlugoscPoczatkowa += (uint)dlg_out;
                                }
                            } while (EndDir && s == "0 OK");
                        }

                        if (DanePlikow.Count > 0)
                        {
                            bool przerwij = false;
                            // Earliest printout time seen so far. It starts at the current time
                            // and only moves back, and it drives the IleDni stop below.
                            DateTime mindata = DateTime.Now;
                            // Files are handled from the last queued entry back to the first, so
                            // the stop rule cuts off the entries nearest the start of the listing.
                            for (int j = DanePlikow.Count - 1; j >= 0; j--)
                            {
                                if (!Directory.Exists(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog)))
                                    Directory.CreateDirectory(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog));

                                if (PlikWyj != "")
                                    File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...\nSprawdzanie plików: " + (DanePlikow.Count - j).ToString() + " / " + DanePlikow.Count.ToString());
                                if (logfile != "")
                                    ZapiszLog(logfile, "Sprawdzanie plików: " + (DanePlikow.Count - j).ToString() + " / " + DanePlikow.Count.ToString());

                                // After the stop is set, no more files are fetched, but the local
                                // folder, the conversion of files already stored and the list
                                // entries below still run.
                                if (!przerwij)
                                {
                                    Nazwa = "";
                                    DlugoscPoczatkowa = 0;
                                    DlugoscMax = 0;
                                    bool TrzebaPobrac = false;

                                    // A missing local file is fetched from offset 0. A shorter one
                                    // is fetched from its current length. A file already at full
                                    // length is left alone.
                                    if (!File.Exists(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa)))
                                    {
                                        TrzebaPobrac = true;
                                        Nazwa = Kat + "/" + DanePlikow[j].Katalog + "/" + DanePlikow[j].Nazwa;
                                        DlugoscPoczatkowa = 0;
                                        DlugoscMax = DanePlikow[j].Dlugosc;
                                    }
                                    else
                                    {
                                        FileInfo FileWydruk = new FileInfo(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa));
                                        if (FileWydruk.Length < DanePlikow[j].Dlugosc)
                                        {
                                            TrzebaPobrac = true;
                                            Nazwa = Kat + "/" + DanePlikow[j].Katalog + "/" + DanePlikow[j].Nazwa;
                                            DlugoscPoczatkowa = (uint)FileWydruk.Length;
                                            DlugoscMax = DanePlikow[j].Dlugosc;
                                        }
                                    }
                                    if (TrzebaPobrac)
                                    {
                                        byte[] bufor = new byte[16384];
                                        int dlg = 0;
                                        UInt32 PozycjaOdczytu = DlugoscPoczatkowa;
                                        do
                                        {
                                            if (PlikWyj != "")
                                            {
                                                if (DlugoscMax != 0)
                                                {
                                                    // Same percentage rule as in PobierzAkt, counted
                                                    // from the resume point of this file.
                                                    long pr = 100 * (PozycjaOdczytu - DlugoscPoczatkowa) / (DlugoscMax - DlugoscPoczatkowa);
                                                    if (PlikWyj != "")
                                                        File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...\nSprawdzanie plików: " + (DanePlikow.Count - j).ToString() + " / " + DanePlikow.Count.ToString() + "\nRaport " + DanePlikow[j].Nazwa + ": " + pr.ToString() + "%");
                                                }
                                            }
                                            Ramka((byte)(FSP_Command.CC_GetFile), Nazwa, PozycjaOdczytu);
                                            s = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg, ref bufor);
                                            if (dlg > 0)
                                            {
                                                Klucz[0] = bufor[2];
                                                Klucz[1] = bufor[3];
                                            }
                                            if (dlg > 12)
                                            {
                                                // Appends each payload to the local .DAY file.
                                                // Unlike Akt, no listing snapshot is kept, so only
                                                // the file size decides whether to resume.
                                                ZapiszDoPliku(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa), bufor, 12, dlg - 12);
                                                PozycjaOdczytu += (UInt32)(dlg - 12);
                                            }
                                        } while (PozycjaOdczytu < DlugoscMax && dlg > 12 && s == "0 OK");

                                        if (PlikWyj != "")
                                            File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...\nSprawdzanie plików: " + (DanePlikow.Count - j).ToString() + " / " + DanePlikow.Count.ToString() + "\nRaport " + DanePlikow[j].Nazwa + ": 100%");
                                    }
                                }

                                // Conversion runs once per file: only when the .DAY file exists
                                // locally and its .html does not. A file extended later keeps its
                                // older HTML and INI.
                                if (!File.Exists(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".html") && File.Exists(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa)))
                                {
                                    if (logfile != "")
                                        ZapiszLog(logfile, "Tłumaczenie na plik " + Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".html");
                                    try
                                    {
                                        byte[] Buffer = new byte[16384];
                                        bool JestPierwszy = true;
                                        StringBuilder html = new StringBuilder();
                                        StringBuilder ini = new StringBuilder();
                                        html.Append("<html><body bgcolor='#DDDDDD'>\n");
                                        FileStream fr = new FileStream(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa), FileMode.Open, FileAccess.Read);
                                        while (fr.Position < fr.Length)
                                        {
                                            fr.Read(Buffer, 0, 1);
                                            switch ((char)Buffer[0])
                                            {
                                                // Same record format as in PobierzAkt. In addition,
                                                // each printout time moves mindata back.
                                                case 'D': // Data:czas - czas drukowania dokumentu fiskalnego, pole w tekście pomagające wskazać dokument alternatywnemu czytnikowi kopii elektronicznej.
                                                          // D0000001F50F44CC0000000000000000000000000002D7A3
                                                    fr.Read(Buffer, 1, 9);
                                                    byte RodzajWydruku = Buffer[1];
                                                    System.UInt32 Czas = (uint)(Buffer[2] << 24) + (uint)(Buffer[3] << 16) + (uint)(Buffer[4] << 8) + Buffer[5];
                                                    System.UInt32 id = (uint)(Buffer[6] << 24) + (uint)(Buffer[7] << 16) + (uint)(Buffer[8] << 8) + Buffer[9];
                                                    if (JestPierwszy)
                                                        JestPierwszy = false;
                                                    else
                                                        html.Append("</pre>\n<br>\n");
                                                    DateTime d1 = new DateTime(2000, 01, 01);
                                                    d1 = d1.Add(TimeSpan.FromSeconds(Czas));
                                                    // Lowers mindata to the earliest printout found in
                                                    // this file.
                                                    if (d1 < mindata)
                                                        mindata = d1;
                                                    ini.Append("wydruk=" + id.ToString() + "\ndata=" + d1.ToString("yyyy-MM-dd HH:mm:ss") + "\nid_html=wydruk" + id.ToString() + "\npoz_html=" + Encoding.UTF8.GetByteCount(html.ToString()).ToString() + "\n");
                                                    html.Append("<pre style='display:inline-block; background-color:#FFFFFF' id='wydruk" + id.ToString() + "'>\n");
                                                    switch (RodzajWydruku)
                                                    {
                                                        case 0x00: ini.Append("typ=NIEFISKALNY\n"); break;
                                                        case 0x01: ini.Append("typ=PARAGON\n"); break;
                                                        case 0x02: ini.Append("typ=FAKTURA\n"); break;
                                                        case 0x03: ini.Append("typ=RAPORT DOBOWY\n"); break;
                                                    }
                                                    break;
                                                case 'E': // Dane kontekstowe paragonu, w polu danych kontekstowych jest preambuła otwierająca paragon zawierająca dane bezpośrednio znajdujące się nad oknem paragonu oraz nazwę sprzedawcy jak również stopki zawierającej dane znajdujące się pod oknem paragonu.
                                                    fr.Read(Buffer, 1, 1024);
                                                    break;
                                                case 'i':
                                                case 'l': // Nagłówek
                                                    fr.Read(Buffer, 1, 2);
                                                    int tmpl_dlg = Buffer[2] + 256 * Buffer[1];
                                                    fr.Read(Buffer, 3, tmpl_dlg - 3);
                                                    break;
                                                case 'A': // Addressing: dane do informacji o przyporządkowaniu dokumentu lub datach.
                                                          // A1101B1C0000001C00000000100027102504240952450B2F510D40	
                                                    fr.Read(Buffer, 1, 2);
                                                    int Adr_dlg = Buffer[2];
                                                    fr.Read(Buffer, 3, Adr_dlg);
                                                    break;
                                                case 'B': // Anulowanie paragonu zwykłe
                                                          // B00000001	
                                                    fr.Read(Buffer, 1, 4);
                                                    ini.Append("anulowany=0\n");
                                                    break;
                                                case 'C': // Anulowanie paragonu zaawansowane
                                                          // C00000001	
                                                    fr.Read(Buffer, 1, 4);
                                                    ini.Append("anulowany=1\n");
                                                    break;
                                                case 'F': // Fingerprint: informacja o sumie kontrolnej poprzedniego dokumentu. W przypadku gdy suma kontrolna jest w formacie HashAlternatynowy to w danych znajduje się 32 bajtowa wartość skrótu widoczna w informacji o przyporządkowaniu na dokumencie.
                                                          // F800A16978BD5B49
                                                    fr.Read(Buffer, 1, 14);
                                                    break;
                                                case 'G': // EBitsReport: dane, na podstawie których obliczono skrót.
                                                          // G00029110
                                                    fr.Read(Buffer, 1, 7);
                                                    break;
                                                case 'H': // Informacja o numerze paragonu w postaci dwóch czterobajtowych pól określających numer początkowy i numer końcowy.
                                                          // H00000001
                                                    fr.Read(Buffer, 1, 4);
                                                    System.UInt32 nr_parag = (uint)(Buffer[1] << 24) + (uint)(Buffer[2] << 16) + (uint)(Buffer[3] << 8) + Buffer[4];
                                                    ini.Append("nr_parag=" + nr_parag.ToString() + "\n");
                                                    break;
                                                case 'b': // HdoFbarrayLinesText: dwubajtowe pole DLUG określający długość pola, w którym zdefiniowane są parametry identyfikacji dokumentów.
                                                          // b0023505B2F37345D40F6FFD422A797C322D83D039B27C6CD94C309BBD420F9BDE6
                                                    fr.Read(Buffer, 1, 2);
                                                    int tmpb_dlg = Buffer[2] + 256 * Buffer[1];
                                                    fr.Read(Buffer, 3, tmpb_dlg - 3);
                                                    string tmpb_text = Encoding.GetEncoding(1250).GetString(Buffer, 3, tmpb_dlg - 3);
                                                    for (int tmpb_i = 0; tmpb_i < tmpb_text.Length; tmpb_i++)
                                                    {
                                                        if (tmpb_text[tmpb_i] < 0 || tmpb_text[tmpb_i] > 31)
                                                        {
                                                            html.Append(tmpb_text[tmpb_i]);
                                                            if (tmpb_text[tmpb_i] == 'y')
                                                                html.Append(' ');
                                                        }
                                                    }
                                                    html.Append("\n");
                                                    break;
                                                case '\n': // LF: dwubajtowy plik bajtu rozmiaru plus kod drukarki w postaci dwuznakowej oraz tekst wydrukowany w dokumencie w linii poprzedzony pionowym paskiem.
                                                           // 0A16www     / gorącyZIMOWIóRKI 22,00
                                                    fr.Read(Buffer, 1, 1);
                                                    Adr_dlg = Buffer[1];
                                                    fr.Read(Buffer, 2, Adr_dlg);
                                                    string tmpText = Encoding.GetEncoding(1250).GetString(Buffer, 2, Adr_dlg);
                                                    while (tmpText.IndexOf((char)27) >= 0)
                                                    {
                                                        int idx = tmpText.IndexOf((char)27);
                                                        char tmp = tmpText[idx + 1];
                                                        if (idx > 0)
                                                            tmpText = tmpText.Substring(0, idx) + tmpText.Substring(idx + 2);
                                                        else
                                                            tmpText = tmpText.Substring(idx + 2);
                                                        switch (tmp)
                                                        {
                                                            case 'B':
                                                            case 'E':
                                                                tmpText = "<font style=\"font-size:200%; color:dimgray\">" + tmpText + "</font>";
                                                                break;
                                                            case 'W':
                                                                tmpText = "<font style=\"font-size:200%\">" + tmpText + "</font>";
                                                                break;
                                                            case 'H':
                                                                tmpText = "<b>" + tmpText + "</b>";
                                                                break;
                                                            case '4':
                                                                tmpText = "<i>" + tmpText + "</i>";
                                                                break;
                                                            case '_':
                                                                tmpText = "<u>" + tmpText + "</u>";
                                                                break;
                                                            case 'N':
                                                                tmpText = "<del>" + tmpText + "</del>";
                                                                break;
                                                        }
                                                    }
                                                    html.Append(tmpText + "\n");
                                                    break;
                                                default:
                                                    // Here the reported position is the offset just
                                                    // after the tag byte, and no partial output is
                                                    // written, so a file that fails keeps no .html and
                                                    // is tried again on the next call.
                                                    throw new Exception("Nieznane pole kopii elektronicznej: '" + Convert.ToChar(Buffer[0]).ToString() + "'! Pozycja w pliku: 0x" + fr.Position.ToString("X8"));
                                            }
                                        }
                                        fr.Close();
                                        if (!JestPierwszy)
                                            html.Append("</pre>\n");
                                        html.Append("</body></html>\n");
                                        File.WriteAllText(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".html", html.ToString());
                                        File.WriteAllText(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".ini", ini.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed conversion sets s to the "-3 " status, and the
                                        // Bye status then does not replace it. The loop still
                                        // continues with the next file.
                                        s = "-3 " + ex.Message;
                                    }
                                    if (logfile != "")
                                        ZapiszLog(logfile, "wynik=" + s);
                                }

                                // Files converted on an earlier call add their dates to mindata
                                // through the data= lines of their .ini. Lines that fail to parse
                                // are ignored.
                                if ((!przerwij) && File.Exists(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".ini"))
                                {
                                    string bufor = File.ReadAllText(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".ini");
                                    string[] linie = bufor.Split('\n');
                                    foreach (string l2 in linie)
                                    {
                                        string[] klucze = l2.Split(new char[] { '=' }, 2);
                                        if (klucze.Length == 2)
                                        {
                                            if (klucze[0] == "data")
                                            {
                                                string tmp = klucze[1];
                                                try
                                                {
                                                    // The pattern matches the data= format written by
                                                    // the converter, for example 2000-01-02 00:00:00.
                                                    DateTime dt = DateTime.ParseExact(tmp, "yyyy'-'MM'-'dd' 'HH':'mm':'ss", CultureInfo.InvariantCulture);
                                                    if (dt < mindata)
                                                        mindata = dt;
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                    }
                                }

                                // A ".ini.zapisane" file next to the INI marks a report as already
                                // handled, so only reports without that marker go back to the
                                // caller.
                                if (!File.Exists(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".ini.zapisane") && File.Exists(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".ini"))
                                {
                                    NazwaPlikuHtml.Add(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".html");
                                    NazwaPlikuIni.Add(Path.Combine(AppPath, "EJ", Serial, DanePlikow[j].Katalog, DanePlikow[j].Nazwa) + ".ini");
                                }

                                if (IleDni > 0)
                                {
                                    // TimeSpan.Days counts only whole days. For example, IleDni 7
                                    // with the oldest printout 10 days and some hours ago gives 10
                                    // > 7, so fetching stops. At exactly 7 days it does not stop.
                                    if ((DateTime.Now - mindata).Days > IleDni)
                                        przerwij = true;
                                }
                                if (logfile != "")
                                    ZapiszLog(logfile, "minData=" + mindata.ToString() + " koniecPetliPlikow=" + przerwij.ToString());
                            }
                        }
                    }
                }
            }

            // As in PobierzAkt, the session is closed on every path past EJ_Start, and only a
            // clean run takes the Bye status.
            Ramka((byte)(FSP_Command.CC_Bye), "", 0);
            string sBye = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
            if (s == "0 OK") s = sBye;
            d.EJ_Stop();
            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "KONIEC");

            return s;
        }

        /// <summary>
        /// Appends dlg bytes of dane, starting at offset, to the end of the file, creating it if
        /// needed. Any I/O error is swallowed, so a failed write goes unreported and the caller's
        /// position counter still moves on.
        /// </summary>
        public static void ZapiszDoPliku(string Plik, byte[] dane, int offset, int dlg)
        {
            try
            {
                FileStream fr = new FileStream(Plik, FileMode.OpenOrCreate, FileAccess.Write);
                // The StreamWriter is used only for its BaseStream. Closing it also closes the
                // FileStream.
                StreamWriter sw = new StreamWriter(fr);
                sw.BaseStream.Seek(0, SeekOrigin.End);
                sw.BaseStream.Write(dane, offset, dlg);
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes dlg bytes at the start of the file. FileMode.OpenOrCreate does not truncate, so
        /// only those bytes are replaced and any longer earlier content after them stays.
        /// PobierzAkt only compares bytes 21 to 24 of this file. Errors are swallowed.
        /// </summary>
        public static void NadpiszPlik(string Plik, byte[] dane, int offset, int dlg)
        {
            try
            {
                FileStream fr = new FileStream(Plik, FileMode.OpenOrCreate, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fr);
                sw.BaseStream.Seek(0, SeekOrigin.Begin);
                sw.BaseStream.Write(dane, offset, dlg);
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only when Katalog resolves under Baza and Katalog/Nazwa resolves under
        /// Katalog, compared without regard to case. A name with ".." segments that climbs out is
        /// rejected, and so is any path that Path.GetFullPath cannot handle (false on any
        /// exception).
        /// </summary>
        private static bool WKataloguBazowym(string Baza, string Katalog, string Nazwa)
        {
            try
            {
                // Adds exactly one trailing separator to the base, so a sibling folder whose name
                // merely starts with the base name does not pass the prefix test.
                string baza = Path.GetFullPath(Baza).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string kat = Path.GetFullPath(Path.Combine(baza, Katalog));
                string plik = Path.GetFullPath(Path.Combine(baza, Katalog, Nazwa));
                return kat.StartsWith(baza, StringComparison.OrdinalIgnoreCase)
                    && plik.StartsWith(kat.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Appends one line to the log file, creating it if needed. Errors are swallowed so that
        /// logging cannot interrupt a download.
        /// </summary>
        public static void ZapiszLog(string PlikLogu, string TekstLogu)
        {
            try
            {
                FileStream fr = new FileStream(PlikLogu, FileMode.OpenOrCreate, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fr);
                sw.BaseStream.Seek(0, SeekOrigin.End);
                sw.WriteLine(TekstLogu);
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }
    }
}
