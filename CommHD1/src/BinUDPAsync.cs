/*
 * Sends one ASCII string as a UDP datagram to an IPv4 address and port, then waits up to TimeoutMs
 * for a single reply datagram, returning a status code together with the decoded reply. The socket
 * lives only for this call and is closed in the finally block on every path. Status codes are 1
 * for a received reply, -2 for a send failure, -3 for a socket error while receiving, -4 for a
 * timeout and -1 for any other exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CommHD1;

// ==========================================================================
// BinUDPAsync.cs - Version HD1
// --------------------------------------------------------------------------
// Envoi reception d'un message en chaine de caractères via UDP asynchrone en
// IPV4
// ==========================================================================
internal static class BinUDPAsync
{
    public static async Task<(short TxRx, string ChaineRx)> CommUDPHD1Async(string IpDest, int PortDest, string ChaineTx, int PortLocal = 0, int TimeoutMs = 3000)
    {
        UdpClient udpClient = null;
        // Token cancels itself after TimeoutMs and is handed to the Delay below, so the delay ends
        // at about the same time as the timeout.
        using var cts = new System.Threading.CancellationTokenSource(TimeoutMs);
        try
        {
            // With a positive PortLocal the socket binds that local port, so the construction
            // fails and returns -1 if the port is already in use.
            if (PortLocal > 0)
            {
                udpClient = new UdpClient(PortLocal);
            }
            else
            {
                udpClient = new UdpClient();  // port dynamique
            }

            // IPAddress.Parse throws on a malformed address, which reaches the outer catch and
            // gives -1.
            var remoteEndPoint = new IPEndPoint(IPAddress.Parse(IpDest), PortDest);
            byte[] sendBytes;
            // Encoding.ASCII replaces any non-ASCII character with '?' before sending.
            sendBytes = Encoding.ASCII.GetBytes(ChaineTx);

            // Envoi
            try
            {
                await udpClient.SendAsync(sendBytes, sendBytes.Length, remoteEndPoint);
            }
            catch (Exception)
            {
                return (-2, string.Empty);
            }

            // Reception avec timeout géré proprement
            try
            {
                var receiveTask = udpClient.ReceiveAsync();

                // Whichever finishes first wins: the receive or the timeout delay.
                var completedTask = await Task.WhenAny(receiveTask, Task.Delay(TimeoutMs, cts.Token));

                if (completedTask == receiveTask)
                {
                    var receiveResult = await receiveTask;
                    // Only the first datagram received is returned; the reply bytes are decoded as
                    // ASCII.
                    return (1, Encoding.ASCII.GetString(receiveResult.Buffer));
                }
                else
                {
                    // Timeout déclenché

                    return (-4, string.Empty);
                }
            }
            catch (SocketException ex)
            {
                // Socket errors from the receive, such as the remote port being unreachable, map
                // to -3.
                return (-3, string.Empty);
            }
        }
        catch (Exception ex)
        {
            return (-1, string.Empty);
        }
        finally
        {
            if (udpClient != null)
            {
                // Closing the client also abandons a pending ReceiveAsync left over after a
                // timeout.
                udpClient.Close();
            }
        }
    }
}
