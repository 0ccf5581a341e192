"""Stand-in for the interaction API: answers POST /get-interaction-details.html/v2.0 with the
records of run/interactions.json whose call_datetime lies within start_date and end_date."""
import json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "run", "interactions.json")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path != "/get-interaction-details.html/v2.0":
            return self.answer(404, {"error": "not found"})
        if not query.get("key"):
            return self.answer(401, {"error": "key required"})
        try:
            with open(DATA, encoding="utf-8") as f:
                records = json.load(f)
        except (OSError, ValueError) as e:
            return self.answer(500, {"error": str(e)})
        start, end = query.get("start_date", ""), query.get("end_date", "")
        found = [r for r in records if start <= str(r.get("call_datetime", "")) <= end]
        self.answer(200, [{"interaction_details": found}])

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("localhost", 8090), Handler).serve_forever()
