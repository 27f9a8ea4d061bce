# Stand-in for the listings server that the URL in src/Program.cs names (handlers/resources.ashx,
# MetaKey=LDPAgents). It can't be had here; the program reaches this one through http_proxy.
# Usage: python3 stubs/listings_server.py PORT DATA [MAX_PAGESIZE]
# DATA: JSON file, site agent id -> {listing id -> {field -> value}}.
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit

port, data = int(sys.argv[1]), json.load(open(sys.argv[2]))
max_pagesize = int(sys.argv[3]) if len(sys.argv) > 3 else None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlsplit(self.path).query)
        agent_id = parse_qs(query["PageData"][0])["agentId"][0]
        paging = parse_qs(query["Input"][0])
        pagesize, pg = int(paging["pagesize"][0]), int(paging["pg"][0])
        if max_pagesize is not None and pagesize > max_pagesize:
            self.send_error(500, "page size too large")
            return
        listings = list(data.get(agent_id, {}).items())
        if not listings:
            body = "<div>We did not find any listings that match your search.</div>"
        else:
            page = dict(listings[(pg - 1) * pagesize:pg * pagesize])
            escaped = json.dumps(page).replace("\\", "\\\\").replace('"', '\\"')
            body = "RDC.widgets('SRP', {list:" + escaped + ",txtlinks:[]});"
        raw = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/javascript; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
