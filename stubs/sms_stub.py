#!/usr/bin/python3
"""Stand-in for the SMS gateway that SmsSender reaches at https://{SmsInfo:Dns}/api/mtk/...

Python stdlib only (http.server + ssl). Answers the two calls SmsSender makes, by POST with the
values in the query string:
  /api/mtk/SmSend?CharsetURL=UTF8&username=&password=&dstaddr=&smbody=  ->  "[1]\r\nmsgid=N\r\nstatuscode=1\r\nAccountPoint=P\r\n"
  /api/mtk/SmQuery?username=&password=                                    ->  "AccountPoint=P"
A wrong login, a missing dstaddr/smbody or no points left gets "statuscode=e\r\nError=...\r\n" (no msgid).
Each message sent is kept as <msgid>.json in the out folder; the points left are the initial points
less one per kept message, so they carry over a restart. Run by stubs/start.sh; see --help.
"""
import argparse
import json
import os
import ssl
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Gateway(BaseHTTPRequestHandler):
    cfg = None
    lock = threading.Lock()

    def do_POST(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True, encoding="utf-8").items()}
        if url.path not in ("/api/mtk/SmSend", "/api/mtk/SmQuery"):
            return self.reply(404, "statuscode=e\r\nError=not found\r\n")
        if q.get("username") != self.cfg.user or q.get("password") != self.cfg.password:
            return self.reply(200, "statuscode=e\r\nError=wrong username or password\r\n")
        with self.lock:
            sent = [n for n in os.listdir(self.cfg.out) if n.endswith(".json")]
            points = self.cfg.points - len(sent)
            if url.path == "/api/mtk/SmQuery":
                return self.reply(200, "AccountPoint=%d" % points)
            if not q.get("dstaddr") or not q.get("smbody"):
                return self.reply(200, "statuscode=e\r\nError=dstaddr and smbody are required\r\n")
            if points < 1:
                return self.reply(200, "statuscode=e\r\nError=no points left\r\n")
            msgid = "%010d" % (max([int(n[:-5]) for n in sent], default=0) + 1)
            msg = {"msgid": msgid, "dstaddr": q["dstaddr"], "smbody": q["smbody"], "time": time.strftime("%Y-%m-%d %H:%M:%S")}
            with open(os.path.join(self.cfg.out, msgid + ".json"), "w", encoding="utf-8") as f:
                json.dump(msg, f, ensure_ascii=False, indent=1)
        self.reply(200, "[1]\r\nmsgid=%s\r\nstatuscode=1\r\nAccountPoint=%d\r\n" % (msgid, points - 1))

    def reply(self, code, text):
        body = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class TlsServer(ThreadingHTTPServer):
    daemon_threads = True
    context = None

    def finish_request(self, request, client_address):
        # The TLS handshake runs in the request's own thread, so a slow client holds up no other.
        try:
            request = self.context.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError):
            return
        super().finish_request(request, client_address)


def main():
    env = os.environ.get
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--host", default=env("ZV_SMS_HOST", "127.0.0.1"))
    p.add_argument("--port", type=int, default=int(env("ZV_SMS_PORT", "8443")))
    p.add_argument("--user", default=env("ZV_SMS_USER", "zendevio-sms"))
    p.add_argument("--password", default=env("ZV_SMS_PASSWORD", "sms-stand-in"))
    p.add_argument("--points", type=int, default=int(env("ZV_SMS_POINTS", "1000")), help="points before any message")
    p.add_argument("--out", default=env("ZV_SMS_OUT", "sms"), help="folder the messages go to")
    p.add_argument("--cert", default=env("ZV_STUB_CERT", "cert.pem"))
    p.add_argument("--key", default=env("ZV_STUB_KEY", "key.pem"))
    a = p.parse_args()
    os.makedirs(a.out, exist_ok=True)
    Gateway.cfg = a
    TlsServer.context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    TlsServer.context.load_cert_chain(a.cert, a.key)
    server = TlsServer((a.host, a.port), Gateway)
    print("SMS gateway stand-in on https://%s:%d, messages to %s" % (a.host, a.port, os.path.abspath(a.out)), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
