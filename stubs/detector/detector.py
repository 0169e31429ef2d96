#!/usr/bin/env python3
"""Stand-in for the four-channel absorbance detector (a device, not rebuilt here).

Opens a pseudo-terminal, prints the path of its serial end, and answers there as the
detector does, in the protocol that SerialInterface and DetectorInterface use: messages
end with CR; ">1 NAME?" queries, ">1 NAME=VALUE" writes (no reply); replies start "<1 ".
  A0#  identity: <1 A0#"Decector"
  B1   LEDs: 9999 off, 2222 while calibrating, 1000 on; B1=0 calibrates, B1=9 turns off.
       A calibration lasts 0.5 s and until a status query has seen it, so that a poll that
       runs late still shows it
  B2   frames made since the last query, five per 250 ms, "INDEX@A,B,C,D" joined by ';',
       where channel k (0..3) reads (k+1)*1000 + INDEX; "none" while the LEDs are off
"""
import os
import pty
import select
import sys
import time
import tty

NAME = "Decector"
CALIBRATION_SECONDS = 0.5
FRAME_SECONDS = 0.05
OFF, CALIBRATING, ON = 9999, 2222, 1000


class Detector:
    def __init__(self):
        self.calibrated_at = None  # None: off; else the time the LEDs are on
        self.calibration_seen = False
        self.frame_index = 0
        self.last_data_query = time.monotonic()

    def leds(self):
        if self.calibrated_at is None:
            return OFF
        return ON if time.monotonic() >= self.calibrated_at and self.calibration_seen else CALIBRATING

    def frames(self):
        now = time.monotonic()
        count = min(max(1, round((now - self.last_data_query) / FRAME_SECONDS)), 50)
        self.last_data_query = now
        if self.leds() != ON:
            return "none"
        made = []
        for _ in range(count):
            index = self.frame_index
            made.append("%d@%s" % (index, ",".join(str((k + 1) * 1000 + index) for k in range(4))))
            self.frame_index += 1
        return ";".join(made)

    def answer(self, message):
        """The reply to one message (without its CR), or None."""
        if message == ">1 A0#":
            return '<1 A0#"%s"' % NAME
        if message == ">1 B1?":
            leds = self.leds()
            self.calibration_seen = True
            return "<1 B1=%d" % leds
        if message == ">1 B1=0":
            self.calibrated_at = time.monotonic() + CALIBRATION_SECONDS
            self.calibration_seen = False
        elif message == ">1 B1=9":
            self.calibrated_at = None
        elif message == ">1 B2?":
            return '<1 B2#"%s"' % self.frames()
        return None


def main():
    master, serial_end = pty.openpty()
    # Raw, and held open here so that the pseudo-terminal lives while clients come and go.
    tty.setraw(serial_end)
    print(os.ttyname(serial_end), flush=True)
    detector = Detector()
    pending = b""
    while True:
        select.select([master], [], [])
        pending += os.read(master, 4096)
        while b"\r" in pending:
            message, pending = pending.split(b"\r", 1)
            reply = detector.answer(message.decode("ascii", "replace").strip())
            if reply is not None:
                os.write(master, reply.encode("ascii") + b"\r")


if __name__ == "__main__":
    sys.exit(main())
