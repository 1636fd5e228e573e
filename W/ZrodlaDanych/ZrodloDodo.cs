/*
 * Reads a JSON order file into a dictionary once, in the constructor, and then maps it onto fiscal
 * printing objects. A caller asks PodajRozkaz which command the file holds and then calls the
 * matching fill method; only the receipt path reads any data, while the daily report fill leaves
 * its object untouched. Number text has its dots replaced with commas before Convert.ToDecimal,
 * which parses with the current culture. Order, register and customer data are read from under
 * "Payload" when that key exists, otherwise from the top level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using WydrukiFiskalne;
using System.IO;
using System.Web.Script.Serialization;

namespace ZrodlaDanych
{
    public class ZrodloDodo
    {
        private Dictionary<string, object> Slownik;
        private string AktRozkaz;

        public ZrodloDodo(string Plik)
        {
            string OdczytanyPlik = File.ReadAllText(Plik);
            JavaScriptSerializer Serializer = new JavaScriptSerializer();
            // Raised so that large files deserialize; above the serializer's default limit
            // Deserialize throws.
            Serializer.MaxJsonLength = 1000000000;
            Slownik = Serializer.Deserialize<Dictionary<string, object>>(OdczytanyPlik);
            AktRozkaz = "paragon";
        }

        /// <summary>
        /// Resets the command on each call, then returns it for the first key equal to "type" in
        /// any letter case: "raport_dobowy" for "ZReport", "paragon" for "Sale", and "" for any
        /// other value. With no such key the result stays "paragon".
        /// </summary>
        public string PodajRozkaz()
        {
            AktRozkaz = "paragon";
            foreach (string klucz in Slownik.Keys)
            {
                if (klucz.ToLower() == "type")
                {
                    object wartosc = Slownik[klucz];

                    // A non-string value becomes null here and so falls to the default case,
                    // giving "".
                    string s = wartosc as string;
                    switch (s)
                    {
                        case "ZReport":
                            AktRozkaz = "raport_dobowy";
                            break;
                        case "Sale":
                            AktRozkaz = "paragon";
                            break;
                        default:
                            AktRozkaz = "";
                            break;
                    }
                    return AktRozkaz;
                }
            }
            return AktRozkaz;
        }

        public void WypelnijRaportDobowy(RaportDobowy w)
        {
        }

        public void WypelnijParagon(Paragon p)
        {
            Dictionary<string, object> payload;
            if (Slownik.ContainsKey("Payload"))
                payload = (Dictionary<string, object>)Slownik["Payload"];
            else
                payload = Slownik;

            Dictionary<string, object> dokument = (Dictionary<string, object>)payload["Order"];
            p.CzescParagonu = CzesciParagonu.CalyParagon;

            // A missing or malformed discount counts as none; a missing or malformed total
            // zeroes the total and the document discount, so printing can carry on.
            try
            {
                // Any failure before TotalPrice is read zeroes the total and the document discount
                // together, so the two never come from different partial reads.
                Dictionary<string, object> cenaDokumentu = (Dictionary<string, object>)(dokument["Price"]);

                p.RabatDokNazwa = "";
                // For example "12.50" becomes "12,50" before conversion.
                try { p.RabatDokWartosc = Convert.ToDecimal(cenaDokumentu["Discount"].ToString().Replace('.', ',')); }
                catch { p.RabatDokWartosc = 0; }

                p.Suma = Convert.ToDecimal(cenaDokumentu["TotalPrice"].ToString().Replace('.', ','));
            }
            catch
            {
                p.Suma = 0;
                p.RabatDokNazwa = "";
                p.RabatDokWartosc = 0;
            }
            p.Reszta = 0;

            try
            {
                // Any missing key, bad cast or bad number among the products is rethrown as a
                // single exception carrying the original one's text, so the fill stops instead of
                // leaving half-filled lines.
                ArrayList produkty = (ArrayList)dokument["Products"];
                int i = 0, l=produkty.Count;
                p.Rekordy = new Paragon.Rekord[l];
                foreach(Dictionary<string,object> produkt in produkty)
                {
                    Dictionary<string,object> cena = (Dictionary<string, object>)produkt["PricePerProduct"];

                    ArrayList taxy = (ArrayList)cena["Taxes"];
                    // 23 is used when no tax has Type "VAT"; with several VAT entries the last one
                    // wins.
                    decimal stawka=23;
                    foreach(Dictionary<string, object> tax in taxy)
                    {
                        if(tax["Type"].ToString() == "VAT")
                        {
                            stawka = Convert.ToDecimal(tax["Rate"].ToString().Replace('.', ','));
                        }
                    }
                    // Snaps the rate down to 23, 8, 5 or 0: 22 becomes 23, 7.5 becomes 5, 4
                    // becomes 0.
                    if (stawka >= 20)
                        stawka = 23;
                    else
                    {
                        if (stawka >= 8)
                            stawka = 8;
                        else
                        {
                            if (stawka >= 5)
                                stawka = 5;
                            else
                                stawka = 0;
                        }
                    }
                    p.Rekordy[i].Stawka = stawka;

                    p.Rekordy[i].Ilosc = Convert.ToDecimal(produkt["Quantity"].ToString().Replace('.', ','));
                    p.Rekordy[i].CenaPrzedRabatem = Convert.ToDecimal(cena["Price"].ToString().Replace('.', ','));
                    // The discount is taken per unit. For example price 10, discount 2 and
                    // quantity 3 give Cena 8, WartoscPrzedRabatem 30 and Wartosc 24.
                    p.Rekordy[i].Cena = p.Rekordy[i].CenaPrzedRabatem - Convert.ToDecimal(cena["Discount"].ToString().Replace('.', ','));
                    p.Rekordy[i].WartoscPrzedRabatem = p.Rekordy[i].Ilosc * p.Rekordy[i].CenaPrzedRabatem;
                    p.Rekordy[i].Wartosc = p.Rekordy[i].Ilosc * p.Rekordy[i].Cena;
                    p.Rekordy[i].NrPlu = "";
                    p.Rekordy[i].Nazwa = "";
                    p.Rekordy[i].NazwaFormat = produkt["Name"].ToString();
                    p.Rekordy[i].StawkaLitera = "";
                    p.Rekordy[i].CzyKaucja = false;
                    p.Rekordy[i].CzyStorno = false;
                    p.Rekordy[i].CzyBilet = false;
                    p.Rekordy[i].Kurs = "";
                    p.Rekordy[i].Trasa = "";
                    p.Rekordy[i].NrUlgi = 0;
                    p.Rekordy[i].KwotaUlgi = 0.00m;
                    p.Rekordy[i].NrSeryjny = "";
                    ArrayList dodatki = (ArrayList)produkt["AddedIngredients"];
                    string opis = "";
                    // Names are trimmed and joined by single spaces, so "Cheese" and "Ham " give
                    // "Cheese Ham"; with no added ingredients the description is "".
                    foreach (Dictionary<string,object> dodatek in dodatki)
                    {
                        opis += " "+dodatek["Name"].ToString().Trim();
                    }
                    opis = opis.Trim();
                    p.Rekordy[i].Opis = opis;
                    i += 1;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Brak pozycji! " + e.ToString());
            }

            // One payment for the whole total: "Cash" maps to "cs" and any other type to "dc".
            // Unlike the earlier read, a missing or malformed total here throws.
            Dictionary<string, object> sprzedaz = (Dictionary<string, object>)dokument["Price"];
            p.Platnosci = new Paragon.Platnosc[1];
            if (dokument["PaymentType"].ToString() == "Cash")
                p.Platnosci[0].Forma = "cs";
            else
                p.Platnosci[0].Forma = "dc";
            p.Platnosci[0].Nazwa = "";
            p.Platnosci[0].Wartosc = Convert.ToDecimal(sprzedaz["TotalPrice"].ToString().Replace('.', ','));

            Dictionary<string, object> kasa = (Dictionary<string, object>)payload["CashRegister"];
            p.KasaNumer = kasa["Number"].ToString();

            Dictionary<string, object> klient = (Dictionary<string, object>)payload["Customer"];
            Dictionary<string, object> identyfikatory = (Dictionary<string, object>)klient["Identifiers"];
            p.NIPKlienta = identyfikatory["NIP"].ToString();
            try
            {
                // The number is followed by a slash and the first ten characters of CreateDate
                // with hyphens removed. If any of this fails, the fields set before the failure
                // keep their values and the rest stay unchanged.
                p.NrDokumentu = dokument["Number"].ToString()+ "/"+ dokument["CreateDate"].ToString().Substring(0,10).Replace("-","");
                p.NrDokumentuJakoPasek = true;
                p.NrZamowienia = dokument["Number"].ToString();
            }
            catch { }
            try
            {
                // Uses the first 19 characters of CreateDate with "T" replaced by a space; a
                // shorter or missing value leaves DataDokumentu unchanged.
                p.DataDokumentu = dokument["CreateDate"].ToString().Substring(0, 19).Replace("T", " ");
            }
            catch { }
        }
    }
}
