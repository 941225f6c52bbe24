#!/usr/bin/env python3
"""Stand-in for the web services that JALVIVIK Music Downloader reaches: www.youtube.com,
itunes.apple.com, www.azlyrics.com and the cover host is1-ssl.mzstatic.com, which these machines
cannot reach. It is a local HTTP proxy: it answers CONNECT, ends TLS with a certificate for those
hosts signed by its own CA (made with the openssl command at start, left as DATA/ca.pem for
SSL_CERT_FILE) and serves the hosts from a data folder:
  videos.json          {"VIDEO_ID": {"title", "author", "channelId"}}
  media/VIDEO_ID.m4a   audio-only stream (or media/VIDEO_ID.mp4: muxed video and audio stream)
  catalogue.json       [{"artistName", "trackName", "collectionName", "primaryGenreName",
                         "releaseDate", "artworkUrl100"}]
  lyrics/ARTIST/TITLE.txt   lyrics served at www.azlyrics.com/lyrics/ARTIST/TITLE.html
  covers/PATH          file served at is1-ssl.mzstatic.com/PATH
Usage: webstub.py PORT DATA"""
import http.server, json, os, ssl, subprocess, sys, urllib.parse

HOSTS = ["www.youtube.com", "itunes.apple.com", "www.azlyrics.com", "is1-ssl.mzstatic.com"]
LYRICS_MARK = ("<!-- Usage of azlyrics.com content by any third-party lyrics provider is prohibited "
               "by our licensing agreement. Sorry about that. -->")


def make_certificates(folder):
    """Makes a CA (ca.pem) and a certificate for HOSTS signed by it; returns the TLS context."""
    def path(name):
        return os.path.join(folder, name)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-keyout", path("ca.key"), "-out", path("ca.pem"), "-subj", "/CN=Web stand-in CA",
                    "-addext", "basicConstraints=critical,CA:TRUE",
                    "-addext", "keyUsage=critical,keyCertSign,cRLSign"], check=True, capture_output=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-CA", path("ca.pem"), "-CAkey", path("ca.key"),
                    "-keyout", path("host.key"), "-out", path("host.pem"), "-subj", "/CN=" + HOSTS[0],
                    "-addext", "basicConstraints=CA:FALSE",
                    "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                   check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(path("host.pem"), path("host.key"))
    return context


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host = None

    def log_message(self, format, *args):
        sys.stderr.write("%s %s\n" % (self.host, format % args))

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.wfile.flush()
        self.host = self.path.split(":")[0]
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route(json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}"))

    def send(self, status, body, content_type="text/html; charset=utf-8"):
        body = body if isinstance(body, bytes) else body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def data(self, *parts):
        return os.path.join(self.server.data, *parts)

    def route(self, body=None):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        if self.host == "www.youtube.com" and url.path == "/sw.js_data":
            self.send(200, ")]}'" + json.dumps([[None, None, [[[None] * 13 + ["stand-in-visitor"]]]]]))
        elif self.host == "www.youtube.com" and url.path == "/youtubei/v1/player":
            self.send(200, json.dumps(self.player(body.get("videoId", ""))), "application/json")
        elif self.host == "www.youtube.com" and url.path == "/watch":
            self.watch_page(self.player(query.get("v", "")))
        elif self.host == "www.youtube.com" and url.path.startswith("/media/"):
            self.media(url.path[len("/media/"):], query.get("range"))
        elif self.host == "itunes.apple.com" and url.path == "/search":
            self.search(query.get("term", ""), int(query.get("limit", 50)))
        elif self.host == "www.azlyrics.com" and url.path.startswith("/lyrics/") and url.path.endswith(".html"):
            self.lyrics(url.path[len("/lyrics/"):-len(".html")])
        elif self.host == "is1-ssl.mzstatic.com" and os.path.isfile(self.data("covers", url.path[1:])):
            with open(self.data("covers", url.path[1:]), "rb") as f:
                self.send(200, f.read(), "image/jpeg")
        else:
            self.send(404, "Not found")

    def media_file(self, video_id):
        paths = [self.data("media", video_id + extension) for extension in (".m4a", ".mp4")]
        return next((path for path in paths if os.path.isfile(path)), None)

    def player(self, video_id):
        with open(self.data("videos.json"), encoding="utf-8") as f:
            video = json.load(f).get(video_id)
        media = self.media_file(video_id)
        if video is None or media is None:
            return {"playabilityStatus": {"status": "ERROR", "reason": "Video unavailable"}}
        stream = {"url": "https://www.youtube.com/media/" + video_id, "contentLength": str(os.path.getsize(media))}
        if media.endswith(".m4a"):
            stream.update(itag=140, mimeType='audio/mp4; codecs="mp4a.40.2"', bitrate=128000)
            streaming = {"adaptiveFormats": [stream], "formats": []}
        else:
            stream.update(itag=18, mimeType='video/mp4; codecs="avc1.42001E, mp4a.40.2"', bitrate=500000)
            streaming = {"adaptiveFormats": [], "formats": [stream]}
        return {"playabilityStatus": {"status": "OK"},
                "videoDetails": dict(video, videoId=video_id),
                "microformat": {"playerMicroformatRenderer": {"uploadDate": "2020-01-01"}},
                "streamingData": streaming}

    def watch_page(self, player):
        meta = ""
        if "videoDetails" in player:
            meta = '<meta property="og:url" content="https://www.youtube.com/watch?v=%s">' % player["videoDetails"]["videoId"]
        self.send(200, "<html><head>%s</head><body><div id=\"player\"></div><script>var ytInitialPlayerResponse = %s;"
                  "</script></body></html>" % (meta, json.dumps(player)))

    def media(self, video_id, byte_range):
        media = self.media_file(video_id)
        if media is None:
            return self.send(404, "Not found")
        with open(media, "rb") as f:
            content = f.read()
        if byte_range:
            start, end = (int(n) for n in byte_range.split("-"))
            content = content[start:end + 1]
        self.send(200, content, "application/octet-stream")

    def search(self, term, limit):
        with open(self.data("catalogue.json"), encoding="utf-8") as f:
            songs = json.load(f)
        words = term.lower().split()
        results = [s for s in songs if all(w in (s["artistName"] + " " + s["trackName"]).lower() for w in words)]
        results = [dict(s, wrapperType="track", kind="song") for s in results[:limit]]
        self.send(200, json.dumps({"resultCount": len(results), "results": results}), "text/javascript")

    def lyrics(self, artist_title):
        path = self.data("lyrics", artist_title + ".txt")
        if not os.path.isfile(path):
            return self.send(404, "Not found")
        with open(path, encoding="utf-8") as f:
            lines = f.read().strip().splitlines()
        self.send(200, "<html><body><div>%s\n%s\n</div></body></html>" % (LYRICS_MARK, "<br>\n".join(lines)))


def main():
    port, data = int(sys.argv[1]), sys.argv[2]
    tls = make_certificates(data)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.tls, server.data = tls, data
    print("listening on 127.0.0.1:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
