// Stand-in for the download hosts aka.ms and github.com, reached as an HTTPS proxy: on 127.0.0.1
// at the given port it answers CONNECT with 200, takes TLS with the given certificate and answers
// a GET with the file of the given folder named as the URL's last segment, else 404.
// Usage: Downloads PORT FOLDER CERT.pem KEY.pem
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

internal static class Downloads
{
    private static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        string folder = args[1];
        X509Certificate2 cert = X509Certificate2.CreateFromPemFile(args[2], args[3]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() =>
            {
                using (client)
                {
                    try { Answer(client.GetStream(), folder, cert); }
                    catch (Exception e) { Console.Error.WriteLine("downloads: " + e.Message); }
                }
            });
        }
    }

    private static void Answer(NetworkStream net, string folder, X509Certificate2 cert)
    {
        if (!ReadHead(net).StartsWith("CONNECT ")) { return; }
        Send(net, "HTTP/1.1 200 Connection established\r\n\r\n");
        using var tls = new SslStream(net);
        tls.AuthenticateAsServer(cert);
        string[] request = ReadHead(tls).Split(' ');
        string file = Path.Combine(folder, Uri.UnescapeDataString(request[1].Substring(request[1].LastIndexOf('/') + 1)));
        if (request[0] != "GET" || !File.Exists(file))
        {
            Send(tls, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            return;
        }
        byte[] body = File.ReadAllBytes(file);
        Send(tls, "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        tls.Write(body);
        Console.WriteLine("downloads: sent " + file);
    }

    // Reads a request's head up to the blank line; its first line is returned.
    private static string ReadHead(Stream s)
    {
        var head = new StringBuilder();
        int b;
        while (!head.ToString().EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0) { head.Append((char)b); }
        return head.ToString().Split("\r\n")[0];
    }

    private static void Send(Stream s, string text)
    {
        s.Write(Encoding.ASCII.GetBytes(text));
    }
}
