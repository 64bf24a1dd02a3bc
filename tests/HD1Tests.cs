using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using CommHD1;
using HD1Stub;
using Xunit;

namespace Tests;

/// <summary>
/// CommHD1.HD1 tel que HD1Manager l'appelle, contre le stand-in HD1Stub sur un port libre.
/// </summary>
public class HD1Tests : IDisposable
{
    private const uint NumSerie = 12345678;
    private readonly SimulateurHD1 _simulateur = new SimulateurHD1(NumSerie);
    private readonly HD1 _hd1 = new HD1();
    private TcpClient _client = new TcpClient();
    /// <summary>
    /// Set by Init_HD1 through ref and passed to every later call.
    /// </summary>
    private uint _id;

    public HD1Tests()
    {
        _simulateur.Demarrer();
        _hd1.Port = _simulateur.Port;
    }

    public void Dispose()
    {
        _hd1.Deconnecter(ref _client);
        _simulateur.Arreter();
    }

    private int Connecter()
    {
        string erreur = "";
        return _hd1.Init_HD1(ref _client, "127.0.0.1", ref _id, ref erreur);
    }

    /// <summary>BMP 1 bit (palette blanc, noir) avec une diagonale noire.</summary>
    private static byte[] ImageBMP(int largeur, int hauteur)
    {
        // Each BMP row is padded to a multiple of 4 bytes: a width of 400 gives (400 + 31) / 32 *
        // 4 = 52 bytes, for 50 bytes of pixels.
        int ligne = (largeur + 31) / 32 * 4;
        // 62 bytes = 14-byte file header + 40-byte info header + a palette of two 4-byte entries.
        byte[] bmp = new byte[62 + ligne * hauteur];
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        bmp[10] = 62; bmp[14] = 40;
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), largeur);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), hauteur);
        // The planes field is at offset 26 and bits per pixel at offset 28;
        // StartPrint_TraduitLesNack later sets 8 there to make a non-1-bit image.
        bmp[26] = 1; bmp[28] = 1;
        // Palette entry 0 is white. Entry 1, at 58, stays zero and is black, so a set bit draws
        // black.
        bmp[54] = bmp[55] = bmp[56] = 0xFF;
        for (int y = 0; y < hauteur && y < largeur; y++)
            bmp[62 + y * ligne + y / 8] |= (byte)(0x80 >> (y % 8));
        return bmp;
    }

    private (int res, uint compteur, short statut) Statut()
    {
        uint compteur = 0; short statut = 0;
        int res = _hd1.InfosImpression_HD1(ref _client, _id, ref compteur, ref statut);
        return (res, compteur, statut);
    }

    [Fact]
    public void Connexion_LitLeNumeroDeSerie()
    {
        Assert.Equal(1, Connecter());
        string numSerie = "";
        Assert.Equal(1, _hd1.NumSerie_HD1(_id, ref numSerie));
        Assert.Equal(NumSerie.ToString(), numSerie);

        _hd1.Deconnecter(ref _client);
        Assert.False(_client.Connected);
        // Client fermé: code -1, celui d'une connexion perdue pour HD1Manager
        Assert.Equal(-1, Statut().res);
    }

    [Fact]
    public void InfosImpression_LitCompteurEtStatut()
    {
        // 70000 is above 65535, so a counter cut to 16 bits would fail the comparison.
        _simulateur.CompteurProduit = 70000;
        _simulateur.EnImpression = true;
        Assert.Equal(1, Connecter());
        Assert.Equal((1, 70000u, (short)1), Statut());
    }

    [Fact]
    public void InfosEncre_LitPartiesEtPas()
    {
        _simulateur.PartsV = 2;
        _simulateur.PasMax = 5000;
        // Non-integer on purpose, so a lost fractional part fails the comparison.
        _simulateur.PasRestants = 1234.56;
        Assert.Equal(1, Connecter());
        uint partsV = 0; double pasMax = 0; double pasRestants = 0;
        Assert.Equal(1, _hd1.InfosEncre(ref _client, _id, ref partsV, ref pasMax, ref pasRestants));
        Assert.Equal((2u, 5000.0, 1234.56), (partsV, pasMax, pasRestants));
    }

    [Fact]
    public void EnvoiImageEtDepart_LancentLImpression()
    {
        // Plus d'un bloc de BinImage.TailleBloc octets
        byte[] image = ImageBMP(400, 100);
        Assert.Equal(1, Connecter());
        Assert.Equal(1, _hd1.EnvoiMessageImage(ref _client, _id, ref image, 250));
        Assert.Equal(image, _simulateur.Image);
        Assert.Equal(250, _simulateur.Retard);

        Assert.Equal(1, _hd1.StartPrint(ref _client, _id));
        _simulateur.PassageProduit();
        Assert.Equal((1, 1u, (short)1), Statut());
    }

    [Fact]
    public void Arret_ArreteLImpression()
    {
        _simulateur.EnImpression = true;
        Assert.Equal(1, Connecter());
        Assert.Equal(1, _hd1.StopPrint(ref _client, _id));
        Assert.Equal((1, 0u, (short)0), Statut());
    }

    [Fact]
    public void Redemarrage_RefuseLaConnexionPuisRevient()
    {
        _simulateur.DureeRedemarrageMs = 1000;
        _simulateur.EnImpression = true;
        Assert.Equal(1, Connecter());
        Assert.Equal(1, _hd1.RebootHD1(ref _client, _id));
        Assert.False(_simulateur.EnImpression);

        // Connexion refusée pendant le redémarrage: -1, message renseigné, client fermé
        string erreur = "";
        Assert.Equal(-1, _hd1.Init_HD1(ref _client, "127.0.0.1", ref _id, ref erreur));
        Assert.NotEmpty(erreur);
        Assert.False(_client.Connected);

        Stopwatch chrono = Stopwatch.StartNew();
        int res;
        // Polls every 50 ms for up to 5 s, well past the 1000 ms restart.
        while ((res = Connecter()) != 1 && chrono.ElapsedMilliseconds < 5000)
            Thread.Sleep(50);
        Assert.Equal(1, res);
    }

    [Fact]
    public void StartPrint_TraduitLesNack()
    {
        Assert.Equal(1, Connecter());
        // Cartouche vide (NACK 1), déjà en impression (-400)
        byte[] image = ImageBMP(64, 8);
        Assert.Equal(1, _hd1.EnvoiMessageImage(ref _client, _id, ref image, 0));
        _simulateur.PasRestants = 0;
        // A NACK maps to -1000 minus its code: NACK 1 gives -1001 and NACK 8 gives -1008.
        Assert.Equal(-1001, _hd1.StartPrint(ref _client, _id));
        _simulateur.PasRestants = 10;
        Assert.Equal(1, _hd1.StartPrint(ref _client, _id));
        Assert.Equal(HD1.DejaEnImpression, _hd1.StartPrint(ref _client, _id));

        // Une image qui n'est pas un BMP 1 bit est refusée (NACK 8)
        image[28] = 8;
        Assert.Equal(-1008, _hd1.EnvoiMessageImage(ref _client, _id, ref image, 0));
        Assert.Null(_simulateur.Image);
    }

    [Fact]
    public void ReponseIncoherente_RenvoieMoins4SansPerdreLaConnexion()
    {
        Assert.Equal(1, Connecter());
        // CRC faux
        _simulateur.Alteration = r => { r[2] ^= 0xFF; return r; };
        Assert.Equal(-4, Statut().res);
        // Réponse tronquée
        _simulateur.Alteration = r => r[..10];
        Assert.Equal(-4, Statut().res);
        _simulateur.Alteration = null;
        // Same client as the failed calls, so a -4 must leave the connection usable.
        Assert.Equal(1, Statut().res);
    }

    [Fact]
    public void IdZero_NEnvoieRienEtNeConnectePas()
    {
        Assert.Equal(1, Connecter());
        // Frames counted beforehand prove that the id 0 call sends nothing.
        int trames = _simulateur.TramesRecues;
        uint compteur = 0; short statut = 0;
        Assert.Equal(-1, _hd1.InfosImpression_HD1(ref _client, 0, ref compteur, ref statut));
        Assert.Equal(trames, _simulateur.TramesRecues);

        // Une imprimante qui répond avec l'ID 0 n'est pas identifiée
        using SimulateurHD1 sansId = new SimulateurHD1(0);
        sansId.Demarrer();
        // Later connections go to the second simulator; the using disposes it, and Dispose still
        // stops the first one.
        _hd1.Port = sansId.Port;
        Assert.Equal(-4, Connecter());
        Assert.False(_client.Connected);
    }
}
