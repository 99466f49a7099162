// Stand-in for BitBrowser, a separate browser program that this machine does not have. It only
// listens on the browser's local API port, 127.0.0.1:54345, which is all that ZalbeDex.cs checks,
// and accepts connections until it is ended.
using System.Net;
using System.Net.Sockets;

internal static class BitBrowser
{
    private static void Main()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 54345);
        listener.Start();
        while (true) { listener.AcceptTcpClient().Close(); }
    }
}
