#!/usr/bin/env python3
# Stand-in for the game's Open API, which cannot be had here. Serves, on 127.0.0.1, exactly the
# calls NexonApi makes: id?character_name=, character/basic?ocid=[&date=] and character/stat?ocid=,
# from a data file of characters with their daily history (re-read on every request, so a run can
# edit it). The x-nxopen-api-key header must equal the file's api_key. Errors come back as
# {"error": {"name", "message"}}, the shape NexonApi.ErrorText reads.
#   python3 stubs/openapi/openapi.py [data file, default characters.json beside this] [port, default 8790]
import json, os, sys
from datetime import date, datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "characters.json")
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8790


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def error(self, status, name, message):
        self.answer(status, {"error": {"name": name, "message": message}})

    def do_GET(self):
        with open(DATA, encoding="utf-8") as f:
            data = json.load(f)
        url = urlsplit(self.path)
        path = url.path.strip("/")
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if self.headers.get("x-nxopen-api-key", "") != data["api_key"]:
            return self.error(401, "OPENAPI00005", "invalid api key")
        if path == "id":
            found = [c for c in data["characters"] if c["name"] == query.get("character_name")]
            return self.answer(200, {"ocid": found[0]["ocid"]}) if found else self.error(400, "OPENAPI00004", "character not found")
        if path not in ("character/basic", "character/stat"):
            return self.error(404, "", "no such call")
        found = [c for c in data["characters"] if c["ocid"] == query.get("ocid")]
        if not found:
            return self.error(400, "OPENAPI00004", "character not found")
        c = found[0]
        if path == "character/stat":
            stats = [{"stat_name": "전투력", "stat_value": c["combat_power"]}] if "combat_power" in c else []
            return self.answer(200, {"final_stat": stats})
        # history is keyed by days before today (Korean time): "0" is today, "1" yesterday, and so on.
        history = c["history"]
        if "date" in query:
            try:
                back = (datetime.now(timezone(timedelta(hours=9))).date() - date.fromisoformat(query["date"])).days
            except ValueError:
                return self.error(400, "OPENAPI00004", "invalid date")
            if back < 0:
                return self.error(400, "OPENAPI00009", "data not ready")
            day = history.get(str(back))
            if day is None:
                return self.error(400, "OPENAPI00004", "no data for that date")
        else:
            day = history[min(history, key=int)]
        self.answer(200, {"character_name": c["name"], "world_name": c["world"],
                          "character_class": c["class"], "character_level": day["level"],
                          "character_exp_rate": day["exp_rate"], "character_guild_name": c.get("guild")})


print("Open API stand-in on http://127.0.0.1:%d/ serving %s" % (PORT, DATA), flush=True)
ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
