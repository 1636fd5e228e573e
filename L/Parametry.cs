/*
 * Builds the program's settings as strings in three layers, where later layers win: built-in
 * defaults, then name/value pairs from the command line, then an optional ElroLor.conf in the
 * working directory. With fewer than four arguments, the arguments are instead read by position,
 * and the first one becomes the input file.
 */
using System;
using System.IO;


namespace ElroLor
{
    public class Parametry
    {
        public string Drukarka;
        public string Port;
        public string FormatWej;
        public string PlikWej;
        public string PlikWyj;
        public string PlikLog;
        public string SzybkieBledy;
        public string EJ;
        public string EJ_DNI;
        public string Szuflada;

        public Parametry(string[] args)
        {
            Drukarka = "POSNET";
            Port     = "1";
            FormatWej= "JSON";
            PlikLog  = "ElroLor.log";
            SzybkieBledy="1";
            EJ       = "0";
            EJ_DNI   = "0";
            Szuflada = "1";

            PlikWej     = "";
            PlikWyj     = "";

            // parsuj parametry
            for (int i = 0; i < (args.Length / 2) * 2; i += 2)
            {
                // Keys are matched without regard to case, and leading dashes are removed, so
                // "--port" matches PORT.
                string arg      = args[i].ToUpper().TrimStart('-'); 
                string wartosc  = args[i+1].Trim();

                if (arg == "DRUKARKA")  Drukarka    = wartosc.ToUpper();
                // IP, COM and PORT all set Port, and the last one given wins.
                if (arg == "IP")        Port        = wartosc;
                if (arg == "COM")       Port        = wartosc;
                if (arg == "PORT")      Port        = wartosc;
                if (arg == "FORMAT")    { FormatWej = wartosc.ToUpper();
                                          // A non-JSON format sets SzybkieBledy to "0", but a
                                          // later SZYBKIE_BLEDY pair can set it again.
                                          if (FormatWej != "JSON") SzybkieBledy="0";
                                        }
                if (arg == "PLIK_LOG")  PlikLog     = wartosc;
                if (arg == "SZYBKIE_BLEDY") SzybkieBledy= wartosc;
                if (arg == "EJ")        EJ          = wartosc;
                if (arg == "EJ_DNI")    EJ_DNI      = wartosc;
                if (arg == "SZUFLADA")  Szuflada    = wartosc;
                if (arg == "PLIK_WEJ")  PlikWej     = wartosc;
                if (arg == "PLIK_WYJ")  PlikWyj     = wartosc;
            }

            if (File.Exists("ElroLor.conf"))
            {
                foreach (string lin in File.ReadAllLines("ElroLor.conf"))
                {
                    // The line is split at its first '=' only, and a "com" key in any case
                    // overrides any port given on the command line.
                    string[] par = lin.Split(new Char[] { '=' }, 2);
                    if (par.Length == 2 && par[0].Trim().ToLower() == "com")
                        Port = par[1].Trim();
                }

                // This path also forces FormatWej to "ICE".
                if (args.Length < 4)
                {
                    FormatWej    = "ICE";
                    PlikWej      = "";
                    PlikWyj      = "RESPONSE.TXT";
                    if (args.Length >= 1) PlikWej = args[0];
                    // A leading '/' is stripped, so "/in.txt" becomes "in.txt".
                    if (PlikWej.Length > 1 && PlikWej.Substring(0,1) == "/") PlikWej = PlikWej.Substring(1);
                }
            }
			
			// This applies with or without the conf file, so the two arguments "PORT 3" set Port
			// to 3 but also set PlikWej to "PORT".
			if (args.Length < 4)
			{
				PlikWej      = "";
				PlikWyj      = "RESPONSE.TXT";
				if (args.Length >= 1) PlikWej = args[0];
				if (PlikWej.Length > 1 && PlikWej.Substring(0,1) == "/") PlikWej = PlikWej.Substring(1);
			}
        }
    }
}
