#!/usr/bin/env python3
"""Stand-in for the back-office web server the brand file's links name (/backoffice, /bugreport,
/license, /update on localhost). It answers from what it is sent. It is a licence server that
holds no licence: every key is refused and no new licence is granted.

usage: server.py [port] [--update-dir DIR] [--stats FILE]"""
import argparse, datetime, hashlib, json, os, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlencode

PAD = "&dd2>Pa47W9v;`%1T)[?;)4i5@Xne>Y&1^zM@zhC"  # Registration.Xor's pad: key and id travel xored with it


def xor(s):
    return "".join(chr(ord(c) ^ ord(p)) for c, p in zip(s, PAD))


def ended():  # no licence is held here, so a key's licence has ended: yesterday
    return (datetime.date.today() - datetime.timedelta(days=1)).isoformat()


def backoffice(form, host, client):
    one = lambda name: form.get(name, [""])[0]
    if "newlicense" in form:  # the service's new-licence request: never "1"
        return "0"
    if "k" in form:  # Backoffice: online configuration; "la" is the label id, then the culture
        la = form.get("la", []) + ["", ""]
        page = lambda name: "http://%s/%s?%s" % (host, name, urlencode({"la": la[0], "lang": la[1], "k": one("k")}))
        return json.dumps({"DelayTrialPopup": True, "DelayTrialPopupByDays": 7, "TrialWillLastDays": 30, "Trialenabled": True,
                           "BuyLink": page("buy"), "AboutUs": page("about"), "Support": page("support"),
                           "MainProductPage": page("product"), "MainProductPageText": host, "Linkafterinstall": page("installed"),
                           "Linkafteruninstall": page("uninstalled"), "RenewLink": page("renew"), "SplashPopupTime": None,
                           "ForceUpdate": False, "PushUpdate": False, "PhoneNum": "", "WillExpireDays": "0", "JsonSuccess": True})
    if "HTTPX_HomeMacAddress" in form:  # Reviver: remote config of this copy
        return json.dumps({"IpAddress": client, "Key": one("key"), "ActivationDate": "1970",
                           "ExpirationDate": ended() if one("key") else "1970", "Canceled": "0", "SoftReset": "0",
                           "CountryCode": "", "Batch": "", "Mark": "", "Duration": "0"})
    if "hash" in form:  # Registration.EnableKey: anything but "valid" refuses
        return "key-not-valid"
    if "ep" in form:  # Registration.IsRegisteredOnline: "expired" is the refusal it keeps (other text counts as offline)
        return "expired"
    if "FAlt_2" in form:  # Registration.RegisterKeyOnline: hash of the key and id sent; reason not valid, 0 days
        digest = hashlib.sha256((xor(one("key")) + xor(one("FAlt_2"))).encode()).hexdigest().upper()
        return digest + ";" + xor("key-not-valid|0")
    if "key" in form:  # Registration.ExpirationDate
        return ended()
    return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, code, data):
        data = data if isinstance(data, bytes) else data.encode()
        self.send_response(code)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if self.path == "/bugreport":  # AdditionalStats: bug reports and startup stats, one line each
            with open(args.stats, "a") as f:
                f.write("%s %s\n" % (datetime.datetime.now().isoformat(), body))
            return self.reply(200, "ok")
        answer = backoffice(parse_qs(body, keep_blank_values=True), self.headers["Host"], self.client_address[0]) if self.path == "/backoffice" else None
        self.reply(400 if answer is None else 200, answer or "")

    def do_GET(self):  # /update/<name>: the definitions folder's files; /license gives no licence
        name = unquote(self.path[len("/update/"):]) if self.path.startswith("/update/") else ""
        path = os.path.join(args.update_dir, name)
        if name and ".." not in name.split("/") and os.path.isfile(path):
            with open(path, "rb") as f:
                return self.reply(200, f.read())
        self.reply(404, "")


parser = argparse.ArgumentParser(description=__doc__)
parser.add_argument("port", nargs="?", type=int, default=8765)
parser.add_argument("--update-dir", default=os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "savapi"))  # the engine stand-in's definitions
parser.add_argument("--stats", default=os.path.join(tempfile.gettempdir(), "backoffice-stats.log"))
args = parser.parse_args()
ThreadingHTTPServer(("localhost", args.port), Handler).serve_forever()
