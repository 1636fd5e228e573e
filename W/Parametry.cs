/*
 * Builds the program settings from three sources in turn: built-in defaults, name/value argument
 * pairs, then an ElroLor.conf file in the working directory. Later sources overwrite earlier ones,
 * so a com entry in the file beats a port given on the command line. With fewer than four
 * arguments, the first argument becomes the input file and output goes to RESPONSE.TXT. When the
 * conf file also exists, the format is forced to ICE.
 */
using System.IO;

namespace ElroLor
{
    public class Parametry
    {
        public string Drukarka, Port, Baud;
        // FormatWej = ICE, JSON
        public string FormatWej, PlikWej, PlikWyj;
        public string PlikLog;
        public string SzybkieBledy;
        public string EJ;
        public string EJ_DNI;
        public string Szuflada;

        // Parsowanie argumentow programu
        public Parametry(string[] args)
        {
            // Wartosci domyslne:
            Drukarka = "POSNET";
            Port = "1";
            Baud = "9600";
            FormatWej = "JSON";
            PlikLog = "ElroLor.log";
            SzybkieBledy = "1";
            EJ = "0";
            EJ_DNI = "0";
            Szuflada = "1";
            PlikWej = "";
            PlikWyj = "";

            // Parametry w parach: nazwa wartosc (nazwa z myslnikiem - lub bez)
            for (int i = 0; i < (args.Length / 2) * 2; i += 2)
            {
                // The loop bound rounds the argument count down to an even number, so with 5
                // arguments i takes 0 and 2 and the fifth is ignored. Uppercasing and trimming
                // dashes make -port, --PORT and port the same key, and a repeated key keeps its
                // last value.
                string key = args[i].ToUpper().TrimStart('-');
                string value = args[i + 1].Trim();
                if (key == "DRUKARKA") Drukarka = value.ToUpper();
                if (key == "IP" || key == "COM" || key == "PORT") Port = value;
                if (key == "BAUD") Baud = value;
                if (key == "FORMAT")
                {
                    FormatWej = value.ToUpper();
                    // Order matters here: SZYBKIE_BLEDY given before a non-JSON FORMAT is reset to
                    // 0, while one given after it survives.
                    if (FormatWej != "JSON") SzybkieBledy = "0";
                }
                if (key == "PLIK_LOG") PlikLog = value;
                if (key == "SZYBKIE_BLEDY") SzybkieBledy = value;
                if (key == "EJ") EJ = value;
                if (key == "EJ_DNI") EJ_DNI = value;
                if (key == "SZUFLADA") Szuflada = value;
                if (key == "PLIK_WEJ") PlikWej = value;
                if (key == "PLIK_WYJ") PlikWyj = value;
            }

            // Konfiguracja pliku ElroLor.conf
            if (File.Exists("ElroLor.conf")) {
                var lines = File.ReadAllLines("ElroLor.conf");
                foreach (var line in lines) {
                    // Splitting into at most two parts keeps any further '=' inside the value.
                    // Lines without '=' are skipped, and the last com line wins.
                    var kv = line.Split(new char[] { '=' }, 2);
                    if (kv.Length == 2) {
                        if (kv[0].Trim().ToLower() == "com") Port = kv[1].Trim();
                    }
                }
                // Stary format: elrolor.exe nazwa-pliku.ICE [/* - ignorowane]
                if (args.Length < 4) {
                    // With a conf file and fewer than four arguments, ICE replaces whatever FORMAT
                    // the pairs set.
                    FormatWej = "ICE";
                    PlikWej = "";
                    PlikWyj = "RESPONSE.TXT";
                    if (args.Length >= 1) PlikWej = args[0];
                    if (PlikWej.Length > 1) { if (PlikWej.Substring(0, 1) == "/") PlikWej = PlikWej.Substring(1); }
                }
            }

            // Stary format: elrolor.exe nazwa-pliku.ICE [/* - ignorowane]
            if (args.Length < 4) {
                PlikWej = "";
                PlikWyj = "RESPONSE.TXT";
                if (args.Length >= 1) PlikWej = args[0];
                // A leading slash is removed only when the name is longer than one character:
                // /A.ICE becomes A.ICE, but a lone / stays. With no arguments PlikWej stays empty.
                if (PlikWej.Length > 1) { if (PlikWej.Substring(0, 1) == "/") PlikWej = PlikWej.Substring(1); }
            }
        }
    }
}
