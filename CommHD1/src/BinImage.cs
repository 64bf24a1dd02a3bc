using System;
using System.Text;

namespace CommHD1
{
    /// <summary>
    /// Trames de transfert d'image, groupe 0x04 (entre les contrôles 0x03 et le système 0x05),
    /// commande 0x01 (HD1.CmdBlocImage). Même format que les autres trames :
    /// SC + CRC(16, LE) + ID(4o) + 01 + 04 + longueur(2o, LE) + données + EC, où les données sont
    /// position(4o, LE) + taille totale(4o, LE) + bloc (au plus TailleBloc octets du fichier BMP).
    /// La longueur tient sur ses deux octets, contrairement aux autres trames qui n'écrivent que
    /// l'octet bas.
    /// </summary>
    internal static class BinImage
    {
        private const string SOC = "SC";
        private const string EOC = "EC";

        /// <summary>Nombre maximal d'octets d'image par trame.</summary>
        public const int TailleBloc = 4096;

        /// <summary>
        /// Construit une trame bloc d'image. Retourne null pour un ID à 0 ou une position hors du fichier.
        /// </summary>
        /// <param name="ID_HD1">Cible</param>
        /// <param name="Image">Fichier BMP complet</param>
        /// <param name="Position">Position du bloc dans le fichier</param>
        public static string Message(uint ID_HD1, byte[] Image, int Position)
        {
            if (ID_HD1 == 0)
                return null;
            int Taille = Math.Min(TailleBloc, Image.Length - Position);
            if (Position < 0 | Taille <= 0)
                return null;

            string Champ = null;
            string Data;
            // Position et taille totale: chaînes big-endian retournées en little-endian
            BinConvert.Uint32VersChaine((uint)Position, ref Champ);
            BinConvert.LittleEndian(ref Champ);
            Data = Champ;
            BinConvert.Uint32VersChaine((uint)Image.Length, ref Champ);
            BinConvert.LittleEndian(ref Champ);
            Data += Champ;
            // Chaque octet devient le caractère de même code 0-255, comme dans BinTCPIP
            Data += Encoding.Latin1.GetString(Image, Position, Taille);
            string LongueurData = Convert.ToString((char)(Data.Length & 0xFF)) + Convert.ToString((char)(Data.Length >> 8));

            string MsgID = null;
            BinConvert.Uint32VersChaine(ID_HD1, ref MsgID);
            string Message = MsgID + Convert.ToString((char)HD1.CmdBlocImage) + Convert.ToString((char)HD1.GroupeImage) + LongueurData + Data;
            BinCRC.BinCRC16(ref Message);
            Message = SOC + Message + EOC;
            return Message;
        }
    }
}
