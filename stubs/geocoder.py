#!/usr/bin/env python3
"""Stand-in for the Google geocoding web service, which this machine can't reach.

An HTTP service on localhost that Mono's web requests reach as their proxy (http_proxy). It answers
the request Address.GetADDrFromGoogle makes (.../geocode/xml?latlng=LAT,LNG...) with the XML that
method reads: status OK and a formatted_address made from the asked latitude and longitude, or
status ZERO_RESULTS when the coordinates are not a place on earth.
Usage: geocoder.py [PORT]   (default 8089)
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlsplit
from xml.sax.saxutils import escape


def answer(latlng):
    try:
        lat, lng = (float(v) for v in latlng.split(","))
    except ValueError:
        lat = lng = None
    if lat is None or not (-90 <= lat <= 90 and -180 <= lng <= 180):
        return "<GeocodeResponse><status>ZERO_RESULTS</status></GeocodeResponse>"
    text = "Near %.4f %s, %.4f %s" % (abs(lat), "N" if lat >= 0 else "S", abs(lng), "E" if lng >= 0 else "W")
    return ("<GeocodeResponse><status>OK</status><result><formatted_address>%s</formatted_address>"
            "</result></GeocodeResponse>" % escape(text))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlsplit(self.path).query)
        body = ('<?xml version="1.0" encoding="UTF-8"?>\n' + answer(query.get("latlng", [""])[0])).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/xml; charset=UTF-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8089), Handler).serve_forever()
