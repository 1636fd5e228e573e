// Stand-in for a POSNET fiscal printer (a device, not rebuilt): start as
// "dotnet run --project stubs/PosnetDrukarka -- 6666 [rates A/B/.../G]"; it listens on 127.0.0.1.
using System;
using System.Threading;

namespace PosnetDrukarka
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 6666;
            Drukarka d = new Drukarka();
            d.Wydruk = Console.Out;
            if (args.Length > 1) d.Stawki = args[1].Split('/');
            d.Start(port);
            Console.WriteLine("Drukarka POSNET (stand-in) na 127.0.0.1:" + d.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
