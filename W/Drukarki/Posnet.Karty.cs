/*
 * Prints two kinds of card-terminal printouts on a Posnet fiscal printer: a card report built from
 * a Karty object and a single payment confirmation built from a Karta object. Both methods follow
 * the same protocol: PosnetStart, a login request, formstart for one form number, a series of
 * formline and formcmd requests, then formend and PosnetStop. Each request is built with
 * PosnetCreateRequest, filled with PosnetRequestParam and sent with PosnetPostRequestWithStatus,
 * which must return 0 to continue. On any non-zero result after the form is open, the printer
 * status text goes into the object's Status field, PosnetStopFormatka closes the open form and the
 * method returns, so the caller only learns the outcome from Status.
 */
using System;
using WydrukiFiskalne;

namespace Drukarki
{
    public partial class Posnet : DrukarkaFiskalna
    {

        /// <summary>
        /// Prints a card report as form 42: a header, optional report number, one block per entry
        /// in ListaKart, then either totals computed here (when Podsumy is empty) or the prepared
        /// Podsumy and PodsumyDCC rows. Status ends as "0 OK" only if every request succeeded.
        /// </summary>
        public override void DrukujRaportKart(Karty k)
        {
            // If the printer session cannot start, the method leaves without touching k.Status, so
            // Status keeps whatever value the caller gave it.
            if (!PosnetStart()) return;

            PosnetCreateRequest("login");
            // The cashier name is cut to its first 32 characters and the till number to 8 before
            // login; a 40-character name sends only the first 32. Both are read with .Length, so
            // they must not be null.
            if (k.NazwaKasjera.Length > 32)
            {
                PosnetRequestParam("na", k.NazwaKasjera.Substring(0, 32));
            }
            else
            {
                PosnetRequestParam("na", k.NazwaKasjera);
            }
            if (k.NumerKasy.Length > 8)
            {
                PosnetRequestParam("nk", k.NumerKasy.Substring(0, 8));
            }
            else
            {
                PosnetRequestParam("nk", k.NumerKasy);
            }
            // A failed login only records the status; the method still goes on to open the form,
            // and a later full success overwrites that status with "0 OK".
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
            }

            // Opens form 42 with fh 1; from here on every failure path closes this form with
            // PosnetStopFormatka("42") before returning.
            PosnetCreateRequest("formstart");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fh", "1");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                // Closing the form before returning leaves the printer out of form mode after an
                // error; the same three-step pattern repeats after every later request.
                PosnetStopFormatka("42");
                return;
            }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("fl", "1");
            // Zmiana equal to "1" selects the end-of-day wording of the title line; any other
            // value, including empty, gives the transaction wording. Nazwa is appended in both
            // cases.
            if (k.Zmiana == "1")
                PosnetRequestParam("s1", "zamknięcia dnia " + k.Nazwa);
            else
                PosnetRequestParam("s1", "transakcji " + k.Nazwa);
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }

            // The report-number line is sent only for a non-empty NumerRaportu; the comparison is
            // with "", so a null value would still enter this branch.
            if (k.NumerRaportu != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "12");
                PosnetRequestParam("s1", "raportu " + k.NumerRaportu);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }
            }

            // This formcmd with cm 0 is the same command sent after each entry block and before
            // each summary section, separating the header from the first entry.
            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "42");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("42");
                return;
            }

            // Running totals for the report: the count includes cancelled entries, while the three
            // sums include only entries that are not cancelled. Refunds lower sumaTransakcji and
            // raise sumaUznan; sales raise both sumaTransakcji and sumaSprzedazy.
            decimal liczbaTransakcji = 0;
            decimal sumaTransakcji = 0;
            decimal sumaSprzedazy = 0;
            decimal sumaUznan = 0;
            // Entries are printed in the order the Keys collection yields them; each pass prints
            // one entry's date, type or amount line, two detail rows and a closing formcmd.
            foreach (int w in k.ListaKart.Keys)
            {
                // Only the entry stored under key 1 gets the terminal TID and MID lines plus a
                // formcmd before its own lines, so those identifiers are printed once, taken from
                // that entry.
                if (w == 1) // nowa karta
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "63");
                    PosnetRequestParam("s1", "TID:\n" + k.ListaKart[w].TID);
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }

                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "63");
                    PosnetRequestParam("s1", "MID:\n" + k.ListaKart[w].MID);
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }

                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("cm", "0");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }

                // The date/time line is printed only when both Data and Godzina have at least six
                // characters; otherwise the entry has no date line and nothing else changes.
                if (k.ListaKart[w].Data.Length >= 6 && k.ListaKart[w].Godzina.Length >= 6)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "9");
                    // Data is read as two-digit year, month and day and prefixed with "20", and
                    // Godzina as hours, minutes and seconds; Godzina "142530" becomes "14:25:30"
                    // on the second line of the field. Characters after the sixth are ignored.
                    PosnetRequestParam("s1", "20" + k.ListaKart[w].Data.Substring(0, 2)
                        + "-" + k.ListaKart[w].Data.Substring(2, 2) + "-" + k.ListaKart[w].Data.Substring(4, 2)
                        + "\n" + k.ListaKart[w].Godzina.Substring(0, 2) + ":"
                        + k.ListaKart[w].Godzina.Substring(2, 2) + ":" + k.ListaKart[w].Godzina.Substring(4, 2));
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }

                if (k.ListaKart[w].Anulowanie == "1")
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "50");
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
                    if (k.ListaKart[w].Zwrot == "1")
                        PosnetRequestParam("fl", "39");
                    else
                        PosnetRequestParam("fl", "38");
                    PosnetRequestParam("s1", k.ListaKart[w].Kwota + " " + k.ListaKart[w].Waluta);
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }

                // Counted before the cancellation check, so a cancelled entry still raises the
                // transaction count. With a sale of 100, a refund of 30 and a cancelled 20, the
                // totals come out as count 3, transakcji 70.00, sprzedaży 100.00 and uznań 30.00.
                liczbaTransakcji++;
                if (k.ListaKart[w].Anulowanie != "1")
                {
                    if (k.ListaKart[w].Zwrot == "1")
                    {
                        // Kwota has dots replaced with commas before Convert.ToDecimal, which
                        // parses with the current culture. If conversion throws, the empty catch
                        // skips that amount, and the entry is still printed and counted.
                        try { sumaTransakcji -= Convert.ToDecimal(k.ListaKart[w].Kwota.Replace('.', ',')); }
                        catch { };
                        try { sumaUznan += Convert.ToDecimal(k.ListaKart[w].Kwota.Replace('.', ',')); }
                        catch { };
                    }
                    else
                    {
                        try { sumaTransakcji += Convert.ToDecimal(k.ListaKart[w].Kwota.Replace('.', ',')); }
                        catch { };
                        try { sumaSprzedazy += Convert.ToDecimal(k.ListaKart[w].Kwota.Replace('.', ',')); }
                        catch { };
                    }
                }

                // When WalutaDCC is empty the row shows the card number, reader and the plain
                // amount and currency; otherwise it shows KwotaDCC and WalutaDCC in their place.
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "10");
                if (k.ListaKart[w].WalutaDCC == "")
                    PosnetRequestParam("s1", k.ListaKart[w].NumerKarty + " " + k.ListaKart[w].Czytnik + " " + k.ListaKart[w].Kwota + " " + k.ListaKart[w].Waluta);
                else
                    PosnetRequestParam("s1", k.ListaKart[w].NumerKarty + " " + k.ListaKart[w].Czytnik + " " + k.ListaKart[w].KwotaDCC + " " + k.ListaKart[w].WalutaDCC);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

                // Second detail row: authorization code, confirmation number and card name joined
                // by single spaces, with no length limit applied here.
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "10");
                PosnetRequestParam("s1", k.ListaKart[w].KodAutoryzacji + " " + k.ListaKart[w].NumerPotwierdzenia + " " + k.ListaKart[w].NazwaKarty);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

                // Ends the entry block with a formcmd cm 0, so each entry is followed by the same
                // separator command.
                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("cm", "0");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }
            }

            // With no prepared Podsumy, the totals accumulated in the loop above are printed. With
            // Podsumy present, those accumulators are computed but never printed.
            if (k.Podsumy.Count == 0)
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "27");
                // The count is formatted with "0", giving a whole number such as "3".
                PosnetRequestParam("s1", "transakcji: " + liczbaTransakcji.ToString("0"));
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "35");
                // Sums are formatted with two decimals and any comma the current culture produces
                // is turned into a dot, so 70.5 prints as "70.50 PLN". The currency text is always
                // PLN here, whatever Waluta the entries carried.
                PosnetRequestParam("s1", "transakcji: " + sumaTransakcji.ToString("0.00").Replace(',', '.') + " PLN");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "35");
                PosnetRequestParam("s1", "sprzedaży: " + sumaSprzedazy.ToString("0.00").Replace(',', '.') + " PLN");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "35");
                PosnetRequestParam("s1", "uznań: " + sumaUznan.ToString("0.00").Replace(',', '.') + " PLN");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }
            }
            else
            {
                // The prepared-summary branch prints a PODSUMOWANIE heading and a formcmd, then,
                // for each Podsumy entry, its Typ, Ilosc and Kwota strings as sent, with no
                // arithmetic.
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("fl", "69");
                PosnetRequestParam("s1", "PODSUMOWANIE");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "42");
                PosnetRequestParam("cm", "0");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("42");
                    return;
                }

                foreach (int w in k.Podsumy.Keys)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "69");
                    PosnetRequestParam("s1", k.Podsumy[w].Typ);
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }

                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "27");
                    PosnetRequestParam("s1", k.Podsumy[w].Ilosc);
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }

                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "35");
                    PosnetRequestParam("s1", k.Podsumy[w].Kwota);
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }
                }

                // The DCC part is printed only when PodsumyDCC has entries, framed by formcmd
                // requests around a "w tym DCC:" heading, then the same three-line layout per
                // entry.
                if (k.PodsumyDCC.Count > 0)
                {
                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("cm", "0");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }

                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("fl", "69");
                    PosnetRequestParam("s1", "w tym DCC:");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }

                    PosnetCreateRequest("formcmd");
                    PosnetRequestParam("fn", "42");
                    PosnetRequestParam("cm", "0");
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("42");
                        return;
                    }

                    foreach (int w in k.PodsumyDCC.Keys)
                    {
                        PosnetCreateRequest("formline");
                        PosnetRequestParam("fn", "42");
                        PosnetRequestParam("fl", "69");
                        PosnetRequestParam("s1", k.PodsumyDCC[w].Typ);
                        if (PosnetPostRequestWithStatus() != 0)
                        {
                            k.Status = PobierzStatus();
                            PosnetStopFormatka("42");
                            return;
                        }

                        PosnetCreateRequest("formline");
                        PosnetRequestParam("fn", "42");
                        PosnetRequestParam("fl", "27");
                        PosnetRequestParam("s1", k.PodsumyDCC[w].Ilosc);
                        if (PosnetPostRequestWithStatus() != 0)
                        {
                            k.Status = PobierzStatus();
                            PosnetStopFormatka("42");
                            return;
                        }

                        PosnetCreateRequest("formline");
                        PosnetRequestParam("fn", "42");
                        PosnetRequestParam("fl", "35");
                        PosnetRequestParam("s1", k.PodsumyDCC[w].Kwota);
                        if (PosnetPostRequestWithStatus() != 0)
                        {
                            k.Status = PobierzStatus();
                            PosnetStopFormatka("42");
                            return;
                        }
                    }
                }
            }

            // Closes form 42. If formend fails, PosnetStop is called instead of
            // PosnetStopFormatka, so no further form-closing request is sent.
            PosnetCreateRequest("formend");
            PosnetRequestParam("fn", "42");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStop();
                return;
            }

            // "0 OK" is written only after formend succeeds, so it replaces any status left by a
            // failed login.
            k.Status = "0 OK";
            PosnetStop();
        }

        /// <summary>
        /// Prints one card payment confirmation as form 22. The header type comes from Wynik and
        /// Zwrot, and the lines that follow depend on DCC, signature, PIN, reader, mobile and EMV
        /// fields, a free-text description and the copy flag.
        /// </summary>
        public override void DrukujPotwierdzenieKarty(Karta k)
        {
            // As in the report, a failed start returns with Status unchanged.
            if (!PosnetStart())
                return;

            // The login step is the same as in the report: 32 characters for the cashier name, 8
            // for the till number, and a failure recorded in Status without stopping.
            PosnetCreateRequest("login");
            if (k.NazwaKasjera.Length > 32)
            {
                PosnetRequestParam("na", k.NazwaKasjera.Substring(0, 32));
            }
            else
            {
                PosnetRequestParam("na", k.NazwaKasjera);
            }
            if (k.NumerKasy.Length > 8)
            {
                PosnetRequestParam("nk", k.NumerKasy.Substring(0, 8));
            }
            else
            {
                PosnetRequestParam("nk", k.NumerKasy);
            }
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
            }

            PosnetCreateRequest("formstart");
            PosnetRequestParam("fn", "22");
            // Picks the header type: "0" when Wynik parses as the integer 0, and "4" for any other
            // number or for text Convert.ToInt32 rejects (a null Wynik converts to 0). An accepted
            // refund then becomes "3"; Wynik "0" with Zwrot "1" gives "3", and Wynik "05" gives
            // "4".
            string header = "4";
            try
            {
                if (Convert.ToInt32(k.Wynik) == 0) header = "0";
            }
            catch
            {
                header = "4";
            }
            if (k.Zwrot == "1" && header == "0") header = "3";
            // The same header value later chooses the result line, so it must stay one of "0", "3"
            // or "4".
            PosnetRequestParam("fh", header);
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "1");
            PosnetRequestParam("s1", k.NumerPotwierdzenia);
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "4");
            PosnetRequestParam("s1", k.TID + "\n" + k.MID);
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "8");
            PosnetRequestParam("s1", k.NazwaKarty + " (" + k.Czytnik + ")");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            // Expiry is split only when WaznoscKarty has exactly 5 characters, taking characters
            // 0–1 and 3–4, so "12/27" gives "12" and "27" whatever the middle character is. Any
            // other length prints "--" for both parts.
            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "9");
            if (k.WaznoscKarty.Length == 5)
            {
                PosnetRequestParam("s1", k.NumerKarty + "\n" + k.WaznoscKarty.Substring(0, 2) + "\n" + k.WaznoscKarty.Substring(3, 2));
            }
            else
            {
                PosnetRequestParam("s1", k.NumerKarty + "\n--\n--");
            }
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("fl", "17");
            PosnetRequestParam("s1", k.KodAutoryzacji + " (" + k.ZrodloAutoryzacji + ")");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            if (k.Zwrot == "1")
                PosnetRequestParam("fl", "32");
            else
                PosnetRequestParam("fl", "31");
            PosnetRequestParam("s1", k.Waluta + "\n" + k.Kwota);
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            // Three DCC lines are added only when WalutaDCC is non-empty: a fixed heading, the DCC
            // currency with its amount, and the rate written as 1 unit of WalutaDCC equal to
            // KursDCC units of Waluta.
            if (k.WalutaDCC != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "DCC TRANSACTION");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }

                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "Waluta DCC: " + k.WalutaDCC + " " + k.KwotaDCC);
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
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            if (header == "0" || header == "3")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                if (header == "0")
                    PosnetRequestParam("fl", "21");
                else
                    PosnetRequestParam("fl", "22");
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
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            // The signature block is printed only when Podpis is "1" and the printout is not a
            // copy; Kopia "1" drops it even if a signature is required.
            if (k.Podpis == "1" && k.Kopia != "1")
            {
                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("cm", "0");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }

                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "25");
                PosnetRequestParam("sh", "1");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }

                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "26");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            if (k.PIN == "1")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "24");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            // Reader code "M" adds a fixed contactless line; other reader codes add nothing here.
            if (k.Czytnik == "M")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "TRANSAKCJA BEZDOTYKOWA");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            // Mobile "1" prints the mobile-device note over two line-14 requests, the second
            // padded with leading spaces.
            if (k.Mobile == "1")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "POTWIERDZONO URZĄDZENIEM");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }

                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                PosnetRequestParam("s1", "        MOBILNYM");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            // Separator formcmd before the optional confirmation text, EMV data, description and
            // closing line.
            PosnetCreateRequest("formcmd");
            PosnetRequestParam("fn", "22");
            PosnetRequestParam("cm", "0");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            // TekstPotwierdzenia is cut to 30 characters and followed by its own formcmd; an empty
            // value skips both requests.
            if (k.TekstPotwierdzenia != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "14");
                if (k.TekstPotwierdzenia.Length > 30)
                    PosnetRequestParam("s1", k.TekstPotwierdzenia.Substring(0, 30));
                else
                    PosnetRequestParam("s1", k.TekstPotwierdzenia);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }

                PosnetCreateRequest("formcmd");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("cm", "0");
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            // App. Identifier (AID)
            if (k.AID != "")
            {
                // The four EMV values go in the fixed order AID, ATC, TC, AAC, each on its own
                // line number and each only when non-empty; their text is not shortened.
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "36");
                PosnetRequestParam("s1", k.AID);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }
            // Application Transaction Counter (ATC)
            if (k.ATC != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "40");
                PosnetRequestParam("s1", k.ATC);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }
            // Transaction cryptogram (TC)
            if (k.TC != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "37");
                PosnetRequestParam("s1", k.TC);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }
            // Application Authentication Cryptogram (AAC)
            if (k.AAC != "")
            {
                PosnetCreateRequest("formline");
                PosnetRequestParam("fn", "22");
                PosnetRequestParam("fl", "38");
                PosnetRequestParam("s1", k.AAC);
                if (PosnetPostRequestWithStatus() != 0)
                {
                    k.Status = PobierzStatus();
                    PosnetStopFormatka("22");
                    return;
                }
            }

            if (k.Opis != "")
            {
                string[] wiersze = k.Opis.Split('\n');
                foreach (string wiersz in wiersze)
                {
                    PosnetCreateRequest("formline");
                    PosnetRequestParam("fn", "22");
                    PosnetRequestParam("fl", "14");
                    if (wiersz.Length > 30)
                    {
                        PosnetRequestParam("s1", wiersz.Substring(0, 30));
                    }
                    else
                    {
                        // An empty part, for example from two newlines in a row, is sent as a
                        // single space, so blank lines in Opis still take a line on the printout.
                        if (wiersz == "")
                        {
                            PosnetRequestParam("s1", " ");
                        }
                        else
                        {
                            PosnetRequestParam("s1", wiersz);
                        }
                    }
                    if (PosnetPostRequestWithStatus() != 0)
                    {
                        k.Status = PobierzStatus();
                        PosnetStopFormatka("22");
                        return;
                    }
                }
            }

            PosnetCreateRequest("formline");
            PosnetRequestParam("fn", "22");
            // The closing line is 29 for an original and 30 when Kopia is "1", matching the copy
            // check used for the signature block.
            if (k.Kopia != "1")
                PosnetRequestParam("fl", "29");
            else
                PosnetRequestParam("fl", "30");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStopFormatka("22");
                return;
            }

            // Ends form 22. If that fails, PosnetStop is called without PosnetStopFormatka, as in
            // the report method.
            PosnetCreateRequest("formend");
            PosnetRequestParam("fn", "22");
            if (PosnetPostRequestWithStatus() != 0)
            {
                k.Status = PobierzStatus();
                PosnetStop();
                return;
            }

            // Success is set only here, after formend, overwriting any status recorded by a failed
            // login.
            k.Status = "0 OK";
            PosnetStop();
        }
    }
}
