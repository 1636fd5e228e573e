/*
 * Reads a ticket order from the file path given at construction and turns it into either a fiscal
 * receipt (Paragon) or a non-fiscal printout (Superformatka). WypelnijParagon reads XML whose
 * order and lines carry their data in attributes. WypelnijBiletAndroid reads JSON, converts it to
 * XML with Json.NET and reads child elements instead. Both map each concession label through
 * PodajNrUlgi, compare the percentage computed from price and discount with the official one, and
 * throw on an unknown label or an out-of-tolerance percentage. WypelnijBiletNiefiskalnyAndroid
 * builds plain printout text from trip or ticket data, and ZapiszPlik writes back the status and
 * receipt number that callers set beforehand.
 */
namespace ZrodlaDanych
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using Newtonsoft.Json;
    using System.Globalization;

    /// <summary>
    /// An instance holds one input path and the status pair reported back. The fill methods never
    /// touch Status or NumerParagonu, so a caller sets them with ZapiszStatus and ZapiszNrParagonu
    /// before calling ZapiszPlik.
    /// </summary>
    public class ZrodloDravetecBus
    {
        /// <summary>
        /// Path of the input order file. Every fill method reads it again on each call, so the file
        /// may change between calls.
        /// </summary>
        private string NazwaPliku;
        /// <summary>
        /// First line written by ZapiszPlik. It keeps the initial no-connection text until
        /// ZapiszStatus replaces it.
        /// </summary>
        private string Status;
        /// <summary>
        /// Second line written by ZapiszPlik, held as text. It stays "0" until ZapiszNrParagonu
        /// sets it.
        /// </summary>
        private string NumerParagonu;

        /// <summary>
        /// Only stores the path; nothing is read until one of the fill methods is called.
        /// </summary>
        public ZrodloDravetecBus(string Plik)
        {
            NazwaPliku = Plik;
            Status = "-1 Brak połączenia";
            NumerParagonu = "0";
        }

        /// <summary>
        /// Creates or overwrites the file at Plik with exactly two lines, Status then
        /// NumerParagonu, each ending in CRLF.
        /// </summary>
        public void ZapiszPlik(string Plik)
        {
            File.WriteAllText(Plik, Status + "\r\n" + NumerParagonu + "\r\n");
        }

        /// <summary>
        /// Returns the same command word on every call without consulting any state.
        /// </summary>
        public string PodajRozkaz()
        {
            return "paragon";
        }

        public void ZapiszStatus(string _Status)
        {
            Status = _Status;
        }

        public void ZapiszNrParagonu(string _NrParagonu)
        {
            NumerParagonu = _NrParagonu;
        }

        /// <summary>
        /// Maps a concession label to a number and an official percentage. The label is trimmed,
        /// then matched exactly and case-sensitively against snake_case codes and Polish labels,
        /// with several labels sharing one result. Only the blind-person and dependent-person
        /// groups use procent_in, picking a tier with strict greater-than tests; every other match
        /// ignores it. An unmatched label yields 0 and 0, which both callers reject as unknown.
        /// </summary>
        private void PodajNrUlgi(string tekst_in, decimal procent_in, out int nr_ulgi, out decimal procent_out)
        {
            switch (tekst_in.Trim())
            {
                case "pl_blind_dependent":
                case "pl_blind_person":
                case "Osoby niewidome":
                    // Osoby niewidome
                    // nr 5, procent 93
                    // nr 17, procent 51
                    // nr 21, procent 37
                    if (procent_in > 80)
                    {
                        nr_ulgi = 5;
                        procent_out = 93;
                    }
                    else
                    {
                        // The blind group tiers on the computed percentage: above 80 gives nr 5 at
                        // 93. Exactly 80 falls through to here, where anything above 45, such as
                        // 50, gives nr 17 at 51, and 45 or less gives nr 21 at 37.
                        if (procent_in > 45)
                        {
                            nr_ulgi = 17;
                            procent_out = 51;
                        }
                        else
                        {
                            nr_ulgi = 21;
                            procent_out = 37;
                        }
                    }
                    break;
                case "pl_blind_person_guide":
                case "Przewodnicy osób niewidomych":
                    // 2   95% Przewodnik
                    nr_ulgi = 2;
                    procent_out = 95;
                    break;
                case "pl_blind_war_victim":
                case "Cywilne niewidome ofiary działań wojennych":
                    //15   78% Cywilny niewidomy inwalida wojenny
                    nr_ulgi = 15;
                    procent_out = 78;
                    break;
                case "pl_border_guard":
                case "Straż graniczna":
                case "Funkcjonariusze Straży Granicznej":
                    //6   78% Służ. SG
                    nr_ulgi = 6;
                    procent_out = 78;
                    break;
                case "pl_border_guard_migration":
                case "Straż graniczna — nielegalna migracja":
                case "Funkcjonariusze Straży Granicznej - nielegalna migracja":
                    //1   100% Pasażer zatrzymany przez SG
                    nr_ulgi = 1;
                    procent_out = 100;
                    break;
                case "pl_child_0_4":
                case "Dzieci w wieku do lat 4":
                case "Dzieci do 4. roku życia":
                    //14 78% Dziecko do lat 4
                    nr_ulgi = 14;
                    procent_out = 78;
                    break;
                case "pl_child_5_6":
                case "Dzieci w wieku od lat 4 do wieku przedszkolnego":
                case "Dzieci powyżej 4. roku życia":
                    //20   37% Dziecko od 4 do 7 lat
                    nr_ulgi = 20;
                    procent_out = 37;
                    break;
                case "pl_child_disabled":
                case "Niepełnosprawne dzieci":
                    //10   78% Niepełnosprawne dziecko
                    nr_ulgi = 10;
                    procent_out = 78;
                    break;
                case "pl_child_disabled_carer":
                case "Opiekuni dzieci i młodzieży dotkniętej inwalidztwem":
                    //11   78% Opiekun niepełnosprawnego dziecka
                    nr_ulgi = 11;
                    procent_out = 78;
                    break;
                case "pl_combatant":
                case "Kombatanci":
                    //18   51% Kombatant
                    nr_ulgi = 18;
                    procent_out = 51;
                    break;
                case "pl_customs_officer":
                case "Funkcjonariusze Służby Celno-Skarbowej":
                    //7   78% Służ. KAS
                    nr_ulgi = 7;
                    procent_out = 78;
                    break;
                case "pl_dependent":
                case "Osoby niezdolne do samodzielnej egzystencji":
                    //19   49% Osoba niepełnospr. niezdolna do samodzielnej egzystencji
                    //24   37% Osoba niezdolna do egzystencji
                    if (procent_in > 45)
                    {
                        // Example: a computed 49 is above 45 and gives nr 19 at 49, while exactly
                        // 45 or 37 gives nr 24 at 37.
                        nr_ulgi = 19;
                        procent_out = 49;
                    }
                    else
                    {
                        nr_ulgi = 24;
                        procent_out = 37;
                    }
                    break;
                case "pl_dependent_carer":
                case "Opiekunowie osób niezdolnych do samodzielnej egzystencji":
                    //4   95% Opiekun osoby niezdol. do egzystencji
                    nr_ulgi = 4;
                    procent_out = 95;
                    break;
                case "pl_military_police":
                case "Żołnierze Żandarmerii Wojskowej":
                    // 9   78% Służ. ŻW
                    nr_ulgi = 9;
                    procent_out = 78;
                    break;
                case "pl_police_officer":
                case "Funkcjonariusze Policji":
                    //8   78% Służ. Policja
                    nr_ulgi = 8;
                    procent_out = 78;
                    break;
                case "pl_soldier":
                case "Żołnierze służby niezawodowej":
                    //13   78% Służ. MON
                    nr_ulgi = 13;
                    procent_out = 78;
                    break;
                case "pl_student_disabled":
                case "Niepełnosprawni studenci":
                    // 16   78% Niepełnosprawny student
                    nr_ulgi = 16;
                    procent_out = 78;
                    break;
                case "pl_veteran_invalid":
                case "Weterani inwalidzi":
                    //22    37% Weteran inwalida
                    nr_ulgi = 22;
                    procent_out = 37;
                    break;
                case "pl_war_invalid":
                case "Inwalidzi wojenni":
                    //23   37% Inwalida wojenny
                    nr_ulgi = 23;
                    procent_out = 37;
                    break;
                case "pl_war_invalid_carer":
                case "Opiekunowie inwalidów wojennych":
                    //3   95% Opiekun inwalidy wojennego
                    nr_ulgi = 3;
                    procent_out = 95;
                    break;
                case "pl_war_invalid_dependent":
                case "Inwalidzi wojenni uznawani za niezdolnych do pracy oraz do niezależnego życia":
                case "Inwalidzi wojenni niezdolni do pracy oraz samodzielnej egzystencji":
                    //12   78% Inwalida UZI
                    nr_ulgi = 12;
                    procent_out = 78;
                    break;
                case "pl_honorary_blood_donor":
                    //25   33% Dzielny Krwiodawca
                    nr_ulgi = 25;
                    procent_out = 33;
                    break;
                // Returning zeros instead of throwing leaves the error to the callers, whose
                // messages include the original label text.
                default:
                    nr_ulgi = 0;
                    procent_out = 0;
                    break;
            }
        }

        /// <summary>
        /// Fills p from an XML order whose children are ticket lines carrying attributes. Only the
        /// first order element found is used, because the loop breaks after it. Required attributes
        /// are read without null checks: id and value on the order; name, type, quantity, price and
        /// vat on each line. A missing one throws NullReferenceException, and a number that does
        /// not parse throws FormatException.
        /// </summary>
        public void WypelnijParagon(WydrukiFiskalne.Paragon p)
        {
            XmlDocument doc = new XmlDocument();
            // Load throws on a missing file or malformed XML, and p is not touched before this
            // point.
            doc.Load(NazwaPliku);

            // The order may be the root element itself or a child of a printjob root. Starting
            // from the document node covers the first case, because the root is then among the
            // document's children.
            XmlNode t = doc;
            if(doc.DocumentElement.Name=="printjob")
                 t = doc.DocumentElement;
            foreach (XmlNode node in t.ChildNodes)
            {
                if (node.Name == "order")
                {
                    // The order id becomes the receipt document number.
                    p.NrDokumentu = node.Attributes["id"].InnerText;
                    // Every line is processed whatever its type. Bilet marks the whole receipt,
                    // while CzyBilet on each line is true only for type ticket, in any letter
                    // case.
                    p.Bilet = true;

                    // Exactly one payment entry is created, and it takes the whole order value.
                    p.Platnosci = new WydrukiFiskalne.Paragon.Platnosc[1];
                    p.Platnosci[0].Forma = "cs";  //Ustawiam gotówkę jako domyślną
                    // Poniżej sprawdzam jakie ustawiony jest sposób płatności w tagu order.
                    // Na razie umiem obsłużyć gotówkę i kartę więc "free" i "CC*" - gdzie * to zawiera
                    if (node.Attributes["payment_method"] != null)
                    {
                        // "free" in any letter case gives the vr code, and any method containing
                        // CC in any case gives the dc code. Every other method, and a missing
                        // attribute, keeps the cash default.
                        if (node.Attributes["payment_method"].InnerText.ToLower() == "free")
                            p.Platnosci[0].Forma = "vr";
                        if (node.Attributes["payment_method"].InnerText.ToUpper().Contains("CC"))
                            p.Platnosci[0].Forma = "dc";
                    }
                    p.Platnosci[0].Nazwa = "";
                    // Commas become dots before parsing with the invariant culture, so "12,50" and
                    // "12.50" both give 12.50. The same text also sets p.Suma.
                    p.Platnosci[0].Wartosc = decimal.Parse(node.Attributes["value"].InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                    p.Suma = decimal.Parse(node.Attributes["value"].InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);

                    // One record is allocated per child node of order, so every child must be a
                    // line element; i walks the array in the same order.
                    p.Rekordy = new WydrukiFiskalne.Paragon.Rekord[node.ChildNodes.Count];
                    int i = 0;
                    decimal SumaRabatow = 0.0m;
                    foreach (XmlNode nodePozycja in node.ChildNodes)
                    {
                        // The PLU and format fields are left empty; only the name comes from the
                        // line.
                        p.Rekordy[i].NrPlu = "";
                        p.Rekordy[i].Nazwa = nodePozycja.Attributes["name"].InnerText;
                        p.Rekordy[i].NazwaFormat = "";
                        // validity and ride are optional and fall back to empty strings.
                        if (nodePozycja.Attributes["validity"] != null)
                            p.Rekordy[i].Trasa = nodePozycja.Attributes["validity"].InnerText;
                        else
                            p.Rekordy[i].Trasa = "";
                        if (nodePozycja.Attributes["ride"] != null)
                            p.Rekordy[i].Kurs = nodePozycja.Attributes["ride"].InnerText;
                        else
                            p.Rekordy[i].Kurs = "";
                        // Sprawdź jaki type biletu i ustaw CzyBilet
                        if (nodePozycja.Attributes["type"].InnerText.ToLower() == "ticket")
                            p.Rekordy[i].CzyBilet = true;
                        else
                            p.Rekordy[i].CzyBilet = false;

                        // quantity and price use the same comma-to-dot parsing as the order value.
                        p.Rekordy[i].Ilosc = decimal.Parse(nodePozycja.Attributes["quantity"].InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);

                        p.Rekordy[i].CenaPrzedRabatem = decimal.Parse(nodePozycja.Attributes["price"].InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                        // The unit price is not reduced even on a concession line. The concession
                        // only shows up as NrUlgi and in the discounted sum below.
                        p.Rekordy[i].Cena = p.Rekordy[i].CenaPrzedRabatem;

                        // Both values are unrounded products; for example, quantity 2 at 12.50
                        // gives 25.00 for each.
                        p.Rekordy[i].WartoscPrzedRabatem = p.Rekordy[i].Ilosc * p.Rekordy[i].CenaPrzedRabatem;
                        p.Rekordy[i].Wartosc = p.Rekordy[i].Ilosc * p.Rekordy[i].Cena;

                        // Obsługa stawki podatku
                        p.Rekordy[i].StawkaLitera = "";
                        // Stawka holds the numeric rate. StawkaLitera stays empty unless the rules
                        // below derive a code from the raw vat text.
                        p.Rekordy[i].Stawka = decimal.Parse(nodePozycja.Attributes["vat"].InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                        // Jeżeli carrier jest pusty albo nazywa się flixbus wtedy ustal prawidłową stawkę podatku

                        if (nodePozycja.Attributes["carrier"] != null)
                        {
                            // When a carrier attribute is present, the code is set only if the
                            // carrier text is empty or its lower-cased form contains the one
                            // matched name. Other carriers keep an empty code.
                            if (nodePozycja.Attributes["carrier"].InnerText == "" || nodePozycja.Attributes["carrier"].InnerText.ToLower().IndexOf("flixbus") >= 0)
                            {
                                // This is a prefix test on the raw text: "23" or "23.00" gives
                                // 23_2, and text starting with 8 gives 8_2. Other rates keep the
                                // empty code.
                                if (nodePozycja.Attributes["vat"].InnerText.StartsWith("23"))
                                    p.Rekordy[i].StawkaLitera = "23_2";
                                if (nodePozycja.Attributes["vat"].InnerText.StartsWith("8"))
                                    p.Rekordy[i].StawkaLitera = "8_2";
                            }
                        }
                        else
                        {
                            // With no carrier attribute at all, the code is always derived, the
                            // same as for an empty carrier.
                            if (nodePozycja.Attributes["vat"].InnerText.StartsWith("23"))
                                p.Rekordy[i].StawkaLitera = "23_2";
                            if (nodePozycja.Attributes["vat"].InnerText.StartsWith("8"))
                                p.Rekordy[i].StawkaLitera = "8_2";
                        }

                        // Sprawdzam czy jest ulga a jeżeli jest to czy to prawdziwa ulga czy abonament
                        // Na podstawie Att->concession i Att->concession_discount

                        p.Rekordy[i].NrUlgi = 0;
                        // Three cases feed the running sum. With no concession attribute or an
                        // empty one, the full line value rounded to 2 places is added. A named
                        // concession is validated first and then adds its discounted value.
                        if (nodePozycja.Attributes["concession"] != null)
                        {
                            if (nodePozycja.Attributes["concession"].InnerText != "")
                            {
                                // ulgi.log is a relative path, so it lands in the process's
                                // current directory. Entries are appended before validation, so
                                // rejected concessions are logged too.
                                System.IO.File.AppendAllText("ulgi.log", "Ulga " + nodePozycja.Attributes["concession"].InnerText + "\r\n");
                                // Mam wszystkie wartości u góry wystarczy podstawić do formuły: 
                                decimal cena = decimal.Parse(nodePozycja.Attributes["price"].InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                                // concession_discount is required once concession is non-empty; if
                                // it is missing, this throws NullReferenceException.
                                decimal doplata = decimal.Parse(nodePozycja.Attributes["concession_discount"].InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                                // The percentage is discount divided by price, times 100, rounded
                                // to 2 places; for example, 4.90 on 10.00 gives 49.00. A price of
                                // 0 throws DivideByZeroException.
                                decimal wylprocent = Math.Round(100 * doplata / cena, 2);
                                System.IO.File.AppendAllText("ulgi.log", "Cena: " + cena.ToString() + " Dopłata: " + doplata.ToString() + " Wyliczony procent: " + wylprocent.ToString() + "\r\n");
                                int nrulgi;
                                decimal procent;
                                // For the blind and dependent groups, the computed percentage
                                // picks the tier. procent comes back as the official rate used in
                                // the comparison.
                                PodajNrUlgi(nodePozycja.Attributes["concession"].InnerText, wylprocent, out nrulgi, out procent);
                                System.IO.File.AppendAllText("ulgi.log", "Numer ulgi: " + nrulgi.ToString() + " Oficjalny procent: " + procent.ToString() + "\r\n");

                                // An unknown label aborts the whole fill with an exception naming
                                // it. Records already filled stay in p.
                                if (nrulgi == 0)
                                {
                                    throw new Exception(String.Format("Nieznana ulga: {0}", nodePozycja.Attributes["concession"].InnerText));
                                }
                                // The tolerance is 4 percentage points either way. For a blind
                                // person, a computed 50 maps to 51 and passes, while 85 maps to
                                // 93, differs by 8 and throws.
                                if (Math.Abs(procent - wylprocent) > 4)
                                {
                                    throw new Exception(String.Format("Ulga: {0} ma niespodziewany procent: {1}, spodziewany: {2}", nodePozycja.Attributes["concession"].InnerText, wylprocent.ToString("0.00"), procent.ToString("0.00")));
                                }
                                
                                p.Rekordy[i].NrUlgi = nrulgi;
                                // The per-unit official price is rounded first, then multiplied by
                                // quantity and rounded again, both away from zero. Price 10.00 at
                                // official 49 with quantity 2 gives 5.10 per unit, so 10.20 is
                                // added.
                                SumaRabatow += Math.Round(p.Rekordy[i].Ilosc * Math.Round((cena * ((100 - (procent)) / 100)), 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
                            }
                            else
                            {
                                SumaRabatow += Math.Round(p.Rekordy[i].Ilosc * p.Rekordy[i].Cena, 2);
                            }
                        }
                        else
                        {
                            SumaRabatow += Math.Round(p.Rekordy[i].Ilosc * p.Rekordy[i].Cena, 2, MidpointRounding.AwayFromZero);
                        }
                        i++;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Fills p from a JSON order in which order fields and item fields are child elements
        /// rather than attributes. Unlike WypelnijParagon, it tolerates missing optional item
        /// fields and reads fields in any order. At the end it replaces p.Suma with the sum of
        /// discounted line values.
        /// </summary>
        public void WypelnijBiletAndroid(WydrukiFiskalne.Paragon p)
        {
            XmlDocument doc = new XmlDocument();
            // ReadAllText throws on a missing file before anything in p is set.
            string tekst = System.IO.File.ReadAllText(NazwaPliku);
            // Kiedy powstają takie dziwactwa
            try
            {
                // DeserializeXmlNode without a root name needs JSON with a single top-level
                // property, which becomes the root element.
                doc = JsonConvert.DeserializeXmlNode(tekst);

            }
            catch
            {
                // On failure the text is wrapped as the value of one order property, so the root
                // element is named order. The second parse is not guarded, and its exception
                // propagates.
                tekst = @"{""order"":" + tekst + "}";
                doc = JsonConvert.DeserializeXmlNode(tekst);
            }

            // The root's children are the order fields; each element of a JSON array becomes a
            // separate element with the same name.
            XmlNode toplevel = doc.FirstChild;

            // na wypadek wielu pozycji trzeba raz przejść pętlą żeby sprwdzić ile ich jest
            int i = 0;
            // This first pass only counts item and items elements, so the record array can be
            // sized before the second pass fills it.
            foreach (XmlNode tempnode in toplevel.ChildNodes)
                if ((tempnode.Name == "item") || (tempnode.Name == "items"))
                    i++;
            // Payment starts as one cash entry, as in the XML form, until a payment_method element
            // changes it.
            p.Bilet = true;
            p.Platnosci = new WydrukiFiskalne.Paragon.Platnosc[1];
            p.Platnosci[0].Forma = "cs";  //Ustawiam gotówkę jako domyślną
            p.Platnosci[0].Nazwa = "";

            // With no items the array is empty, and only the header fields and payment are filled.
            p.Rekordy = new WydrukiFiskalne.Paragon.Rekord[i];
            int j = 0;
            decimal SumaRabatow = 0.0m;

            foreach (XmlNode node in toplevel.ChildNodes)
            {
                // id, payment_method and value may appear anywhere among the items. payment_method
                // follows the same free and CC rule as the attribute form.
                if (node.Name == "id")
                    p.NrDokumentu = node.InnerText;
                if (node.Name == "payment_method")
                {
                    if (node.InnerText.ToLower() == "free")
                        p.Platnosci[0].Forma = "vr";
                    if (node.InnerText.ToUpper().Contains("CC"))
                        p.Platnosci[0].Forma = "dc";
                }

                if (node.Name == "value")
                {
                    p.Platnosci[0].Wartosc = decimal.Parse(node.InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                    // The Suma set here is overwritten at the end of the method, while the payment
                    // value keeps the raw order value.
                    p.Suma = decimal.Parse(node.InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                }

                // j advances only on item and items elements, matching the first-pass count, so
                // the index stays within the array.
                if ((node.Name == "item")||(node.Name=="items"))
                {
                    // Optional text fields start empty, so a missing child still leaves a defined
                    // value.
                    p.Rekordy[j].NrPlu = "";
                    p.Rekordy[j].NazwaFormat = "";
                    p.Rekordy[j].Trasa = "";
                    p.Rekordy[j].Kurs = "";

                    // obsługa stawki podatku
                    p.Rekordy[j].StawkaLitera = "";
                    p.Rekordy[j].NrUlgi = 0;
                    // Raw texts are collected during the loop and used after it, so the rate code
                    // and the concession check do not depend on child order.
                    string carrier = "";
                    string vat = "";
                    string price = "";
                    string pconcession = "";
                    string pconcessiondiscount = "";

                    foreach (XmlNode nodePozycja in node.ChildNodes)
                    {

                        if (nodePozycja.Name == "name")
                            p.Rekordy[j].Nazwa = nodePozycja.InnerText;
                        if (nodePozycja.Name == "validity")
                            p.Rekordy[j].Trasa = nodePozycja.InnerText;
                        if (nodePozycja.Name == "ride")
                            p.Rekordy[j].Kurs = nodePozycja.InnerText;
                        // CzyBilet is assigned only when a type child exists.
                        if (nodePozycja.Name == "type")
                            if (nodePozycja.InnerText.ToLower() == "ticket")
                                p.Rekordy[j].CzyBilet = true;
                            else
                                p.Rekordy[j].CzyBilet = false;

                        if (nodePozycja.Name == "quantity")
                            p.Rekordy[j].Ilosc = decimal.Parse(nodePozycja.InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);

                        if (nodePozycja.Name == "price")
                        {
                            // The price text is kept for the concession formula, which parses it
                            // again.
                            price = nodePozycja.InnerText;
                            p.Rekordy[j].CenaPrzedRabatem = decimal.Parse(nodePozycja.InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                        }

                        if (nodePozycja.Name == "vat")
                        {
                            vat = nodePozycja.InnerText;
                            p.Rekordy[j].Stawka = decimal.Parse(nodePozycja.InnerText.Replace(',', '.'), CultureInfo.InvariantCulture);
                        }
                        if (nodePozycja.Name == "carrier")
                            carrier = nodePozycja.InnerText;
                        if (nodePozycja.Name == "concession")
                            pconcession = nodePozycja.InnerText;
                        if (nodePozycja.Name == "concession_discount")
                            pconcessiondiscount = nodePozycja.InnerText;

                    }
                    // These values are computed after the loop because quantity and price may
                    // arrive in either order.
                    p.Rekordy[j].Cena = p.Rekordy[j].CenaPrzedRabatem;
                    p.Rekordy[j].WartoscPrzedRabatem = p.Rekordy[j].Ilosc * p.Rekordy[j].CenaPrzedRabatem;
                    p.Rekordy[j].Wartosc = p.Rekordy[j].Ilosc * p.Rekordy[j].Cena;

                    // Jeżeli carrier jest pusty albo nazywa się flixbus wtedy ustal prawidłową stawkę podatku

                    if (carrier == "" || carrier.ToLower().IndexOf("flixbus") >= 0)
                    {
                        // carrier starts empty, so an item without a carrier child gets a rate
                        // code, like the no-attribute case in the XML form. The same 23 and 8
                        // prefix tests apply.
                        if (vat.StartsWith("23"))
                            p.Rekordy[j].StawkaLitera = "23_2";
                        if (vat.StartsWith("8"))
                            p.Rekordy[j].StawkaLitera = "8_2";
                    }

                    // Sprawdzam czy jest ulga a jeżeli jest to czy to prawdziwa ulga czy abonament
                    // Na podstawie Att->concession i Att->concession_discount
                    if (pconcession != "")
                    {
                        // Mam wszystkie wartości u góry wystarczy podstawić do formuły: 
                        decimal cena = decimal.Parse(price.Replace(',', '.'), CultureInfo.InvariantCulture);
                        // A named concession needs both price and concession_discount; an empty
                        // text for either throws FormatException here. The percentage rule matches
                        // the XML form, including the divide-by-zero case.
                        decimal doplata = decimal.Parse(pconcessiondiscount.Replace(',', '.'), CultureInfo.InvariantCulture);
                        decimal wylprocent = Math.Round(100 * doplata / cena, 2);
                        int nrulgi;
                        decimal procent;
                        PodajNrUlgi(pconcession, wylprocent, out nrulgi, out procent);

                        // Unknown labels and percentages more than 4 points off abort the fill as
                        // in WypelnijParagon, but nothing is written to ulgi.log on this path.
                        if (nrulgi == 0)
                        {
                            throw new Exception(String.Format("Nieznana ulga: {0}", pconcession));
                        }
                        if (Math.Abs(procent - wylprocent) > 4)
                        {
                            throw new Exception(String.Format("Ulga: {0} ma niespodziewany procent: {1}, spodziewany: {2}", pconcession, wylprocent.ToString("0.00"), procent.ToString("0.00")));
                        }
                        p.Rekordy[j].NrUlgi = nrulgi;
                        // The per-unit official price is multiplied by quantity, rounded twice
                        // away from zero. For example, 20.00 at official 37 with quantity 1 adds
                        // 12.60.
                        SumaRabatow += Math.Round(p.Rekordy[j].Ilosc * Math.Round((cena * ((100 - (procent)) / 100)), 2, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // Items without a concession add their full value; for example, 3 at 4.335
                        // gives 13.005, rounded away from zero to 13.01.
                        SumaRabatow += Math.Round(p.Rekordy[j].Ilosc * p.Rekordy[j].Cena, 2, MidpointRounding.AwayFromZero);
                    }
                    j++;
                }
            }

            // The receipt total becomes the sum of discounted line values. A 49 percent line of 2
            // at 10.00 plus a plain line at 5.00 gives Suma 15.20, while the payment value keeps
            // whatever the value element held.
            p.Suma = SumaRabatow;
        }
        
        /// <summary>
        /// Converts seconds since 1970-01-01 00:00 UTC to the machine's local time. For example,
        /// 86400 gives 1970-01-02 00:00 UTC shifted by the local offset. The tz text printed beside
        /// the result plays no part in the conversion.
        /// </summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            System.DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp).ToLocalTime();
            return dtDateTime;
        }

        /// <summary>
        /// Builds a non-fiscal printout in s from a JSON order. With no tickets elements it prints
        /// the journey from trips elements; otherwise it prints each ticket with its prices and
        /// taxes. Text is appended to the existing s.Tresc with \n line ends, and one trailing \n
        /// is removed at the end of either layout. Only text starting with { is processed; anything
        /// else leaves s unchanged.
        /// </summary>
        public void WypelnijBiletNiefiskalnyAndroid(WydrukiFiskalne.Superformatka s)
        {
            XmlDocument doc = new XmlDocument();
            string tekst = System.IO.File.ReadAllText(NazwaPliku);
            // Jeżeli jest to plik JSON to wykonaj JSON logikę
            if (tekst.Substring(0, 1) == "{")
            {
                try
                {
                    // This uses the same single-root parse, with a retry that wraps the text under
                    // order, as WypelnijBiletAndroid.
                    doc = JsonConvert.DeserializeXmlNode(tekst);
                }
                catch
                {
                    tekst = @"{""order"":" + tekst + "}";
                    doc = JsonConvert.DeserializeXmlNode(tekst);
                }
                XmlNode toplevel = doc.FirstChild;
                // na wypadek wielu pozycji trzeba raz przejść pętlą żeby sprwdzić ile ich jest
                int trips = 0;
                int tickets = 0;
                // The counts decide the layout and, in the trip layout, where separators go.
                foreach (XmlNode tempnode in toplevel.ChildNodes)
                {
                    if (tempnode.Name == "trips")
                        trips++;
                    if (tempnode.Name == "tickets")
                        tickets++;
                }
                // To znaczy, że nie ma biletu do druku
                if (tickets == 0)
                { 
                    Int32 printedTrips = 0;
                    foreach (XmlNode node in toplevel.ChildNodes)
                    {
                        // The header comes from id in the trip layout but from order_id in the
                        // ticket layout.
                        if (node.Name == "id")
                            s.Naglowek = "BILET " + node.InnerText;
                        if (node.Name == "trips")
                        {
                            // podprzelot
                            string startStation = "";
                            string endStation = "";
                            string departure = "";
                            string arrival = "";
                            string passengers = "";
                            string lineDirection = "";
                            string operators = "";
                            string transfers = "";

                            // Single-valued fields keep their last occurrence. passengers and
                            // operated_by add one line per element, so every name in a JSON
                            // passenger array is listed.
                            foreach (XmlNode tNode in node.ChildNodes)
                            {
                                if (tNode.Name == "departure_station")
                                    startStation = tNode["name"].InnerText + "\n";
                                if (tNode.Name == "arrival_station")
                                    endStation = tNode["name"].InnerText + "\n";
                                if(tNode.Name == "departure")
                                {
                                    // departure and arrival need timestamp and tz children, or
                                    // this throws NullReferenceException. Times print as
                                    // yyyy-MM-dd HH:mm in the machine's local zone, followed by
                                    // the tz text and a Polish departure or arrival word.
                                    departure = UnixTimeStampToDateTime(Convert.ToDouble(tNode["timestamp"].InnerText)).ToString("yyyy-MM-dd HH:mm") + " " + tNode["tz"].InnerText + " odjazd\n";
                                }
                                if (tNode.Name == "arrival")
                                {
                                    arrival = UnixTimeStampToDateTime(Convert.ToDouble(tNode["timestamp"].InnerText)).ToString("yyyy-MM-dd HH:mm") + " " + tNode["tz"].InnerText + " przyjazd\n";
                                }
                                if (tNode.Name == "passengers")
                                {
                                    passengers = passengers + tNode["firstname"].InnerText + " " + tNode["lastname"].InnerText + "\n" ;
                                }
                                if (tNode.Name == "line_direction")
                                    lineDirection = tNode.InnerText + "\n";
                                if (tNode.Name == "operated_by")
                                {
                                    operators = operators + tNode["label"].InnerText + "\n";
                                }
                                if (tNode.Name == "transfers")
                                {
                                    // Each transfers element is one stop. Its block is emitted
                                    // only if it names a station, in the order station, arrival,
                                    // departure, line, then a blank line.
                                    string transferStation = "";
                                    string transferDeparture = "";
                                    string transferArrival = "";
                                    string transferLine = "";

                                    foreach (XmlNode oNode in tNode.ChildNodes)
                                    {
                                        if (oNode.Name == "station")
                                            transferStation = oNode["name"].InnerText + "\n";
                                        if (oNode.Name == "departure")
                                        {
                                            transferDeparture = UnixTimeStampToDateTime(Convert.ToDouble(oNode["timestamp"].InnerText)).ToString("yyyy-MM-dd HH:mm") + " " + oNode["tz"].InnerText + " odjazd\n";
                                        }
                                        if (oNode.Name == "arrival")
                                        {
                                            transferArrival = UnixTimeStampToDateTime(Convert.ToDouble(oNode["timestamp"].InnerText)).ToString("yyyy-MM-dd HH:mm") + " " + oNode["tz"].InnerText + " przyjazd\n";
                                        }
                                        if (oNode.Name == "line_direction")
                                            transferLine = oNode.InnerText + "\n";
                                    }
                                    if (transferStation != "")
                                    {
                                        transfers = transfers + "Stacja przesiadkowa:\n" + transferStation;
                                        if (transferArrival != "") transfers += transferArrival;
                                        if (transferDeparture != "") transfers += transferDeparture;
                                        if (transferLine != "") transfers = transfers + "Linia:\n" + transferLine;
                                        transfers += "\n";
                                    }
                                }
                            }
                            // Each trip prints in a fixed order whatever the JSON order: start
                            // station with departure and line, transfers, end station with
                            // arrival, passengers, then operators.
                            if (startStation != "")
                            {
                                s.Tresc = s.Tresc + "Stacja początkowa:\n" + startStation;
                                if (departure!="") s.Tresc += departure;
                                if (lineDirection != "") s.Tresc = s.Tresc + "Linia:\n" + lineDirection;
                                s.Tresc += "\n";
                            }

                            // Transfers sit between the start and end blocks, in the order their
                            // elements appeared.
                            if (transfers != "") s.Tresc += transfers;
                            if (endStation != "")
                            {
                                s.Tresc = s.Tresc + "Stacja końcowa:\n" + endStation;
                                if (arrival != "") s.Tresc += arrival;
                                s.Tresc += "\n";
                            }
                            // Each passenger line is the first name and last name separated by a
                            // space.
                            if (passengers != "") s.Tresc = s.Tresc + "Pasażerowie:\n" + passengers + "\n";
                            if (operators != "") s.Tresc = s.Tresc + "Operator:\n" + operators;
                            printedTrips++;
                            // The separator goes only between trips, never after the last one.
                            // printedTrips counts trips printed, and trips is the total from the
                            // first pass.
                            if (printedTrips<trips)
                                s.Tresc += "======================================\n";
                        }
                    }
                    // Trim ostatni znak \n
                    if (s.Tresc!="")
                    {
                        // Only the one final \n is dropped.
                        if (s.Tresc.Substring(s.Tresc.Length - 1, 1) == "\n")
                            s.Tresc = s.Tresc.Substring(0, s.Tresc.Length - 1);
                    }
                }
                else
                {
                    // The ticket layout collects order-level fields during the loop and places
                    // them afterwards: the date at the very top, and the mobility partner and
                    // footer at the bottom.
                    string orderDate = "";
                    string mobilityPartner = "";
                    string footer = "";
                    string qrCode = "";

                    foreach (XmlNode node in toplevel.ChildNodes)
                    {
                        // Ogólne rzeczy
                        if (node.Name == "order_id")
                            s.Naglowek = "BILET " + node.InnerText;
                        if (node.Name == "order_date")
                            orderDate = node.InnerText + "\n";
                        if (node.Name == "mobility_partner")
                            mobilityPartner = node.InnerText + "\n";
                        if (node.Name == "footer")
                            footer = node.InnerText + "\n";
                        if (node.Name == "qr_code_message")
                        {
                            try
                            {
                                qrCode = node.InnerText;
                            }
                            catch
                            {
                                qrCode = "";
                            }
                        }
                        // Tickets
                        if (node.Name == "tickets")
                        {
                            // Each tickets element produces one block. Its fields keep their last
                            // occurrence, except operator pieces, concession owner lines and tax
                            // blocks, which accumulate.
                            string ticketId = "";
                            string connInfo = "";
                            string departureStation = "";
                            string productName = "";
                            string priceNet = "";
                            string priceTax = "";
                            string priceGross = "";
                            string operBy = "";
                            string operByCode = "";
                            string taxes = "";
                            foreach (XmlNode tNode in node.ChildNodes)
                            {
                                if (tNode.Name == "ticket_id")
                                    ticketId = tNode.InnerText + "\n";
                                if (tNode.Name == "connection_info")
                                    connInfo = tNode.InnerText + "\n";
                                if (tNode.Name == "departure")
                                    departureStation = tNode.InnerText + "\n";
                                if (tNode.Name == "product_name")
                                    productName = tNode.InnerText + "\n";
                                if (tNode.Name == "price_net")
                                    priceNet = tNode.InnerText + "\n";
                                if (tNode.Name == "price_taxes")
                                    priceTax = tNode.InnerText + "\n";
                                if (tNode.Name == "price_gross")
                                    priceGross = tNode.InnerText + "\n";
                                // wielowierszowość
                                if (tNode.Name == "operated_by")
                                {
                                    // Sama wielowierszowość
                                    IEnumerable<string> parts = EnumerableEx.SplitBy(tNode.InnerText, 38);
                                    // The operated_by text is passed to EnumerableEx.SplitBy with
                                    // 38, and each returned piece goes on its own line.
                                    foreach (var part in parts)
                                        operByCode = operByCode + part + "\n";
                                }
                                if (tNode.Name == "concession_owner")
                                {
                                    // Every child of concession_owner adds one line, in document
                                    // order.
                                    foreach (XmlNode conNode in tNode.ChildNodes)
                                    {
                                        operBy = operBy + conNode.InnerText + "\n";
                                    }
                                }
                                // Podatki
                                if (tNode.Name == "taxes")
                                {
                                    string country = "";
                                    string vat = "";
                                    string vatId = "";
                                    string netValue = "";
                                    string vatValue = "";
                                    foreach (XmlNode lNode in tNode.ChildNodes)
                                    {
                                        if (lNode.Name == "country")
                                            country = lNode.InnerText + "\n";
                                        if (lNode.Name == "vat")
                                            vat = lNode.InnerText + "\n";
                                        if(lNode.Name == "vat_id")
                                            vatId = lNode.InnerText + "\n";
                                        if (lNode.Name == "net_value")
                                            netValue = lNode.InnerText + "\n";
                                        if (lNode.Name == "vat_value")
                                            vatValue = lNode.InnerText + "\n";
                                    }
                                    // A tax block is printed only if it names a country. The rate
                                    // and the amount both use the VAT label, and VAT ID appears
                                    // only when present.
                                    if (country != "")
                                    {
                                        taxes = taxes + "Kraj: " + country;
                                        taxes = taxes + "VAT: " + vat;
                                        if (vatId != "")
                                            taxes = taxes + "VAT ID: " + vatId;
                                        taxes = taxes + "Netto: " + netValue;
                                        taxes = taxes + "VAT: " + vatValue;
                                        taxes += "\n";
                                    }
                                }
                            }
                            // trzeba zaalokować bilet na tresc

                            s.Tresc = s.Tresc + "Bilet: " + ticketId;
                            // Ticket block order is: id, connection, departure, product, blank
                            // line, net, tax and gross prices, blank line, tax blocks, operator
                            // lines, owner lines, separator. Here the separator follows every
                            // ticket, including the last.
                            s.Tresc += connInfo;
                            s.Tresc += departureStation;
                            s.Tresc += productName;
                            s.Tresc += "\n";
                            s.Tresc = s.Tresc + "Netto: " + priceNet;
                            s.Tresc = s.Tresc + "VAT: " + priceTax;
                            s.Tresc = s.Tresc + "Brutto: " + priceGross;
                            s.Tresc += "\n";
                            s.Tresc += taxes;
                            s.Tresc += operByCode;
                            s.Tresc += operBy;
                            s.Tresc += "======================================\n";
                        }
                    }
                    // Dodatkowo dopisz mobilityPartner
                    s.Tresc += mobilityPartner;
                    // The mobility partner and footer follow the last ticket's separator.
                    s.Tresc += footer;
                    if (orderDate != "")
                    {
                        // The date is prepended only now, after the body is complete, with its own
                        // separator beneath it.
                        s.Tresc = "Data: " + orderDate + "======================================\n" + s.Tresc;
                    }
                    // Trim ostatni znak \n
                    if (s.Tresc != "")
                    {
                        if (s.Tresc.Substring(s.Tresc.Length - 1, 1) == "\n")
                            s.Tresc = s.Tresc.Substring(0, s.Tresc.Length - 1);
                    }
                    // KodQR is set only for a non-empty message; otherwise any earlier value in s
                    // is kept.
                    if (qrCode != "")
                    {
                        s.KodQR = qrCode;
                    }
                }
            }
        }
    }
}
