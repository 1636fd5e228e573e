/*
 * Declares the operations every printer driver implements, one method per printout or device
 * action, each taking a WydrukiFiskalne object, plus electronic-journal calls. In Czechy, results
 * are reported through the Status of that object. The public fields hold per-device settings that
 * a caller fills in before printing. EJ is a separate abstract reader that retrieves journal files
 * through a given printer and returns their names.
 */
using System.Collections.Generic;
using System.Text;
using WydrukiFiskalne;

namespace Drukarki
{
    public abstract class DrukarkaFiskalna
    {
        public bool SzybkieBledy;
        public bool BledyDoPliku;
        public string PlikWyj;
        /// <summary>
        /// Driver variant switch. Czechy treats "SUMA" as reporting only the receipt total.
        /// </summary>
        public string Podtyp;
        /// <summary>
        /// Czechy reads this as a bare port number and prefixes "COM".
        /// </summary>
        public string Port;
        public string Baud;
        public StringBuilder Transmisja;
        public abstract void DrukujParagon(Paragon p);
        public abstract void DrukujParagonJakoSkupWaluty(Paragon p);
        public abstract void DrukujParagonJakoWplateWyplate(Paragon p, int CzyWplata);
        public abstract void DrukujParagonJakoBilet(Paragon p, int BezOdstepu = 1);
        public abstract void DrukujWplateWyplate(WplataWyplata w, int CzyWplata);
        public abstract void DrukujRaportDobowy(RaportDobowy r);
        public abstract void DrukujRaportOkresowy(RaportOkresowy o);
        public abstract void DrukujRaportZmianowy(RaportZmianowy z);
        public abstract void DrukujPotwierdzenieKarty(Karta k);
        public abstract void DrukujRaportKart(Karty k);
        public abstract void DrukujInwentaryzacje(Inwentaryzacja i);
        public abstract void DrukujWydrukNiefiskalny(Superformatka w, bool SzerokoscAuto = true, bool Wydruk80mm = false);
        public abstract void WysunSzuflade(Szuflada s);
        public abstract void TestDrukarki(Test t);
        public abstract void Wyswietlacz(Wyswietlacz w);
        public abstract void Wysuw(Wysuw w);
        public abstract void WypelnijInfo(Info i);
        public abstract void WypelnijUlgi(Ulgi u);
        public abstract string CzytajSerial();
        public abstract void Obcinacz(int o);
        public abstract string PobierzStatus();

        public abstract string EJ_Start();
        public abstract string EJ_Przekaz(int dlg_in, byte[] bufor_in, ref int dlg_out, ref byte[] buf_out);
        public abstract string EJ_Stop();

    }

    /// <summary>
    /// Journal readers receive the printer to use, return a status string, and hand back the serial
    /// number and file names through ref parameters.
    /// </summary>
    public abstract class EJ
    {
        public abstract string PobierzAkt(DrukarkaFiskalna d, ref string Serial, ref string NazwaPlikuHtml, ref string NazwaPlikuIni, string PlikWyj);
        public abstract string PobierzRap(DrukarkaFiskalna d, int IleDni, ref string Serial, ref List<string> NazwaPlikuHtml, ref List<string> NazwaPlikuIni, string PlikWyj);
    }

}
