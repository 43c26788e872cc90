#!/usr/bin/env python3
"""Stand-in for a two-way radio (a device this project can't have), speaking the gateway's UDP
formats as ARSThread, LocationThread/LocationDecoder, ReceiveSMSThread and SendSMSThread write and
read them.

It adds its own address 12.a.b.c (its radio id in the last three octets, on the radios' network) to
lo while it runs (as root; scripts/setup-radionet.sh routes the rest of 12/8 to a dead end), binds
it on the gateway's location and text ports and an ARS socket on a free port, and sends to the
gateway at 127.0.0.1. Lines on standard input:
  ars on | ars off    registration / deregistration, with the event that asks for an ACK
  sms TEXT            a text to the gateway, asking for an ACK
  quit
By itself it answers triggered location requests and then reports every interval seconds until a
stop request, answers poll requests with a report carrying their request id, and ACKs texts. Poll
answers and text ACKs go out about a second later, as over the air, without holding up the rest.
--reject-long rejects the long form of the triggered request with result 11.
"""
import argparse
import datetime
import socket
import subprocess
import sys
import threading

LOCK = threading.Lock()
AIR_DELAY = 1.0  # seconds before a poll answer or a text ACK


def log(*parts):
    with LOCK:
        print(*parts, flush=True)


def uintvar(value):
    out = [value & 0x7F]
    value >>= 7
    while value:
        out.insert(0, 0x80 | (value & 0x7F))
        value >>= 7
    return bytes(out)


def read_uintvar(data, i):
    value = 0
    while data[i] & 0x80:
        value = (value << 7) | (data[i] & 0x7F)
        i += 1
    return (value << 7) | data[i]


def encode_time(t):
    return bytes([t.year >> 6, ((t.year & 0x3F) << 2) | (t.month >> 2),
                  ((t.month & 3) << 6) | (t.day << 1) | (t.hour >> 4),
                  ((t.hour & 0xF) << 4) | (t.minute >> 2), ((t.minute & 3) << 6) | t.second])


def encode_point(lat, lng):
    la = round(abs(lat) * 2 ** 31 / 90) | (0x80000000 if lat < 0 else 0)
    ln = round((lng + 180 if lng < 0 else lng) * 2 ** 32 / 360) | (0x80000000 if lng < 0 else 0)
    return la.to_bytes(4, "big") + ln.to_bytes(4, "big")


class Radio:
    def __init__(self, args):
        self.args = args
        rid = args.id
        self.ip = "12.%d.%d.%d" % ((rid >> 16) & 0xFF, (rid >> 8) & 0xFF, rid & 0xFF)
        self.on_lo("add")
        self.loc = self.bind(args.loc_port)
        self.sms = self.bind(args.sms_port)
        self.ars = self.bind(0)
        self.sms_seq = 0
        self.reporting = None  # request id of the running triggered session
        for sock, handler in ((self.loc, self.on_location), (self.sms, self.on_text), (self.ars, self.on_ars)):
            threading.Thread(target=self.receive, args=(sock, handler), daemon=True).start()

    def on_lo(self, verb):
        subprocess.run(["ip", "addr", verb, self.ip + "/32", "dev", "lo"], stderr=subprocess.DEVNULL)

    def bind(self, port):
        sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        sock.bind((self.ip, port))
        return sock

    def receive(self, sock, handler):
        while True:
            data, _ = sock.recvfrom(2048)
            handler(data)

    def send(self, sock, port, data, what):
        log(">>>", what, data.hex(" "))
        sock.sendto(data, (self.args.gateway, port))

    def send_later(self, *args):
        threading.Timer(AIR_DELAY, self.send, args).start()

    # ---- registrations
    def send_ars(self, on):
        pdu = bytes([0x80 if on else 0x81, 0x10]) + uintvar(len(str(self.args.id))) + str(self.args.id).encode()
        self.send(self.ars, self.args.ars_port, bytes([0, len(pdu)]) + pdu, "ARS " + ("ON" if on else "OFF"))

    def on_ars(self, data):
        log("<<< ARS", "ACK" if data[2:3] == b"\xbf" else "?", data.hex(" "))

    # ---- locations
    def report(self, doc, req_id):
        body = b"\x22" + bytes([len(req_id)]) + req_id + b"\x34" + encode_time(datetime.datetime.utcnow())
        body += b"\x51" + encode_point(self.args.lat, self.args.lng) + bytes([self.args.radius, 0])
        body += b"\x6c" + bytes([self.args.speed, 0])
        return bytes([doc, len(body)]) + body

    def on_location(self, data):
        doc, req_len = data[0], data[3]
        req_id = data[4:4 + req_len]
        rest = data[4 + req_len:]
        if doc == 0x09:
            long_form = 0x64 in rest
            pos = rest.find(b"\x34\x31")
            interval = read_uintvar(rest, pos + 2) if pos >= 0 and len(rest) > pos + 2 else 30
            log("<<< triggered location request [%s] id %s every %d s" % ("long" if long_form else "plain", req_id.hex(), interval))
            result = 11 if long_form and self.args.reject_long else 0
            ans = b"\x22" + bytes([req_len]) + req_id + bytes([0x37, result])
            self.send(self.loc, self.args.loc_port, bytes([0x0B, len(ans)]) + ans, "triggered answer, result %d" % result)
            if result == 0:
                self.reporting = req_id
                threading.Thread(target=self.report_loop, args=(req_id, interval), daemon=True).start()
        elif doc == 0x0F:
            log("<<< stop request id", req_id.hex())
            self.reporting = None
            ans = b"\x22" + bytes([req_len]) + req_id + b"\x37\x00"
            self.send(self.loc, self.args.loc_port, bytes([0x11, len(ans)]) + ans, "stop answer")
        elif doc == 0x05:
            log("<<< poll request id", req_id.hex())
            self.send_later(self.loc, self.args.loc_port, self.report(0x07, req_id), "poll answer")
        else:
            log("<<< location packet?", data.hex(" "))

    def report_loop(self, req_id, interval):
        stop = threading.Event()
        while self.reporting == req_id:
            self.send(self.loc, self.args.loc_port, self.report(0x0D, req_id), "triggered report")
            stop.wait(max(interval, 1))

    # ---- texts
    def on_text(self, data):
        header = data[2]
        if header in (0xBF, 0x9F):
            log("<<< text ACK seq", data[4] & 0x1F)
            return
        seq = (data[4] & 0x1F) | ((data[5] & 0x60) if data[4] & 0x80 else 0)
        text = data[6:].decode("utf-16-le", "replace")
        log("<<< text [%s] seq %d" % (text, seq))
        if header & 0x40:
            self.send_later(self.sms, self.args.sms_port, bytes([0, 4, 0xBF, 0, 0x80 | (seq & 0x1F), seq & 0x60]), "text ACK seq %d" % seq)

    def send_text(self, text):
        self.sms_seq = self.sms_seq % 100 + 1
        seq = self.sms_seq
        body = bytes([0xE0, 0, 0x80 | (seq & 0x1F), (seq & 0x60) | 4]) + b"".join(bytes([ord(c) & 0xFF, 0]) for c in text)
        self.send(self.sms, self.args.sms_port, bytes([0, len(body)]) + body, "text [%s]" % text)


def main():
    p = argparse.ArgumentParser(description="Radio stand-in")
    p.add_argument("--id", type=int, required=True)
    p.add_argument("--gateway", default="127.0.0.1")
    p.add_argument("--ars-port", type=int, default=4005)
    p.add_argument("--loc-port", type=int, default=4001)
    p.add_argument("--sms-port", type=int, default=4007)
    p.add_argument("--lat", type=float, default=44.4268)
    p.add_argument("--lng", type=float, default=26.1025)
    p.add_argument("--radius", type=int, default=10)
    p.add_argument("--speed", type=int, default=10, help="m/s, below 128")
    p.add_argument("--reject-long", action="store_true")
    radio = Radio(p.parse_args())
    log("radio %d on %s" % (radio.args.id, radio.ip))
    try:
        for line in sys.stdin:
            cmd = line.strip()
            if cmd in ("ars on", "ars off"):
                radio.send_ars(cmd == "ars on")
            elif cmd.startswith("sms "):
                radio.send_text(cmd[4:])
            elif cmd == "quit":
                break
            elif cmd:
                log("commands: ars on | ars off | sms TEXT | quit")
    finally:
        radio.on_lo("del")


if __name__ == "__main__":
    main()
