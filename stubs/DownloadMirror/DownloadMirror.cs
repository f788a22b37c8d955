// Stand-in for the download mirror (a server that cannot be had here): a loopback HTTP server, reached as the HTTP
// proxy (http_proxy), that answers the setup's archive URL (.../retail/?...installer=sfx...) with the archive file
// given on its command line and its Content-Length, 4 KB every 100 ms, and anything else with 404. It prints its
// port, then serves until its standard input closes.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class DownloadMirror
{
    static void Main(string[] args)
    {
        byte[] archive = File.ReadAllBytes(args[0]);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Console.WriteLine(((IPEndPoint)listener.LocalEndpoint).Port);
        new Thread(() => { Console.In.ReadToEnd(); Environment.Exit(0); }) { IsBackground = true }.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => serve(client, archive)) { IsBackground = true }.Start();
        }
    }

    static void serve(TcpClient client, byte[] archive)
    {
        try
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string requestLine = reader.ReadLine() ?? string.Empty;
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                bool found = requestLine.StartsWith("GET ") && requestLine.Contains("/retail/?") && requestLine.Contains("installer=sfx");
                byte[] body = found ? archive : Encoding.ASCII.GetBytes("not found");
                byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Type: application/octet-stream\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                                                                    found ? "200 OK" : "404 Not Found", body.Length));
                stream.Write(head, 0, head.Length);
                for (int sent = 0; sent < body.Length; sent += 4096)
                {
                    stream.Write(body, sent, Math.Min(4096, body.Length - sent));
                    Thread.Sleep(100);
                }
            }
        }
        catch (IOException)
        {
            // the setup closed the connection (cancel)
        }
    }
}
