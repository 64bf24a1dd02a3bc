// Programme du stand-in de l'imprimante HD2 (remplace l'appareil réel) : démarre ImprimanteHD2 sur
// 127.0.0.1 jusqu'à Ctrl+C. Arguments : [port TCP (9944)] [port HTTP (9966)], 0 = port libre.
using System;
using System.Threading;

namespace HD2Stub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int portTcp = args.Length > 0 ? int.Parse(args[0]) : 9944;
            int portHttp = args.Length > 1 ? int.Parse(args[1]) : 9966;

            using ImprimanteHD2 imprimante = new ImprimanteHD2();
            imprimante.Demarrer(portTcp, portHttp);
            Console.WriteLine($"Imprimante HD2 simulée : TCP 127.0.0.1:{imprimante.PortTcp}, HTTP 127.0.0.1:{imprimante.PortHttp} (Ctrl+C pour arrêter)");

            ManualResetEvent fin = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; fin.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => fin.Set();
            fin.WaitOne();
        }
    }
}
