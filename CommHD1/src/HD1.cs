using System;
using System.Net.Sockets;
using Microsoft.VisualBasic;

namespace CommHD1
{
    /// <summary>
    /// Client de communication avec l'imprimante jet d'encre HD1 (trames binaires via TCP).
    /// Le TcpClient appartient à l'appelant et passe par référence: Init_HD1 et Deconnecter le
    /// remplacent. Une seule transaction (trame envoyée, réponse lue) à la fois par instance.
    /// <para>Trame émise: SC + CRC(2o, LE) + ID(4o) + commande + groupe + longueur(2o, LE) + données + EC.
    /// Réponse: SC + CRC + ID + type (01 = ACK) + groupe + longueur(2o, LE, des octets 13 à l'avant-dernier)
    /// + écho commande/groupe + données (sur NACK: le code d'erreur) + EC.</para>
    /// <para>Image: le fichier BMP 1 bit complet part en blocs de BinImage.TailleBloc octets, groupe
    /// 0x04, commande 0x01, données = position(4o, LE) + taille totale(4o, LE) + bloc; chaque bloc
    /// est acquitté. Le contrôle 0x02 (retard + message ZALRETOR) suit le dernier bloc.</para>
    /// <para>Codes retournés: 1 ACK; -1 connexion impossible, client non connecté ou trame non
    /// construite (ID à 0); -2 erreur d'envoi ou de réception; -3 connexion fermée par l'imprimante;
    /// -4 pas de réponse ou réponse incohérente (SC/EC, longueur, CRC, ID, écho); -1001..-1019 et
    /// -9999 NACK (GestionErreur); -400 StartPrint alors que l'impression est déjà en cours.</para>
    /// </summary>
    public class HD1
    {
        #region Table des commandes

        // Groupes (octet 10 des trames)
        internal const byte GroupeCommande = 0x02;
        internal const byte GroupeControle = 0x03;
        internal const byte GroupeImage = 0x04;
        internal const byte GroupeSysteme = 0x05;

        // Groupe 0x02 (BinCommandes)
        internal const byte CmdIdentification = 0x01;
        internal const byte CmdInfosImpression = 0x02;
        internal const byte CmdInfosEncre = 0x04;
        // Groupe 0x03 (BinControl): message ZALRETOR avec son retard, départ, arrêt
        internal const byte CtlMessage = 0x02;
        internal const byte CtlStart = 0x05;
        internal const byte CtlStop = 0x06;
        // Groupe 0x04 (BinImage)
        internal const byte CmdBlocImage = 0x01;
        // Groupe 0x05 (BinSystem)
        internal const byte SysReboot = 0x01;

        // Type de réponse (octet 9)
        internal const byte Ack = 0x01;
        internal const byte Nack = 0x02;

        // Codes de NACK (octet 15), traduits en -1000 - code par GestionErreur
        internal const byte NackCartoucheVide = 1;
        internal const byte NackAucuneImage = 2;
        internal const byte NackDejaEnImpression = 3;
        internal const byte NackCRC = 4;
        internal const byte NackID = 5;
        internal const byte NackCommande = 6;
        internal const byte NackTrame = 7;
        internal const byte NackImage = 8;

        /// <summary>Retour de StartPrint quand l'impression est déjà en cours.</summary>
        public const int DejaEnImpression = -400;

        #endregion

        private int _port;
        private readonly object _verrou;

        public HD1()
        {
            _port = 9100;  // Port par défaut (celui des réglages de connexion de l'application)
            _verrou = new object();
        }

        /// <summary>
        /// Port TCP de l'imprimante, utilisé par Init_HD1.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        #region Connexion

        /// <summary>
        /// Ferme le client passé, en ouvre un nouveau vers adresseIP:Port et identifie l'imprimante
        /// (commande 0x01, envoyée à l'ID 0). En cas d'échec le client est refermé.
        /// </summary>
        /// <param name="idHD1">ID lu dans la réponse</param>
        /// <param name="messageErreur">Cause de l'échec, vide sinon</param>
        public int Init_HD1(ref TcpClient client, string adresseIP, ref uint idHD1, ref string messageErreur)
        {
            lock (_verrou)
            {
                messageErreur = "";
                client?.Close();
                client = new TcpClient();
                try
                {
                    client.Connect(adresseIP, _port);
                }
                catch (Exception ex)
                {
                    messageErreur = ex.Message;
                    client.Close();
                    return -1;
                }

                string ChaineRx = null;
                int Res = Transaction(ref client, BinCommandes.Message(CmdIdentification, 0), ref ChaineRx);
                // L'ID 0 ne sert qu'à l'identification: aucune autre trame ne peut le porter
                if (Res == 1 && BinDecode.GetSystemSN(ChaineRx) == 0)
                    Res = -4;
                if (Res != 1)
                {
                    messageErreur = "Erreur HD1 (Code " + Res + ")";
                    client.Close();
                    return Res;
                }

                idHD1 = BinDecode.GetSystemSN(ChaineRx);
                return 1;
            }
        }

        /// <summary>
        /// Numéro de série de l'imprimante: l'ID aux octets inversés, en décimal.
        /// </summary>
        public int NumSerie_HD1(uint idHD1, ref string numSerie)
        {
            if (idHD1 == 0)
                return -1;
            numSerie = BinDecode.GetSN(idHD1);
            return 1;
        }

        /// <summary>
        /// Ferme le client et le remplace par un client neuf.
        /// </summary>
        public void Deconnecter(ref TcpClient client)
        {
            lock (_verrou)
            {
                client?.Close();
                client = new TcpClient();
            }
        }

        #endregion

        #region Informations

        /// <summary>
        /// Compteur de produits et statut d'impression (0 arrêtée, 1 en cours), commande 0x02.
        /// </summary>
        public int InfosImpression_HD1(ref TcpClient client, uint idHD1, ref uint compteurProduit, ref short statutImpression)
        {
            lock (_verrou)
            {
                string ChaineRx = null;
                int Res = Transaction(ref client, BinCommandes.Message(CmdInfosImpression, idHD1), ref ChaineRx);
                if (Res != 1)
                    return Res;
                // Compteur (4o) et statut (2o) à partir de l'octet 15
                if (Strings.Len(ChaineRx) < 22)
                    return -4;
                compteurProduit = BinDecode.CompteurProduit(ChaineRx);
                statutImpression = (short)BinDecode.StatusImpression(ChaineRx);
                return 1;
            }
        }

        /// <summary>
        /// Cartouche, commande 0x04: parties (brut) puis pas maximum et pas restants (/100).
        /// </summary>
        public int InfosEncre(ref TcpClient client, uint idHD1, ref uint partsV, ref double pasMax, ref double pasRestants)
        {
            lock (_verrou)
            {
                string ChaineRx = null;
                int Res = Transaction(ref client, BinCommandes.Message(CmdInfosEncre, idHD1), ref ChaineRx);
                if (Res != 1)
                    return Res;
                // Quatre valeurs de 4o à partir de l'octet 15
                if (Strings.Len(ChaineRx) < 32)
                    return -4;
                partsV = (uint)BinDecode.Encre(1, ChaineRx);
                pasMax = BinDecode.Encre(3, ChaineRx);
                pasRestants = BinDecode.Encre(4, ChaineRx);
                return 1;
            }
        }

        #endregion

        #region Impression

        /// <summary>
        /// Envoie le fichier BMP 1 bit par blocs (BinImage), puis le message ZALRETOR avec son
        /// retard (contrôle 0x02). Le tableau est envoyé tel quel et n'est pas modifié.
        /// </summary>
        public int EnvoiMessageImage(ref TcpClient client, uint idHD1, ref byte[] imageBMP, short retard)
        {
            lock (_verrou)
            {
                if (imageBMP == null || imageBMP.Length == 0)
                    return -1;

                string ChaineRx = null;
                int Res;
                for (int Position = 0; Position < imageBMP.Length; Position += BinImage.TailleBloc)
                {
                    Res = Transaction(ref client, BinImage.Message(idHD1, imageBMP, Position), ref ChaineRx);
                    if (Res != 1)
                        return Res;
                }

                return Transaction(ref client, BinControl.Message(CtlMessage, idHD1, (ushort)retard), ref ChaineRx);
            }
        }

        /// <summary>
        /// Démarre l'impression du message ZALRETOR (contrôle 0x05). Retourne -400 si elle est
        /// déjà en cours, -1001 si la cartouche est vide.
        /// </summary>
        public int StartPrint(ref TcpClient client, uint idHD1)
        {
            lock (_verrou)
            {
                string ChaineRx = null;
                int Res = Transaction(ref client, BinControl.Message(CtlStart, idHD1), ref ChaineRx);
                if (Res == -1000 - NackDejaEnImpression)
                    return DejaEnImpression;
                return Res;
            }
        }

        /// <summary>
        /// Arrête l'impression (contrôle 0x06).
        /// </summary>
        public int StopPrint(ref TcpClient client, uint idHD1)
        {
            lock (_verrou)
            {
                string ChaineRx = null;
                return Transaction(ref client, BinControl.Message(CtlStop, idHD1), ref ChaineRx);
            }
        }

        /// <summary>
        /// Redémarre l'imprimante (système 0x01). Après l'ACK, elle ferme la connexion.
        /// </summary>
        public int RebootHD1(ref TcpClient client, uint idHD1)
        {
            lock (_verrou)
            {
                string ChaineRx = null;
                return Transaction(ref client, BinSystem.Message(SysReboot, idHD1), ref ChaineRx);
            }
        }

        #endregion

        /// <summary>
        /// Envoie une trame et contrôle la réponse avant VerifTrameRx, qui ne rejette ni un CRC faux
        /// ni un écho différent et lève une exception sur une réponse courte.
        /// </summary>
        private int Transaction(ref TcpClient client, string ChaineTx, ref string ChaineRx)
        {
            if (ChaineTx == null || client == null || !client.Connected)
                return -1;

            ChaineRx = null;
            if (BinTCPIP.CommTCPHD1(ref client, ChaineTx, ref ChaineRx) != 1)
                return -2;

            if (ChaineRx == null)
            {
                // Rien reçu: connexion fermée par l'imprimante, ou pas de réponse dans le délai
                try
                {
                    if (client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0)
                        return -3;
                }
                catch (Exception)
                {
                    return -3;
                }
                return -4;
            }

            int Longueur = Strings.Len(ChaineRx);
            // SC + CRC + ID + type + groupe + longueur + écho + EC = 16 octets au moins
            if (Longueur < 16 || Strings.Left(ChaineRx, 2) != "SC" || Strings.Right(ChaineRx, 2) != "EC")
                return -4;
            if (Strings.AscW(Strings.Mid(ChaineRx, 11, 1)) + (Strings.AscW(Strings.Mid(ChaineRx, 12, 1)) << 8) != Longueur - 14)
                return -4;

            string s = Strings.Mid(ChaineRx, 5, Longueur - 6);
            BinCRC.BinCRC16(ref s);
            if (Strings.Mid(ChaineRx, 3, 2) != Strings.Left(s, 2))
                return -4;
            // L'identification part avec l'ID 0 et reçoit l'ID de l'imprimante
            if (Strings.Mid(ChaineTx, 5, 4) != "\0\0\0\0" && Strings.Mid(ChaineRx, 5, 4) != Strings.Mid(ChaineTx, 5, 4))
                return -4;
            if (Strings.Mid(ChaineRx, 13, 2) != Strings.Mid(ChaineTx, 9, 2))
                return -4;

            return BinVerifTrame.VerifTrameRx(ref ChaineRx, ChaineTx);
        }
    }
}
