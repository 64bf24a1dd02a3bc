// Stand-in de l'imprimante jet d'encre HD2 (remplace l'appareil réel, absent ici) : serveur TCP des
// commandes JSON (une ligne terminée par CRLF, une réponse par requête) et serveur HTTP du dépôt des
// images (/resource/file?path=...), tous deux sur 127.0.0.1. Chaque réponse est calculée à partir de
// la requête et de l'état tenu ici (images, sources, objets, messages, moteur, têtes, horloge).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HD2Stub
{
    /// <summary>
    /// Imprimante HD2 simulée, démarrée par le programme HD2Stub ou directement par les tests.
    /// </summary>
    public class ImprimanteHD2 : IDisposable
    {
        /// <summary>Délai (ms) d'impression d'une image dynamique en file.</summary>
        private const int DelaiImpression = 100;

        private class Source { public int Id; public string Nom; public string Chemin; }
        private class Objet { public int Id; public List<int> Sources; }
        private class Message { public int Id; public string Nom; public List<int> Objets; }
        private class Tete { public int Id; public string Statut; public string TypeEncre; public int Capacite; public int Volume; public double Temp; }

        private readonly object _verrou = new object();
        private TcpListener _ecouteTcp;
        private TcpListener _ecouteHttp;
        private CancellationTokenSource _arret;
        private Timer _minuterie;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        // Etat de l'imprimante
        private TimeSpan _decalageHorloge = TimeSpan.Zero;
        private readonly Dictionary<string, byte[]> _images = new Dictionary<string, byte[]>();
        private readonly Dictionary<int, Source> _sources = new Dictionary<int, Source>();
        private readonly Dictionary<int, Objet> _objets = new Dictionary<int, Objet>();
        private readonly Dictionary<int, Message> _messages = new Dictionary<int, Message>();
        private int _dernierIdSource, _dernierIdObjet, _dernierIdMessage, _dernierIdTravail;
        private string _etat = "stopped";
        private string _messageCourant = "";
        private int _sortie;
        private int _encreUtilisee;
        private readonly Dictionary<string, Queue<byte[]>> _imagesDynamiques = new Dictionary<string, Queue<byte[]>>();
        private readonly List<Tete> _tetes = new List<Tete>();
        private int _rafraichissementsIHM;

        public ImprimanteHD2()
        {
            _tetes.Add(new Tete { Id = 0, Statut = "ok", TypeEncre = "black", Capacite = 500, Volume = 0, Temp = 35.5 });
            _tetes.Add(new Tete { Id = 1, Statut = "ok", TypeEncre = "black", Capacite = 500, Volume = 0, Temp = 36.0 });
        }

        public string NomAppareil { get; } = "HD2-SIMULEE";
        public string NumeroSerie { get; } = "HD2000123";
        public string Version { get; } = "1.0.0";

        /// <summary>Encre consommée par chaque impression, dans chaque tête.</summary>
        public int ConsommationParImpression { get; } = 1;

        public int PortTcp { get; private set; }
        public int PortHttp { get; private set; }

        /// <summary>Nombre de put /project/ui_refresh reçus.</summary>
        public int RafraichissementsIHM { get { lock (_verrou) return _rafraichissementsIHM; } }

        /// <summary>Indique si le dépôt contient le fichier (ex. "/data/image/logo.bmp").</summary>
        public bool ContientImage(string chemin)
        {
            lock (_verrou) return _images.ContainsKey(chemin);
        }

        /// <summary>Nombre d'images dynamiques en file pour une source.</summary>
        public int ImagesEnAttente(string nomSource)
        {
            lock (_verrou) return _imagesDynamiques.TryGetValue(nomSource, out var file) ? file.Count : 0;
        }

        #region Démarrage et arrêt

        /// <summary>
        /// Ouvre les deux écoutes sur 127.0.0.1 ; un port 0 en prend un libre (voir PortTcp, PortHttp).
        /// </summary>
        public void Demarrer(int portTcp = 0, int portHttp = 0)
        {
            _arret = new CancellationTokenSource();
            _ecouteTcp = new TcpListener(IPAddress.Loopback, portTcp);
            _ecouteTcp.Start();
            PortTcp = ((IPEndPoint)_ecouteTcp.LocalEndpoint).Port;
            _ecouteHttp = new TcpListener(IPAddress.Loopback, portHttp);
            _ecouteHttp.Start();
            PortHttp = ((IPEndPoint)_ecouteHttp.LocalEndpoint).Port;
            _minuterie = new Timer(ImprimerSuivante, null, DelaiImpression, DelaiImpression);
            Task.Run(() => Accepter(_ecouteTcp, ServirJson));
            Task.Run(() => Accepter(_ecouteHttp, ServirHttp));
        }

        public void Arreter()
        {
            if (_arret == null) return;
            _arret.Cancel();
            _minuterie.Dispose();
            _ecouteTcp.Stop();
            _ecouteHttp.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients) client.Close();
                _clients.Clear();
            }
            _arret = null;
        }

        public void Dispose()
        {
            Arreter();
        }

        private async Task Accepter(TcpListener ecoute, Func<TcpClient, Task> servir)
        {
            CancellationToken jeton = _arret.Token;
            while (!jeton.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await ecoute.AcceptTcpClientAsync(jeton); }
                catch { return; }
                lock (_clients) _clients.Add(client);
                _ = Task.Run(async () =>
                {
                    try { await servir(client); }
                    catch { /* client fermé ou arrêt de l'imprimante */ }
                    finally
                    {
                        lock (_clients) _clients.Remove(client);
                        client.Close();
                    }
                });
            }
        }

        #endregion

        #region Commandes JSON (TCP)

        private async Task ServirJson(TcpClient client)
        {
            NetworkStream flux = client.GetStream();
            StreamReader lecteur = new StreamReader(flux, new UTF8Encoding(false));
            string ligne;
            // Les lignes JSON ne contiennent jamais de CR/LF brut : ReadLine découpe sur CRLF.
            while ((ligne = await lecteur.ReadLineAsync()) != null)
            {
                JObject reponse = Traiter(ligne);
                // Une seule écriture par réponse, le client s'arrêtant au premier bloc contenant CRLF.
                byte[] octets = Encoding.UTF8.GetBytes(reponse.ToString(Formatting.None) + "\r\n");
                await flux.WriteAsync(octets, 0, octets.Length);
            }
        }

        /// <summary>
        /// Calcule la réponse d'une ligne de requête.
        /// </summary>
        private JObject Traiter(string ligne)
        {
            JObject requete = JObject.Parse(ligne);
            string cle = (string)requete["request_type"] + " " + (string)requete["path"];
            Console.WriteLine("HD2 <- " + cle);
            lock (_verrou)
            {
                try
                {
                    switch (cle)
                    {
                        case "get /info/heart_beat": return Ok();
                        case "get /info/status": return Statut();
                        case "get /system/system_settings": return ParametresSysteme();
                        case "get /system/date_get": return LireHeure();
                        case "put /system/date_set": return DefinirHeure(requete);
                        case "post /engine/printjob": return DemarrerTravail(requete);
                        case "delete /engine/printjob": return ArreterTravail();
                        case "put /engine/clear_cache": _imagesDynamiques.Clear(); return Ok();
                        case "get /engine/real": return TempsReel();
                        case "put /engine/printhead_clear": return NettoyerTetes(requete);
                        case "post /engine/download_image": return RecevoirImageDynamique(requete);
                        case "post /data/source": return CreerSource(requete);
                        case "post /data/object": return CreerObjet(requete);
                        case "post /data/data": return CreerMessage(requete);
                        case "get /data/list": return ListerMessages(requete);
                        case "delete /data/data": return SupprimerMessage(requete);
                        case "put /project/ui_refresh": _rafraichissementsIHM++; return Ok();
                        default: return Erreur("Requête inconnue : " + cle);
                    }
                }
                catch (Exception ex)
                {
                    // Valeur absente ou d'un type inattendu : la requête reçoit quand même sa réponse.
                    return Erreur(ex.Message);
                }
            }
        }

        private static JObject Ok()
        {
            return new JObject(new JProperty("status", "ok"));
        }

        private static JObject Erreur(string description)
        {
            Console.WriteLine("HD2 -> erreur : " + description);
            return new JObject(
                new JProperty("status", "error"),
                new JProperty("descript", description));
        }

        private JObject Statut()
        {
            JArray tetes = new JArray();
            foreach (Tete tete in _tetes)
            {
                tetes.Add(new JObject(
                    new JProperty("attribute", new JObject(
                        new JProperty("status", tete.Volume < tete.Capacite ? tete.Statut : "empty"),
                        new JProperty("ink_type", tete.TypeEncre),
                        new JProperty("ink_capacity", tete.Capacite),
                        new JProperty("ink_volume", tete.Volume),
                        new JProperty("temp", tete.Temp)))));
            }
            return new JObject(new JProperty("status", new JObject(
                new JProperty("network", "connected"),
                new JProperty("encoder", "ok"),
                new JProperty("printhead", tetes))));
        }

        private JObject ParametresSysteme()
        {
            JObject reponse = Ok();
            reponse.Add("device_name", NomAppareil);
            reponse.Add("address", ((IPEndPoint)_ecouteTcp.LocalEndpoint).Address.ToString());
            reponse.Add("serial_number", NumeroSerie);
            reponse.Add("version", Version);
            return reponse;
        }

        private JObject LireHeure()
        {
            DateTime maintenant = DateTime.Now + _decalageHorloge;
            JObject reponse = Ok();
            reponse.Add("year", maintenant.Year);
            reponse.Add("month", maintenant.Month);
            reponse.Add("day", maintenant.Day);
            reponse.Add("hour", maintenant.Hour);
            reponse.Add("minute", maintenant.Minute);
            reponse.Add("second", maintenant.Second);
            return reponse;
        }

        private JObject DefinirHeure(JObject requete)
        {
            DateTime nouvelle = new DateTime((int)requete["year"], (int)requete["month"], (int)requete["day"],
                (int)requete["hour"], (int)requete["minute"], (int)requete["second"]);
            _decalageHorloge = nouvelle - DateTime.Now;
            return Ok();
        }

        private JObject DemarrerTravail(JObject requete)
        {
            string nom = (string)requete["attribute"]?["print_data_name"];
            Message message = _messages.Values.FirstOrDefault(m => m.Nom == nom);
            if (message == null)
                return Erreur("Message inconnu : " + nom);

            foreach (Source source in SourcesDe(message))
            {
                if (!_images.ContainsKey(source.Chemin))
                    return Erreur("Image absente : " + source.Chemin);
            }
            if (_tetes.Any(t => t.Volume >= t.Capacite))
                return Erreur("Encre vide");

            _etat = "started";
            _messageCourant = message.Nom;
            return new JObject(
                new JProperty("status", "ok"),
                new JProperty("id", ++_dernierIdTravail));
        }

        /// <summary>
        /// Arrête le travail en cours (HD2 envoie toujours l'id 0, qui le désigne).
        /// </summary>
        private JObject ArreterTravail()
        {
            _etat = "stopped";
            _messageCourant = "";
            return Ok();
        }

        private JObject TempsReel()
        {
            JObject reponse = Ok();
            reponse.Add("state", _etat);
            reponse.Add("print_data_name", _messageCourant);
            reponse.Add("output", _sortie);
            reponse.Add("used_ink", _encreUtilisee);
            return reponse;
        }

        private JObject NettoyerTetes(JObject requete)
        {
            foreach (JToken id in requete["id"])
            {
                if (!_tetes.Any(t => t.Id == (int)id))
                    return Erreur("Tête inconnue : " + id);
            }
            if (requete["columns"].Any(c => (int)c <= 0))
                return Erreur("Nombre de colonnes invalide");
            return Ok();
        }

        private JObject RecevoirImageDynamique(JObject requete)
        {
            string nomSource = (string)requete["name"];
            if (!_sources.Values.Any(s => s.Nom == nomSource))
                return Erreur("Source inconnue : " + nomSource);
            byte[] image = Convert.FromBase64String((string)requete["content"]);
            if (!EstBmp(image))
                return Erreur("Image BMP invalide");

            if (!_imagesDynamiques.TryGetValue(nomSource, out var file))
                _imagesDynamiques[nomSource] = file = new Queue<byte[]>();
            file.Enqueue(image);
            return Ok();
        }

        /// <summary>
        /// Imprime, pendant un travail, la prochaine image dynamique en file d'une source du message.
        /// </summary>
        private void ImprimerSuivante(object etat)
        {
            lock (_verrou)
            {
                if (_etat != "started") return;
                Message message = _messages.Values.FirstOrDefault(m => m.Nom == _messageCourant);
                if (message == null) return;
                foreach (Source source in SourcesDe(message))
                {
                    if (_imagesDynamiques.TryGetValue(source.Nom, out var file) && file.Count > 0)
                    {
                        file.Dequeue();
                        _sortie++;
                        _encreUtilisee += ConsommationParImpression;
                        foreach (Tete tete in _tetes) tete.Volume += ConsommationParImpression;
                        return;
                    }
                }
            }
        }

        private IEnumerable<Source> SourcesDe(Message message)
        {
            return message.Objets.SelectMany(id => _objets[id].Sources).Select(id => _sources[id]).ToList();
        }

        private JObject CreerSource(JObject requete)
        {
            Source source = new Source { Id = ++_dernierIdSource, Nom = (string)requete["name"], Chemin = (string)requete["attribute"]["path"] };
            _sources[source.Id] = source;
            return Cree(requete, source.Id);
        }

        private JObject CreerObjet(JObject requete)
        {
            Objet objet = new Objet { Id = ++_dernierIdObjet, Sources = requete["source_list"].Select(s => (int)s["id"]).ToList() };
            _objets[objet.Id] = objet;
            return Cree(requete, objet.Id);
        }

        private JObject CreerMessage(JObject requete)
        {
            if (string.IsNullOrEmpty((string)requete["name"]))
                return Erreur("Message sans nom");
            Message message = new Message { Id = ++_dernierIdMessage, Nom = (string)requete["name"], Objets = requete["object_list"].Select(o => (int)o["id"]).ToList() };
            _messages[message.Id] = message;
            return Cree(requete, message.Id);
        }

        private static JObject Cree(JObject requete, int id)
        {
            return new JObject(
                new JProperty("status", "ok"),
                new JProperty("hash", requete["hash"]),
                new JProperty("id", id));
        }

        private JObject ListerMessages(JObject requete)
        {
            JArray liste = new JArray(_messages.Values.OrderBy(m => m.Id).Skip((int)requete["offset"]).Take((int)requete["num"]).Select(m => new JObject(
                new JProperty("id", m.Id),
                new JProperty("name", m.Nom))));
            JObject reponse = Ok();
            reponse.Add("data_list", liste);
            return reponse;
        }

        private JObject SupprimerMessage(JObject requete)
        {
            int id = (int)requete["id"];
            if (!_messages.Remove(id))
                return Erreur("Message inconnu : " + id);
            return Ok();
        }

        #endregion

        #region Dépôt des images (HTTP)

        /// <summary>
        /// Lit une requête HTTP/1.1 (en-têtes puis Content-Length octets), y répond puis ferme.
        /// </summary>
        private async Task ServirHttp(TcpClient client)
        {
            NetworkStream flux = client.GetStream();
            MemoryStream recu = new MemoryStream();
            byte[] tampon = new byte[8192];
            int finEntetes = -1;
            while (finEntetes < 0)
            {
                int lus = await flux.ReadAsync(tampon, 0, tampon.Length);
                if (lus == 0) return;
                recu.Write(tampon, 0, lus);
                finEntetes = IndexDe(recu.GetBuffer(), (int)recu.Length, "\r\n\r\n"u8.ToArray());
            }
            string[] entetes = Encoding.ASCII.GetString(recu.GetBuffer(), 0, finEntetes).Split("\r\n");
            string[] ligneRequete = entetes[0].Split(' ');
            int longueur = entetes.Skip(1)
                .Where(e => e.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                .Select(e => int.Parse(e.Substring(15).Trim())).FirstOrDefault();
            while (recu.Length < finEntetes + 4 + longueur)
            {
                int lus = await flux.ReadAsync(tampon, 0, tampon.Length);
                if (lus == 0) return;
                recu.Write(tampon, 0, lus);
            }
            byte[] corps = recu.ToArray().Skip(finEntetes + 4).Take(longueur).ToArray();

            int code;
            JObject reponse = TraiterHttp(ligneRequete[0], ligneRequete[1], corps, out code);
            byte[] contenu = Encoding.UTF8.GetBytes(reponse.ToString(Formatting.None));
            byte[] entete = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + (code == 200 ? "OK" : "Error") + "\r\n" +
                "Content-Type: application/json\r\nContent-Length: " + contenu.Length + "\r\nConnection: close\r\n\r\n");
            await flux.WriteAsync(entete.Concat(contenu).ToArray());
        }

        private JObject TraiterHttp(string methode, string cible, byte[] corps, out int code)
        {
            Console.WriteLine("HD2 <- HTTP " + methode + " " + cible);
            // Cible : /resource/file?path=<chemin encodé>
            string chemin = Uri.UnescapeDataString(cible.Substring(cible.IndexOf('=') + 1));
            lock (_verrou)
            {
                if (methode == "POST")
                {
                    code = 400;
                    if (!EstBmp(corps))
                        return Erreur("Image BMP invalide");
                    _images[chemin] = corps;
                }
                else
                {
                    // DELETE
                    code = 404;
                    if (!_images.Remove(chemin))
                        return Erreur("Image absente : " + chemin);
                }
            }
            code = 200;
            return Ok();
        }

        /// <summary>
        /// Vrai pour un fichier BMP complet : "BM" et taille d'en-tête égale à la longueur reçue.
        /// </summary>
        private static bool EstBmp(byte[] donnees)
        {
            return donnees.Length >= 54 && donnees[0] == 0x42 && donnees[1] == 0x4D
                && BitConverter.ToInt32(donnees, 2) == donnees.Length;
        }

        private static int IndexDe(byte[] donnees, int longueur, byte[] motif)
        {
            for (int i = 0; i + motif.Length <= longueur; i++)
            {
                int j = 0;
                while (j < motif.Length && donnees[i + j] == motif[j]) j++;
                if (j == motif.Length) return i;
            }
            return -1;
        }

        #endregion
    }
}
