using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace CommHD2
{
    /// <summary>
    /// Client de communication avec l'imprimante jet d'encre (commandes JSON via TCP, images via HTTP).
    /// </summary>
    public class HD2 : IDisposable
    {
        private TcpClient _clientTcp;
        private NetworkStream _fluxReseau;
        private bool _estConnecte;
        private string _adresseIP;
        private int _port;
        private int _portHttp;
        private StringBuilder _tamponReception;
        private readonly object _verrou;
        private int _delaiReponse;
        private Random _aleatoire;

        public HD2()
        {
            _estConnecte = false;
            _port = 9944;  // Port par défaut
            _portHttp = 9966;  // Port HTTP des images par défaut
            _tamponReception = new StringBuilder();
            _verrou = new object();
            _delaiReponse = 3000; // 3 secondes par défaut
        }

        #region Connexion et Déconnexion

        /// <summary>
        /// Indique si la connexion est active.
        /// </summary>
        public bool EstConnecte
        {
            get
            {
                // All three conditions must hold. _estConnecte alone can stay true after the peer
                // has closed the connection.
                return _estConnecte && _clientTcp != null && _clientTcp.Connected;
            }
        }

        /// <summary>
        /// Adresse IP actuelle de l'imprimante.
        /// </summary>
        public string AdresseIP
        {
            get { return _adresseIP; }
        }

        /// <summary>
        /// Port actuel de connexion.
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// Port HTTP du dépôt des images (EnvoiImageBMP, SupprImageBMP).
        /// </summary>
        public int PortHttp
        {
            get { return _portHttp; }
            set { _portHttp = value; }
        }

        /// <summary>
        /// Délai d'attente de réponse en millisecondes.
        /// </summary>
        public int DelaiReponse
        {
            get { return _delaiReponse; }
            set { _delaiReponse = value; }
        }

        /// <summary>
        /// Établit une connexion TCP avec l'imprimante.
        /// </summary>
        /// <param name="adresseIP">Adresse IP de l'imprimante</param>
        /// <param name="port">Port TCP (par défaut: 9944)</param>
        /// <returns>True si la connexion est établie, False sinon</returns>
        public bool Connecter(string adresseIP, int port = 9944)
        {
            try
            {
                _adresseIP = adresseIP;
                _port = port;

                // Any previous connection is closed before the new one is opened, so the old
                // socket is not leaked.
                if (_clientTcp != null)
                    Deconnecter();

                // Connect blocks with the system default timeout. On failure the method returns
                // false rather than throwing.
                _clientTcp = new TcpClient();
                _clientTcp.Connect(_adresseIP, _port);
                _fluxReseau = _clientTcp.GetStream();
                _estConnecte = true;

                return _estConnecte;
            }
            catch (Exception ex)
            {
                _estConnecte = false;
                return false;
            }
        }

        /// <summary>
        /// Déconnecte le client de l'imprimante.
        /// </summary>
        public void Deconnecter()
        {
            try
            {
                // The flag is cleared first so that EstConnecte reports false even if closing the
                // stream throws.
                _estConnecte = false;

                if (_fluxReseau != null)
                {
                    _fluxReseau.Close();
                    _fluxReseau.Dispose();
                    _fluxReseau = null;
                }

                if (_clientTcp != null)
                {
                    _clientTcp.Close();
                    _clientTcp.Dispose();
                    _clientTcp = null;
                }
            }
            catch (Exception ex)
            {
                // Ignore toute erreur lors de la déconnexion
            }
        }

        /// <summary>
        /// Teste si la connexion à l'imprimante est active.
        /// </summary>
        /// <returns>True si la connexion est active, False sinon</returns>
        public bool TesterConnexion()
        {
            try
            {
                ReponseStandard reponse = ObtenirBattementCoeur();
                return reponse.Statut == "ok";
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Méthodes de communication réseau

        /// <summary>
        /// Envoie une commande JSON et attend la réponse.
        /// </summary>
        /// <param name="commandeJson">Commande JSON à envoyer</param>
        /// <returns>Réponse reçue</returns>
        private string EnvoyerCommande(string commandeJson)
        {
            // EstConnecte also checks TcpClient.Connected, which only reflects the state of the
            // last socket operation.
            if (!EstConnecte)
                throw new Exception("Non connecté à l'imprimante");

            // The lock keeps each write and its matching read together, so two threads cannot
            // interleave their commands and take each other's replies.
            lock (_verrou)
            {
                try
                {
                    // Ajouter \r\n à la fin pour séparer les messages
                    byte[] donnees = Encoding.UTF8.GetBytes(commandeJson + "\r\n");
                    _fluxReseau.Write(donnees, 0, donnees.Length);
                    _fluxReseau.Flush();

                    // Attendre et lire la réponse
                    return LireReponse();
                }
                catch (Exception ex)
                {
                    // Any I/O error comes back as null, and every caller then fails when it parses
                    // or reads the result. This is why each public method wraps the call in its
                    // own try/catch.
                    return null;
                }
            }
        }

        /// <summary>
        /// Lit la réponse de l'imprimante.
        /// </summary>
        private string LireReponse()
        {
            byte[] buffer = new byte[4097];
            StringBuilder reponse = new StringBuilder();
            DateTime debutAttente = DateTime.Now;

            // Polls until a chunk containing CRLF arrives or _delaiReponse milliseconds have
            // passed. On timeout, whatever has been read so far is returned, possibly an empty
            // string.
            while ((DateTime.Now - debutAttente).TotalMilliseconds < _delaiReponse)
            {
                // DataAvailable is checked first so that Read never blocks past the deadline. When
                // nothing is waiting, the loop sleeps 10 ms.
                if (_fluxReseau.DataAvailable)
                {
                    int octetsLus = _fluxReseau.Read(buffer, 0, buffer.Length);
                    string donnees = Encoding.UTF8.GetString(buffer, 0, octetsLus);
                    reponse.Append(donnees);

                    // Vérifier si on a reçu la fin du message
                    if (donnees.Contains("\r\n"))
                        break;
                }
                else
                {
                    Thread.Sleep(10);
                }
            }

            // Trim removes the CRLF terminator before the text is handed to the JSON parser.
            return reponse.ToString().Trim();
        }

        #endregion

        #region Téléchargement d'images (HTTP)

        /// <summary>
        /// Envoi d'une image BMP à l'imprimante via HTTP.
        /// </summary>
        /// <param name="AdresseIP">Adresse IP de l'imprimante</param>
        /// <param name="NomImage">Nom de l'image sans extension (10 caractères max)</param>
        /// <param name="Image_BMP">Tableau d'octets de l'image BMP</param>
        /// <returns>True si l'envoi réussit</returns>
        public bool EnvoiImageBMP(string AdresseIP, string NomImage, ref byte[] Image_BMP)
        {
            try
            {
                // The name is cut to its first 10 characters, because the doc comment limits image
                // names to 10 characters.
                if (Strings.Len(NomImage) > 10)
                    NomImage = Strings.Mid(NomImage, 1, 10);

                HttpClient ClientHTTP = new HttpClient();
                // The file path goes in the query string URL-encoded, with %2F standing for '/'.
                // NomImage itself is inserted without encoding.
                string Url = "http://" + AdresseIP + ":" + _portHttp + "/resource/file?path=%2Fdata%2Fimage%2F" + NomImage + ".bmp";

                HttpRequestMessage RequeteHTTP = new HttpRequestMessage(HttpMethod.Post, Url);
                RequeteHTTP.Content = new ByteArrayContent(Image_BMP);
                RequeteHTTP.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                // La réponse est attendue : le message qui référence l'image n'est créé qu'après le dépôt.
                return ClientHTTP.SendAsync(RequeteHTTP).GetAwaiter().GetResult().IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Supprime une image BMP de l'imprimante via HTTP.
        /// </summary>
        /// <param name="AdresseIP">Adresse IP de l'imprimante</param>
        /// <param name="NomImage">Nom de l'image sans extension</param>
        /// <returns>True si la suppression réussit</returns>
        public bool SupprImageBMP(string AdresseIP, string NomImage)
        {
            try
            {
                // Nom coupé à 10 caractères comme dans EnvoiImageBMP : le fichier supprimé est celui déposé.
                HttpClient ClientHTTP = new HttpClient();
                string Url = "http://" + AdresseIP + ":" + _portHttp + "/resource/file?path=%2Fdata%2Fimage%2F" + Strings.Left(NomImage, 10) + ".bmp";

                HttpRequestMessage RequeteHTTP = new HttpRequestMessage(HttpMethod.Delete, Url);
                return ClientHTTP.SendAsync(RequeteHTTP).GetAwaiter().GetResult().IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Méthodes d'impression

        /// <summary>
        /// Démarre un travail d'impression.
        /// </summary>
        /// <param name="nomMessage">Nom du message à imprimer</param>
        /// <param name="idTravail">ID du travail d'impression (sortie)</param>
        /// <returns>True si le démarrage réussit</returns>
        public bool DemarrerImpression(string nomMessage, ref int idTravail)
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "post"),
                    new JProperty("path", "/engine/printjob"),
                    new JProperty("hash", ObtenirHashAleatoire()),
                    new JProperty("attribute", new JObject(
                        new JProperty("print_data_name", nomMessage)))
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseImpression>(reponse);

                if (resultat.Statut == "ok")
                {
                    // A missing Id in an "ok" reply becomes job id 0.
                    idTravail = resultat.Id ?? 0;
                    return true;
                }
                
                idTravail = 0;
                return false;
            }
            catch (Exception ex)
            {
                idTravail = 0;
                return false;
            }
        }

        /// <summary>
        /// Démarre un travail d'impression (sans récupérer l'ID).
        /// </summary>
        public bool DemarrerImpression(string nomMessage)
        {
            int id = 0;
            return DemarrerImpression(nomMessage, ref id);
        }

        /// <summary>
        /// Arrête l'impression en cours.
        /// </summary>
        /// <returns>True si l'arrêt réussit</returns>
        public bool ArreterImpression()
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "delete"),
                    new JProperty("path", "/engine/printjob"),
                    new JProperty("id", 0)
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStandard>(reponse);

                return resultat.Statut == "ok";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Efface le cache des messages.
        /// </summary>
        /// <returns>True si l'effacement réussit</returns>
        public bool EffacerCache()
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "put"),
                    new JProperty("path", "/engine/clear_cache")
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStandard>(reponse);

                return resultat.Statut == "ok";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Obtient les informations en temps réel sur l'impression.
        /// </summary>
        /// <param name="etat">État de l'impression (stopped, waiting, started)</param>
        /// <param name="nomMessage">Nom du message en cours</param>
        /// <param name="compteurSorties">Compteur d'éjections</param>
        /// <param name="encreUtilisee">Encre utilisée</param>
        /// <returns>True si l'opération réussit</returns>
        public bool ObtenirInfoTempsReel(ref string etat, ref string nomMessage, ref int compteurSorties, ref int encreUtilisee)
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "get"),
                    new JProperty("path", "/engine/real")
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<InfoTempsReelImpression>(reponse);

                if (resultat.Statut == "ok")
                {
                    etat = resultat.Etat ?? "stopped";
                    nomMessage = resultat.NomDonnees ?? "";
                    compteurSorties = resultat.Sortie ?? 0;
                    encreUtilisee = resultat.EncreUtilisee ?? 0;
                    return true;
                }

                etat = "error";
                nomMessage = "";
                compteurSorties = 0;
                encreUtilisee = 0;
                return false;
            }
            catch
            {
                etat = "error";
                nomMessage = "";
                compteurSorties = 0;
                encreUtilisee = 0;
                return false;
            }
        }

        /// <summary>
        /// Nettoie les têtes d'impression.
        /// </summary>
        /// <param name="idsTetes">IDs des têtes à nettoyer (ex: {0,1} pour les deux premières)</param>
        /// <param name="colonnes">Nombre de colonnes à parcourir (défaut: 50)</param>
        /// <returns>True si le nettoyage démarre</returns>
        public bool NettoyerBuses(int[] idsTetes, int colonnes = 50)
        {
            try
            {
                JArray colonnesArray = new JArray();
                // The columns list is built with one entry per head, each set to the same value,
                // so its length always equals the length of the id list.
                foreach (int idTete in idsTetes)
                {
                    colonnesArray.Add(colonnes);
                }

                JObject commande = new JObject(
                    new JProperty("request_type", "put"),
                    new JProperty("path", "/engine/printhead_clear"),
                    new JProperty("id", new JArray(idsTetes)),
                    new JProperty("columns", colonnesArray)
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStandard>(reponse);

                return resultat.Statut == "ok";
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Gestion des messages

        /// <summary>
        /// Crée un message contenant une image.
        /// </summary>
        /// <param name="nomMessage">Nom du message</param>
        /// <param name="NomImage">Nom de l'image sur l'imprimante</param>
        /// <param name="idMessage">ID du message créé</param>
        /// <param name="idSource">ID de la source image</param>
        /// <param name="idObjet">ID de l'objet image</param>
        /// <param name="largeur">Largeur de l'image en pixels</param>
        /// <param name="hauteur">Hauteur de l'image en pixels</param>
        /// <param name="positionX">Position X sur la bande</param>
        /// <param name="positionY">Position Y sur la bande</param>
        /// <param name="messageErreur">Message d'erreur</param>
        /// <returns>True si le message est créé</returns>
        public bool CreerMessageAvecImage(string nomMessage, string NomImage, ref int idMessage, ref int idSource, ref int idObjet, int largeur, int hauteur, int positionX, int positionY, ref string messageErreur)
        {
            try
            {
                // 1. Source image
                int hashSource = ObtenirHashAleatoire();
                string nomSource = "image";

                JObject commandeSource = new JObject(
                    new JProperty("request_type", "post"),
                    new JProperty("path", "/data/source"),
                    new JProperty("hash", hashSource),
                    new JProperty("type", "image"),
                    new JProperty("name", nomSource),
                    new JProperty("attribute", new JObject(
                        new JProperty("path", "/data/image/" + Strings.Left(NomImage, 10) + ".bmp"), // nom coupé comme à l'envoi
                        new JProperty("page", 0)))
                );

                string reponseSource = EnvoyerCommande(commandeSource.ToString(Formatting.None));
                var resultatSource = JsonConvert.DeserializeObject<ReponseCreationSource>(reponseSource);

                // Each step needs the id from the one before it: source, then object, then
                // message. The first failure stops the sequence.
                if (resultatSource.Statut != "ok")
                {
                    // Ids from earlier successful steps are not reset here, and the source or
                    // object already created on the printer is left in place.
                    messageErreur = $"Erreur création source: {resultatSource.Description}";
                    idMessage = 0;
                    idSource = 0;
                    idObjet = 0;
                    return false;
                }

                idSource = resultatSource.Id;

                // 2. Objet image
                int hashObjet = ObtenirHashAleatoire();

                JObject commandeObjet = new JObject(
                    new JProperty("request_type", "post"),
                    new JProperty("path", "/data/object"),
                    new JProperty("hash", hashObjet),
                    new JProperty("type", "image"),
                    new JProperty("name", NomImage),
                    new JProperty("style", new JObject(
                        new JProperty("x", positionX),
                        new JProperty("y", positionY),
                        new JProperty("w", largeur),
                        new JProperty("h", hauteur),
                        new JProperty("pivot_x", 0),
                        new JProperty("pivot_y", 0),
                        new JProperty("rotate", 0.0),
                        new JProperty("scale_x", 1.0),
                        new JProperty("scale_y", 1.0),
                        new JProperty("paint_style", "fill"),
                        new JProperty("visiblity", "visible"))),
                    new JProperty("source_list", new JArray(
                        new JObject(
                            new JProperty("type", "image"),
                            new JProperty("id", idSource))))
                );

                string reponseObjet = EnvoyerCommande(commandeObjet.ToString(Formatting.None));
                var resultatObjet = JsonConvert.DeserializeObject<ReponseCreationObjet>(reponseObjet);

                if (resultatObjet.Statut != "ok")
                {
                    // idSource keeps the id of the source already created.
                    messageErreur = $"Erreur création objet: {resultatObjet.Description}";
                    idMessage = 0;
                    idObjet = 0;
                    return false;
                }

                idObjet = resultatObjet.Id;

                // 3. Message
                int hashMessage = ObtenirHashAleatoire();

                JObject commandeMessage = new JObject(
                    new JProperty("request_type", "post"),
                    new JProperty("path", "/data/data"),
                    new JProperty("hash", hashMessage),
                    new JProperty("name", nomMessage),
                    new JProperty("attribute", new JObject(
                        new JProperty("printdata_pref", new JObject(
                            new JProperty("print_prefs", new JArray(
                                new JObject(
                                    new JProperty("ff_margin", 0.0),
                                    new JProperty("fr_margin", 0.0),
                                    new JProperty("bf_margin", 0.0),
                                    new JProperty("br_margin", 0.0)))))))),
                    new JProperty("object_list", new JArray(
                        new JObject(
                            new JProperty("id", idObjet),
                            new JProperty("type", "image"))))
                );

                string reponseMessage = EnvoyerCommande(commandeMessage.ToString(Formatting.None));
                var resultatMessage = JsonConvert.DeserializeObject<ReponseCreationMessage>(reponseMessage);

                if (resultatMessage.Statut != "ok")
                {
                    messageErreur = $"Erreur création message: {resultatMessage.Description}";
                    idMessage = 0;
                    return false;
                }

                idMessage = resultatMessage.Id;
                messageErreur = "";
                return true;
            }
            catch (Exception ex)
            {
                messageErreur = ex.Message;
                idMessage = 0;
                idSource = 0;
                idObjet = 0;
                return false;
            }
        }

        /// <summary>
        /// Crée un message avec une image.
        /// </summary>
        /// <param name="nomMessage">Nom du message</param>
        /// <param name="NomImage">Nom de l'image</param>
        /// <param name="largeur">Largeur en pixels</param>
        /// <param name="hauteur">Hauteur en pixels</param>
        /// <param name="positionX">Position X</param>
        /// <param name="positionY">Position Y</param>
        /// <returns>True si le message est créé</returns>
        public bool CreerMessageAvecImage(string nomMessage, string NomImage, int largeur = 7800, int hauteur = 600, int positionX = 0, int positionY = 0)
        {
            string erreur = null;
            int idMessage = 0, idSource = 0, idObjet = 0;
            return CreerMessageAvecImage(nomMessage, NomImage, ref idMessage, ref idSource, ref idObjet, largeur, hauteur, positionX, positionY, ref erreur);
        }

        /// <summary>
        /// Obtient la liste des messages stockés.
        /// </summary>
        /// <param name="listeNoms">Liste des noms de messages</param>
        /// <param name="listeIds">Liste des IDs de messages</param>
        /// <param name="decalage">Position de départ (index 0)</param>
        /// <param name="nombre">Nombre de données à récupérer</param>
        /// <returns>True si l'opération réussit</returns>
        public bool ObtenirListeMessages(ref List<string> listeNoms, ref List<int> listeIds, int decalage = 0, int nombre = 10)
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "get"),
                    new JProperty("path", "/data/list"),
                    new JProperty("offset", decalage),
                    new JProperty("num", nombre)
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseListeMessages>(reponse);

                listeNoms = new List<string>();
                listeIds = new List<int>();

                // A null list, for example from a failed reply, returns false with both lists
                // empty. An empty list returns true.
                if (resultat.ListeDonnees != null)
                {
                    foreach (var element in resultat.ListeDonnees)
                    {
                        listeNoms.Add(element.Nom);
                        listeIds.Add(element.Id);
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                listeNoms = new List<string>();
                listeIds = new List<int>();
                return false;
            }
        }

        /// <summary>
        /// Supprime un message.
        /// </summary>
        /// <param name="idMessage">ID du message à supprimer</param>
        /// <returns>True si la suppression réussit</returns>
        public bool SupprimerMessage(int idMessage)
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "delete"),
                    new JProperty("path", "/data/data"),
                    new JProperty("id", idMessage)
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStandard>(reponse);

                return resultat.Statut == "ok";
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Méthodes de monitoring et informations

        /// <summary>
        /// Obtient l'état actuel de la machine.
        /// </summary>
        /// <param name="estEnImpression">La machine est-elle en train d'imprimer</param>
        /// <param name="messageActuel">Nom du message en cours</param>
        /// <param name="compteurImpressions">Nombre d'impressions</param>
        /// <param name="statutReseau">Statut de la connexion réseau</param>
        /// <param name="statutEncodeur">Statut de l'encodeur</param>
        /// <param name="nombreTetes">Nombre de têtes d'impression</param>
        /// <returns>True si l'opération réussit</returns>
        public bool ObtenirEtatMachine(ref bool estEnImpression, ref string messageActuel, ref int compteurImpressions, ref string statutReseau, ref string statutEncodeur, ref int nombreTetes)
        {
            try
            {
                string etat = "", nomMessage = "";
                int compteurSorties = 0, encreUtilisee = 0;

                // The status query still runs when the real-time query fails; the printing fields
                // are then just set to defaults.
                if (ObtenirInfoTempsReel(ref etat, ref nomMessage, ref compteurSorties, ref encreUtilisee))
                {
                    estEnImpression = (etat == "started");
                    messageActuel = nomMessage;
                    compteurImpressions = compteurSorties;
                }
                else
                {
                    estEnImpression = false;
                    messageActuel = "";
                    compteurImpressions = 0;
                }

                // Obtenir les statuts
                JObject commande = new JObject(
                    new JProperty("request_type", "get"),
                    new JProperty("path", "/info/status")
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStatutSysteme>(reponse);

                // Here Statut is the status object, not a string; a missing object returns false
                // with "inconnu" values.
                if (resultat.Statut != null)
                {
                    statutReseau = resultat.Statut.Reseau ?? "inconnu";
                    statutEncodeur = resultat.Statut.Encodeur ?? "inconnu";
                    nombreTetes = resultat.Statut.TeteImpression?.Count ?? 0;
                    return true;
                }

                statutReseau = "inconnu";
                statutEncodeur = "inconnu";
                nombreTetes = 0;
                return false;
            }
            catch
            {
                estEnImpression = false;
                messageActuel = "";
                compteurImpressions = 0;
                statutReseau = "erreur";
                statutEncodeur = "erreur";
                nombreTetes = 0;
                return false;
            }
        }

        /// <summary>
        /// Obtient les informations d'une tête d'impression.
        /// </summary>
        /// <param name="idTete">ID de la tête</param>
        /// <param name="statut">Statut de la tête</param>
        /// <param name="typeEncre">Type d'encre</param>
        /// <param name="capaciteEncre">Capacité d'encre</param>
        /// <param name="volumeUtilise">Volume utilisé</param>
        /// <param name="temperature">Température actuelle</param>
        /// <returns>True si l'opération réussit</returns>
        public bool ObtenirInfoTete(int idTete, ref string statut, ref string typeEncre, ref string capaciteEncre, ref string volumeUtilise, ref double temperature)
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "get"),
                    new JProperty("path", "/info/status")
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStatutSysteme>(reponse);

                // The head index is checked against the count; any index outside the list gives
                // "non trouvé".
                if (resultat.Statut?.TeteImpression != null && resultat.Statut.TeteImpression.Count > idTete)
                {
                    var tete = resultat.Statut.TeteImpression[idTete];
                    if (tete.Attribut != null)
                    {
                        statut = tete.Attribut.Statut ?? "inconnu";
                        typeEncre = tete.Attribut.TypeEncre ?? "";
                        capaciteEncre = tete.Attribut.CapaciteEncre ?? "0";
                        volumeUtilise = tete.Attribut.VolumeEncre ?? "0";
                        temperature = tete.Attribut.Temp ?? 0.0;
                        return true;
                    }
                }

                statut = "non trouvé";
                typeEncre = "";
                capaciteEncre = "0";
                volumeUtilise = "0";
                temperature = 0.0;
                return false;
            }
            catch
            {
                statut = "erreur";
                typeEncre = "";
                capaciteEncre = "0";
                volumeUtilise = "0";
                temperature = 0.0;
                return false;
            }
        }

        /// <summary>
        /// Envoie un battement de cœur pour maintenir la connexion.
        /// </summary>
        private ReponseStandard ObtenirBattementCoeur()
        {
            JObject commande = new JObject(
                new JProperty("request_type", "get"),
                new JProperty("path", "/info/heart_beat")
            );

            string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
            return JsonConvert.DeserializeObject<ReponseStandard>(reponse);
        }

        /// <summary>
        /// Rafraîchit l'interface IHM de l'imprimante.
        /// </summary>
        /// <returns>True si la commande réussit</returns>
        public bool RefreshIHM()
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "put"),
                    new JProperty("path", "/project/ui_refresh")
                );

                // The reply is not checked, so true only means the send did not throw.
                EnvoyerCommande(commande.ToString(Formatting.None));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Obtient les paramètres système de l'imprimante.
        /// </summary>
        /// <param name="nomAppareil">Nom de l'imprimante</param>
        /// <param name="adresseIP">Adresse IP</param>
        /// <param name="version">Version du firmware</param>
        /// <param name="numeroSerie">Numéro de série</param>
        /// <returns>True si l'opération réussit</returns>
        public bool ObtenirParametresSysteme(ref string nomAppareil, ref string adresseIP, ref string version, ref string numeroSerie)
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "get"),
                    new JProperty("path", "/system/system_settings")
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseParametresSysteme>(reponse);

                // Missing fields become empty strings and the method returns true without checking
                // a status field.
                nomAppareil = resultat.NomAppareil ?? "";
                adresseIP = resultat.Adresse ?? "";
                version = resultat.Version ?? "";
                numeroSerie = resultat.NumeroSerie ?? "";
                return true;
            }
            catch
            {
                nomAppareil = "";
                adresseIP = "";
                version = "";
                numeroSerie = "";
                return false;
            }
        }

        /// <summary>
        /// Obtient l'heure système de l'imprimante.
        /// </summary>
        /// <param name="dateHeure">Date et heure de l'imprimante</param>
        /// <returns>True si l'opération réussit</returns>
        public bool ObtenirHeureSysteme(ref DateTime dateHeure)
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "get"),
                    new JProperty("path", "/system/date_get")
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseHeureSysteme>(reponse);

                // The DateTime constructor throws on out-of-range parts, for example month 0, and
                // the method then returns false with MinValue.
                dateHeure = new DateTime(resultat.Annee, resultat.Mois, resultat.Jour, 
                    resultat.Heure, resultat.Minute, resultat.Seconde);
                return true;
            }
            catch
            {
                dateHeure = DateTime.MinValue;
                return false;
            }
        }

        /// <summary>
        /// Définit l'heure système de l'imprimante.
        /// </summary>
        /// <param name="dateHeure">Nouvelle date et heure</param>
        /// <returns>True si l'opération réussit</returns>
        public bool DefinirHeureSysteme(DateTime dateHeure)
        {
            try
            {
                JObject commande = new JObject(
                    new JProperty("request_type", "put"),
                    new JProperty("path", "/system/date_set"),
                    new JProperty("year", dateHeure.Year),
                    new JProperty("month", dateHeure.Month),
                    new JProperty("day", dateHeure.Day),
                    new JProperty("hour", dateHeure.Hour),
                    new JProperty("minute", dateHeure.Minute),
                    new JProperty("second", dateHeure.Second)
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStandard>(reponse);

                return resultat.Statut == "ok";
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Méthodes pour texte/image dynamique

        /// <summary>
        /// Envoie un texte dynamique depuis un fichier bitmap.
        /// </summary>
        /// <param name="nomSource">Nom de la source de données</param>
        /// <param name="cheminBitmap">Chemin vers le fichier bitmap</param>
        /// <param name="parametreAlgorithme">Paramètre de l'algorithme d'impression</param>
        /// <returns>True si l'envoi réussit</returns>
        public bool EnvoyerTexteDynamique(string nomSource, string cheminBitmap, int parametreAlgorithme = 1)
        {
            try
            {
                // Charger l'image BMP
                string imageBase64 = ConvertirBitmapEnBase64(cheminBitmap);
                // Decoded only to get the raw byte count sent as "size".
                byte[] donneesBitmap = Convert.FromBase64String(imageBase64);

                JObject commande = new JObject(
                    new JProperty("request_type", "post"),
                    new JProperty("path", "/engine/download_image"),
                    new JProperty("parm", parametreAlgorithme),
                    new JProperty("size", donneesBitmap.Length),
                    new JProperty("name", nomSource),
                    new JProperty("content", imageBase64)
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStandard>(reponse);

                return resultat.Statut == "ok";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Envoie une image dynamique depuis un fichier bitmap.
        /// </summary>
        /// <param name="nomSource">Nom de la source de données</param>
        /// <param name="cheminBitmap">Chemin vers le fichier bitmap</param>
        /// <param name="parametreAlgorithme">Paramètre de l'algorithme d'impression</param>
        /// <returns>True si l'envoi réussit</returns>
        public bool EnvoyerImageDynamique(string nomSource, string cheminBitmap, int parametreAlgorithme = 1)
        {
            try
            {
                // Charger l'image BMP
                string imageBase64 = ConvertirBitmapEnBase64(cheminBitmap);

                byte[] donneesImage = Convert.FromBase64String(imageBase64);

                JObject commande = new JObject(
                    new JProperty("request_type", "post"),
                    new JProperty("path", "/engine/download_image"),
                    new JProperty("parm", parametreAlgorithme),
                    new JProperty("size", donneesImage.Length),
                    new JProperty("name", nomSource),
                    new JProperty("content", imageBase64)
                );

                string reponse = EnvoyerCommande(commande.ToString(Formatting.None));
                var resultat = JsonConvert.DeserializeObject<ReponseStandard>(reponse);

                return resultat.Statut == "ok";
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Méthodes utilitaires

        /// <summary>
        /// Génère un hash aléatoire.
        /// </summary>
        private int ObtenirHashAleatoire()
        {
            lock (_verrou)
            {
                // Creation is lazy and guarded by the lock; Next itself is called outside the
                // lock.
                if (_aleatoire == null)
                    _aleatoire = new Random();
            }
            // Next's upper bound is exclusive, so hashes fall in the range 100000 to 999998.
            return _aleatoire.Next(100000, 999999);
        }

        /// <summary>
        /// Convertit une image BMP en base64.
        /// </summary>
        private string ConvertirBitmapEnBase64(string cheminBitmap)
        {
            if (!File.Exists(cheminBitmap))
                throw new FileNotFoundException($"Fichier bitmap non trouvé: {cheminBitmap}");

            byte[] donneesBitmap = File.ReadAllBytes(cheminBitmap);

            // Vérifier l'en-tête BMP
            if (donneesBitmap.Length < 54 || donneesBitmap[0] != 0x42 || donneesBitmap[1] != 0x4D)
                throw new Exception("Le fichier n'est pas un BMP valide. L'en-tête BMP est manquant.");

            // Convertir en base64
            return Convert.ToBase64String(donneesBitmap);
        }

        /// <summary>
        /// Convertit un bitmap en noir et blanc.
        /// </summary>
        public bool ConvertirBmpEnMonochrome(string cheminSource, string cheminDestination, byte seuilNoirBlanc = 128)
        {
            try
            {
                byte[] donnees = File.ReadAllBytes(cheminSource);

                // Vérifier l'en-tête BMP
                if (donnees.Length < 54 || donnees[0] != 0x42 || donnees[1] != 0x4D)
                    return false;

                // Reads the pixel data offset, width, height and bit depth from their fixed
                // positions in the BITMAPINFOHEADER layout. This relies on the length check above,
                // which guarantees at least 54 bytes.
                int offsetDonnees = BitConverter.ToInt32(donnees, 10);
                int largeur = BitConverter.ToInt32(donnees, 18);
                int hauteur = Math.Abs(BitConverter.ToInt32(donnees, 22));
                short profondeurCouleur = BitConverter.ToInt16(donnees, 28);

                // Si déjà monochrome, simple copie
                if (profondeurCouleur == 1)
                {
                    File.Copy(cheminSource, cheminDestination, true);
                    return true;
                }

                // Calculer le padding (les lignes doivent être multiples de 4 octets)
                int largeurLigneBMPDestination = (largeur + 31) / 32 * 4;
                int tailleDonnees = largeurLigneBMPDestination * hauteur;
                // 54 bytes of file and DIB headers plus 8 bytes for the two-entry palette; this is
                // why the pixel offset written below is 62.
                int tailleTotale = 54 + 8 + tailleDonnees;

                // Créer le nouveau fichier bitmap monochrome
                using (MemoryStream flux = new MemoryStream())
                using (BinaryWriter ecrivain = new BinaryWriter(flux))
                {
                    // En-tête BMP
                    ecrivain.Write((ushort)0x4D42); // 'BM'
                    ecrivain.Write(tailleTotale);
                    ecrivain.Write(0);
                    // The pixel data offset is 62 bytes: 14 for the file header, 40 for the DIB
                    // header and 8 for the palette.
                    ecrivain.Write(62);

                    // En-tête DIB
                    ecrivain.Write(40);
                    ecrivain.Write(largeur);
                    // Hauteur signée de la source : les lignes gardent leur ordre, de bas en haut ou de haut en bas.
                    ecrivain.Write(BitConverter.ToInt32(donnees, 22));
                    ecrivain.Write((short)1);
                    ecrivain.Write((short)1); // 1 bit par pixel
                    ecrivain.Write(0);
                    ecrivain.Write(tailleDonnees);
                    ecrivain.Write(0);
                    ecrivain.Write(0);
                    // Two colours are used, which matches the two-entry palette written below.
                    ecrivain.Write(2);
                    ecrivain.Write(0);

                    // Palette monochrome (blanc, noir)
                    ecrivain.Write((byte)255);
                    ecrivain.Write((byte)255);
                    ecrivain.Write((byte)255);
                    ecrivain.Write((byte)0);
                    ecrivain.Write((byte)0);
                    ecrivain.Write((byte)0);
                    ecrivain.Write((byte)0);
                    ecrivain.Write((byte)0);

                    // Convertir les pixels
                    int nbOctetsParPixel = profondeurCouleur / 8;
                    if (nbOctetsParPixel == 0)
                        nbOctetsParPixel = 1;

                    // Source rows are padded to 4 bytes, e.g. 100 px at 24 bpp: (2400+31)/32*4 =
                    // 300 bytes per row. The row stride must use this padded width or every row
                    // after the first is misread.
                    int largeurLigneBMPSource = (largeur * profondeurCouleur + 31) / 32 * 4;

                    // Lignes copiées dans l'ordre stocké : l'image n'est pas retournée.
                    for (int ligne = 0; ligne < hauteur; ligne++)
                    {
                        // The bit packing state is reset for every row, so no row ever starts
                        // mid-byte.
                        byte octet = 0;
                        int bitActuel = 7;
                        int octetsEcrits = 0;

                        for (int colonne = 0; colonne < largeur; colonne++)
                        {
                            // Position = data offset + row * padded stride + column * bytes per
                            // pixel. At 32 bpp nbOctetsParPixel is 4, so the alpha byte is
                            // skipped.
                            int positionPixel = offsetDonnees + ligne * largeurLigneBMPSource + colonne * nbOctetsParPixel;
                            int gris;

                            if (profondeurCouleur == 24 || profondeurCouleur == 32)
                            {
                                byte bleu = donnees[positionPixel];
                                byte vert = donnees[positionPixel + 1];
                                byte rouge = donnees[positionPixel + 2];
                                // Plain average of the three channels, e.g. R=200, G=100, B=30
                                // gives 110, which is black with the default threshold of 128.
                                gris = (rouge + vert + bleu) / 3;
                            }
                            else if (profondeurCouleur == 8)
                            {
                                // At 8 bpp the stored byte is used directly as the grey level; no
                                // palette lookup is done.
                                gris = donnees[positionPixel];
                            }
                            else
                            {
                                // Depths other than 8, 24 or 32 get a fixed grey of 128. With the
                                // default threshold this is not below it, so those pixels come out
                                // white.
                                gris = 128;
                            }

                            // A set bit selects palette index 1, which is black. Pixels strictly
                            // below the threshold turn black, and a pixel equal to the threshold
                            // stays white.
                            if (gris < seuilNoirBlanc)
                            {
                                // Pixels are packed from the most significant bit, so the leftmost
                                // pixel lands in bit 7.
                                octet |= (byte)(1 << bitActuel);
                            }

                            bitActuel--;
                            if (bitActuel < 0)
                            {
                                ecrivain.Write(octet);
                                octetsEcrits++;
                                octet = 0;
                                bitActuel = 7;
                            }
                        }

                        // Flushes a partly filled last byte when the width is not a multiple of 8.
                        // Its unused low bits stay 0, which is white.
                        if (bitActuel < 7)
                        {
                            ecrivain.Write(octet);
                            octetsEcrits++;
                        }

                        // Pads each row out to largeurLigneBMPDestination so the row length matches the
                        // stride declared in the header.
                        while (octetsEcrits < largeurLigneBMPDestination)
                        {
                            ecrivain.Write((byte)0);
                            octetsEcrits++;
                        }
                    }

                    File.WriteAllBytes(cheminDestination, flux.ToArray());
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Méthodes de conversion

        private short Uint16VersChaine(ushort Nombre16, ref string ChaineNombre)
        {
            ChaineNombre = null;
            try
            {
                ushort val;
                int i = 0;
                do
                {
                    // Extracts the high byte first, then the low byte, one char each: 0x1234 gives
                    // chars 0x12 then 0x34.
                    val = (ushort)((ushort)(Nombre16 >> (8 - 8 * i & 15)) & 255);
                    ChaineNombre += Conversions.ToString(Strings.ChrW(val));
                    i++;
                } while (i <= 1);
                return 1;
            }
            catch
            {
                return -1;
            }
        }

        private short Uint32VersChaine(uint Nombre32, ref string ChaineNombre)
        {
            ChaineNombre = null;
            try
            {
                uint val;
                int i = 0;
                do
                {
                    // Big-endian order: byte 3 first, down to byte 0.
                    val = (Nombre32 >> 24 - 8 * i) & 255;
                    ChaineNombre += Conversions.ToString(Strings.ChrW((int)val));
                    i++;
                } while (i <= 3);
                return 1;
            }
            catch
            {
                return -1;
            }
        }

        private short ChaineVersUint16(string ChaineNombre, ref ushort Nombre16)
        {
            try
            {
                Nombre16 = 0;
                int i = 1;
                do
                {
                    // Reads the first two chars as big-endian bytes, keeping only the low 8 bits
                    // of each.
                    Nombre16 = (ushort)(Nombre16 << 8);
                    Nombre16 = (ushort)((int)Nombre16 + (Strings.AscW(Strings.Mid(ChaineNombre, i, 1)) & 255));
                    i++;
                } while (i <= 2);
                return 1;
            }
            catch
            {
                return -1;
            }
        }

        private short ChaineVersUint32(string ChaineNombre, ref uint Nombre32)
        {
            try
            {
                Nombre32 = 0u;
                int i = 1;
                do
                {
                    // Four chars, most significant first; for example chars 0x01,0x02,0x03,0x04
                    // give 0x01020304.
                    Nombre32 = Nombre32 << 8;
                    Nombre32 = (uint)((long)Nombre32 + (Strings.AscW(Strings.Mid(ChaineNombre, i, 1)) & 255));
                    i++;
                } while (i <= 4);
                return 1;
            }
            catch
            {
                return -1;
            }
        }

        private short LittleEndian(ref string Chaine)
        {
            short r;
            string nouvelleListe = null;
            string ListeOrigine = Chaine;
            try
            {
                // Reverses the whole string one char at a time; an empty input leaves Chaine null.
                for (int i = Strings.Len(ListeOrigine); i >= 1; i += -1)
                {
                    nouvelleListe += Strings.Mid(ListeOrigine, i, 1);
                }
                Chaine = nouvelleListe;
                r = 1;
            }
            catch
            {
                r = -1;
            }
            return r;
        }

        #endregion

        #region Destructeur

        private bool valeurDisposee;

        protected virtual void Dispose(bool disposition)
        {
            // Makes repeated Dispose calls harmless.
            if (!valeurDisposee)
            {
                if (disposition)
                {
                    Deconnecter();
                }
                valeurDisposee = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposition: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
