#!/usr/bin/python3
"""Stand-in for the mail provider's SMTP server (Account/ForgetPassword sends through MailKit).

Offers what the site uses: STARTTLS and AUTH (PLAIN/LOGIN) with the one account configured in
Web.config, and writes each received message to a file in the out folder.
Usage: smtp_server.py PORT OUT_DIR CERT KEY USER PASSWORD   (stops on SIGTERM)
"""
import os, signal, ssl, sys, threading, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

port, out_dir, cert, key, user, password = sys.argv[1:7]
os.makedirs(out_dir, exist_ok=True)


class Handler:
    async def handle_DATA(self, server, session, envelope):
        name = os.path.join(out_dir, "%d-%s.eml" % (time.time_ns(), envelope.rcpt_tos[0]))
        with open(name, "wb") as f:
            f.write(envelope.original_content)
        return "250 OK"


def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login.decode() == user and auth_data.password.decode() == password
    return AuthResult(success=ok)


context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(cert, key)
controller = Controller(Handler(), hostname="127.0.0.1", port=int(port), tls_context=context, require_starttls=True,
                        authenticator=authenticator, auth_require_tls=True, auth_required=True)
controller.start()
stop = threading.Event()
signal.signal(signal.SIGTERM, lambda *a: stop.set())
signal.signal(signal.SIGINT, lambda *a: stop.set())
stop.wait()
controller.stop()
