/*
 * Calls the game's public Open API over HTTPS and turns its JSON into character data. Get sends
 * one authenticated GET and returns the parsed top-level object, turning each failure it catches
 * into a NexonException with a Korean message. Ocid resolves a name to the id the other calls
 * need. Refresh fills a MapleCharacter from the basic and stat endpoints, and ExpHistory steps
 * back day by day collecting level and experience rate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace HuntMultiView
{
    // ==================================================================================
    // 메이플스토리 Open API
    // ==================================================================================

    sealed class NexonException : Exception
    {
        public NexonException(string message) : base(message) { }
    }

    sealed class ExpPoint
    {
        public string Date;
        public int Level;
        public double Rate;
    }

    static class NexonApi
    {
        // The HUNTMULTIVIEW_OPENAPI environment variable, when set, replaces this address.
        const string Base = "https://open.api.nexon.com/maplestory/v1/";

        static NexonApi()
        {
            // Adds TLS 1.2 to the process-wide allowed protocols once, before any request; a
            // failure here is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        static Dictionary<string, object> Get(string apiKey, string path)
        {
            // This is checked before any network work, so a blank key fails with a message rather
            // than an HTTP error.
            if (string.IsNullOrWhiteSpace(apiKey)) throw new NexonException("넥슨 Open API 키를 먼저 입력해 주세요.");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("HUNTMULTIVIEW_OPENAPI") ?? Base) + path);
            request.Method = "GET";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.Accept = "application/json";
            request.UserAgent = "HuntMultiView";
            request.Headers["x-nxopen-api-key"] = apiKey.Trim();

            string body;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // A WebException without a response, such as a timeout or refused connection,
                // becomes a connection message. One with a response has its status and body read
                // so ErrorText can pick a message.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null) throw new NexonException("넥슨 서버에 연결하지 못했습니다: " + ex.Message);
                int status;
                string errorBody;
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    status = (int)response.StatusCode;
                    errorBody = reader.ReadToEnd();
                }
                throw new NexonException(ErrorText(status, errorBody));
            }

            Dictionary<string, object> result = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
            // A JSON null body yields null, which is reported as an unreadable response.
            if (result == null) throw new NexonException("넥슨 서버의 응답을 읽지 못했습니다.");
            return result;
        }

        static string ErrorText(int status, string body)
        {
            string name = string.Empty;
            string message = string.Empty;
            try
            {
                Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                // The error is read from an "error" object with "name" and "message". Any other
                // shape, including an unparsable body, leaves both empty and falls to the generic
                // text.
                Dictionary<string, object> error = root != null && root.ContainsKey("error") ? root["error"] as Dictionary<string, object> : null;
                if (error != null)
                {
                    name = Convert.ToString(error.ContainsKey("name") ? error["name"] : string.Empty);
                    message = Convert.ToString(error.ContainsKey("message") ? error["message"] : string.Empty);
                }
            }
            catch { }

            switch (name)
            {
                case "OPENAPI00005": return "API 키가 올바르지 않습니다. openapi.nexon.com에서 발급한 키를 확인해 주세요.";
                case "OPENAPI00004": return "캐릭터를 찾지 못했거나 요청 값이 잘못됐습니다.";
                case "OPENAPI00007": return "요청이 너무 많습니다. 잠시 후 다시 시도해 주세요.";
                case "OPENAPI00009": return "아직 준비되지 않은 데이터입니다. 잠시 후 다시 시도해 주세요.";
                case "OPENAPI00010":
                case "OPENAPI00011": return "넥슨 Open API 점검 중입니다.";
                default:
                    // Example: status 500 with name X and message Y ends in "(500 X): Y". With
                    // neither, only the status appears in the parentheses.
                    return string.Concat("넥슨 Open API 오류 (", status, name.Length > 0 ? " " + name : string.Empty, ")", message.Length > 0 ? ": " + message : string.Empty);
            }
        }

        static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A null dictionary, a missing key and a null value all read as an empty string, so
            // callers test Length rather than null.
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : string.Empty;
        }

        public static string Ocid(string apiKey, string name)
        {
            // The name is trimmed and percent-escaped, so Korean names go into the query as
            // escaped UTF-8.
            Dictionary<string, object> d = Get(apiKey, "id?character_name=" + Uri.EscapeDataString(name.Trim()));
            string ocid = Str(d, "ocid");
            if (ocid.Length == 0) throw new NexonException("캐릭터를 찾지 못했습니다: " + name);
            return ocid;
        }

        public static void Refresh(string apiKey, MapleCharacter c)
        {
            // The id is fetched only when missing and then kept on the character, so later
            // refreshes reuse it even after a rename.
            if (string.IsNullOrEmpty(c.Ocid)) c.Ocid = Ocid(apiKey, c.Name);

            Dictionary<string, object> basic = Get(apiKey, "character/basic?ocid=" + Uri.EscapeDataString(c.Ocid));
            string name = Str(basic, "character_name");
            if (name.Length > 0) c.Name = name;
            // These fields are overwritten with empty strings when the response lacks them, unlike
            // the name, which is replaced only when present. An unparsable level becomes 0.
            c.World = Str(basic, "world_name");
            c.Class = Str(basic, "character_class");
            int level;
            int.TryParse(Str(basic, "character_level"), out level);
            c.Level = level;
            c.ExpRate = Str(basic, "character_exp_rate");
            c.Guild = Str(basic, "character_guild_name");

            // 전투력은 없어도 나머지 정보는 갱신한다.
            try
            {
                Dictionary<string, object> stat = Get(apiKey, "character/stat?ocid=" + Uri.EscapeDataString(c.Ocid));
                // CombatPower keeps its previous value when the call fails, when final_stat is
                // absent, or when no entry is named 전투력.
                ArrayList finalStat = stat.ContainsKey("final_stat") ? stat["final_stat"] as ArrayList : null;
                if (finalStat != null)
                {
                    foreach (object item in finalStat)
                    {
                        Dictionary<string, object> s = item as Dictionary<string, object>;
                        if (s != null && Str(s, "stat_name") == "전투력") c.CombatPower = Str(s, "stat_value");
                    }
                }
            }
            catch (NexonException) { }

            c.UpdatedAt = KoreanTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // 지난 days일 동안 하루씩 레벨과 경험치 비율을 조회한다. 실패한 날은 건너뛴다.
        public static List<ExpPoint> ExpHistory(string apiKey, MapleCharacter c, int days)
        {
            if (string.IsNullOrEmpty(c.Ocid)) c.Ocid = Ocid(apiKey, c.Name);

            List<ExpPoint> points = new List<ExpPoint>();
            DateTime today = KoreanTime.Now.Date;
            // Days are requested oldest first, from days ago up to yesterday. Today is never
            // requested, and days of 0 or less give an empty list.
            for (int back = days; back >= 1; back--)
            {
                string date = today.AddDays(-back).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                try
                {
                    Dictionary<string, object> d = Get(apiKey, "character/basic?ocid=" + Uri.EscapeDataString(c.Ocid) + "&date=" + date);
                    int level;
                    int.TryParse(Str(d, "character_level"), out level);
                    double rate;
                    double.TryParse(Str(d, "character_exp_rate"), NumberStyles.Float, CultureInfo.InvariantCulture, out rate);
                    // Days whose level reads as 0 are dropped along with failed calls, so the list
                    // can have gaps.
                    if (level > 0) points.Add(new ExpPoint { Date = date, Level = level, Rate = rate });
                }
                catch (NexonException) { }
                // The pause runs after every day, failed or not, and blocks the calling thread.
                // Thirty days therefore take over 6.6 seconds plus request time.
                Thread.Sleep(220);
            }
            return points;
        }
    }
}
