/*
 * Converts between unsigned integers and strings that hold one byte per char, high byte first, and
 * reverses a string's char order. Results come back through ref parameters, and each method
 * returns 1, or -1 when an exception is caught. The frame builders use Uint32VersChaine to write
 * the target ID.
 */
using System;
using Microsoft.VisualBasic;

namespace CommHD1
{
    internal static class BinConvert
    {
        // Int16 --> string
        public static short Uint16VersChaine(ushort Nombre16, ref string ChaineNombre)
        {
            ChaineNombre = null;
            try
            {
                ushort Valeur;
                for (int i = 0; i <= 1; i++)
                {
                    // The shift is 8 and then 0, so 0x1234 gives chars 12 then 34.
                    Valeur = (ushort)(((ushort)(Nombre16 >> ((8 - 8 * i) & 0xF))) & 0xFF);
                    ChaineNombre = ChaineNombre + Convert.ToString((char)Valeur);
                }
                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // UInt32 --> string
        public static short Uint32VersChaine(uint Nombre32, ref string ChaineNombre)
        {
            ChaineNombre = null;
            try
            {
                uint Valeur;
                for (int i = 0; i <= 3; i++)
                {
                    // 0x0A0B0C0D gives chars 0A 0B 0C 0D.
                    Valeur = (Nombre32 >> (24 - 8 * i)) & 0xFF;
                    ChaineNombre = ChaineNombre + Convert.ToString((char)Valeur);
                }
                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // chaine --> UInt16
        public static short ChaineVersUint16(string ChaineNombre, ref ushort Nombre16)
        {
            try
            {
                Nombre16 = 0;
                for (int i = 1; i <= 2; i++)
                {
                    Nombre16 <<= 8;
                    // Each char is cut to its low byte. With fewer than two chars, AscW throws on
                    // the empty Mid result, and -1 is returned with Nombre16 partly built.
                    Nombre16 = (ushort)(Nombre16 + ((ushort)Strings.AscW(Strings.Mid(ChaineNombre, i, 1)) & 0xFF));
                }
                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // chaine --> UInt32
        public static short ChaineVersUint32(string ChaineNombre, ref uint Nombre32)
        {
            try
            {
                Nombre32 = 0;
                for (int i = 1; i <= 4; i++)
                {
                    Nombre32 <<= 8;
                    // Only the first four chars are read, big-endian, matching Uint32VersChaine; a
                    // longer string is not an error.
                    Nombre32 = (Nombre32) + ((uint)Strings.AscW(Strings.Mid(ChaineNombre, i, 1)) & 0xFF);
                }
                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static short LittleEndian(ref string Chaine)
        {
            try
            {
                string ChaineCirc = null;
                // Builds the reversed copy char by char, so "\x12\x34" becomes "\x34\x12". An
                // empty input ends as null because ChaineCirc is never assigned.
                for (int i = Strings.Len(Chaine); i >= 1; i--)
                {
                    ChaineCirc = ChaineCirc + Strings.Mid(Chaine, i, 1);
                }
                Chaine = ChaineCirc;
                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
