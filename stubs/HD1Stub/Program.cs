// Stand-in de l'imprimante jet d'encre HD1: lance SimulateurHD1 sur 127.0.0.1.
// Usage: HD1Stub [port (0 = libre)] [numéro de série]
using HD1Stub;

int port = args.Length > 0 ? int.Parse(args[0]) : 0;
uint numSerie = args.Length > 1 ? uint.Parse(args[1]) : 12345678;

// Un produit passe toutes les secondes pendant l'impression
using SimulateurHD1 simulateur = new SimulateurHD1(numSerie, port, 1000);
simulateur.Demarrer();
Console.WriteLine($"Stand-in HD1 n° {simulateur.NumSerie} à l'écoute sur 127.0.0.1:{simulateur.Port} (Ctrl+C pour arrêter)");

ManualResetEventSlim fin = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; fin.Set(); };
fin.Wait();
