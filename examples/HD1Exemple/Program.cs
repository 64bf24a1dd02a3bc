// Exemple: pilote une imprimante HD1 (ou le stand-in stubs/HD1Stub) par CommHD1.HD1.
// Usage: HD1Exemple <adresse> <port> <image BMP 1 bit>
using System.Net.Sockets;
using CommHD1;

if (args.Length < 3)
{
    Console.WriteLine("Usage: HD1Exemple <adresse> <port> <image BMP 1 bit>");
    return 1;
}

HD1 hd1 = new HD1();
// Init_HD1 receives only the address, so the port is set on the object first; int.Parse throws on
// a port that is not numeric.
hd1.Port = int.Parse(args[1]);
TcpClient client = new TcpClient();
uint idHD1 = 0;
string erreur = "";

// Init_HD1 fills client, idHD1 and erreur through ref; only 1 counts as success, and the idHD1 it
// returns is passed to every later call.
int res = hd1.Init_HD1(ref client, args[0], ref idHD1, ref erreur);
if (res != 1)
{
    Console.WriteLine($"Connexion impossible ({res}) : {erreur}");
    return 1;
}

string numSerie = "";
hd1.NumSerie_HD1(idHD1, ref numSerie);
Console.WriteLine($"Numéro de série : {numSerie}");

uint partsV = 0; double pasMax = 0; double pasRestants = 0;
res = hd1.InfosEncre(ref client, idHD1, ref partsV, ref pasMax, ref pasRestants);
// Testing pasMax > 0 avoids dividing by zero; for example 2500 of 5000 steps prints 50 %.
if (res == 1 && pasMax > 0)
    Console.WriteLine($"Encre : {Math.Round(pasRestants / pasMax * 100, 2)} % ({pasRestants}/{pasMax} pas, {partsV} partie(s))");
else
    Console.WriteLine($"Encre : erreur {res}");

byte[] image = File.ReadAllBytes(args[2]);
Console.WriteLine($"Envoi de l'image ({image.Length} octets) : {hd1.EnvoiMessageImage(ref client, idHD1, ref image, 0)}");
Console.WriteLine($"Départ de l'impression : {hd1.StartPrint(ref client, idHD1)}");
AfficherStatut();
// The pause between the two status readings gives the product counter time to move while printing
// is on.
Thread.Sleep(2500);
AfficherStatut();
Console.WriteLine($"Arrêt de l'impression : {hd1.StopPrint(ref client, idHD1)}");
AfficherStatut();

hd1.Deconnecter(ref client);
return 0;

void AfficherStatut()
{
    uint compteur = 0;
    short statut = 0;
    // Any non-zero statut is shown as printing.
    int r = hd1.InfosImpression_HD1(ref client, idHD1, ref compteur, ref statut);
    if (r == 1)
        Console.WriteLine($"Statut : {(statut != 0 ? "en impression" : "arrêtée")}, compteur produits {compteur}");
    else
        Console.WriteLine($"Statut : erreur {r}");
}
