/*
 * Runs the CommHD2.HD2 client against the simulated HD2 printer from HD2Stub over loopback, with
 * xUnit creating a new instance, and so a new stub, connection and temporary folder, for each
 * test. The constructor starts the stub, reads its ports, connects the client and makes the
 * folder; Dispose undoes these in reverse order. Each test calls client methods that report
 * through a bool result and ref arguments, then checks those values and also the stub's own state
 * (stored images, pending dynamic images, UI refresh count). Private helpers build small 1-bit
 * BMPs in memory, write them into the temporary folder and poll a condition with a time limit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CommHD2;
using HD2Stub;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CommHD2.HD2 contre l'imprimante HD2 simulée, démarrée sur des ports libres de 127.0.0.1.
    /// </summary>
    public class HD2Tests : IDisposable
    {
        /// <summary>
        /// Simulated printer owned by this test instance; its counters and stored images start
        /// empty for every test, so ids start at 1.
        /// </summary>
        private readonly ImprimanteHD2 _imprimante;
        /// <summary>
        /// Client under test, already connected by the constructor.
        /// </summary>
        private readonly HD2 _hd2;
        /// <summary>
        /// Temporary folder for BMP files the tests write; removed with its contents in Dispose.
        /// </summary>
        private readonly string _dossier;

        /// <summary>
        /// The stub is started before its ports are read, since it listens on free ports chosen at
        /// start; the HTTP port goes on a property while the TCP port is passed to Connecter.
        /// </summary>
        public HD2Tests()
        {
            _imprimante = new ImprimanteHD2();
            _imprimante.Demarrer();
            _hd2 = new HD2();
            _hd2.PortHttp = _imprimante.PortHttp;
            Assert.True(_hd2.Connecter("127.0.0.1", _imprimante.PortTcp));
            _dossier = Directory.CreateTempSubdirectory("hd2tests").FullName;
        }

        /// <summary>
        /// The client is disposed before the stub it talks to, then the temporary folder is deleted
        /// recursively.
        /// </summary>
        public void Dispose()
        {
            _hd2.Dispose();
            _imprimante.Dispose();
            Directory.Delete(_dossier, true);
        }

        [Fact]
        public void TesterConnexion_ImprimanteRepond()
        {
            Assert.True(_hd2.EstConnecte);
            Assert.True(_hd2.TesterConnexion());
        }

        [Fact]
        public void ObtenirParametresSysteme_LitNomAdresseVersionEtSerie()
        {
            string nom = "", adresse = "", version = "", serie = "";
            Assert.True(_hd2.ObtenirParametresSysteme(ref nom, ref adresse, ref version, ref serie));
            Assert.Equal(_imprimante.NomAppareil, nom);
            Assert.Equal("127.0.0.1", adresse);
            Assert.Equal(_imprimante.Version, version);
            Assert.Equal(_imprimante.NumeroSerie, serie);
        }

        [Fact]
        public void EnvoiImageBMP_CreerMessageAvecImage_PuisSupprImageBMP()
        {
            // Plus de 10 caractères : l'envoi, la source du message et la suppression coupent le nom
            // de la même façon.
            const string NomImage = "logo_etiquette";
            // "logo_etiquette" has 14 characters; only its first 10, "logo_etiqu", make up the
            // stored file name.
            const string Fichier = "/data/image/logo_etiqu.bmp";
            byte[] image = CreerBmp(64, 16);
            Assert.True(_hd2.EnvoiImageBMP("127.0.0.1", NomImage, ref image));
            Assert.True(_imprimante.ContientImage(Fichier));

            int idMessage = 0, idSource = 0, idObjet = 0;
            string erreur = null;
            // With a fresh stub, the first source, object and message each get id 1; erreur starts
            // null and must come back as an empty string on success.
            Assert.True(_hd2.CreerMessageAvecImage("Etiquette", NomImage, ref idMessage, ref idSource, ref idObjet, 64, 16, 10, 5, ref erreur));
            Assert.Equal("", erreur);
            Assert.Equal(1, idSource);
            Assert.Equal(1, idObjet);
            Assert.Equal(1, idMessage);
            // The stub counts UI refresh requests; one call gives 1.
            Assert.True(_hd2.RefreshIHM());
            Assert.Equal(1, _imprimante.RafraichissementsIHM);
            // La source désigne bien le fichier déposé.
            Assert.True(_hd2.DemarrerImpression("Etiquette"));

            Assert.True(_hd2.SupprImageBMP("127.0.0.1", NomImage));
            Assert.False(_imprimante.ContientImage(Fichier));
        }

        [Fact]
        public void DemarrerPuisArreterImpression_EtatTempsReelSuit()
        {
            CreerMessage("Etiquette", "logo");
            string etat = "", nom = "";
            int sorties = -1, encre = -1;
            Assert.True(_hd2.ObtenirInfoTempsReel(ref etat, ref nom, ref sorties, ref encre));
            // Creating a message does not start printing, so the state is still "stopped".
            Assert.Equal("stopped", etat);

            int idTravail = 0;
            Assert.True(_hd2.DemarrerImpression("Etiquette", ref idTravail));
            // The first print job on a fresh stub gets id 1, and no output has been counted yet.
            Assert.Equal(1, idTravail);
            Assert.True(_hd2.ObtenirInfoTempsReel(ref etat, ref nom, ref sorties, ref encre));
            Assert.Equal("started", etat);
            Assert.Equal("Etiquette", nom);
            Assert.Equal(0, sorties);

            Assert.True(_hd2.ArreterImpression());
            Assert.True(_hd2.ObtenirInfoTempsReel(ref etat, ref nom, ref sorties, ref encre));
            Assert.Equal("stopped", etat);
        }

        [Fact]
        public void ObtenirEtatMachineEtInfoTete_LisentStatutEtTetes()
        {
            CreerMessage("Etiquette", "logo");
            Assert.True(_hd2.DemarrerImpression("Etiquette"));

            bool enImpression = false;
            string message = "", reseau = "", encodeur = "";
            int compteur = -1, nombreTetes = 0;
            Assert.True(_hd2.ObtenirEtatMachine(ref enImpression, ref message, ref compteur, ref reseau, ref encodeur, ref nombreTetes));
            Assert.True(enImpression);
            Assert.Equal("Etiquette", message);
            Assert.Equal(0, compteur);
            Assert.Equal("connected", reseau);
            Assert.Equal("ok", encodeur);
            // The stub reports two heads; they are numbered 0 and 1, which is why index 2 below is
            // not found.
            Assert.Equal(2, nombreTetes);

            string statut = "", typeEncre = "", capacite = "", volume = "";
            double temperature = 0;
            Assert.True(_hd2.ObtenirInfoTete(1, ref statut, ref typeEncre, ref capacite, ref volume, ref temperature));
            Assert.Equal("ok", statut);
            Assert.Equal("500", capacite);
            Assert.Equal("0", volume);
            Assert.Equal(36.0, temperature);

            // Une tête hors de la liste n'est pas trouvée.
            Assert.False(_hd2.ObtenirInfoTete(2, ref statut, ref typeEncre, ref capacite, ref volume, ref temperature));
            // On a missing head the call returns false and writes "non trouvé" into the status.
            Assert.Equal("non trouvé", statut);
        }

        [Fact]
        public void ObtenirListeMessages_DecoupeParDecalage_PuisSupprimerMessage()
        {
            CreerMessage("Premier", "logo");
            CreerMessage("Deuxieme", "logo");
            CreerMessage("Troisieme", "logo");

            List<string> noms = null;
            List<int> ids = null;
            // With both extra arguments 1, only the second of the three messages comes back, with
            // its id 2.
            Assert.True(_hd2.ObtenirListeMessages(ref noms, ref ids, 1, 1));
            Assert.Equal(new[] { "Deuxieme" }, noms);
            Assert.Equal(new[] { 2 }, ids);

            Assert.True(_hd2.SupprimerMessage(2));
            // Ids are not renumbered after a deletion: 1 and 3 remain.
            Assert.True(_hd2.ObtenirListeMessages(ref noms, ref ids));
            Assert.Equal(new[] { "Premier", "Troisieme" }, noms);
            Assert.Equal(new[] { 1, 3 }, ids);

            // Un message déjà supprimé est inconnu.
            Assert.False(_hd2.SupprimerMessage(2));
        }

        [Fact]
        public void DefinirHeureSysteme_PuisObtenirHeureSysteme()
        {
            DateTime reglee = new DateTime(2030, 5, 6, 7, 8, 9);
            Assert.True(_hd2.DefinirHeureSysteme(reglee));

            DateTime lue = DateTime.MinValue;
            Assert.True(_hd2.ObtenirHeureSysteme(ref lue));
            // The stub clock keeps running after being set, so up to two seconds of drift is
            // accepted.
            Assert.InRange(lue, reglee, reglee.AddSeconds(2));
        }

        [Fact]
        public void EnvoyerImageDynamique_ImprimeeAuCompteurEtALEncre()
        {
            CreerMessage("Serie", "fond");
            Assert.True(_hd2.DemarrerImpression("Serie"));
            string fichier = EcrireFichier("dyn.bmp", CreerBmp(32, 8));

            Assert.True(_hd2.EnvoyerImageDynamique("image", fichier));
            string etat = "", nom = "";
            int sorties = 0, encre = 0;
            // The dynamic image is printed asynchronously, so the test polls until one output is
            // counted instead of checking right after sending.
            Attendre(() => _hd2.ObtenirInfoTempsReel(ref etat, ref nom, ref sorties, ref encre) && sorties == 1);
            Assert.Equal(_imprimante.ConsommationParImpression, encre);

            string statut = "", typeEncre = "", capacite = "", volume = "";
            double temperature = 0;
            Assert.True(_hd2.ObtenirInfoTete(0, ref statut, ref typeEncre, ref capacite, ref volume, ref temperature));
            // Ink used on head 0 matches the ink total from the real-time info, reported as a
            // string.
            Assert.Equal(encre.ToString(), volume);

            // Une source que l'imprimante ne connaît pas est refusée.
            Assert.False(_hd2.EnvoyerImageDynamique("inconnue", fichier));
        }

        [Fact]
        public void EffacerCache_VideLaFile_EtNettoyerBuses_VerifieLesTetes()
        {
            CreerMessage("Serie", "fond");
            string fichier = EcrireFichier("dyn.bmp", CreerBmp(32, 8));
            // Printing is not started here, so both sends, even the text one given a BMP file,
            // stay queued on source "image": 2 pending.
            Assert.True(_hd2.EnvoyerTexteDynamique("image", fichier));
            Assert.True(_hd2.EnvoyerImageDynamique("image", fichier));
            Assert.Equal(2, _imprimante.ImagesEnAttente("image"));

            Assert.True(_hd2.EffacerCache());
            Assert.Equal(0, _imprimante.ImagesEnAttente("image"));

            Assert.True(_hd2.NettoyerBuses(new[] { 0, 1 }));
            // Heads 0 and 1 exist; head 3 does not, so the whole request fails.
            Assert.False(_hd2.NettoyerBuses(new[] { 0, 3 }));
        }

        [Fact]
        public void ConvertirBmpEnMonochrome_SeuilEtSensDesLignes()
        {
            // 24 bits, 3 x 2, lignes stockées du bas vers le haut. Bas : noir, gris 127, gris 128.
            // Haut : blanc, blanc, noir.
            byte[] source = new byte[54 + 2 * 12];
            // Header fields: "BM", total size at 2, pixel offset 54 at 10, 40-byte info header,
            // width 3, height 2 (positive, so bottom-up), 1 plane, 24 bits per pixel.
            source[0] = 0x42; source[1] = 0x4D;
            BitConverter.GetBytes(source.Length).CopyTo(source, 2);
            BitConverter.GetBytes(54).CopyTo(source, 10);
            BitConverter.GetBytes(40).CopyTo(source, 14);
            BitConverter.GetBytes(3).CopyTo(source, 18);
            BitConverter.GetBytes(2).CopyTo(source, 22);
            BitConverter.GetBytes((short)1).CopyTo(source, 26);
            BitConverter.GetBytes((short)24).CopyTo(source, 28);
            // Each 24-bit row is 3 pixels × 3 bytes = 9 bytes, padded to 12, hence 54 + 2 × 12.
            byte[] bas = { 0, 0, 0, 127, 127, 127, 128, 128, 128 };
            byte[] haut = { 255, 255, 255, 255, 255, 255, 0, 0, 0 };
            bas.CopyTo(source, 54);
            haut.CopyTo(source, 54 + 12);
            string cheminSource = EcrireFichier("couleur.bmp", source);
            string cheminMono = Path.Combine(_dossier, "mono.bmp");

            Assert.True(_hd2.ConvertirBmpEnMonochrome(cheminSource, cheminMono));
            byte[] mono = File.ReadAllBytes(cheminMono);
            // Output is 62 bytes of headers (54 plus a two-entry palette) and 2 rows of 4 bytes,
            // since 3 bits round up to one 32-bit word.
            Assert.Equal(62 + 2 * 4, mono.Length);
            // The size field at offset 2 matches the actual length, bits per pixel at 28 is 1 and
            // height at 22 stays 2 and positive.
            Assert.Equal(mono.Length, BitConverter.ToInt32(mono, 2));
            Assert.Equal(1, BitConverter.ToInt16(mono, 28));
            Assert.Equal(2, BitConverter.ToInt32(mono, 22));
            // Le bit 1 est noir ; la ligne du bas reste la première stockée.
            Assert.Equal(0xC0, mono[62]);
            // Bottom row: black and gray 127 become 1, gray 128 becomes 0, giving bits 110 = 0xC0
            // at 62; top row white, white, black gives 001 = 0x20 at 66, one 4-byte row later.
            Assert.Equal(0x20, mono[66]);

            // Un fichier qui n'est pas un BMP n'est pas converti.
            Assert.False(_hd2.ConvertirBmpEnMonochrome(EcrireFichier("texte.bmp", new byte[100]), cheminMono));
        }

        [Fact]
        public void DemarrerImpression_MessageInconnu_RetourneFaux()
        {
            // Starts at 5 so the test proves the failed call writes 0 back.
            int idTravail = 5;
            // Message inconnu
            Assert.False(_hd2.DemarrerImpression("Absent", ref idTravail));
            Assert.Equal(0, idTravail);
        }

        [Fact]
        public void PasDeReponse_EchecApresDelaiReponse()
        {
            // Un pair qui accepte la connexion mais ne répond jamais.
            TcpListener muet = new TcpListener(IPAddress.Loopback, 0);
            muet.Start();
            try
            {
                using HD2 hd2 = new HD2();
                // Response timeout in milliseconds; the connection itself succeeds because the
                // listener's backlog completes the handshake without Accept.
                hd2.DelaiReponse = 200;
                Assert.True(hd2.Connecter("127.0.0.1", ((IPEndPoint)muet.LocalEndpoint).Port));
                Stopwatch chrono = Stopwatch.StartNew();
                string etat = "", nom = "";
                int sorties = 0, encre = 0;
                Assert.False(hd2.ObtenirInfoTempsReel(ref etat, ref nom, ref sorties, ref encre));
                Assert.Equal("error", etat);
                // The call fails no sooner than the 200 ms timeout; 2000 ms leaves slack for a
                // slow machine.
                Assert.InRange(chrono.ElapsedMilliseconds, 200, 2000);
            }
            finally
            {
                muet.Stop();
            }
        }

        [Fact]
        public void NonConnecte_RetourneFaux()
        {
            using HD2 hd2 = new HD2();
            Assert.False(hd2.EstConnecte);
            bool enImpression = true;
            string message = "", reseau = "", encodeur = "";
            int compteur = 0, nombreTetes = 0;
            Assert.False(hd2.ObtenirEtatMachine(ref enImpression, ref message, ref compteur, ref reseau, ref encodeur, ref nombreTetes));
            // A never-connected client fails at once and marks the network as "erreur".
            Assert.Equal("erreur", reseau);

            // Après déconnexion, même chose.
            _hd2.Deconnecter();
            Assert.False(_hd2.TesterConnexion());
        }

        [Fact]
        public void BmpMalforme_RefuseParLeClientEtParLImprimante()
        {
            // Le client vérifie l'en-tête avant l'envoi d'une image dynamique.
            CreerMessage("Serie", "fond");
            // 80 zero bytes lack a BMP header and the second path does not exist; both are refused
            // before anything reaches the queue.
            Assert.False(_hd2.EnvoyerImageDynamique("image", EcrireFichier("faux.bmp", new byte[80])));
            Assert.False(_hd2.EnvoyerImageDynamique("image", Path.Combine(_dossier, "absent.bmp")));
            Assert.Equal(0, _imprimante.ImagesEnAttente("image"));

            // L'image tronquée est refusée par l'imprimante.
            byte[] tronquee = CreerBmp(32, 8).Take(70).ToArray();
            Assert.False(_hd2.EnvoiImageBMP("127.0.0.1", "tronquee", ref tronquee));
            // "tronquee" has fewer than 10 characters, so the stored name is not cut.
            Assert.False(_imprimante.ContientImage("/data/image/tronquee.bmp"));
        }

        private void EnvoyerImage(string nomImage)
        {
            byte[] image = CreerBmp(64, 16);
            Assert.True(_hd2.EnvoiImageBMP("127.0.0.1", nomImage, ref image));
        }

        /// <summary>
        /// Uploads a 64 × 16 image then creates the message with the short overload, which returns
        /// no ids.
        /// </summary>
        private void CreerMessage(string nomMessage, string nomImage)
        {
            EnvoyerImage(nomImage);
            Assert.True(_hd2.CreerMessageAvecImage(nomMessage, nomImage, 64, 16));
        }

        private string EcrireFichier(string nom, byte[] contenu)
        {
            string chemin = Path.Combine(_dossier, nom);
            File.WriteAllBytes(chemin, contenu);
            return chemin;
        }

        /// <summary>
        /// Polls every 20 ms and fails the test once 5 seconds have passed without the condition
        /// holding.
        /// </summary>
        private static void Attendre(Func<bool> condition)
        {
            Stopwatch chrono = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(chrono.ElapsedMilliseconds < 5000, "Délai dépassé");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// BMP 1 bit (palette blanc, noir), première colonne noire.
        /// </summary>
        private static byte[] CreerBmp(int largeur, int hauteur)
        {
            // Rows are padded to whole 32-bit words: 64 pixels give 8 bytes, 32 pixels give 4.
            int ligne = (largeur + 31) / 32 * 4;
            // 62 = 14-byte file header + 40-byte info header + two 4-byte palette entries.
            byte[] bmp = new byte[62 + ligne * hauteur];
            bmp[0] = 0x42; bmp[1] = 0x4D;
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(62).CopyTo(bmp, 10);
            BitConverter.GetBytes(40).CopyTo(bmp, 14);
            BitConverter.GetBytes(largeur).CopyTo(bmp, 18);
            BitConverter.GetBytes(hauteur).CopyTo(bmp, 22);
            BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
            BitConverter.GetBytes((short)1).CopyTo(bmp, 28);
            // Colors used = 2, at offset 46 of the info header.
            BitConverter.GetBytes(2).CopyTo(bmp, 46);
            // Palette entry 0 (bytes 54–56, blue, green, red) is white; entry 1 at 58 stays zero,
            // so it is black.
            bmp[54] = bmp[55] = bmp[56] = 255;
            for (int y = 0; y < hauteur; y++)
                bmp[62 + y * ligne] = 0x80;
            return bmp;
        }
    }
}
