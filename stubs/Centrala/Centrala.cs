// Stand-in for the central (and the station's local) web service of the document export: on
// 127.0.0.1:<port> it answers GET .../eh_setdocuments/<customer>/<file> and
// .../fb_setdocuments/<customer>/<file> with "status=0" once the file has arrived in one of its
// folders (<folder>/<file> or <folder>/<customer>/import/<file>), otherwise "status=1".
// Start: dotnet run --project stubs/Centrala -- <port> <folder>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Centrala
{
    public class Serwis
    {
        public int Port;
        public string[] Katalogi;
        public List<string> Przyjete = new List<string>();
        TcpListener serwer;

        public Serwis(params string[] katalogi) { Katalogi = katalogi; }

        public static void Main(string[] args)
        {
            Serwis s = new Serwis(args.Skip(1).ToArray());
            s.Start(int.Parse(args[0]));
            Console.WriteLine("Centrala (stand-in) na 127.0.0.1:" + s.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            serwer = new TcpListener(IPAddress.Loopback, port);
            serwer.Start();
            Port = ((IPEndPoint)serwer.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient k;
                    try { k = serwer.AcceptTcpClient(); } catch { return; }
                    try { Obsluz(k); } catch (IOException) { }
                    k.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { serwer.Stop(); }

        void Obsluz(TcpClient k)
        {
            NetworkStream s = k.GetStream();
            StreamReader r = new StreamReader(s, Encoding.ASCII);
            string[] zadanie = (r.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(r.ReadLine())) { }
            string odp = "status=1 nieznane zadanie";
            string[] sc = zadanie.Length > 1 ? Uri.UnescapeDataString(zadanie[1]).Split('/') : new string[0];
            int i = Array.FindIndex(sc, x => x == "eh_setdocuments" || x == "fb_setdocuments");
            if (i >= 0 && sc.Length == i + 3)
            {
                string klient = sc[i + 1], plik = sc[i + 2];
                bool jest = Katalogi.Any(d => File.Exists(Path.Combine(d, plik)) || File.Exists(Path.Combine(d, klient, "import", plik)));
                odp = jest ? "status=0" : "status=1 brak pliku " + plik;
                if (jest) lock (Przyjete) Przyjete.Add(klient + "/" + plik);
                Console.WriteLine(sc[i] + " " + klient + " " + plik + ": " + odp);
            }
            byte[] tresc = Encoding.UTF8.GetBytes(odp);
            byte[] naglowek = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: " + tresc.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(naglowek, 0, naglowek.Length);
            s.Write(tresc, 0, tresc.Length);
        }
    }
}
