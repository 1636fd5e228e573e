/*
 * Runs one print job per process. It reads the run parameters, sets the number culture and checks
 * the input format and printer type, then takes a mutex named after the printer port so jobs for
 * one printer run one at a time. It builds the printer object and hands control to one branch per
 * input format. Each branch reads its input through a data source object, prints through the
 * printer object and reports the outcome through the console, files, the exit code or dialogs;
 * some branches also export results. Static helpers write the JSON answers, the log and e-mail,
 * export files, search for the COM port and show a text prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ElroLor
{
    /// <summary>
    /// Holds Main and the static helpers it calls. There are no fields, so Main and the helpers
    /// share nothing but the files they read and write.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Returns the process exit code. Non-zero codes come only from the DODO branch: -2 when
        /// the input cannot be read, or the printer's own numeric status code. The other paths,
        /// errors included, end with 0.
        /// </summary>
        public static int Main( string[] args )
        {
                // Ustawianie separatora liczb dziesentnych jako przecinka
            CultureInfo MojaKultura = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            // The group separator is cleared and the decimal separator is set to a comma for the
            // whole thread, so every number parsed or formatted later in this run uses this
            // culture, e.g. 1234.5 prints as "1234,5".
            MojaKultura.NumberFormat.NumberGroupSeparator = "";
            MojaKultura.NumberFormat.NumberDecimalSeparator = ",";
            // Both cultures are set on the current thread only. The ICE report window's handlers
            // run on this same thread through Application.DoEvents, so their number formatting
            // follows the comma rule too.
            Thread.CurrentThread.CurrentCulture = MojaKultura;
            Thread.CurrentThread.CurrentUICulture = MojaKultura;

                // Inicjalizacja zmiennych
            Drukarki.DrukarkaFiskalna Drukarka = null;
            // EJ stays null unless the printer is POSNET or THERMAL and the EJ parameter is "1".
            // Every electronic-journal block below checks both conditions before calling it.
            Drukarki.EJ EJ = null;
            // EJ_INI, EJ_HTML and EJ_Serial start empty and change only when PobierzAkt or
            // PobierzRap fills them by ref; their values then go into the "EJ" object of the JSON
            // answer.
            string EJ_INI = "";
            string EJ_HTML = "";
            string EJ_Serial = "";
            // The two lists collect the file names that PobierzRap returns for the report
            // commands. The LIST writers turn them into JSON arrays.
            List<string> EJ_HTML_L = new List<string>();
            List<string> EJ_INI_L = new List<string>();

            // Parametry applies defaults, then the argument pairs, then ElroLor.conf and the old
            // single-file call form. Every branch below reads its fields, so it is built before
            // the log header is written.
            Parametry Param = new Parametry(args);

                // Nagłówek logu
            if (Param.PlikLog != "")
            {
                // Each argument is followed by a space, so ["FORMAT","JSON"] gives "FORMAT JSON "
                // with a trailing space.
                string TekstPar = "";
                for (int i = 0; i < args.Length; i++)
                    TekstPar += args[i] + " ";
                // The header starts with a blank line, so separate runs stand apart in a shared
                // log file.
                ZapiszLog(Param.PlikLog, "\r\n" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "\r\n" +
                    "Parametry: " + TekstPar + "\r\n");
                try
                {
                    // The whole input file is copied into the log before anything is parsed, so a
                    // later parse error can be matched to the exact content. An empty or missing
                    // PlikWej makes ReadAllText throw, and the log gets "BRAK!" instead.
                    ZapiszLog(Param.PlikLog, "Plik wejściowy:\r\n" + File.ReadAllText(Param.PlikWej) + "\r\n");
                }
                catch
                {
                    ZapiszLog(Param.PlikLog, "Plik wejściowy: BRAK!\r\n");
                }
            }

            // An unknown format stops the run with a message box and exit code 0. This happens
            // before the mutex is created, so it never blocks another instance.
            if (Param.FormatWej != "JSON" && Param.FormatWej != "BRAMEREL" && Param.FormatWej != "BRAMEREL2" && Param.FormatWej != "FLIXBUS" && Param.FormatWej != "FLIXBUS2" && Param.FormatWej != "FLIXBUS_ANDROID" && Param.FormatWej != "SACS" && Param.FormatWej != "ICE" && Param.FormatWej != "DODO")
            {
                MessageBox.Show("Nieznany Format danych: " + Param.FormatWej);
                return 0;
            }
            // The printer type is checked against the six names built below. Parametry upper-cases
            // the value, so a lower-case argument still matches.
            if (Param.Drukarka != "POSNET" && Param.Drukarka != "THERMAL" && Param.Drukarka != "INNOVA" && Param.Drukarka != "CZECHY" && Param.Drukarka != "CZECHY_SUMA" && Param.Drukarka != "ESCPOS")
            {
                MessageBox.Show("Nieznany rodzaj drukarki: " + Param.Drukarka);
                return 0;
            }

                // Ochrona aplikacji przed jednoczesnym uruchomieniem 2 i więcej program (Security).
            bool IsSingleInstance = true;
            // The mutex starts out owned by this process only when the name does not exist yet.
            // Dots and colons in the port are replaced, so port "3" gives Local\elrolor_3 and each
            // printer address gets its own lock. The Local\ prefix limits the name to the current
            // session.
            Mutex mutex = new Mutex( true, "Local\\elrolor_" + Param.Port.Replace( '.', '_' ).Replace( ':', '_' ), out IsSingleInstance );
            // A second run for the same port reaches here, logs that it is waiting and then
            // blocks. Runs for other ports use other names and go straight on.
            if ( !IsSingleInstance )
            {
                try
                {
                    // The wait is logged only when a log file is set.
                    if ( Param.PlikLog != "" )
                    {
                        ZapiszLog( Param.PlikLog, "ElroLor już uruchomiony!\r\nCzekam na zwolnienie semafora...\r\n" );
                    }

                    // Only the ICE format offers to end the other instances. The other formats
                    // wait silently.
                    if ( Param.FormatWej == "ICE" )
                    {
                        // The count leaves out this process. Zero means the only other ElroLor
                        // holding the mutex is not running under that name, so no prompt is shown.
                        int Licznik = Process.GetProcessesByName( "ElroLor" ).Length - 1;
                        if( Licznik > 0 )
                        {
                            string Pytanie = "Jest już uruchomiony proces drukowania!\r\n\r\nCzy przerwać proces?";
                            // With two or more other processes, the prompt switches to the plural
                            // text and shows their count.
                            if( Licznik > 1 ) Pytanie = "Są już uruchomione procesy drukowania! (ilość=" + Licznik.ToString() + ")\r\n\r\nCzy przerwać procesy?";

                            // Yes is the default button, so pressing Enter ends the other
                            // processes.
                            if( MessageBox.Show( Pytanie, "Brak dostępu do drukarki!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) == DialogResult.Yes )
                            {
                                // The current process is skipped by Id, so it survives and goes on
                                // to wait for the mutex the killed processes held.
                                foreach( Process p in Process.GetProcessesByName( "ElroLor" ) )
                                {
                                    // Process.Kill ends a process without letting it release its
                                    // mutex. That is how the wait below can meet an abandoned
                                    // mutex.
                                    if( p.Id != Process.GetCurrentProcess().Id )
                                        p.Kill();
                                }
                            }
                        }
                    }

                    // A second instance blocks here until the first one releases the mutex at the
                    // end of Main. An abandoned mutex, left by a killed process, arrives as
                    // AbandonedMutexException and still grants ownership.
                    mutex.WaitOne();
                }
                catch( AbandonedMutexException )
                {
                    // Ownership has already passed to this thread at this point, so the run goes
                    // on exactly as after a normal wait.
                    IsSingleInstance = true;
                }
            }

                // Wybór drukarki
            if (Param.Drukarka == "POSNET") 
            {
                // The printer object gets the port and baud as strings. POSNET and THERMAL are the
                // only types that also create an EJ reader.
                Drukarka = new Drukarki.Posnet(Param.Port, Param.Baud);

                if (Param.EJ == "1")
                    EJ = new Drukarki.EJPosnet();
            }
            if (Param.Drukarka == "THERMAL")
            {
                // THERMAL builds the POSNET-protocol subclass and follows the same EJ rule.
                Drukarka = new Drukarki.Thermal(Param.Port, Param.Baud);

                if (Param.EJ == "1")
                    EJ = new Drukarki.EJPosnet();
            }
            if (Param.Drukarka == "INNOVA")
            {
                // INNOVA uses the Thermal class marked by Podtyp. It gets no EJ object, so EJ=1
                // adds no journal data for it.
                Drukarka = new Drukarki.Thermal(Param.Port, Param.Baud);
                Drukarka.Podtyp = "INNOVA";
            }
            if (Param.Drukarka == "CZECHY")
            {
                // The Czechy class takes only the port, so the baud parameter is ignored for both
                // of its types. Podtyp "SUMA" marks the second type.
                Drukarka = new Drukarki.Czechy(Param.Port);
            }
            if (Param.Drukarka == "CZECHY_SUMA")
            {
                Drukarka = new Drukarki.Czechy(Param.Port);
                Drukarka.Podtyp = "SUMA";
            }
            if (Param.Drukarka == "ESCPOS")
            {
                // The ESCPOS type also takes only the port.
                Drukarka = new Drukarki.Paragonowa(Param.Port);
            }

            // Any value but "1" clears SzybkieBledy. "2" clears it and also turns on BledyDoPliku,
            // so the two flags never come from the same parameter value.
            if (Param.SzybkieBledy == "1")
                Drukarka.SzybkieBledy = true;
            else
                Drukarka.SzybkieBledy = false;

            if (Param.SzybkieBledy == "2")
                Drukarka.BledyDoPliku = true;

            // The output file name is handed to the printer. The JSON branch later checks this
            // same field before writing "KONIEC".
            Drukarka.PlikWyj = Param.PlikWyj;

            // The JSON branch answers on the console with a JSON object for each reported status
            // and writes the results back into the input file.
            if (Param.FormatWej == "JSON")
            {
                    // Poszukiwanie portu COM drukarki
                ZrodlaDanych.ZrodloJSON Zrodlo = null;
	            // If the input cannot be opened, Zrodlo stays null and Rozkaz stays empty, so no
	            // command runs and the unknown-command check is skipped. If the file opens but the
	            // command cannot be read, Zrodlo is set and the empty Rozkaz also draws a "-3"
	            // answer after the "-2" one.
	            string Rozkaz = "";
                try
                {
                    // Port "0" means the printer's COM port is searched for. The serial read from
                    // ElroLor.serial narrows the search to that device, and an empty serial
                    // accepts the first printer that answers.
                    if (Param.Port == "0")
                    {
                        string Serial = "";
                        try
                        {
                            // ElroLor.serial is read from the working directory. A read or
                            // decryption error leaves Serial empty, which lets the search accept
                            // any printer that answers.
                            Serial = Szyfr.Decrypt(File.ReadAllText("ElroLor.serial"), "<ENCRYPTION_KEY>").Trim();
                        }
                        catch
                        {
                            Serial = "";
                        }
                        // SzukajPortuCom returns the serial it read, not a port number. Param.Port
                        // itself is changed through the Port setter calls on Drukarka inside the
                        // search.
                        Param.Port = SzukajPortuCom(Drukarka, Serial, "", Param.PlikLog);
                    }
                }
                catch (Exception e)
                {
                    if (Param.PlikLog != "")
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                    // A failure here is reported to the console, but execution goes on, so the
                    // order file is still read and the command still runs.
                    JSONZapiszStatusNaKonsole("-2 " + e.Message);
                }
                    // Odczytanie polecenia
                try
                {
                    // ZrodloJSON loads the input file once. The same object is later given the
                    // results and saved back over PlikWej.
                    Zrodlo = new ZrodlaDanych.ZrodloJSON(Param.PlikWej);
                    Rozkaz = Zrodlo.PodajRozkaz();
                }
                catch (Exception e)
                {
                    if (Param.PlikLog != "")
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                    JSONZapiszStatusNaKonsole("-2 " + e.Message);
                }
                    // Wykonanie polecenia
                try
                {
                    // Each command block follows the same order: fill the object from the input,
                    // print, write the status back into the input file, log, write the JSON
                    // answer, then write "KONIEC" to the output file when errors go to a file.
                    // Callers watching the output file rely on "KONIEC" coming last.
                    if (Rozkaz == "info")
                    {
                        // Info and ulgi do not print anything; they ask the printer to fill the
                        // object. Info also saves the key-value pairs it gets back.
                        WydrukiFiskalne.Info W_Info = new WydrukiFiskalne.Info();
                        try
                        {
                            Zrodlo.WypelnijInfo(W_Info);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            // A malformed order returns exit code 0 after a "-2" JSON status, so
                            // callers must read kodBledu from the console rather than the exit
                            // code.
                            return 0;
                        }

                        // The printer fills W_Info with its status and key-value pairs. Those
                        // pairs go both into the input file and into the "rezultat" block of the
                        // answer.
                        Drukarka.WypelnijInfo(W_Info);
                        Zrodlo.ZapiszStatus(W_Info.Status);
                        Zrodlo.ZapiszKluczeIWartosci(W_Info.KluczeIWartosci);
                        // ZapiszPlik overwrites the input file, so the caller finds the outcome
                        // both in that file and in the console answer.
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Info.Status + "\r\n");

                        JSONZapiszStatusIRezultatNaKonsole(W_Info.Status, W_Info.KluczeIWartosci);
                        // BledyDoPliku is on only when SZYBKIE_BLEDY is "2". "KONIEC" is therefore
                        // written only in that mode, and only when an output file is named.
                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "paragon")
                    {
                        WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                        try
                        {
                            Zrodlo.WypelnijParagon(W_Paragon);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        // The drawer opens only with the closing part of a receipt, so a receipt
                        // sent in several parts opens it once.
                        if (W_Paragon.CzescParagonu == WydrukiFiskalne.CzesciParagonu.StopkaParagonu)
                        {
                            // The Szuflada parameter defaults to "1", so the drawer opens with
                            // every closing part unless the parameter sets something else.
                            if (Param.Szuflada == "1")
                            {
                                WydrukiFiskalne.Szuflada W_Szuflada = new WydrukiFiskalne.Szuflada();
                                // The drawer is opened before the receipt is printed. The drawer
                                // object's own status is not reported anywhere.
                                Drukarka.WysunSzuflade(W_Szuflada);
                            }
                        }

                        // Bilet selects the ticket printout. The second argument is 1 here, while
                        // the file-based bus formats pass 0.
                        if (!W_Paragon.Bilet)
                            Drukarka.DrukujParagon(W_Paragon);
                        else
                            Drukarka.DrukujParagonJakoBilet(W_Paragon, 1);

                        Zrodlo.ZapiszStatus(W_Paragon.Status);
                        // The receipt number is stored next to the status. The JSON answer carries
                        // it in "numer_paragonu" only when the status code is 0.
                        Zrodlo.ZapiszNrParagonu(W_Paragon.NrParagonu);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Paragon.Status + " Nr paragonu: " + W_Paragon.NrParagonu + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            // The EJ copy is pulled after the status has been saved to the input
                            // file. Its status is logged even when PlikLog is empty, because
                            // ZapiszLog swallows errors.
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            // With EJ data, the answer gets an "EJ" object before the status
                            // fields.
                            JSONZapiszStatusIParagonNaKonsole(W_Paragon.Status, W_Paragon.NrParagonu, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusIParagonNaKonsole(W_Paragon.Status, W_Paragon.NrParagonu);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "wplata")
                    {
                        WydrukiFiskalne.WplataWyplata W_Wplata = new WydrukiFiskalne.WplataWyplata();
                        try
                        {
                            Zrodlo.WypelnijWplate(W_Wplata);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        // The second argument is 1 for this payment-in command and 0 for the
                        // payout command below; both use the same object type.
                        Drukarka.DrukujWplateWyplate(W_Wplata, 1);

                        Zrodlo.ZapiszStatus(W_Wplata.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Wplata.Status + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusNaKonsole(W_Wplata.Status, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(W_Wplata.Status);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "wyplata")
                    {
                        WydrukiFiskalne.WplataWyplata W_Wyplata = new WydrukiFiskalne.WplataWyplata();
                        try
                        {
                            Zrodlo.WypelnijWyplate(W_Wyplata);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        Drukarka.DrukujWplateWyplate(W_Wyplata, 0);

                        Zrodlo.ZapiszStatus(W_Wyplata.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Wyplata.Status + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusNaKonsole(W_Wyplata.Status, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(W_Wyplata.Status);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "raport_ej")
                    {
                        WydrukiFiskalne.RaportDobowy W_Raport = new WydrukiFiskalne.RaportDobowy();
                        // raport_ej prints nothing. W_Raport stays in its default state, so only
                        // the EJ data carries information.
                        if (Param.EJ == "1" && EJ != null)
                        {
                            int Dni = 0;
                            try
                            {
                                // A missing or non-numeric EJ_DNI falls back to 0 days.
                                Dni = Convert.ToInt32(Param.EJ_DNI);
                            }
                            catch
                            {
                                Dni = 0;
                            }
                            // Unlike the single-document commands, the report commands call
                            // PobierzRap with the day count and the list arguments, so the answer
                            // carries arrays of file names.
                            string EJ_Status = EJ.PobierzRap(Drukarka, Dni, ref EJ_Serial, ref EJ_HTML_L, ref EJ_INI_L, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusIRezultatNaKonsoleLIST(W_Raport.Status, W_Raport.KluczeIWartosci, EJ_Status, EJ_Serial, EJ_HTML_L, EJ_INI_L);
                        }
                        else
                        {
                            JSONZapiszStatusIRezultatNaKonsole(W_Raport.Status, W_Raport.KluczeIWartosci);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "raport_dobowy")
                    {
                        WydrukiFiskalne.RaportDobowy W_Raport = new WydrukiFiskalne.RaportDobowy();
                        try
                        {
                            Zrodlo.WypelnijRaportDobowy(W_Raport);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        // The daily report is printed first. Its status and key-values are saved
                        // to the input file before the EJ reports are pulled, so the EJ step
                        // cannot change what was saved.
                        Drukarka.DrukujRaportDobowy(W_Raport);

                        Zrodlo.ZapiszStatus(W_Raport.Status);
                        Zrodlo.ZapiszKluczeIWartosci(W_Raport.KluczeIWartosci);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Raport.Status + "\r\n");

                        // Both report commands take their day count from the same EJ_DNI
                        // parameter.
                        if (Param.EJ == "1" && EJ != null)
                        {
                            int Dni = 0;
                            try
                            {
                                Dni = Convert.ToInt32(Param.EJ_DNI);
                            }
                            catch
                            {
                                Dni = 0;
                            }
                            string EJ_Status = EJ.PobierzRap(Drukarka, Dni, ref EJ_Serial, ref EJ_HTML_L, ref EJ_INI_L, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusIRezultatNaKonsoleLIST(W_Raport.Status, W_Raport.KluczeIWartosci, EJ_Status, EJ_Serial, EJ_HTML_L, EJ_INI_L);
                        }
                        else
                        {
                            JSONZapiszStatusIRezultatNaKonsole(W_Raport.Status, W_Raport.KluczeIWartosci);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "raport_zmianowy")
                    {
                        WydrukiFiskalne.RaportZmianowy W_Raport = new WydrukiFiskalne.RaportZmianowy();
                        try
                        {
                            Zrodlo.WypelnijRaportZmianowy(W_Raport);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        Drukarka.DrukujRaportZmianowy(W_Raport);

                        Zrodlo.ZapiszStatus(W_Raport.Status);
                        Zrodlo.ZapiszKluczeIWartosci(W_Raport.KluczeIWartosci);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Raport.Status + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            // The shift report takes a single EJ copy with PobierzAkt, as the
                            // receipt commands do, not the list-based report call.
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusIRezultatNaKonsole(W_Raport.Status, W_Raport.KluczeIWartosci, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusIRezultatNaKonsole(W_Raport.Status, W_Raport.KluczeIWartosci);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "szuflada")
                    {
                        WydrukiFiskalne.Szuflada W_Szuflada = new WydrukiFiskalne.Szuflada();
                        try
                        {
                            Zrodlo.WypelnijSzuflade(W_Szuflada);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        // The simple device commands (drawer, paper feed, display and test) answer
                        // without EJ data and write the JSON answer before the log line.
                        Drukarka.WysunSzuflade(W_Szuflada);

                        Zrodlo.ZapiszStatus(W_Szuflada.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        JSONZapiszStatusNaKonsole(W_Szuflada.Status);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Szuflada.Status + "\r\n");

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "wysuw")
                    {
                        WydrukiFiskalne.Wysuw W_Wysuw = new WydrukiFiskalne.Wysuw();
                        try
                        {
                            Zrodlo.WypelnijWysuw(W_Wysuw);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        Drukarka.Wysuw(W_Wysuw);

                        Zrodlo.ZapiszStatus(W_Wysuw.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        JSONZapiszStatusNaKonsole(W_Wysuw.Status);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Wysuw.Status + "\r\n");

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "wyswietlacz")
                    {
                        WydrukiFiskalne.Wyswietlacz W_Wyswietlacz = new WydrukiFiskalne.Wyswietlacz();
                        try
                        {
                            Zrodlo.WypelnijWyswietlacz(W_Wyswietlacz);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        Drukarka.Wyswietlacz(W_Wyswietlacz);

                        Zrodlo.ZapiszStatus(W_Wyswietlacz.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        JSONZapiszStatusNaKonsole(W_Wyswietlacz.Status);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Wyswietlacz.Status + "\r\n");

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "test")
                    {
                        WydrukiFiskalne.Test W_Test = new WydrukiFiskalne.Test();
                        try
                        {
                            Zrodlo.WypelnijTest(W_Test);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        Drukarka.TestDrukarki(W_Test);

                        Zrodlo.ZapiszStatus(W_Test.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        JSONZapiszStatusNaKonsole(W_Test.Status);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Test.Status + "\r\n");

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "karta")
                    {
                        WydrukiFiskalne.Karta W_Karta = new WydrukiFiskalne.Karta();
                        try
                        {
                            Zrodlo.WypelnijKarte(W_Karta);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        // The card confirmation, card report, inventory, printout and ulgi
                        // commands follow the receipt pattern with an optional EJ copy, but their
                        // answers carry no receipt number.
                        Drukarka.DrukujPotwierdzenieKarty(W_Karta);

                        Zrodlo.ZapiszStatus(W_Karta.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Karta.Status + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusNaKonsole(W_Karta.Status, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(W_Karta.Status);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "karty")
                    {
                        WydrukiFiskalne.Karty W_Karty = new WydrukiFiskalne.Karty();
                        try
                        {
                            Zrodlo.WypelnijKarty(W_Karty);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        Drukarka.DrukujRaportKart(W_Karty);

                        Zrodlo.ZapiszStatus(W_Karty.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Karty.Status + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusNaKonsole(W_Karty.Status, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(W_Karty.Status);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "inwentaryzacja")
                    {
                        WydrukiFiskalne.Inwentaryzacja W_Inw = new WydrukiFiskalne.Inwentaryzacja();
                        try
                        {
                            Zrodlo.WypelnijInwentaryzacje(W_Inw);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        Drukarka.DrukujInwentaryzacje(W_Inw);

                        Zrodlo.ZapiszStatus(W_Inw.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Inw.Status + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusNaKonsole(W_Inw.Status, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(W_Inw.Status);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "wydruk")
                    {
                        // A "wydruk" order always goes through the non-fiscal printout, once per
                        // copy.
                        WydrukiFiskalne.Superformatka W_Spf = new WydrukiFiskalne.Superformatka();
                        try
                        {
                            Zrodlo.WypelnijSuperformatke(W_Spf);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }

                        // Ilosc is the number of copies. With zero or a negative value nothing is
                        // printed, but the status is still written back.
                        for (int w = 0; w < W_Spf.Ilosc; w++)
                            Drukarka.DrukujWydrukNiefiskalny(W_Spf, true, false);

                        // With several copies, each call overwrites W_Spf.Status, so only the last
                        // copy's status is saved and reported.
                        Zrodlo.ZapiszStatus(W_Spf.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Spf.Status + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusNaKonsole(W_Spf.Status, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(W_Spf.Status);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }
                    if (Rozkaz == "ulgi")
                    {
                        WydrukiFiskalne.Ulgi W_Ulgi = new WydrukiFiskalne.Ulgi();
                        try
                        {
                            Zrodlo.WypelnijUlgi(W_Ulgi);
                        }
                        catch (Exception e)
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            JSONZapiszStatusNaKonsole("-2 " + e.Message);
                            return 0;
                        }
                        // The printer fills the ulgi object. Only its status is saved and
                        // answered; no key-value data is written.
                        Drukarka.WypelnijUlgi(W_Ulgi);

                        Zrodlo.ZapiszStatus(W_Ulgi.Status);
                        Zrodlo.ZapiszPlik(Param.PlikWej);

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Ulgi.Status + "\r\n");

                        if (Param.EJ == "1" && EJ != null)
                        {
                            string EJ_Status = EJ.PobierzAkt(Drukarka, ref EJ_Serial, ref EJ_HTML, ref EJ_INI, Param.PlikWyj);
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " EJ Status: " + EJ_Status);
                            JSONZapiszStatusNaKonsole(W_Ulgi.Status, EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);
                        }
                        else
                        {
                            JSONZapiszStatusNaKonsole(W_Ulgi.Status);
                        }

                        if (Drukarka.BledyDoPliku && Drukarka.PlikWyj != "")
                            File.WriteAllText(Drukarka.PlikWyj, "KONIEC");
                    }

                    // This check must list every command handled above. A new command added
                    // without an entry here gets both its own answer and a "-3" unknown-command
                    // answer.
                    if (Zrodlo != null && Rozkaz != "paragon" && Rozkaz != "wplata" && Rozkaz != "wyplata" && Rozkaz != "raport_ej" && Rozkaz != "raport_dobowy" && Rozkaz != "raport_zmianowy" &&
                        Rozkaz != "szuflada" && Rozkaz != "karta" && Rozkaz != "karty" && Rozkaz != "inwentaryzacja" && Rozkaz != "wydruk" && Rozkaz != "ulgi" && Rozkaz != "test" && 
                        Rozkaz != "info" && Rozkaz != "wyswietlacz" && Rozkaz != "wysuw")
                    {
                        // An unknown command is answered with "-3" and logged, and the run still
                        // ends with exit code 0, like every JSON run.
                        JSONZapiszStatusNaKonsole("-3 Nieznane polecenie: " + Rozkaz);
                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Nieznane polecenie: " + Rozkaz + "\r\n");
                    }
                }
                catch (Exception e)
                {
                    // Any exception thrown while a command runs, such as from a printer call,
                    // lands here. Whatever was already written to the console for that command
                    // stays there, and this object follows it.
                    if (Param.PlikLog != "")
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                    // The outer handler puts the full exception text, with its stack trace, into
                    // komunikatBledu.
                    JSONZapiszStatusNaKonsole("-3 " + e.ToString());
                }
            }

                // Format danych EH
            if ( Param.FormatWej == "BRAMEREL" || Param.FormatWej == "BRAMEREL2" )
            {
                // Name segments split on '_': a name with more than three parts is a production
                // file carrying a warehouse in nf[3]. Shorter names are test files, which get a
                // generated output name and are shown to the user when they fail.
                string[] nf = Path.GetFileName( Param.PlikWej ).Split( '_' );
                // nf[0] = IDKlienta, nf[1] = data raportu, nf[2] = stary numer paragonu, nf[3] = numer magazynu
                string nfWyj = Path.GetFileNameWithoutExtension( Param.PlikWej ) + ".eh";

                // Production files use fast errors, so printer faults are not shown as message
                // boxes.
                if ( nf.Length > 3 )
                    Drukarka.SzybkieBledy = true;
                else
                    Drukarka.SzybkieBledy = false;
                    
                string Rozkaz = "";
                try
                {
                    // The folders are placed next to the executable, not in the working directory.
                    // ElroLor.inx and ElroLor.serial below are read from the working directory.
                    string folderPath = Path.GetDirectoryName( Application.ExecutablePath );
                    // The three folders are created when missing. wydrukowane holds printed files,
                    // niewydrukowane holds rejected or unprinted ones, and kopia holds the renamed
                    // copies waiting for export.
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "wydrukowane" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "wydrukowane" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "kopia" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "kopia" );

                        // Pobranie parametrów stacji
                    ProcessStartInfo sInfo = new ProcessStartInfo( "php", folderPath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "Scheduler" + Path.DirectorySeparatorChar + "GetIntegrator.php" );
                    // Standard output is redirected and read to the end before WaitForExit, which
                    // keeps the child process from blocking on a full pipe.
                    sInfo.UseShellExecute = false;
                    sInfo.RedirectStandardOutput = true;
                    // php runs GetIntegrator.php from the Scheduler folder two levels above the
                    // executable. The station parameters come from its output.
                    Process p = Process.Start( sInfo );
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Output without "customer_code" counts as a failed call, and the last good
                    // answer, cached encrypted in ElroLor.inx, is used instead. A good answer
                    // refreshes that cache. If both fail, the exception goes to the catch below.
                    if( output.IndexOf( "customer_code" ) < 0 )
                    {
                        output = Szyfr.Decrypt( File.ReadAllText( "ElroLor.inx" ), "<ENCRYPTION_KEY>" );
                    }
                    else
                    {
                        File.WriteAllText( "ElroLor.inx", Szyfr.Encrypt( output, "<ENCRYPTION_KEY>" ) );
                    }
                    // The answer is read as key=value lines. Only the part between the first and
                    // the second '=' is kept, so "ftp_password=a=b" yields "a".
                    string[] oL = output.Split('\n');
                    string customer_code = "";
                    string webservice_url = "";
                    string ftp_host = "";
                    string ftp_port = "";
                    string ftp_user = "";
                    string ftp_password = "";
                    string stock = "";
                    string stock_ex = "";
                    for ( int i = 0; i < oL.Length; i++ )
                    {
                        string nazwa;
                        // A line without '=' gives an empty value. Keys are lower-cased but values
                        // are only trimmed. Later lines win, and "stock_ext" is an alias of
                        // "stock_ex".
                        try { nazwa = oL[i].Split( '=' )[0].ToLower(); }
                        catch { nazwa = ""; }
                        string wart;
                        try { wart = oL[i].Split( '=' )[1].Trim(); }
                        catch { wart = ""; }
                        if ( nazwa == "customer_code" ) customer_code = wart;
                        if ( nazwa == "webservice_url" ) webservice_url = wart;
                        if ( nazwa == "ftp_host" ) ftp_host = wart;
                        if ( nazwa == "ftp_port" ) ftp_port = wart;
                        if ( nazwa == "ftp_user" ) ftp_user = wart;
                        if ( nazwa == "ftp_password" ) ftp_password = wart;
                        if( nazwa == "stock" ) stock = wart;
                        if( nazwa == "stock_ex" ) stock_ex = wart;
                        if( nazwa == "stock_ext" ) stock_ex = wart;
                    }

                        // Sprawdzenie połączenia z drukarką
                    string serial = "";
                    string serialAkt = "";
                    try
                    {
                        // Unlike the JSON and ICE branches, the stored serial is not trimmed here
                        // while the printer's answer is, so the two must match exactly.
                        serial = Szyfr.Decrypt( File.ReadAllText( "ElroLor.serial" ), "<ENCRYPTION_KEY>" );
                    }
                    catch
                    {
                        serial = "";
                    }
                    // The printer must answer with a serial that matches the one saved in
                    // ElroLor.serial. An empty answer is "-1", and any mismatch is "-4" before
                    // anything is printed.
                    serialAkt = Drukarka.CzytajSerial().Trim();
                    if( serialAkt == "" )
                        throw new Exception( "-1 Brak połączenia!" );
                    if( serial != serialAkt )
                        throw new Exception( "-4 Nieznana drukarka! (" + serialAkt + "<>" + serial + ")" );

                        // Wylosowanie nazwy pliku na potrzeby testowania
                    Random rnd = new Random();
                    // The five-digit suffix, 00000–99998, keeps two files written in the same
                    // second from taking the same name.
                    int num = rnd.Next(0, 99999);
                    string sufix = num.ToString("00000");
                    // The time is read once, so the same stamp names every output file this branch
                    // writes in the run.
                    DateTime data = DateTime.Now;
                    string Rok = data.Year.ToString( "0000" );
                    string Miesiac = data.Month.ToString( "00" );
                    string Dzien = data.Day.ToString( "00" );
                    string Godzina = data.Hour.ToString( "00" );
                    string Minuta = data.Minute.ToString( "00" );
                    string Sekunda = data.Second.ToString( "00" );
                    string sDataDrukowania = Rok + "-" + Miesiac + "-" + Dzien + " " + Godzina + ":" + Minuta + ":" + Sekunda;
                    // The timestamp is compacted to digits only, e.g. 2024-03-05 14:07:09 becomes
                    // "20240305140709".
                    string DataDrukowania = sDataDrukowania.Replace( " ", "" ).Replace( "-", "" ).Replace( ":", "" );

                        // Rozpoznawanie formatu nazwy pliku
                    if ( nf.Length > 3 )
                    {
                        // stock_ex, when set, takes precedence over stock for checking the
                        // warehouse segment of the file name.
                        if( stock_ex != "" )
                        {
                            // A warehouse mismatch moves the file to niewydrukowane under its own
                            // name, replacing any older copy there, and the exception ends the
                            // branch. The file is then gone from PlikWej, so the rename after the
                            // catch does not touch it.
                            if ( nf[3] != stock_ex )
                            {
                                try { File.Delete( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) ); }
                                catch { ;}
                                File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                throw new Exception( "-3 Niewłaściwy magazyn w nawie pliku!\r\nJest: " + nf[3] + "\r\nMa być: " + stock_ex );
                            }
                        }
                        else
                        {
                            if ( nf[3] != stock )
                            {
                                try { File.Delete( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) ); }
                                catch { ;}
                                File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                throw new Exception( "-3 Niewłaściwy magazyn w nawie pliku!\r\nJest: " + nf[3] + "\r\nMa być: " + stock );
                            }
                        }
                        // A production file whose name is already in "wydrukowane" is taken as a
                        // duplicate. It is deleted without printing so that no receipt is issued
                        // twice.
                        if ( File.Exists( folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) ) )
                        {
                            // The duplicate is deleted before the exception, so it is no longer at
                            // PlikWej when the next run looks there.
                            try { File.Delete( Param.PlikWej ); }
                            catch { ;}
                            throw new Exception( "-3 Plik już był wydrukowany!\r\n" + Path.GetFileName( Param.PlikWej ) );
                        }
                    }
                    else
                    {
                        // Test files are renamed as customer_stamp_0_stock_suffix.eh. The "0"
                        // stands in for the receipt number until printing succeeds.
                        nfWyj = customer_code + "_" + DataDrukowania + "_0_" + stock + "_" + sufix + ".eh";
                        // Names containing ".druk" after the first character are of the old format
                        // and are filed as not printed without printing.
                        if ( Param.PlikWej.ToLower().IndexOf( ".druk" ) > 0 )
                        {
                            // The old-format check runs after nfWyj has been generated, so the
                            // rejected file lands in niewydrukowane under the generated name with
                            // receipt number 0.
                            try { File.Delete( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + nfWyj ); }
                            catch { ;}
                            File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + nfWyj );
                            throw new Exception( "-3 Stary format nazwy pliku!" );
                        }
                    }

                        // Odczytanie danych
                    ZrodlaDanych.ZrodloBrameRel Zrodlo = new ZrodlaDanych.ZrodloBrameRel(Param.PlikWej);
                    // ZrodloBrameRel parses the file only after every name and warehouse check has
                    // passed. A command other than "paragon" is read but does nothing.
                    Rozkaz = Zrodlo.PodajRozkaz();

                    if (Rozkaz == "paragon")
                    {
                        WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                        // A parse error here goes to the outer catch with the file still in place.
                        // After the catch a test file is renamed to the XXXX form, while a
                        // production file stays where it is.
                        Zrodlo.WypelnijParagon(W_Paragon);

                        WydrukiFiskalne.Szuflada W_Szuflada = new WydrukiFiskalne.Szuflada();
                        // The drawer opens before the first print attempt and is not opened again
                        // on a reprint.
                        Drukarka.WysunSzuflade( W_Szuflada );
                        // The loop repeats the print until it succeeds, the operator confirms a
                        // printout or the operator declines another try. Test files leave after
                        // one attempt.
                        bool ZnowuDrukuj = true;
                        while (ZnowuDrukuj)
                        {
                            Drukarka.DrukujParagon( W_Paragon );
                            Zrodlo.ZapiszStatus( W_Paragon.Status );
                            Zrodlo.ZapiszNrParagonu(W_Paragon.NrParagonu);

                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, "Status: " + W_Paragon.Status + " Nr paragonu: " + W_Paragon.NrParagonu + "\r\n");

                            // Status strings start with their numeric code. A leading '0' means
                            // success, and anything else, including a negative code, is a failure.
                            if (W_Paragon.Status[0] == '0')
                            {
                                ZnowuDrukuj = false;
                                if ( nf.Length > 3 )
                                {
                                    // For production files the original name goes to
                                    // "wydrukowane", which feeds the duplicate check above, and
                                    // the renamed copy that carries the receipt number goes to
                                    // "kopia" for export.
                                    File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                    // The receipt number from the printer replaces the 0
                                    // placeholder. For example, customer C1, receipt 17, stock M
                                    // and suffix 04711 give "C1_<stamp>_17_M_04711.eh".
                                    nfWyj = customer_code + "_" + DataDrukowania + "_" + W_Paragon.NrParagonu + "_" + stock + "_" + sufix + ".eh";
                                    File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "kopia" + Path.DirectorySeparatorChar + nfWyj );
                                }
                                else
                                {
                                    // Test files keep only their generated name, so their entry in
                                    // wydrukowane never matches an original name and the duplicate
                                    // check does not apply to them.
                                    nfWyj = customer_code + "_" + DataDrukowania + "_" + W_Paragon.NrParagonu + "_" + stock + "_" + sufix + ".eh";
                                    File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "kopia" + Path.DirectorySeparatorChar + nfWyj );
                                    File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + nfWyj );
                                }
                            }
                            else
                            {
                                if( nf.Length > 3 )
                                {
                                    // Petla1 asks the first question again when the operator
                                    // cancels the number prompt. The outer ZnowuDrukuj loop prints
                                    // again only if the operator asks for a reprint.
                                    bool Petla1 = true;
                                    while( Petla1 )
                                    {
                                        Petla1 = false;
                                        // The status is shown with a Yes/No question asking
                                        // whether the receipt printed anyway. Yes leads to the
                                        // number prompt.
                                        if( MessageBox.Show( W_Paragon.Status + "\r\n\r\nCzy paragon został wydrukowany poprawnie?", "Błąd wydruku!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) == DialogResult.Yes )
                                        {
                                            string Num = "";
                                            int NumInt = 0;
                                            // The loop asks until a positive number is entered.
                                            // Cancel leaves it and asks again whether the receipt
                                            // printed. The number entered goes into nfWyj.
                                            while( NumInt <= 0 )
                                            {
                                                // Num is passed by ref, so after a non-numeric or
                                                // non-positive entry the prompt shows the previous
                                                // text again. An entry such as "0" or "-5" is asked
                                                // for again.
                                                if( InputBox( "Paragon został wydrukowany.", "Proszę podać numer paragonu:", ref Num ) == DialogResult.OK )
                                                {
                                                    try
                                                    {
                                                        NumInt = Convert.ToInt32( Num );
                                                    }
                                                    catch
                                                    {
                                                        NumInt = 0;
                                                    }
                                                }
                                                else
                                                {
                                                    // Cancel sets Petla1 and leaves the number loop.
                                                    // Through the continue below, the first question is
                                                    // asked again.
                                                    Petla1 = true;
                                                    break;
                                                }
                                            }
                                            if( Petla1 )
                                            {
                                                continue;
                                            }
                                            ZnowuDrukuj = false;

                                            // A print confirmed by the operator is filed like a
                                            // successful one, with the typed number in place of
                                            // the printer's receipt number.
                                            File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                            nfWyj = customer_code + "_" + DataDrukowania + "_" + NumInt + "_" + stock + "_" + sufix + ".eh";
                                            File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "kopia" + Path.DirectorySeparatorChar + nfWyj );
                                        }
                                        else
                                        {
                                            // Answering Yes leaves ZnowuDrukuj set, so the outer
                                            // loop prints the receipt again. Answering No files
                                            // the original in niewydrukowane.
                                            if( MessageBox.Show( "Czy drukować paragon jeszcze raz?", "Paragon nie został wydrukowany!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) != DialogResult.Yes )
                                            {
                                                ZnowuDrukuj = false;

                                                // A previous unprinted copy with the same name is
                                                // removed first, because File.Move fails when the
                                                // target already exists.
                                                try { File.Delete( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) ); }
                                                catch { ;}
                                                File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A failed test file is filed under its generated name with
                                    // receipt number 0 and is not retried.
                                    ZnowuDrukuj = false;
                                    File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + nfWyj );
                                }
                            }
                        }

                            // Wysłanie pliku do integratora
                        try
                        {
                            // BRAMEREL2 exports to the local integrator by copying files and
                            // calling a localhost web service, with no FTP settings.
                            if (Param.FormatWej == "BRAMEREL2")
                                BrameRelEksportDoFTP(folderPath + Path.DirectorySeparatorChar + "kopia", customer_code, "http://localhost", "", "", "", "", stock, Param.PlikLog, true);
                            else
                                BrameRelEksportDoFTP(folderPath + Path.DirectorySeparatorChar + "kopia", customer_code, webservice_url, ftp_host, ftp_port, ftp_user, ftp_password, stock, Param.PlikLog, false);
                        }
                        catch( Exception e )
                        {
                            // An export failure is only logged. Files left in kopia are sent by
                            // the next run that reaches the export.
                            if( Param.PlikLog != "" )
                                ZapiszLog( Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Eksport do integratora: " + e.ToString() + "\r\n" );
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Param.PlikLog != "")
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                    // Production errors are only logged, so an unattended station is not held up
                    // by a dialog.
                    if( nf.Length <= 3 )
                        MessageBox.Show(e.Message);
                }

                    // Zmiana nazwy, aby wymusić na stacji ponowienie plików niewysłanych (jeśli produkcyjne niewysłane)
                if (File.Exists(Param.PlikWej))
                {
                    // After any error, a test file still at PlikWej is moved away under an XXXX
                    // name with a new stamp and suffix. A production file is left for the station
                    // to hand in again.
                    if( nf.Length <= 3 )
                    {
                        string folderPath = Path.GetDirectoryName( Application.ExecutablePath );

                            // Wylosowanie nazwy pliku na potrzeby testowania
                        Random rnd = new Random();
                        int num = rnd.Next(0, 99999);
                        string sufix = num.ToString("00000");
                        DateTime data = DateTime.Now;
                        string Rok = data.Year.ToString( "0000" );
                        string Miesiac = data.Month.ToString( "00" );
                        string Dzien = data.Day.ToString( "00" );
                        string Godzina = data.Hour.ToString( "00" );
                        string Minuta = data.Minute.ToString( "00" );
                        string Sekunda = data.Second.ToString( "00" );
                        string sDataDrukowania = Rok + "-" + Miesiac + "-" + Dzien + " " + Godzina + ":" + Minuta + ":" + Sekunda;
                        string DataDrukowania = sDataDrukowania.Replace( " ", "" ).Replace( "-", "" ).Replace( ":", "" );

                        // The name keeps the five-part shape used elsewhere, with receipt number
                        // 0.
                        nfWyj = "XXXX_" + DataDrukowania + "_0_X_" + sufix + ".eh";
                        File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + nfWyj );
                    }
                }
            }

                // Format danych FLIXBUS
            if (Param.FormatWej == "FLIXBUS" || Param.FormatWej == "FLIXBUS2")
            {
                // FLIXBUS names are split on '-'. nf is used only to decide whether errors get a
                // dialog.
                string[] nf = Path.GetFileNameWithoutExtension(Param.PlikWej).Split( '-' );
                string nfWyj = Path.GetFileNameWithoutExtension( Param.PlikWej ) + ".fb";
                string folderPath = Path.GetDirectoryName(Application.ExecutablePath);

                // This branch always runs with fast errors off, whatever the SZYBKIE_BLEDY
                // parameter says.
                Drukarka.SzybkieBledy = false;
                
                string Rozkaz = "";
                try
                {
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "wydrukowane" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "wydrukowane" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "kopia" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "kopia" );
                    // printed and not-printed are filled alongside wydrukowane and niewydrukowane
                    // in this branch.
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "printed" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "printed" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "not-printed" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "not-printed" );

                        // Pobranie parametrów stacji
                    ProcessStartInfo sInfo = new ProcessStartInfo( "php", folderPath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "Scheduler" + Path.DirectorySeparatorChar + "GetIntegrator.php" );
                    sInfo.UseShellExecute = false;
                    sInfo.RedirectStandardOutput = true;
                    Process p = Process.Start( sInfo );
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (output.IndexOf("customer_code") < 0)
                    {
                        output = Szyfr.Decrypt(File.ReadAllText("ElroLor.inx"), "<ENCRYPTION_KEY>");
                    }
                    else
                    {
                        File.WriteAllText("ElroLor.inx", Szyfr.Encrypt(output, "<ENCRYPTION_KEY>"));
                    }
                    // The station answer is parsed exactly as in the branch above, into the fb_
                    // variables.
                    string[] oL = output.Split( '\n' );
                    string customer_code = "";
                    string webservice_url = "";
                    string ftp_host = "";
                    string ftp_port = "";
                    string ftp_user = "";
                    string ftp_password = "";
                    string fb_stock = "";
                    string fb_stock_ex = "";
                    for ( int i = 0; i < oL.Length; i++ )
                    {
                        string nazwa;
                        try { nazwa = oL[i].Split( '=' )[0].ToLower(); }
                        catch { nazwa = ""; }
                        string wart;
                        try { wart = oL[i].Split( '=' )[1].Trim(); }
                        catch { wart = ""; }
                        if ( nazwa == "customer_code" ) customer_code = wart;
                        if ( nazwa == "webservice_url" ) webservice_url = wart;
                        if ( nazwa == "ftp_host" ) ftp_host = wart;
                        if ( nazwa == "ftp_port" ) ftp_port = wart;
                        if ( nazwa == "ftp_user" ) ftp_user = wart;
                        if ( nazwa == "ftp_password" ) ftp_password = wart;
                        if( nazwa == "stock" ) fb_stock = wart;
                        if( nazwa == "stock_ex" ) fb_stock_ex = wart;
                        if( nazwa == "stock_ext" ) fb_stock_ex = wart;
                    }

                        // Wylosowanie nazwy pliku na potrzeby testowania
                    Random rnd = new Random();
                    // The suffix is added to each export name, so copies made in the same second
                    // do not collide in kopia.
                    int num = rnd.Next(0, 99999);
                    string sufix = num.ToString("00000");
                    DateTime data = DateTime.Now;
                    string Rok = data.Year.ToString( "0000" );
                    string Miesiac = data.Month.ToString( "00" );
                    string Dzien = data.Day.ToString( "00" );
                    string Godzina = data.Hour.ToString( "00" );
                    string Minuta = data.Minute.ToString( "00" );
                    string Sekunda = data.Second.ToString( "00" );
                    string sDataDrukowania = Rok + "-" + Miesiac + "-" + Dzien + " " + Godzina + ":" + Minuta + ":" + Sekunda;
                    string DataDrukowania = sDataDrukowania.Replace( " ", "" ).Replace( "-", "" ).Replace( ":", "" );

                        // Rozpoznawanie format nazwy pliku
                    if ( File.Exists( folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + System.IO.Path.GetFileName( Param.PlikWej ) ) )
                    {
                        try { File.Delete( Param.PlikWej ); }
                        catch { ;}
                        throw new Exception( "-3 Plik już był wydrukowany!\r\n" + Path.GetFileName( Param.PlikWej ) );
                    }

                        // Odczytanie danych
                    ZrodlaDanych.ZrodloDravetecBus Zrodlo = new ZrodlaDanych.ZrodloDravetecBus(Param.PlikWej);
                    Rozkaz = Zrodlo.PodajRozkaz();

                    if (Rozkaz == "paragon")
                    {
                        WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                        Zrodlo.WypelnijParagon(W_Paragon);

                        WydrukiFiskalne.Szuflada W_Szuflada = new WydrukiFiskalne.Szuflada();
                        // The drawer opens once before the loop, and a reprint does not open it
                        // again.
                        Drukarka.WysunSzuflade( W_Szuflada );
                        bool ZnowuDrukuj = true;
                        while (ZnowuDrukuj)
                        {
                            // Every receipt in this branch prints as a ticket with second argument
                            // 0.
                            Drukarka.DrukujParagonJakoBilet( W_Paragon, 0 );
                            Zrodlo.ZapiszStatus( W_Paragon.Status );
                            Zrodlo.ZapiszNrParagonu(W_Paragon.NrParagonu);

                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, "Status: " + W_Paragon.Status + " Nr paragonu: " + W_Paragon.NrParagonu + "\r\n");

                            if (W_Paragon.Status[0] == '0')
                            {
                                ZnowuDrukuj = false;
                                // The original name is copied to wydrukowane, which the duplicate
                                // check reads, and to printed. The file itself then moves to kopia
                                // as .xml, the only extension the export method picks up.
                                File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "printed" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                // The export copy keeps the original name and appends the receipt
                                // number, stock and suffix, e.g. "T1-…-123-MAG-04711.xml".
                                // DravetecBusEksportDoFTP picks up only *.xml from "kopia".
                                nfWyj = Path.GetFileNameWithoutExtension( Param.PlikWej ) + "-" + W_Paragon.NrParagonu + "-" + fb_stock + "-" + sufix + ".xml";
                                File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "kopia" + Path.DirectorySeparatorChar + nfWyj );
                            }
                            else
                            {
                                bool Petla1 = true;
                                while( Petla1 )
                                {
                                    Petla1 = false;
                                    if( MessageBox.Show( W_Paragon.Status + "\r\n\r\nCzy paragon został wydrukowany poprawnie?", "Błąd wydruku!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) == DialogResult.Yes )
                                    {
                                        string Num = "";
                                        int NumInt = 0;
                                        while( NumInt <= 0 )
                                        {
                                            if( InputBox( "Paragon został wydrukowany.", "Proszę podać numer paragonu:", ref Num ) == DialogResult.OK )
                                            {
                                                try
                                                {
                                                    NumInt = Convert.ToInt32( Num );
                                                }
                                                catch
                                                {
                                                    NumInt = 0;
                                                }
                                            }
                                            else
                                            {
                                                Petla1 = true;
                                                break;
                                            }
                                        }
                                        if( Petla1 )
                                        {
                                            continue;
                                        }
                                        ZnowuDrukuj = false;

                                        // A print confirmed by the operator is filed the same way,
                                        // with the typed number in the export name.
                                        File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                        File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "printed" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                        nfWyj = Path.GetFileNameWithoutExtension( Param.PlikWej ) + "-" + NumInt + "-" + fb_stock + "-" + sufix + ".xml";
                                        File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "kopia" + Path.DirectorySeparatorChar + nfWyj );
                                    }
                                    else
                                    {
                                        if( MessageBox.Show( "Czy drukować paragon jeszcze raz?", "Paragon nie został wydrukowany!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) != DialogResult.Yes )
                                        {
                                            ZnowuDrukuj = false;
                                            // The not-printed copy is stamped to the second, so
                                            // repeated failures of the same file do not overwrite
                                            // each other in "not-printed".
                                            string nfNotPrinted = Path.GetFileNameWithoutExtension( Param.PlikWej ) + "_" + DateTime.Now.ToString( "yyyyMMddHHmmss" ) + ".xml";
                                            // Older copies are removed first, because File.Copy
                                            // without overwrite and File.Move both fail when the
                                            // target exists.
                                            try { File.Delete( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) ); }
                                            catch { ;}
                                            try { File.Delete( folderPath + Path.DirectorySeparatorChar + "not-printed" + Path.DirectorySeparatorChar + nfNotPrinted ); }
                                            catch { ;}
                                            File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                            File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "not-printed" + Path.DirectorySeparatorChar + nfNotPrinted );
                                        }
                                    }
                                }
                            }
                        }

                            // Wysłanie pliku do integratora
                        try
                        {
                            // The second variant of this format exports to the same machine. The
                            // first one uploads by FTP to the host given in the station answer.
                            if (Param.FormatWej == "FLIXBUS2")
                                DravetecBusEksportDoFTP(folderPath + Path.DirectorySeparatorChar + "kopia", customer_code, "http://localhost", "", "", "", "", fb_stock, Param.PlikLog, true);
                            else
                                DravetecBusEksportDoFTP(folderPath + Path.DirectorySeparatorChar + "kopia", customer_code, webservice_url, ftp_host, ftp_port, ftp_user, ftp_password, fb_stock, Param.PlikLog, false);
                        }
                        catch( Exception e )
                        {
                            if( Param.PlikLog != "" )
                                ZapiszLog( Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Eksport do integratora: " + e.ToString() + "\r\n" );
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Param.PlikLog != "")
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                    // Here nf comes from the '-' parts of the name, so a dialog appears only for
                    // names with at most three such parts.
                    if( nf.Length <= 3 )
                        MessageBox.Show(e.Message);

                    // On any error the input is moved away, so the same file is not processed
                    // again in a loop.
                    if (File.Exists(Param.PlikWej))
                    {
                        string nfNotPrinted = Path.GetFileNameWithoutExtension( Param.PlikWej ) + "_" + DateTime.Now.ToString( "yyyyMMddHHmmss" ) + ".xml";
                        try { File.Delete( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) ); }
                        catch { ;}
                        try { File.Delete( folderPath + Path.DirectorySeparatorChar + "not-printed" + Path.DirectorySeparatorChar + nfNotPrinted ); }
                        catch { ;}
                        File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                        File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "not-printed" + Path.DirectorySeparatorChar + nfNotPrinted );
                    }
                }
            }

                // Format danych FLIXBUS Android
            if (Param.FormatWej == "FLIXBUS_ANDROID")
            {
                // The name is split on '_' here. nf[1] selects the printout type below.
                string[] nf = Path.GetFileNameWithoutExtension(Param.PlikWej).Split( '_' );
                string folderPath = Path.GetDirectoryName(Application.ExecutablePath);

                Drukarka.SzybkieBledy = false;

                    // Poczta
                string adresMail = "powiadomienia@serwis.example";
                string pathMail = folderPath + Path.DirectorySeparatorChar + "dravetec.email";
                string pathMailNew = folderPath + Path.DirectorySeparatorChar + "dravetec.email.new";
                // The address file sits next to the executable. Without it, the built-in
                // notification address is used.
                if( File.Exists( pathMail ) )
                {
                    // A ".new" address file replaces the current one only when it differs and is
                    // not empty. Otherwise it is deleted, so it is applied once.
                    adresMail = File.ReadAllText( pathMail ).Trim();
                }
                if( File.Exists( pathMailNew ) )
                {
                    string NowyAdres = File.ReadAllText( pathMailNew ).Trim();
                    // For example, a .new file that holds the current address, or nothing, is
                    // simply deleted. A different non-empty address replaces the current address
                    // file.
                    if( NowyAdres != adresMail && NowyAdres != "" )
                    {
                        adresMail = NowyAdres;
                        File.Delete( pathMail );
                        File.Move( pathMailNew, pathMail );
                    }
                    else
                    {
                        File.Delete( pathMailNew );
                    }
                }
                // The default notification address is always kept in the recipient list. A custom
                // address is appended after it, comma-separated.
                if( adresMail.IndexOf( "powiadomienia" ) < 0 )
                {
                    adresMail = "powiadomienia@serwis.example," + adresMail;
                }

                    // Serial drukarki
                string path_serial = folderPath + Path.DirectorySeparatorChar + "dravetec_" + Param.Port.Replace( '.', '_' ) + ".serial";
                string akt_serial = "";
                
                string Rozkaz = "";
                try
                {
                    // The status folder receives one file per outcome in this branch.
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "wydrukowane" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "wydrukowane" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "status" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "status" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "printed" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "printed" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "not-printed" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "not-printed" );

                    if ( File.Exists( folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + System.IO.Path.GetFileName( Param.PlikWej ) ) )
                    {
                        try { File.Delete( Param.PlikWej ); }
                        catch { ;}
                        throw new Exception( "-3 Plik już był wydrukowany!\r\n" + Path.GetFileName( Param.PlikWej ) );
                    }

                        // Odczytanie danych
                    ZrodlaDanych.ZrodloDravetecBus Zrodlo = new ZrodlaDanych.ZrodloDravetecBus(Param.PlikWej);
                    // The second '_' segment of the name selects the printout: "fisc" prints a
                    // fiscal ticket, "nonfisc" a non-fiscal form. Any other type is left
                    // untouched. A name without '_' throws here and goes to the error handling
                    // below.
                    string Typ = nf[1].ToLower();

                    // "fisc" fills a receipt from the input and "nonfisc" fills a non-fiscal form.
                    // The other object stays empty and is not used.
                    if( Typ == "fisc" || Typ == "nonfisc" )
                    {
                        WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                        WydrukiFiskalne.Superformatka W_Spf = new WydrukiFiskalne.Superformatka();
                        if( Typ == "fisc" )
                            Zrodlo.WypelnijBiletAndroid( W_Paragon );
                        else
                            Zrodlo.WypelnijBiletNiefiskalnyAndroid( W_Spf );

                        // Each pass reads the serial, prints once if the printer answered, and
                        // then takes the success or failure path based on the resulting status.
                        bool ZnowuDrukuj = true;
                        while( ZnowuDrukuj )
                        {
                            // With no answer from the printer, Status stays "-1", nothing is
                            // printed and the failure path below is taken.
                            string Status = "-1 Brak połączenia";
                            // The serial is read again on each attempt. The first serial seen is
                            // stored per port, so status files can still be named after the
                            // printer when it stops answering.
                            akt_serial = Drukarka.CzytajSerial().Trim();
                            if( akt_serial != "" )
                            {
                                // The cache file is written only when it is missing, so it keeps
                                // the first serial seen on this port even if another printer is
                                // connected later.
                                if( !File.Exists( path_serial ) )
                                    File.WriteAllText( path_serial, akt_serial );

                                if( Typ == "fisc" )
                                {
                                    Drukarka.DrukujParagonJakoBilet( W_Paragon, 0 );

                                    if( Param.PlikLog != "" )
                                        ZapiszLog( Param.PlikLog, "Status: " + W_Paragon.Status + " Nr paragonu: " + W_Paragon.NrParagonu + "\r\n" );

                                    // Status takes the printout's own status text, which the
                                    // success test and the status file then use.
                                    Status = W_Paragon.Status;
                                }
                                else
                                {
                                    Drukarka.DrukujWydrukNiefiskalny( W_Spf, false, false );

                                    if( Param.PlikLog != "" )
                                        ZapiszLog( Param.PlikLog, "Status: " + W_Spf.Status + "\r\n" );

                                    Status = W_Spf.Status;
                                }
                            }
                            else
                            {
                                // With no answer, the cached serial names the status file. A
                                // missing or empty cache gives "---".
                                try { akt_serial = File.ReadAllText( path_serial ); }
                                catch { akt_serial = "---"; }
                                if( akt_serial == "" ) akt_serial = "---";
                            }

                            if( Status[0] == '0' )
                            {
                                ZnowuDrukuj = false;
                                File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "printed" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                // The status file holds the status line followed by the original
                                // content. A copy goes into the printed or not-printed folder for
                                // the head office.
                                string nfStatus = Path.GetFileNameWithoutExtension( Param.PlikWej ) + "_" + akt_serial + "_" + DateTime.Now.ToString( "yyyyMMddHHmmss" ) + ".status_1_1";
                                // Status is trimmed here but not on the give-up path. The original
                                // file is deleted only after its content has gone into the status
                                // file.
                                File.WriteAllText( folderPath + Path.DirectorySeparatorChar + "status" + Path.DirectorySeparatorChar + nfStatus, Status.Trim() + "\n" + File.ReadAllText( Param.PlikWej ) );
                                // The status file is also copied next to the printed original in
                                // wydrukowane.
                                File.Copy( folderPath + Path.DirectorySeparatorChar + "status" + Path.DirectorySeparatorChar + nfStatus, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + nfStatus );
                                File.Delete( Param.PlikWej );
                            }
                            else
                            {
                                // Blad and Temat are built before any question, so the first mail
                                // goes out on every failed attempt, each reprint included.
                                string Blad = "Błąd: " + Status + "\n\n" + File.ReadAllText( Param.PlikWej );
                                string Temat = "Wymagana interakcja " + Path.GetFileName( Param.PlikWej ) + " na drukarce rezerwowej!";
                                // The first failure sends mail only to the fixed notification
                                // address. The final give-up sends it to adresMail, which may
                                // include the custom address.
                                WyslijMail( Temat, Blad, "mail.serwis.example", "587", "kwity@serwis.example", "<MAIL_PASSWORD>", "kwity@serwis.example", "powiadomienia@serwis.example", Param.PlikLog );

                                bool Petla1 = true;
                                while( Petla1 )
                                {
                                    Petla1 = false;
                                    if( MessageBox.Show( Status + "\r\n\r\nCzy kwit " + Path.GetFileName( Param.PlikWej ) + " został wydrukowany poprawnie?", "DravetecBus dr. rezerwowa - błąd wydruku!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) == DialogResult.Yes )
                                    {
                                        ZnowuDrukuj = false;
                                        File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                        File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "printed" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ) );
                                        string nfStatus = Path.GetFileNameWithoutExtension( Param.PlikWej ) + "_" + akt_serial + "_" + DateTime.Now.ToString( "yyyyMMddHHmmss" ) + ".status_1_1";
                                        // A print confirmed by the operator is recorded as "0 OK",
                                        // whatever the printer reported.
                                        File.WriteAllText( folderPath + Path.DirectorySeparatorChar + "status" + Path.DirectorySeparatorChar + nfStatus, "0 OK\n" + File.ReadAllText( Param.PlikWej ) );
                                        File.Copy( folderPath + Path.DirectorySeparatorChar + "status" + Path.DirectorySeparatorChar + nfStatus, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + nfStatus );
                                        File.Delete( Param.PlikWej );
                                    }
                                    else
                                    {
                                        // Declining a reprint rebuilds the mail text with the
                                        // give-up subject, files the input in both unprinted
                                        // folders (overwriting earlier copies), writes the failure
                                        // status file and deletes the input before sending the
                                        // mail.
                                        if( MessageBox.Show( "Czy drukować kwit jeszcze raz?", "Kwit nie został wydrukowany!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) != DialogResult.Yes )
                                        {
                                            Blad = "Błąd: " + Status + "\n\n" + File.ReadAllText( Param.PlikWej );
                                            Temat = "Błąd wydruku pliku " + Path.GetFileName( Param.PlikWej ) + " na drukarce rezerwowej!";

                                            ZnowuDrukuj = false;
                                            File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ), true );
                                            File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "not-printed" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ), true );
                                            string nfStatus = Path.GetFileNameWithoutExtension( Param.PlikWej ) + "_" + akt_serial + "_" + DateTime.Now.ToString( "yyyyMMddHHmmss" ) + ".status_1_1";
                                            File.WriteAllText( folderPath + Path.DirectorySeparatorChar + "status" + Path.DirectorySeparatorChar + nfStatus, Status + "\n" + File.ReadAllText( Param.PlikWej ) );
                                            File.Copy( folderPath + Path.DirectorySeparatorChar + "status" + Path.DirectorySeparatorChar + nfStatus, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + nfStatus );
                                            File.Delete( Param.PlikWej );

                                            WyslijMail( Temat, Blad, "mail.serwis.example", "587", "kwity@serwis.example", "<MAIL_PASSWORD>", "kwity@serwis.example", adresMail, Param.PlikLog );
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors outside the print loop end here, such as a duplicate, a name without
                    // '_' or a read failure. An input file that is still present is filed as not
                    // printed and reported by mail.
                    if (Param.PlikLog != "")
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                    if (File.Exists(Param.PlikWej))
                    {
                        // akt_serial is empty when the error came before the first serial read.
                        // The cache, or "---", then names the status file.
                        if( akt_serial == "" )
                        {
                            try { akt_serial = File.ReadAllText( path_serial ); }
                            catch { akt_serial = "---"; }
                            if( akt_serial == "" ) akt_serial = "---";
                        }

                        string Blad = "Błąd: " + e.Message + "\n\n" + File.ReadAllText( Param.PlikWej );
                        string Temat = "Błąd wydruku pliku " + Path.GetFileName( Param.PlikWej ) + " na drukarce rezerwowej!";

                        File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ), true );
                        File.Copy( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "not-printed" + Path.DirectorySeparatorChar + Path.GetFileName( Param.PlikWej ), true );
                        string nfStatus = Path.GetFileNameWithoutExtension( Param.PlikWej ) + "_" + akt_serial + "_" + DateTime.Now.ToString( "yyyyMMddHHmmss" ) + ".status_1_1";
                        // The status file starts with the exception message rather than a printer
                        // status.
                        File.WriteAllText( folderPath + Path.DirectorySeparatorChar + "status" + Path.DirectorySeparatorChar + nfStatus, e.Message + "\n" + File.ReadAllText( Param.PlikWej ) );
                        File.Delete( Param.PlikWej );

                        WyslijMail( Temat, Blad, "mail.serwis.example", "587", "kwity@serwis.example", "<MAIL_PASSWORD>", "kwity@serwis.example", adresMail, Param.PlikLog );
                    }
                }
            }

                // Format danych SACS
            if (Param.FormatWej == "SACS")
            {
                Drukarka.SzybkieBledy = false;
                try
                {
                    // Only the two filing folders are needed here; this branch has no export step.
                    string folderPath = Path.GetDirectoryName( Application.ExecutablePath );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "wydrukowane" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "wydrukowane" );
                    if ( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "niewydrukowane" );

                        // Sprawdzenie typu operacji
                    ZrodlaDanych.ZrodloSacs Zrodlo = new ZrodlaDanych.ZrodloSacs(Param.PlikWej);
                    string Rozkaz = Zrodlo.PodajRozkaz();
                    if( Rozkaz == "paragon" )
                    {
                            // Otwarcie szuflady
                        WydrukiFiskalne.Szuflada W_Szuflada = new WydrukiFiskalne.Szuflada();
                        // The drawer opens before the receipt is filled from the input and before
                        // the NIP prompt.
                        Drukarka.WysunSzuflade( W_Szuflada );

                            // Zdefiniowanie paragonu standardowego
                        WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                        // The receipt is filled before the counter is read, so the document number
                        // set below replaces any number taken from the input.
                        Zrodlo.WypelnijParagon( W_Paragon );

                            // Odczytanie aktualnego licznika paragonów
                        string PlikLicznika = "1";
                        // The counter in sacs.licznik is advanced in memory but saved only after a
                        // successful print, so a failed print reuses the same number next time. A
                        // missing or unreadable file restarts numbering at 1.
                        int Licznik = 1;
                        try
                        {
                            // For example, a file holding "41" gives Licznik 42 and PlikLicznika
                            // "42". Text that is not a number falls back to 1.
                            PlikLicznika = File.ReadAllText( folderPath + Path.DirectorySeparatorChar + "sacs.licznik" );
                            Licznik = Convert.ToInt32( PlikLicznika );
                            Licznik += 1;
                            PlikLicznika = Licznik.ToString();
                        }
                        catch
                        {
                            Licznik = 1;
                            PlikLicznika = "1";
                        }
                        // The document number is zero-padded to ten digits, e.g. 42 becomes
                        // "PF/0000000042".
                        W_Paragon.NrDokumentu = "PF/" + Licznik.ToString( "0000000000" );

                            // Prośba o nr NIP klienta
                        string Klient_NIP = "";
                        // The NIP form is modal. Cancelling or closing it leaves the client NIP
                        // empty.
                        FormNIP f = new FormNIP();
                        DialogResult r = f.ShowDialog();
                        if( r == DialogResult.OK ) Klient_NIP = f.textBox1.Text;
                        W_Paragon.NIPKlienta = Klient_NIP;
                        if( Param.PlikLog != "" )
                                ZapiszLog( Param.PlikLog, "Podany NIP: " + Klient_NIP + "\r\n" );

                            // Zdefiniowanie faktury (wydruk)
                        Drukarka.DrukujParagon( W_Paragon );

                        Zrodlo.ZapiszStatus( W_Paragon.Status );
                        Zrodlo.ZapiszNrParagonu( W_Paragon.NrParagonu );

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, "Status: " + W_Paragon.Status + " Nr paragonu: " + W_Paragon.NrParagonu + "\r\n");

                        // The counter file is rewritten only when the status starts with '0'.
                        if( W_Paragon.Status[0] == '0' )
                            File.WriteAllText( folderPath + Path.DirectorySeparatorChar + "sacs.licznik", PlikLicznika );

                        // The stamp and suffix are taken after printing, so the file name shows
                        // when printing ended.
                        Random rnd = new Random();
                        int num = rnd.Next(0, 99999);
                        string sufix = num.ToString("00000");
                        DateTime data = DateTime.Now;
                        string Rok = data.Year.ToString( "0000" );
                        string Miesiac = data.Month.ToString( "00" );
                        string Dzien = data.Day.ToString( "00" );
                        string Godzina = data.Hour.ToString( "00" );
                        string Minuta = data.Minute.ToString( "00" );
                        string Sekunda = data.Second.ToString( "00" );
                        string sDataDrukowania = Rok + "-" + Miesiac + "-" + Dzien + " " + Godzina + ":" + Minuta + ":" + Sekunda;
                        string DataDrukowania = sDataDrukowania.Replace( " ", "" ).Replace( "-", "" ).Replace( ":", "" );
                        if( W_Paragon.Status[0] == '0' )
                        {
                            // The slash is removed from the document number so it can be used in a
                            // file name, e.g. "20240305140709_PF0000000042_17_04711.sacs". Failed
                            // prints use "x" in place of the receipt number.
                            string nfWyj = DataDrukowania + "_" + W_Paragon.NrDokumentu.Replace( "/", "" ) + "_" + W_Paragon.NrParagonu + "_" + sufix + ".sacs";
                            File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "wydrukowane" + Path.DirectorySeparatorChar + nfWyj );
                        }
                        else
                        {
                            string nfWyj = DataDrukowania + "_" + W_Paragon.NrDokumentu.Replace( "/", "" ) + "_x_" + sufix + ".sacs";
                            File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "niewydrukowane" + Path.DirectorySeparatorChar + nfWyj );
                        }
                        // A status other than exactly "0 OK" is shown after the file has been
                        // filed.
                        if( W_Paragon.Status != "0 OK" && !Drukarka.SzybkieBledy )
                        {
                            MessageBox.Show( W_Paragon.Status, "Błąd drukarki!" );
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors in this branch are logged and shown. When the error comes before the
                    // move, the input file stays at PlikWej.
                    if (Param.PlikLog != "")
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");
                    MessageBox.Show( e.Message );
                }
            }

                // Format danych DODO
            if( Param.FormatWej == "DODO" )
            {
                Drukarka.SzybkieBledy = false;
                try
                {
                    string folderPath = Path.GetDirectoryName( Application.ExecutablePath );

                        // Sprawdzenie typu operacji
                    ZrodlaDanych.ZrodloDodo Zrodlo = new ZrodlaDanych.ZrodloDodo(Param.PlikWej);
                    // Only the daily report and the receipt are handled. Any other command ends
                    // the branch with exit code 0 and no output.
                    string Rozkaz = Zrodlo.PodajRozkaz();

                    if( Rozkaz == "raport_dobowy" )
                    {
                            // Zdefiniowanie raportu dobowego
                        WydrukiFiskalne.RaportDobowy W_Raport = new WydrukiFiskalne.RaportDobowy();
                        try
                        {
                            Zrodlo.WypelnijRaportDobowy( W_Raport );
                        }
                        catch( Exception e )
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            // An input error goes to stderr with exit code -2, and the printer is
                            // never called.
                            Console.Error.Write( e.Message );
                            return -2;
                        }

                        Drukarka.DrukujRaportDobowy( W_Raport );

                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Raport.Status + "\r\n");

                        // For example, "0 OK" returns 0, while "-5 Error" writes "Error" to stderr
                        // and returns -5.
                        string Status2 = W_Raport.Status;
                        string StatusKod = Status2;
                        string StatusTxt = "";
                        // The status is split at the first space into a numeric code and its text.
                        // The code becomes the process exit code, and the text goes to stderr. A
                        // status without a space keeps the whole string as the code, so it must be
                        // an integer.
                        int p = Status2.IndexOf( ' ' );
                        if( p > 0 )
                        {
                            StatusKod = Status2.Substring( 0, p );
                            StatusTxt = Status2.Substring( p + 1, Status2.Length - p - 1 );
                        }
                        if( StatusKod == "0" )
                        {
                            return 0;
                        }
                        else
                        {
                            Console.Error.Write( StatusTxt );
                            // A code that is not a number throws here. The catch below shows it,
                            // and the run ends with exit code 0 after the mutex is released.
                            return Convert.ToInt32( StatusKod );
                        }
                    }

                    if( Rozkaz == "paragon" )
                    {
                            // Zdefiniowanie paragonu
                        WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                        try
                        {
                            Zrodlo.WypelnijParagon( W_Paragon );
                        }
                        catch( Exception e )
                        {
                            if (Param.PlikLog != "")
                                ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");

                            Console.Error.Write( e.Message );
                            return -2;
                        }

                        // No drawer is opened and no file is moved in this branch. The result
                        // leaves only through stdout, stderr and the exit code.
                        Drukarka.DrukujParagon( W_Paragon );


                        if (Param.PlikLog != "")
                            ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Status: " + W_Paragon.Status + " Nr paragonu: " + W_Paragon.NrParagonu + "\r\n");

                        string Status2 = W_Paragon.Status;
                        string StatusKod = Status2;
                        string StatusTxt = "";
                        int p = Status2.IndexOf( ' ' );
                        if( p > 0 )
                        {
                            StatusKod = Status2.Substring( 0, p );
                            StatusTxt = Status2.Substring( p + 1, Status2.Length - p - 1 );
                        }
                        if( StatusKod == "0" )
                        {
                            // On success the receipt number is the only text written to stdout.
                            Console.Write( W_Paragon.NrParagonu );
                            return 0;
                        }
                        else
                        {
                            Console.Error.Write( StatusTxt );
                            return Convert.ToInt32( StatusKod );
                        }
                    }
                }
                catch (Exception e)
                {
                    if (Param.PlikLog != "")
                        ZapiszLog(Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n");
                    MessageBox.Show( e.Message );
                }
            }

            if (Param.FormatWej == "ICE")
            {
                Drukarka.SzybkieBledy = false;

                // The old result file is removed first, so a caller never reads a stale "1" or "0"
                // from an earlier run.
                if ( Param.PlikWyj != "" )
                {
                    try
                    {
                        File.Delete( Param.PlikWyj );
                    }
                    catch
                    {
				        ;
                    }
                }

                try
                {
                    // The saved serial narrows the port search to one printer; an empty serial
                    // accepts any printer that answers.
                    string Serial = "";
                    try
                    {
                        Serial = Szyfr.Decrypt( File.ReadAllText( "ElroLor.serial" ), "<ENCRYPTION_KEY>" ).Trim();
                    }
                    catch
                    {
                        Serial = "";
                    }

                    // The loop repeats the search until a printer answers or the operator cancels.
                    // Printing is attempted afterwards in either case.
                    bool Ponow = true;
                    while( Ponow )
                    {
                        // Port "0" asks for a full search, with the port saved in ElroLor.port
                        // tried first.
                        if( Param.Port == "0" )
                        {
                            Param.Port = SzukajPortuCom( Drukarka, Serial, "", Param.PlikLog );
                        }
                        else
                        {
                            // A port with a dot is a network address and is used as given. A bare
                            // COM number is checked and, if needed, searched for.
                            if( Param.Port.IndexOf( "." ) < 0 )
                                Param.Port = SzukajPortuCom( Drukarka, Serial, Param.Port, Param.PlikLog );
                        }
                        // After a COM search, Param.Port holds the returned serial, so this test
                        // only asks whether a printer was found. A network address is never
                        // searched and ends the loop at once.
                        if( Param.Port != "" )
                        {
                            Ponow = false;
                        }
                        else
                        {
                            if( MessageBox.Show( "Brak połączenia! Proszę sprawdzić połączenie,\r\newentualnie uruchomić drukarkę ponownie", "Błąd połączenia!", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1 )
                                 == DialogResult.OK )
                            {
                                Ponow = true;
                            }
                            else
                            {
                                Ponow = false;
                            }
                        }
                    }
                }
                catch( Exception e )
                {
                    if( Param.PlikLog != "" )
                        ZapiszLog( Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n" );
                    MessageBox.Show( e.Message, "Szukanie portu drukarki", MessageBoxButtons.OK );
                }

                try
                {
                        // Wylosowanie nazwy pliku na potrzeby testowania
                    Random rnd = new Random();
                    int num = rnd.Next( 0, 99999 );
                    string sufix = num.ToString( "00000" );
                    DateTime data = DateTime.Now;
                    string sDataDrukowania = data.Year.ToString( "0000" ) + "-" + data.Month.ToString( "00" ) + "-" + data.Day.ToString( "00" ) + " " +
                        data.Hour.ToString( "00" ) + ":" + data.Minute.ToString( "00" ) + ":" + data.Second.ToString( "00" );
                    string DataDrukowania = sDataDrukowania.Replace( " ", "" ).Replace( "-", "" ).Replace( ":", "" );
    
                    // ARCHIVE receives handled input files and ERR receives those given up on,
                    // each renamed with the run stamp.
                    string folderPath = Path.GetDirectoryName( Application.ExecutablePath );
                    if( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "ARCHIVE" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "ARCHIVE" );
                    if( !Directory.Exists( folderPath + Path.DirectorySeparatorChar + "ERR" ) ) Directory.CreateDirectory( folderPath + Path.DirectorySeparatorChar + "ERR" );

                    // An input name that is empty after Path.GetFileName, such as a folder path,
                    // opens the report window instead of reading a file.
                    if( Path.GetFileName( Param.PlikWej ).ToUpper() == "" )
                    {
                            // Raport sprzedaży
                        Form1 f = new Form1();
                        f.TopMost = true;

                        f.button1.Click += delegate( object sender, EventArgs e ) {
                            // Obcinacz is called with 1 before every window action, the same value
                            // used before the last receipt of a file.
                            Drukarka.Obcinacz( 1 );
                            // The three buttons stay disabled while the printer works and are
                            // enabled again at the end of the handler.
                            f.button1.Enabled = f.button2.Enabled = f.button3.Enabled = false;
                            WydrukiFiskalne.Info W_Info = new WydrukiFiskalne.Info();
                            Drukarka.WypelnijInfo( W_Info );
                            // With no receipts and no cancelled receipts since the last report,
                            // the zero daily report asks for confirmation first.
                            if( W_Info.KluczeIWartosci["licznikParag"] == "0" && W_Info.KluczeIWartosci["licznikParagAnulowane"] == "0" )
                            {
                                if( MessageBox.Show( "Czy drukować zerowy raport dobowy?", "Pytanie", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) == DialogResult.Yes )
                                {
                                    WydrukiFiskalne.RaportDobowy W_Raport = new WydrukiFiskalne.RaportDobowy();
                                    Drukarka.DrukujRaportDobowy( W_Raport );
                                    // After a confirmed zero report, a status other than "0 OK" is
                                    // shown only when it starts with the code in this check. The
                                    // other path shows every non-OK status.
                                    if( W_Raport.Status != "0 OK" && W_Raport.Status.IndexOf( "4391294" ) == 0 )
                                        MessageBox.Show( W_Raport.Status, "Odpowiedź drukarki", MessageBoxButtons.OK );
                                }
                            }
                            else
                            {
                                WydrukiFiskalne.RaportDobowy W_Raport = new WydrukiFiskalne.RaportDobowy();
                                Drukarka.DrukujRaportDobowy( W_Raport );
                                if( W_Raport.Status != "0 OK" )
                                    MessageBox.Show( W_Raport.Status, "Odpowiedź drukarki", MessageBoxButtons.OK );
                            }
                            f.button1.Enabled = f.button2.Enabled = f.button3.Enabled = true;
                        };

                            // Raport okresowy
                        f.dateTimePicker1.Value = DateTime.Now;
                        // Both pickers start on today's date, giving a one-day range.
                        f.dateTimePicker2.Value = f.dateTimePicker1.Value;

                        // The two pickers keep the range valid by moving the other date, so DataOd
                        // is never after DataDo.
                        f.dateTimePicker1.ValueChanged += delegate( object sender, EventArgs e ) {
                            if( f.dateTimePicker1.Value > f.dateTimePicker2.Value )
                                f.dateTimePicker2.Value = f.dateTimePicker1.Value;
                        };

                        f.dateTimePicker2.ValueChanged += delegate( object sender, EventArgs e ) {
                            if( f.dateTimePicker1.Value > f.dateTimePicker2.Value )
                                f.dateTimePicker1.Value = f.dateTimePicker2.Value;
                        };

                        f.button2.Click += delegate( object sender, EventArgs e ) {
                            Drukarka.Obcinacz( 1 );
                            f.button1.Enabled = f.button2.Enabled = f.button3.Enabled = false;
                            WydrukiFiskalne.RaportOkresowy W_Raport = new WydrukiFiskalne.RaportOkresowy();
                            // Dates go to the printer as yyyy-MM-dd text. The custom format uses
                            // literal dashes, so the thread culture does not change it.
                            W_Raport.DataOd = f.dateTimePicker1.Value.ToString( "yyyy-MM-dd" );
                            W_Raport.DataDo = f.dateTimePicker2.Value.ToString( "yyyy-MM-dd" );
                            Drukarka.DrukujRaportOkresowy( W_Raport );
                            if( W_Raport.Status != "0 OK" )
                                MessageBox.Show( W_Raport.Status, "Odpowiedź drukarki", MessageBoxButtons.OK );
                            f.button1.Enabled = f.button2.Enabled = f.button3.Enabled = true;
                        };

                            // Odczytanie nagłówka
                        bool Naglowek = false;
                        // The header controls appear only when ElroLor.conf next to the executable
                        // has a "header=1" line. The key is case-insensitive, and spaces around
                        // both parts are ignored.
                        if( File.Exists( folderPath + Path.DirectorySeparatorChar + "ElroLor.conf" ) )
                        {
                            string[] L = File.ReadAllLines( folderPath + Path.DirectorySeparatorChar + "ElroLor.conf" );
                            for( int i = 0; i < L.Length; i++ )
                            {
                                string s = L[i];
                                string[] w = s.Split( new char[] { '=' }, 2 );
                                if( w.Length == 2 )
                                {
                                    if( w[0].Trim().ToLower() == "header" )
                                    {
                                        if( w[1].Trim() == "1" )
                                            Naglowek = true;
                                    }
                                }
                            }
                        }
                        if( Naglowek )
                        {
                            if( File.Exists( folderPath + Path.DirectorySeparatorChar + "SETTINGS.TXT" ) )
                            {
                                // The header box is filled from SETTINGS.TXT, one file line per
                                // box line.
                                f.textBox1.Lines = File.ReadAllLines( folderPath + Path.DirectorySeparatorChar + "SETTINGS.TXT" );
                            }
                            f.button3.Click += delegate( object sender, EventArgs e ) {
                                f.button1.Enabled = f.button2.Enabled = f.button3.Enabled = false;
                                Drukarka.Obcinacz( 1 );
                                WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                                W_Paragon.Naglowek = f.textBox1.Text;
                                W_Paragon.ZmienNaglowek = true;
                                W_Paragon.CzescParagonu = WydrukiFiskalne.CzesciParagonu.TylkoNaglowek;
                                Drukarka.DrukujParagon( W_Paragon );
                                if( W_Paragon.Status != "0 OK" )
                                    MessageBox.Show( W_Paragon.Status, "Odpowiedź drukarki", MessageBoxButtons.OK );
                                f.button1.Enabled = f.button2.Enabled = f.button3.Enabled = true;
                            };
                            // The header text typed in the window is saved to SETTINGS.TXT when it
                            // closes, and refills the box next time.
                            f.FormClosing += delegate( object sender, FormClosingEventArgs e ) {
                                File.WriteAllLines( folderPath + Path.DirectorySeparatorChar + "SETTINGS.TXT", f.textBox1.Lines );
                            };
                        }
                        else
                        {
                            f.textBox1.Visible = false;
                            f.button3.Visible = false;
                            f.panel3.Visible = false;
                            // With the header panel hidden, the form shrinks to end 10 pixels
                            // below panel2, keeping the window border size.
                            f.Height = f.panel2.Top + f.panel2.Height + 10 + ( f.Height - f.ClientSize.Height );
                        }

                        // Show is not modal, so Main keeps control and runs the message pump
                        // itself below.
                        f.Show();
                        // The window runs in its own message loop until the form sets Koniec. This
                        // keeps Main, and so the mutex, held while the window is open.
                        while( !f.Koniec )
                        {
                            Application.DoEvents();
                        }
                    }
                    else
                    {
                            // Odczytanie danych z pliku wejściowego
                        ZrodlaDanych.ZrodloIce Zrodlo = new ZrodlaDanych.ZrodloIce(Param.PlikWej);

                            // Paragon ze sprzedażą
                        if( Path.GetFileName( Param.PlikWej ).ToUpper() == "RECEIPT.TXT" )
                        {
                                // Zdefiniowanie paragonu (p/fakury)
                            if( Zrodlo.IleParagonow() > 1 )
                                Drukarka.Obcinacz( 0 );
                            for( int p = 1; p <= Zrodlo.IleParagonow(); p++ )
                            {
                                if( p == Zrodlo.IleParagonow() )
                                    Drukarka.Obcinacz( 1 );
                                WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                                // Receipts are numbered from 1, and each one has its own retry
                                // loop.
                                Zrodlo.WypelnijParagon( W_Paragon, p );

                                bool ZnowuDrukuj = true;
                                while( ZnowuDrukuj )
                                {
                                    string Typ = "paragon";
                                    // Fiscal "BUY" entries print as a payout, other fiscal entries
                                    // as a receipt. Non-fiscal "BUY" entries print as a payout for
                                    // VAT type "PN" and as a currency purchase otherwise.
                                    // Non-fiscal sales print as a payment in.
                                    if( Zrodlo.CzyFiskalny( p ) )
                                    {
                                        if( Zrodlo.Typ( p ) != "BUY" )
                                        {
                                            Drukarka.DrukujParagon( W_Paragon );
                                        }
                                        else
                                        {
                                            Typ = "kwit wypłaty";
                                            Drukarka.DrukujParagonJakoWplateWyplate( W_Paragon, 0 );
                                        }
                                    }
                                    else
                                    {
                                        if( Zrodlo.Typ( p ) == "BUY" )
                                        {
                                            if( Zrodlo.TypVAT( p ) == "PN" )
                                            {
                                                Typ = "kwit wypłaty";
                                                Drukarka.DrukujParagonJakoWplateWyplate( W_Paragon, 0 );
                                            }
                                            else
                                            {
                                                Typ = "kwit skupu";
                                                Drukarka.DrukujParagonJakoSkupWaluty( W_Paragon );
                                            }
                                        }
                                        else
                                        {
                                            Typ = "kwit wpłaty";
                                            Drukarka.DrukujParagonJakoWplateWyplate( W_Paragon, 1 );
                                        }
                                    }

                                    if( Param.PlikLog != "" )
                                        ZapiszLog( Param.PlikLog, "Status: " + W_Paragon.Status + " Nr paragonu: " + W_Paragon.NrParagonu + "\r\n" );

                                    if( W_Paragon.Status[0] == '0' )
                                    {
                                        ZnowuDrukuj = false;
                                        // Only the last receipt in the file sets the result and
                                        // archives the input. Earlier receipts only end their own
                                        // retry loop.
                                        if( p == Zrodlo.IleParagonow() )
                                        {
                                            // The result file gets "1" for a printed file and "0"
                                            // for one given up on. It was deleted at the start, so
                                            // if it is missing, the run ended before reaching this
                                            // point.
                                            if( Param.PlikWyj != "" )
                                                File.WriteAllText( Param.PlikWyj, "1" );

                                            // The archive name is the fourteen-digit run stamp
                                            // followed by "_RECEIPT.TXT".
                                            string nfWyj = DataDrukowania + "_RECEIPT.TXT";
                                            try { File.Delete( folderPath + Path.DirectorySeparatorChar + "ARCHIVE" + Path.DirectorySeparatorChar + nfWyj ); }
                                            catch { ;}
                                            File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "ARCHIVE" + Path.DirectorySeparatorChar + nfWyj );
                                        }
                                    }
                                    else
                                    {
                                        // Typ names the document kind in the questions, so the
                                        // operator sees whether a receipt, payout, payment or
                                        // currency slip failed.
                                        if( MessageBox.Show( W_Paragon.Status + "\r\n\r\nCzy " + Typ + " został wydrukowany poprawnie?", "Błąd wydruku!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) == DialogResult.Yes )
                                        {
                                            ZnowuDrukuj = false;
                                            if( p == Zrodlo.IleParagonow() )
                                            {
                                                if( Param.PlikWyj != "" )
                                                    File.WriteAllText( Param.PlikWyj, "1" );

                                                string nfWyj = DataDrukowania + "_RECEIPT.TXT";
                                                File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "ARCHIVE" + Path.DirectorySeparatorChar + nfWyj );
                                            }
                                        }
                                        else
                                        {
                                            if( MessageBox.Show( "Czy drukować " + Typ  + " jeszcze raz?", Typ + " nie został wydrukowany!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) != DialogResult.Yes )
                                            {
                                                ZnowuDrukuj = false;
                                                // An earlier receipt that is given up on only ends
                                                // its own loop. The next receipt is still printed,
                                                // and only the last one decides the result file.
                                                if( p == Zrodlo.IleParagonow() )
                                                {
                                                    if( Param.PlikWyj != "" )
                                                        File.WriteAllText( Param.PlikWyj, "0" );
                                                    
                                                    string nfWyj = DataDrukowania + "_RECEIPT.TXT";
                                                    try { File.Delete( folderPath + Path.DirectorySeparatorChar + "ERR" + Path.DirectorySeparatorChar + nfWyj ); }
                                                    catch { ;}
                                                    File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "ERR" + Path.DirectorySeparatorChar + nfWyj );
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                            // Tekst niefiskalny z parametrami
                        if( Path.GetFileName( Param.PlikWej ).ToUpper() == "TEXT.TXT" )
                        {
                                // Zdefiniowanie formatki specjalnej
                            WydrukiFiskalne.Superformatka W_Spf = new WydrukiFiskalne.Superformatka();
                            Zrodlo.WypelnijSuperformatke( W_Spf );

                            bool ZnowuDrukuj = true;
                            while( ZnowuDrukuj )
                            {
                                // Obcinacz(1) is called before each attempt, reprints included.
                                Drukarka.Obcinacz( 1 );
                                Drukarka.DrukujWydrukNiefiskalny( W_Spf, true, false );

                                if( Param.PlikLog != "" )
                                    ZapiszLog( Param.PlikLog, "Status: " + W_Spf.Status + "\r\n" );

                                if( W_Spf.Status[0] == '0' )
                                {
                                    ZnowuDrukuj = false;
                                    if( Param.PlikWyj != "" )
                                        File.WriteAllText( Param.PlikWyj, "1" );
                                    string nfWyj = DataDrukowania + "_TEXT.TXT";
                                    try { File.Delete( folderPath + Path.DirectorySeparatorChar + "ARCHIVE" + Path.DirectorySeparatorChar + nfWyj ); }
                                    catch { ;}
                                    File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "ARCHIVE" + Path.DirectorySeparatorChar + nfWyj );
                                }
                                else
                                {
                                    string Typ = "kwit";
                                    if( MessageBox.Show( W_Spf.Status + "\r\n\r\nCzy " + Typ + " został wydrukowany poprawnie?", "Błąd wydruku!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) == DialogResult.Yes )
                                    {
                                        ZnowuDrukuj = false;
                                        if( Param.PlikWyj != "" )
                                            File.WriteAllText( Param.PlikWyj, "1" );
                                        string nfWyj = DataDrukowania + "_TEXT.TXT";
                                        File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "ARCHIVE" + Path.DirectorySeparatorChar + nfWyj );
                                    }
                                    else
                                    {
                                        if( MessageBox.Show( "Czy drukować " + Typ + " jeszcze raz?", Typ + " nie został wydrukowany!", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1 ) != DialogResult.Yes )
                                        {
                                            ZnowuDrukuj = false;
                                            if( Param.PlikWyj != "" )
                                                File.WriteAllText( Param.PlikWyj, "0" );
                                            string nfWyj = DataDrukowania + "_TEXT.TXT";
                                            try { File.Delete( folderPath + Path.DirectorySeparatorChar + "ERR" + Path.DirectorySeparatorChar + nfWyj ); }
                                            catch { ;}
                                            File.Move( Param.PlikWej, folderPath + Path.DirectorySeparatorChar + "ERR" + Path.DirectorySeparatorChar + nfWyj );
                                        }
                                    }
                                }
                            }
                        }

                        // The whole SETTINGS.TXT file becomes the header text. There is no retry,
                        // and the input file is not archived.
                        if( Path.GetFileName( Param.PlikWej ).ToUpper() == "SETTINGS.TXT" )
                        {
                            Drukarka.Obcinacz( 1 );
                            WydrukiFiskalne.Paragon W_Paragon = new WydrukiFiskalne.Paragon();
                            W_Paragon.Naglowek = File.ReadAllText( Param.PlikWej );
                            W_Paragon.ZmienNaglowek = true;
                            W_Paragon.CzescParagonu = WydrukiFiskalne.CzesciParagonu.TylkoNaglowek;
                            Drukarka.DrukujParagon( W_Paragon );
                            if( W_Paragon.Status[0] == '0' )
                            {
                                if( Param.PlikWyj != "" )
                                    File.WriteAllText( Param.PlikWyj, "1" );
                            }
                            else
                            {
                                if( Param.PlikWyj != "" )
                                    File.WriteAllText( Param.PlikWyj, "0" );
                                MessageBox.Show( W_Paragon.Status, "Błąd nagłówka!", MessageBoxButtons.OK );
                            }
                        }
                    }
                }
                catch( Exception e )
                {
                    if( Param.PlikLog != "" )
                        ZapiszLog( Param.PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " " + e.ToString() + "\r\n" );
                    // Errors anywhere in ICE processing are logged and shown. The result file
                    // stays absent unless a branch had already written it.
                    MessageBox.Show( e.Message, "Odpowiedź drukarki", MessageBoxButtons.OK );
                }
            }

            try
            {
                // The release is attempted even by an instance that never waited, and any failure
                // is ignored.
                mutex.ReleaseMutex();
            }
            catch
            {
                ;
            }
            // Every run that reaches this point exits with 0, whatever was printed. Outcomes
            // travel through files, the console and dialogs.
            return 0;
        }

        /// <summary>
        /// Sends every *.eh file in the folder in name order, so older timestamps go first. A file
        /// is deleted only after the web service answers with "status=0", so files that fail stay
        /// and are retried on the next run.
        /// </summary>
        public static void BrameRelEksportDoFTP( string folderPath, string customer_code, string webservice_url, string ftp_host, string ftp_port, string ftp_user, string ftp_password, string stock, string PlikLog, bool Lokalnie )
        {
            // An empty stock ends the export before anything is sent. Files stay in kopia, and the
            // document export script is not started.
            if (stock == "")
                return;

            string [] pliki = Directory.GetFiles( folderPath, "*.eh" );
            if( pliki.Length == 0 )
                return ;

            Array.Sort( pliki );
            foreach( string plik in pliki )
            {
                string localPath = plik;
                    
                string plik1 = Path.GetFileName( localPath );
                // For example, "C1_T_17__04711.eh" has an empty fourth part and becomes
                // "C1_T_17_M_04711.eh" for stock M. pp[4] keeps the ".eh" extension.
                string[] pp = plik1.Split( '_' );
                // A file with an empty warehouse segment gets the stock filled in and is renamed
                // before it is sent. It needs at least five '_'-separated parts.
                if( pp[3] == "" )
                {
                    string plik1_2 = pp[0] + "_" + pp[1] + "_" + pp[2] + "_" + stock + "_" + pp[4];
                    // The file is renamed on disk, so a failed send leaves it under the completed
                    // name.
                    File.Move( folderPath + Path.DirectorySeparatorChar + plik1, folderPath + Path.DirectorySeparatorChar + plik1_2 );
                    localPath = folderPath + Path.DirectorySeparatorChar + plik1_2;
                }

                if( !Lokalnie )
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Posyłam plik " + localPath + "...\r\n");

                    FtpWebRequest reqFTP;
                    // The upload goes to a ".tmp" name and is renamed afterwards, so the import
                    // side never sees a file that is only partly written.
                    reqFTP = (FtpWebRequest)WebRequest.Create( "ftp://" + ftp_host + ":" + ftp_port + "//import/" + Path.GetFileName(localPath) + ".tmp" );
                    // A timeout of -1 means the request waits indefinitely.
                    reqFTP.Timeout = -1;
                    reqFTP.Credentials = new NetworkCredential( ftp_user, ftp_password );
                    reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                    // Binary mode keeps the bytes unchanged, and passive mode has the client open
                    // the data connection.
                    reqFTP.UseBinary = true;
                    reqFTP.UsePassive = true;
                    byte [] fileContents = File.ReadAllBytes( localPath );
                    // ContentLength tells the server the size of the upload.
                    reqFTP.ContentLength = fileContents.Length;
                    Stream reqStream = reqFTP.GetRequestStream();
                    reqStream.Write( fileContents, 0, fileContents.Length );
                    reqStream.Close();
                    // GetResponse completes the upload. An FTP or network error throws out of this
                    // method, leaving this file and all later ones in kopia for the next run.
                    FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                    response.Close();

                    // The rename is a second request to the same .tmp path, with RenameTo giving
                    // the final name in the same folder.
                    reqFTP = (FtpWebRequest)WebRequest.Create( "ftp://" + ftp_host + ":" + ftp_port + "//import/" + Path.GetFileName(localPath) + ".tmp" );
                    reqFTP.Credentials = new NetworkCredential( ftp_user, ftp_password );
                    reqFTP.Method = WebRequestMethods.Ftp.Rename;
                    reqFTP.RenameTo = Path.GetFileName(localPath);
                    response = (FtpWebResponse)reqFTP.GetResponse();
                    response.Close();
                }
                else
                {
                    // The local mode copies into the customer's import folder on the same machine,
                    // overwriting any earlier copy.
                    File.Copy( localPath, folderPath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "ftp" + Path.DirectorySeparatorChar + customer_code + Path.DirectorySeparatorChar + "import" + Path.DirectorySeparatorChar + Path.GetFileName( localPath ), true );
                }

                if( !Lokalnie )
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Import w centrali...\r\n");
                }
                else
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Import w sklepie...\r\n");
                }

                // The web service is called once per file, after the upload or copy, with the
                // customer code and the file name in the URL path.
                string url = webservice_url + "/webservice/transferdata/eh_setdocuments/" + customer_code + "/" + Path.GetFileName(localPath);
                HttpWebRequest httpreq = (HttpWebRequest)WebRequest.Create( url );
                httpreq.Timeout = -1;
                httpreq.Method = "GET";
                // GetResponse throws on an HTTP error status, which stops the export the same way
                // an FTP error does.
                HttpWebResponse httpresp = (HttpWebResponse)httpreq.GetResponse();
                StreamReader sr = new StreamReader( httpresp.GetResponseStream(), Encoding.GetEncoding( "UTF-8" ) );
                // The whole answer is read as UTF-8 text and logged below.
                string resp = sr.ReadToEnd();
                httpresp.Close();

                if( !Lokalnie )
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Odpowiedź centrali: " + resp + "\r\n");
                }
                else
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Odpowiedź sklepu: " + resp + "\r\n");
                }

                // The answer counts as accepted when "status=0" appears anywhere in it.
                if( resp.IndexOf( "status=0" ) >= 0 )
                    File.Delete( localPath );
            }

            // After each export run the document export script is started and waited for, even if
            // no file was accepted.
            Process p = Process.Start( new ProcessStartInfo( "php", folderPath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "Scheduler" + Path.DirectorySeparatorChar + "IntegratorDocumentExport.php" ) { UseShellExecute = false, RedirectStandardOutput = false } );
            // The script path, three levels up from kopia, is the same Scheduler folder that
            // GetIntegrator.php was started from.
            p.WaitForExit();
        }

        /// <summary>
        /// Works like BrameRelEksportDoFTP for *.xml files through the fb_setdocuments service.
        /// File names are not rewritten.
        /// </summary>
        public static void DravetecBusEksportDoFTP( string folderPath, string customer_code, string webservice_url, string ftp_host, string ftp_port, string ftp_user, string ftp_password, string stock, string PlikLog, bool Lokalnie )
        {
            if (stock == "")
                return;

            // Only *.xml files are taken. Names are sent as they are, and stock only decides
            // whether the export runs.
            string [] pliki = Directory.GetFiles( folderPath, "*.xml" );
            if( pliki.Length == 0 )
                return ;

            Array.Sort( pliki );
            foreach( string plik in pliki )
            {
                string localPath = plik;
                    
                if( !Lokalnie )
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Posyłam plik " + localPath + "...\r\n");

                    FtpWebRequest reqFTP;
                    reqFTP = (FtpWebRequest)WebRequest.Create( "ftp://" + ftp_host + ":" + ftp_port + "//import/" + Path.GetFileName(localPath) + ".tmp" );
                    reqFTP.Timeout = -1;
                    reqFTP.Credentials = new NetworkCredential( ftp_user, ftp_password );
                    reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                    reqFTP.UseBinary = true;
                    reqFTP.UsePassive = true;
                    byte [] fileContents = File.ReadAllBytes( localPath );
                    reqFTP.ContentLength = fileContents.Length;
                    Stream reqStream = reqFTP.GetRequestStream();
                    reqStream.Write( fileContents, 0, fileContents.Length );
                    reqStream.Close();
                    FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
                    response.Close();

                    reqFTP = (FtpWebRequest)WebRequest.Create( "ftp://" + ftp_host + ":" + ftp_port + "//import/" + Path.GetFileName(localPath) + ".tmp" );
                    reqFTP.Credentials = new NetworkCredential( ftp_user, ftp_password );
                    reqFTP.Method = WebRequestMethods.Ftp.Rename;
                    reqFTP.RenameTo = Path.GetFileName(localPath);
                    response = (FtpWebResponse)reqFTP.GetResponse();
                    response.Close();
                }
                else
                {
                    // The local copy goes to the same import folder layout as the other export,
                    // overwriting earlier copies.
                    File.Copy( localPath, folderPath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "ftp" + Path.DirectorySeparatorChar + customer_code + Path.DirectorySeparatorChar + "import" + Path.DirectorySeparatorChar + Path.GetFileName( localPath ), true );
                }

                if( !Lokalnie )
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Import w centrali...\r\n");
                }
                else
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Import w sklepie...\r\n");
                }

                string url = webservice_url + "/webservice/transferdata/fb_setdocuments/" + customer_code + "/" + Path.GetFileName(localPath);
                HttpWebRequest httpreq = (HttpWebRequest)WebRequest.Create( url );
                httpreq.Timeout = -1;
                httpreq.Method = "GET";
                HttpWebResponse httpresp = (HttpWebResponse)httpreq.GetResponse();
                StreamReader sr = new StreamReader( httpresp.GetResponseStream(), Encoding.GetEncoding( "UTF-8" ) );
                string resp = sr.ReadToEnd();
                httpresp.Close();

                if( !Lokalnie )
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Odpowiedź centrali: " + resp + "\r\n");
                }
                else
                {
                    if (PlikLog != "")
                        ZapiszLog(PlikLog, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + " Odpowiedź sklepu: " + resp + "\r\n");
                }

                if( resp.IndexOf( "status=0" ) >= 0 )
                    File.Delete( localPath );
            }

            Process p = Process.Start( new ProcessStartInfo( "php", folderPath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "Scheduler" + Path.DirectorySeparatorChar + "IntegratorDocumentExport.php" ) { UseShellExecute = false, RedirectStandardOutput = false } );
            p.WaitForExit();
        }

        /// <summary>
        /// Appends to the log by seeking to its end. Every write error is swallowed, so logging
        /// never stops printing.
        /// </summary>
        public static void ZapiszLog(string PlikLogu, string TekstLogu)
        {
            try
            {
                                // Zapis logu do pliku
                FileStream plik = new FileStream(PlikLogu, FileMode.OpenOrCreate, FileAccess.Write);
                // The writer uses StreamWriter's default UTF-8 encoding.
                StreamWriter strumien = new StreamWriter(plik);
                // FileMode.OpenOrCreate opens at offset 0, so without this seek each entry would
                // overwrite the start of the log.
                strumien.BaseStream.Seek(0, SeekOrigin.End);
                // WriteLine adds a line break after the text, so entries that already end in \r\n
                // leave an empty line.
                strumien.WriteLine(TekstLogu);
                strumien.Flush();
                strumien.Close();
            }
            catch
            {
                ;
            }
        }

        /// <summary>Escapes a text for a JSON string (quotes, backslashes, line breaks).</summary>
        static string JSONTekst(string Tekst)
        {
            // For example, the text a"b comes back from JsonConvert as "a\"b" with its quotes, and
            // cutting off the outer quotes gives a\"b.
            string J = Newtonsoft.Json.JsonConvert.ToString(Tekst);
            return J.Substring(1, J.Length - 2);
        }

        /// <summary>
        /// Writes the "EJ" object with a trailing comma, so it must always be followed by other
        /// members. An empty EJ_Status writes nothing.
        /// </summary>
        public static void JSONZapiszEJNaKonsole(string Wciecie, string EJ_Status, string EJ_Serial, string EJ_HTML, string EJ_INI )
        {
                // Zapisanie informacji o EJ w formacie JSON w odpowiedzi
            if (EJ_Status != "")
            {
                string StatusKod = EJ_Status;
                string StatusTxt = "";
                // The status is split only at a space after its first character. "0 OK" gives code
                // 0 and text OK; a status with no space is all code and has an empty message.
                int p = EJ_Status.IndexOf(' ');
                if (p > 0)
                {
                    StatusKod = EJ_Status.Substring(0, p);
                    StatusTxt = JSONTekst(EJ_Status.Substring(p + 1, EJ_Status.Length - p - 1));
                }

                // Wciecie is put before every line, so the object nests at the caller's indent.
                Console.WriteLine(Wciecie + "\"EJ\":");
                Console.WriteLine(Wciecie + "{");
                // kodBledu is written without quotes, so the code part of the status must be a
                // number to keep the JSON valid.
                Console.WriteLine(Wciecie + "    \"kodBledu\": " + StatusKod + ",");
                Console.WriteLine(Wciecie + "    \"komunikatBledu\": \"" + StatusTxt + "\",");
                // The serial is written as given, without escaping.
                Console.WriteLine(Wciecie + "    \"serial\": \"" + EJ_Serial + "\",");
                // Backslashes are doubled so Windows paths stay valid JSON strings. Quotes are not
                // escaped.
                Console.WriteLine(Wciecie + "    \"plikHtml\": \"" + EJ_HTML.Replace( "\\", "\\\\" ) + "\",");
                Console.WriteLine(Wciecie + "    \"plikIni\": \"" + EJ_INI.Replace( "\\", "\\\\" ) + "\"");
                // The closing brace carries the comma that separates this object from the next
                // member.
                Console.WriteLine(Wciecie + "},");
            }
        }

        /// <summary>
        /// Uses the same layout as JSONZapiszEJNaKonsole, but writes the file lists as JSON arrays.
        /// </summary>
        public static void JSONZapiszEJNaKonsoleLIST(string Wciecie, string EJ_Status, string EJ_Serial, List<string> EJ_HTML, List<string> EJ_INI)
        {
                // Zapisanie informacji o EJ w formacie JSON w odpowiedzi
            if (EJ_Status != "")
            {
                string StatusKod = EJ_Status;
                string StatusTxt = "";
                int p = EJ_Status.IndexOf(' ');
                if (p > 0)
                {
                    StatusKod = EJ_Status.Substring(0, p);
                    StatusTxt = JSONTekst(EJ_Status.Substring(p + 1, EJ_Status.Length - p - 1));
                }

                Console.WriteLine(Wciecie + "\"EJ\":");
                Console.WriteLine(Wciecie + "{");
                Console.WriteLine(Wciecie + "    \"kodBledu\": " + StatusKod + ",");
                Console.WriteLine(Wciecie + "    \"komunikatBledu\": \"" + StatusTxt + "\",");
                Console.WriteLine(Wciecie + "    \"serial\": \"" + EJ_Serial + "\",");
                Console.WriteLine(Wciecie + "    \"plikiHtml\": [");
                for (int i = 0; i < EJ_HTML.Count; i++)
                    Console.WriteLine(Wciecie + "        \"" + EJ_HTML[i].Replace("\\", "\\\\") + "\"" + (i < EJ_HTML.Count-1 ? "," : ""));
                Console.WriteLine(Wciecie + "    ],");
                Console.WriteLine(Wciecie + "    \"plikiIni\": [");
                for (int i = 0; i < EJ_INI.Count; i++)
                    Console.WriteLine(Wciecie + "        \"" + EJ_INI[i].Replace("\\", "\\\\") + "\"" + (i < EJ_INI.Count - 1 ? "," : ""));
                Console.WriteLine(Wciecie + "    ]");
                Console.WriteLine(Wciecie + "},");
            }
        }

        /// <summary>
        /// The rezultat block is written only on success with at least one key. The counter leaves
        /// the comma off the last pair.
        /// </summary>
        public static void JSONZapiszStatusIRezultatNaKonsole( string Status, Dictionary<string, string> KluczeIWartosci, string EJ_Status = "", string EJ_Serial = "", string EJ_HTML = "", string EJ_INI = "" )
        {
            // UTF-8 output is set before writing, so Polish characters in messages reach the
            // caller as UTF-8.
            Console.OutputEncoding = Encoding.UTF8;

                // Status
            string StatusKod = Status;
            string StatusTxt = "";
            int p = Status.IndexOf( ' ' );
            if( p > 0 )
            {
                StatusKod = Status.Substring( 0, p );
                StatusTxt = JSONTekst(Status.Substring( p + 1, Status.Length - p - 1 ));
            }

            // Only a code of exactly "0" adds results. Any other code, "00" included, gives only
            // the EJ object and the status fields.
            if ( StatusKod == "0" )
            {
                Console.WriteLine( "{" );

                JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);

                if ( KluczeIWartosci.Count > 0 )
                {
                    Console.WriteLine( "    \"rezultat\":" );
                    Console.WriteLine( "    {" );
                    int i = 0;
                    // Keys are written unescaped, in dictionary enumeration order. Values go
                    // through JSONTekst.
                    foreach ( string k in KluczeIWartosci.Keys )
                    {
                        i++;
                        if ( i < KluczeIWartosci.Count )
                            Console.WriteLine( "        \"" + k + "\": \"" + JSONTekst(KluczeIWartosci[k]) + "\"," );
                        else
                            Console.WriteLine( "        \"" + k + "\": \"" + JSONTekst(KluczeIWartosci[k]) + "\"" );
                    }
                    Console.WriteLine( "    }," );
                }

                Console.WriteLine( "    \"kodBledu\": " + StatusKod + "," );
                Console.WriteLine( "    \"komunikatBledu\": \"" + StatusTxt + "\"" );
                Console.WriteLine( "}" );
            }
            else
            {
                Console.WriteLine("{");

                JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);

                Console.WriteLine( "    \"kodBledu\": " + StatusKod + "," );
                Console.WriteLine( "    \"komunikatBledu\": \"" + StatusTxt + "\"" );
                Console.WriteLine( "}" );
            }

        }

        /// <summary>
        /// Writes the receipt answer. On success it adds a rezultat object with numer_paragonu,
        /// written unescaped.
        /// </summary>
        public static void JSONZapiszStatusIParagonNaKonsole(string Status, string NrParagonu, string EJ_Status = "", string EJ_Serial = "", string EJ_HTML = "", string EJ_INI = "" )
        {
            Console.OutputEncoding = Encoding.UTF8;

                // Status
            string StatusKod = Status;
            string StatusTxt = "";
            int p = Status.IndexOf(' ');
            if (p > 0)
            {
                StatusKod = Status.Substring(0, p);
                StatusTxt = JSONTekst(Status.Substring(p + 1, Status.Length - p - 1));
            }

            // Only a code of "0" adds the rezultat object with the receipt number.
            if ( StatusKod == "0" )
            {
                Console.WriteLine( "{" );

                JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);

                Console.WriteLine("    \"rezultat\":");
                Console.WriteLine("    {");
                Console.WriteLine("        \"numer_paragonu\": \"" + NrParagonu + "\"");
                Console.WriteLine("    },");

                Console.WriteLine( "    \"kodBledu\": " + StatusKod + "," );
                Console.WriteLine( "    \"komunikatBledu\": \"" + StatusTxt + "\"" );
                Console.WriteLine( "}" );
            }
            else
            {
                Console.WriteLine("{");

                JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);

                Console.WriteLine( "    \"kodBledu\": " + StatusKod + "," );
                Console.WriteLine( "    \"komunikatBledu\": \"" + StatusTxt + "\"" );
                Console.WriteLine( "}" );
            }
        }

        /// <summary>
        /// Writes the plain answer used for errors and for commands without results: an optional EJ
        /// object, then kodBledu and komunikatBledu.
        /// </summary>
        public static void JSONZapiszStatusNaKonsole(string Status, string EJ_Status = "", string EJ_Serial = "", string EJ_HTML = "", string EJ_INI = "" )
        {
            Console.OutputEncoding = Encoding.UTF8;

                // Status
            string StatusKod = Status;
            string StatusTxt = "";
            int p = Status.IndexOf(' ');
            if (p > 0)
            {
                StatusKod = Status.Substring(0, p);
                StatusTxt = JSONTekst(Status.Substring(p + 1, Status.Length - p - 1));
            }

            Console.WriteLine( "{" );

            JSONZapiszEJNaKonsole("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);

            Console.WriteLine( "    \"kodBledu\": " + StatusKod + "," );
            Console.WriteLine( "    \"komunikatBledu\": \"" + StatusTxt + "\"" );
            Console.WriteLine( "}" );
        }

        public static void JSONZapiszStatusNaKonsoleLIST(string Status, string EJ_Status = "", string EJ_Serial = "", List<string> EJ_HTML = null, List<string> EJ_INI = null)
        {
            Console.OutputEncoding = Encoding.UTF8;

                // Status
            string StatusKod = Status;
            string StatusTxt = "";
            int p = Status.IndexOf(' ');
            if (p > 0)
            {
                StatusKod = Status.Substring(0, p);
                StatusTxt = JSONTekst(Status.Substring(p + 1, Status.Length - p - 1));
            }

            Console.WriteLine("{");

            JSONZapiszEJNaKonsoleLIST("    ", EJ_Status, EJ_Serial, EJ_HTML, EJ_INI);

            Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
            Console.WriteLine("    \"komunikatBledu\": \"" + StatusTxt + "\"");
            Console.WriteLine("}");
        }

        /// <summary>
        /// Unlike JSONZapiszStatusIRezultatNaKonsole, this version writes rezultat whenever there
        /// are keys, whatever the status code.
        /// </summary>
        public static void JSONZapiszStatusIRezultatNaKonsoleLIST(string Status, Dictionary<string, string> KluczeIWartosci, string EJ_Status = "", string EJ_Serial = "", List<string> EJ_HTML = null, List<string> EJ_INI = null)
        {
            Console.OutputEncoding = Encoding.UTF8;

                // Status
            string StatusKod = Status;
            string StatusTxt = "";
            int p = Status.IndexOf(' ');
            if (p > 0)
            {
                StatusKod = Status.Substring(0, p);
                StatusTxt = JSONTekst(Status.Substring(p + 1, Status.Length - p - 1));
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
                    i++;
                    if (i < KluczeIWartosci.Count)
                        Console.WriteLine("        \"" + k + "\": \"" + JSONTekst(KluczeIWartosci[k]) + "\",");
                    else
                        Console.WriteLine("        \"" + k + "\": \"" + JSONTekst(KluczeIWartosci[k]) + "\"");
                }
                Console.WriteLine("    },");
            }

            Console.WriteLine("    \"kodBledu\": " + StatusKod + ",");
            Console.WriteLine("    \"komunikatBledu\": \"" + StatusTxt + "\"");
            Console.WriteLine("}");
        }

        /// <summary>
        /// Builds a modal OK/Cancel prompt. The entered text is returned through value whichever
        /// button closes it.
        /// </summary>
        public static DialogResult InputBox(string title, string promptText, ref string value)
        {
            Form form = new Form();
            Label label = new Label();
            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            // The box starts with the caller's current value, so a repeated prompt shows the last
            // entry.
            textBox.Text = value;
            buttonOk.Text = "OK";
            buttonCancel.Text = "Anuluj";

            // Giving the buttons a DialogResult makes a click close the modal form with that
            // result.
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            buttonOk.SetBounds(228, 72, 75, 23);
            buttonCancel.SetBounds(309, 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor |= AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new Size(396, 107);
            form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
            // The form is widened to fit the label, with a minimum client width of 300 pixels.
            form.ClientSize = new Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            // Enter presses OK, and Escape presses Cancel.
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;
            // TopMost keeps the prompt above other windows.
            form.TopMost = true;

            DialogResult dialogResult = form.ShowDialog();
            value = textBox.Text;
            return dialogResult;
        }

        /// <summary>
        /// Returns the serial of the printer it found, or "" when none was found. The requested
        /// port, or the one saved in ElroLor.port, is tried first, then every system port in turn.
        /// A different serial counts as not found.
        /// </summary>
        public static string SzukajPortuCom(Drukarki.DrukarkaFiskalna d, string serialSzukany, string PortZadany, string PlikLog = "" )
        {
            if (PlikLog != "")
            {
                if (PortZadany != "")
                    ZapiszLog(PlikLog, "Port zapisany: COM" + PortZadany);
                else
                    ZapiszLog(PlikLog, "Szukam portu COM...");
            }

            string folderPath = Path.GetDirectoryName( Application.ExecutablePath );

            string Port = "";
            string Serial = "";
            // An explicit port wins. Otherwise the port saved by the last successful search in
            // ElroLor.port is tried, and a missing file leaves Port empty.
            if( PortZadany != "" )
            {
                Port = PortZadany;
            }
            else
            {
                try
                {
                    // ElroLor.port is read from the executable's folder, where the search also
                    // saves it.
                    Port = File.ReadAllText( folderPath + Path.DirectorySeparatorChar + "ElroLor.port" );
                }
                catch
                {
                    Port = PortZadany;
                }
            }

            // GetPortNames lists the serial ports the system reports, such as COM1 and COM3.
            string[] Porty = System.IO.Ports.SerialPort.GetPortNames();

            if( PlikLog != "" )
            {
                ZapiszLog( PlikLog, "Lista portów w systemie:" );
                for( int i = 0; i < Porty.Length; i++ )
                    ZapiszLog( PlikLog, Porty[i] );
                if( Porty.Length == 0 )
                    ZapiszLog( PlikLog, "BRAK PORTÓW COM!!!" );
            }

            bool ZnalezionoDrukarke = false;

            // The first pass tests only the remembered port, and only if the system lists it.
            if (Port != "")
            {
                for (int i = 0; i < Porty.Length; i++)
                {
                    // A port number is matched as "COM"+number, e.g. "3" matches "COM3".
                    if (Porty[i] == "COM" + Port)
                    {
                        if( PlikLog != "" ) ZapiszLog( PlikLog, "Sprawdzam port " + Porty[i] + "..." );
                        // Setting d.Port points the printer object at this port for CzytajSerial.
                        // d.Port keeps the last port set here after the method returns.
                        d.Port = Port;
                        Serial = d.CzytajSerial();
                        // This log call has no PlikLog check. With an empty path, ZapiszLog's
                        // error is swallowed.
                        ZapiszLog(PlikLog, "Odczytany nr seryjny: " + Serial);
                        if( Serial != "" )
                        {
                            // An empty serialSzukany accepts any printer that answers; otherwise
                            // only an exact match counts.
                            if( serialSzukany == "" )
                            {
                                ZnalezionoDrukarke = true;
                                if( PlikLog != "" ) ZapiszLog( PlikLog, "Drukarka znaleziona." );
                            }
                            else
                            {
                                if( serialSzukany == Serial )
                                {
                                    ZnalezionoDrukarke = true;
                                    if( PlikLog != "" ) ZapiszLog( PlikLog, "Drukarka znaleziona." );
                                }
                                else
                                {
                                    if( PlikLog != "" ) ZapiszLog( PlikLog, "Inna drukarka znaleziona." );
                                }
                            }
                        }
                        else
                        {
                            if( PlikLog != "" )
                            {
                                // PobierzStatus gives the printer's last error text. An empty text
                                // is logged as no connection.
                                string s = d.PobierzStatus();
                                if( s != "" )
                                    ZapiszLog( PlikLog, "Zwrócony błąd: " + s );
                                else
                                    ZapiszLog( PlikLog, "Zwrócony błąd: -1 Brak połączenia" );
                            }
                        }
                    }
                }
            }

            // The second pass tries every listed port, the remembered one included, and stops at
            // the first acceptable serial. A serial that differs from serialSzukany is skipped
            // without a log line.
            if (!ZnalezionoDrukarke)
            {
                for (int i = 0; i < Porty.Length; i++)
                {
                    if( PlikLog != "" ) ZapiszLog( PlikLog, "Sprawdzam port " + Porty[i] + "..." );
                    // For example, "COM3" becomes "3", the form that d.Port and the saved files
                    // use.
                    Port = Porty[i].Replace("COM", "");
                    d.Port = Port;
                    Serial = d.CzytajSerial();
                    ZapiszLog( PlikLog, "Odczytany nr seryjny: " + Serial );
                    if( Serial != "" )
                    {
                        if( serialSzukany == "" )
                        {
                            ZnalezionoDrukarke = true;
                            if( PlikLog != "" ) ZapiszLog( PlikLog, "Drukarka znaleziona." );
                            break;
                        }
                        if( serialSzukany == Serial )
                        {
                            ZnalezionoDrukarke = true;
                            if( PlikLog != "" ) ZapiszLog( PlikLog, "Drukarka znaleziona." );
                            break;
                        }
                    }
                    else
                    {
                        if( PlikLog != "" )
                        {
                            string s = d.PobierzStatus();
                            if( s != "" )
                                ZapiszLog( PlikLog, "Zwrócony błąd: " + s );
                            else
                                ZapiszLog( PlikLog, "Zwrócony błąd: -1 Brak połączenia" );
                        }
                    }
                }
            }

            if (ZnalezionoDrukarke)
            {
                if ( File.Exists( folderPath + Path.DirectorySeparatorChar + "ElroLor.conf" ) )
                {
                    // ElroLor.conf next to the executable is read whole and written back with only
                    // its com lines changed.
                    string[] L = File.ReadAllLines( folderPath + Path.DirectorySeparatorChar + "ElroLor.conf" );
                    for ( int i = 0; i < L.Length; i++ )
                    {
                        string s = L[i];
                        string[] w = s.Split( new char[] { '=' }, 2 );
                        if ( w.Length == 2 )
                        {
                            if ( w[0].Trim().ToLower() == "com" )
                            {
                                // Any "com=" line in ElroLor.conf is rewritten with the port
                                // found, and ElroLor.port keeps it for the next search.
                                L[i] = w[0] + "=" + Port;
                            }
                        }
                    }
                    File.WriteAllLines( folderPath + Path.DirectorySeparatorChar + "ElroLor.conf", L );
                }

                File.WriteAllText( folderPath + Path.DirectorySeparatorChar + "ElroLor.port", Port );

                // The serial is returned rather than the port. The port itself is left in d.Port
                // and ElroLor.port.
                return Serial;
            }

            // When no port gave an acceptable serial, nothing is written and "" is returned.
            return "";
        }

        public static void WyslijMail( string Temat, string Tekst, string MailSerwer, string MailPort, string MailKonto, string MailHaslo, string MailPodpis, string MailAdres, string PlikLog)
        {
            // An empty server name turns mail off without logging.
            if( MailSerwer != "" )
            {
                try
                {
                    if( PlikLog != "" ) ZapiszLog( PlikLog, "Wysyłam e-mail do " + MailAdres + "..." );
                    // MailMessage accepts a comma-separated list in its to argument, so several
                    // recipients get one message.
                    MailMessage mail = new MailMessage( MailPodpis, MailAdres );
                    mail.Subject = Temat;
                    mail.Body = Tekst;
                    // A non-numeric port throws here and, like every send error, is only logged.
                    SmtpClient smtp = new SmtpClient( MailSerwer, Convert.ToInt32( MailPort ) );
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Default credentials are off, so the given account and password are used.
                    smtp.UseDefaultCredentials = false;
                    // Port 25 is used without SSL, and every other port with SSL.
                    if( MailPort == "25" )
                        smtp.EnableSsl = false;
                    else
                        smtp.EnableSsl = true;
                    smtp.Credentials = new NetworkCredential( MailKonto, MailHaslo );
                    // Send blocks until the server accepts or rejects the message.
                    smtp.Send( mail );
                    if( PlikLog != "" ) ZapiszLog( PlikLog, "E-mail wysłany." );
                }
                catch( Exception err )
                {
                    // Send errors, including a bad port or a rejected login, are only logged. The
                    // caller goes on as it would after a sent mail.
                    if( PlikLog != "" ) ZapiszLog( PlikLog, err.ToString() );
                }
            }
        }
    }
}
