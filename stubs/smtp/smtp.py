"""Stand-in for the pharmacy's mail server, which can't be had here: an SMTP server (aiosmtpd) on
127.0.0.1 that offers STARTTLS with the given certificate, takes AUTH LOGIN/PLAIN only for the one
user and password it is given, and keeps each mail as a file in a maildir.

    python3 smtp.py <port> <certificate> <key> <maildir> <user> <password>

The TLS settings also take TLS 1.0 and older signatures: Mono's TLS client offers no others.
"""
import ssl
import sys
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult, LoginPassword

port, certificate, key, maildir, user, password = sys.argv[1:7]


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login.decode() == user and auth_data.password.decode() == password
    return AuthResult(success=ok)


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT@SECLEVEL=0")
context.load_cert_chain(certificate, key)
Controller(Mailbox(maildir), hostname="127.0.0.1", port=int(port), tls_context=context, require_starttls=True,
           authenticator=authenticate, auth_require_tls=True).start()
print("SMTP stand-in on 127.0.0.1:" + port, flush=True)
threading.Event().wait()
