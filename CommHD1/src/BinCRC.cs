/*
 * Sums a string as little-endian 16-bit words and prepends the low 16 bits of the sum, low byte
 * first. The frame builders call it before adding SC and EC. Returns 1, or -1 on a caught
 * exception.
 */
using System;
using Microsoft.VisualBasic;

namespace CommHD1
{
    internal static class BinCRC
    {
        public static short BinCRC16(ref string Chaine)
        {
            uint CRC16_1 = 0;
            string Sortie;
            string ChainePaire = Chaine;

            try
            {
                while ((Strings.Len(ChainePaire) % 2) > 0)
                {
                    ChainePaire += "\0";
                }

                for (int i = 1; i <= Strings.Len(ChainePaire); i += 2)
                {
                    CRC16_1 += (uint)(Strings.AscW(Strings.Mid(ChainePaire, i + 1, 1)) << 8);
                    CRC16_1 += (uint)(Strings.AscW(Strings.Mid(ChainePaire, i, 1)));
                }

                CRC16_1 &= 0xFFFF;

                // Padding affects only the sum: "\x01\x02\x03" sums to 0x0201 + 0x0003 = 0x0204,
                // and the string gains the prefix 04 02.
                Sortie = Convert.ToString((char)(CRC16_1 & 0xFF)) + Convert.ToString((char)((CRC16_1 & 0xFF00) >> 8));
                Chaine = Sortie + Chaine;
                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
