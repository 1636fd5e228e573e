/*
 * Drives a plain receipt printer by laying out text receipts, deposit and withdrawal slips and
 * free-form printouts, then sending them as bytes either to a serial COM port or through
 * RawPrinterHelper to a printer named by Port. The constructor picks the transport: a numeric port
 * selects serial, anything else selects RawPrinterHelper. Each printing method calls OtworzPort,
 * builds its text with LinieCenter and LiniaRozsun to a width of WLinii columns, writes it with
 * ZapiszDoPortu and then calls ZamknijPort. DrukujParagon saves the receipt header to a file
 * beside the executable, and DrukujWplateWyplate and DrukujWydrukNiefiskalny read that file back.
 * Report, display and journal overrides print nothing and only set an "0 OK" status or return an
 * empty string.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.IO;
using WydrukiFiskalne;
using System.Collections.Generic;

namespace Drukarki
{
  public class Paragonowa : DrukarkaFiskalna
  {
    /// <summary>
    /// Starts as "-1 Brak połączenia" from the constructor; every status in this class is a string
    /// that begins with a numeric code.
    /// </summary>
    public String Status;
    public String NrParagonu;

    /// <summary>
    /// Column width used by every layout helper; centering, padding, separator lines and truncation
    /// are all measured against it.
    /// </summary>
    public int WLinii = 42;
    /// <summary>
    /// Appended after every amount that is printed.
    /// </summary>
    public string Waluta = "Zł";

    /// <summary>
    /// Set once in the constructor; when true, OtworzPort and ZamknijPort do nothing and all writes
    /// go through RawPrinterHelper instead of MyPort.
    /// </summary>
    private bool czyUSB = false;

    //-------------------------------------------------
    System.IO.Ports.SerialPort MyPort = null;

    //-------------------------------------------------
    public Paragonowa(string NrPortu)
    {
      // For serial use Port holds only the number, which OtworzPort prefixes with "COM"; for the
      // other transport it is passed unchanged as the printer name.
      Port = NrPortu;
      Status = "-1 Brak połączenia";
      NrParagonu = "0";
      SzybkieBledy = true;
      Podtyp = "";
      // For example, "3" selects serial port COM3, while a printer name or an empty string selects
      // RawPrinterHelper.
      if (isNumeric(Port) == false) czyUSB = true;
    }

    /// <summary>
    /// True only when int.TryParse accepts the whole string, so "-1" counts as numeric but "COM3"
    /// and "3a" do not.
    /// </summary>
    public static bool isNumeric(string s) { int i;  return int.TryParse(s, out i); }

    //-------------------------------------------------
    public bool OtworzPort()
    {
      // RawPrinterHelper takes the printer name on each send, so no connection is kept open here.
      if (czyUSB == true) return true;

      if (MyPort != null) MyPort.Close(); // a port left open by an earlier failed call
      MyPort = new SerialPort("COM" + Port);
      // Timeouts are in milliseconds: a read waits up to 2 s and a write up to 0.5 s before the
      // port throws.
      MyPort.ReadTimeout = 2000;
      MyPort.WriteTimeout = 500;
      MyPort.BaudRate = 19200; // !!!
      MyPort.DataBits = 8;
      MyPort.StopBits = System.IO.Ports.StopBits.One;
      MyPort.Parity = System.IO.Ports.Parity.None;
      if (MyPort.IsOpen == true) MyPort.Close();

      try
      {
        MyPort.Open();
      }
      catch (Exception)
      {
        // An open failure is not reported: callers simply return, so the Status field of their
        // document keeps whatever value it had before.
        return false;
      }

      if (MyPort.IsOpen == true) return true;
      else return false;
    }

    //-------------------------------------------------
    /* buduj początkowy i klepiemy co trza, co trza, co trza */
    public string ZapiszDoPortu(string t, bool Odcinacz = false, string KodKreskowy = "")
    {
      // Sends text, then optionally a barcode, then optionally feed and cut bytes, all over the
      // transport chosen in the constructor; the first failure stops the sequence and is returned
      // as "-2 " plus the exception message.
      String wyn = t;

      //2019-08-09
      Byte[] bytes = System.Text.Encoding.GetEncoding("ISO-8859-8").GetBytes(wyn);
      // Any byte from the first step that is 128 or higher is not valid UTF-8 on its own and
      // decodes to a replacement character, so only 7-bit characters pass through unchanged.
      string convert = System.Text.Encoding.UTF8.GetString(bytes);
      // ASCII encoding turns every remaining non-ASCII character into '?', so the printer receives
      // only single bytes from 0 to 127, one per character.
      byte[] toSendBytes = System.Text.Encoding.ASCII.GetBytes(convert); //to nie jest drukarka fiskalna, puka się ASCII, nie same zera
      int Length = toSendBytes.Length;

      String RetVal = "0 OK";
      try
      {
        if (czyUSB == true)
        {
          RawPrinterHelper.SendByteArrayToPrinter(Port, toSendBytes, 0, Length);
          // RawPrinterHelper reports failure through its static dwError rather than by throwing,
          // so it is turned into an exception here so that the catch below builds the status.
          if (RawPrinterHelper.dwError != 0)
          {
            throw new System.Exception(RawPrinterHelper.dwErrorMessage);
          }
        }
        else
        {
          MyPort.Write(toSendBytes, 0, Length);
        }

        //barcode
        if (KodKreskowy != "")
        {
          // Twelve command bytes followed by one byte per barcode character.
          Byte[] bytes2 = new Byte[KodKreskowy.Length + 12];

          bytes2[0] = 0x1d;
          bytes2[1] = 0x48;
          bytes2[2] = 0x32;
          bytes2[3] = 0x1d; //barcode width - 2 dots
          bytes2[4] = 0x77;
          bytes2[5] = 0x02;
          bytes2[6] = 0x1d; // print barcode - CODE 128
          bytes2[7] = 0x6b;
          bytes2[8] = 0x49;
          // The length counts the two code-set bytes ({A) and is cast to byte, so a code longer
          // than 253 characters wraps this count.
          bytes2[9] = (byte)(KodKreskowy.Length + 2);
          bytes2[10] = 0x7b;
          bytes2[11] = 0x41;

          // Each character is cast to byte, which keeps only its low 8 bits, so characters above
          // 255 are sent as unrelated byte values.
          for (int i = 0; i < KodKreskowy.Length; ++i)
          {
            byte c = (byte)KodKreskowy[i];
            bytes2[12 + i] = c;
          }

          if (czyUSB == true)
          {
            RawPrinterHelper.SendByteArrayToPrinter(Port, bytes2, 0, KodKreskowy.Length + 12);
            if (RawPrinterHelper.dwError != 0)
            {
              throw new System.Exception(RawPrinterHelper.dwErrorMessage);
            }
          }
          else
          {
            MyPort.Write(bytes2, 0, KodKreskowy.Length + 12);
          }
        }

        if (Odcinacz)
        {
          // Only the last nine entries, from index 3, are sent: seven line feeds followed by the
          // two bytes at indices 10 and 11.
          Byte[] bytes2 = new Byte[12];

          bytes2[0] = 10; //feed up
          bytes2[1] = 10; //feed up
          bytes2[2] = 10; //feed up
          bytes2[3] = 10; //feed up
          bytes2[4] = 10; //feed up
          bytes2[5] = 10; //feed up
          bytes2[6] = 10; //feed up
          bytes2[7] = 10; //feed up
          bytes2[8] = 10; //feed up
          bytes2[9] = 10; //feed up
          bytes2[10] = 27;
          bytes2[11] = 109;
          if (czyUSB == true)
          {
            RawPrinterHelper.SendByteArrayToPrinter(Port, bytes2, 3, 9);
            if (RawPrinterHelper.dwError != 0)
            {
              throw new System.Exception(RawPrinterHelper.dwErrorMessage);
            }
          }
          else
          {
            MyPort.Write(bytes2, 3, 9);
          }
        }
        // Reached only when every write succeeded.
        RetVal = "0 OK";
      }
      catch (Exception ex)
      {
        RetVal = "-2 " + ex.Message;
      }
      return RetVal;
    }

    //-------------------
    //Obcinacz sam w sobie
    public string ZapiszDoPortu(Byte[] byteArray, bool Odcinacz = false)
    {
      // Sends the bytes exactly as given, with no text conversion, so callers can pass control
      // sequences such as the one in WysunSzuflade.
      int Length = byteArray.Length;
      String RetVal = "0 OK";
      try
      {
        if (czyUSB == true)
        {
          RawPrinterHelper.SendByteArrayToPrinter(Port, byteArray, 0, Length);
          if (RawPrinterHelper.dwError != 0)
          {
            throw new System.Exception(RawPrinterHelper.dwErrorMessage);
          }
        }
        else
        {
          MyPort.Write(byteArray, 0, Length);
        }
     

        // Uses the same nine-byte feed and cut tail as the text overload.
        if (Odcinacz)
        {
          Byte[] bytes2 = new Byte[12];

          bytes2[0] = 10; //feed up
          bytes2[1] = 10; //feed up
          bytes2[2] = 10; //feed up
          bytes2[3] = 10; //feed up
          bytes2[4] = 10; //feed up
          bytes2[5] = 10; //feed up
          bytes2[6] = 10; //feed up
          bytes2[7] = 10; //feed up
          bytes2[8] = 10; //feed up
          bytes2[9] = 10; //feed up
          bytes2[10] = 27;
          bytes2[11] = 109;
          if (czyUSB == true)
          {
            RawPrinterHelper.SendByteArrayToPrinter(Port, bytes2, 3, 9);
            if (RawPrinterHelper.dwError != 0)
            {
              throw new System.Exception(RawPrinterHelper.dwErrorMessage);
            }
          }
          else
          {
            MyPort.Write(bytes2, 3, 9);
          }
        }
        RetVal = "0 OK";
      }
      catch (Exception ex)
      {
        RetVal = "-2 " + ex.Message;
      }
      return RetVal;
    }

    //-------------------------------------------------
    public bool ZamknijPort()
    {
      if (czyUSB == true) return true;
      // Requires an earlier OtworzPort call, since MyPort stays null until OtworzPort creates it;
      // every caller here calls it only after OtworzPort succeeded.
      MyPort.Close(); return true;
    }

    //-------------------------------------------------
    public string LinieCenter(string t)
    {
      // Each line is centered on its own, so multi-line headers keep their line breaks.
      string[] linie = t.Split('\n');
      for (int i = 0; i < linie.Length; i++)
      {
        string linia = linie[i];
        int len = linia.Length;
        // Only left padding is added. Example: "SUMA: 10.00 Zł" has 14 characters, giving (42 -
        // 14) / 2 = 14 spaces; a line of 41 or more characters gets no padding and is left
        // unchanged.
        len = (WLinii - len) / 2;
        if (len > 0) linie[i] = new string(' ', len) + linia;
      }
      return String.Join("\n", linie);
    }

    //-------------------------------------------------
    public string LiniaRozsun(string t1, string t2)
    {
      // Pushes t1 to the left edge and t2 to the right edge of one WLinii-wide line. Example: 15 +
      // 20 characters leave 7 spaces, giving 42 characters and no trailing newline, so callers add
      // their own "\n".
      int len = WLinii - t1.Length - t2.Length;
      if (len > 0)
      {
        return t1 + new string(' ', len) + t2;
      }
      else
      {
        // When the two texts need the whole width or more, they go on two lines: t1 padded to full
        // width, then t2 right-aligned, and each is cut to WLinii characters if it is longer.
        string tn = "";
        len = WLinii - t1.Length;
        if (len > 0) tn = t1 + new string(' ', len) + "\n";
        else tn = t1.Substring(0, WLinii) + "\n";
        len = WLinii - t2.Length;
        if (len > 0) tn = tn + new string(' ', len) + t2;
        else tn += t2.Substring(0, WLinii);
        return tn;
      }
    }

    //-------------------------------------------------
    //Wydruk paragonu fiskalnego
    public override void DrukujParagon(Paragon p)
    {
      // A failed open returns before p.Status is assigned.
      if (OtworzPort() == false) return;

      DateTime DT0 = DateTime.Now;
      DateTime DT = DT0;
      try
      {
        // Only the first 19 characters are parsed, so any fractional seconds or zone suffix is
        // ignored; a shorter or differently formatted date throws and falls back to the current
        // time.
        DT = DateTime.ParseExact(p.DataDokumentu.Substring(0, 19), "yyyy'-'MM'-'dd' 'HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture);
      }
      catch
      {
        DT = DT0;
      }

      // Directory of the running executable, where the shared header file is kept.
      String Path = Path = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

      // Both maps are keyed by the printed rate label: StawkiPodSumy holds the rate for each label
      // and StawkiWartosci holds the summed gross value of its items.
      Dictionary<String, Decimal> StawkiPodSumy = new Dictionary<string, decimal>();
      Dictionary<String, Decimal> StawkiWartosci = new Dictionary<string, decimal>();
      Decimal SumaNetto0 = 0.0M;
      Decimal SumaVAT0 = 0.0M;
      Decimal SumaNetto23 = 0.0M;
      Decimal SumaVAT23 = 0.0M;
      Decimal SumaNetto8 = 0.0M;
      Decimal SumaVAT8 = 0.0M;
      Decimal SumaNetto5 = 0.0M;
      Decimal SumaVAT5 = 0.0M;

      for (int i = 0; i < p.Rekordy.Length; ++i)
      {
        String RekStawkaLitera = p.Rekordy[i].StawkaLitera;

        // A blank rate letter is replaced by a label built from the numeric rate, for example 23
        // becomes "23%", and any negative rate becomes "ZW".
        if (RekStawkaLitera.Trim() == "")
        {
          if (p.Rekordy[i].Stawka < (decimal)0.0) RekStawkaLitera = "ZW";
          else RekStawkaLitera = p.Rekordy[i].Stawka.ToString("0") + "%";
        }

        Decimal Stawka = p.Rekordy[i].Stawka;
        // A negative rate marks an exempt item; it is clamped to zero so that the net calculation
        // treats it as having no tax.
        if (Stawka < (decimal)0.0) Stawka = (decimal)0.0;
        // When several items share one label, the rate stored is the one from the last such item.
        StawkiPodSumy[RekStawkaLitera] = Stawka;

        if (StawkiWartosci.ContainsKey(RekStawkaLitera)) StawkiWartosci[RekStawkaLitera] += p.Rekordy[i].Wartosc;
        else StawkiWartosci[RekStawkaLitera] = p.Rekordy[i].Wartosc;
      }

      foreach (String Stawka in StawkiPodSumy.Keys)
      {
        Decimal TStawka = StawkiPodSumy[Stawka];
        Decimal Suma = StawkiWartosci[Stawka];

        // Net value is gross scaled by 100 / (100 + rate) and rounded to cents, and VAT is the
        // remainder, so net plus VAT always equals the gross. Example: 123.00 at 23% gives 100.00
        // net and 23.00 VAT.
        Decimal SumaNetto = Math.Round((Suma * (100.0M / (100.0M + TStawka))), 2, MidpointRounding.AwayFromZero);
        decimal SumaVAT = Suma - SumaNetto;

        if (TStawka == 0.0m)
        {
          SumaNetto0 += SumaNetto;
          SumaVAT0 += SumaVAT;
        }
        else
        {
          if (TStawka > 17)
          {
            SumaNetto23 += SumaNetto;
            SumaVAT23 += SumaVAT;
          }
          else
          {
            if (TStawka > 12)
            {
              SumaNetto8 += SumaNetto;
              SumaVAT8 += SumaVAT;
            }
            else
            {
              SumaNetto5 += SumaNetto;
              SumaVAT5 += SumaVAT;
            }
          }
        }
      }

      StringBuilder o = new StringBuilder();

      if (p.Naglowek.Trim() != "")
      {
        o.Append(LinieCenter(p.Naglowek.Trim()));
        // The trimmed header is written to the file only when it is missing or differs, and
        // deposit and non-fiscal printouts later read it back as their header.
        if (File.Exists(Path + "\\elrolor.header"))
        {
          String str = File.ReadAllText(Path + "\\elrolor.header");
          if (str != p.Naglowek.Trim())
          {
            File.WriteAllText(Path + "\\elrolor.header", p.Naglowek.Trim());
          }
        }
        else
        {
          File.WriteAllText(Path + "\\elrolor.header", p.Naglowek.Trim());
        }
      }

      o.Append("\n");
      o.Append(new string('-', WLinii));
      o.Append("\n");
      // Each call returns one full-width line when its texts fit; with an empty t2, as on the next
      // line, t1 is padded out to WLinii columns.
      o.Append(LiniaRozsun("Data:" + DT.ToString("yyyy-MM-dd"), "Nr dokumentu:" + p.NrDokumentuPOS));
      o.Append(LiniaRozsun("Godzina:" + DT.ToString("HH:mm:ss"), ""));
      o.Append("\n");
      o.Append(new string('-', WLinii));
      o.Append("\n");



      //-------------------
      //Pozycje
      //-------------------
      for (int i = 0; i < p.Rekordy.Length; ++i)
      {
        // NazwaFormat is used when it is not blank; otherwise the line shows the PLU number and
        // the name.
        if (p.Rekordy[i].NazwaFormat.Trim() != "") o.Append(p.Rekordy[i].NazwaFormat.Trim());
        else o.Append((p.Rekordy[i].NrPlu + " " + p.Rekordy[i].Nazwa).Trim());
        o.Append("\n");

        String RekStawkaLitera = p.Rekordy[i].StawkaLitera;

        if (RekStawkaLitera.Trim() == "")
        {
          if (p.Rekordy[i].Stawka < (decimal)0.0) RekStawkaLitera = "ZW";
          else RekStawkaLitera = p.Rekordy[i].Stawka.ToString("0") + "%";
        }

        Decimal Stawka = p.Rekordy[i].Stawka;
        if (Stawka < (decimal)0.0) Stawka = (decimal)0.0;

        // PadLeft right-aligns the line to WLinii columns but does not shorten it, so a longer
        // line is sent at its full length. Example: "2.000 * 1.50 = 3.00 Zł 23%".
        String NazwaTowaru = (p.Rekordy[i].Ilosc.ToString("0.000") + " * " + p.Rekordy[i].Cena.ToString("0.00") + " = " + p.Rekordy[i].Wartosc.ToString("0.00") + " " + Waluta + " " + RekStawkaLitera).PadLeft(WLinii, ' ');
        // For a return, quantity and value are printed negated while the unit price keeps its
        // sign.
        if (p.Zwrot) NazwaTowaru = ((-p.Rekordy[i].Ilosc).ToString("0.000") + " * " + p.Rekordy[i].Cena.ToString("0.00") + " = " + (-p.Rekordy[i].Wartosc).ToString("0.00") + " " + Waluta + " " + RekStawkaLitera).PadLeft(WLinii, ' ');
        o.Append(NazwaTowaru);
        o.Append("\n");
      }

      o.Append(new string('-', WLinii));
      o.Append("\n");

      //-------------------
      //Podsumy PTU
      //-------------------
      String Podsuma1;
      // Repeats the net and VAT calculation used above, this time to print one subtotal line per
      // rate label.
      foreach (String Stawka in StawkiPodSumy.Keys)
      {
        Decimal TStawka = StawkiPodSumy[Stawka];
        Decimal Suma = StawkiWartosci[Stawka];

        Decimal SumaNetto = Math.Round((Suma * (100.0M / (100.0M + TStawka))), 2, MidpointRounding.AwayFromZero);
        decimal SumaVAT = Suma - SumaNetto;

        if (!p.Zwrot)
        {
          // The label column is 8 wide: labels built from a rate show only the rate, such as
          // "23%", while letter labels show the letter and rate, such as "A 23%". Net and VAT take
          // 14 and 10 columns, so the first part is 32 characters when nothing overflows.
          if (Stawka.Contains("%")) Podsuma1 = (StawkiPodSumy[Stawka].ToString("0") + "%").PadRight(8) + SumaNetto.ToString("0.00").PadLeft(14) + SumaVAT.ToString("0.00").PadLeft(10);
          else Podsuma1 = (Stawka + " " + StawkiPodSumy[Stawka].ToString("0") + "%").PadRight(8) + SumaNetto.ToString("0.00").PadLeft(14) + SumaVAT.ToString("0.00").PadLeft(10);
        }
        else
        {
          if (Stawka.Contains("%")) Podsuma1 = (StawkiPodSumy[Stawka].ToString("0") + "%").PadRight(8) + (-SumaNetto).ToString("0.00").PadLeft(14) + (-SumaVAT).ToString("0.00").PadLeft(10);
          else Podsuma1 = (Stawka + " " + StawkiPodSumy[Stawka].ToString("0") + "%").PadRight(8) + (-SumaNetto).ToString("0.00").PadLeft(14) + (-SumaVAT).ToString("0.00").PadLeft(10);
        }

        String Podsuma2;
        if (!p.Zwrot) Podsuma2 = (StawkiWartosci[Stawka]).ToString("0.00");
        else Podsuma2 = (-StawkiWartosci[Stawka]).ToString("0.00");

        // The gross total for the label is placed at the right edge; for example, "123.00" leaves
        // 42 - 32 - 6 = 4 spaces.
        o.Append(LiniaRozsun(Podsuma1, Podsuma2));
        o.Append("\n");
      }
      o.Append(new string('-', WLinii));
      o.Append("\n");
      o.Append("\n");

      if (!p.Zwrot) o.Append(LinieCenter("SUMA: " + p.Suma.ToString("0.00") + " " + Waluta));
      else o.Append(LinieCenter("SUMA: " + (-p.Suma).ToString("0.00") + " " + Waluta));
      o.Append("\n");
      o.Append("\n");
      o.Append(new string('-', WLinii));
      o.Append("\n");

      for (int i = 0; i < p.Platnosci.Length; ++i)
      {
        String s = "Gotówka";
        // Payment codes map to fixed words, and any other code prints as "Gotówka". The payment
        // name is appended unless it matches that word, ignoring case.
        if (p.Platnosci[i].Forma == "dc") { s = "Karta"; if (p.Platnosci[i].Nazwa.ToLower() != "karta") s += " " + p.Platnosci[i].Nazwa; }
        if (p.Platnosci[i].Forma == "cc") { s = "Karta"; if (p.Platnosci[i].Nazwa.ToLower() != "karta") s += " " + p.Platnosci[i].Nazwa; }
        if (p.Platnosci[i].Forma == "vc") { s = "Bon"; if (p.Platnosci[i].Nazwa.ToLower() != "bon") s += " " + p.Platnosci[i].Nazwa; }
        if (p.Platnosci[i].Forma == "vs") { s = "Voucher"; if (p.Platnosci[i].Nazwa.ToLower() != "voucher") s += " " + p.Platnosci[i].Nazwa; }
        if (p.Platnosci[i].Forma == "vr") { s = "Voucher"; if (p.Platnosci[i].Nazwa.ToLower() != "voucher") s += " " + p.Platnosci[i].Nazwa; }
        if (p.Platnosci[i].Forma == "ot") { s = "Inna"; if (p.Platnosci[i].Nazwa.ToLower() != "inna" && p.Platnosci[i].Nazwa.ToLower() != "inne") s += " " + p.Platnosci[i].Nazwa; }

        if (!p.Zwrot) o.Append(LiniaRozsun(s, p.Platnosci[i].Wartosc.ToString("0.00")));
        else o.Append(LiniaRozsun(s, (-p.Platnosci[i].Wartosc).ToString("0.00")));
        o.Append("\n");
      }

      o.Append(new string('-', WLinii));
      o.Append("\n");

      if (p.Opis.Trim() != "")
      {
        o.Append(LinieCenter(p.Opis.Trim()));
        o.Append("\n\n");
      }

      // NrDokumentu is also sent as the Code 128 barcode; an empty number skips the barcode, and
      // the cut tail is always sent.
      p.Status = ZapiszDoPortu(o.ToString(), true, p.NrDokumentu);
      ZamknijPort();
    }

    //-------------------------------------------------
    //Wydruk fiskalny jako skup waluty
    public override void DrukujParagonJakoSkupWaluty(WydrukiFiskalne.Paragon p)
    {
    }

    //-------------------------------------------------
    //Wydruk paragonu fiskalnego jako wpłata lub wypłata
    public override void DrukujParagonJakoWplateWyplate(WydrukiFiskalne.Paragon p, int CzyWplata)
    {
    }

    //-------------------------------------------------
    //Wydruk fiskalny biletu lotniskowego
    public override void DrukujParagonJakoBilet(WydrukiFiskalne.Paragon p, int BezOdstepu = 1)
    {
    }

    //-------------------------------------------------
    //Wydruk fiskalny wpłaty do kasy
    public override void DrukujWplateWyplate(WydrukiFiskalne.WplataWyplata w, int CzyWplata)
    {
      if (OtworzPort() == false) return;
      String Path = Path = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

      // Placeholder used until DrukujParagon has saved a header file.
      String Header = "\n(pusty nagłówek)\n";
      if (File.Exists(Path + "\\elrolor.header"))
      {
        Header = File.ReadAllText(Path + "\\elrolor.header");
      }

      DateTime DT = DateTime.Now;
      StringBuilder o = new StringBuilder();

      o.Append(Header);
      o.Append("\n");

      o.Append(new string('-', WLinii));
      o.Append("\n");

      o.Append(LiniaRozsun("Data:" + DT.ToString("yyyy-MM-dd"), ""));
      o.Append(LiniaRozsun("Godzina:" + DT.ToString("HH:mm:ss"), ""));
      o.Append("\n");

      o.Append(new string('-', WLinii));
      o.Append("\n");

      // Only the value 1 prints a deposit; any other value prints a withdrawal.
      if (CzyWplata == 1) o.Append("Wpłata:\n");
      else o.Append("Wypłata:\n");
      // An empty t1 right-aligns the amount; Kwota is concatenated using its default string form.
      o.Append(LiniaRozsun("", w.Kwota + " " + Waluta));

      o.Append(new string('-', WLinii));
      o.Append("\n");

      w.Status = ZapiszDoPortu(o.ToString(),true);
      ZamknijPort();
    }

    //-------------------------------------------------
    //Wydruk raportu dobowego [koniec dnia] - własny HEADER, kody PLU
    public override void DrukujRaportDobowy(RaportDobowy r)
    {
      // Reports success without printing or sending anything, as do the other report, card and
      // inventory methods below.
      r.Status = "0 OK";
    }

    //-------------------------------------------------
    //Wydruk raportu okresowego [obroty pomiędzy datami] - własny HEADER, kody PLU
    public override void DrukujRaportOkresowy(RaportOkresowy o)
    {
      o.Status = "0 OK";
    }

    //-------------------------------------------------
    //Wydruk raportu zmianowego /X - własny HEADER, kody PLU
    public override void DrukujRaportZmianowy(RaportZmianowy z)
    {
      z.Status = "0 OK";
    }

    //-------------------------------------------------
    //Wydruk dowodu dokonania płatności kartą [voucher] - format? - własny HEADER
    public override void DrukujPotwierdzenieKarty(Karta k)
    {
      k.Status = "0 OK";
    }

    //-------------------------------------------------
    //Wydruk raportu obrotów na kartach [płatności kartami] - format? - własny HEADER
    public override void DrukujRaportKart(Karty k)
    {
      k.Status = "0 OK";
    }

    //-------------------------------------------------
    //Wydruk raportu remanentu - miał być okrojony - format? - własny HEADER
    public override void DrukujInwentaryzacje(Inwentaryzacja i)
    {
      i.Status = "0 OK";
    }

    //-------------------------------------------------
    //Wydruk potwierdzenia nieuczestniczący w paragonie
    public override void DrukujWydrukNiefiskalny(Superformatka w, bool SzerokoscAuto = true, bool Wydruk80mm = false)
    {
      if (OtworzPort() == false) return;
      String Path = Path = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);

      String Header = "\n(pusty nagłówek)\n";
      if (File.Exists(Path + "\\elrolor.header"))
      {
        Header = File.ReadAllText(Path + "\\elrolor.header");
      }

      DateTime DT = DateTime.Now;
      StringBuilder o = new StringBuilder();

      // Uses the same header file and date block as the deposit slip, followed by the form's
      // centered title and body.
      o.Append(Header);
      o.Append("\n");

      o.Append(new string('-', WLinii));
      o.Append("\n");

      o.Append(LiniaRozsun("Data:" + DT.ToString("yyyy-MM-dd"), ""));
      o.Append(LiniaRozsun("Godzina:" + DT.ToString("HH:mm:ss"), ""));
      o.Append("\n");

      o.Append(new string('-', WLinii));
      o.Append("\n");

      o.Append(LinieCenter(w.Naglowek));
      o.Append("\n");

      o.Append(new string('-', WLinii));
      o.Append("\n");

      o.Append(LinieCenter(w.Tresc));
      o.Append("\n");

      o.Append(new string('-', WLinii));
      o.Append("\n");

      // Always sent with the feed and cut tail and never with a barcode.
      w.Status = ZapiszDoPortu(o.ToString(), true);
      ZamknijPort();
    }

    //-------------------------------------------------
    //Wysuwa szufladę
    public override void WysunSzuflade(Szuflada s)
    {
      if (OtworzPort() == false) return;

      // The ten bytes are sent unchanged through the byte overload, with no feed or cut added.
      Byte[] bytes = new Byte[10];

      bytes[0] = 27;
      bytes[1] = 112;
      bytes[2] = 48;
      bytes[3] = 20;
      bytes[4] = 100;
      bytes[5] = 27;
      bytes[6] = 112;
      bytes[7] = 49;
      bytes[8] = 20;
      bytes[9] = 100;

      // Ten bytes end with Status "0 OK", or with "-2 " plus the message if the write fails.
      s.Status = ZapiszDoPortu(bytes, false);
      ZamknijPort();
    }

    //-------------------------------------------------
    //Wydruk testowy (bez grafiki)
    public override void TestDrukarki(Test t)
    {
    }

    //-------------------------------------------------
    //Wyswietla na wyświetlaczu OPOS
    public override void Wyswietlacz(Wyswietlacz w)
    {
      return;
    }

    //-------------------------------------------------
    //Wysuw papieru na podadnej liczbie linii
    public override void Wysuw(Wysuw w)
    {
      return;
    }

    //-------------------------------------------------
    public override void WypelnijInfo(Info i)
    {
      return;
    }

    //-------------------------------------------------
    public override void WypelnijUlgi(Ulgi u)
    {
      return;
    }

    //-------------------------------------------------
    public override String CzytajSerial()
    {
      // Callers receive an empty string here and from the status and journal methods below,
      // because none of them talk to the device.
      return "";
    }

    //-------------------------------------------------
    public override void Obcinacz(int o)
    {
      return;
    }

    //-------------------------------------------------
    public override String PobierzStatus()
    {
      return "";
    }

    //-------------------------------------------------
    public override String EJ_Start()
    {
      return "";
    }

    //-------------------------------------------------
    public override String EJ_Przekaz(int dlg_in, byte[] bufor_in, ref int dlg_out, ref byte[] buf_out)
    {
      return "";
    }

    //-------------------------------------------------
    public override String EJ_Stop()
    {
      return "";
    }
  }
}
