/*
 * Checks a received frame against the frame that was sent and turns the reply into a status code.
 * VerifTrameRx builds a bit score from four checks on fixed 1-based positions: the sequence
 * number, the CRC, the function code and the ACK type. It prints a message when the score reaches
 * 15, then pauses 100 ms. Its return value comes only from the ACK character: 1 for an ACK,
 * otherwise the error code that GestionErreur decodes from character 15 of the reply.
 */
using System;
using System.Threading;
using Microsoft.VisualBasic;

namespace CommHD1;

// ==========================================================================
// BinVerifTrame.cs - Version HD1
// --------------------------------------------------------------------------
// Vérification de cohérence trame reçue et gestion Acknowledge
// Dépendances : BinCRC
// ==========================================================================
internal static class BinVerifTrame
{
    /// <summary>
    /// ChaineRx is passed by ref but is not reassigned here or in GestionErreur.
    /// </summary>
    public static short VerifTrameRx(ref string ChaineRx, string ChaineTx)
    {
        short VerifTrameRx;
        string s;
        byte CoherenceGlobale;
        // Controle de cohérence trame avec numéro de séquence
        CoherenceGlobale = default;
        // Characters 5 to 8 of both frames hold the sequence number; a match adds bit value 8.
        if ((Microsoft.VisualBasic.Strings.Mid(ChaineRx, 5, 4) ?? "") == (Microsoft.VisualBasic.Strings.Mid(ChaineTx, 5, 4) ?? ""))
        {
            unchecked
            {
                CoherenceGlobale += 8;
            }
        }

        // Calcul du CRC sur la trame Rx
        s = Microsoft.VisualBasic.Strings.Mid(ChaineRx, 5, Strings.Len(ChaineRx) - 6);
        // The CRC input runs from character 5 to the second-to-last character. BinCRC16 rewrites s
        // by ref, and its first two characters are compared with Rx characters 3 and 4 for bit
        // value 4. A reply shorter than 6 characters gives Mid a negative length, which throws
        // ArgumentException.
        BinCRC.BinCRC16(ref s);
        // Controle de la vérification CRC
        if ((Strings.Mid(ChaineRx, 3, 2) ?? "") == (Strings.Mid(s, 1, 2) ?? ""))
        {
            unchecked
            {
                CoherenceGlobale += 4;
            }
        }

        // Verification du code fonction
        if ((Microsoft.VisualBasic.Strings.Mid(ChaineRx, 13, 2) ?? "") == (Microsoft.VisualBasic.Strings.Mid(ChaineTx, 9, 2) ?? ""))
        {
            // Rx function code sits at characters 13 and 14, and the Tx function code at
            // characters 9 and 10; a match adds 2.
            unchecked
            {
                CoherenceGlobale += 2;
            }
        }

        // Vérification du Type de réponse ACK
        if ((Strings.Mid(ChaineRx, 9, 1) ?? "") == ((char)HD1.Ack).ToString())
        {
            // Rx character 9 equal to HD1.Ack adds 1, so 15 means all four checks passed, for
            // example 8+4+2+1.
            unchecked
            {
                CoherenceGlobale += 1;
            }
        }

        // The score only drives this console message and does not change the returned value.
        if (CoherenceGlobale == 15)
        {
            Console.WriteLine("Tous les contrôles de cohérence sont conformes");
        }

        // Pause 100ms
        Thread.Sleep(100);
        // Vérification du Type de réponse ACK
        if ((Strings.Mid(ChaineRx, 9, 1) ?? "") == ((char)HD1.Ack).ToString())
        {
            // Cas d'un Ack
            VerifTrameRx = 1;
        }
        else
        {
            // Cas d'une détection d'erreur (NACK)
            VerifTrameRx = GestionErreur(ref ChaineRx);
        }

        // Before this return the thread is blocked for 100 ms by Thread.Sleep on every call.
        return VerifTrameRx;
    }

    /// <summary>
    /// Maps the error byte at character 15 of a NACK reply to a negative code.
    /// </summary>
    public static short GestionErreur(ref string ChaineRx)
    {
        short GestionErreur;
        // Replies shorter than 15 characters select 0, which falls to the default case.
        switch (Strings.Len(ChaineRx) < 15 ? 0 : Strings.AscW(Microsoft.VisualBasic.Strings.Mid(ChaineRx, 15, 1)))
        {
            // Error bytes 1 to 19 give -1000 minus the byte value; for example, character code 7
            // gives -1007.
            case 1:
                {
                    GestionErreur = -1001;
                    break;
                }

            case 2:
                {
                    GestionErreur = -1002;
                    break;
                }

            case 3:
                {
                    GestionErreur = -1003;
                    break;
                }

            case 4:
                {
                    GestionErreur = -1004;
                    break;
                }

            case 5:
                {
                    GestionErreur = -1005;
                    break;
                }

            case 6:
                {
                    GestionErreur = -1006;
                    break;
                }

            case 7:
                {
                    GestionErreur = -1007;
                    break;
                }

            case 8:
                {
                    GestionErreur = -1008;
                    break;
                }

            case 9:
                {
                    GestionErreur = -1009;
                    break;
                }

            case 10:
                {
                    GestionErreur = -1010;
                    break;
                }

            case 11:
                {
                    GestionErreur = -1011;
                    break;
                }

            case 12:
                {
                    GestionErreur = -1012;
                    break;
                }

            case 13:
                {
                    GestionErreur = -1013;
                    break;
                }

            case 14:
                {
                    GestionErreur = -1014;
                    break;
                }

            case 15:
                {
                    GestionErreur = -1015;
                    break;
                }

            case 16:
                {
                    GestionErreur = -1016;
                    break;
                }

            case 17:
                {
                    GestionErreur = -1017;
                    break;
                }

            case 18:
                {
                    GestionErreur = -1018;
                    break;
                }

            case 19:
                {
                    GestionErreur = -1019;
                    break;
                }

            // Any other code, including 0 from a short reply, gives -9999.
            default:
                {
                    GestionErreur = -9999;
                    break;
                }
        }

        return GestionErreur;
    }
}
