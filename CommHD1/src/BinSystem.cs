/*
 * Builds the reboot frame for a nonzero target ID from the big-endian ID, command byte, system
 * group byte and a zero length. BinCRC16 prepends the checksum and SC and EC wrap it; any other
 * command, or ID zero, gives null.
 */
using System;

namespace CommHD1
{
    internal static class BinSystem
    {
        private const string SOC = "SC";
        private const string EOC = "EC";

        /// <summary>Construit la commande systeme 0x01</summary>
        public static string Message(byte NumCommande, uint ID_HD1)
        {
            string Message = null;
            string LongueurData = "\0\0";
            string Data = null;

            if (NumCommande != HD1.SysReboot)
                return null;
            if (ID_HD1 == 0 | ID_HD1 > UInt32.MaxValue)
                return null;

            string MsgID = null;
            BinConvert.Uint32VersChaine(ID_HD1, ref MsgID);
            Message = MsgID + Convert.ToString((char)NumCommande) + Convert.ToString((char)HD1.GroupeSysteme) + LongueurData + Data;

            BinCRC.BinCRC16(ref Message);

            Message = SOC + Message + EOC;
            return Message;
        }
    }
}
