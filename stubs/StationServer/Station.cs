// Stand-in for the station's data server that TcpLink talks to, which these machines lack.
// It serves several clients on 127.0.0.1 and answers each request from what it carries and what
// was written: a Write remembers param=value and answers "OK"; a Read answers its own fields
// followed by every param=value written so far, joined by "&"; anything else answers "ERROR".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace StationServer
{
    public class Station
    {
        const string ENDER = " /REAL";
        private readonly TcpListener listener;
        private readonly Dictionary<string, string> written = new Dictionary<string, string>();

        /// <summary>Starts listening on 127.0.0.1; port 0 lets the OS pick one.</summary>
        public Station(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptClients();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            Station station = new Station(args.Length > 0 ? int.Parse(args[0]) : 9000);
            Console.WriteLine("station stand-in listening on 127.0.0.1:" + station.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private async Task AcceptClients()
        {
            while (true)
                _ = Serve(await listener.AcceptTcpClientAsync());
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                Decoder decoder = Encoding.UTF8.GetDecoder();
                byte[] bytes = new byte[4096];
                char[] chars = new char[4096];
                string pending = "";
                int read, end;
                while ((read = await stream.ReadAsync(bytes, 0, bytes.Length)) > 0)
                {
                    // Several requests may come in one read, and one request over several reads.
                    pending += new string(chars, 0, decoder.GetChars(bytes, 0, read, chars, 0));
                    while ((end = pending.IndexOf(ENDER)) >= 0)
                    {
                        byte[] answer = Encoding.UTF8.GetBytes(Answer(pending.Substring(0, end)));
                        await stream.WriteAsync(answer, 0, answer.Length);
                        pending = pending.Substring(end + ENDER.Length);
                    }
                }
            }
        }

        private string Answer(string request)
        {
            lock (written)
            {
                if (request.StartsWith("Get /Read&type="))
                    return string.Join("&", written.Select(w => w.Key + "=" + w.Value).Prepend(request.Substring("Get /Read&".Length)));
                Match write = Regex.Match(request, "^Get /Write&param=(.*)&value=(.*)$");
                if (!write.Success)
                    return "ERROR";
                written[write.Groups[1].Value] = write.Groups[2].Value;
                return "OK";
            }
        }
    }
}
