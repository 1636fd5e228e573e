/*
 * Runs a single printer job per process. Arguments are parsed into Parametry, the raw call is
 * logged, the input format and printer kind are checked, and a named mutex built from the port
 * keeps runs on the same device from overlapping. For JSON input, the command read from the input
 * file picks one branch: it fills a job object from the file, hands it to the printer object,
 * writes the resulting status back into the input file and prints a JSON status object on the
 * console. Status strings travel as "code message" and are split at the first space by the console
 * writers. When the port is "0", SzukajPortuCom probes the system's serial ports and records the
 * port it finds in files next to the program; log writes go through ZapiszLog, which swallows its
 * own errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ElroLor
{
    /// <summary>
    /// Entry point of the command-line helper. It reads one command from an input file, drives the
    /// printer, and reports a JSON status on the console and in the input file.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Runs one command per process. It validates the format and printer type, waits for any
        /// other run on the same port, executes the command, and releases the port lock at the end.
        /// </summary>
        public static void Main(string[] args)
        {
            // The rest of the program formats numbers with the thread culture. Cloning it, then
            // setting a decimal comma and no group separator, makes 1234.5 print as "1234,5"
            // rather than "1,234.50" or "1 234,5".
            CultureInfo culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            // An empty group separator matters because amounts are later turned into strings with
            // the thread culture. A separator such as a non-breaking space or a dot inside a
            // number would not be understood by the printer.
            culture.NumberFormat.NumberGroupSeparator = "";
            culture.NumberFormat.NumberDecimalSeparator = ",";
            // Both cultures are set on the main thread only. All the work in Main runs on this
            // thread, so every number formatted later in the run uses the comma decimal separator.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            // Stays null unless the printer kind maps to a class below. The null check after
            // construction depends on this starting value.
            Drukarki.DrukarkaFiskalna Drukarka = null;
            // Created only for the printer kinds handled below and only when Param.EJ is "1".
            // Every later use tests both Param.EJ and EJ != null before calling it.
            Drukarki.EJ EJ = null;
            // These strings are filled by ref by EJ.PobierzAkt. They start empty so that a branch
            // which never calls it still passes valid empty strings to the console writers.
            string EJ_Serial = "";
            string EJ_HTML = "";
            string EJ_INI = "";
            // The list forms receive the output of EJ.PobierzRap, which can give several files.
            // Both lists start empty, so the LIST writers print "[ ]" when nothing was added.
            List<String> EJ_HTML_L = new List<string>();
            List<String> EJ_INI_L = new List<string>();

            // Parametry is built from the raw arguments. Its fields are read as strings everywhere
            // below and compared with literals such as "1", so a value like "01" does not count as
            // "1".
            Parametry Param = new Parametry(args);

            // Logging is optional. An empty PlikLog skips this header, and the guarded log writes
            // below are skipped too.
            if (Param.PlikLog != "")
            {
                // Joins the arguments with a trailing space after each one. For example, arguments
                // "-p" and "3" give "-p 3 ". Quotes around arguments that contained spaces are not
                // restored.
                string parametry = "";
                for (int n = 0; n < args.Length; n++)
                {
                    parametry = parametry + args[n] + " ";
                }
                // Each run in the log starts with a blank line, the time and the raw arguments, so
                // runs can be told apart.
                ZapiszLog(Param.PlikLog, "\r\n" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "\r\nParametry: " + parametry+"\r\n");
                try
                {
                    // The input file is copied into the log before it is parsed. A missing file is
                    // only noted here and reported later as a read error.
                    ZapiszLog(Param.PlikLog, "Plik wejściowy:\r\n" + System.IO.File.ReadAllText(Param.PlikWej)+"\r\n");
                }
                catch
                {
                    ZapiszLog(Param.PlikLog, "Plik wejściowy: BRAK!\r\n");
                }
            }

            // Every listed format passes this check, but only JSON is processed further. The other
            // formats end without output after the port lock.
            if (Param.FormatWej != "JSON"
                && Param.FormatWej != "BRAMEREL"
                && Param.FormatWej != "BRAMEREL2"
                && Param.FormatWej != "FLIXBUS"
                && Param.FormatWej != "FLIXBUS2"
                && Param.FormatWej != "FLIXBUS_ANDROID"
                && Param.FormatWej != "SACS"
                && Param.FormatWej != "ICE")
            {
                // An unknown format stops the run before the port lock is taken, so nothing needs
                // releasing.
                ZapiszLog(Param.PlikLog, "Nieznany Format danych: " + Param.FormatWej);
                return;
            }

            // The printer kind is checked before the lock, like the format. "CZECHY" passes this
            // check but no branch below builds a printer for it, so that run takes the lock and
            // then leaves through the null check.
            if (Param.Drukarka != "POSNET"
                && Param.Drukarka != "THERMAL"
                && Param.Drukarka != "INNOVA"
                && Param.Drukarka != "CZECHY")
            {
                ZapiszLog(Param.PlikLog, "Nieznany rodzaj drukarki: " + Param.Drukarka);
                return;
            }

            // The initial value is overwritten by the out argument of the Mutex constructor. It is
            // true only when this call created the named mutex.
            bool createdNew = true;
            Mutex semafor = new Mutex(true, "elrolor_" + Param.Port.Replace('.', '_').Replace(':', '_').Replace('-', '_').Replace("/", ""), out createdNew);
            // Only a run that did not create the mutex has to wait. The creator already owns it.
            if (!createdNew)
            {
                try
                {
                    if (Param.PlikLog != "")
                    {
                        // This message is written only when logging is on, and then the wait
                        // begins.
                        ZapiszLog(Param.PlikLog, "ElroLor już uruchomiony!\r\nCzekam na zwolnienie semafora...\r\n");
                    }
                    // A second instance blocks here with no timeout until the running one releases
                    // the mutex or exits.
                    semafor.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                    // An AbandonedMutexException still hands ownership to this thread, so the run
                    // goes on as if it had created the mutex.
                    createdNew = true;
                }
            }

            // A Posnet Thermal (THERMAL, INNOVA) speaks the same POSNET protocol.
            if (Param.Drukarka == "POSNET" || Param.Drukarka == "THERMAL" || Param.Drukarka == "INNOVA")
            {
                // The constructor picks TCP when the port text contains '.' and not "dev", and
                // serial otherwise. Port "0" therefore builds a serial printer whose port is
                // replaced later by the search.
                Drukarka = new Drukarki.Posnet(Param.Port);
                if (Param.EJ == "1")
                {
                    // The EJ object is created here only, and only for these three printer kinds.
                    EJ = new Drukarki.EJPosnet();
                }
            }

            // This check catches "CZECHY" and any other kind that passed the first check but got
            // no printer object.
            if (Drukarka == null)
            {
                ZapiszLog(Param.PlikLog, "Nieznany rodzaj drukarki: " + Param.Drukarka);
                // The lock was taken above, so it is released before this early return. That lets
                // a waiting run go on.
                semafor.ReleaseMutex();
                return;
            }

            // A value of "1" turns on SzybkieBledy. "2" leaves SzybkieBledy false and sets
            // BledyDoPliku instead. Any other value leaves both off.
            if (Param.SzybkieBledy == "1")
            {
                Drukarka.SzybkieBledy = true;
            }
            else
            {
                Drukarka.SzybkieBledy = false;
            }
            if (Param.SzybkieBledy == "2")
            {
                Drukarka.BledyDoPliku = true;
            }
            // PlikWyj is given to the printer object and later used both for the "KONIEC" marker
            // and as the last argument of the EJ calls.
            Drukarka.PlikWyj = Param.PlikWyj;

            // Only the JSON format has a processing branch. The other accepted formats reach the
            // mutex release with no console output.
            if (Param.FormatWej == "JSON")
            {
                // Stays null when the input file cannot be read or parsed. The unknown-command
                // check tests for null so that a failed read does not also report an unknown
                // command.
                ZrodlaDanych.ZrodloJSON ZrodloJSON = null;
                string Polecenie = "";

                try
                {
                    // Port "0" asks for a search of the serial ports instead of a fixed port.
                    if (Param.Port == "0")
                    {
                        // Empty means "accept any printer that answers" in SzukajPortuCom.
                        string SerialSzukany = "";
                        try
                        {
                            // The expected serial comes from an encrypted file next to the
                            // program. If the file is missing or cannot be decrypted, the serial
                            // stays empty and the search accepts whichever printer answers first.
                            SerialSzukany = Szyfr.Decrypt(System.IO.File.ReadAllText("ElroLor.serial"), "SERIAL_KEY_PLACEHOLDER");
                            // Trimming removes whitespace and line breaks around the decrypted
                            // text. Without it, a trailing newline in the file would stop it from
                            // ever matching the serial read from the printer.
                            SerialSzukany = SerialSzukany.Trim();
                        }
                        catch
                        {
                            SerialSzukany = "";
                        }
                        // Param.Port takes the value returned by SzukajPortuCom, which is "" when
                        // no printer was found.
                        Param.Port = SzukajPortuCom(Drukarka, SerialSzukany, "", Param.PlikLog);
                    }
                }
                catch (Exception ex)
                {
                    // A failed port search is logged and reported as -2, but the run continues.
                    // The input file is still read, so a second status object may follow on the
                    // console.
                    if (Param.PlikLog != "")
                    {
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString()+"\r\n");
                    }
                    JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                }

                // If the input file cannot be read, Polecenie stays "" and ZrodloJSON null. Then
                // no command branch runs and the -2 status is the only answer.
                try
                {
                    // The constructor reads the input file. PodajRozkaz gives the command name
                    // that selects the branch below. Both are in one try, so a failure in either
                    // leaves Polecenie empty.
                    ZrodloJSON = new ZrodlaDanych.ZrodloJSON(Param.PlikWej);
                    Polecenie = ZrodloJSON.PodajRozkaz();
                }
                catch (Exception ex)
                {
                    if (Param.PlikLog != "")
                    {
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                    }
                    JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                }

                // Any exception thrown by a printer call or by a save inside a branch ends up in
                // the catch at the bottom, which reports code -3.
                try
                {
                    // Commands are compared exactly and with case. Each branch is a separate if,
                    // but Polecenie can equal only one literal, so at most one branch runs.
                    if (Polecenie == "info")
                    {
                        // Info gathers status and key/value results. The printer fills it, and the
                        // keys are copied into both the input file and the console "rezultat"
                        // object.
                        WydrukiFiskalne.Info Info = new WydrukiFiskalne.Info();
                        try
                        {
                            ZrodloJSON.WypelnijInfo(Info);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            // Returning here skips the mutex release at the end. The process then
                            // exits while it owns the mutex, so a waiting run receives
                            // AbandonedMutexException, which the handler above treats as taking
                            // ownership. The other early returns after a failed fill behave the
                            // same way.
                            return;
                        }
                        // The printer object sets Info.Status and adds entries to
                        // Info.KluczeIWartosci. Both are read right after.
                        Drukarka.WypelnijInfo(Info);
                        // The status and keys are stored in the JSON object first and reach the
                        // disk only with ZapiszPlik. Without that call, the input file would keep
                        // its old content.
                        ZrodloJSON.ZapiszStatus(Info.Status);
                        ZrodloJSON.ZapiszKluczeIWartosci(Info.KluczeIWartosci);
                        // The status is written back into the input file before it is shown on the
                        // console, so the caller can read the result from either one.
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);
                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Info.Status + "\r\n");
                        }
                        // The key/value writer prints "rezultat" only when the status code is "0",
                        // so a failed info query shows just the code and message.
                        JSONZapiszStatusIRezultatNaKonsole(Info.Status, Info.KluczeIWartosci);
                        // "KONIEC" overwrites the output file only after the input file and the
                        // console status are written, so its presence marks the end of the run
                        // when errors go to the file.
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    if (Polecenie == "paragon")
                    {
                        // The receipt object carries Bilet, CzescParagonu, Status and NrParagonu.
                        // All of them are read after the fill.
                        WydrukiFiskalne.Paragon Paragon = new WydrukiFiskalne.Paragon();
                        try
                        {
                            // A failure while filling the receipt prints nothing, because printing
                            // starts only after this step succeeds.
                            ZrodloJSON.WypelnijParagon(Paragon);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // The drawer is opened before printing, and only for the final part of a
                        // receipt that is sent in parts, when the drawer option is "1".
                        if (Paragon.CzescParagonu == WydrukiFiskalne.CzesciParagonu.StopkaParagonu && Param.Szuflada == "1")
                        {
                            WydrukiFiskalne.Szuflada Szuflada = new WydrukiFiskalne.Szuflada();
                            // The drawer object here is new and not filled from the input. Its
                            // status is not saved or shown; only the receipt status is reported.
                            Drukarka.WysunSzuflade(Szuflada);
                        }

                        // Bilet chooses between the normal receipt method and the ticket method.
                        // Both take the same receipt object and set its Status and NrParagonu.
                        if (Paragon.Bilet == false)
                        {
                            Drukarka.DrukujParagon(Paragon);
                        }
                        else
                        {
                            // The second argument is passed as 1 whenever the receipt is printed
                            // as a ticket.
                            Drukarka.DrukujParagonJakoBilet(Paragon, 1);
                        }

                        // The status and receipt number are written into the input file before the
                        // console output. A caller reading the file sees the same values as on the
                        // console.
                        ZrodloJSON.ZapiszStatus(Paragon.Status);
                        ZrodloJSON.ZapiszNrParagonu(Paragon.NrParagonu);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Paragon.Status + " Nr paragonu: " + Paragon.NrParagonu + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            // PobierzAkt fills the serial and file paths by ref. Its return value
                            // is passed as EJ_Status, which the console writers split at the first
                            // space into kodBledu and komunikatBledu.
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            // This log call has no PlikLog check. With an empty path, ZapiszLog
                            // catches the resulting exception and writes nothing.
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            // With EJ data, the receipt writer adds an "EJ" object ahead of the
                            // result. If EJ_Ret is empty, the EJ object is left out.
                            JSONZapiszStatusIParagonNaKonsole(Paragon.Status, Paragon.NrParagonu, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            // Without EJ, the default empty EJ arguments make the writer leave out
                            // the EJ object.
                            JSONZapiszStatusIParagonNaKonsole(Paragon.Status, Paragon.NrParagonu);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    if (Polecenie == "wplata")
                    {
                        // The same WplataWyplata type serves cash in and cash out. Only the fill
                        // method and the second argument of DrukujWplateWyplate differ between the
                        // two branches.
                        WydrukiFiskalne.WplataWyplata Wplata = new WydrukiFiskalne.WplataWyplata();
                        try
                        {
                            ZrodloJSON.WypelnijWplate(Wplata);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // The second argument tells cash in (1) from cash out (0) for the same
                        // WplataWyplata type.
                        Drukarka.DrukujWplateWyplate(Wplata, 1);
                        // Only the status is saved for cash in; this command produces no key/value
                        // results.
                        ZrodloJSON.ZapiszStatus(Wplata.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Wplata.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            // The plain status writer is used here, so the EJ object is followed
                            // only by kodBledu and komunikatBledu, with no rezultat.
                            JSONZapiszStatusNaKonsole(Wplata.Status, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(Wplata.Status);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    if (Polecenie == "wyplata")
                    {
                        WydrukiFiskalne.WplataWyplata Wyplata = new WydrukiFiskalne.WplataWyplata();
                        try
                        {
                            // WypelnijWyplate is used instead of WypelnijWplate. The branches may
                            // read different fields from the input file.
                            ZrodloJSON.WypelnijWyplate(Wyplata);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }
                        // Passing 0 selects cash out. The cash in branch passes 1 for the same
                        // object type.
                        Drukarka.DrukujWplateWyplate(Wyplata, 0);
                        ZrodloJSON.ZapiszStatus(Wyplata.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Wyplata.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            JSONZapiszStatusNaKonsole(Wyplata.Status, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(Wyplata.Status);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // raport_ej prints nothing. The report object is new and not filled, so its
                    // status and keys are the type's defaults, and only the e-journal result adds
                    // data.
                    if (Polecenie == "raport_ej")
                    {
                        // The report object is used only for its default Status and
                        // KluczeIWartosci. The console output therefore depends on what the type
                        // sets in its constructor.
                        WydrukiFiskalne.RaportDobowy RaportDobowy = new WydrukiFiskalne.RaportDobowy();

                        if (Param.EJ == "1" && EJ != null)
                        {
                            // Days for PobierzRap. Zero is the value used when the parameter
                            // cannot be read as a number.
                            int EJ_Dni = 0;
                            try
                            {
                                // A non-numeric EJ_DNI throws FormatException, which falls back to
                                // 0 days.
                                EJ_Dni = Convert.ToInt32(Param.EJ_DNI);
                            }
                            catch
                            {
                                EJ_Dni = 0;
                            }

                            // Reports can span several e-journal files, so this uses the list
                            // outputs and the LIST console writer.
                            string EJ_Ret = EJ.PobierzRap(Drukarka, EJ_Dni, ref EJ_Serial, ref EJ_HTML_L, ref EJ_INI_L, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            // The LIST writer prints "rezultat" whenever there are keys, whatever
                            // the status code. The non-LIST writer below prints it only for code
                            // "0".
                            JSONZapiszStatusIRezultatNaKonsoleLIST(RaportDobowy.Status, RaportDobowy.KluczeIWartosci, EJ_Ret, EJ_Serial, EJ_HTML_L, EJ_INI_L);
                        }
                        else
                        {
                            JSONZapiszStatusIRezultatNaKonsole(RaportDobowy.Status, RaportDobowy.KluczeIWartosci);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }

                    // Unlike raport_ej, this branch fills the report from the input, prints it,
                    // and saves its status and keys before EJ is consulted.
                    if (Polecenie == "raport_dobowy")
                    {
                        WydrukiFiskalne.RaportDobowy RaportDobowy = new WydrukiFiskalne.RaportDobowy();
                        try
                        {
                            ZrodloJSON.WypelnijRaportDobowy(RaportDobowy);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // The printer sets RaportDobowy.Status and may add keys. Those keys are
                        // written to the input file and to the console.
                        Drukarka.DrukujRaportDobowy(RaportDobowy);
                        ZrodloJSON.ZapiszStatus(RaportDobowy.Status);
                        // Keys are copied into the input file as well as the console, so a caller
                        // can read report values from either place.
                        ZrodloJSON.ZapiszKluczeIWartosci(RaportDobowy.KluczeIWartosci);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + RaportDobowy.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            int EJ_Dni = 0;
                            try
                            {
                                // Convert.ToInt32 returns 0 for a null string without throwing,
                                // and the catch covers text that is not a number. For example, "7"
                                // gives 7 and "abc" gives 0.
                                EJ_Dni = Convert.ToInt32(Param.EJ_DNI);
                            }
                            catch
                            {
                                EJ_Dni = 0;
                            }

                            // PobierzRap fills the list outputs by ref. The serial is filled by
                            // ref too, and can be printed even when the lists stay empty.
                            string EJ_Ret = EJ.PobierzRap(Drukarka, EJ_Dni, ref EJ_Serial, ref EJ_HTML_L, ref EJ_INI_L, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            JSONZapiszStatusIRezultatNaKonsoleLIST(RaportDobowy.Status, RaportDobowy.KluczeIWartosci, EJ_Ret, EJ_Serial, EJ_HTML_L, EJ_INI_L);
                        }
                        else
                        {
                            JSONZapiszStatusIRezultatNaKonsole(RaportDobowy.Status, RaportDobowy.KluczeIWartosci);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // Unlike the daily report, this branch calls PobierzAkt and uses the
                    // single-file writer.
                    if (Polecenie == "raport_zmianowy")
                    {
                        WydrukiFiskalne.RaportZmianowy RaportZmianowy = new WydrukiFiskalne.RaportZmianowy();
                        try
                        {
                            ZrodloJSON.WypelnijRaportZmianowy(RaportZmianowy);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // The printer sets the report status and may add keys. They are saved and
                        // printed the same way as for the daily report.
                        Drukarka.DrukujRaportZmianowy(RaportZmianowy);
                        ZrodloJSON.ZapiszStatus(RaportZmianowy.Status);
                        ZrodloJSON.ZapiszKluczeIWartosci(RaportZmianowy.KluczeIWartosci);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + RaportZmianowy.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            JSONZapiszStatusIRezultatNaKonsole(RaportZmianowy.Status, RaportZmianowy.KluczeIWartosci, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusIRezultatNaKonsole(RaportZmianowy.Status, RaportZmianowy.KluczeIWartosci);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }

                    // Drawer opening takes its settings from the input file, unlike the drawer
                    // opened automatically for the final part of a receipt.
                    if (Polecenie == "szuflada")
                    {
                        WydrukiFiskalne.Szuflada Szuflada = new WydrukiFiskalne.Szuflada();
                        try
                        {
                            ZrodloJSON.WypelnijSzuflade(Szuflada);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // After this call, Szuflada.Status holds the result that is saved and
                        // printed.
                        Drukarka.WysunSzuflade(Szuflada);

                        ZrodloJSON.ZapiszStatus(Szuflada.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        // Here the console status is written before the log entry, the reverse of
                        // the printing commands. The order has no effect on the result.
                        JSONZapiszStatusNaKonsole(Szuflada.Status);
                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Szuflada.Status + "\r\n");
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // Display text has no EJ step, so only the status is reported.
                    if (Polecenie == "wyswietlacz")
                    {
                        WydrukiFiskalne.Wyswietlacz Wyswietlacz = new WydrukiFiskalne.Wyswietlacz();
                        try
                        {
                            ZrodloJSON.WypelnijWyswietlacz(Wyswietlacz);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }
                        // Wyswietlacz is the printer method for the display. It sets the status on
                        // the object it receives.
                        Drukarka.Wyswietlacz(Wyswietlacz);

                        ZrodloJSON.ZapiszStatus(Wyswietlacz.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        JSONZapiszStatusNaKonsole(Wyswietlacz.Status);
                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Wyswietlacz.Status + "\r\n");
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // The test branch has no EJ step either; its output is just the status.
                    if (Polecenie == "test")
                    {
                        WydrukiFiskalne.Test Test = new WydrukiFiskalne.Test();
                        try
                        {
                            ZrodloJSON.WypelnijTest(Test);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // TestDrukarki sets Test.Status, which is written to the input file and
                        // the console.
                        Drukarka.TestDrukarki(Test);

                        ZrodloJSON.ZapiszStatus(Test.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        JSONZapiszStatusNaKonsole(Test.Status);
                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Test.Status + "\r\n");
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // The card confirmation is printed, then the status is saved and, with EJ on,
                    // PobierzAkt adds the EJ object.
                    if (Polecenie == "karta")
                    {
                        WydrukiFiskalne.Karta Karta = new WydrukiFiskalne.Karta();
                        try
                        {
                            ZrodloJSON.WypelnijKarte(Karta);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // The status set here is the only result; no receipt number or keys are
                        // reported for a card confirmation.
                        Drukarka.DrukujPotwierdzenieKarty(Karta);
                        ZrodloJSON.ZapiszStatus(Karta.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Karta.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            JSONZapiszStatusNaKonsole(Karta.Status, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(Karta.Status);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // Same flow as the single card branch, but with the Karty object and the card
                    // report method.
                    if (Polecenie == "karty")
                    {
                        WydrukiFiskalne.Karty Karty = new WydrukiFiskalne.Karty();
                        try
                        {
                            ZrodloJSON.WypelnijKarty(Karty);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        Drukarka.DrukujRaportKart(Karty);
                        ZrodloJSON.ZapiszStatus(Karty.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Karty.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            JSONZapiszStatusNaKonsole(Karty.Status, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(Karty.Status);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // Stocktaking printout. The status is saved and printed, with the EJ object
                    // added when EJ is on.
                    if (Polecenie == "inwentaryzacja")
                    {
                        WydrukiFiskalne.Inwentaryzacja Inwentaryzacja = new WydrukiFiskalne.Inwentaryzacja();
                        try
                        {
                            ZrodloJSON.WypelnijInwentaryzacje(Inwentaryzacja);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        Drukarka.DrukujInwentaryzacje(Inwentaryzacja);
                        ZrodloJSON.ZapiszStatus(Inwentaryzacja.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Inwentaryzacja.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            JSONZapiszStatusNaKonsole(Inwentaryzacja.Status, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(Inwentaryzacja.Status);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    if (Polecenie == "wydruk")
                    {
                        // Superformatka holds the non-fiscal printout, including Ilosc, which sets
                        // the copy count below.
                        WydrukiFiskalne.Superformatka Wydruk = new WydrukiFiskalne.Superformatka();
                        try
                        {
                            ZrodloJSON.WypelnijSuperformatke(Wydruk);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // Ilosc sets the number of copies. With zero or less nothing is printed,
                        // but the status is still saved and shown.
                        for (int i = 0; i < Wydruk.Ilosc; i++)
                        {
                            // Each copy calls the same method with the same object, so the Status
                            // seen after the loop is the one set by the last copy. For example,
                            // Ilosc 3 prints three times and reports the third result.
                            Drukarka.DrukujWydrukNiefiskalny(Wydruk, true, false);
                        }
                        ZrodloJSON.ZapiszStatus(Wydruk.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Wydruk.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            JSONZapiszStatusNaKonsole(Wydruk.Status, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(Wydruk.Status);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // Here the printer method is a "Wypelnij" call, like info. It takes the object
                    // filled from the input file and sets its Status.
                    if (Polecenie == "ulgi")
                    {
                        WydrukiFiskalne.Ulgi Ulgi = new WydrukiFiskalne.Ulgi();
                        try
                        {
                            ZrodloJSON.WypelnijUlgi(Ulgi);
                        }
                        catch (Exception ex)
                        {
                            if (Param.PlikLog != "")
                            {
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                            }
                            JSONZapiszStatusNaKonsole("-2 " + ex.ToString());
                            return;
                        }

                        // The printer sets Ulgi.Status. Unlike info, no keys are copied back from
                        // this object.
                        Drukarka.WypelnijUlgi(Ulgi);
                        ZrodloJSON.ZapiszStatus(Ulgi.Status);
                        ZrodloJSON.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + Ulgi.Status + "\r\n");
                        }
                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Ret = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Ret);
                            JSONZapiszStatusNaKonsole(Ulgi.Status, EJ_Ret, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(Ulgi.Status);
                        }
                        if (Drukarka.BledyDoPliku == true && Drukarka.PlikWyj != "")
                        {
                            System.IO.File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                        }
                    }
                    // This list must name every command handled above. A new command needs a
                    // branch and an entry here, or it is reported as unknown after it has already
                    // run.
                    if (ZrodloJSON != null &&
                        Polecenie != "paragon" &&
                        Polecenie != "wplata" &&
                        Polecenie != "wyplata" &&
                        Polecenie != "raport_ej" &&
                        Polecenie != "raport_dobowy" &&
                        Polecenie != "raport_zmianowy" &&
                        Polecenie != "szuflada" &&
                        Polecenie != "karta" &&
                        Polecenie != "karty" &&
                        Polecenie != "inwentaryzacja" &&
                        Polecenie != "wydruk" &&
                        Polecenie != "ulgi" &&
                        Polecenie != "test" &&
                        Polecenie != "info" &&
                        Polecenie != "wyswietlacz")
                    {
                        // Code -3 is also used for an unknown command, the same as for an
                        // exception thrown while a command runs.
                        JSONZapiszStatusNaKonsole("-3 Nieznane polecenie: " + Polecenie);
                        if (Param.PlikLog != "")
                        {
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Nieznane polecenie: " + Polecenie + "\r\n");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception in a branch can happen after part of the output was already
                    // printed. The -3 object then follows whatever the branch wrote.
                    if (Param.PlikLog != "")
                    {
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + ex.ToString() + "\r\n");
                    }
                    // Code -3 marks an exception while a command ran, as against -2 for an input
                    // file that could not be read or filled in.
                    JSONZapiszStatusNaKonsole("-3 " + ex.ToString());
                }
            }
            try
            {
                // ReleaseMutex throws when this thread does not own the mutex. The empty catch
                // keeps that from ending the process with an unhandled exception after the status
                // has been written.
                semafor.ReleaseMutex();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends a line to the log. OpenOrCreate keeps existing content and the seek moves to the
        /// end. Every exception is swallowed, including one from an empty path, so callers that
        /// skip the PlikLog check do nothing harmful.
        /// </summary>
        public static void ZapiszLog(string PlikLogu, string TekstLogu)
        {
            try
            {
                // OpenOrCreate with write access creates the log file when it does not exist yet.
                // Each call opens the file anew, so separate runs append to the same file.
                System.IO.StreamWriter W = new System.IO.StreamWriter(new System.IO.FileStream(PlikLogu, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write));
                // Without this seek, writing would start at offset 0 and overwrite the first bytes
                // of the existing log.
                W.BaseStream.Seek(0, System.IO.SeekOrigin.End);
                // WriteLine adds a line break of its own, so texts that already end in "\r\n" are
                // followed by an empty line.
                W.WriteLine(TekstLogu);
                W.Flush();
                // Closing the writer also closes the file stream, which releases the file before
                // the next call opens it again.
                W.Close();
            }
            catch
            {
            }
        }

        /// <summary>Escapes a text for a JSON string (quotes, backslashes, line breaks).</summary>
        static string JSONTekst(string Tekst)
        {
            // JsonConvert.ToString wraps the text in double quotes and escapes it. The substring
            // removes the two quotes. For example, the text a"b becomes "a\"b" and then a\"b,
            // ready to be placed between quotes by the caller.
            string J = Newtonsoft.Json.JsonConvert.ToString(Tekst);
            return J.Substring(1, J.Length - 2);
        }

        /// <summary>
        /// Writes the EJ object as a property block in a larger JSON object. Wciecie is the indent
        /// put in front of each line.
        /// </summary>
        public static void JSONZapiszEJNaKonsole(string Wciecie, string EJ_Status, string EJ_Serial, string EJ_HTML, string EJ_INI)
        {
            if (EJ_Status != "")
            {
                string StatusKod;
                string StatusKomunikat;
                // The status is "code message". "0 OK" splits into code "0" and message "OK", and
                // "-2 text" gives code "-2". A status that starts with a space, or has none, is
                // used whole as the code.
                int P = EJ_Status.IndexOf(' ');
                // P > 0 requires a non-empty code before the space. A status like " x" has P = 0
                // and is used whole as the code.
                if (P > 0)
                {
                    StatusKod = EJ_Status.Substring(0, P);
                    // The message is the text after the first space. For "-2 Brak pliku", P is 2,
                    // so the length is 13 - 2 - 1 = 10 and the message is "Brak pliku". It goes
                    // through JSONTekst for escaping.
                    StatusKomunikat = JSONTekst(EJ_Status.Substring(P + 1, EJ_Status.Length - P - 1));
                }
                else
                {
                    StatusKod = EJ_Status;
                    StatusKomunikat = "";
                }
                Console.WriteLine(Wciecie + "\"EJ\":");
                Console.WriteLine(Wciecie + "{");
                // kodBledu is written without quotes, so the code part of a status has to be a
                // number for the output to be valid JSON.
                Console.WriteLine(Wciecie + "    \"kodBledu\": " + StatusKod + ",");
                Console.WriteLine(Wciecie + "    \"komunikatBledu\": \"" + StatusKomunikat + "\",");
                // The serial is written as it is, without JSONTekst, so a quote or backslash in it
                // would reach the output unescaped.
                Console.WriteLine(Wciecie + "    \"serial\": \"" + EJ_Serial + "\",");
                // Backslashes are doubled so Windows paths stay valid JSON strings. For example
                // C:\ej\a.html becomes C:\\ej\\a.html.
                Console.WriteLine(Wciecie + "    \"plikHtml\": \"" + EJ_HTML.Replace("\\","\\\\") + "\",");
                Console.WriteLine(Wciecie + "    \"plikIni\": \"" + EJ_INI.Replace("\\","\\\\") + "\"");
                // The block always ends with a comma because kodBledu is always written after it.
                Console.WriteLine(Wciecie + "},");
            }
        }

        /// <summary>
        /// The list form writes plikiHtml and plikiIni as JSON arrays instead of single path
        /// strings. It is used for reports that give several files.
        /// </summary>
        public static void JSONZapiszEJNaKonsoleLIST(string Wciecie, string EJ_Status, string EJ_Serial, List<String> EJ_HTML, List<String> EJ_INI)
        {
            // An empty EJ status writes no EJ block at all, which keeps the output the same shape
            // as when e-journal is off.
            if (EJ_Status != "")
            {
                string StatusKod;
                string StatusKomunikat;
                int P = EJ_Status.IndexOf(' ');
                if (P > 0)
                {
                    StatusKod = EJ_Status.Substring(0, P);
                    StatusKomunikat = JSONTekst(EJ_Status.Substring(P + 1, EJ_Status.Length - P - 1));
                }
                else
                {
                    StatusKod = EJ_Status;
                    StatusKomunikat = "";
                }
                Console.WriteLine(Wciecie + "\"EJ\":");
                Console.WriteLine(Wciecie + "{");
                Console.WriteLine(Wciecie + "    \"kodBledu\": " + StatusKod + ",");
                Console.WriteLine(Wciecie + "    \"komunikatBledu\": \"" + StatusKomunikat + "\",");
                Console.WriteLine(Wciecie + "    \"serial\": \"" + EJ_Serial + "\",");
                // The array is opened here and closed after the loop. The comma logic inside the
                // loop keeps the element list valid JSON.
                Console.WriteLine(Wciecie + "    \"plikiHtml\": [");
                for (int i = 0; i < EJ_HTML.Count; i++)
                {
                    // Every element except the last gets a comma. An empty list gives "[ ]".
                    Console.WriteLine(Wciecie + "        \"" + EJ_HTML[i].Replace("\\", "\\\\") + "\"" + (i < EJ_HTML.Count - 1 ? "," : ""));
                }
                Console.WriteLine(Wciecie + "    ],");
                // Same pattern as the HTML array. This is the last property, so its closing
                // bracket has no comma.
                Console.WriteLine(Wciecie + "    \"plikiIni\": [");
                for (int i = 0; i < EJ_INI.Count; i++)
                {
                    Console.WriteLine(Wciecie + "        \"" + EJ_INI[i].Replace("\\", "\\\\") + "\"" + (i < EJ_INI.Count - 1 ? "," : ""));
                }
                Console.WriteLine(Wciecie + "    ]");
                Console.WriteLine(Wciecie + "},");
            }
        }

        /// <summary>
        /// The object is printed in this order: an optional EJ block, an optional rezultat block,
        /// then kodBledu and komunikatBledu, which always come last and carry no trailing comma.
        /// </summary>
        public static void JSONZapiszStatusIRezultatNaKonsole(string Status, Dictionary<string, string> KluczeIWartosci, string EJ_Status = "", string EJ_Serial = "", string EJ_HTML = "", string EJ_INI = "")
        {
            // UTF-8 output keeps Polish characters in messages readable by the caller, whatever
            // the console code page is.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            string StatusKod;
            string StatusKomunikat;
            // The status is split at the first space only. A message that holds more spaces stays
            // whole in komunikatBledu.
            int P = Status.IndexOf(' ');
            if (P > 0)
            {
                StatusKod = Status.Substring(0, P);
                StatusKomunikat = JSONTekst(Status.Substring(P + 1, Status.Length - P - 1));
            }
            else
            {
                StatusKod = Status;
                StatusKomunikat = "";
            }
            // Result keys are written only for status code "0". On an error just the code and
            // message are written.
            if (StatusKod == "0")
            {
                Console.WriteLine("{");
                JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                // The rezultat object is left out when there are no keys. When present it ends
                // with "}," because kodBledu follows.
                if (KluczeIWartosci.Count > 0)
                {
                    Console.WriteLine("    \"rezultat\":");
                    Console.WriteLine("    {");
                    int i = 0;
                    // Keys are written as they are, and only values go through JSONTekst. A key
                    // must therefore not contain quotes or backslashes.
                    foreach (string k in KluczeIWartosci.Keys)
                    {
                        i = i + 1;
                        // Counting entries lets the last key/value pair be written without a
                        // trailing comma.
                        if (i < KluczeIWartosci.Count)
                        {
                            Console.WriteLine("        \"" + k + "\": \"" + JSONTekst(KluczeIWartosci[k]) + "\",");
                        }
                        else
                        {
                            Console.WriteLine("        \"" + k + "\": \"" + JSONTekst(KluczeIWartosci[k]) + "\"");
                        }
                    }
                    Console.WriteLine("    },");
                }
                Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
                Console.WriteLine("    \"komunikatBledu\": \"" + StatusKomunikat + "\"");
                Console.WriteLine("}");
            }
            else
            {
                // On an error the keys are not printed at all, even when the printer added some.
                Console.WriteLine("{");
                JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
                Console.WriteLine("    \"komunikatBledu\": \"" + StatusKomunikat + "\"");
                Console.WriteLine("}");
            }
        }

        /// <summary>
        /// Same layout as the key/value writer, but the result is always one numer_paragonu field,
        /// and only for code "0".
        /// </summary>
        public static void JSONZapiszStatusIParagonNaKonsole(string Status, string NrParagonu, string EJ_Status = "", string EJ_Serial = "", string EJ_HTML = "", string EJ_INI = "")
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            string StatusKod;
            string StatusKomunikat;
            int P = Status.IndexOf(' ');
            if (P > 0)
            {
                StatusKod = Status.Substring(0, P);
                StatusKomunikat = JSONTekst(Status.Substring(P + 1, Status.Length - P - 1));
            }
            else
            {
                StatusKod = Status;
                StatusKomunikat = "";
            }
            // numer_paragonu is written only when the receipt succeeded.
            if (StatusKod == "0")
            {
                Console.WriteLine("{");
                JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                Console.WriteLine("    \"rezultat\":");
                Console.WriteLine("    {");
                // The receipt number is written without escaping, as it comes from the receipt
                // object.
                Console.WriteLine("        \"numer_paragonu\": \"" + NrParagonu + "\"");
                Console.WriteLine("    },");
                Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
                Console.WriteLine("    \"komunikatBledu\": \"" + StatusKomunikat + "\"");
                Console.WriteLine("}");
            }
            else
            {
                Console.WriteLine("{");
                JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
                Console.WriteLine("    \"komunikatBledu\": \"" + StatusKomunikat + "\"");
                Console.WriteLine("}");
            }
        }

        /// <summary>
        /// The general writer used for errors and for commands with no result. A status such as "-2
        /// " + ex.ToString() gives code -2, and the multi-line exception text becomes an escaped
        /// komunikatBledu.
        /// </summary>
        public static void JSONZapiszStatusNaKonsole(string Status, string EJ_Status = "", string EJ_Serial = "", string EJ_HTML = "", string EJ_INI = "")
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            string StatusKod;
            string StatusKomunikat;
            int P = Status.IndexOf(' ');
            if (P > 0)
            {
                StatusKod = Status.Substring(0, P);
                StatusKomunikat = JSONTekst(Status.Substring(P + 1, Status.Length - P - 1));
            }
            else
            {
                StatusKod = Status;
                StatusKomunikat = "";
            }
            Console.WriteLine("{");
            JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
            Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
            Console.WriteLine("    \"komunikatBledu\": \"" + StatusKomunikat + "\"");
            Console.WriteLine("}");
        }

        /// <summary>
        /// The list form of the plain status writer. It passes the lists on to the LIST EJ writer,
        /// which reads them only when EJ_Status is not empty.
        /// </summary>
        public static void JSONZapiszStatusNaKonsoleLIST(string Status, string EJ_Status = "", string EJ_Serial = "", List<String> EJ_HTML = null, List<String> EJ_INI = null)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            string StatusKod;
            string StatusKomunikat;
            int P = Status.IndexOf(' ');
            if (P > 0)
            {
                StatusKod = Status.Substring(0, P);
                StatusKomunikat = JSONTekst(Status.Substring(P + 1, Status.Length - P - 1));
            }
            else
            {
                StatusKod = Status;
                StatusKomunikat = "";
            }
            Console.WriteLine("{");
            JSONZapiszEJNaKonsoleLIST("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
            Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
            Console.WriteLine("    \"komunikatBledu\": \"" + StatusKomunikat + "\"");
            Console.WriteLine("}");
        }

        /// <summary>
        /// Unlike JSONZapiszStatusIRezultatNaKonsole, this writer prints rezultat whenever there
        /// are keys, without checking that the code is "0".
        /// </summary>
        public static void JSONZapiszStatusIRezultatNaKonsoleLIST(string Status, Dictionary<string, string> KluczeIWartosci, string EJ_Status = "", string EJ_Serial = "", List<String> EJ_HTML = null, List<String> EJ_INI = null)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            string StatusKod;
            string StatusKomunikat;
            int P = Status.IndexOf(' ');
            if (P > 0)
            {
                StatusKod = Status.Substring(0, P);
                StatusKomunikat = JSONTekst(Status.Substring(P + 1, Status.Length - P - 1));
            }
            else
            {
                StatusKod = Status;
                StatusKomunikat = "";
            }
            Console.WriteLine("{");
            JSONZapiszEJNaKonsoleLIST("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
            if (KluczeIWartosci.Count > 0)
            {
                Console.WriteLine("    \"rezultat\":");
                Console.WriteLine("    {");
                int i = 0;
                foreach (string k in KluczeIWartosci.Keys)
                {
                    i = i + 1;
                    if (i < KluczeIWartosci.Count)
                    {
                        Console.WriteLine("        \"" + k + "\": \"" + JSONTekst(KluczeIWartosci[k]) + "\",");
                    }
                    else
                    {
                        Console.WriteLine("        \"" + k + "\": \"" + JSONTekst(KluczeIWartosci[k]) + "\"");
                    }
                }
                Console.WriteLine("    },");
            }
            Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
            Console.WriteLine("    \"komunikatBledu\": \"" + StatusKomunikat + "\"");
            Console.WriteLine("}");
        }

        /// <summary>
        /// Finds the port of the printer. It tries the requested or saved port first, then every
        /// serial port in the system. On success it saves the port, and it returns the serial read,
        /// or "" if nothing matched.
        /// </summary>
        public static string SzukajPortuCom(Drukarki.DrukarkaFiskalna d, string serialSzukany, string PortZadany, string PlikLog = "")
        {
            if (PlikLog != "")
            {
                if (PortZadany != "")
                {
                    // The "COM" prefix is added only in the log text. PortZadany itself holds just
                    // the number.
                    ZapiszLog(PlikLog, "Port zapisany: COM" + PortZadany);
                }
                else
                {
                    ZapiszLog(PlikLog, "Szukam portu COM...");
                }
            }
            // ElroLor.port and ElroLor.conf are looked up in the folder of the program.
            // ElroLor.serial in Main is read through a relative path, so it depends on the current
            // directory.
            string folderPath = System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            string Port = "";
            string serial = "";
            // An explicit port wins over the saved file. When the file is missing, Port stays ""
            // and only the full scan runs.
            if (PortZadany != "")
            {
                Port = PortZadany;
            }
            else
            {
                try
                {
                    // The file content is used as it is, with no trimming. It has to hold just the
                    // port number, in the form this method writes on success.
                    Port = System.IO.File.ReadAllText(folderPath + System.IO.Path.DirectorySeparatorChar.ToString() + "ElroLor.port");
                }
                catch
                {
                    // This branch runs only when PortZadany is empty, so Port stays "" and the
                    // quick check below is skipped.
                    Port = PortZadany;
                }
            }
            // Port names come from the operating system. With none found, both loops are skipped
            // and "" is returned.
            string[] ports = System.IO.Ports.SerialPort.GetPortNames();
            if (PlikLog != "")
            {
                ZapiszLog(PlikLog, "Lista portów w systemie:");
                for (int n = 0; n < ports.Length; n++)
                {
                    ZapiszLog(PlikLog, ports[n]);
                }
                if (ports.Length == 0)
                {
                    ZapiszLog(PlikLog, "BRAK PORTÓW COM!!!");
                }
            }
            // Set by either pass when a port answers with an acceptable serial. It decides both
            // whether the full scan runs and whether anything is saved.
            bool Znaleziony = false;
            if (Port != "")
            {
                // The quick pass still walks the whole port list, but only entries equal to "COM"
                // + Port are probed. A saved port that no longer exists is skipped without a
                // probe.
                for (int n = 0; n < ports.Length; n++)
                {
                    // The saved port holds only the number, for example "3", and is matched
                    // against "COM3". A name without the "COM" prefix never matches, so the search
                    // falls through to the full scan.
                    if (ports[n] == "COM" + Port)
                    {
                        if (PlikLog != "")
                        {
                            ZapiszLog(PlikLog, "Sprawdzam port " + ports[n] + "...");
                        }
                        // Setting d.Port before CzytajSerial makes the printer object talk to the
                        // port being tested. After a failed search it keeps the last port tried.
                        d.Port = Port;
                        // The serial read is also what gets returned. An empty string from
                        // CzytajSerial means no printer answered on this port.
                        serial = d.CzytajSerial();
                        // Logged with no PlikLog check; an empty path leaves the write to fail
                        // quietly inside ZapiszLog.
                        ZapiszLog(PlikLog, "Odczytany nr seryjny: " + serial);
                        // An empty serial is treated as no printer answering on this port.
                        if (serial != "")
                        {
                            // When no serial is expected, the first port that answers with any
                            // serial is accepted.
                            if (serialSzukany == "")
                            {
                                Znaleziony = true;
                                if (PlikLog != "")
                                {
                                    ZapiszLog(PlikLog, "Drukarka znaleziona.");
                                }
                            }
                            else if (serialSzukany == serial)
                            {
                                Znaleziony = true;
                                if (PlikLog != "")
                                {
                                    ZapiszLog(PlikLog, "Drukarka znaleziona.");
                                }
                            }
                            else if (PlikLog != "")
                            {
                                ZapiszLog(PlikLog, "Inna drukarka znaleziona.");
                            }
                        }
                        else
                        {
                            // When no serial was read, the printer's last error is fetched, but
                            // only to be logged.
                            if (PlikLog != "")
                            {
                                // PobierzStatus is called only for the log. An empty status is
                                // logged as "-1 Brak połączenia", the same text the printer object
                                // starts with.
                                string status = d.PobierzStatus();
                                if (status != "")
                                {
                                    ZapiszLog(PlikLog, "Zwrócony błąd: " + status);
                                }
                                else
                                {
                                    ZapiszLog(PlikLog, "Zwrócony błąd: -1 Brak połączenia");
                                }
                            }
                        }
                    }
                }
            }
            // The full scan also runs when the saved port answered with a different serial, so
            // that port is probed a second time.
            if (!Znaleziony)
            {
                // Ports are tried in the order the operating system lists them. The first port
                // that answers with an acceptable serial ends the scan.
                for (int n = 0; n < ports.Length; n++)
                {
                    if (PlikLog != "")
                    {
                        ZapiszLog(PlikLog, "Sprawdzam port " + ports[n] + "...");
                    }
                    // "COM7" becomes "7", matching the number-only form kept in ElroLor.port and
                    // ElroLor.conf.
                    Port = ports[n].Replace("COM", "");
                    // The printer object is switched to the stripped number. "COM7" gives "7",
                    // which matches the "COM" + Port form used in the quick pass on the next run.
                    d.Port = Port;
                    serial = d.CzytajSerial();
                    ZapiszLog(PlikLog, "Odczytany nr seryjny: " + serial);
                    if (serial != "")
                    {
                        if (serialSzukany == "")
                        {
                            Znaleziony = true;
                            if (PlikLog != "")
                            {
                                ZapiszLog(PlikLog, "Drukarka znaleziona.");
                            }
                            // The break keeps Port and serial at the values of the matching port,
                            // and those are saved below.
                            break;
                        }
                        else if (serialSzukany == serial)
                        {
                            Znaleziony = true;
                            if (PlikLog != "")
                            {
                                ZapiszLog(PlikLog, "Drukarka znaleziona.");
                            }
                            break;
                        }
                    }
                    else
                    {
                        if (PlikLog != "")
                        {
                            string status = d.PobierzStatus();
                            if (status != "")
                            {
                                ZapiszLog(PlikLog, "Zwrócony błąd: " + status);
                            }
                            else
                            {
                                ZapiszLog(PlikLog, "Zwrócony błąd: -1 Brak połączenia");
                            }
                        }
                    }
                }
            }
            // Saving happens only on success, so a failed search leaves the port files as they
            // were.
            if (Znaleziony)
            {
                if (System.IO.File.Exists(folderPath + System.IO.Path.DirectorySeparatorChar.ToString() + "ElroLor.conf"))
                {
                    // All lines are read and written back in the same order, so only the value of
                    // a COM key changes.
                    string[] conf = System.IO.File.ReadAllLines(folderPath + System.IO.Path.DirectorySeparatorChar.ToString() + "ElroLor.conf");
                    for (int i = 0; i < conf.Length; i++)
                    {
                        // Each line is split at the first '=' only, so a value that contains '='
                        // stays whole. Lines without '=' are written back unchanged.
                        string[] w = conf[i].Split(new char[] { '=' }, 2);
                        if (w.Length == 2)
                        {
                            // The key is matched trimmed and case-insensitively, for example " COM
                            // =5" matches. The untrimmed key text is kept when the line is
                            // rewritten, so " COM =5" becomes " COM =7".
                            if (w[0].Trim().ToLower() == "com")
                            {
                                // For example, "COM=3" becomes "COM=7" when the printer answered
                                // on "7". Every line whose key matches is rewritten.
                                conf[i] = w[0] + "=" + Port;
                            }
                        }
                    }
                    // The whole file is rewritten only when it already exists. ElroLor.port is
                    // always written on success.
                    System.IO.File.WriteAllLines(folderPath + System.IO.Path.DirectorySeparatorChar.ToString() + "ElroLor.conf", conf);
                }
                // The saved value is the number-only Port. The next search reads it as
                // PortZadany-free input and tests "COM" + value first.
                System.IO.File.WriteAllText(folderPath + System.IO.Path.DirectorySeparatorChar.ToString() + "ElroLor.port", Port);
                // On success this returns the serial number that was read, not the port. The port
                // is left in d.Port and saved to ElroLor.port.
                return serial;
            }
            else
            {
                // An empty result tells Main that no printer was found. Main stores it in
                // Param.Port.
                return "";
            }
        }

        /// <summary>
        /// Sends a plain text e-mail through SMTP. Any failure is written to the log and never
        /// thrown to the caller.
        /// </summary>
        public static void WyslijMail(string Temat, string Tekst, string MailSerwer, string MailPort, string MailKonto, string MailHaslo, string MailPodpis, string MailAdres, string PlikLog)
        {
            // With no server set, nothing is sent and nothing is logged.
            if (MailSerwer != "")
            {
                try
                {
                    if (PlikLog != "")
                    {
                        ZapiszLog(PlikLog, "Wysyłam e-mail do " + MailAdres + "...");
                    }
                    // MailPodpis is used as the sender address and MailAdres as the recipient. An
                    // address that cannot be parsed makes the constructor throw, and the catch
                    // below logs that.
                    System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage(MailPodpis, MailAdres);
                    mail.Subject = Temat;
                    mail.Body = Tekst;
                    // A non-numeric MailPort throws here. The exception is caught below and only
                    // logged.
                    System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(MailSerwer, Convert.ToInt32(MailPort));
                    client.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                    // Default credentials are off so that only the account and password given
                    // below are sent.
                    client.UseDefaultCredentials = false;
                    // Port 25 is used as plain SMTP and every other port turns on SSL.
                    if (MailPort == "25")
                    {
                        client.EnableSsl = false;
                    }
                    else
                    {
                        client.EnableSsl = true;
                    }
                    client.Credentials = new System.Net.NetworkCredential(MailKonto, MailHaslo);
                    // Send blocks until the server accepts or rejects the message. A rejection or
                    // network error throws and is only logged, so the caller cannot tell whether
                    // the mail went out.
                    client.Send(mail);
                    if (PlikLog != "")
                    {
                        ZapiszLog(PlikLog, "E-mail wysłany.");
                    }
                }
                catch (Exception ex)
                {
                    if (PlikLog != "")
                    {
                        // The whole exception, stack trace included, goes into the log. Nothing is
                        // logged when PlikLog is empty.
                        ZapiszLog(PlikLog, ex.ToString());
                    }
                }
            }
        }


    }
}
