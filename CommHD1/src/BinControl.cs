/*
 * Builds control frames from a big-endian target ID, the command byte, the control group byte, a
 * two-byte little-endian data length and optional data. BinCRC16 then prepends the checksum, and
 * SC and EC wrap the result. Unknown command codes give null, and so does a zero ID in every case
 * except the one carrying Retard.
 */
using System;
using Microsoft.VisualBasic;

namespace CommHD1
{
    internal static class BinControl
    {
        private const string SOC = "SC";
        private const string EOC = "EC";

        /// <summary>
        /// Construit une trame commande de contrôle (0x02, 0x05, 0x06, 0x09)
        /// </summary>
        /// <param name="NumCommande">Code commande</param>
        /// <param name="ID_HD1">Cible</param>
        /// <param name="Retard">Pour la commande 0x02 — délai, little-endian</param>
        public static string Message(byte NumCommande, uint ID_HD1, ushort Retard = 0)
        {
            string Message = null;
            string LongueurData = "\0\0";
            string Data = null;

            switch (NumCommande)
            {
                case HD1.CtlMessage:
                    {
                        // Retard is stored low byte first, so 0x0102 becomes data bytes 02 01.
                        ushort Valeur = (ushort)(Retard & 0xFF);
                        Data += Convert.ToString((char)Valeur);
                        Valeur = (ushort)(Retard & 0xFF00);
                        Valeur >>= 8;
                        Data += Convert.ToString((char)Valeur);
                        for (int i = 1; i <= 10; i++)
                            Data += "\0";
                        // This is the same fixed block as command 0x05. Data totals 2 + 10 + 11 =
                        // 23 bytes, so the length field is 17 00.
                        Data += "\u000B" + "\0" + "ZALRETOR" + "\0";
                        // Only the low byte of the length comes from Data.Length; the high byte is
                        // a fixed zero, which covers data up to 255 chars.
                        LongueurData = Convert.ToString((char)Data.Length) + "\0";
                    }
                    break;

                case HD1.CtlStart:
                    if (ID_HD1 == 0 | ID_HD1 > UInt32.MaxValue)
                        return null;
                    Data = "\u000B" + "\0" + "ZALRETOR" + "\0";
                    // The 11-char block gives the length field 0B 00.
                    LongueurData = Convert.ToString((char)Data.Length) + "\0";
                    break;

                case HD1.CtlStop:
                    if (ID_HD1 == 0 | ID_HD1 > UInt32.MaxValue)
                        return null;
                    // There is no data, so the length keeps its 00 00 default and the null Data
                    // adds nothing when concatenated.
                    Data = null;
                    break;

                case 0x09:
                    if (ID_HD1 == 0 | ID_HD1 > UInt32.MaxValue)
                        return null;
                    Data = null;
                    break;

                default:
                    return null;
            }

            string MsgID = null;
            BinConvert.Uint32VersChaine(ID_HD1, ref MsgID);
            // Without data, this part is 4 + 1 + 1 + 2 = 8 chars before the checksum is prepended.
            Message = MsgID + Convert.ToString((char)NumCommande) + Convert.ToString((char)HD1.GroupeControle) + LongueurData + Data;
            BinCRC.BinCRC16(ref Message);
            Message = SOC + Message + EOC;
            return Message;
        }
    }
}
