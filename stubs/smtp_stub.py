#!/usr/bin/python3
"""Stand-in for the SMTP server (AWS SES) that EmailSender reaches through AWS_SES:Host/Port/Username/Password.

Built on Debian's python3-aiosmtpd. It offers STARTTLS with the given certificate (MailKit's
SecureSocketOptions.Auto takes it when offered), requires AUTH PLAIN/LOGIN with the one configured
login before MAIL FROM, and writes each mail it accepts as an .eml file to the out folder, with the
envelope sender and recipients (Bcc included) as X-Envelope-From/X-Envelope-To headers on top.
Run by stubs/start.sh; see --help for the options (each also read from the environment).
"""
import argparse
import os
import signal
import threading
import time
import uuid

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword


class MailFolder:
    def __init__(self, out):
        self.out = out

    async def handle_DATA(self, server, session, envelope):
        head = "X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (envelope.mail_from, ", ".join(envelope.rcpt_tos))
        name = "%s-%s.eml" % (time.strftime("%Y%m%d-%H%M%S"), uuid.uuid4().hex[:8])
        tmp = os.path.join(self.out, "." + name)
        with open(tmp, "wb") as f:
            f.write(head.encode("ascii") + envelope.original_content)
        os.replace(tmp, os.path.join(self.out, name))  # whole files only, for readers polling the folder
        return "250 OK queued as " + name


def authenticator(user, password):
    def check(server, session, envelope, mechanism, auth_data):
        ok = isinstance(auth_data, LoginPassword) and auth_data.login.decode() == user and auth_data.password.decode() == password
        return AuthResult(success=ok, handled=False, auth_data=auth_data)
    return check


def main():
    env = os.environ.get
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--host", default=env("ZV_SMTP_HOST", "127.0.0.1"))
    p.add_argument("--port", type=int, default=int(env("ZV_SMTP_PORT", "2525")))
    p.add_argument("--user", default=env("ZV_SMTP_USER", "zendevio-smtp"))
    p.add_argument("--password", default=env("ZV_SMTP_PASSWORD", "smtp-stand-in"))
    p.add_argument("--out", default=env("ZV_SMTP_OUT", "mail"), help="folder the .eml files go to")
    p.add_argument("--cert", default=env("ZV_STUB_CERT"), help="PEM certificate for STARTTLS (none: AUTH over plain text)")
    p.add_argument("--key", default=env("ZV_STUB_KEY"))
    a = p.parse_args()
    os.makedirs(a.out, exist_ok=True)

    tls = {}
    if a.cert:
        import ssl
        ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
        ctx.load_cert_chain(a.cert, a.key)
        tls = {"tls_context": ctx}
    else:
        tls = {"auth_require_tls": False}

    controller = Controller(MailFolder(a.out), hostname=a.host, port=a.port, auth_required=True,
                            authenticator=authenticator(a.user, a.password), **tls)
    controller.start()
    print("SMTP stand-in on %s:%d, mails to %s" % (a.host, a.port, os.path.abspath(a.out)), flush=True)
    stop = threading.Event()
    signal.signal(signal.SIGTERM, lambda *_: stop.set())
    signal.signal(signal.SIGINT, lambda *_: stop.set())
    stop.wait()
    controller.stop()


if __name__ == "__main__":
    main()
