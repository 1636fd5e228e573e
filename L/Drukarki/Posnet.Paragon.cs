/*
 * Prints a fiscal receipt on a Posnet device by sending a chain of named requests through the POS_
 * driver calls that the partial class shares. Each request runs the same cycle on the shared
 * hRequest field: it is created on hLocalDevice from an ANSI command name, gets named ANSI string
 * parameters pushed, is posted in spool mode and waited on for up to 3000 ms, has its status
 * checked, and is then destroyed. DrukujParagon opens the session with PosnetStart and checks the
 * device. It may then update the header and reads the VAT rate table. After that it opens the
 * transaction and sends the lines, the discount, the payments, the footer and trend, and finally
 * reads back the receipt number. CzescParagonu decides which of these stages run, so one receipt
 * can be built over several calls. Results go into p.Status as a code-prefixed string, and errors
 * once lines are being sent end through PosnetStopParagon rather than PosnetStop.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Drukarki
{
  public partial class Posnet : DrukarkaFiskalna
  {
    /// <summary>
    /// p.Status ends as "0 OK", as "-2 " plus a message for bad input or printer state, as "-4 "
    /// plus the exception text when a wait throws, or as the PobierzStatus text when a request
    /// reports a non-OK status. When PosnetStart returns false the method returns without setting
    /// Status and without calling PosnetStop.
    /// </summary>
    public override void DrukujParagon(WydrukiFiskalne.Paragon p)
    {
      IntPtr requestName;
      string requestName2;
      IntPtr requestName2_ptr;
      Int32 i;

      // The part is read once here, and every later branch tests this local rather than
      // p.CzescParagonu.
      WydrukiFiskalne.CzesciParagonu CzesciParagonu = p.CzescParagonu;

      // PosnetStart must succeed before any request is created, since all requests use
      // hLocalDevice.
      if (PosnetStart() == false)
      {
        return;
      }

      try
      {
        // A false result from SprawdzStanDrukarki closes the session but leaves p.Status as it
        // was; only an exception writes the "-4" status.
        if (!SprawdzStanDrukarki())
        {
          PosnetStop();
          return;
        }
      }
      catch (Exception e)
      {
        p.Status = "-4 " + e.Message;
        PosnetStop();
        return;
      }

      // The header is trimmed at the end first, so trailing spaces in the caller's text do not
      // count as a difference from what the device returns.
      if (p.ZmienNaglowek && p.Naglowek != "")
      {
        p.Naglowek = p.Naglowek.TrimEnd();
        // A 1024-character ANSI buffer receives the current header; the read below copies at most
        // 500 into it.
        string s = new string(' ', 1024);
        IntPtr buf = Marshal.StringToHGlobalAnsi(s);

        // The current header is read with "hdrget". Unlike the later "scomm" and "hdrset" steps, a
        // failure here aborts in every mode.
        requestName = Marshal.StringToHGlobalAnsi("hdrget"); ;
        hRequest = POS_CreateRequest(hLocalDevice, requestName);
        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
        try
        {
          POS_WaitForRequestCompleted2(hRequest, 3000);
        }
        catch (Exception e)
        {
          p.Status = "-4 " + e.Message;
          PosnetStop();
          return;
        }

        // A timeout or other exception from the wait gives "-4"; a completed request with a non-OK
        // status takes the printer's own status text instead.
        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
        {
          p.Status = PobierzStatus();
          PosnetStop();
          return;
        }

        requestName = Marshal.StringToHGlobalAnsi("tx");
        POS_GetResponseValue(hRequest, requestName, buf, 500);
        s = Marshal.PtrToStringAnsi(buf);
        POS_DestroyRequest(hRequest);

        // The header is written only when the text differs from the device's, so a repeated call
        // with the same header sends no write.
        if (p.Naglowek != s)
        {
          // A 10-character buffer receives the "tz" answer of "scomm", which decides whether the
          // header may be written.
          string s2 = "          ";
          IntPtr buf2 = Marshal.StringToHGlobalAnsi(s2);


          // The wait exceptions are swallowed here, so outside TylkoNaglowek a failed or slow
          // "scomm" does not stop the receipt.
          requestName = Marshal.StringToHGlobalAnsi("scomm");
          hRequest = POS_CreateRequest(hLocalDevice, requestName);
          POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
          try
          {
            POS_WaitForRequestCompleted2(hRequest, 3000);
          }
          catch
          {
          }

          // Only when TylkoNaglowek is requested does a failed "scomm" or "hdrset" abort. In
          // other modes the header update is best effort and printing goes on.
          if (CzesciParagonu == WydrukiFiskalne.CzesciParagonu.TylkoNaglowek)
          {
            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
              p.Status = PobierzStatus();
              PosnetStop();
              return;
            }
          }

          requestName = Marshal.StringToHGlobalAnsi("tz");
          // "tz" is read even when "scomm" did not complete OK in the other modes, and in that
          // case the answer is simply whatever the buffer then holds.
          POS_GetResponseValue(hRequest, requestName, buf2, 10);
          s2 = Marshal.PtrToStringAnsi(buf2);
          POS_DestroyRequest(hRequest);


          // "T", "t" or "1" in "tz" permits the header write. Any other answer aborts a
          // TylkoNaglowek run with the message about non-zero totalizers. Other modes skip the
          // header change silently.
          if (s2 == "T" || s2 == "t" || s2 == "1")
          {
            requestName = Marshal.StringToHGlobalAnsi("hdrset");
            hRequest = POS_CreateRequest(hLocalDevice, requestName);
            requestName = Marshal.StringToHGlobalAnsi("tx");
            // The trimmed header is sent as the "tx" parameter of "hdrset".
            requestName2 = p.Naglowek;
            requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
            POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            try
            {
              POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch
            {
            }

            if (CzesciParagonu == WydrukiFiskalne.CzesciParagonu.TylkoNaglowek)
            {
              if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
              {
                p.Status = PobierzStatus();
                PosnetStop();
                return;
              }
            }
            // Outside TylkoNaglowek the "hdrset" request is destroyed whether or not it succeeded.
            POS_DestroyRequest(hRequest);
          }
          else if (CzesciParagonu == WydrukiFiskalne.CzesciParagonu.TylkoNaglowek)
          {
            p.Status = "-2 Niezerowe totalizery! Należy wykonać raport dobowy";
            PosnetStop();
            return;
          }
        }
      }

      // TylkoNaglowek stops after the header step and reports "0 OK" without printing any line.
      // It goes through this method only for the header update.
      if (CzesciParagonu == WydrukiFiskalne.CzesciParagonu.TylkoNaglowek)
      {
        p.Status = "0 OK";
        PosnetStop();
        return;
      }

      // A receipt sent in parts does only the part it is given; CalyParagon does all of them.
      bool Otwieraj = CzesciParagonu == WydrukiFiskalne.CzesciParagonu.CalyParagon || CzesciParagonu == WydrukiFiskalne.CzesciParagonu.NaglowekParagonu;
      // For example, LinieParagonu makes only Linie true, so no "trinit" is sent, lines are
      // printed, no discount is given, and the method returns "0 OK" before the payments.
      // CalyParagon makes all four flags true.
      bool Linie = CzesciParagonu == WydrukiFiskalne.CzesciParagonu.CalyParagon || CzesciParagonu == WydrukiFiskalne.CzesciParagonu.LinieParagonu;
      bool Rabat = CzesciParagonu == WydrukiFiskalne.CzesciParagonu.CalyParagon || CzesciParagonu == WydrukiFiskalne.CzesciParagonu.RabatDok;
      bool Zamykaj = CzesciParagonu == WydrukiFiskalne.CzesciParagonu.CalyParagon || CzesciParagonu == WydrukiFiskalne.CzesciParagonu.StopkaParagonu;
      // Cancelling sends no request of its own here. It hands over to PosnetStopParagon and
      // reports "0 OK" without looking at the result.
      if (CzesciParagonu == WydrukiFiskalne.CzesciParagonu.AnulowanieParagonu)
      {
        PosnetStopParagon();
        p.Status = "0 OK";
        return;
      }

      // An empty record list is rejected only when lines are to be sent. The header-only,
      // discount-only and footer-only parts may arrive with no records.
      if (p.Rekordy.Length < 1 && Linie)
      {
        p.Status = "-2 Brak pozycji w paragonie!";
        PosnetStop();
        return;
      }

      // Seven 10-character ANSI buffers receive the rates of slots "va" to "vg". Each read below
      // copies at most 10 characters.
      string va = "          ";
      IntPtr va_ptr = Marshal.StringToHGlobalAnsi(va);

      string vb = "          ";
      IntPtr vb_ptr = Marshal.StringToHGlobalAnsi(vb);

      string vc = "          ";
      IntPtr vc_ptr = Marshal.StringToHGlobalAnsi(vc);

      string vd = "          ";
      IntPtr vd_ptr = Marshal.StringToHGlobalAnsi(vd);

      string ve = "          ";
      IntPtr ve_ptr = Marshal.StringToHGlobalAnsi(ve);

      string vf = "          ";
      IntPtr vf_ptr = Marshal.StringToHGlobalAnsi(vf);

      string vg = "          ";
      IntPtr vg_ptr = Marshal.StringToHGlobalAnsi(vg);

      // "vatget" reads the device rate table. Its handle stays open through all seven reads and is
      // destroyed only after the duplicate-zero pass.
      requestName = Marshal.StringToHGlobalAnsi("vatget");
      hRequest = POS_CreateRequest(hLocalDevice, requestName);
      POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
      try
      {
        POS_WaitForRequestCompleted2(hRequest, 3000);
      }
      catch (Exception e)
      {
        p.Status = "-4 " + e.Message;
        PosnetStop();
        return;
      }

      if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
      {
        p.Status = PobierzStatus();
        PosnetStop();
        return;
      }

      requestName = Marshal.StringToHGlobalAnsi("va");
      POS_GetResponseValue(hRequest, requestName, va_ptr, 10);
      // The comma is replaced with a dot so InvariantCulture can parse the rate. A slot whose rate
      // is exactly 100 becomes "-1", so an item matches it only if its Stawka is -1; for example
      // "100.00" turns into "-1". A value that does not parse throws out of the method, because
      // these conversions have no try.
      va = Marshal.PtrToStringAnsi(va_ptr).Trim().Replace(',', '.');
      if (Convert.ToDecimal(va, CultureInfo.InvariantCulture) == 100)
      {
        va = "-1";
      }

      requestName = Marshal.StringToHGlobalAnsi("vb");
      POS_GetResponseValue(hRequest, requestName, vb_ptr, 10);
      vb = Marshal.PtrToStringAnsi(vb_ptr).Trim().Replace(',', '.');
      if (Convert.ToDecimal(vb, CultureInfo.InvariantCulture) == 100)
      {
        vb = "-1";
      }

      requestName = Marshal.StringToHGlobalAnsi("vc");
      POS_GetResponseValue(hRequest, requestName, vc_ptr, 10);
      vc = Marshal.PtrToStringAnsi(vc_ptr).Trim().Replace(',', '.');
      if (Convert.ToDecimal(vc, CultureInfo.InvariantCulture) == 100)
      {
        vc = "-1";
      }

      requestName = Marshal.StringToHGlobalAnsi("vd");
      POS_GetResponseValue(hRequest, requestName, vd_ptr, 10);
      vd = Marshal.PtrToStringAnsi(vd_ptr).Trim().Replace(',', '.');
      if (Convert.ToDecimal(vd, CultureInfo.InvariantCulture) == 100)
      {
        vd = "-1";
      }

      requestName = Marshal.StringToHGlobalAnsi("ve");
      POS_GetResponseValue(hRequest, requestName, ve_ptr, 10);
      ve = Marshal.PtrToStringAnsi(ve_ptr).Trim().Replace(',', '.');
      if (Convert.ToDecimal(ve, CultureInfo.InvariantCulture) == 100)
      {
        ve = "-1";
      }

      requestName = Marshal.StringToHGlobalAnsi("vf");
      POS_GetResponseValue(hRequest, requestName, vf_ptr, 10);
      vf = Marshal.PtrToStringAnsi(vf_ptr).Trim().Replace(',', '.');
      if (Convert.ToDecimal(vf, CultureInfo.InvariantCulture) == 100)
      {
        vf = "-1";
      }

      requestName = Marshal.StringToHGlobalAnsi("vg");
      POS_GetResponseValue(hRequest, requestName, vg_ptr, 10);
      vg = Marshal.PtrToStringAnsi(vg_ptr).Trim().Replace(',', '.');
      if (Convert.ToDecimal(vg, CultureInfo.InvariantCulture) == 100)
      {
        vg = "-1";
      }

      // When several of the slots va to vf read "0.00", every one but the earliest is turned into
      // "-2", so only one slot keeps the 0% rate. For example, va "23.00", vb "0.00" and vd "0.00"
      // leave vb as the 0% slot and set vd to "-2". vg takes no part in this pass.
      if (vf == "0.00")
      {
        if (ve == "0.00" || vd == "0.00" || vc == "0.00" || vb == "0.00" || va == "0.00")
        {
          vf = "-2";
        }
      }
      if (ve == "0.00")
      {
        if (vd == "0.00" || vc == "0.00" || vb == "0.00" || va == "0.00")
        {
          ve = "-2";
        }
      }
      if (vd == "0.00")
      {
        if (vc == "0.00" || vb == "0.00" || va == "0.00")
        {
          vd = "-2";
        }
      }
      if (vc == "0.00")
      {
        if (vb == "0.00" || va == "0.00")
        {
          vc = "-2";
        }
      }
      if (vb == "0.00" && va == "0.00")
      {
        vb = "-2";
      }


      if (vf == "0,00")
      {
        if (ve == "0,00" || vd == "0,00" || vc == "0,00" || vb == "0,00" || va == "0,00")
        {
          vf = "-2";
        }
      }
      if (ve == "0,00")
      {
        if (vd == "0,00" || vc == "0,00" || vb == "0,00" || va == "0,00")
        {
          ve = "-2";
        }
      }
      if (vd == "0,00")
      {
        if (vc == "0,00" || vb == "0,00" || va == "0,00")
        {
          vd = "-2";
        }
      }
      if (vc == "0,00")
      {
        if (vb == "0,00" || va == "0,00")
        {
          vc = "-2";
        }
      }
      if (vb == "0,00" && va == "0,00")
      {
        vb = "-2";
      }



      // The rate strings are kept after the request is destroyed. The rate lookup for every line
      // reads them, as does the error message for an unknown rate.
      POS_DestroyRequest(hRequest);

      // These are the deposit totals from the trpack records. DodatkowaKaucja sums Wartosc where
      // Ilosc is positive, and OdjetaKaucja sums the absolute Wartosc where Ilosc is negative.
      // Both adjust "to" in trend and are sent there as "op" and "om".
      decimal DodatkowaKaucja = 0.0m;
      decimal OdjetaKaucja = 0.0m;
      // Anull stays true only when there is at least one record and every record is a deposit, and
      // czyKaucja is true if any record is one. For example, [deposit, deposit] gives Anull true,
      // [item, deposit] gives Anull false and czyKaucja true, and no records gives Anull false and
      // czyKaucja false.
      Boolean Anull = p.Rekordy.Length > 0;
      Boolean czyKaucja = false;

      for (i = 0; i < p.Rekordy.Length; i++)
      {
        if (p.Rekordy[i].CzyKaucja == false)
        {
          Anull = false;
        }
        if (p.Rekordy[i].CzyKaucja == true)
        {
          czyKaucja = true;
        }
      }

      // A receipt with ordinary items opens with "trinit" and "bm" set to "0", while a
      // deposit-only receipt opens with "trpackinit".
      if (Otwieraj)
      {
        if (Anull == false)
        {
          requestName = Marshal.StringToHGlobalAnsi("trinit");
          hRequest = POS_CreateRequest(hLocalDevice, requestName);
          requestName = Marshal.StringToHGlobalAnsi("bm");
          requestName2 = "0";
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        }
        else
        {
          requestName = Marshal.StringToHGlobalAnsi("trpackinit");
          hRequest = POS_CreateRequest(hLocalDevice, requestName);
        }
        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
        try
        {
          POS_WaitForRequestCompleted2(hRequest, 3000);
        }
        catch (Exception e)
        {
          p.Status = "-4 " + e.Message;
          PosnetStop();
          return;
        }

        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
        {
          p.Status = PobierzStatus();
          PosnetStop();
          return;
        }
        POS_DestroyRequest(hRequest);
      }

      // Linie is part of the loop condition. When it is false no record is sent, and the deposit
      // totals stay zero for this call.
      for (i = 0; Linie && i < p.Rekordy.Length; i++)
      {
        if (p.Rekordy[i].CzyKaucja == false)
        {
          requestName = Marshal.StringToHGlobalAnsi("trline");
          hRequest = POS_CreateRequest(hLocalDevice, requestName);
          // The "op" text is Opis followed straight by "Nr seryjny " and the serial number, with
          // no separator, and it is cut to 50 characters. When both are empty no "op" parameter is
          // pushed.
          string op = "";
          try
          {
            if (p.Rekordy[i].Opis != "")
            {
              op += p.Rekordy[i].Opis;
            }
          }
          catch
          {
          }
          try
          {
            if (!string.IsNullOrEmpty(p.Rekordy[i].NrSeryjny))
            {
              op = op + "Nr seryjny " + p.Rekordy[i].NrSeryjny;
            }
          }
          catch
          {
          }
          if (op != "")
          {
            if (op.Length > 50)
            {
              op = op.Substring(0, 50);
            }
            requestName = Marshal.StringToHGlobalAnsi("op");
            requestName2 = op;
            requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
            POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
          }
          requestName = Marshal.StringToHGlobalAnsi("na");
          // The line name is the trimmed NazwaFormat when it has text, otherwise NrPlu, a space
          // and Nazwa, trimmed and cut to 40 characters. For example, NrPlu "12" and Nazwa "Chleb"
          // give "12 Chleb".
          if (p.Rekordy[i].NazwaFormat.Trim() != "")
          {
            requestName2 = p.Rekordy[i].NazwaFormat.Trim();
          }
          else
          {
            requestName2 = (p.Rekordy[i].NrPlu + " " + p.Rekordy[i].Nazwa).Trim();
          }
          if (requestName2.Length > 40)
          {
            requestName2 = requestName2.Substring(0, 40);
          }
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

          requestName = Marshal.StringToHGlobalAnsi("il");
          // The quantity is formatted in the current culture and any decimal comma becomes a dot,
          // so 1,5 is sent as "1.5".
          requestName2 = p.Rekordy[i].Ilosc.ToString().Replace(',', '.');
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

          requestName = Marshal.StringToHGlobalAnsi("pr");
          // Money goes to the device as a whole number of hundredths, rounded by the "0" format.
          // For example, a price of 4.99 is sent as "499".
          requestName2 = (p.Rekordy[i].CenaPrzedRabatem * 100).ToString("0");
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

          // A lower Wartosc sends the difference as a "rw" discount. A higher Wartosc sends "rd"
          // set to "N" together with the difference. For example, 10.00 before and 8.50 after
          // gives "rw" "150"; equal values send neither.
          if (p.Rekordy[i].WartoscPrzedRabatem != p.Rekordy[i].Wartosc)
          {
            if (p.Rekordy[i].WartoscPrzedRabatem > p.Rekordy[i].Wartosc)
            {
              requestName = Marshal.StringToHGlobalAnsi("rw");
              requestName2 = ((p.Rekordy[i].WartoscPrzedRabatem - p.Rekordy[i].Wartosc) * 100).ToString("0");
              requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
              POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
            }
            else
            {
              requestName = Marshal.StringToHGlobalAnsi("rd");
              requestName2 = "N";
              requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
              POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

              requestName = Marshal.StringToHGlobalAnsi("rw");
              requestName2 = ((p.Rekordy[i].Wartosc - p.Rekordy[i].WartoscPrzedRabatem) * 100).ToString("0");
              requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
              POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
            }
          }

          // "vt" is the rate slot index from 0 to 6. The letters A to G map straight to it. "23_2"
          // and "8_2" take the first of slots e, f and g (4, 5, 6) whose rate is 23 or 8. Any
          // other letter leaves the index empty and leads to the unknown-rate error.
          requestName = Marshal.StringToHGlobalAnsi("vt");
          requestName2 = "";
          if (p.Rekordy[i].StawkaLitera != "")
          {
            switch (p.Rekordy[i].StawkaLitera)
            {
              case "A":
                requestName2 = "0";
                break;
              case "B":
                requestName2 = "1";
                break;
              case "C":
                requestName2 = "2";
                break;
              case "D":
                requestName2 = "3";
                break;
              case "E":
                requestName2 = "4";
                break;
              case "F":
                requestName2 = "5";
                break;
              case "G":
                requestName2 = "6";
                break;
              case "23_2":
                if (Convert.ToDecimal(ve, CultureInfo.InvariantCulture) == 23)
                {
                  requestName2 = "4";
                }
                else if (Convert.ToDecimal(vf, CultureInfo.InvariantCulture) == 23)
                {
                  requestName2 = "5";
                }
                else if (Convert.ToDecimal(vg, CultureInfo.InvariantCulture) == 23)
                {
                  requestName2 = "6";
                }
                break;
              case "8_2":
                if (Convert.ToDecimal(ve, CultureInfo.InvariantCulture) == 8)
                {
                  requestName2 = "4";
                }
                else if (Convert.ToDecimal(vf, CultureInfo.InvariantCulture) == 8)
                {
                  requestName2 = "5";
                }
                else if (Convert.ToDecimal(vg, CultureInfo.InvariantCulture) == 8)
                {
                  requestName2 = "6";
                }
                break;
            }
          }
          else
          {
            // With no letter given, the numeric rate is compared with the slots in order, and the
            // empty-string test keeps the first match. For example, Stawka 8 with va 23 and vb 8
            // sends "1". The slots marked "-1" and "-2" cannot match an ordinary rate.
            if (p.Rekordy[i].Stawka == Convert.ToDecimal(va, CultureInfo.InvariantCulture) & requestName2 == "")
            {
              requestName2 = "0";
            }
            if (p.Rekordy[i].Stawka == Convert.ToDecimal(vb, CultureInfo.InvariantCulture) & requestName2 == "")
            {
              requestName2 = "1";
            }
            if (p.Rekordy[i].Stawka == Convert.ToDecimal(vc, CultureInfo.InvariantCulture) & requestName2 == "")
            {
              requestName2 = "2";
            }
            if (p.Rekordy[i].Stawka == Convert.ToDecimal(vd, CultureInfo.InvariantCulture) & requestName2 == "")
            {
              requestName2 = "3";
            }
            if (p.Rekordy[i].Stawka == Convert.ToDecimal(ve, CultureInfo.InvariantCulture) & requestName2 == "")
            {
              requestName2 = "4";
            }
            if (p.Rekordy[i].Stawka == Convert.ToDecimal(vf, CultureInfo.InvariantCulture) & requestName2 == "")
            {
              requestName2 = "5";
            }
            if (p.Rekordy[i].Stawka == Convert.ToDecimal(vg, CultureInfo.InvariantCulture) & requestName2 == "")
            {
              requestName2 = "6";
            }
          }
          if (requestName2 == "")
          {
            // The message lists the rate strings as read and marked, including any "-1" or "-2",
            // so the mismatch can be compared by eye. Lines already sent stay sent before
            // PosnetStopParagon runs.
            p.Status = "-2 Nieznana stawka VAT! Stawka: " + p.Rekordy[i].Stawka.ToString() + "(" + p.Rekordy[i].StawkaLitera + "), w drukarce: " + va + " " + vb + " " + vc + " " + vd + " " + ve + " " + vf + " " + vg;
            PosnetStopParagon();
            return;
          }
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
          POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
          try
          {
            POS_WaitForRequestCompleted2(hRequest, 3000);
          }
          catch (Exception e)
          {
            p.Status = "-4 " + e.Message;
            PosnetStopParagon();
            return;
          }

          if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
          {
            p.Status = PobierzStatus();
            PosnetStopParagon();
            return;
          }
          POS_DestroyRequest(hRequest);
        }


        else
        {
          // A deposit record is sent as "trpack" instead of "trline". Its name is the trimmed
          // NrPlu, "ne" is "0" for a positive quantity and "1" otherwise, "il" is the absolute
          // quantity and "pr" is Cena in hundredths. For example, Ilosc -2 sends "ne" "1" and "il"
          // "2.000".
          requestName = Marshal.StringToHGlobalAnsi("trpack");
          hRequest = POS_CreateRequest(hLocalDevice, requestName);

          if (p.Rekordy[i].NrPlu != "")
          {
            requestName = Marshal.StringToHGlobalAnsi("na");
            requestName2 = p.Rekordy[i].NrPlu.Trim();
            requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
            POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
          }

          requestName = Marshal.StringToHGlobalAnsi("ne");
          if (p.Rekordy[i].Ilosc > 0.0m)
          {
            requestName2 = "0";
          }
          else
          {
            requestName2 = "1";
          }
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

          requestName = Marshal.StringToHGlobalAnsi("il");
          // The quantity is formatted with three decimals in the current culture and the separator
          // is forced to a dot.
          requestName2 = Math.Abs(p.Rekordy[i].Ilosc).ToString("0.000").Replace(',','.');
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

          requestName = Marshal.StringToHGlobalAnsi("pr");
          requestName2 = (p.Rekordy[i].Cena * 100).ToString("0");
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

          POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
          try
          {
            POS_WaitForRequestCompleted2(hRequest, 3000);
          }
          catch (Exception e)
          {
            p.Status = "-4 " + e.Message;
            PosnetStopParagon();
            return;
          }

          if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
          {
            p.Status = PobierzStatus();
            PosnetStopParagon();
            return;
          }
          POS_DestroyRequest(hRequest);

          // A deposit is added to the totals only after its trpack succeeds. A zero quantity is
          // added to neither total.
          if (p.Rekordy[i].Ilosc > 0.0m)
          {
            DodatkowaKaucja = DodatkowaKaucja + p.Rekordy[i].Wartosc;
          }
          if (p.Rekordy[i].Ilosc < 0.0m)
          {
            OdjetaKaucja = OdjetaKaucja + Math.Abs(p.Rekordy[i].Wartosc);
          }
        }
      }

      // The document discount goes after the lines and before the payments, as on tickets.
      if (Rabat && p.RabatDokWartosc > 0)
      {
        // The document discount is sent only when positive. PosnetPostRequestWithStatus does the
        // post and wait, and a non-zero result counts as failure. RabatDokNazwa is sent without
        // trimming or a length limit.
        requestName = Marshal.StringToHGlobalAnsi("trdiscntbill");
        hRequest = POS_CreateRequest(hLocalDevice, requestName);
        requestName = Marshal.StringToHGlobalAnsi("na");
        requestName2_ptr = Marshal.StringToHGlobalAnsi(p.RabatDokNazwa);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        requestName = Marshal.StringToHGlobalAnsi("rw");
        requestName2_ptr = Marshal.StringToHGlobalAnsi((p.RabatDokWartosc * 100).ToString("0"));
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        if (PosnetPostRequestWithStatus() != 0)
        {
          p.Status = PobierzStatus();
          PosnetStopParagon();
          return;
        }
        POS_DestroyRequest(hRequest);
      }

      // The payments, the footer and trend close the receipt; the closing part carries "suma".
      if (!Zamykaj)
      {
        // Parts other than the closing one stop here with "0 OK", and the transaction they opened
        // or extended is left for a later call to finish.
        p.Status = "0 OK";
        PosnetStop();
        return;
      }

      // The sum of the "wa" values sent, in hundredths, goes to trend as "fp".
      Int32 TotalSprzed = 0;
      for (i = 0; i < p.Platnosci.Length; i++)
      {
        requestName = Marshal.StringToHGlobalAnsi("trpayment");
        hRequest = POS_CreateRequest(hLocalDevice, requestName);
        requestName = Marshal.StringToHGlobalAnsi("ty");
        // "ty" starts at "6" for any unknown Forma. Then "cs" gives "0", "dc" and "cc" give "2",
        // "vc" gives "4", "vs" and "vr" give "7", and "ot" gives "6". When the name is the default
        // word for its form, compared in lower case, it is blanked on the caller's object. For
        // example, a cash payment named "Gotówka" sends an empty "na".
        requestName2 = "6";
        if (p.Platnosci[i].Forma == "cs")
        {
          requestName2 = "0";
          if (p.Platnosci[i].Nazwa.ToLower() == "gotówka")
          {
            p.Platnosci[i].Nazwa = "";
          }
        }
        if (p.Platnosci[i].Forma == "dc")
        {
          requestName2 = "2";
          if (p.Platnosci[i].Nazwa.ToLower() == "karta")
          {
            p.Platnosci[i].Nazwa = "";
          }
        }
        if (p.Platnosci[i].Forma == "cc")
        {
          requestName2 = "2";
          if (p.Platnosci[i].Nazwa.ToLower() == "karta")
          {
            p.Platnosci[i].Nazwa = "";
          }
        }
        if (p.Platnosci[i].Forma == "vc")
        {
          requestName2 = "4";
          if (p.Platnosci[i].Nazwa.ToLower() == "bon")
          {
            p.Platnosci[i].Nazwa = "";
          }
        }
        if (p.Platnosci[i].Forma == "vs")
        {
          requestName2 = "7";
          if (p.Platnosci[i].Nazwa.ToLower() == "voucher")
          {
            p.Platnosci[i].Nazwa = "";
          }
        }
        if (p.Platnosci[i].Forma == "vr")
        {
          requestName2 = "7";
          if (p.Platnosci[i].Nazwa.ToLower() == "voucher")
          {
            p.Platnosci[i].Nazwa = "";
          }
        }
        if (p.Platnosci[i].Forma == "ot")
        {
          requestName2 = "6";
          if (p.Platnosci[i].Nazwa.ToLower() == "inna")
          {
            p.Platnosci[i].Nazwa = "";
          }
          if (p.Platnosci[i].Nazwa.ToLower() == "inne")
          {
            p.Platnosci[i].Nazwa = "";
          }          
        }
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

        requestName = Marshal.StringToHGlobalAnsi("na");
        requestName2 = p.Platnosci[i].Nazwa;
        // The payment name is cut to 25 characters before it is sent.
        if (requestName2.Length > 25)
        {
          requestName2 = requestName2.Substring(0, 25);
        }
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

        requestName = Marshal.StringToHGlobalAnsi("wa");
        // For example, a payment of 20.00 is sent as "2000" and adds 2000 to TotalSprzed.
        requestName2 = (p.Platnosci[i].Wartosc * 100).ToString("0");
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        // The total adds the same text that is sent as "wa", e.g. 0.125 sends and adds 13.
        TotalSprzed += Convert.ToInt32(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
        try
        {
          POS_WaitForRequestCompleted2(hRequest, 3000);
        }
        catch (Exception e)
        {
          p.Status = "-4 " + e.Message;
          PosnetStopParagon();
          return;
        }

        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
        {
          p.Status = PobierzStatus();
          PosnetStopParagon();
          return;
        }
        POS_DestroyRequest(hRequest);
      }


      // A "trnipset" the device rejects does not abort the receipt. It only sets NipError, and the
      // NIP is then printed through the footer fields instead. A wait exception still aborts.
      Boolean NipError = false;
      if (p.NIPKlienta != "")
      {
        requestName = Marshal.StringToHGlobalAnsi("trnipset");
        hRequest = POS_CreateRequest(hLocalDevice, requestName);
        requestName = Marshal.StringToHGlobalAnsi("ni");
        requestName2 = p.NIPKlienta;
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
        try
        {
          POS_WaitForRequestCompleted2(hRequest, 3000);
        }
        catch (Exception e)
        {
          p.Status = "-4 " + e.Message;
          PosnetStopParagon();
          return;
        }

        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
        {
          NipError = true;
        }
        POS_DestroyRequest(hRequest);
      }

      requestName = Marshal.StringToHGlobalAnsi("ftrcfg");
      hRequest = POS_CreateRequest(hLocalDevice, requestName);
      if (NipError == true && p.NIPKlienta != "")
      {
        // A NIP longer than 17 characters is joined with "NIP: " and split after 8 characters
        // across "cn" and "cc". For example, an 18-digit "123456789012345678" gives "NIP: 123" and
        // "456789012345678". A shorter NIP sends "NIP:" and the NIP as they are.
        if (p.NIPKlienta.Length > 17)
        {
          requestName = Marshal.StringToHGlobalAnsi("cn");
          requestName2 = ("NIP: " + p.NIPKlienta).Substring(0, 8);
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
          requestName = Marshal.StringToHGlobalAnsi("cc");
          requestName2 = ("NIP: " + p.NIPKlienta).Substring(8);
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        }
        else
        {
          requestName = Marshal.StringToHGlobalAnsi("cn");
          requestName2 = "NIP:";
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
          requestName = Marshal.StringToHGlobalAnsi("cc");
          requestName2 = p.NIPKlienta;
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        }
      } 
      else 
      {
        // Without the NIP fallback, "cn" carries KasaNumer cut to 8 characters and "cc" carries
        // KasjerNazwa cut to 32.
        requestName = Marshal.StringToHGlobalAnsi("cn");
        if (p.KasaNumer.Length > 8)
        {
          requestName2 = p.KasaNumer.Substring(0, 8);
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        }
        else
        {
          requestName2 = p.KasaNumer;
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        }
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        requestName = Marshal.StringToHGlobalAnsi("cc");
        if (p.KasjerNazwa.Length > 32)
        {
          requestName2 = p.KasjerNazwa.Substring(0, 32);
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        }
        else
        {
          requestName2 = p.KasjerNazwa;
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        }
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
      }
      // "ca" is pushed as "1" in every footer configuration.
      requestName = Marshal.StringToHGlobalAnsi("ca");
      requestName2 = "1";
      requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
      POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

      if (p.NrDokumentu != "")
      {
        // The document number is pushed as "bc" when NrDokumentuJakoPasek is set and as "sn"
        // otherwise. An empty number pushes neither.
        if (p.NrDokumentuJakoPasek)
        {
          requestName = Marshal.StringToHGlobalAnsi("bc");
          requestName2 = p.NrDokumentu;
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        }
        else
        {
          requestName = Marshal.StringToHGlobalAnsi("sn");
          requestName2 = p.NrDokumentu;
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
        }
      }

      // "ln" receives Opis, or a single space when Opis is empty, and "lb" is sent as "0".
      if (p.Opis != "")
      {
        requestName = Marshal.StringToHGlobalAnsi("ln");
        requestName2 = p.Opis;
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
      }
      else
      {
        requestName = Marshal.StringToHGlobalAnsi("ln");
        requestName2 = " ";
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
      }
      requestName = Marshal.StringToHGlobalAnsi("lb");
      requestName2 = "0";
      requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
      POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

      POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
      try
      {
        POS_WaitForRequestCompleted2(hRequest, 3000);
      }
      catch (Exception e)
      {
        p.Status = "-4 " + e.Message;
        PosnetStopParagon();
        return;
      }
      if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
      {
        p.Status = PobierzStatus();
        PosnetStopParagon();
        return;
      }
      POS_DestroyRequest(hRequest);

      requestName = Marshal.StringToHGlobalAnsi("trend");
      hRequest = POS_CreateRequest(hLocalDevice, requestName);
      requestName = Marshal.StringToHGlobalAnsi("to");
      // "to" is the receipt total without the deposits, in hundredths. For example, Suma 12.50
      // with 0.50 of added deposits sends "to" "1200" and "op" "50". Subtracted deposits are added
      // back, and "om" carries them.
      requestName2 = (Convert.ToDecimal(p.Suma - DodatkowaKaucja + OdjetaKaucja) * 100).ToString("0");
      requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
      POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
      if (DodatkowaKaucja > 0.0m)
      {
        requestName = Marshal.StringToHGlobalAnsi("op");
        requestName2 = (Convert.ToDecimal(DodatkowaKaucja) * 100).ToString("0");
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
      }
      if (OdjetaKaucja > 0.0m)
      {
        requestName = Marshal.StringToHGlobalAnsi("om");
        requestName2 = (Convert.ToDecimal(OdjetaKaucja) * 100).ToString("0");
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
      }

      // "fp" is the payment sum gathered above, sent as whole hundredths.
      requestName = Marshal.StringToHGlobalAnsi("fp");
      requestName2 = TotalSprzed.ToString("0");
      requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
      POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
      // "fe" is pushed as "0" exactly when a footer section follows trend. The same condition at
      // the block below then sends deposit lines on mixed receipts, the transaction number, the
      // advance numbers and Opis2, and closes with "trftrend".
      if ((czyKaucja == true && Anull == false) || p.NrTransakcji != "" || p.NrZaliczki != "" || p.Opis2 != "")
      {
        requestName = Marshal.StringToHGlobalAnsi("fe");
        requestName2 = "0";
        requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
        POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
      }

      POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
      try
      {
        POS_WaitForRequestCompleted2(hRequest, 3000);
      }
      catch (Exception e)
      {
        p.Status = "-4 " + e.Message;
        PosnetStopParagon();
        return;
      }
      if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
      {
        p.Status = PobierzStatus();
        PosnetStopParagon();
        return;
      }
      POS_DestroyRequest(hRequest);

      if ((czyKaucja == true && Anull == false) || p.NrTransakcji != "" || p.NrZaliczki != "" || p.Opis2 != "")
      {
        // On a receipt that mixes items and deposits, every deposit record is sent again after
        // trend as "trpackprnend", with the same "na", "ne", "il" and "pr" values as its "trpack".
        if (czyKaucja == true && Anull == false)
        {
          for (i = 0; i < p.Rekordy.Length; i++)
          {
            if (p.Rekordy[i].CzyKaucja == true)
            {
              requestName = Marshal.StringToHGlobalAnsi("trpackprnend");
              hRequest = POS_CreateRequest(hLocalDevice, requestName);

              if (p.Rekordy[i].NrPlu != "")
              {
                requestName = Marshal.StringToHGlobalAnsi("na");
                requestName2 = p.Rekordy[i].NrPlu.Trim();
                requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
                POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
              }

              requestName = Marshal.StringToHGlobalAnsi("ne");
              if (p.Rekordy[i].Ilosc > 0.0m)
              {
                requestName2 = "0";
              }
              else
              {
                requestName2 = "1";
              }
              requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
              POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

              requestName = Marshal.StringToHGlobalAnsi("il");
              requestName2 = Math.Abs(p.Rekordy[i].Ilosc).ToString("0.000").Replace(',', '.');
              requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
              POS_PushRequestParam(hRequest, requestName, requestName2_ptr);

              requestName = Marshal.StringToHGlobalAnsi("pr");
              requestName2 = (p.Rekordy[i].Cena * 100).ToString("0");
              requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
              POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
              POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
              try
              {
                POS_WaitForRequestCompleted2(hRequest, 3000);
              }
              catch (Exception e)
              {
                p.Status = "-4 " + e.Message;
                PosnetStopParagon();
                return;
              }

              if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
              {
                p.Status = PobierzStatus();
                PosnetStopParagon();
                return;
              }
              POS_DestroyRequest(hRequest);
            }
          }
        }

        if (p.NrTransakcji != "")
        {
          // The transaction number goes as one "trftrln" line with "id" "0". Unlike the lines
          // below, it is not split or shortened.
          requestName = Marshal.StringToHGlobalAnsi("trftrln");
          hRequest = POS_CreateRequest(hLocalDevice, requestName);
          requestName = Marshal.StringToHGlobalAnsi("id");
          requestName2 = "0";
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
          requestName = Marshal.StringToHGlobalAnsi("na");
          requestName2 = p.NrTransakcji;
          requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
          POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
          POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
          try
          {
            POS_WaitForRequestCompleted2(hRequest, 3000);
          }
          catch (Exception e)
          {
            p.Status = "-4 " + e.Message;
            PosnetStopParagon();
            return;
          }

          if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
          {
            p.Status = PobierzStatus();
            PosnetStopParagon();
            return;
          }
          POS_DestroyRequest(hRequest);
        }

        if (p.NrZaliczki != "")
        {
          // NrZaliczki is split on '\n', and each piece is cut to 40 characters and sent with "id"
          // "10". With CRLF text each piece keeps its trailing '\r', and a trailing newline adds
          // one empty line.
          foreach (String o in p.NrZaliczki.Split('\n'))
          {
            String o2 = o;

            if (o2.Length > 40)
            {
              o2 = o2.Substring(0, 40);
            }
            requestName = Marshal.StringToHGlobalAnsi("trftrln");
            hRequest = POS_CreateRequest(hLocalDevice, requestName);
            requestName = Marshal.StringToHGlobalAnsi("id");
            requestName2 = "10";
            requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
            POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
            requestName = Marshal.StringToHGlobalAnsi("na");
            requestName2 = o2;
            requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
            POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            try
            {
              POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
              p.Status = "-4 " + e.Message;
              PosnetStopParagon();
              return;
            }

            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
              p.Status = PobierzStatus();
              PosnetStopParagon();
              return;
            }
            POS_DestroyRequest(hRequest);
          }
        }

        if (p.Opis2 != "")
        {
          // Opis2 is split and shortened the same way as the advance numbers, and each piece is
          // sent with "id" "33".
          foreach (String o in p.Opis2.Split('\n'))
          {
            String o2 = o;
            if (o2.Length > 40)
            {
              o2 = o2.Substring(0, 40);
            }
            requestName = Marshal.StringToHGlobalAnsi("trftrln");
            hRequest = POS_CreateRequest(hLocalDevice, requestName);
            requestName = Marshal.StringToHGlobalAnsi("id");
            requestName2 = "33";
            requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
            POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
            requestName = Marshal.StringToHGlobalAnsi("na");
            requestName2 = o2;
            requestName2_ptr = Marshal.StringToHGlobalAnsi(requestName2);
            POS_PushRequestParam(hRequest, requestName, requestName2_ptr);
            POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
            try
            {
              POS_WaitForRequestCompleted2(hRequest, 3000);
            }
            catch (Exception e)
            {
              p.Status = "-4 " + e.Message;
              PosnetStopParagon();
              return;
            }

            if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
            {
              p.Status = PobierzStatus();
              PosnetStopParagon();
              return;
            }
            POS_DestroyRequest(hRequest);
          }
        }

        // "trftrend" ends the footer-line section opened by the "fe" flag on trend. Only the
        // condition block above sends it.
        requestName = Marshal.StringToHGlobalAnsi("trftrend");
        hRequest = POS_CreateRequest(hLocalDevice, requestName);
        POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
        try
        {
          POS_WaitForRequestCompleted2(hRequest, 3000);
        }
        catch (Exception e)
        {
          p.Status = "-4 " + e.Message;
          PosnetStopParagon();
          return;
        }

        if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
        {
          p.Status = PobierzStatus();
          PosnetStopParagon();
          return;
        }
        POS_DestroyRequest(hRequest);
      }




      // After trend, "scnt" is read back and its "bn" answer is copied into a 10-character buffer,
      // at most 10 characters.
      string bn = "          ";
      IntPtr bn_ptr = Marshal.StringToHGlobalAnsi(bn);

      requestName = Marshal.StringToHGlobalAnsi("scnt");
      hRequest = POS_CreateRequest(hLocalDevice, requestName);
      POS_PostRequest(hRequest, POSNET_REQMODE_SPOOL);
      try
      {
        POS_WaitForRequestCompleted2(hRequest, 3000);
      }
      catch (Exception e)
      {
        p.Status = "-4 " + e.Message;
        PosnetStopParagon();
        return;
      }


      // Here a non-OK status ends with PosnetStop, while an exception during the wait still goes
      // through PosnetStopParagon.
      if (POS_GetRequestStatus(hRequest) != POSNET_STATUS_OK)
      {
        p.Status = PobierzStatus();
        PosnetStop();
        return;
      }

      requestName = Marshal.StringToHGlobalAnsi("bn");
      POS_GetResponseValue(hRequest, requestName, bn_ptr, 10);

      bn = Marshal.PtrToStringAnsi(bn_ptr);
      // A deposit-only receipt reports "0" as its number. Otherwise the "bn" text is stored as
      // read, without trimming.
      if (Anull == false)
      {
        p.NrParagonu = bn;
      }
      else
      {
        p.NrParagonu = "0";
      }

      // Only a run that reaches this line and passes all the device checks above reports "0 OK"
      // for the whole or closing part.
      p.Status = "0 OK";
      PosnetStop();
    }
  }
}
