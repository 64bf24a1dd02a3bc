/*
 * Pulls fields from received strings at fixed 1-based positions via Strings.Mid. Some methods read
 * raw bytes, one per char; others read hex text, two digits per byte, through Val. Four-byte raw
 * values are built big-endian and then byte-reversed, which amounts to reading them little-endian.
 */
using System;
using Microsoft.VisualBasic;

namespace CommHD1
{
    internal static class BinDecode
    {
        public static string GetSN(uint ID_HD1)
        {
            uint SN = 0;
            for (int i = 0; i <= 3; i++)
            {
                // Math.Pow(16, 2k) is 256^k, so the ID's low byte ends up highest: 0x01000000
                // gives "1".
                SN = (uint)(SN + (ID_HD1 & 0xFF) * Math.Pow(16, (2 * (3 - i))));
                ID_HD1 >>= 8;
            }
            return Convert.ToString(SN);
        }

        public static uint GetSystemSN(string Chaine)
        {
            uint SN = 0;
            for (int i = 5; i <= 8; i++)
            {
                SN <<= 8;
                SN = (uint)(SN + Strings.AscW(Strings.Mid(Chaine, i, 1)));
            }
            return SN;
        }

        public static string GetIP(string Chaine)
        {
            string IP = "";
            Chaine = Strings.Mid(Chaine, 29, 8);
            for (int i = 1; i <= 7; i += 2)
            {
                IP = IP + Convert.ToString(Conversion.Val("&H" + Strings.Mid(Chaine, i, 2)));
                if (i != 7)
                {
                    IP += ".";
                }
            }
            return IP;
        }

        public static string GetNAME(string Chaine)
        {
            // The length is little-endian at chars 23 and 24, minus one: bytes 05 00 read 4 chars
            // starting at char 25.
            int Taille = (Strings.AscW(Strings.Mid(Chaine, 24, 1)) << 8) + (Strings.AscW(Strings.Mid(Chaine, 23, 1)) - 1);
            return Strings.Mid(Chaine, 25, Taille);
        }

        public static uint CompteurProduit(string ChaineRx)
        {
            uint Valeur;
            string Chaine;
            uint Valeur1 = 0;
            uint Sortie = 0;

            try
            {
                Chaine = Strings.Mid(ChaineRx, 15, 4);

                for (int i = 0; i <= 3; i++)
                {
                    Valeur = (uint)(Strings.AscW(Strings.Mid(Chaine, i + 1, 1)));
                    Valeur <<= (8 * (3 - i));
                    Valeur1 += Valeur;
                }

                // Reverses the bytes built above, so chars 01 00 00 00 give 1. Any exception, such
                // as a string shorter than 18 chars, yields 0.
                for (int i = 0; i <= 3; i++)
                {
                    Valeur = Valeur1 & 0xFF;
                    Valeur = (uint)(Math.Round(Valeur * Math.Pow(16, (2 * (3 - i)))));
                    Sortie += Valeur;
                    Valeur1 >>= 8;
                }

                return Sortie;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static ushort StatusImpression(string ChaineRx)
        {
            try
            {
                // AscW looks only at the first of the two chars taken, so this is the code of char
                // 19. 0xFFFF comes back when the string is too short.
                return (ushort)Strings.AscW(Strings.Mid(ChaineRx, 19, 2));
            }
            catch (Exception)
            {
                return 0xFFFF;
            }
        }

        public static double Encre(short Commande, string Chaine)
        {
            string MaChaine;
            uint DebutChaine;
            uint Diviseur = 1;
            uint Valeur1 = 0;
            double Sortie = 0;
            uint Valeur;

            // Each command selects a four-byte field. Commands 3 and 4 are scaled by 1/100, and
            // any other value returns 0.
            switch (Commande)
            {
                case 0x01:
                    DebutChaine = 15;
                    break;
                case 0x02:
                    DebutChaine = 19;
                    break;
                case 0x03:
                    DebutChaine = 23;
                    Diviseur = 100;
                    break;
                case 0x04:
                    DebutChaine = 27;
                    Diviseur = 100;
                    break;
                default:
                    return Convert.ToDouble(null);
            }

            MaChaine = Strings.Mid(Chaine, (int)DebutChaine, 4);

            for (int i = 0; i <= 3; i++)
            {
                Valeur = (uint)(Strings.AscW(Strings.Mid(MaChaine, i + 1, 1)));
                Valeur <<= (8 * (3 - i));
                Valeur1 += Valeur;
            }

            for (int i = 0; i <= 3; i++)
            {
                Valeur = Valeur1 & 0xFF;
                Valeur = (uint)(Math.Round(Valeur * Math.Pow(16, (2 * (3 - i)))));
                Sortie += Valeur;
                Valeur1 >>= 8;
            }

            // With command 3, bytes 10 27 00 00 at char 23 give 0x2710 = 10000, then 100.0. There
            // is no catch here, so a short string throws to the caller.
            Sortie /= Diviseur;
            return Sortie;
        }

        public static string GetMsgName(string Chaine)
        {
            string ChaineRetour = "";
            // Chars 37 and 38 hold the name length as two hex digits, and the name's hex pairs
            // start at char 41: "03" and "414243" give "ABC".
            short ValeurOctets = (short)(Math.Round(Conversion.Val("&H" + Strings.Mid(Chaine, 37, 2))));
            int Longueur = 2 * ValeurOctets;
            for (int i = 1; i <= Longueur; i += 2)
            {
                ChaineRetour = ChaineRetour + Convert.ToString(Strings.Chr((int)(Math.Round(Conversion.Val("&H" + Strings.Mid(Chaine, 40 + i, 2))))));
            }
            return ChaineRetour;
        }

        public static string GetMsgPrintCount(string Chaine)
        {
            // The two hex byte pairs are swapped, so "1000" at char 29 reads as 0x0010, giving
            // "16".
            return Convert.ToString(Conversion.Val("&H" + Strings.Mid(Chaine, 31, 2) + Strings.Mid(Chaine, 29, 2)));
        }
    }
}
