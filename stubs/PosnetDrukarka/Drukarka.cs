// Stand-in for a POSNET fiscal printer (a device, not rebuilt). It answers the POSNET frames
// of ../shared/POSNET.md on 127.0.0.1 as a printer does, keeps the printer's state (rates,
// header, open transaction, receipt numbers, totals, daily reports, reductions) and writes
// each printed document to Wydruk and to Dziennik. It never decides a job's result for ElroLor.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PosnetDrukarka
{
    /// <summary>One printed document, as it is kept in the printer's journal.</summary>
    public class Dokument
    {
        public int Typ;             // 0 niefiskalny, 1 paragon, 2 faktura, 3 raport dobowy
        public DateTime Czas = DateTime.Now;
        public int Numer;
        public int NrParagonu;      // > 0 tylko dla paragonu
        public bool Anulowany;
        public List<string> Linie = new List<string>();
    }

    class Transakcja
    {
        public string Typ;          // paragon, faktura, bilet, opakowania
        public long[] Wartosci = new long[7];
        public long Opakowania, Platnosci;
        public bool Stopka;         // po trend z fe=0: czeka na linie stopki i trftrend
        public List<string> Ustawienia = new List<string>();  // ftrcfg: linie stopki
        public Dokument Dok = new Dokument { Typ = 1 };
        public long Suma { get { return Wartosci.Sum(); } }
    }

    public class Drukarka
    {
        static readonly Encoding CP1250 = Rejestruj();
        static Encoding Rejestruj() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1250); }

        public int Port;
        public TextWriter Wydruk = TextWriter.Null;
        /// <summary>
        /// All printer state, including the header, counters and totals, lives in these fields and
        /// is lost when the process ends, whereas a fiscal printer keeps it in its own memory.
        /// </summary>
        public string[] Stawki = { "23,00", "8,00", "5,00", "0,00", "100,00", "101,00", "101,00" };
        public string Naglowek = "ELROLOR TEST SP. Z O.O.\nul. Testowa 1\n00-001 Warszawa";
        public string Pr = "0", Ds = "0", Pe = "0", Szerokosc = "0";
        public string Unikatowy = "ABC12345678", NIP = "5260250274";
        public int NrParagonu, NrFaktury, NrRaportu, LiczbaParagonow, LiczbaAnulowanych;
        public long[] Totale = new long[7];
        public long Anulowane;
        public List<Dokument> Dziennik = new List<Dokument>();
        public List<string> Polecenia = new List<string>();
        public Dictionary<string, string[]> Ulgi = new Dictionary<string, string[]>(), GrupyUlg = new Dictionary<string, string[]>();
        public List<byte> Aktualny = new List<byte>();     // EJ1: journal since the last daily report
        public List<string[]> PlikiDnia = new List<string[]>();  // EJ0: { month folder, file name }
        public Dictionary<string, byte[]> Pliki = new Dictionary<string, byte[]>();
        /// <summary>
        /// Odpowiedz checks this table before Wykonaj, so a listed command changes no printer
        /// state; a real printer has no such table.
        /// </summary>
        public Dictionary<string, int> Awarie = new Dictionary<string, int>();  // command -> error code it answers (error-path tests)
        int NrWydruku, Klucz = 1;
        Queue<string> kawalki = new Queue<string>();

        Transakcja tr;
        Dokument formatka;
        Dictionary<string, string> ostatniRaport;
        readonly object lok = new object();
        TcpListener serwer;

        public void Start(int port)
        {
            serwer = new TcpListener(IPAddress.Loopback, port);
            serwer.Start();
            Port = ((IPEndPoint)serwer.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient k;
                    try { k = serwer.AcceptTcpClient(); } catch { return; }
                    new Thread(() => Obsluz(k.GetStream(), k)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { serwer.Stop(); }

        /// <summary>Serves one connection (or a serial stream): one reply per request frame.</summary>
        public void Obsluz(Stream s, IDisposable zamknij = null)
        {
            List<byte> ramka = new List<byte>();
            try
            {
                int b;
                while ((b = s.ReadByte()) >= 0)
                {
                    if (b == 0x02) ramka.Clear();
                    ramka.Add((byte)b);
                    if (b != 0x03 || ramka[0] != 0x02) continue;
                    byte[] odp = Odpowiedz(ramka.ToArray());
                    s.Write(odp, 0, odp.Length);
                    s.Flush();
                    ramka.Clear();
                }
            }
            catch (IOException) { }
            finally { if (zamknij != null) zamknij.Dispose(); }
        }

        public static string Crc(byte[] dane, int od, int dlg)
        {
            int crc = 0;
            for (int i = od; i < od + dlg; i++)
            {
                crc ^= dane[i] << 8;
                for (int j = 0; j < 8; j++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return crc.ToString("X4");
        }

        /// <summary>Parses a request frame and builds the reply frame.</summary>
        public byte[] Odpowiedz(byte[] ramka)
        {
            string polecenie = "";
            List<KeyValuePair<string, string>> pola = new List<KeyValuePair<string, string>>();
            List<KeyValuePair<string, string>> wynik = new List<KeyValuePair<string, string>>();
            int blad;
            int hash = ramka.Length - 6;
            if (hash < 1 || ramka[hash] != (byte)'#')
                blad = 15;
            else if (Crc(ramka, 1, hash - 1) != Encoding.ASCII.GetString(ramka, hash + 1, 4))
                blad = 5;
            else
            {
                string[] czesci = CP1250.GetString(ramka, 1, hash - 1).Split('\t');
                polecenie = czesci[0];
                for (int i = 1; i < czesci.Length; i++)
                {
                    if (czesci[i].Length < 2 || czesci[i][0] == '@') continue;
                    pola.Add(new KeyValuePair<string, string>(czesci[i].Substring(0, 2), czesci[i].Substring(2)));
                }
                lock (lok)
                {
                    Polecenia.Add(polecenie + string.Concat(pola.Select(p => " " + p.Key + "=" + p.Value)));
                    try { if (!Awarie.TryGetValue(polecenie, out blad)) blad = Wykonaj(polecenie, pola, wynik); }
                    catch (FormatException) { blad = 3; }
                }
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(polecenie).Append('\t');
            foreach (var p in wynik) sb.Append(p.Key).Append(p.Value).Append('\t');
            if (blad != 0) sb.Append('?').Append(blad).Append('\t');
            byte[] tresc = CP1250.GetBytes(sb.ToString());
            List<byte> odp = new List<byte> { 0x02 };
            odp.AddRange(tresc);
            odp.Add((byte)'#');
            odp.AddRange(Encoding.ASCII.GetBytes(Crc(tresc, 0, tresc.Length)));
            odp.Add(0x03);
            return odp.ToArray();
        }

        static string Kwota(long grosze)
        {
            return (grosze < 0 ? "-" : "") + (Math.Abs(grosze) / 100) + "," + (Math.Abs(grosze) % 100).ToString("00");
        }

        static byte[] BE(uint v) { return new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v }; }

        void Drukuj(Dokument d)
        {
            Dziennik.Add(d);
            Aktualny.Add((byte)'D'); Aktualny.Add((byte)d.Typ);
            Aktualny.AddRange(BE((uint)(d.Czas - new DateTime(2000, 1, 1)).TotalSeconds));
            Aktualny.AddRange(BE((uint)++NrWydruku));
            foreach (string l in d.Linie)
            {
                byte[] b = CP1250.GetBytes(l);
                Aktualny.Add(0x0A); Aktualny.Add((byte)Math.Min(b.Length, 255));
                Aktualny.AddRange(b.Take(255));
            }
            if (d.NrParagonu > 0) { Aktualny.Add((byte)'H'); Aktualny.AddRange(BE((uint)d.NrParagonu)); }
            if (d.Typ == 1) { Aktualny.Add((byte)(d.Anulowany ? 'C' : 'B')); Aktualny.AddRange(BE(0)); }
            Wydruk.WriteLine("----------------------------------------");
            foreach (string l in d.Linie) Wydruk.WriteLine(l);
            Wydruk.WriteLine("----------------------------------------");
            Wydruk.Flush();
        }

        Dokument Nowy(int typ, string tytul)
        {
            Dokument d = new Dokument { Typ = typ };
            d.Linie.AddRange(Naglowek.Split('\n'));
            d.Linie.Add(d.Czas.ToString("yyyy-MM-dd HH:mm"));
            d.Linie.Add(tytul);
            return d;
        }

        int Wykonaj(string cmd, List<KeyValuePair<string, string>> pola, List<KeyValuePair<string, string>> w)
        {
            Func<string, string> P = n => pola.Where(p => p.Key == n).Select(p => p.Value).FirstOrDefault();
            Func<string, long> L = n => long.Parse(P(n) ?? "0", CultureInfo.InvariantCulture);
            Action<string, object> O = (n, v) => w.Add(new KeyValuePair<string, string>(n, Convert.ToString(v, CultureInfo.InvariantCulture)));
            bool zeroweTotale = Totale.All(t => t == 0) && Anulowane == 0 && LiczbaParagonow == 0 && LiczbaAnulowanych == 0;

            switch (cmd)
            {
                case "!sprn": O("pr", Pr); return 0;
                case "!sdev": O("ds", Ds); O("pe", Pe); return 0;
                // These commands change nothing here, so no drawer is opened and no paper is fed,
                // which a printer does for opendrwr and papfeed.
                case "login": case "opendrwr": case "papfeed": case "cuttercfgset": case "formcmd":
                    return 0;
                case "ticketstart": case "ticketend": case "trfvbuyer": case "trfvnumber": case "ftrcfg":
                    if (cmd == "ftrcfg" && tr == null) return 0;
                    if (tr == null || tr.Stopka) return 2005;
                    if (cmd == "trfvbuyer") tr.Dok.Linie.AddRange(new[] { "Nabywca: " + P("na"), "NIP: " + P("ni"), P("ad") });
                    if (cmd == "trfvnumber") tr.Dok.Linie.Add("Faktura nr " + P("nb"));
                    if (cmd == "ftrcfg")
                    {
                        tr.Ustawienia.Add("Kasa " + P("cn") + "  Kasjer " + P("cc"));
                        if (P("bc") != null) tr.Ustawienia.Add("[kod " + P("bc") + "]");
                        if (P("sn") != null) tr.Ustawienia.Add("Nr dok. " + P("sn"));
                    }
                    return 0;
                case "scnt": O("bn", NrParagonu); O("fn", NrFaktury); O("nu", Unikatowy); return 0;
                case "vatget":
                    for (int i = 0; i < 7; i++) O("v" + (char)('a' + i), Stawki[i]);
                    return 0;
                case "stot":
                    Sumy(O, Totale, Anulowane, LiczbaParagonow, LiczbaAnulowanych);
                    return 0;
                case "fmrecrd":
                    if (ostatniRaport == null) return 384;
                    foreach (var p in ostatniRaport) O(p.Key, p.Value);
                    return 0;
                // Always reports the same model name and version, whereas a device reports its
                // own.
                case "sid": O("nm", "POSNET THERMAL HD"); O("vr", "3.01"); return 0;
                // Returns a fixed fiscalisation date and the NIP field, instead of reading them
                // from fiscal memory.
                case "fmrecfisc": O("da", "2020-01-02"); O("ni", NIP); return 0;
                // The factory number is built from Unikatowy, whereas a printer has a factory
                // number separate from its unique number.
                case "factorynumberget": O("fc", "FAB" + Unikatowy); return 0;
                case "prnwidthget": O("wd", Szerokosc); return 0;
                case "scomm": O("tz", zeroweTotale ? "T" : "N"); return 0;
                case "hdrget": O("tx", Naglowek); return 0;
                case "hdrset":
                    if (!zeroweTotale) return 2035;
                    if (string.IsNullOrWhiteSpace(P("tx"))) return 2;
                    Naglowek = P("tx").TrimEnd();
                    O("tx", Naglowek);
                    return 0;

                case "trinit": case "trpackinit": case "trfvinit": case "trticketinit":
                    if (tr != null || formatka != null) return 2038;
                    tr = new Transakcja { Typ = cmd == "trinit" ? "paragon" : cmd == "trpackinit" ? "opakowania" : cmd == "trfvinit" ? "faktura" : "bilet" };
                    tr.Dok.Linie.AddRange(Naglowek.Split('\n'));
                    tr.Dok.Linie.Add(tr.Dok.Czas.ToString("yyyy-MM-dd HH:mm"));
                    tr.Dok.Linie.Add(tr.Typ == "faktura" ? "FAKTURA VAT" : tr.Typ == "opakowania" ? "ROZLICZENIE OPAKOWAŃ" : "PARAGON FISKALNY");
                    if (tr.Typ == "faktura") tr.Dok.Typ = 2;
                    return 0;
                case "trline": case "ticketline":
                    {
                        if (tr == null || tr.Stopka || tr.Typ == "opakowania") return 2005;
                        int vt;
                        if (!int.TryParse(P("vt"), out vt) || vt < 0 || vt > 6 || Stawki[vt] == "101,00") return 2000;
                        long pr = L("pr");
                        decimal il = decimal.Parse(P("il") ?? "1", CultureInfo.InvariantCulture);
                        if (pr <= 0) return 2006;
                        if (il <= 0) return 2007;
                        long wartosc = (long)Math.Round(pr * il, MidpointRounding.AwayFromZero);
                        long rw = L("rw");
                        long po = P("rd") == "N" ? wartosc + rw : wartosc - rw;
                        if (po <= 0) return 1985;
                        tr.Wartosci[vt] += po;
                        tr.Dok.Linie.Add(P("na") + "  " + P("il") + " x " + Kwota(pr) + " = " + Kwota(wartosc) + " " + (char)('A' + vt));
                        if (rw != 0) tr.Dok.Linie.Add((P("rd") == "N" ? "  narzut " : "  rabat -") + Kwota(rw) + " = " + Kwota(po));
                        if (!string.IsNullOrEmpty(P("op"))) tr.Dok.Linie.Add("  " + P("op"));
                        return 0;
                    }
                case "trpack": case "trpackprnend":
                    {
                        if (tr == null || (cmd == "trpack") == tr.Stopka) return 2005;
                        long wartosc = (long)Math.Round(L("pr") * decimal.Parse(P("il") ?? "1", CultureInfo.InvariantCulture), MidpointRounding.AwayFromZero);
                        if (cmd == "trpack") tr.Opakowania += P("ne") == "1" ? -wartosc : wartosc;
                        tr.Dok.Linie.Add((P("ne") == "1" ? "Zwrot opakowania " : "Opakowanie ") + P("na") + " " + P("il") + " x " + Kwota(L("pr")) + " = " + Kwota(wartosc));
                        return 0;
                    }
                case "trdiscntbill":
                    {
                        if (tr == null || tr.Stopka) return 2005;
                        long rw = L("rw"), suma = tr.Suma;
                        if (rw <= 0) return 1984;
                        if (rw >= suma) return 1985;
                        long reszta = rw;
                        for (int i = 0; i < 7; i++)
                        {
                            long czesc = rw * tr.Wartosci[i] / suma;
                            tr.Wartosci[i] -= czesc; reszta -= czesc;
                        }
                        tr.Wartosci[Array.IndexOf(tr.Wartosci, tr.Wartosci.Max())] -= reszta;
                        tr.Dok.Linie.Add("Rabat " + P("na") + " -" + Kwota(rw));
                        return 0;
                    }
                case "trpayment":
                    if (tr == null || tr.Stopka) return 2005;
                    if (L("wa") <= 0) return 1962;
                    tr.Platnosci += L("wa");
                    tr.Dok.Linie.Add((string.IsNullOrWhiteSpace(P("na")) ? (P("ty") == "0" ? "Gotówka" : P("ty") == "2" ? "Karta" : "Płatność " + P("ty")) : P("na")) + " " + Kwota(L("wa")));
                    return 0;
                case "trnipset":
                    {
                        if (tr == null || tr.Stopka) return 2005;
                        string ni = (P("ni") ?? "").Replace("-", "");
                        int[] wagi = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
                        if (ni.Length != 10 || !ni.All(char.IsDigit) || wagi.Select((x, i) => x * (ni[i] - '0')).Sum() % 11 != ni[9] - '0') return 400;
                        tr.Dok.Linie.Insert(Naglowek.Split('\n').Length + 1, "NIP nabywcy: " + ni);
                        return 0;
                    }
                case "trend": case "trticketend":
                    {
                        if (tr == null || tr.Stopka) return 2005;
                        long to = L("to");
                        if (to != tr.Suma) return 2008;
                        long doZaplaty = to + L("op") - L("om");
                        if (tr.Platnosci > 0 && tr.Platnosci < doZaplaty) return 2054;
                        if (to == 0 && tr.Typ != "opakowania") return 2041;
                        tr.Dok.Linie.Add("SUMA PLN " + Kwota(to));
                        if (tr.Opakowania != 0) tr.Dok.Linie.Add("Opakowania " + Kwota(tr.Opakowania));
                        if (tr.Platnosci > doZaplaty) tr.Dok.Linie.Add("Reszta " + Kwota(tr.Platnosci - doZaplaty));
                        if (tr.Typ == "faktura") tr.Dok.Numer = ++NrFaktury;
                        else if (tr.Typ != "opakowania") { tr.Dok.Numer = tr.Dok.NrParagonu = ++NrParagonu; tr.Dok.Linie.Add("#" + NrParagonu); }
                        tr.Dok.Linie.AddRange(tr.Ustawienia);
                        for (int i = 0; i < 7; i++) Totale[i] += tr.Wartosci[i];
                        if (tr.Typ != "opakowania") LiczbaParagonow++;
                        if (P("fe") == "0") { tr.Stopka = true; return 0; }
                        Drukuj(tr.Dok); tr = null;
                        return 0;
                    }
                case "trftrln":
                    if (tr == null || !tr.Stopka) return 2064;
                    tr.Dok.Linie.Add(P("na"));
                    return 0;
                case "trftrend":
                    if (tr == null || !tr.Stopka) return 2064;
                    Drukuj(tr.Dok); tr = null;
                    return 0;
                case "trcancel":
                    if (tr == null) return 2005;
                    if (!tr.Stopka && tr.Suma + tr.Opakowania == 0) { tr = null; return 0; }
                    if (!tr.Stopka)
                    {
                        Anulowane += tr.Suma; LiczbaAnulowanych++;
                        tr.Dok.Anulowany = true;
                        tr.Dok.Linie.Add("PARAGON ANULOWANY " + Kwota(tr.Suma));
                    }
                    Drukuj(tr.Dok); tr = null;
                    return 0;

                case "formstart":
                    if (tr != null || formatka != null) return 2038;
                    formatka = Nowy(0, "NIEFISKALNY");
                    if (P("al") != null) formatka.Linie.Add(P("al"));
                    return 0;
                case "formline": case "formformattedline":
                    if (formatka == null) return 2064;
                    formatka.Linie.Add(string.Join(" ", pola.Where(p => p.Key[0] == 's').Select(p => p.Value)));
                    return 0;
                case "formbarcode": case "qrcode": case "formbarcode2d":
                    if (formatka == null && cmd != "qrcode") return 2064;
                    if (formatka != null) formatka.Linie.Add("[kod " + (P("bc") ?? P("tx") ?? P("fn")) + "]");
                    return 0;
                case "formend":
                    if (formatka == null) return 2064;
                    formatka.Linie.Add("NIEFISKALNY");
                    Drukuj(formatka); formatka = null;
                    return 0;

                case "cash":
                    {
                        if (tr != null || formatka != null) return 2038;
                        Dokument d = Nowy(0, P("wp") == "1" ? "WPŁATA DO KASY" : "WYPŁATA Z KASY");
                        d.Linie.Add("Kwota " + Kwota(L("kw")));
                        Drukuj(d);
                        return 0;
                    }
                case "dailyrep":
                    {
                        if (tr != null || formatka != null) return 2038;
                        if (zeroweTotale) return 382;
                        NrRaportu++;
                        List<KeyValuePair<string, string>> r = new List<KeyValuePair<string, string>>();
                        Sumy((n, v) => r.Add(new KeyValuePair<string, string>(n, Convert.ToString(v))), Totale, Anulowane, LiczbaParagonow, LiczbaAnulowanych);
                        r.Add(new KeyValuePair<string, string>("no", NrRaportu.ToString()));
                        r.Add(new KeyValuePair<string, string>("da", P("da") ?? DateTime.Now.ToString("yyyy-MM-dd")));
                        ostatniRaport = r.ToDictionary(p => p.Key, p => p.Value);
                        Dokument d = Nowy(3, "RAPORT DOBOWY FISKALNY NR " + NrRaportu);
                        d.Numer = NrRaportu;
                        for (int i = 0; i < 7; i++) if (Totale[i] != 0) d.Linie.Add("Sprzedaż " + (char)('A' + i) + " " + Stawki[i] + "% " + Kwota(Totale[i]));
                        d.Linie.Add("Paragony " + LiczbaParagonow + ", anulowane " + LiczbaAnulowanych + " (" + Kwota(Anulowane) + ")");
                        Drukuj(d);
                        string miesiac = d.Czas.ToString("yyyy-MM"), nazwa = NrRaportu.ToString("D4") + ".DAY";
                        PlikiDnia.Add(new[] { miesiac, nazwa });
                        Pliki["EJ0/" + Unikatowy + "/" + miesiac + "/" + nazwa] = Aktualny.ToArray();
                        Aktualny = new List<byte>();
                        Totale = new long[7]; Anulowane = 0; LiczbaParagonow = 0; LiczbaAnulowanych = 0;
                        return 0;
                    }
                case "periodicrepbydates": case "shiftrep":
                    {
                        if (tr != null || formatka != null) return 2038;
                        Dokument d = Nowy(0, cmd == "shiftrep" ? "RAPORT ZMIANOWY " + P("sh") : "RAPORT OKRESOWY " + P("fd") + " - " + P("td"));
                        for (int i = 0; i < 7; i++) if (Totale[i] != 0) d.Linie.Add("Sprzedaż " + (char)('A' + i) + " " + Kwota(Totale[i]));
                        Drukuj(d);
                        return 0;
                    }
                case "ticketreductiongroupwrite": case "ticketreductionwrite":
                    (cmd == "ticketreductionwrite" ? Ulgi : GrupyUlg)[P("id") ?? ""] = new[] { P("na"), P("de") ?? P("am") };
                    return 0;
                case "ticketreductiongroupread": case "ticketreductionread":
                    {
                        string[] u;
                        if (!(cmd == "ticketreductionread" ? Ulgi : GrupyUlg).TryGetValue(P("id") ?? "", out u)) return 384;
                        O("na", u[0]); O(cmd == "ticketreductionread" ? "am" : "de", u[1]);
                        return 0;
                    }
                case "svc":
                    if (P("da") != null)
                    {
                        byte[] z = Enumerable.Range(0, P("da").Length / 2).Select(i => Convert.ToByte(P("da").Substring(i * 2, 2), 16)).ToArray();
                        string hex = string.Concat(Fsp(z).Select(b => b.ToString("X2")));
                        kawalki.Clear();
                        for (int i = 0; i < hex.Length; i += 500) kawalki.Enqueue(hex.Substring(i, Math.Min(500, hex.Length - i)));
                        O("fl", kawalki.Count == 1 ? "3" : "1");
                    }
                    else if (kawalki.Count == 0) return 2064;
                    else O("fl", kawalki.Count == 1 ? "2" : "1");
                    O("da", kawalki.Dequeue());
                    return 0;
            }
            return 1;
        }

        /// <summary>
        /// The journal's file service (FSP frames): 0x41 lists a folder, 0x42 reads a file from
        /// a position, 0x4A ends the session. Folders: EJ1 (the current file), EJ0 (SYSTEM and
        /// the journal folder), EJ0/&lt;nu&gt; (months) and EJ0/&lt;nu&gt;/&lt;month&gt; (.DAY files).
        /// </summary>
        byte[] Fsp(byte[] z)
        {
            byte cmd = z[0];
            uint poz = (uint)(z[8] << 24 | z[9] << 16 | z[10] << 8 | z[11]);
            string sciezka = Encoding.ASCII.GetString(z, 12, Math.Max(0, Array.IndexOf(z, (byte)0, 12) - 12));
            List<byte> dane = new List<byte>();
            string akt = "EJ1/" + (NrRaportu + 1).ToString("D4") + ".AKT", kat = "EJ0/" + Unikatowy;
            Pliki[akt] = Aktualny.ToArray();
            Action<string, int, byte> Wpis = (nazwa, rozmiar, typ) =>
            {
                while (dane.Count % 4 != 0) dane.Add(0);
                dane.AddRange(BE((uint)(DateTime.Now - new DateTime(2000, 1, 1)).TotalSeconds));
                dane.AddRange(BE((uint)rozmiar)); dane.Add(typ);
                dane.AddRange(Encoding.ASCII.GetBytes(nazwa)); dane.Add(0);
            };
            if (cmd == 0x41)
            {
                if (sciezka == "EJ1") Wpis(akt.Substring(4), Aktualny.Count, 1);
                if (sciezka == "EJ0") { Wpis("SYSTEM", 0, 2); Wpis(Unikatowy, 0, 2); }
                if (sciezka == kat) foreach (string m in PlikiDnia.Select(x => x[0]).Distinct()) Wpis(m, 0, 2);
                foreach (string[] f in PlikiDnia.Where(x => sciezka == kat + "/" + x[0])) Wpis(f[1], Pliki[sciezka + "/" + f[1]].Length, 1);
                Wpis("", 0, 0);
            }
            else if (cmd == 0x42)
            {
                byte[] plik;
                if (!Pliki.TryGetValue(sciezka, out plik)) cmd = 0x40;
                else dane.AddRange(plik.Skip((int)poz).Take(16384 - 12));
            }
            else if (cmd != 0x4A) cmd = 0x40;
            Klucz = (Klucz * 31 + 7) & 0xFFFF;
            List<byte> r = new List<byte> { cmd, 0, (byte)(Klucz >> 8), (byte)Klucz, 0, 0, (byte)(dane.Count >> 8), (byte)dane.Count };
            r.AddRange(BE(poz)); r.AddRange(dane);
            int suma = (r.Count + r.Sum(b => (int)b)) & 0xFFFF;
            r[1] = (byte)(suma + (suma >> 8));
            return r.ToArray();
        }

        static void Sumy(Action<string, object> O, long[] t, long anulowane, int pn, int cn)
        {
            for (int i = 0; i < 7; i++) O("p" + (char)('a' + i), t[i]);
            O("ct", anulowane); O("pn", pn); O("cn", cn);
        }
    }
}
