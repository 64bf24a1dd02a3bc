// Stand-in de l'imprimante jet d'encre HD1 (l'appareil que CommHD1.HD1 joint en TCP).
// Serveur TCP local: lit des trames entières, contrôle CRC et ID, garde l'état de l'imprimante et
// répond à chaque trame par un ACK ou un NACK construit comme BinVerifTrame et BinDecode le lisent.
// La table des commandes, des codes de NACK et le CRC sont ceux de CommHD1 (InternalsVisibleTo).
using System.Net;
using System.Net.Sockets;
using System.Text;
using CommHD1;

namespace HD1Stub
{
    /// <summary>
    /// Imprimante HD1 simulée, démarrée dans le processus (tests) ou par Program (exemple).
    /// </summary>
    public class SimulateurHD1 : IDisposable
    {
        private const string BlocMessage = "\u000B\0ZALRETOR\0";
        private const string Nom = "HD1";

        private readonly object _etat = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly string _idTrame;
        private TcpListener _ecoute;
        private Timer _minuterie;
        private bool _arrete;
        private List<byte> _imageEnCours;
        private uint _tailleImage;

        /// <param name="numSerie">Numéro de série; l'ID des trames en est la forme little-endian</param>
        /// <param name="port">Port d'écoute sur 127.0.0.1, 0 pour un port libre</param>
        /// <param name="intervalleProduitMs">Passage d'un produit toutes les n ms pendant l'impression, 0 pour aucun</param>
        public SimulateurHD1(uint numSerie, int port = 0, int intervalleProduitMs = 0)
        {
            NumSerie = numSerie;
            Port = port;
            _idTrame = Le32(numSerie);
            if (intervalleProduitMs > 0)
                _minuterie = new Timer(_ => PassageProduit(), null, intervalleProduitMs, intervalleProduitMs);
        }

        public uint NumSerie { get; }
        public int Port { get; private set; }
        public uint CompteurProduit { get; set; }
        public bool EnImpression { get; set; }
        public uint PartsV { get; set; } = 1;
        public double PasMax { get; set; } = 5000;
        public double PasRestants { get; set; } = 5000;
        public ushort Retard { get; private set; }
        /// <summary>Dernier fichier BMP reçu en entier et valide, null sinon.</summary>
        public byte[] Image { get; private set; }
        public int DureeRedemarrageMs { get; set; } = 2000;
        public int TramesRecues { get; private set; }
        /// <summary>Modifie chaque réponse avant l'envoi (défauts de ligne simulés).</summary>
        public Func<byte[], byte[]> Alteration { get; set; }

        public void Demarrer()
        {
            _ecoute = new TcpListener(IPAddress.Loopback, Port);
            _ecoute.Start();
            Port = ((IPEndPoint)_ecoute.LocalEndpoint).Port;
            _ = AccepterAsync(_ecoute);
        }

        public void Arreter()
        {
            _arrete = true;
            _minuterie?.Dispose();
            _ecoute?.Stop();
            FermerClients();
        }

        public void Dispose() => Arreter();

        /// <summary>
        /// Un produit passe devant la tête: le compteur monte et l'encre baisse; l'impression
        /// s'arrête quand la cartouche est vide.
        /// </summary>
        public void PassageProduit()
        {
            lock (_etat)
            {
                if (!EnImpression)
                    return;
                CompteurProduit++;
                // Un pas d'encre par produit
                PasRestants = Math.Max(0, PasRestants - 1);
                if (PasRestants == 0)
                    EnImpression = false;
            }
        }

        private async Task AccepterAsync(TcpListener ecoute)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await ecoute.AcceptTcpClientAsync();
                    lock (_clients)
                        _clients.Add(client);
                    _ = ServirAsync(client);
                }
            }
            catch (Exception)
            {
                // Écoute arrêtée
            }
        }

        private async Task ServirAsync(TcpClient client)
        {
            List<byte> tampon = new List<byte>();
            byte[] lu = new byte[8192];
            byte[] ip = ((IPEndPoint)client.Client.LocalEndPoint).Address.MapToIPv4().GetAddressBytes();
            try
            {
                NetworkStream flux = client.GetStream();
                int n;
                while ((n = await flux.ReadAsync(lu, 0, lu.Length)) > 0)
                {
                    tampon.AddRange(new ArraySegment<byte>(lu, 0, n));
                    byte[] trame;
                    while ((trame = ExtraireTrame(tampon)) != null)
                    {
                        bool redemarrer = false;
                        byte[] reponse = Traiter(Encoding.Latin1.GetString(trame), ip, ref redemarrer);
                        if (Alteration != null)
                            reponse = Alteration(reponse);
                        // Plus de connexion acceptée dès l'ACK du redémarrage
                        if (redemarrer)
                            _ecoute.Stop();
                        // Une seule écriture: BinTCPIP cesse de lire au premier silence
                        flux.Write(reponse, 0, reponse.Length);
                        if (redemarrer)
                        {
                            Redemarrer();
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Connexion fermée
            }
            finally
            {
                client.Close();
                lock (_clients)
                    _clients.Remove(client);
            }
        }

        /// <summary>
        /// Retire du tampon une trame entière (SC, 10 octets d'en-tête, données, EC), ou null s'il
        /// en manque encore une partie. Les octets qui précèdent "SC" sont ignorés.
        /// </summary>
        private static byte[] ExtraireTrame(List<byte> tampon)
        {
            while (tampon.Count > 0 && (tampon[0] != 'S' || (tampon.Count > 1 && tampon[1] != 'C')))
                tampon.RemoveAt(0);
            if (tampon.Count < 12)
                return null;
            int total = 14 + tampon[10] + (tampon[11] << 8);
            if (tampon.Count < total)
                return null;
            byte[] trame = tampon.GetRange(0, total).ToArray();
            tampon.RemoveRange(0, total);
            return trame;
        }

        private byte[] Traiter(string trame, byte[] ip, ref bool redemarrer)
        {
            char cmd = trame[8];
            char groupe = trame[9];
            string data = trame.Substring(12, trame.Length - 14);
            lock (_etat)
            {
                TramesRecues++;
                if (!trame.EndsWith("EC"))
                    return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackTrame));

                string crc = trame.Substring(4, trame.Length - 6);
                BinCRC.BinCRC16(ref crc);
                if (crc.Substring(0, 2) != trame.Substring(2, 2))
                    return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackCRC));

                // L'ID 0 n'est admis que pour l'identification et le message (BinControl 0x02)
                string id = trame.Substring(4, 4);
                bool idZeroAdmis = (groupe == HD1.GroupeCommande && cmd == HD1.CmdIdentification) || (groupe == HD1.GroupeControle && cmd == HD1.CtlMessage);
                if (id != _idTrame && !(id == "\0\0\0\0" && idZeroAdmis))
                    return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackID));

                switch (((int)groupe << 8) + cmd)
                {
                    case (HD1.GroupeCommande << 8) + HD1.CmdIdentification:
                        // IP, 4 octets réservés, longueur du nom NUL compris, nom, NUL
                        return Reponse(HD1.Ack, cmd, groupe, Encoding.Latin1.GetString(ip) + "\0\0\0\0" + Le16(Nom.Length + 1) + Nom + "\0");

                    case (HD1.GroupeCommande << 8) + HD1.CmdInfosImpression:
                        return Reponse(HD1.Ack, cmd, groupe, Le32(CompteurProduit) + Le16(EnImpression ? 1 : 0));

                    case (HD1.GroupeCommande << 8) + HD1.CmdInfosEncre:
                        // Parties, champ réservé, pas maximum et pas restants en centièmes
                        return Reponse(HD1.Ack, cmd, groupe, Le32(PartsV) + Le32(0) + Le32((uint)Math.Round(PasMax * 100)) + Le32((uint)Math.Round(PasRestants * 100)));

                    case (HD1.GroupeControle << 8) + HD1.CtlMessage:
                        // Retard (2o), 10 octets à 0, bloc du message
                        if (data.Length != 23 || data.Substring(12) != BlocMessage)
                            return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackTrame));
                        Retard = (ushort)(data[0] + (data[1] << 8));
                        return Reponse(HD1.Ack, cmd, groupe, "");

                    case (HD1.GroupeControle << 8) + HD1.CtlStart:
                        if (data != BlocMessage)
                            return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackTrame));
                        if (Image == null)
                            return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackAucuneImage));
                        if (PartsV == 0 || PasRestants <= 0)
                            return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackCartoucheVide));
                        if (EnImpression)
                            return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackDejaEnImpression));
                        EnImpression = true;
                        return Reponse(HD1.Ack, cmd, groupe, "");

                    case (HD1.GroupeControle << 8) + HD1.CtlStop:
                        EnImpression = false;
                        return Reponse(HD1.Ack, cmd, groupe, "");

                    case (HD1.GroupeImage << 8) + HD1.CmdBlocImage:
                        return BlocImage(cmd, groupe, data);

                    case (HD1.GroupeSysteme << 8) + HD1.SysReboot:
                        EnImpression = false;
                        redemarrer = true;
                        return Reponse(HD1.Ack, cmd, groupe, "");

                    default:
                        return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackCommande));
                }
            }
        }

        /// <summary>
        /// Bloc d'image: position (4o), taille totale (4o), octets. La position 0 commence une
        /// nouvelle image; les blocs suivants doivent se suivre. Le fichier complet doit être un BMP
        /// 1 bit dont l'en-tête donne la taille reçue.
        /// </summary>
        private byte[] BlocImage(char cmd, char groupe, string data)
        {
            if (data.Length <= 8)
                return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackTrame));
            uint position = Lire32(data, 0);
            uint taille = Lire32(data, 4);
            if (position == 0)
            {
                Image = null;
                _imageEnCours = new List<byte>();
                _tailleImage = taille;
            }
            if (_imageEnCours == null || position != _imageEnCours.Count || taille != _tailleImage || position + data.Length - 8 > taille)
            {
                _imageEnCours = null;
                return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackTrame));
            }
            _imageEnCours.AddRange(Encoding.Latin1.GetBytes(data.Substring(8)));
            if (_imageEnCours.Count == taille)
            {
                byte[] bmp = _imageEnCours.ToArray();
                _imageEnCours = null;
                string entete = Encoding.Latin1.GetString(bmp, 0, Math.Min(30, bmp.Length));
                if (entete.Length < 30 || !entete.StartsWith("BM") || Lire32(entete, 2) != taille || entete[28] + (entete[29] << 8) != 1)
                    return Reponse(HD1.Nack, cmd, groupe, Octet(HD1.NackImage));
                Image = bmp;
            }
            return Reponse(HD1.Ack, cmd, groupe, "");
        }

        /// <summary>
        /// Réponse: SC + CRC + ID + type + groupe + longueur + écho commande/groupe + données + EC.
        /// </summary>
        private byte[] Reponse(byte type, char cmd, char groupe, string donnees)
        {
            string corps = _idTrame + (char)type + groupe + Le16(2 + donnees.Length) + cmd + groupe + donnees;
            BinCRC.BinCRC16(ref corps);
            return Encoding.Latin1.GetBytes("SC" + corps + "EC");
        }

        /// <summary>
        /// Redémarrage: les connexions sont fermées et aucune n'est acceptée pendant DureeRedemarrageMs.
        /// </summary>
        private void Redemarrer()
        {
            FermerClients();
            Task.Delay(DureeRedemarrageMs).ContinueWith(_ =>
            {
                if (!_arrete)
                    Demarrer();
            });
        }

        private void FermerClients()
        {
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        private static string Octet(byte valeur) => ((char)valeur).ToString();

        private static string Le16(int valeur) => ((char)(valeur & 0xFF)).ToString() + (char)((valeur >> 8) & 0xFF);

        private static string Le32(uint valeur)
        {
            string chaine = null;
            BinConvert.Uint32VersChaine(valeur, ref chaine);
            BinConvert.LittleEndian(ref chaine);
            return chaine;
        }

        private static uint Lire32(string chaine, int debut)
        {
            return (uint)(chaine[debut] + (chaine[debut + 1] << 8) + (chaine[debut + 2] << 16) + (chaine[debut + 3] << 24));
        }
    }
}
