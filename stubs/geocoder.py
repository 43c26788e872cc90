#!/usr/bin/env python3
"""Stand-in for the address services that NorviLin's Address asks and this machine can't reach.

An HTTP service on localhost that Mono's web requests reach as their proxy (http_proxy). It answers
the request Address.GetADDrFromGoogle makes (.../geocode/xml?latlng=LAT,LNG...) with the XML that
method reads: status OK and a formatted_address made from the asked latitude and longitude, or
status ZERO_RESULTS when the coordinates are not a place on earth. A request with latt and longt
(geocoder.ca's reverse geocoding, Address.GetADDrFromGeocoder) gets a geodata document with
stnumber, staddress, city, prov and postal made from the coordinates, or an error element.
It also serves the address server's TCP protocol (Address.GetADDrFromServer; Address.serverHost and
serverPort point at it): each "#LAT#LNG#" gets one reply, an address text made from the
coordinates or "<Lookup Failed>".
Usage: geocoder.py [PORT [SERVER_PORT]]   (defaults 8089 and 10116)
"""
import socketserver
import sys
import threading
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape


def point(lat, lng):
    """The coordinates as floats, or None when they are not a place on earth."""
    try:
        lat, lng = float(lat), float(lng)
    except ValueError:
        return None
    return (lat, lng) if -90 <= lat <= 90 and -180 <= lng <= 180 else None


def near(lat, lng):
    return "Near %.4f %s, %.4f %s" % (abs(lat), "N" if lat >= 0 else "S", abs(lng), "E" if lng >= 0 else "W")


def google(latlng):
    p = point(*(latlng.split(",") + ["", ""])[:2])
    if p is None:
        return "<GeocodeResponse><status>ZERO_RESULTS</status></GeocodeResponse>"
    return ("<GeocodeResponse><status>OK</status><result><formatted_address>%s</formatted_address>"
            "</result></GeocodeResponse>" % escape(near(*p)))


def geocoder_ca(latt, longt):
    p = point(latt, longt)
    if p is None:
        return "<geodata><error><code>008</code><description>Not a place on earth</description></error></geodata>"
    lat, lng = p
    fields = (("stnumber", "%d" % (round(abs(lat) * 10000) % 10000)), ("staddress", "Parallel %.4f %s" % (abs(lat), "N" if lat >= 0 else "S")),
              ("city", "Meridian %.4f %s" % (abs(lng), "E" if lng >= 0 else "W")), ("prov", "%d/%d" % (lat, lng)),
              ("postal", "%03d%03d" % (lat + 90, lng + 180)))
    return "<geodata>%s</geodata>" % "".join("<%s>%s</%s>" % (k, escape(v), k) for k, v in fields)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = {k: v[0] for k, v in parse_qs(urlsplit(self.path).query).items()}
        xml = geocoder_ca(query["latt"], query.get("longt", "")) if "latt" in query else google(query.get("latlng", ""))
        body = ('<?xml version="1.0" encoding="UTF-8"?>\n' + xml).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/xml; charset=UTF-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class AddressServer(socketserver.BaseRequestHandler):
    def handle(self):
        while True:
            data = self.request.recv(1024)
            if not data:
                return
            parts = data.decode("ascii", "replace").split("#")
            p = point(parts[1], parts[2]) if len(parts) > 2 else None
            self.request.sendall((near(*p) if p else "<Lookup Failed>").encode() + b"\n")


if __name__ == "__main__":
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    tcp = socketserver.ThreadingTCPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 10116), AddressServer)
    tcp.daemon_threads = True
    threading.Thread(target=tcp.serve_forever, daemon=True).start()
    HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8089), Handler).serve_forever()
