/*
 * Downloads the electronic copy kept by a fiscal printer and turns it into HTML and INI files
 * under an EJ folder beside the program. Ramka builds each request frame in bufor_in. The
 * DrukarkaFiskalna object sends it with EJ_Przekaz between EJ_Start and EJ_Stop, and the two Klucz
 * bytes taken from every reply must go into the next frame. PobierzAkt reads one file from the EJ1
 * area into Akt.wydruk, resuming from the local file's length. PobierzRap walks the EJ0 directory
 * tree and fetches .DAY files into per-folder copies, last-listed first. Both decode the saved
 * records with a similar tag-driven reader and close the session with CC_Bye.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

// EJ Posnet Thermal

namespace Drukarki
{
    /// <summary>
    /// Session state lives in instance fields (the buffers, their lengths and Klucz), so one
    /// instance must not run two downloads at once. On their normal path, both public methods send
    /// CC_Bye and call EJ_Stop once EJ_Start has succeeded.
    /// </summary>
    public  class EJPosnet : EJ
    {
        /// <summary>
        /// Command codes that Ramka writes into byte 0 of a request frame. Of these, CC_GetDir,
        /// CC_GetFile and CC_Bye are sent in this class.
        /// </summary>
        enum FSP_Command : byte
        {
            CC_Version = 0x10,
            CC_Err = 0x40,
            CC_GetDir = 0x41,
            CC_GetFile = 0x42,
            CC_Bye = 0x4A
        }
        // Struktura DIRENTRY
        enum RDTYPE : byte
        {
            /// <summary>
            /// Type byte at offset 8 of each directory entry. End stops parsing a reply. Skip also
            /// stops it, but it makes the paged listing loops ask again with a larger Pozycja. File
            /// and Dir entries are collected or ignored by their name.
            /// </summary>
            End = 0,
            File = 1,
            Dir = 2,
            Skip = 42
        }

        // Dane

        Byte[] bufor_in, bufor_out;
        /// <summary>
        /// dlg_in is the byte count of the frame Ramka built in bufor_in. dlg_out is the length of
        /// the last reply read into bufor_out, and it also serves as the step for paging directory
        /// listings.
        /// </summary>
        int dlg_in, dlg_out;
        /// <summary>
        /// Ramka copies this into bytes 2 and 3 of each frame, so a reply's Klucz must be stored
        /// before the next frame is built.
        /// </summary>
        Byte[] Klucz;

        /// <summary>
        /// The key starts as 0,1 and is replaced by the key from each reply. CodeBase is a file
        /// URI; its local path gives the program's folder.
        /// </summary>
        public EJPosnet()
        {
            // bufor_in limits a frame to 512 bytes: 12 header bytes, the text and its terminating
            // zero. Ramka therefore accepts text of at most 499 characters.
            bufor_in = new Byte[512];
            // bufor_out receives directory and CC_Bye replies. File data replies go to a separate
            // local buffer in each download loop, so bufor_out keeps the last listing.
            bufor_out = new Byte[16384];
            dlg_in = 0;
            dlg_out = 0;
            Klucz = new Byte[2];
            Klucz[0] = 0;
            Klucz[1] = 1;

            // Sprawdź/utwórz katalog roboczy

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            // appRoot is the root of every EJ path built in this class.
            string appRoot = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            // The EJ folder holds one subfolder per printer serial. PobierzAkt and PobierzRap
            // check it again before writing into it.
            if (!Directory.Exists(appRoot + Path.DirectorySeparatorChar + "EJ"))
                Directory.CreateDirectory(appRoot + Path.DirectorySeparatorChar + "EJ");
        }

        /// <summary>
        /// Builds a request in bufor_in. Byte 0 is the command, byte 1 the checksum, bytes 2 to 3
        /// Klucz, bytes 4 to 5 zero, bytes 6 to 7 the text length, bytes 8 to 11 Pozycja, then the
        /// text from byte 12 with a terminating zero. The frame length is left in dlg_in for the
        /// following EJ_Przekaz call.
        /// </summary>
        void Ramka(Byte Komenda, String Dane, uint Pozycja)
        {
            uint dlg;
            ushort CRC;

            bufor_in[0] = Komenda;
            // Byte 1 is zeroed before the checksum loop, so the previous frame's checksum is not
            // added in. It is filled in last.
            bufor_in[1] = 0;
            // Klucz from the latest processed reply goes into bytes 2 and 3. A frame built before
            // that reply is handled carries the older value.
            bufor_in[2] = Klucz[0];
            bufor_in[3] = Klucz[1];
            bufor_in[4] = 0;
            bufor_in[5] = 0;
            // Bytes 6 and 7 hold Dane.Length + 1, big-endian, which counts the terminating zero.
            // For "EJ1" they are 0 and 4.
            bufor_in[6] = Convert.ToByte((Dane.Length + 1) / 256);
            bufor_in[7] = Convert.ToByte((Dane.Length + 1) % 256);
            // Bytes 8 to 11 hold Pozycja big-endian, the offset to continue from. 0x00012345 gives
            // 00 01 23 45.
            bufor_in[8] = (Byte)((Pozycja >> 24) & 0xFF);
            bufor_in[9] = (Byte)((Pozycja >> 16) & 0xFF);
            bufor_in[10] = (Byte)((Pozycja >> 8) & 0xFF);
            bufor_in[11] = (Byte)(Pozycja & 0xFF);

            // Convert.ToByte throws OverflowException for a char above 255, so the text must be
            // single-byte characters.
            for (int i = 0; i < Dane.Length; i++)
                bufor_in[12 + i] = Convert.ToByte(Dane[i]);
            bufor_in[12 + Dane.Length] = 0; // Nuling!

            // The frame length is 12 header bytes plus the text plus its zero. That is 16 for
            // "EJ1" and 13 for the empty text of CC_Bye.
            dlg_in = 12 + Dane.Length + 1;
            dlg = (uint)dlg_in;

            // The checksum starts from the frame length and adds every frame byte in ushort
            // arithmetic, which wraps modulo 65536. Example for CC_Bye with Klucz 0,1: 13 + 0x4A +
            // 1 (byte 3) + 1 (byte 7) = 89.
            CRC = (ushort)dlg;
            for (int i = 0; i < dlg; i++)
                CRC += bufor_in[i];
            // The high byte is folded into the low one, and only the low byte is stored. A sum of
            // 0x1234 becomes 0x1234 + 0x12 = 0x1246, so byte 1 gets 0x46. The example sum of 89
            // stays 89.
            CRC = (ushort)(CRC + (CRC >> 8));

            bufor_in[1] = (Byte)(CRC % 256);
        }
        /// <summary>
        /// Returns "0 OK" or an error text from the printer layer. After the download it always
        /// sends CC_Bye and stops the session. The result returned is then a failed transfer's
        /// or else the CC_Bye result, unless HTML/INI conversion failed, in which case it is "-3 "
        /// plus the exception message.
        /// NazwaPlikuHtml and NazwaPlikuIni are set even when the conversion failed. When PlikWyj
        /// is not empty, progress text is written to it and it ends with "KONIEC".
        /// </summary>
        override public string PobierzAkt(DrukarkaFiskalna d, ref string Serial, ref string NazwaPlikuHtml, ref string NazwaPlikuIni, string PlikWyj)
        {
            // Pobranie danych

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            string appRoot = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            // Serial names the per-printer folder, so it is read before any path is built. It also
            // goes back to the caller through ref.
            Serial = d.CzytajSerial();

            if (!Directory.Exists(appRoot + Path.DirectorySeparatorChar + "EJ"))
                Directory.CreateDirectory(appRoot + Path.DirectorySeparatorChar + "EJ");

            // Podkatalogi?

            if (!Directory.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial))
                Directory.CreateDirectory(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial);
            // Akt holds Akt.wydruk with the raw appended copy and Akt.dane with the last directory
            // reply. It also holds their .html and .ini conversions and Akt.wydruk.bak.
            if (!Directory.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt"))
                Directory.CreateDirectory(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt");

            // A failed start returns at once, before any progress text is written and without
            // CC_Bye or EJ_Stop.
            String ret = d.EJ_Start();
            if (ret != "0 OK")
                return ret;

            // PlikWyj is overwritten at each progress step rather than appended to, so it holds
            // only the latest status text.
            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...");

            // Na poczatek odczytaj dlg_out
            Ramka((Byte)FSP_Command.CC_GetDir, "EJ1", 0);
            // The EJ1 listing reply stays in bufor_out for the whole method. Bytes 16 to 19 give
            // the file length big-endian, and the name starts at byte 21. The same reply is what
            // gets saved as Akt.dane.
            ret = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
            // When the listing fails, nothing is downloaded. CC_Bye is still sent, and the
            // conversion still runs on whatever Akt.wydruk holds.
            if (ret == "0 OK")
            {
                // Przygotuj do dalszej wspolprcacy
                Klucz[0] = bufor_out[2];
                // Every reply's bytes 2 and 3 must be copied into Klucz before the next Ramka
                // call.
                Klucz[1] = bufor_out[3];

                // Czy nalezy odczytac przyrost?
                string NazwaPliku = "";
                // PozStart and PozKoniec bound the byte range to request. Aktualizuj stays false
                // when the local copy already has PozKoniec bytes or more, and then no CC_GetFile
                // is sent.
                uint PozStart = 0;
                uint PozKoniec = 0;
                bool Aktualizuj = false;

                // Without Akt.dane there is nothing to compare the printer's reply against. Any
                // Akt.wydruk is deleted without a backup, and the whole file is read from offset
                // 0.
                if (!File.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.dane"))
                {
                    if (File.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk"))
                        File.Delete(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk");

                    // Przygotuj do dalszego odczytu

                    Aktualizuj = true;
                    StringBuilder s = new StringBuilder();
                    // The name is copied byte by byte from offset 21 up to its zero and prefixed
                    // with the EJ1 area. The bytes 'A','B','C',0 give "EJ1/ABC".
                    for (int i = 21; i < bufor_out.Length && bufor_out[i] != 0; i++)
                        s.Append(Convert.ToChar(bufor_out[i]));
                    NazwaPliku = "EJ1/" + s.ToString();
                    PozStart = 0;
                    // The file length at bytes 16 to 19 is big-endian, so 00 00 10 00 gives 4096
                    // as the end offset of the download.
                    PozKoniec = (((uint)bufor_out[16]) << 24) + (((uint)bufor_out[17]) << 16) + (((uint)bufor_out[18]) << 8) + ((uint)bufor_out[19]);
                }
                else
                {
                    // fi stays null when Akt.wydruk is missing, which forces the full-download
                    // branch below.
                    FileInfo fi = null;
                    if (File.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk"))
                        fi = new FileInfo(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar +  "Akt.wydruk");

                    // Akt.dane is the directory reply saved during the last download. It is read
                    // back only to compare its name bytes.
                    Byte[] bufor1 = File.ReadAllBytes(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.dane");

                    // Only the first four name bytes, 21 to 24, are compared. A difference, or a
                    // missing Akt.wydruk, restarts the copy from offset 0 instead of extending it.
                    if (bufor1[21] != bufor_out[21] || bufor1[22] != bufor_out[22] || bufor1[23] != bufor_out[23] || bufor1[24]  != bufor_out[24] || fi == null)
                    {
                        // Zgranie danych to niezgodny akt

                        if(fi != null)
                        {
                            // The old text is appended to Akt.wydruk.bak before Akt.wydruk is
                            // deleted, so earlier copies pile up there in order.
                            File.AppendAllText(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk.bak", File.ReadAllText(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk"));
                        }
                        // File.Delete does not throw for a missing file, so this line also runs
                        // safely when fi is null.
                        File.Delete(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk");

                        // Przygotuj do dalszego odczytu

                        Aktualizuj = true;
                        StringBuilder s = new StringBuilder();
                        for (int i = 21; i < bufor_out.Length && bufor_out[i] != 0; i++)
                            s.Append(Convert.ToChar(bufor_out[i]));
                        NazwaPliku = "EJ1/" + s.ToString();
                        PozStart = 0;
                        PozKoniec = (((uint)bufor_out[16]) << 24) + (((uint)bufor_out[17]) << 16) + (((uint)bufor_out[18]) << 8) + ((uint)bufor_out[19]);
                    }
                    else
                    {
                        // Dane do zgrania należy określić na podstawie posiadanego pliku

                        PozKoniec = (((uint)bufor_out[16]) << 24) + (((uint)bufor_out[17]) << 16) + (((uint)bufor_out[18]) << 8) + ((uint)bufor_out[19]);
                        // Resume case: if the local copy has 1000 bytes and the printer reports
                        // 3000, PozStart becomes 1000 and only bytes 1000 to 2999 are requested.
                        // An equal or longer copy downloads nothing.
                        if (fi.Length < PozKoniec)
                        {
                            // Przygotuj do dalszego odczytu

                            Aktualizuj = true;
                            StringBuilder s = new StringBuilder();
                            for (int i = 21; i < bufor_out.Length && bufor_out[i] != 0; i++)
                                s.Append(Convert.ToChar(bufor_out[i]));
                            NazwaPliku = "EJ1/" + s.ToString();
                            PozStart = (uint)fi.Length;
                        }
                    }
                }

                // The do-while sends at least one CC_GetFile whenever Aktualizuj is true, even if
                // PozKoniec is 0.
                if (Aktualizuj)
                {
                    // Odczytaj żądane dane

                    byte[] bufor = new byte[16384];
                    // dlg is the reply length. A reply of 12 bytes or fewer carries no file data
                    // and ends the loop.
                    int dlg = 0;

                    uint BytesDone = PozStart;

                    do
                    {
                        if (PlikWyj != "" && PozKoniec > 0)
                        {
                            // BytesDone stays at the starting offset, so the percentage covers
                            // only this session's bytes. With start 1000, end 3000 and PozStart
                            // 1500, this gives 100 * 500 / 2000 = 25, and integer division
                            // truncates.
                            long LocPerc = 100 * (PozStart - BytesDone) / (PozKoniec - BytesDone);
                            if (PlikWyj != "")
                                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki... " + LocPerc.ToString() + "%");
                        }

                        // Each request asks for the file from PozStart onward. The loop then
                        // advances by however many data bytes the reply carried.
                        Ramka((Byte)FSP_Command.CC_GetFile, NazwaPliku, PozStart);
                        // Replies go into the local bufor. This leaves bufor_out holding the
                        // directory reply that is saved as Akt.dane below.
                        ret = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg, ref bufor);
                        if (dlg > 0)
                        {
                            // Klucz is taken from any non-empty reply, including one that ends the
                            // loop, so the later CC_Bye frame carries it.
                            Klucz[0] = bufor[2];
                            Klucz[1] = bufor[3];
                        }
                        if (dlg > 12)
                        {
                            // The bytes after the 12-byte header are appended to Akt.wydruk, and
                            // the directory reply is rewritten into Akt.dane after every chunk. An
                            // interrupted run therefore still leaves both files for the next
                            // resume.
                            ZapiszDoPliku(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk", bufor, 12, dlg - 12);
                            NadpiszPlik(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.dane", bufor_out, 0, dlg_out);
                            PozStart += (uint)(dlg - 12);
                        }
                    } while (PozStart < PozKoniec && dlg > 12 && ret == "0 OK");
                }
            }

            // EJ stop

            Ramka((Byte)FSP_Command.CC_Bye, "", 0);
            // CC_Bye goes out even after a failed listing or transfer. Its result is kept only
            // when ret is still "0 OK", so an earlier error is the one returned.
            string retBye = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
            if (ret == "0 OK") ret = retBye;
            // EJ_Stop is called whatever CC_Bye returned.
            d.EJ_Stop();

            // The 100% text is written before the conversion, and KONIEC replaces it at the end.
            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki... 100%");

            // Konwertuj na format HTML i INI

            try
            {
                // The conversion reads Akt.wydruk as a sequence of records, each a one-byte tag
                // followed by a body whose size depends on the tag. HTML is built in s1 and INI
                // text in s2.
                byte[] bufor = new byte[16384];
                // first_doc tells whether a <pre> block is open and must be closed before the next
                // document or at the end.
                bool first_doc = true;
                StringBuilder s1 = new StringBuilder();
                StringBuilder s2 = new StringBuilder();
                s1.Append("<html><body bgcolor='#DDDDDD'>\n");

                // A missing Akt.wydruk, for example after a failed first listing, makes this
                // constructor throw. The result then becomes "-3 " plus the exception message.
                FileStream fs = new FileStream(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk", FileMode.Open, FileAccess.Read);
                while (fs.Position < fs.Length)
                {
                    // Each case must consume exactly its record's body. Otherwise the next byte
                    // read here is taken as a tag.
                    fs.Read(bufor, 0, 1);
                    switch (bufor[0])
                    {
                        // A 'D' record starts a new document: a type byte, a 4-byte big-endian
                        // seconds count, then a 4-byte big-endian number.
                        case (byte)'D':
                            fs.Read(bufor, 1, 9);
                            byte doctype = bufor[1];
                            uint lp = (((uint)bufor[2]) << 24) + (((uint)bufor[3]) << 16) + (((uint)bufor[4]) << 8) + bufor[5];
                            uint nr = (((uint)bufor[6]) << 24) + (((uint)bufor[7]) << 16) + (((uint)bufor[8]) << 8) + bufor[9];
                            // Each new document closes the previous <pre> and puts a <br> between
                            // the blocks.
                            if (first_doc)
                                first_doc = false;
                            else
                                s1.Append("</pre>\n<br>\n");

                            // lp is a number of seconds added to the fixed base date in the code.
                            // 86400 moves it by exactly one day, and 90061 by one day, one hour,
                            // one minute and one second.
                            DateTime dt = (new DateTime(2000, 1, 1)).Add(TimeSpan.FromSeconds(lp));
                            // poz_html is the UTF-8 byte length of the HTML built so far. That is
                            // the byte offset in the .html file where this document's <pre> tag
                            // starts, because File.WriteAllText writes UTF-8 without a byte-order
                            // mark.
                            s2.Append("wydruk=" + nr.ToString() + "\ndata=" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "\nid_html=wydruk" + nr.ToString() + "\npoz_html=" + Encoding.UTF8.GetByteCount(s1.ToString()).ToString() + "\n");
                            // The <pre> id matches id_html in the INI, so both files can be linked
                            // by document number.
                            s1.Append("<pre style='display:inline-block; background-color:#FFFFFF' id='wydruk" + nr.ToString() + "'>\n");
                            // Only type values 0 to 3 add a typ line. Any other value leaves the
                            // entry without one.
                            switch (doctype)
                            {
                                case 0:
                                    s2.Append("typ=NIEFISKALNY\n");
                                    break;
                                case 1:
                                    s2.Append("typ=PARAGON\n");
                                    break;
                                case 2:
                                    s2.Append("typ=FAKTURA\n");
                                    break;
                                case 3:
                                    s2.Append("typ=RAPORT DOBOWY\n");
                                    break;
                            }
                            break;
                        // An 'E' record is treated as a fixed 1024-byte body and skipped.
                        case (byte)'E':
                            fs.Read(bufor, 1, 1024);
                            break;
                        // 'i' and 'l' carry a 2-byte big-endian length that counts the tag and
                        // both length bytes, so 3 is subtracted. A length of 0x000A leaves 7 more
                        // bytes to skip.
                        case (byte)'i':
                        case (byte)'l':
                            fs.Read(bufor, 1, 2);
                            int dlg = (bufor[2] + 256 * bufor[1]);
                            fs.Read(bufor, 3, dlg - 3);
                            break;
                        // 'A' uses only the second header byte as the body length, and the first
                        // is read and ignored. A header of 00 05 skips 5 more bytes.
                        case (byte)'A':
                            fs.Read(bufor, 1, 2);
                            int dlg0 = bufor[2];
                            fs.Read(bufor, 3, dlg0);
                            break;
                        // 'B' and 'C' each skip 4 bytes and mark the current document with
                        // anulowany 0 or 1 in the INI.
                        case (byte)'B':
                            fs.Read(bufor, 1, 4);
                            s2.Append("anulowany=0\n");
                            break;
                        case (byte)'C':
                            fs.Read(bufor, 1, 4);
                            s2.Append("anulowany=1\n");
                            break;
                        // 'F' and 'G' are fixed-size records of 14 and 7 bytes, skipped without
                        // output.
                        case (byte)'F':
                            fs.Read(bufor, 1, 14);
                            break;
                        case (byte)'G':
                            fs.Read(bufor, 1, 7);
                            break;
                        // 'H' adds nr_parag, a 4-byte big-endian number, so 00 00 01 00 gives 256.
                        case (byte)'H':
                            fs.Read(bufor, 1, 4);
                            uint nrp = (((uint)bufor[1]) << 24) + (((uint)bufor[2]) << 16) + (((uint)bufor[3]) << 8) + bufor[4];
                            s2.Append("nr_parag=" + nrp.ToString() + "\n");
                            break;
                        // 'b' uses the same self-counting 2-byte length as 'i'. Its body is
                        // decoded with code page 1250 into one HTML line.
                        case (byte)'b':
                            fs.Read(bufor, 1, 2);
                            int dlgb = (bufor[2] + 256 * bufor[1]);
                            fs.Read(bufor, 3, dlgb - 3);
                            String s = Encoding.GetEncoding(1250).GetString(bufor, 3, dlgb - 3);
                            for (int i = 0; i < s.Length; i++)
                            {
                                // Characters 0 to 31 are dropped. Every 'y' that is kept is
                                // followed by an added space in the output.
                                if (s[i] < 0 || s[i] > 31)
                                {
                                    s1.Append(s[i]);
                                    if (s[i] == 'y')
                                        s1.Append(' ');
                                }
                            }
                            s1.Append("\n");
                            break;
                        // A '\n' record is a printed line: a one-byte length from 0 to 255,
                        // followed by that many code page 1250 bytes.
                        case (byte)'\n':
                            fs.Read(bufor, 1, 1);
                            int dlgn = (int)bufor[1];
                            fs.Read(bufor, 2, dlgn);
                            String str = Encoding.GetEncoding(1250).GetString(bufor, 2, dlgn);
                            // Each pass removes the first ESC and the code character after it,
                            // then wraps the whole remaining line in the matching tag, so codes
                            // nest. ESC 'H' ESC '_' before "AB" yields <u><b>AB</b></u>.
                            while (str.IndexOf((char)0x1b) >= 0)
                            {
                                int p = str.IndexOf((char)0x1b);
                                // An ESC as the last character makes str[p + 1] throw. That ends
                                // the conversion with a "-3" result.
                                char c = str[p + 1];
                                if (p > 0)
                                    str = str.Substring(0, p) + str.Substring(p + 2);
                                else
                                    str = str.Substring(p + 2);

                                // 0x1b 0x45 - podwójna wysokość na dwie linijki początek
                                // 0x1b 0x42 - podwójna wysokość na dwie linijki koniec
                                // 0x1b 0x57 - podwójna szerokość na dwie linijki początek
                                // 0x1b 0x48 - bold start
                                // 0x1b 0x34 - italic start
                                // 0x1b 0x5f - underline start
                                // 0x1b 0x4e - strikethrough
                                switch (c)
                                {
                                    // Codes not listed here are removed without a tag. 'B' and 'E'
                                    // both give the gray double-size style.
                                    case 'B':
                                        str = "<font style=\"font-size:200%; color:dimgray\">" + str + "</font>";
                                        break;
                                    case 'E':
                                        str = "<font style=\"font-size:200%; color:dimgray\">" + str + "</font>";
                                        break;
                                    case 'W':
                                        str = "<font style=\"font-size:200%\">" + str + "</font>";
                                        break;
                                    case 'H':
                                        str = "<b>" + str + "</b>";
                                        break;
                                    case '4':
                                        str = "<i>" + str + "</i>";
                                        break;
                                    case '_':
                                        str = "<u>" + str + "</u>";
                                        break;
                                    case 'N':
                                        str = "<del>" + str + "</del>";
                                        break;
                                }
                            }
                            s1.Append(str + "\n");
                            break;
                        // Any other tag stops the conversion. The HTML and INI built so far are
                        // closed and written, then the exception reports the tag and fs.Position -
                        // 1, the hex offset of the tag byte.
                        default:
                            if (!first_doc)
                                s1.Append("</pre>\n");
                            s1.Append("</body></html>\n");
                            File.WriteAllText(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk.html", s1.ToString());
                            File.WriteAllText(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk.ini", s2.ToString());
                            throw new Exception("Nieznane pole kopii elektronicznej: '" + Convert.ToChar(bufor[0]).ToString() + "'! Pozycja w pliku: 0x" + (fs.Position - 1).ToString("X4"));
                    }
                }
                // The open <pre> is closed only if a document was started. An empty Akt.wydruk
                // gives an HTML page with an empty body and an empty INI.
                fs.Close();
                if (!first_doc)
                    s1.Append("</pre>\n");
                s1.Append("</body></html>\n");
                File.WriteAllText(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk.html", s1.ToString());
                File.WriteAllText(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk.ini", s2.ToString());
            }
            catch (Exception x)
            {
                // A conversion error replaces any transfer result, including an earlier error
                // code.
                ret = "-3 " + x.Message;
            }

            NazwaPlikuHtml = appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk.html";
            NazwaPlikuIni = appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + "Akt" + Path.DirectorySeparatorChar + "Akt.wydruk.ini";

            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "KONIEC");

            return ret;
        }
        /// <summary>
        /// Fetches daily report files from the EJ0 area and converts each new or grown one. It
        /// returns "0 OK", an error text or "-3 " plus a conversion message. It finds a report
        /// folder in the EJ0 listing, lists that folder's subfolders, lists the .DAY files in each,
        /// then walks those files from the last listed back to the first. The output lists are
        /// appended to and never cleared, and KONIEC ends PlikWyj.
        /// </summary>
        override public string PobierzRap(DrukarkaFiskalna d, int IleDni, ref string Serial, ref List<string> NazwaPlikuHtml, ref List<string> NazwaPlikuIni, string PlikWyj)
        {
            // Pobranie danych

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
            string appRoot = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            // Unlike in PobierzAkt, no Akt folder is made here. Each report subfolder name becomes
            // a folder under EJ/Serial.
            Serial = d.CzytajSerial();

            if (!Directory.Exists(appRoot + Path.DirectorySeparatorChar + "EJ"))
                Directory.CreateDirectory(appRoot + Path.DirectorySeparatorChar + "EJ");

            // Podkatalogi?

            if (!Directory.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial))
                Directory.CreateDirectory(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial);

            // A failed EJ_Start returns at once, without CC_Bye or EJ_Stop.
            String ret = d.EJ_Start();
            if (ret != "0 OK")
                return ret;

            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...");

            // Na poczatek odczytaj dlg_out
            Ramka((Byte)FSP_Command.CC_GetDir, "EJ0", 0);
            // The first EJ0 listing is read once, with no paging.
            ret = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
            if (ret == "0 OK")
            {
                // Przygotuj do dalszej wspolprcacy
                Klucz[0] = bufor_out[2];
                Klucz[1] = bufor_out[3];

                // Szukaj katalogu

                int ptr = 12;
                // ptr walks the entries from byte 12, just after the reply header. NazwaPliku
                // receives the path of the chosen report folder.
                string NazwaPliku = "";
                string fn = "";
                uint Dlugosc = 0;
                uint pos = 0;
                Byte type = 0;
                // EXIT marks an End entry. EXIT2 marks a Skip entry, which in the paged loops
                // below means another request is sent for more entries.
                bool EXIT = false, EXIT2 = false;
                do
                {
                    // Entry layout: 4 bytes that are not read, a 4-byte big-endian length at +4,
                    // the type at +8 and a zero-terminated name at +9.
                    Dlugosc = (((uint)bufor_out[ptr + 4]) << 24) + (((uint)bufor_out[ptr + 5]) << 16) + (((uint)bufor_out[ptr + 6]) << 8) + ((uint)bufor_out[ptr + 7]);
                    type = bufor_out[ptr + 8];
                    StringBuilder s = new StringBuilder();
                    ptr += 9;

                    for (; ptr < bufor_out.Length && bufor_out[ptr] != 0; ptr++)
                        s.Append(Convert.ToChar(bufor_out[ptr]));
                    ptr++;
                    // After the name's zero, ptr is rounded up to a multiple of 4. An entry at 12
                    // named "ABC" has its zero at 24, so ptr becomes 25 and then 28, where the
                    // next entry starts.
                    if ((ptr % 4) > 0)
                        ptr += 4 - (ptr % 4);

                    fn = s.ToString();

                    if (type == (byte)RDTYPE.Skip)
                        EXIT2 = true;
                    if (type == (byte)RDTYPE.End)
                        EXIT = true;

                    // Each Dir entry whose name lacks "SYSTEM" overwrites NazwaPliku, so the last
                    // such folder in the reply is the one used.
                    if (type == (byte)RDTYPE.Dir && fn.IndexOf("SYSTEM") < 0)
                    {
                        NazwaPliku = "EJ0" + "/" + fn;
                    }
                }
                while (ptr < dlg_out && !EXIT2 && !EXIT);

                // Znaleziono katalog - lecimy dalej

                if (NazwaPliku != "")
                {
                    // Wczytaj listę katalogów

                    List<string> LP = new List<string>();

                    // pos is the Pozycja of the next listing request. It grows by each reply's
                    // full length dlg_out, header included, for as long as replies end with a Skip
                    // entry.
                    pos = 0;
                    do
                    {
                        Ramka((Byte)FSP_Command.CC_GetDir, NazwaPliku, pos);
                        ret = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);

                        if (ret == "0 OK")
                        {
                            // Przygotuj do dalszej wspolprcacy
                            Klucz[0] = bufor_out[2];
                            Klucz[1] = bufor_out[3];

                            // Szukaj katalogu

                            ptr = 12;
                            EXIT = false;
                            EXIT2 = false;
                            do
                            {
                                Dlugosc = (((uint)bufor_out[ptr + 4]) << 24) + (((uint)bufor_out[ptr + 5]) << 16) + (((uint)bufor_out[ptr + 6]) << 8) + ((uint)bufor_out[ptr + 7]);
                                type = bufor_out[ptr + 8];
                                StringBuilder s = new StringBuilder();
                                ptr += 9;

                                // Here the name scan is bounded by dlg_out, the valid length of
                                // the reply.
                                for (; ptr < dlg_out && bufor_out[ptr] != 0; ptr++)
                                    s.Append(Convert.ToChar(bufor_out[ptr]));
                                ptr++;
                                if ((ptr % 4) > 0)
                                    ptr += 4 - (ptr % 4);

                                fn = s.ToString();
                                if (type == (byte)RDTYPE.Skip)
                                    EXIT2 = true;
                                if (type == (byte)RDTYPE.End)
                                    EXIT = true;

                                // Subfolder names must pass NazwaPoprawna because they become
                                // local folder names under EJ/Serial.
                                if (type == (byte)RDTYPE.Dir && NazwaPoprawna(fn))
                                {
                                    LP.Add(fn);
                                }
                            }
                            while (ptr < dlg_out && !EXIT2 && !EXIT);

                            pos += (uint)dlg_out;
                        }
                    }
                    while (EXIT2 && ret == "0 OK");

                    // Mamy już listę katalogów raportu - sprawdź czy czegoś nie pobrać?

                    if (LP.Count > 0)
                    {
                        // DP collects every matching .DAY file from all subfolders in listing
                        // order, together with the length reported for it.
                        List<DanePliku> DP = new List<DanePliku>();

                        // Przygotuj listę plików

                        for (int i = 0; i < LP.Count; i++)
                        {
                            if (PlikWyj != "")
                                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...\nOdczyt listy plików: " + (i + 1).ToString() + " / " + LP.Count.ToString());
                            pos = 0;
                            do
                            {
                                Ramka((Byte)FSP_Command.CC_GetDir, NazwaPliku + "/" + LP[i], pos);
                                ret = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);

                                if (ret == "0 OK")
                                {
                                    // Przygotuj do dalszej wspolprcacy
                                    Klucz[0] = bufor_out[2];
                                    Klucz[1] = bufor_out[3];

                                    // Szukaj katalogu

                                    ptr = 12;
                                    EXIT = false;
                                    EXIT2 = false;
                                    do
                                    {
                                        Dlugosc = (((uint)bufor_out[ptr + 4]) << 24) + (((uint)bufor_out[ptr + 5]) << 16) + (((uint)bufor_out[ptr + 6]) << 8) + ((uint)bufor_out[ptr + 7]);
                                        type = bufor_out[ptr + 8];
                                        StringBuilder s = new StringBuilder();
                                        ptr += 9;

                                        for (; ptr < dlg_out && bufor_out[ptr] != 0; ptr++)
                                            s.Append(Convert.ToChar(bufor_out[ptr]));
                                        ptr++;
                                        if ((ptr % 4) > 0)
                                            ptr += 4 - (ptr % 4);

                                        fn = s.ToString();
                                        if (type == (byte)RDTYPE.Skip)
                                            EXIT2 = true;
                                        if (type == (byte)RDTYPE.End)
                                            EXIT = true;

                                        // ".DAY" must appear after the first character, in any
                                        // letter case and anywhere in the name. "x.day" and
                                        // "A.DAY.OLD" pass, but ".DAY" alone does not.
                                        if (type == (byte)RDTYPE.File && fn.ToUpper().IndexOf(".DAY") > 0 && NazwaPoprawna(fn))
                                            DP.Add(new DanePliku(LP[i], fn, Dlugosc));
                                    }
                                    while (ptr < dlg_out && !EXIT2 && !EXIT);

                                    pos += (uint)dlg_out;
                                }
                            }
                            while (EXIT2 && ret == "0 OK");
                        }

                        // Sprawdź pliki - pobierz to co jest do pobrania

                        if (DP.Count > 0)
                        {
                            // Files are visited from the last listed back to the first. exit_flag
                            // can end the walk early only when IleDni is positive.
                            bool exit_flag = false;
                            for (int i = DP.Count - 1; i >= 0 && !exit_flag; i--)
                            {
                                // The displayed counter counts up: with 5 files, i = 4 shows 1 /
                                // 5.
                                if (PlikWyj != "")
                                    File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...\nSprawdzanie plików: " + (DP.Count - i).ToString() + " / " + DP.Count.ToString());
                                // Podkatalogi?

                                if (!Directory.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog))
                                    Directory.CreateDirectory(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog);

                                // Czy nalezy odczytac przyrost?
                                fn = "";
                                uint PozStart = 0;
                                uint PozKoniec = 0;
                                bool Aktualizuj = false;

                                // A missing local file downloads all DP[i].Dlugosc bytes, and a
                                // shorter one resumes from its length. An equal or longer file
                                // fetches nothing and leads to the else branch further down.
                                if (!File.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa))
                                {
                                    Aktualizuj = true;
                                    fn = NazwaPliku + "/" + DP[i].Katalog + "/" + DP[i].Nazwa;
                                    PozStart = 0;
                                    PozKoniec = DP[i].Dlugosc;
                                }
                                else
                                {
                                    // Dane do zgrania należy określić na podstawie posiadanego pliku

                                    FileInfo fi = new FileInfo(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa);
                                    if (fi.Length < DP[i].Dlugosc)
                                    {
                                        Aktualizuj = true;
                                        fn = NazwaPliku + "/" + DP[i].Katalog + "/" + DP[i].Nazwa;
                                        PozStart = (uint)fi.Length;
                                        PozKoniec = DP[i].Dlugosc;
                                    }
                                }

                                if (Aktualizuj)
                                {
                                    // Odczytaj żądane dane

                                    byte[] bufor = new byte[16384];
                                    int dlg = 0;

                                    uint BytesDone = PozStart;

                                    do
                                    {
                                        if (PlikWyj != "" && PozKoniec > 0)
                                        {
                                            // The percentage is relative to where this file's
                                            // download began, as in PobierzAkt.
                                            long LocPerc = 100 * (PozStart - BytesDone) / (PozKoniec - BytesDone);
                                            if (PlikWyj != "")
                                                File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...\nSprawdzanie plików: " + (DP.Count - i).ToString() + " / " + DP.Count.ToString() + "\nRaport " + DP[i].Nazwa + ": " + LocPerc.ToString() + "%");
                                        }

                                        Ramka((Byte)FSP_Command.CC_GetFile, fn, PozStart);
                                        // Replies go into the local bufor, so bufor_out is not
                                        // touched during file downloads.
                                        ret = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg, ref bufor);
                                        if (dlg > 0)
                                        {
                                            Klucz[0] = bufor[2];
                                            Klucz[1] = bufor[3];
                                        }
                                        if (dlg > 12)
                                        {
                                            // Only the data after the 12-byte header is appended.
                                            // The listed length alone decides whether a file is
                                            // resumed.
                                            ZapiszDoPliku(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa, bufor, 12, dlg - 12);
                                            PozStart += (uint)(dlg - 12);
                                        }
                                    } while (PozStart < PozKoniec && dlg > 12 && ret == "0 OK");

                                    if (PlikWyj != "")
                                        File.WriteAllText(PlikWyj, "Odczyt kopii elektronicznej drukarki...\nSprawdzanie plików: " + (DP.Count - i).ToString() + " / " + DP.Count.ToString() + "\nRaport " + DP[i].Nazwa + ": " + 100.ToString() + "%");

                                    // Konwersja do html i ini?

                                    DateTime FirstDT = DateTime.Now;

                                    // FirstDT starts at the current time and is lowered to the
                                    // earliest 'D' date in the file. A file with no 'D' record
                                    // leaves it at the current time, so it cannot trigger the
                                    // IleDni stop.
                                    try
                                    {
                                        // The whole report file is converted again on each update,
                                        // not only the new bytes, and the .html and .ini files are
                                        // replaced.
                                        bufor = new byte[16384];
                                        bool first_doc = true;
                                        StringBuilder s1 = new StringBuilder();
                                        StringBuilder s2 = new StringBuilder();
                                        s1.Append("<html><body bgcolor='#DDDDDD'>\n");

                                        FileStream fs = new FileStream(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa, FileMode.Open, FileAccess.Read);
                                        // This reader has no 'i', 'l' or 'b' cases, so such a
                                        // record reaches the default branch here.
                                        while (fs.Position < fs.Length)
                                        {
                                            fs.Read(bufor, 0, 1);
                                            switch (bufor[0])
                                            {
                                                case (byte)'D':
                                                    fs.Read(bufor, 1, 9);
                                                    byte doctype = bufor[1];
                                                    uint lp = (((uint)bufor[2]) << 24) + (((uint)bufor[3]) << 16) + (((uint)bufor[4]) << 8) + bufor[5];
                                                    uint nr = (((uint)bufor[6]) << 24) + (((uint)bufor[7]) << 16) + (((uint)bufor[8]) << 8) + bufor[9];
                                                    if (first_doc)
                                                        first_doc = false;
                                                    else
                                                        s1.Append("</pre>\n<br>\n");

                                                    DateTime dt = (new DateTime(2000, 1, 1)).Add(TimeSpan.FromSeconds(lp));
                                                    if(dt < FirstDT)
                                                        FirstDT = dt;

                                                    // The INI fields are the same as in PobierzAkt, with
                                                    // poz_html as the UTF-8 byte offset of this
                                                    // document's <pre> tag.
                                                    s2.Append("wydruk=" + nr.ToString() + "\ndata=" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "\nid_html=wydruk" + nr.ToString() + "\npoz_html=" + Encoding.UTF8.GetByteCount(s1.ToString()).ToString() + "\n");
                                                    s1.Append("<pre style='display:inline-block; background-color:#FFFFFF' id='wydruk" + nr.ToString() + "'>\n");
                                                    switch (doctype)
                                                    {
                                                        case 0:
                                                            s2.Append("typ=NIEFISKALNY\n");
                                                            break;
                                                        case 1:
                                                            s2.Append("typ=PARAGON\n");
                                                            break;
                                                        case 2:
                                                            s2.Append("typ=FAKTURA\n");
                                                            break;
                                                        case 3:
                                                            s2.Append("typ=RAPORT DOBOWY\n");
                                                            break;
                                                    }
                                                    break;
                                                case (byte)'E':
                                                    fs.Read(bufor, 1, 1024);
                                                    break;
                                                case (byte)'A':
                                                    fs.Read(bufor, 1, 2);
                                                    int dlg0 = bufor[2];
                                                    fs.Read(bufor, 3, dlg0);
                                                    break;
                                                case (byte)'B':
                                                    fs.Read(bufor, 1, 4);
                                                    s2.Append("anulowany=0\n");
                                                    break;
                                                case (byte)'C':
                                                    fs.Read(bufor, 1, 4);
                                                    s2.Append("anulowany=1\n");
                                                    break;
                                                case (byte)'F':
                                                    fs.Read(bufor, 1, 14);
                                                    break;
                                                case (byte)'G':
                                                    fs.Read(bufor, 1, 7);
                                                    break;
                                                case (byte)'H':
                                                    fs.Read(bufor, 1, 4);
                                                    uint nrp = (((uint)bufor[1]) << 24) + (((uint)bufor[2]) << 16) + (((uint)bufor[3]) << 8) + bufor[4];
                                                    s2.Append("nr_parag=" + nrp.ToString() + "\n");
                                                    break;
                                                case (byte)'\n':
                                                    fs.Read(bufor, 1, 1);
                                                    int dlgn = (int)bufor[1];
                                                    fs.Read(bufor, 2, dlgn);
                                                    String str = Encoding.GetEncoding(1250).GetString(bufor, 2, dlgn);
                                                    while (str.IndexOf((char)0x1b) >= 0)
                                                    {
                                                        int p = str.IndexOf((char)0x1b);
                                                        char c = str[p + 1];
                                                        if (p > 0)
                                                            str = str.Substring(0, p) + str.Substring(p + 2);
                                                        else
                                                            str = str.Substring(p + 2);

                                                        // 0x1b 0x45 - podwójna wysokość na dwie linijki początek
                                                        // 0x1b 0x42 - podwójna wysokość na dwie linijki koniec
                                                        // 0x1b 0x57 - podwójna szerokość na dwie linijki początek
                                                        // 0x1b 0x48 - bold start
                                                        // 0x1b 0x34 - italic start
                                                        // 0x1b 0x5f - underline start
                                                        // 0x1b 0x4e - strikethrough
                                                        switch (c)
                                                        {
                                                            case 'B':
                                                                str = "<font style=\"font-size:200%; color:dimgray\">" + str + "</font>";
                                                                break;
                                                            case 'E':
                                                                str = "<font style=\"font-size:200%; color:dimgray\">" + str + "</font>";
                                                                break;
                                                            case 'W':
                                                                str = "<font style=\"font-size:200%\">" + str + "</font>";
                                                                break;
                                                            case 'H':
                                                                str = "<b>" + str + "</b>";
                                                                break;
                                                            case '4':
                                                                str = "<i>" + str + "</i>";
                                                                break;
                                                            case '_':
                                                                str = "<u>" + str + "</u>";
                                                                break;
                                                            case 'N':
                                                                str = "<del>" + str + "</del>";
                                                                break;
                                                        }
                                                    }
                                                    s1.Append(str + "\n");
                                                    break;
                                                default:
                                                    // Nothing is written before throwing, so the .html
                                                    // and .ini keep their previous content. The reported
                                                    // offset is fs.Position, one past the tag byte.
                                                    throw new Exception("Nieznane pole kopii elektronicznej: '" + Convert.ToChar(bufor[0]).ToString() + "'! Pozycja w pliku: 0x" + fs.Position.ToString("X4"));
                                            }
                                        }
                                        fs.Close();
                                        if (!first_doc)
                                            s1.Append("</pre>\n");
                                        s1.Append("</body></html>\n");
                                        File.WriteAllText(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa + ".html", s1.ToString());
                                        File.WriteAllText(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa + ".ini", s2.ToString());
                                    }
                                    catch (Exception x)
                                    {
                                        // The error is recorded and the walk continues with the
                                        // next file. A later download or conversion result
                                        // replaces ret.
                                        ret = "-3 " + x.Message;
                                    }

                                    // Paths are added for every file fetched in this run, even if
                                    // its conversion failed.
                                    NazwaPlikuHtml.Add(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa + ".html");
                                    NazwaPlikuIni.Add(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa + ".ini");

                                    // Jesli podano liczbę dni najstarszego raportu to przerwij
                                    if (IleDni > 0)
                                    {
                                        // TimeSpan.Days counts whole days. With IleDni 7, a file
                                        // whose earliest document is 10 days old stops the walk
                                        // after this file, while 7 days and some hours does not.
                                        if ((DateTime.Now - FirstDT).Days > IleDni)
                                            exit_flag = true;
                                    }
                                }
                                else
                                {
                                    // Czy jest plik ini z zapisanymi danymi? jeśli nie to dodajemy do listy

                                    if (!File.Exists(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa + ".ini.zapisane"))
                                    {
                                        // A file that is already complete locally is listed again
                                        // only while no file with ".ini.zapisane" appended to its
                                        // name sits beside it.
                                        NazwaPlikuHtml.Add(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa + ".html");
                                        NazwaPlikuIni.Add(appRoot + Path.DirectorySeparatorChar + "EJ" + Path.DirectorySeparatorChar + Serial + Path.DirectorySeparatorChar + DP[i].Katalog + Path.DirectorySeparatorChar + DP[i].Nazwa + ".ini");
                                    }

                                    // With IleDni positive, the walk stops at the first file that
                                    // needed no download, whether or not it was listed.
                                    if (IleDni > 0)
                                        exit_flag = true;
                                }
                            }
                        }
                    }
                }
            }

            // EJ stop

            Ramka((Byte)FSP_Command.CC_Bye, "", 0);
            // As in PobierzAkt, the result of CC_Bye replaces ret only when ret is "0 OK".
            string retBye = d.EJ_Przekaz(dlg_in, bufor_in, ref dlg_out, ref bufor_out);
            if (ret == "0 OK") ret = retBye;
            d.EJ_Stop();
            if (PlikWyj != "")
                File.WriteAllText(PlikWyj, "KONIEC");

            return ret;
        }
        /// <summary>
        /// Appends dlg bytes of dane from offset to Plik, creating the file if needed, by opening
        /// with OpenOrCreate and seeking to the end. The bytes go straight to BaseStream, so no
        /// text encoding is applied. Any exception is caught and dropped, so callers cannot tell a
        /// failed write from a good one.
        /// </summary>
        public static void ZapiszDoPliku(string Plik, byte[] dane, int offset, int dlg)
        {
            try
            {
                System.IO.StreamWriter fs;

                fs = new System.IO.StreamWriter(new System.IO.FileStream(Plik, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write));
                fs.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                fs.BaseStream.Write(dane,offset,dlg);
                fs.Flush();
                fs.Close();
            }
            catch { ; }
        }
        /// <summary>
        /// Writes dlg bytes of dane from offset at the start of Plik. OpenOrCreate does not
        /// truncate, so a file that was longer keeps its old tail after the new bytes. Exceptions
        /// are dropped as in ZapiszDoPliku.
        /// </summary>
        public static void NadpiszPlik(string Plik, byte[] dane, int offset, int dlg)
        {
            try
            {
                System.IO.StreamWriter fs;

                fs = new System.IO.StreamWriter(new System.IO.FileStream(Plik, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write));
                fs.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                fs.BaseStream.Write(dane, offset, dlg);
                fs.Flush();
                fs.Close();
            }
            catch { ; }
        }

        /// <summary>
        /// Accepts a listing name only if it can stand as a single local path segment. It must not
        /// be empty or "." or "..", and must contain no characters invalid in file names and no
        /// slash of either kind. "R01" passes, while ".." and "A/B" fail.
        /// </summary>
        private static bool NazwaPoprawna(string n)
        {
            return n.Length > 0 && n != "." && n != ".."
                && n.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && n.IndexOf('/') < 0 && n.IndexOf('\\') < 0;
        }

        /// <summary>
        /// One .DAY file found in a listing: the subfolder it was found in, its name, and the
        /// length the printer reported. That length is the target size for its download.
        /// </summary>
        private class DanePliku
        {
            public string Katalog;
            public string Nazwa;
            public uint Dlugosc;

            public DanePliku(string _k, string _n, uint _d)
            {
                Katalog = _k;
                Nazwa = _n;
                Dlugosc = _d;
            }
        }

    }
}
