/*
 * Drives a Posnet fiscal printer, through its request helpers, to print three non-fiscal
 * printouts: a card transaction report, a single card payment confirmation, and free text with an
 * optional QR code. Each method follows the same protocol. It calls PosnetStart, sends a login
 * with the cashier name and till number, opens one numbered form with formstart, sends formline
 * and formcmd requests through PosnetPostRequestWithStatus, then finishes with formend and
 * PosnetStop. A non-zero post result copies PobierzStatus into the input object's Status and
 * aborts. After formstart the abort goes through PosnetStopFormatka with the same form number,
 * while a failed formend uses PosnetStop. Only a run that reaches the end sets Status to "0 OK".
 */
using System;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {


        /// <summary>
        /// Prints the card report as form 42. It prints a header naming the report kind and number,
        /// then one block per entry of k.ListaKart. Last come either totals computed here or, when
        /// k.Podsumy has entries, the prepared summaries with an optional DCC section. The form
        /// number string must match in every request of the run and in each PosnetStopFormatka
        /// call, so a change to it has to be made everywhere in this method.
        /// </summary>
        public override void DrukujRaportKart(WydrukiFiskalne.Karty k)
        {



            //uruchomienie drukarki
            if (!PosnetStart())
            {
                // When the printer cannot be started the method leaves without touching k.Status,
                // so the caller sees whatever status the object already held.
                return;
            }



            //przygotowanie nazwy kasjera
            PosnetCreateRequest("login");
            // NazwaKasjera and NumerKasy are read through Length directly, so they must not be
            // null. The name is cut to its first 32 characters.
            if (k.NazwaKasjera.Length > 32)
            {
                PosnetRequestParam("na", k.NazwaKasjera.Substring(0, 32));
            }
            else
            {
                PosnetRequestParam("na", k.NazwaKasjera);
            }

            //przygotowanie numeru kasy
            if (k.NumerKasy.Length > 8)
            {
                // The till number is limited to 8 characters; a 10-character value keeps its first
                // 8 and drops the last 2.
                PosnetRequestParam("nk", k.NumerKasy.Substring(0, 8));
            }
            else
            {
                PosnetRequestParam("nk", k.NumerKasy);
            }

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                // A failed login only records the printer status and does not abort: the form is
                // still started, and if the rest succeeds that status is overwritten with "0 OK"
                // at the end.
                k.Status = PobierzStatus();
            }



            //start wydruku paragonu
            PosnetCreateRequest("formstart");
            // Every request of this report names form 42 in fn, and from here on any failure must
            // close that same form through PosnetStopFormatka("42") before returning.
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fh", "1"); //wydruk podwojny

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                // This pattern repeats after every post below: store the printer status in
                // k.Status, close the open form and return, so nothing further is sent after the
                // first failure.
                k.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }



            //nazwa waluty
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fl", "1");
            // Zmiana equal to "1" selects the end-of-day wording; any other value, including an
            // empty one, selects the per-transaction wording. k.Nazwa is appended to either.
            if (k.Zmiana == "1")
            {
                PosnetRequestParam("s1", "zamknięcia dnia " + k.Nazwa);
            }
            else
            {
                PosnetRequestParam("s1", "transakcji " + k.Nazwa);
            }

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }



            //numer raportu
            if (k.NumerRaportu != "")
            {
                // The report number line is sent only when NumerRaportu is a non-empty string;
                // otherwise the header goes straight to the spacing request.
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "12");
                PosnetRequestParam("s1", "raportu " + k.NumerRaportu);

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }
            }



            //odstępy po nagłówku
            PosnetCreateRequest("formcmd");
            // A formcmd with cm 0 provides the spacing between sections; the same request recurs
            // after the TID/MID header, after each card entry and before the DCC summaries.
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }



            // Running totals for the fallback summary. Ilosc counts every entry including
            // cancelled ones, Kwota is sales minus refunds, KwotaSp holds only sales and KwotaU
            // only refunds. Example: a sale of 10.00, a refund of 3.00 and a cancelled 5.00 give
            // Ilosc 3, Kwota 7.00, KwotaSp 10.00 and KwotaU 3.00.
            decimal Ilosc = 0;
            decimal Kwota = 0;
            decimal KwotaSp = 0;
            decimal KwotaU = 0;
            // Entries are visited in the order the collection's Keys yields them, and each field
            // is read by looking the entry up again with the same key.
            foreach (int i in k.ListaKart.Keys)
            {

                // TID and MID are printed once, inside the block of the entry whose key is 1,
                // ahead of that entry's own lines; if no key equals 1 they are not printed at all.
                if (i == 1)
                {
                    //przygotowanie danych
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "63");
                    // Label and value travel in one s1 parameter separated by a newline, the same
                    // way other two-part lines in this file are built.
                    PosnetRequestParam("s1", "TID:\n" + k.ListaKart[i].TID);

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }



                    //przygotowanie danych
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "63");
                    PosnetRequestParam("s1", "MID:\n" + k.ListaKart[i].MID);

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }

                    //odstępy po nagłówku
                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("cm", "0");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }



                //data/czas transakcji
                if (k.ListaKart[i].Data.Length >= 6 && k.ListaKart[i].Godzina.Length >= 6)
                {
                    //przygotowanie danych
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "9");
                    // Data and Godzina are read as six-character groups. Data d1..d6 becomes
                    // "20"+d1d2+"-"+d3d4+"-"+d5d6, and Godzina h1..h6 becomes h1h2:h3h4:h5h6, with
                    // the two parts joined by a newline. Characters past the sixth are ignored.
                    // The length check above skips the whole line when either string is shorter
                    // than six, which keeps Substring from throwing.
                    PosnetRequestParam("s1", "20" + k.ListaKart[i].Data.Substring(0, 2) + "-" + k.ListaKart[i].Data.Substring(2, 2) + "-" + k.ListaKart[i].Data.Substring(4, 2) + "\n" + k.ListaKart[i].Godzina.Substring(0, 2) + ":" + k.ListaKart[i].Godzina.Substring(2, 2) + ":" + k.ListaKart[i].Godzina.Substring(4, 2));

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }



                //kwota transakcja/zwrot
                if (k.ListaKart[i].Anulowanie == "1")
                {
                    //przygotowanie danych
                    PosnetCreateRequest("formline");
                    // A cancelled entry (Anulowanie "1") gets a line with fl 50 and no s1 text, so
                    // its amount is not printed here. It still appears in the card line below and
                    // is counted in Ilosc.
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "50");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }
                else
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    // For entries that are not cancelled, Zwrot "1" picks fl 39 instead of 38; the
                    // s1 text is the raw Kwota and Waluta strings with no formatting.
                    if (k.ListaKart[i].Zwrot == "1")
                    {
                        PosnetRequestParam("fl", "39");
                    }
                    else
                    {
                        PosnetRequestParam("fl", "38");
                    }
                    PosnetRequestParam("s1", k.ListaKart[i].Kwota + " " + k.ListaKart[i].Waluta);

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }



                //numer karty/czytnik/kwota/waluta
                Ilosc++;
                // Ilosc is raised before this test, so cancelled entries count as transactions
                // while their amounts are left out of every sum.
                if (k.ListaKart[i].Anulowanie != "1")
                {
                    if (k.ListaKart[i].Zwrot == "1")
                    {
                        try
                        {
                            // Kwota is converted after replacing the dot with a comma, so "12.50"
                            // is parsed as "12,50" under the current culture. A value that fails
                            // to convert throws, the empty catch swallows it, and that entry adds
                            // nothing to this total.
                            Kwota -= Convert.ToDecimal(k.ListaKart[i].Kwota.Replace('.', ','));
                        }
                        catch { }
                        try
                        {
                            // Each total is converted in its own try, but both parse the same
                            // string the same way, so they succeed or fail together.
                            KwotaU += Convert.ToDecimal(k.ListaKart[i].Kwota.Replace('.', ','));
                        }
                        catch { }
                    }
                    else
                    {
                        try
                        {
                            // Sales add to both the net total Kwota and the sales total KwotaSp,
                            // mirroring the refund branch above, which subtracts from Kwota and
                            // adds to KwotaU.
                            Kwota += Convert.ToDecimal(k.ListaKart[i].Kwota.Replace('.', ','));
                        }
                        catch { }
                        try
                        {
                            KwotaSp += Convert.ToDecimal(k.ListaKart[i].Kwota.Replace('.', ','));
                        }
                        catch { }
                    }
                }



                //przygotowanie danych
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "10");
                // When WalutaDCC is empty the card line shows the base Kwota and Waluta. Otherwise
                // KwotaDCC and WalutaDCC take their place, with the card number and reader
                // unchanged.
                if (k.ListaKart[i].WalutaDCC == "")
                {
                    PosnetRequestParam("s1", k.ListaKart[i].NumerKarty + " " + k.ListaKart[i].Czytnik + " " + k.ListaKart[i].Kwota + " " + k.ListaKart[i].Waluta);
                }
                else
                {
                    PosnetRequestParam("s1", k.ListaKart[i].NumerKarty + " " + k.ListaKart[i].Czytnik + " " + k.ListaKart[i].KwotaDCC + " " + k.ListaKart[i].WalutaDCC);
                }

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }



                //autoryzacja/potwierdzenie/rodzaj karty
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "10");
                // Authorization code, confirmation number and card name are joined with single
                // spaces on one line; empty fields leave consecutive spaces.
                PosnetRequestParam("s1", k.ListaKart[i].KodAutoryzacji + " " + k.ListaKart[i].NumerPotwierdzenia + " " + k.ListaKart[i].NazwaKarty);

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }



                //odstępy po każdej karcie
                PosnetCreateRequest("formcmd");
                // Each entry's block ends with this spacing request, so consecutive entries are
                // always separated the same way.
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("cm", "0");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }
            }



            // With no prepared summaries the totals gathered in the loop are printed. Otherwise
            // those totals are not used, and the strings in Podsumy, and possibly PodsumyDCC, are
            // printed instead.
            if (k.Podsumy.Count == 0)
            {

                //liczba transakcji
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "27");
                // Ilosc is a decimal, so it is formatted with "0" to print as a whole number such
                // as 3.
                PosnetRequestParam("s1", "transakcji: " + Ilosc.ToString("0"));

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }



                //suma transakcji
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "35");
                // Totals are formatted with two decimals and any comma turned into a dot, so a net
                // total of 7 prints as "7.00 PLN" whether the culture uses a comma or a dot. The
                // currency text is fixed to PLN regardless of the entries' Waluta.
                PosnetRequestParam("s1", "transakcji: " + Kwota.ToString("0.00").Replace(',', '.') + " PLN");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }



                //suma sprzedaży
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "35");
                PosnetRequestParam("s1", "sprzedaży: " + KwotaSp.ToString("0.00").Replace(',', '.') + " PLN");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }



                //suma uznań
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "35");
                PosnetRequestParam("s1", "uznań: " + KwotaU.ToString("0.00").Replace(',', '.') + " PLN");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

            }
            else
            {

                //nagłówek
                PosnetCreateRequest("formline");
                // Summary section header; the same fl 69 is used for each summary type line below.
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "69");
                PosnetRequestParam("s1", "PODSUMOWANIE");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }



                //odstęp po nagłówku
                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("cm", "0");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }



                // Each prepared summary supplies its own Typ, Ilosc and Kwota strings, which are
                // sent as they are, with no formatting or computation here.
                foreach (int i in k.Podsumy.Keys)
                {

                    //typ + ilość suma podsumy
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "69");
                    PosnetRequestParam("s1", k.Podsumy[i].Typ);

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }



                    //liczba transakcji
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "27");
                    PosnetRequestParam("s1", k.Podsumy[i].Ilosc);

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }



                    //suma
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "35");
                    PosnetRequestParam("s1", k.Podsumy[i].Kwota);

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }



                // The DCC block exists only within the prepared-summary branch and is printed only
                // when PodsumyDCC has entries. It repeats the spacing, header and per-summary
                // lines using the DCC collection.
                if (k.PodsumyDCC.Count > 0)
                {

                    //odstęp po transakcji
                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("cm", "0");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }



                    //nagłówek DCC
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "69");
                    PosnetRequestParam("s1", "w tym DCC:");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }



                    //odstęp po nagłówku
                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("cm", "0");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }



                    foreach (int i in k.PodsumyDCC.Keys)
                    {

                        //typ + ilość suma podsumy
                        PosnetCreateRequest("formline");
                        PosnetRequestParam("fn", "42");
                        PosnetRequestParam("fl", "69");
                        PosnetRequestParam("s1", k.PodsumyDCC[i].Typ);

                        //przekazanie danych do drukarki
                        if (PosnetPostRequestWithStatus() != 0)
                        {
                            k.Status = PobierzStatus();
                            PosnetStopFormatka("42");
                            return;
                        }



                        //liczba transakcji
                        PosnetCreateRequest("formline");
                        PosnetRequestParam("fn", "42");
                        PosnetRequestParam("fl", "27");
                        // As in the main summaries, the DCC count and amount are strings passed
                        // straight into s1.
                        PosnetRequestParam("s1", k.PodsumyDCC[i].Ilosc);

                        //przekazanie danych do drukarki
                        if (PosnetPostRequestWithStatus() != 0)
                        {
                            k.Status = PobierzStatus();
                            PosnetStopFormatka("42");
                            return;
                        }



                        //suma
                        PosnetCreateRequest("formline");
                        PosnetRequestParam("fn", "42");
                        PosnetRequestParam("fl", "35");
                        PosnetRequestParam("s1", k.PodsumyDCC[i].Kwota);

                        //przekazanie danych do drukarki
                        if (PosnetPostRequestWithStatus() != 0)
                        {
                            k.Status = PobierzStatus();
                            PosnetStopFormatka("42");
                            return;
                        }
                    }
                }

            }



            //stopka paragonu
            PosnetCreateRequest("formend");
            // A failure on formend is handled with PosnetStop rather than PosnetStopFormatka, as
            // in the other two methods.
            PosnetRequestParam("fn", "42");

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStop();
                return;
            }



            //zakonczenie
            k.Status = "0 OK";
            // Status becomes "0 OK" only after formend succeeded, which also replaces any status
            // stored by a failed login.
            PosnetStop();
        }



        /// <summary>
        /// Prints one card payment confirmation as form 22. The header value FH is derived from
        /// Wynik and Zwrot, then reused to choose the result line. Optional lines follow for DCC,
        /// signature, PIN, the "M" reader, mobile confirmation, extra text, AID, ATC, TC, AAC and a
        /// multi-line description. The footer and the signature block differ for copies.
        /// </summary>
        public override void DrukujPotwierdzenieKarty(WydrukiFiskalne.Karta k)
        {

            //uruchomienie drukarki
            if (!PosnetStart())
            {
                // As in the report, a failed start returns with k.Status untouched.
                return;
            }



            //przygotowanie nazwy kasjera
            PosnetCreateRequest("login");
            if (k.NazwaKasjera.Length > 32)
            {
                PosnetRequestParam("na", k.NazwaKasjera.Substring(0, 32));
            }
            else
            {
                PosnetRequestParam("na", k.NazwaKasjera);
            }

            //przygotowanie numeru kasy
            if (k.NumerKasy.Length > 8)
            {
                PosnetRequestParam("nk", k.NumerKasy.Substring(0, 8));
            }
            else
            {
                PosnetRequestParam("nk", k.NumerKasy);
            }

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                // As in the report, a failed login only stores the status and the confirmation is
                // printed anyway.
                k.Status = PobierzStatus();
            }



            //rodzaj formatki
            PosnetCreateRequest("formstart");
            PosnetRequestParam("fn", "22");

            //dodatkowy opis sprzedaży
            string FH = "4";

            //powodzenie transakcji
            try
            {
                // FH starts at "4" and becomes "0" only when Wynik converts to the integer 0. A
                // non-zero result keeps "4", and a Wynik that cannot be converted also ends at "4"
                // through the catch. Examples: "0" gives "0", "5" gives "4", "abc" gives "4".
                if (Convert.ToInt32(k.Wynik) == 0)
                {
                    FH = "0";
                }
            }
            catch
            {
                FH = "4";
            }

            //zwrot płatności
            if (k.Zwrot == "1" && FH == "0")
            {
                // A refund changes only a successful result to "3"; a refund with a non-zero or
                // unreadable Wynik stays at "4". The possible values are therefore "0", "3" and
                // "4".
                FH = "3";
            }

            // FH is sent as the fh header of form 22 and read again when the result line is
            // chosen, so both places must agree on its three values.
            PosnetRequestParam("fh", FH);

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                // Failures in this method close form 22 through PosnetStopFormatka("22"), matching
                // the number given in formstart.
                PosnetStopFormatka("22");
                return;
            }



            //odstępy po nagłówku drukarki
            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("cm", "0");

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }






            //numer potwierdzenia
            PosnetCreateRequest("formline");
            // The confirmation number is the first line after the header spacing and is sent as
            // given, with no length limit.
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "1");
            PosnetRequestParam("s1", k.NumerPotwierdzenia);

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }



            //tid/mid
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "4");
            // TID and MID share one line request, separated by a newline in s1.
            PosnetRequestParam("s1", k.TID + "\n" + k.MID);

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }



            //rodzaj karty/czytnik
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "8");
            // The card name is followed by the reader code in parentheses: a name N and reader M
            // give "N (M)".
            PosnetRequestParam("s1", k.NazwaKarty + " (" + k.Czytnik + ")");

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }



            //numer karty/data ważności
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "9");
            // Only an expiry string of exactly five characters is split. Its first two and last
            // two characters go on separate parts after the card number and the middle character
            // is dropped, so AB/CD yields AB and CD. Any other length prints "--" twice, so s1 has
            // three newline-separated parts either way.
            if (k.WaznoscKarty.Length == 5)
            {
                PosnetRequestParam("s1", k.NumerKarty + "\n" + k.WaznoscKarty.Substring(0, 2) + "\n" + k.WaznoscKarty.Substring(3, 2));
            }
            else
            {
                PosnetRequestParam("s1", k.NumerKarty + "\n--\n--");
            }

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }



            //autoryzacja/źródło
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "17");
            // Authorization code with its source in parentheses, built the same way as the card
            // name line.
            PosnetRequestParam("s1", k.KodAutoryzacji + " (" + k.ZrodloAutoryzacji + ")");

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }



            //kwota transakcji/zwrotu
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            // Zwrot "1" selects fl 32 and any other value fl 31. The s1 text puts Waluta first and
            // Kwota second, separated by a newline.
            if (k.Zwrot == "1")
            {
                PosnetRequestParam("fl", "32");
            }
            else
            {
                PosnetRequestParam("fl", "31");
            }
            PosnetRequestParam("s1", k.Waluta + "\n" + k.Kwota);

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }



            //oznaczenie operacji DCC
            if (k.WalutaDCC != "")
            {
                // The three DCC lines are sent only when WalutaDCC is non-empty. The rate line
                // states one unit of WalutaDCC in the base Waluta: WalutaDCC X, KursDCC 4.25 and
                // Waluta Y print "Kurs: 1 X = 4.25 Y".
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "DCC TRANSACTION");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }

                //kwota DCC
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "Waluta DCC: " + k.WalutaDCC + " " + k.KwotaDCC);

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }

                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "Kurs: 1 " + k.WalutaDCC + " = " + k.KursDCC + " " + k.Waluta);

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }



            //wynik transakcji
            if (FH == "0" || FH == "3")
            {
                // The result line reuses FH: "0" gives fl 21, "3" gives fl 22, and any other
                // value, which here can only be "4", gives fl 23. None of these lines carries s1
                // text.
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                if (FH == "0")
                {
                    PosnetRequestParam("fl", "21");
                }
                else
                {
                    PosnetRequestParam("fl", "22");
                }

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }
            else
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "23");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }



            //podpis klienta
            if (k.Podpis == "1" && k.Kopia != "1")
            {

                //odstęp
                PosnetCreateRequest("formcmd");
                // The signature block is printed only when Podpis is "1" and Kopia is not "1", so
                // a copy never includes it.
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("cm", "0");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }



                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "25");
                // This line sends sh 1 instead of an s1 text, the only request in the file with
                // that parameter.
                PosnetRequestParam("sh", "1");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }



                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "26");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }



            //PIN
            if (k.PIN == "1")
            {
                // The PIN line is added only when PIN is "1" and carries no s1 text.
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "24");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }



            //Bezdotykowo
            if (k.Czytnik == "M")
            {
                // Reader code "M" adds a fixed text line; the same Czytnik value also appears in
                // parentheses on the card name line.
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "TRANSAKCJA BEZDOTYKOWA");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }



            //potwierdzono urządzeniem mobilnym
            if (k.Mobile == "1")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "POTWIERDZONO URZĄDZENIEM");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }



                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                // The mobile confirmation text is split over two fl 14 lines, the second indented
                // with spaces. Both are sent only when Mobile is "1".
                PosnetRequestParam("s1", "        MOBILNYM");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }



            //odstęp
            PosnetCreateRequest("formcmd");
            // This spacing is always sent, whether or not any of the optional lines above were
            // printed.
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("cm", "0");

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }



            //dodatkowy tekst
            if (k.TekstPotwierdzenia != "")
            {

                //przygotowanie danych
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                // TekstPotwierdzenia is cut to 30 characters, the same limit used for each Opis
                // line below. The spacing request that follows is sent only when this text was
                // printed.
                if (k.TekstPotwierdzenia.Length > 30)
                {
                    PosnetRequestParam("s1", k.TekstPotwierdzenia.Substring(0, 30));
                }
                else
                {
                    PosnetRequestParam("s1", k.TekstPotwierdzenia);
                }

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }



                //odstep
                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("cm", "0");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }



            // AID, ATC, TC and AAC each get their own line with their own fl code, only when the
            // field is non-empty. The four checks are independent and always run in this fixed
            // order.
            if (k.AID != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "36");
                PosnetRequestParam("s1", k.AID);

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            if (k.ATC != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "40");
                PosnetRequestParam("s1", k.ATC);

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            if (k.TC != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "37");
                PosnetRequestParam("s1", k.TC);

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            if (k.AAC != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "38");
                PosnetRequestParam("s1", k.AAC);

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }



            //dodatkowy tekst z jednej linii
            if (k.Opis != "")
            {

                //dla każdej linii w tekście
                string[] Opisy = k.Opis.Split('\n');
                // Opis is split on the newline character only, and each part becomes one fl 14
                // line. Parts go out in order, and the first failed post ends the whole printout.
                foreach (string l in Opisy)
                {

                    //przygotowanie danych
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "22");
                    PosnetRequestParam("fl", "14");
                    if (l.Length > 30)
                    {
                        PosnetRequestParam("s1", l.Substring(0, 30));
                    }
                    else if (l == "")
                    {
                        // An empty part, such as one between two consecutive newlines, is sent as
                        // a single space rather than an empty string. Parts longer than 30
                        // characters are cut to 30.
                        PosnetRequestParam("s1", " ");
                    }
                    else
                    {
                        PosnetRequestParam("s1", l);
                    }

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("22");
                        return;
                    }
                }
            }



            //stopka, także oznaczenie kopii
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            // The footer depends on Kopia: fl 29 unless Kopia is "1", then fl 30. Together with
            // the signature test, these are the two places where a copy differs.
            if (k.Kopia != "1")
            {
                PosnetRequestParam("fl", "29");
            }
            else
            {
                PosnetRequestParam("fl", "30");
            }

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }



            //informacja o końcu transakcji
            PosnetCreateRequest("formend");
            PosnetRequestParam("fn", "22");

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStop();
                return;
            }



            //zakonczenie
            k.Status = "0 OK";
            PosnetStop();
            return;
        }



        /// <summary>
        /// Prints free text as a non-fiscal form, followed by an optional QR code. It uses form
        /// 200, with a 38-character line limit, or form 201, with a 54-character limit.
        /// SzerokoscAuto, true by default, discards the Wydruk80mm argument and chooses form 201 as
        /// soon as any line exceeds 38 characters. With SzerokoscAuto false, the caller's
        /// Wydruk80mm decides.
        /// </summary>
        public override void DrukujWydrukNiefiskalny(WydrukiFiskalne.Superformatka w, bool SzerokoscAuto = true, bool Wydruk80mm = false)
        {

            //uruchomienie drukarki
            if (!PosnetStart())
            {
                return;
            }



            //przygotowanie nazwy kasjera
            PosnetCreateRequest("login");
            if (w.KasjerNazwa.Length > 32)
            {
                PosnetRequestParam("na", w.KasjerNazwa.Substring(0, 32));
            }
            else
            {
                PosnetRequestParam("na", w.KasjerNazwa);
            }

            //przygotowanie numeru kasy
            if (w.KasaNumer.Length > 8)
            {
                PosnetRequestParam("nk", w.KasaNumer.Substring(0, 8));
            }
            else
            {
                PosnetRequestParam("nk", w.KasaNumer);
            }

            //przekazanie danych do drukarki
            if (PosnetPostRequestWithStatus() != 0)
            {
                // Same login handling as the other methods: failure stores the status, but
                // printing goes on.
                w.Status = PobierzStatus();
            }





            // The content is split on the newline character once, and the same array serves both
            // the width check and the printing loop.
            string[] Linie = w.Tresc.Split('\n');



            //wybór szerokości wydruku
            if (SzerokoscAuto)
            {
                // Automatic mode resets the flag before scanning, so a true Wydruk80mm from the
                // caller is ignored unless some line is longer than 38. Lines of 20 and 40
                // characters select form 201; lines of 20 and 38 keep form 200.
                Wydruk80mm = false;
                foreach (string l in Linie)
                {
                    if (l.Length > 38)
                    {
                        Wydruk80mm = true;
                    }
                }
            }



            if (!Wydruk80mm)
            {

                //start wydruku niefiskalnego
                PosnetCreateRequest("formstart");
                // Form 200 begins with fh 84, and every request in this branch, including the
                // failure handling, must name 200.
                PosnetRequestParam("fn", "200");
                PosnetRequestParam("fh", "84");
                // The header is cut to 40 characters and then trimmed, so spaces left at either
                // end by the cut are removed; a shorter header is only trimmed.
                PosnetRequestParam("al", w.Naglowek.Length > 40 ? w.Naglowek.Substring(0, 40).Trim() : w.Naglowek.Trim());

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStopFormatka("200");
                    return;
                }



                //odstęp po nagłówku
                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "200");
                // This printout uses cm 1 for its spacing, unlike the cm 0 used in the card
                // printouts.
                PosnetRequestParam("cm", "1");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStopFormatka("200");
                    return;
                }



                //dla każdej linii wydruku
                foreach (string l in Linie)
                {
                    //przygotowanie danych
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "200");
                    // Each line goes out with fl 711 and is cut to 38 characters, the same
                    // threshold that decides the width. With SzerokoscAuto on, no line here is
                    // longer than 38, so the cut only matters when the caller forced the narrow
                    // form. An empty line is sent as a single space.
                    PosnetRequestParam("fl", "711");
                    if (l.Length > 38)
                    {
                        PosnetRequestParam("s1", l.Substring(0, 38));
                    }
                    else if (l == "")
                    {
                        PosnetRequestParam("s1", " ");
                    }
                    else
                    {
                        PosnetRequestParam("s1", l);
                    }

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("200");
                        return;
                    }
                }



                //odstęp po wydruku
                PosnetCreateRequest("formcmd");
                // The spacing after the body is sent before the optional QR code, so the code
                // follows this gap.
                PosnetRequestParam("fn", "200");
                PosnetRequestParam("cm", "1");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStopFormatka("200");
                    return;
                }






                //drukowanie kodu QR pod spodem po wydruku
                if (w.KodQR != "")
                {
                    //konfiguracja kodu
                    PosnetCreateRequest("qrcode");
                    // The qrcode request carries the text and its settings without a form number.
                    // It is sent before formbarcode2d, which names only form 200. An empty KodQR
                    // skips both requests.
                    PosnetRequestParam("tx", w.KodQR);
                    PosnetRequestParam("el", "2");
                    PosnetRequestParam("px", "6");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("200");
                        return;
                    }

                    //wydruk kodu
                    PosnetCreateRequest("formbarcode2d");
                    PosnetRequestParam("fn", "200");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("200");
                        return;
                    }
                }






                //stopka wydruku
                PosnetCreateRequest("formend");
                // formend closes form 200 after the body, the spacing and the optional QR code.
                PosnetRequestParam("fn", "200");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStop();
                    // A formend failure stops the printer with PosnetStop instead of closing the
                    // form.
                    return;
                }
            }
            else
            {

                //start wydruku niefiskalnego
                PosnetCreateRequest("formstart");
                PosnetRequestParam("fn", "201");
                PosnetRequestParam("fh", "0");
                // The wide form 201 starts with fh 0 and a header cut to 56 characters before
                // trimming, compared with fh 84 and 40 characters for form 200.
                PosnetRequestParam("al", w.Naglowek.Length > 56 ? w.Naglowek.Substring(0, 56).Trim() : w.Naglowek.Trim());

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStopFormatka("201");
                    return;
                }



                //odstęp po nagłówku
                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "201");
                PosnetRequestParam("cm", "1");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStopFormatka("201");
                    return;
                }



                //dla każdej linii wydruku
                foreach (string l in Linie)
                {
                    //przygotowanie danych
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "201");
                    // Lines here are sent with fl 0 and cut to 54 characters; a 60-character line
                    // prints its first 54 and drops the other 6.
                    PosnetRequestParam("fl", "0");
                    if (l.Length > 54)
                    {
                        PosnetRequestParam("s1", l.Substring(0, 54));
                    }
                    else if (l == "")
                    {
                        PosnetRequestParam("s1", " ");
                    }
                    else
                    {
                        PosnetRequestParam("s1", l);
                    }

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("201");
                        return;
                    }
                }



                //odstęp po wydruku
                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "201");
                PosnetRequestParam("cm", "1");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStopFormatka("201");
                    return;
                }






                //drukowanie kodu QR pod spodem po wydruku
                if (w.KodQR != "")
                {
                    //konfiguracja kodu
                    PosnetCreateRequest("qrcode");
                    // Same QR sequence as in the narrow branch, with formbarcode2d naming form
                    // 201.
                    PosnetRequestParam("tx", w.KodQR);
                    PosnetRequestParam("el", "2");
                    PosnetRequestParam("px", "6");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("201");
                        return;
                    }

                    //wydruk kodu
                    PosnetCreateRequest("formbarcode2d");
                    PosnetRequestParam("fn", "201");

                    //przekazanie danych do drukarki
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        w.Status = PobierzStatus();
                        PosnetStopFormatka("201");
                        return;
                    }
                }






                //stopka wydruku
                PosnetCreateRequest("formend");
                PosnetRequestParam("fn", "201");

                //przekazanie danych do drukarki
                if (PosnetPostRequestWithStatus() != 0)
                {
                    w.Status = PobierzStatus();
                    PosnetStop();
                    return;
                }
            }



            //zakonczenie
            w.Status = "0 OK";
            // This point is reached only when formend of whichever branch succeeded. Status "0 OK"
            // then replaces any status left by a failed login.
            PosnetStop();
            return;
        }
    }
}
