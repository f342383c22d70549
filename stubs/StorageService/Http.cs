// Stand-in for the remote storage service: its HTTPS transport. A minimal HTTP/1.1 server over TcpListener and
// SslStream (one request per connection, each on its own thread), with the committed localhost certificate.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace StorageService
{
    /// <summary>
    /// Serves HTTPS on the loopback addresses only. Listen binds IPv4 first, then tries IPv6 on the
    /// same port and ignores any failure there. Each accepted connection gets its own thread, which
    /// does the TLS handshake and then calls Read. Read parses one request head, sends 100 Continue
    /// when the client asks for it, and reads the body until it reaches Content-Length. The handler
    /// then turns the Request into a Response; if it throws, the reply is instead a 500 carrying
    /// the exception text. Write sends that reply, from either Body or a slice of a file. Multipart
    /// splits a multipart/form-data body for a handler that calls it.
    /// </summary>
    public class Request
    {
        public string Method = "", Path = "";
        public NameValueCollection Query = new NameValueCollection();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
        public string Text => Encoding.UTF8.GetString(Body);
    }

    public class Response
    {
        public int Code = 200;
        public string Type = "text/xml; charset=utf-8";
        public byte[] Body = new byte[0];
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        /// <summary>When set, Count bytes of this file from Offset are sent instead of Body.</summary>
        public string File;
        public long Offset, Count;

        public Response(int code = 200, string text = "", string type = null)
        {
            Code = code;
            Body = Encoding.UTF8.GetBytes(text);
            if (type != null) Type = type;
        }
    }

    public static class Http
    {
        static readonly byte[] HeaderEnd = { 13, 10, 13, 10 };

        /// <summary>Listens on the IPv4 and IPv6 loopback at the port (0 = any free one) and returns the port.</summary>
        public static int Listen(int port, Func<Request, Response> handler)
        {
            var cert = new X509Certificate2(ReadResource("server.pfx"), "localhost", X509KeyStorageFlags.Exportable);
            var v4 = new TcpListener(IPAddress.Loopback, port);
            v4.Start();
            port = ((IPEndPoint)v4.LocalEndpoint).Port;
            Accept(v4, cert, handler);
            try
            {
                var v6 = new TcpListener(IPAddress.IPv6Loopback, port);
                v6.Start();
                Accept(v6, cert, handler);
            }
            catch (Exception) { }
            return port;
        }

        static byte[] ReadResource(string name)
        {
            using (var s = typeof(Http).Assembly.GetManifestResourceStream(name))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        static void Accept(TcpListener listener, X509Certificate2 cert, Func<Request, Response> handler)
        {
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, cert, handler)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(TcpClient client, X509Certificate2 cert, Func<Request, Response> handler)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream(), false))
                {
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    Request req = Read(ssl);
                    if (req == null) return;
                    Response resp;
                    try { resp = handler(req); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        resp = new Response(500, e.Message, "text/plain");
                    }
                    Console.WriteLine(req.Method + " " + req.Path + " -> " + resp.Code);
                    Write(ssl, resp);
                }
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException || e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        static Request Read(Stream s)
        {
            var buf = new byte[16384];
            var head = new MemoryStream();
            int end = -1;
            while (end < 0)
            {
                int n = s.Read(buf, 0, buf.Length);
                if (n <= 0) return null;
                head.Write(buf, 0, n);
                end = IndexOf(head.GetBuffer(), (int)head.Length, HeaderEnd, 0);
            }
            byte[] all = head.ToArray();
            string[] lines = Encoding.UTF8.GetString(all, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            var req = new Request { Method = first[0] };
            string target = first.Length > 1 ? first[1] : "/";
            int q = target.IndexOf('?');
            if (q >= 0)
            {
                req.Query = HttpUtility.ParseQueryString(target.Substring(q + 1));
                target = target.Substring(0, q);
            }
            // Bases ending in "/" give "//" in paths.
            req.Path = Regex.Replace(Uri.UnescapeDataString(target), "/+", "/");
            for (int i = 1; i < lines.Length; i++)
            {
                int c = lines[i].IndexOf(':');
                if (c > 0) req.Headers[lines[i].Substring(0, c).Trim()] = lines[i].Substring(c + 1).Trim();
            }
            long length = long.TryParse(req.Header("Content-Length"), out var l) ? l : 0;
            var body = new MemoryStream();
            body.Write(all, end + 4, all.Length - end - 4);
            if (body.Length < length && (req.Header("Expect") ?? "").ToLowerInvariant().Contains("100-continue"))
            {
                byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                s.Write(cont, 0, cont.Length);
                s.Flush();
            }
            while (body.Length < length)
            {
                int n = s.Read(buf, 0, (int)Math.Min(buf.Length, length - body.Length));
                if (n <= 0) return null;
                body.Write(buf, 0, n);
            }
            req.Body = body.ToArray();
            return req;
        }

        static void Write(Stream s, Response r)
        {
            long length = r.File != null ? r.Count : r.Body.Length;
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(r.Code).Append(' ').Append(((HttpStatusCode)r.Code).ToString()).Append("\r\n");
            head.Append("Content-Type: ").Append(r.Type).Append("\r\nContent-Length: ").Append(length).Append("\r\nConnection: close\r\n");
            foreach (var h in r.Headers) head.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            head.Append("\r\n");
            byte[] hb = Encoding.UTF8.GetBytes(head.ToString());
            s.Write(hb, 0, hb.Length);
            if (r.File == null)
            {
                s.Write(r.Body, 0, r.Body.Length);
            }
            else
            {
                using (var f = new FileStream(r.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    f.Position = r.Offset;
                    var buf = new byte[65536];
                    for (long left = r.Count; left > 0;)
                    {
                        int n = f.Read(buf, 0, (int)Math.Min(buf.Length, left));
                        if (n <= 0) break;
                        s.Write(buf, 0, n);
                        left -= n;
                    }
                }
            }
            s.Flush();
        }

        public static int IndexOf(byte[] hay, int length, byte[] needle, int start)
        {
            for (int i = start; i <= length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>multipart/form-data: form fields by name, and the part named "file" (file name, bytes).</summary>
        public static NameValueCollection Multipart(Request req, out string fileName, out byte[] fileData)
        {
            var fields = new NameValueCollection();
            fileName = null;
            fileData = null;
            Match m = Regex.Match(req.Header("Content-Type") ?? "", "boundary=\"?([^\";]+)");
            if (!m.Success) return fields;
            byte[] body = req.Body, delim = Encoding.ASCII.GetBytes("\r\n--" + m.Groups[1].Value);
            // The body starts with "--boundary"; putting "\r\n" before it makes every delimiter alike.
            byte[] all = new byte[body.Length + 2];
            all[0] = 13; all[1] = 10;
            Buffer.BlockCopy(body, 0, all, 2, body.Length);
            int at = IndexOf(all, all.Length, delim, 0);
            while (at >= 0)
            {
                int start = at + delim.Length + 2;
                int next = IndexOf(all, all.Length, delim, start);
                int headEnd = IndexOf(all, next < 0 ? all.Length : next, HeaderEnd, start);
                if (headEnd < 0) break;
                string partHead = Encoding.UTF8.GetString(all, start, headEnd - start);
                int dataStart = headEnd + 4, dataEnd = next < 0 ? all.Length : next;
                string name = Regex.Match(partHead, "\\bname=\"([^\"]*)\"").Groups[1].Value;
                Match fn = Regex.Match(partHead, "filename=\"([^\"]*)\"");
                if (fn.Success)
                {
                    fileName = fn.Groups[1].Value;
                    fileData = new byte[dataEnd - dataStart];
                    Buffer.BlockCopy(all, dataStart, fileData, 0, fileData.Length);
                }
                else
                {
                    fields[name] = Encoding.UTF8.GetString(all, dataStart, dataEnd - dataStart);
                }
                at = next;
            }
            return fields;
        }
    }
}
