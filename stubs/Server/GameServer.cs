// Stand-in for the game's server: a small HTTP/1.1 server on 127.0.0.1 that answers the client's urls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    /// <summary>
    /// Listens on 127.0.0.1 and answers each connection on its own background thread: 200 with a JSON body,
    /// or an error status with {"error": "..."}. The answers come from Routes over one player's
    /// Documents.
    /// </summary>
    public class GameServer
    {
        private readonly TcpListener listener;
        private readonly Routes routes;
        private readonly Thread acceptThread;
        private volatile bool stopped;

        /// <summary>
        /// "http://127.0.0.1:PORT", the base the client puts before each url path.
        /// </summary>
        public string Address { get; private set; }

        public int Port { get; private set; }

        public Documents Documents { get; private set; }

        /// <summary>
        /// The time the server keeps (UTC): the machine's, or the one the host sets so that the
        /// server and the device share one clock.
        /// </summary>
        public static Func<DateTime> Clock = () => DateTime.UtcNow;

        private GameServer(TcpListener listener, Documents documents)
        {
            this.listener = listener;
            Documents = documents;
            routes = new Routes(documents);
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Address = "http://127.0.0.1:" + Port;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "GameServer " + Port };
        }

        /// <summary>
        /// Starts a server on the port (0 picks a free one). Its documents live in folder (by
        /// default a folder under the output named after the port); they start as copies of the
        /// seeds unless keep is set and the folder already holds them.
        /// </summary>
        public static GameServer Start(int port, string folder = null, bool keep = false)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            int boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            if (folder == null)
            {
                folder = Path.Combine(AppContext.BaseDirectory, "ServerLive", boundPort.ToString());
            }
            Documents documents = Documents.Open(folder, keep);
            GameServer server = new GameServer(listener, documents);
            server.acceptThread.Start();
            return server;
        }

        public void Stop()
        {
            stopped = true;
            listener.Stop();
        }

        private void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                // A connection kept alive blocks its own thread, not one of the pool that the client's requests answer on.
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    while (!stopped)
                    {
                        Request request = Request.Read(stream);
                        if (request == null)
                        {
                            return;
                        }
                        int status;
                        string body;
                        Answer(request, out status, out body);
                        Write(stream, status, body, request.KeepAlive);
                        if (!request.KeepAlive)
                        {
                            return;
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (SocketException)
                {
                }
            }
        }

        private void Answer(Request request, out int status, out string body)
        {
            try
            {
                JToken postData = string.IsNullOrWhiteSpace(request.Body) ? null : JToken.Parse(request.Body);
                JToken answer = routes.Handle(request.Method, request.Path, postData);
                status = 200;
                body = answer == null ? "{}" : answer.ToString(Formatting.None);
            }
            catch (ServerError e)
            {
                status = e.Status;
                body = ErrorBody(e.Message);
            }
            catch (JsonException e)
            {
                status = 400;
                body = ErrorBody("bad JSON: " + e.Message);
            }
            catch (Exception e)
            {
                status = 500;
                body = ErrorBody(e.GetType().Name + ": " + e.Message);
            }
        }

        private static string ErrorBody(string message)
        {
            return new JObject { ["error"] = message }.ToString(Formatting.None);
        }

        private static void Write(Stream stream, int status, string body, bool keepAlive)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            StringBuilder head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
            head.Append("Content-Type: application/json; charset=utf-8\r\n");
            head.Append("Content-Length: ").Append(content.Length).Append("\r\n");
            head.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
            head.Append("Connection: ").Append(keepAlive ? "keep-alive" : "close").Append("\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                default: return "Internal Server Error";
            }
        }

        /// <summary>
        /// One HTTP/1.1 request: request line, headers, and a body of Content-Length bytes.
        /// </summary>
        private class Request
        {
            public string Method;
            public string Path;
            public string Body;
            public bool KeepAlive;

            public static Request Read(Stream stream)
            {
                string line = ReadLine(stream);
                if (string.IsNullOrEmpty(line))
                {
                    return null;
                }
                string[] parts = line.Split(' ');
                if (parts.Length < 3)
                {
                    return null;
                }
                Request request = new Request { Method = parts[0].ToUpperInvariant(), KeepAlive = parts[2] != "HTTP/1.0" };
                string target = parts[1];
                int query = target.IndexOf('?');
                request.Path = query < 0 ? target : target.Substring(0, query);

                int length = 0;
                string header;
                while (!string.IsNullOrEmpty(header = ReadLine(stream)))
                {
                    int colon = header.IndexOf(':');
                    if (colon <= 0)
                    {
                        continue;
                    }
                    string name = header.Substring(0, colon).Trim().ToLowerInvariant();
                    string value = header.Substring(colon + 1).Trim();
                    if (name == "content-length")
                    {
                        length = int.Parse(value);
                    }
                    else if (name == "connection")
                    {
                        request.KeepAlive = !value.Equals("close", StringComparison.OrdinalIgnoreCase);
                    }
                }

                byte[] body = new byte[length];
                int read = 0;
                while (read < length)
                {
                    int n = stream.Read(body, read, length - read);
                    if (n == 0)
                    {
                        return null;
                    }
                    read += n;
                }
                request.Body = Encoding.UTF8.GetString(body);
                return request;
            }

            private static string ReadLine(Stream stream)
            {
                List<byte> bytes = new List<byte>();
                while (true)
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                    {
                        return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
                    }
                    if (b == '\n')
                    {
                        break;
                    }
                    if (b != '\r')
                    {
                        bytes.Add((byte)b);
                    }
                }
                return Encoding.ASCII.GetString(bytes.ToArray());
            }
        }
    }

    /// <summary>
    /// An answer with an error status and {"error": message}.
    /// </summary>
    public class ServerError : Exception
    {
        public int Status { get; private set; }

        public ServerError(int status, string message) : base(message)
        {
            Status = status;
        }
    }
}
