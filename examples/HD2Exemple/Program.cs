/*
 * Walks a CommHD2.HD2 printer through a demonstration. It connects over TCP after setting the HTTP
 * port, reads the system parameters, uploads a generated 1-bit BMP and creates a message showing
 * it, then lists the messages. It starts printing with a real-time status before and after, reads
 * the machine state and head 0, moves the printer clock one hour forward and reads it back, then
 * stops printing and disconnects. Each call's result is printed as it comes, and Main returns 1
 * early only when connecting or testing the connection fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommHD2;

namespace HD2Exemple
{
    /// <summary>
    /// Exemple d'utilisation de CommHD2 : image, message, impression, état, têtes, liste des messages
    /// et horloge. Arguments : adresse [port TCP (9944)] [port HTTP (9966)].
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string adresse = args.Length > 0 ? args[0] : "127.0.0.1";
            using HD2 hd2 = new HD2();
            // Ports not given on the command line keep the values already on the HD2 object.
            int portTcp = args.Length > 1 ? int.Parse(args[1]) : hd2.Port;
            int portHttp = args.Length > 2 ? int.Parse(args[2]) : hd2.PortHttp;

            // Connecter receives only the TCP port, so the HTTP port is assigned on the object
            // before connecting.
            hd2.PortHttp = portHttp;
            // TesterConnexion is called only when Connecter returned true.
            if (!hd2.Connecter(adresse, portTcp) || !hd2.TesterConnexion())
            {
                Console.WriteLine($"Connexion impossible à {adresse}:{portTcp}");
                return 1;
            }
            string nom = "", ip = "", version = "", serie = "";
            hd2.ObtenirParametresSysteme(ref nom, ref ip, ref version, ref serie);
            Console.WriteLine($"Connecté : {nom} ({ip}), version {version}, n° de série {serie}");

            // Image, puis message qui l'affiche
            byte[] image = CreerBmpMonochrome(200, 50);
            Console.WriteLine("Envoi de l'image : " + hd2.EnvoiImageBMP(adresse, "exemple", ref image));
            int idMessage = 0, idSource = 0, idObjet = 0;
            string erreur = "";
            // The image name "exemple" and the 200 × 50 size match the file sent just above; the
            // three ids and any error text come back through ref.
            bool cree = hd2.CreerMessageAvecImage("Exemple", "exemple", ref idMessage, ref idSource, ref idObjet, 200, 50, 0, 0, ref erreur);
            Console.WriteLine($"Message créé : {cree} (message {idMessage}, source {idSource}, objet {idObjet}) {erreur}");
            hd2.RefreshIHM();

            List<string> noms = new List<string>();
            List<int> ids = new List<int>();
            hd2.ObtenirListeMessages(ref noms, ref ids);
            // noms and ids are read as parallel lists sharing the index i.
            for (int i = 0; i < noms.Count; i++)
                Console.WriteLine($"  message {ids[i]} : {noms[i]}");

            // Impression
            AfficherTempsReel(hd2, "avant le démarrage");
            int idTravail = 0;
            Console.WriteLine($"Démarrage de l'impression : {hd2.DemarrerImpression("Exemple", ref idTravail)} (travail {idTravail})");
            AfficherTempsReel(hd2, "après le démarrage");

            bool enImpression = false;
            string messageActuel = "", reseau = "", encodeur = "";
            int compteur = 0, nombreTetes = 0;
            hd2.ObtenirEtatMachine(ref enImpression, ref messageActuel, ref compteur, ref reseau, ref encodeur, ref nombreTetes);
            Console.WriteLine($"Machine : impression {enImpression}, message '{messageActuel}', réseau {reseau}, encodeur {encodeur}, {nombreTetes} tête(s)");
            string statut = "", typeEncre = "", capacite = "", volume = "";
            double temperature = 0;
            hd2.ObtenirInfoTete(0, ref statut, ref typeEncre, ref capacite, ref volume, ref temperature);
            Console.WriteLine($"Tête 0 : {statut}, encre {typeEncre}, capacité {capacite}, volume utilisé {volume}, {temperature} °C");

            // Horloge
            DateTime heure = DateTime.MinValue;
            hd2.ObtenirHeureSysteme(ref heure);
            Console.WriteLine($"Heure de l'imprimante : {heure:yyyy-MM-dd HH:mm:ss}");
            // The clock is set one hour after the value just read, and the second reading shows
            // whether the change took.
            Console.WriteLine($"Réglage de l'heure à {heure.AddHours(1):yyyy-MM-dd HH:mm:ss} : {hd2.DefinirHeureSysteme(heure.AddHours(1))}");
            hd2.ObtenirHeureSysteme(ref heure);
            Console.WriteLine($"Heure de l'imprimante : {heure:yyyy-MM-dd HH:mm:ss}");

            Console.WriteLine($"Arrêt de l'impression : {hd2.ArreterImpression()}");
            AfficherTempsReel(hd2, "après l'arrêt");
            hd2.Deconnecter();
            return 0;
        }

        private static void AfficherTempsReel(HD2 hd2, string moment)
        {
            string etat = "", nomMessage = "";
            int sorties = 0, encre = 0;
            hd2.ObtenirInfoTempsReel(ref etat, ref nomMessage, ref sorties, ref encre);
            Console.WriteLine($"État {moment} : {etat}, message '{nomMessage}', sorties {sorties}, encre utilisée {encre}");
        }

        /// <summary>
        /// BMP 1 bit (palette 0 = blanc, 1 = noir) portant un cadre noir.
        /// </summary>
        private static byte[] CreerBmpMonochrome(int largeur, int hauteur)
        {
            // BMP rows are padded to a multiple of 4 bytes; at 1 bit per pixel, a width of 200
            // gives 231 / 32 = 7 words, so 28 bytes per row.
            int ligne = (largeur + 31) / 32 * 4;
            using MemoryStream flux = new MemoryStream();
            using BinaryWriter ecrivain = new BinaryWriter(flux);
            // 0x4D42 written little-endian gives "BM"; the 62-byte offset is the 14-byte file
            // header, the 40-byte info header and the 8-byte palette.
            ecrivain.Write((ushort)0x4D42);
            ecrivain.Write(62 + ligne * hauteur);
            ecrivain.Write(0);
            ecrivain.Write(62);
            ecrivain.Write(40);
            ecrivain.Write(largeur);
            ecrivain.Write(hauteur);
            // One plane at 1 bit per pixel, then no compression, the pixel data size, zero
            // resolution and a palette of 2 colours.
            ecrivain.Write((short)1);
            ecrivain.Write((short)1);
            ecrivain.Write(0);
            ecrivain.Write(ligne * hauteur);
            ecrivain.Write(0);
            ecrivain.Write(0);
            ecrivain.Write(2);
            ecrivain.Write(0);
            // Two BGRA palette entries: index 0 white, index 1 black.
            ecrivain.Write(new byte[] { 255, 255, 255, 0, 0, 0, 0, 0 });
            for (int y = 0; y < hauteur; y++)
            {
                byte[] octets = new byte[ligne];
                for (int x = 0; x < largeur; x++)
                {
                    // Pixels within 2 of any edge take palette index 1, drawing a black frame; bit
                    // 7 is the leftmost pixel of a byte, so x = 9 sets bit 6 of byte 1.
                    if (x < 2 || y < 2 || x >= largeur - 2 || y >= hauteur - 2)
                        octets[x / 8] |= (byte)(1 << (7 - x % 8));
                }
                ecrivain.Write(octets);
            }
            return flux.ToArray();
        }
    }
}
