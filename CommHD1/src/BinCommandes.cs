using System;
using Microsoft.VisualBasic;

namespace CommHD1
{
    /// <summary>
    /// Frames for commands 0x01 to 0x04 all carry 0x02 after the command byte. Any other code
    /// returns null.
    /// </summary>
    internal static class BinCommandes
    {
        private const string SOC = "SC";
        private const string EOC = "EC";

        /// <summary>
        /// Construit une trame commande (commandes 01..04) pour les HD1.
        /// Retourne une chaîne binaire: SC + CRC(16) + ID(4o) + NumCmd + 02 + longueur(2o) + données + EC
        /// </summary>
        /// <param name="NumCommande">1..4</param>
        /// <param name="ID_HD1">Cible HD1 (4 octets en chaine) — forcé à 0 pour cmd01</param>
        /// <param name="NomHD1">Pour cmd03 (modifier nom) — max 8 caractères</param>
        public static string Message(byte NumCommande, uint ID_HD1, string NomHD1 = null)
        {
            string Message = null;
            string LongueurData = "\0\0";
            string Data = null;

            switch (NumCommande)
            {
                case HD1.CmdIdentification:
                    // Command 0x01 is the only one here sent with ID 0. The others reject 0.
                    ID_HD1 = 0;
                    break;

                case HD1.CmdInfosImpression:
                    if (ID_HD1 == 0 | ID_HD1 > UInt32.MaxValue)
                        return null;
                    break;

                case 0x03:
                    if (ID_HD1 == 0 | ID_HD1 > UInt32.MaxValue)
                        return null;
                    if (Strings.Len(NomHD1) == 0 | Strings.Len(NomHD1) > 8)
                        return null;
                    NomHD1 += "\0";
                    // The name field is a two-byte little-endian length, which counts the added
                    // NUL, followed by the name. For "ABC" the data is 04 00 'A' 'B' 'C' 00.
                    Data = Convert.ToString((char)NomHD1.Length) + "\0" + NomHD1;
                    // The length goes low byte first, with the high byte fixed at 0. For "ABC" it
                    // is 06 00.
                    LongueurData = Convert.ToString((char)Data.Length) + "\0";
                    break;

                case HD1.CmdInfosEncre:
                    if (ID_HD1 == 0 | ID_HD1 > UInt32.MaxValue)
                        return null;
                    Data = null;
                    break;

                default:
                    return null;
            }

            string MsgID = null;
            BinConvert.Uint32VersChaine(ID_HD1, ref MsgID);
            // The checksum covers ID through data only and is prepended. SC and EC are added
            // afterwards, so they are not covered.
            Message = MsgID + Convert.ToString((char)NumCommande) + Convert.ToString((char)HD1.GroupeCommande) + LongueurData + Data;

            // CRC16 (LE)
            BinCRC.BinCRC16(ref Message);

            Message = SOC + Message + EOC;
            return Message;
        }
    }
}
