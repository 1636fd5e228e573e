// Stand-in for the outside library openeet_lite, which no registry serves: only the members
// that Czechy calls, written from its callers. It signs the sale with the PKCS#12 key (PKP),
// derives the BKP, writes the SOAP request text and POSTs it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace openeet_lite
{
    public class EetRegisterRequest
    {
        string _dic_popl, _id_provoz, _id_pokl, _porad_cis, _dat_trzby, _pkcs12, _pkcs12password, _dumpDataPath;
        double _celk_trzba;
        double? _zakl_dan1, _dan1, _zakl_dan2, _dan2, _zakl_dan3, _dan3, _zakl_nepodl_dph;
        int _rezim;
        byte[] pkp;
        X509Certificate2 certyfikat;

        public static Builder builder() { return new Builder(); }

        public class Builder
        {
            readonly EetRegisterRequest r = new EetRegisterRequest();
            public Builder dic_popl(string v) { r._dic_popl = v; return this; }
            public Builder id_provoz(string v) { r._id_provoz = v; return this; }
            public Builder id_pokl(string v) { r._id_pokl = v; return this; }
            public Builder porad_cis(string v) { r._porad_cis = v; return this; }
            public Builder dat_trzby(string v) { r._dat_trzby = v; return this; }
            public Builder celk_trzba(double v) { r._celk_trzba = v; return this; }
            public Builder zakl_dan1(double v) { r._zakl_dan1 = v; return this; }
            public Builder dan1(double v) { r._dan1 = v; return this; }
            public Builder zakl_dan2(double v) { r._zakl_dan2 = v; return this; }
            public Builder dan2(double v) { r._dan2 = v; return this; }
            public Builder zakl_dan3(double v) { r._zakl_dan3 = v; return this; }
            public Builder dan3(double v) { r._dan3 = v; return this; }
            public Builder zakl_nepodl_dph(double v) { r._zakl_nepodl_dph = v; return this; }
            public Builder rezim(int v) { r._rezim = v; return this; }
            public Builder pkcs12(string v) { r._pkcs12 = v; return this; }
            public Builder pkcs12password(string v) { r._pkcs12password = v; return this; }
            public Builder dumpDataPath(string v) { r._dumpDataPath = v; return this; }

            /// <summary>Loads the key and computes the PKP signature.</summary>
            public EetRegisterRequest build()
            {
                r.certyfikat = new X509Certificate2(File.ReadAllBytes(r._pkcs12), r._pkcs12password, X509KeyStorageFlags.Exportable);
                string dane = string.Join("|", r._dic_popl, r._id_provoz, r._id_pokl, r._porad_cis, r._dat_trzby, Kwota(r._celk_trzba));
                using (RSA rsa = r.certyfikat.GetRSAPrivateKey())
                    r.pkp = rsa.SignData(Encoding.UTF8.GetBytes(dane), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return r;
            }
        }

        static string Kwota(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

        public string formatPkp() { return Convert.ToBase64String(pkp); }

        public string formatBkp()
        {
            byte[] h;
            using (SHA1 sha = SHA1.Create()) h = sha.ComputeHash(pkp);
            string hex = string.Concat(h.Select(b => b.ToString("X2")));
            return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 8, 8)));
        }

        /// <summary>
        /// The envelope built here holds only the Hlavicka, the Data attributes and the two control
        /// codes, with no WS-Security header, certificate token or XML signature; the real
        /// openeet_lite signs the SOAP request it generates, as the EET service requires.
        /// </summary>
        public string generateSoapRequest()
        {
            StringBuilder d = new StringBuilder();
            d.Append("dic_popl=\"" + _dic_popl + "\" id_provoz=\"" + _id_provoz + "\" id_pokl=\"" + _id_pokl + "\" porad_cis=\"" + _porad_cis + "\" dat_trzby=\"" + _dat_trzby + "\" celk_trzba=\"" + Kwota(_celk_trzba) + "\"");
            Action<string, double?> Pole = (n, v) => { if (v.HasValue) d.Append(" " + n + "=\"" + Kwota(v.Value) + "\""); };
            Pole("zakl_nepodl_dph", _zakl_nepodl_dph);
            Pole("zakl_dan1", _zakl_dan1); Pole("dan1", _dan1);
            Pole("zakl_dan2", _zakl_dan2); Pole("dan2", _dan2);
            Pole("zakl_dan3", _zakl_dan3); Pole("dan3", _dan3);
            d.Append(" rezim=\"" + _rezim + "\"");
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\n<soap:Body>\n" +
                "<Trzba xmlns=\"http://fs.mfcr.cz/eet/schema/v3\">\n" +
                "<Hlavicka uuid_zpravy=\"" + Guid.NewGuid() + "\" dat_odesl=\"" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ssK") + "\" prvni_zaslani=\"true\"/>\n" +
                "<Data " + d + "/>\n" +
                "<KontrolniKody>\n<pkp digest=\"SHA256\" cipher=\"RSA2048\" encoding=\"base64\">" + formatPkp() + "</pkp>\n" +
                "<bkp digest=\"SHA1\" encoding=\"base16\">" + formatBkp() + "</bkp>\n</KontrolniKody>\n" +
                "</Trzba>\n</soap:Body>\n</soap:Envelope>";
        }

        /// <summary>POSTs the request and returns the answer; throws when the server cannot be reached.</summary>
        public string sendRequest(string request, string url)
        {
            HttpWebRequest z = (HttpWebRequest)WebRequest.Create(url);
            z.Method = "POST";
            z.ContentType = "text/xml; charset=utf-8";
            z.Timeout = 5000;
            byte[] dane = Encoding.UTF8.GetBytes(request);
            using (Stream s = z.GetRequestStream()) s.Write(dane, 0, dane.Length);
            using (WebResponse o = z.GetResponse())
            using (StreamReader r = new StreamReader(o.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }
    }
}
