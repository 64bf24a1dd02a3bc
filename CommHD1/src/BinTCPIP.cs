/*
 * Sends one frame over a connected TcpClient and collects the reply. Each char of ChaineTx is
 * written as one byte, and the stream is polled until data stops or the deadline passes. Each
 * received byte then becomes one char of ChaineRx.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Microsoft.VisualBasic;

namespace CommHD1
{
    internal static class BinTCPIP
    {
        public static short CommTCPHD1(ref TcpClient Client, string ChaineTx, ref string ChaineRx)
        {
            try
            {
                NetworkStream Stream = Client.GetStream();

                byte[] EnvoiBuffer = new byte[Strings.Len(ChaineTx)];
                for (int i = 0; i <= ChaineTx.Length - 1; i++)
                {
                    // The cast keeps only a char's low byte.
                    EnvoiBuffer[i] = (byte)Strings.AscW(ChaineTx.Substring(i, 1));
                }

                Stream.Write(EnvoiBuffer, 0, EnvoiBuffer.Length);
                Stream.Flush();

                // Replies are capped at 2049 bytes. Once the buffer is full, Read is asked for
                // zero bytes, returns 0 and ends the loop.
                byte[] ReceiveBuffer = new byte[2049];
                int Res = 0;
                int Longueur = 0;

                // Boucle avec deadline adaptative : on ressort apres 11000 ms,
                // mais on prolonge si des donnees arrivent encore
                int DeadlineMs = 11000;
                Stopwatch LocalChrono = Stopwatch.StartNew();
                while (LocalChrono.ElapsedMilliseconds < DeadlineMs)
                {
                    if (Stream.DataAvailable)
                    {
                        Res = Stream.Read(ReceiveBuffer, Longueur, ReceiveBuffer.Length - Longueur);
                        if (Res <= 0)
                            break;
                        Longueur = Longueur + Res;
                        // Une trame en cours : laisser un peu plus de temps pour la fin
                        DeadlineMs = (int)Math.Max(11000, LocalChrono.ElapsedMilliseconds + 500);
                    }
                    else
                    {
                        // Sortie immediate si on a deja lu au moins une trame
                        if (Longueur > 0)
                            break;
                        // The sleep only runs while nothing has arrived, so the reply is taken as
                        // complete at the first poll that finds no pending data.
                        Thread.Sleep(1);
                    }
                }

                // When nothing is received, ChaineRx stays null and the method still returns 1; -1
                // means an exception was caught.
                ChaineRx = null;
                if (Longueur > 0)
                {
                    for (int i = 0; i <= Longueur - 1; i++)
                    {
                        ChaineRx = ChaineRx + Convert.ToString((char)ReceiveBuffer[i]);
                    }
                }

                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
