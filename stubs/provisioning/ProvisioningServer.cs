// Stands in for the eQall provisioning and phonebook server (an outside web service).
// A plain HTTP/1.1 responder on 127.0.0.1 (a TcpListener, so no URL reservation is needed):
//   GET  <any path>/<token>               -> <folder>/<token>.json   (the line's configuration)
//   POST /api/v1/phonebook/request         body {"token":"<token>"} -> <folder>/<token>.xml (the phonebook)
// A file that is not there is answered with 404 Not Found.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace com.daldator.eqall.stubs.provisioning
{
    public class ProvisioningServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _folder;

        public ProvisioningServer(int port, string folder)
        {
            Port = port;
            _folder = folder;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get; }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "provisioning" }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    using (client)
                    {
                        Answer(client.GetStream());
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("provisioning: " + ex.Message);
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            // The request line and headers, up to the empty line.
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return;
                head.Append((char)b);
            }
            string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] request = lines[0].Split(' ');
            string method = request[0];
            string path = new Uri("http://127.0.0.1" + request[1]).AbsolutePath;
            var length = Regex.Match(head.ToString(), @"\r\nContent-Length:\s*(\d+)", RegexOptions.IgnoreCase);
            if (Regex.IsMatch(head.ToString(), @"\r\nExpect:\s*100-continue", RegexOptions.IgnoreCase))
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            // Only a Content-Length body is read; a body sent with chunked transfer coding, which
            // an HTTP/1.1 server accepts, is left unread here.
            var body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
            for (int read = 0; read < body.Length;)
            {
                int n = stream.Read(body, read, body.Length - read);
                if (n <= 0)
                    return;
                read += n;
            }

            string file = null;
            string contentType = null;
            if (method == "GET")
            {
                file = Path.GetFileName(path.TrimEnd('/')) + ".json";
                contentType = "application/json";
            }
            else if (method == "POST" && path.EndsWith("/api/v1/phonebook/request"))
            {
                var token = Regex.Match(Encoding.UTF8.GetString(body), "\"token\"\\s*:\\s*\"([^\"]*)\"");
                if (token.Success)
                {
                    file = Path.GetFileName(token.Groups[1].Value) + ".xml";
                    contentType = "application/xml";
                }
            }
            Console.WriteLine($"provisioning: {method} {path} -> {file ?? "-"}");

            string filePath = file == null ? null : Path.Combine(_folder, file);
            if (filePath == null || !File.Exists(filePath))
            {
                Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            byte[] data = File.ReadAllBytes(filePath);
            Write(stream, $"HTTP/1.1 200 OK\r\nContent-Type: {contentType}; charset=utf-8\r\nContent-Length: {data.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(data, 0, data.Length);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            stream.Write(data, 0, data.Length);
        }
    }
}
