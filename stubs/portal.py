#!/usr/bin/env python3
"""Vendor portal stand-in: a small working replacement for the portal that the service talks to
(account.asp, checkUpdateVer.asp, client/3dpvupsvc.rar, addData.asp, addComputer.asp), which
cannot be had here. The service reaches it as its HTTP proxy (registry proxy settings): plain
http arrives with the full URL, https as CONNECT, which is answered and then ended with TLS using
the certificate given on the command line. Accounts and settings come from portal.json beside
this file; logins, data and computer uploads are appended as JSON lines to $PORTAL_RECORDS.

usage: portal.py CERT KEY"""
import json, os, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
SETTINGS = json.load(open(os.path.join(HERE, "portal.json")))
RECORDS = os.environ.get("PORTAL_RECORDS", "/tmp/valraTor-stubs/records.jsonl")


def record(kind, fields):
    with open(RECORDS, "a") as out:
        out.write(json.dumps(dict(fields, kind=kind)) + "\n")


def account_answer(name):
    account = SETTINGS["accounts"].get(name)
    if account is None:
        return "0"
    ranges = "".join("%s,%s~" % (start, end) for start, end in account["ranges"])
    return "|".join(str(v) for v in (account["userID"], ranges, account["timeBetweenScans"],
                                     account["pingTimeout"], account["snmpRetries"], account["snmpTimeout"],
                                     ">".join(account["oids"]), account["downloadFullMibs"], account["auditLevel"]))


def joined_data(form):
    pieces = sorted((int(k[7:]), v) for k, v in form.items() if k.startswith("theData"))
    return "".join(v for _, v in pieces)


class Portal(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.request = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.setup()
        self.close_connection = False

    def do_GET(self):
        self.do_POST()

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = dict(parse_qsl(self.rfile.read(length).decode("ascii"), keep_blank_values=True))
        page = urlsplit(self.path).path.split("/3dpvserver/", 1)[-1]
        body = b""
        if page == "account.asp":
            record("login", form)
            body = account_answer(form.get("un", "")).encode()
        elif page == "checkUpdateVer.asp":
            body = SETTINGS["updaterVersion"].encode()
        elif page == "client/3dpvupsvc.rar":
            body = open(os.path.join(HERE, "3dpvupsvc.rar"), "rb").read()
        elif page == "addData.asp":
            keep = ("theMac", "theName", "location", "thisIP", "userID", "version")
            record("addData", dict({k: form.get(k) for k in keep}, data=joined_data(form)))
        elif page == "addComputer.asp":
            record("addComputer", form)
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    os.makedirs(os.path.dirname(RECORDS), exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", SETTINGS["port"]), Portal)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(sys.argv[1], sys.argv[2])
    server.serve_forever()
