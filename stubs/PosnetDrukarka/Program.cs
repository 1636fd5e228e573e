// Stand-in for a POSNET fiscal printer (a device, not rebuilt): start as
// "dotnet run --project stubs/PosnetDrukarka -- 6666"; it listens on 127.0.0.1.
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
            d.Start(port);
            Console.WriteLine("Drukarka POSNET (stand-in) na 127.0.0.1:" + d.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
