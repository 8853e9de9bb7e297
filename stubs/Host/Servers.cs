// Stand-in for the app's two servers: the train query server (App.baseurl) and the ad server (ADRotator.AdItemUri).
// One small HTTP server on 127.0.0.1 that the app reaches as its http_proxy, so requests keep the servers' own urls.
// Trains come from its own small timetable below; the ad list is its own data.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace Stubs
{
    public class Servers
    {
        // The stations with App.cityList's keys 1-8, their distance from 台北 and the minutes from 台北 on the way south.
        static readonly string[] Stations = { "台北", "板橋", "桃園", "新竹", "台中", "嘉義", "台南", "左營" };
        static readonly int[] Km = { 0, 7, 42, 72, 166, 251, 314, 345 };
        static readonly int[] Minutes = { 0, 9, 23, 37, 62, 88, 107, 122 };

        // Each service runs both ways: the stations it stops at (1), its first and last departure and how often it runs.
        static readonly (string stops, TimeSpan first, TimeSpan last, int every)[] Services =
        {
            ("11111111", new TimeSpan(6, 30, 0), new TimeSpan(22, 30, 0), 60),
            ("11001001", new TimeSpan(7, 0, 0), new TimeSpan(21, 0, 0), 60),
        };

        const string Ads = @"<ADItems seconds=""4"">
  <ADItem name=""timetable"" weight=""3"" text=""高鐵時刻隨時查"" foreground=""#FFFFFFFF"" background=""#FF1E5A96"" link=""http://www.thsrc.com.tw/""/>
  <ADItem name=""apps"" weight=""1"" text=""更多好用的 App"" foreground=""#FF000000"" background=""#FFF0C020"" link=""5b0f2c64-8d1e-4b7a-9c3f-0e6d2a1b7c55""/>
  <ADItem name=""banner"" weight=""2"" image=""http://adserver.example/server/www/media/banner.png"" link=""http://adserver.example/""/>
</ADItems>";

        TcpListener listener;

        /// <summary>The value for http_proxy that reaches this server.</summary>
        public string Proxy => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        public static Servers Start(int port = 0)
        {
            var servers = new Servers { listener = new TcpListener(IPAddress.Loopback, port) };
            servers.listener.Start();
            Task.Run(servers.Accept);
            return servers;
        }

        public void Stop() => listener.Stop();

        async Task Accept()
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception) { } // stopped
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                XElement answer = null;
                try { answer = Answer(new Uri(request[1])); }
                catch (Exception) { } // not a url of the two servers, or not a query they know
                byte[] body = Encoding.UTF8.GetBytes(answer?.ToString() ?? "");
                stream.Write(Encoding.ASCII.GetBytes((answer == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
                    + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
                stream.Write(body);
            }
        }

        static XElement Answer(Uri uri)
        {
            var q = HttpUtility.ParseQueryString(uri.Query);
            if (uri.AbsolutePath.EndsWith("/aditems.xml")) return XElement.Parse(Ads);
            if (uri.AbsolutePath.EndsWith("/hsrt/query_one_train/")) return OneTrain(q);
            if (uri.AbsolutePath.EndsWith("/hsrt/")) return TrainList(q);
            return null;
        }

        /// <summary>Every train of the day: its number, direction and time at each station, null where it doesn't stop.</summary>
        static IEnumerable<(string trid, bool south, TimeSpan?[] times)> Trains()
        {
            for (int s = 0; s < Services.Length; s++)
            {
                int k = 0;
                for (var start = Services[s].first; start <= Services[s].last; start += TimeSpan.FromMinutes(Services[s].every), k++)
                    foreach (bool south in new[] { true, false })
                    {
                        var times = Enumerable.Range(0, Stations.Length).Select(i => Services[s].stops[i] == '1'
                            ? start + TimeSpan.FromMinutes(south ? Minutes[i] : Minutes[^1] - Minutes[i]) : (TimeSpan?)null).ToArray();
                        yield return (((s + 1) * 100 + k * 2 + (south ? 1 : 0)).ToString(), south, times);
                    }
            }
        }

        /// <summary>Trains stopping at from and then at to that leave from at or after the time, or reach to by it (FromOrDest=Dest).</summary>
        static XElement TrainList(NameValueCollection q)
        {
            int from = int.Parse(q["from"]) - 1, to = int.Parse(q["to"]) - 1;
            var time = TimeSpan.Parse(q["timetable"]);
            var trains = Trains()
                .Where(t => t.times[from] != null && t.times[to] > t.times[from])
                .Where(t => q["FromOrDest"] == "Dest" ? t.times[to] <= time : t.times[from] >= time)
                .OrderBy(t => t.times[from]).ToList();
            return new XElement("trains", new XAttribute("dcount", trains.Count), trains.Select(t => new XElement("train",
                new XAttribute("trid", t.trid), new XAttribute("depart", t.times[from].Value.ToString(@"hh\:mm")),
                new XAttribute("arrive", t.times[to].Value.ToString(@"hh\:mm")), new XAttribute("discount", ""),
                new XAttribute("url", "trid=" + t.trid + "&from=" + q["from"] + "&to=" + q["to"] + "&sdate=" + q["sdate"]))));
        }

        /// <summary>The eight fares of the pair, from its distance, and the train's stations in travel order.</summary>
        static XElement OneTrain(NameValueCollection q)
        {
            var train = Trains().First(t => t.trid == q["trid"]);
            int km = Math.Abs(Km[int.Parse(q["to"]) - 1] - Km[int.Parse(q["from"]) - 1]);
            int standard = Math.Max(40, km * 43 / 50 * 5), business = standard * 8 / 25 * 5, free = standard - standard / 50 * 5;
            int[] prices = { standard, business, free, standard / 2, business / 2, free / 2, standard * 95 / 100, business * 95 / 100 };
            var order = Enumerable.Range(0, Stations.Length).Select(i => train.south ? i : Stations.Length - 1 - i);
            return new XElement("train",
                new XElement("prices", prices.Select(p => new XElement("row", new XAttribute("price", p)))),
                new XElement("timetables", order.Select(i => new XElement("row", new XAttribute("name", Stations[i]),
                    new XAttribute("time", train.times[i]?.ToString(@"hh\:mm") ?? "")))));
        }
    }
}
