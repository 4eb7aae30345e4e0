/*
 * Tests NexonApi against a local HttpListener whose replies come from a table of raw URLs to
 * bodies, with the listener's prefix put in HUNTMULTIVIEW_OPENAPI for NexonApi to call. Each test
 * fills the table with Route, then calls Refresh, Ocid or ExpHistory and checks the character's
 * fields, the exception message or the returned points. The listener thread and the test thread
 * share Routes under a lock. Dispose clears the variable and closes the listener, which ends the
 * serving loop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace HuntMultiView.Tests
{
    // NexonApi against an HttpListener on 127.0.0.1 that answers each raw URL from Routes (an
    // "error" body with status 400, an unknown URL with 404) and wants the key "good".
    public class NexonApiTests : IDisposable
    {
        readonly HttpListener _server = new HttpListener();
        /// <summary>
        /// Keys are whole raw URLs with their query string, such as "/character/stat?ocid=o1". The
        /// listener thread reads them while the test thread writes them, so both sides lock this
        /// dictionary.
        /// </summary>
        readonly Dictionary<string, string> Routes = new Dictionary<string, string>();

        public NexonApiTests()
        {
            // Binding to port 0 makes the OS pick a free loopback port, and stopping the probe
            // frees it for the HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _server.Prefixes.Add(prefix);
            _server.Start();
            Environment.SetEnvironmentVariable("HUNTMULTIVIEW_OPENAPI", prefix);
            new Thread(() =>
            {
                try
                {
                    // Runs until GetContext throws once Dispose closes the listener. The empty
                    // catch then ends the background thread quietly.
                    while (true)
                    {
                        HttpListenerContext ctx = _server.GetContext();
                        string body;
                        // Any request without exactly "good" in the key header gets OPENAPI00005
                        // whatever its URL. The " good " passed by the first test still succeeds,
                        // so the key is trimmed before it is sent.
                        if (ctx.Request.Headers["x-nxopen-api-key"] != "good") body = Error("OPENAPI00005");
                        else lock (Routes) Routes.TryGetValue(ctx.Request.RawUrl, out body);
                        // No route gives 404 with an empty body, and a body containing "error"
                        // gives 400. For example, Error("OPENAPI00007") is answered with 400 and
                        // anything else with 200.
                        ctx.Response.StatusCode = body == null ? 404 : body.Contains("\"error\"") ? 400 : 200;
                        byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HUNTMULTIVIEW_OPENAPI", null);
            _server.Close();
        }

        /// <summary>
        /// Builds the API's error envelope. For example, Error("X") gives
        /// {"error":{"name":"X","message":"m"}}.
        /// </summary>
        static string Error(string name, string message = "m") { return "{\"error\":{\"name\":\"" + name + "\",\"message\":\"" + message + "\"}}"; }

        void Route(string url, string body) { lock (Routes) Routes[url] = body; }

        /// <summary>
        /// The date a number of days before today in Korean time, in the yyyy-MM-dd form the basic
        /// route's date query uses. Day(1) is yesterday.
        /// </summary>
        static string Day(int back) { return KoreanTime.Now.Date.AddDays(-back).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        [Fact]
        public void RefreshFillsCharacterAndKeepsCombatPowerWhenStatFails()
        {
            // The name is stored with spaces around it, so this route is hit only if the request
            // uses the trimmed, escaped name.
            Route("/id?character_name=" + Uri.EscapeDataString("새벽바람"), "{\"ocid\":\"o1\"}");
            Route("/character/basic?ocid=o1", "{\"character_name\":\"새벽\",\"world_name\":\"하늘\",\"character_class\":\"전사\",\"character_level\":268,\"character_exp_rate\":\"41.208\",\"character_guild_name\":\"별무리\"}");
            // Only the "전투력" entry of final_stat should reach CombatPower, and "최대 HP" is ignored.
            Route("/character/stat?ocid=o1", "{\"final_stat\":[{\"stat_name\":\"최대 HP\",\"stat_value\":\"9\"},{\"stat_name\":\"전투력\",\"stat_value\":\"48213577\"}]}");
            var c = new MapleCharacter { Name = " 새벽바람 " };
            NexonApi.Refresh(" good ", c);
            Assert.Equal(new object[] { "o1", "새벽", "하늘", "전사", 268, "41.208", "48213577", "별무리" },
                new object[] { c.Ocid, c.Name, c.World, c.Class, c.Level, c.ExpRate, c.CombatPower, c.Guild });
            // UpdatedAt starts with today's date in Korean time.
            Assert.Equal(KoreanTime.Today, c.UpdatedAt.Substring(0, 10));

            // Second refresh: basic now has only a string level and the stat call fails. Name
            // keeps its old value while World becomes "", and CombatPower keeps 48213577.
            Route("/character/basic?ocid=o1", "{\"character_level\":\"269\"}");
            Route("/character/stat?ocid=o1", Error("OPENAPI00007"));
            NexonApi.Refresh("good", c);
            Assert.Equal(new object[] { "새벽", "", 269, "48213577" }, new object[] { c.Name, c.World, c.Level, c.CombatPower });
        }

        [Fact]
        public void ErrorsBecomeKoreanMessages()
        {
            Route("/id?character_name=nobody", Error("OPENAPI00004"));
            Route("/character/basic?ocid=o1", Error("OPENAPI99999", "boom"));
            // A bad key makes the listener answer OPENAPI00005, which maps to the key message.
            Assert.StartsWith("API 키가 올바르지 않습니다.", Assert.Throws<NexonException>(() => NexonApi.Ocid("bad", "nobody")).Message);
            Assert.Equal("캐릭터를 찾지 못했거나 요청 값이 잘못됐습니다.", Assert.Throws<NexonException>(() => NexonApi.Ocid("good", "nobody")).Message);
            // An unknown code falls back to a message with the status, the code name and the
            // server's message.
            Assert.Equal("넥슨 Open API 오류 (400 OPENAPI99999): boom", Assert.Throws<NexonException>(() => NexonApi.Refresh("good", new MapleCharacter { Ocid = "o1" })).Message);
            // The 404 has an empty body, so the message shows only the status.
            Assert.Equal("넥슨 Open API 오류 (404)", Assert.Throws<NexonException>(() => NexonApi.Ocid("good", "unrouted")).Message);
        }

        [Fact]
        public void ExpHistorySkipsFailedAndEmptyDaysOldestFirst()
        {
            Route("/id?character_name=A", "{\"ocid\":\"o2\"}");
            Route("/character/basic?ocid=o2&date=" + Day(4), "{\"character_level\":200,\"character_exp_rate\":\"1.5\"}");
            Route("/character/basic?ocid=o2&date=" + Day(3), Error("OPENAPI00009"));
            Route("/character/basic?ocid=o2&date=" + Day(2), "{\"character_level\":0,\"character_exp_rate\":\"9\"}");
            // Of the four days, day 3 fails with 400 and day 2 has level 0. Only days 4 and 1
            // should come back, oldest first, and day 1's string level "201" is parsed.
            Route("/character/basic?ocid=o2&date=" + Day(1), "{\"character_level\":\"201\",\"character_exp_rate\":\"2.25\"}");
            var c = new MapleCharacter { Name = "A" };
            // Resolves and stores the ocid on the character as it goes.
            List<ExpPoint> points = NexonApi.ExpHistory("good", c, 4);
            Assert.Equal("o2", c.Ocid);
            Assert.Equal(new[] { Day(4) + " 200 1.5", Day(1) + " 201 2.25" },
                points.ConvertAll(p => p.Date + " " + p.Level + " " + p.Rate.ToString(CultureInfo.InvariantCulture)));
            // Zero days asks for nothing and returns an empty list.
            Assert.Empty(NexonApi.ExpHistory("good", c, 0));
        }
    }
}
