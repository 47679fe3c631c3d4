#!/usr/bin/env python3
"""Stand-in for the lens driver board, a USB serial device these machines lack.

It opens a pseudo-terminal, links it as /dev/serial/by-id/usb-Lens_Driver_<serial>-if00 (as udev
names the board's USB serial port) and answers the board's serial protocol: each command is an
identifier, a payload and a CRC-16/IBM (low byte first); each reply is the response identifier,
its payload, a CRC of both and CR LF. It prints one line per command it receives.
"""
import argparse
import os
import select
import signal
import sys
import tty

# identifier sent by the host -> payload length
COMMANDS = {
    "Start": 0, "RESET": 0, "IRxxxxxxxx": 0, "Vd": 0, "H": 0, "F": 0, "J": 0, "X": 0,
    "TA": 0, "GHA": 0, "GAA": 0,
    "MwAA": 0, "MwDA": 0, "MwCA": 0, "MwQA": 0, "MwSA": 0, "MwTA": 0, "MwHA": 0,
    "PwTA": 4, "PwHA": 4, "PwDA": 4, "PwUA": 4, "PwLA": 4, "PwFA": 4,
    "PrFA": 4, "PrDA": 4, "PrHA": 4, "PrUA": 4, "PrLA": 4,
    "Aw": 2, "Ar": 2, "CwMA": 2, "CwUA": 2, "CwLA": 2, "CrMA": 2, "CrUA": 2, "CrLA": 2,
    "Ow": 2, "Or": 2,
}
MODES = {"MwAA": "MAA", "MwDA": "MDA", "MwCA": "MCA", "MwQA": "MQA", "MwSA": "MSA", "MwTA": "MTA",
         "MwHA": "MHA"}
# set command -> state key; the matching get command reads the same key
SETTERS = {"Aw": "current", "PwDA": "focal_power", "PwHA": "desired_position", "PwFA": "frequency",
           "PwUA": "upper_swing", "PwLA": "lower_swing", "CwMA": "max_current",
           "CwUA": "upper_software_limit", "CwLA": "lower_software_limit", "Ow": "drift_gain"}
GETTERS = {"Ar": ("A", "current", 2), "PrDA": ("PD", "focal_power", 2),
           "PrHA": ("PH", "desired_position", 2), "PrFA": ("PFA", "frequency", 4),
           "PrUA": ("PUA", "upper_swing", 2), "PrLA": ("PLA", "lower_swing", 2),
           "CrMA": ("CMA", "max_current", 2), "CrUA": ("CUA", "upper_software_limit", 2),
           "CrLA": ("CLA", "lower_software_limit", 2), "Or": ("Or", "drift_gain", 2)}


def crc16_ibm(data):
    crc = 0
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def number(value, size):
    return (value & ((1 << (8 * size)) - 1)).to_bytes(size, "big")


def signed(payload):
    return int.from_bytes(payload, "big", signed=True)


class Board:
    def __init__(self, args):
        self.args = args
        self.version = [int(part) for part in args.version.split(".")]
        self.state = {"current": 0, "focal_power": 0, "desired_position": 0, "frequency": 1000,
                      "upper_swing": 0, "lower_swing": 0, "max_current": 25000,
                      "upper_software_limit": 3000, "lower_software_limit": -3000,
                      "drift_gain": 150, "mode": "MDA"}
        self.focal_power_limits = (1200, -600)  # upper, lower
        self.position_limits = (1024, 0)
        self.temperature = 440  # 27.5 degrees in sixteenths
        self.analog = 512

    def reply(self, identifier, payload=b""):
        data = identifier.encode() + payload
        crc = crc16_ibm(data)
        return data + bytes([crc & 0xFF, crc >> 8]) + b"\r\n"

    def limits(self, pair):
        return number(pair[0], 2) + number(pair[1], 2)

    def answer(self, identifier, payload):
        """Returns the reply to one command with a good CRC, or None when it gets none."""
        args, state = self.args, self.state
        error = bytes([args.error_byte])
        if identifier == "Start":
            return b"Ready\r\n"
        if identifier == "IRxxxxxxxx":
            return self.reply("IR", args.serial.encode())
        if identifier == "Vd":
            major, minor, build, revision = self.version
            return self.reply("V", bytes([major, minor]) + number(build, 2) + number(revision, 2))
        if identifier == "H":
            return None if args.type == "none" else self.reply("H", args.type.encode())
        if identifier == "F":
            return self.reply("F", bytes([args.branch]))
        if identifier == "J":
            return self.reply("J", number(args.part_number, 3))
        if identifier == "X":
            return self.reply("X", args.lens_serial.encode())
        if identifier == "TA":
            return self.reply("TA", error + number(self.temperature, 2))
        if identifier == "GHA":
            return self.reply("GHA", number(state["desired_position"], 2))
        if identifier == "GAA":
            return self.reply("GAA", number(self.analog, 2))
        if identifier in MODES:
            state["mode"] = MODES[identifier]
            if identifier == "MwCA":
                return self.reply("MCA", error + self.limits(self.focal_power_limits))
            if identifier == "MwHA":
                return self.reply("MHA", self.limits(self.position_limits))
            return self.reply(MODES[identifier])
        if identifier == "PwTA":
            return self.reply("PT", error + self.limits(self.focal_power_limits))
        if identifier in SETTERS:
            value = int.from_bytes(payload, "big") if identifier == "PwFA" else signed(payload[:2])
            if identifier == "CwMA":
                value &= 0xFFFF
            state[SETTERS[identifier]] = value
            if identifier == "Ow":
                return self.reply("Ow", error + self.limits(self.focal_power_limits))
            return None
        if identifier in GETTERS:
            response, key, size = GETTERS[identifier]
            return self.reply(response, number(state[key], size))
        return None


def split(buffer):
    """Returns (identifier, payload, crc bytes, length) of the first command, ("", ...) for
    bytes no command starts with, or None while the command is still incomplete."""
    for identifier, payload_length in COMMANDS.items():
        crc_length = 0 if identifier == "Start" else 2
        head = buffer[:len(identifier)]
        if head == identifier.encode():
            length = len(identifier) + payload_length + crc_length
            if len(buffer) < length:
                return None
            return identifier, buffer[len(identifier):length - crc_length], buffer[length - crc_length:length], length
        if len(buffer) < len(identifier) and identifier.encode().startswith(buffer):
            return None
    return "", buffer, b"", len(buffer)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--serial", default="AH000001", help="driver serial number, 8 characters")
    parser.add_argument("--type", default="B", help="firmware type letter, or none (never answers H)")
    parser.add_argument("--version", default="1.0.0.0", help="firmware major.minor.build.revision")
    parser.add_argument("--branch", type=int, default=2)
    parser.add_argument("--part-number", type=int, default=145000)
    parser.add_argument("--lens-serial", default="AE000001", help="lens serial number, 8 characters")
    parser.add_argument("--error-byte", type=lambda text: int(text, 0), default=0,
                        help="bit 0 focal length inversion, bit 1 lens communication, bit 2 EEPROM")
    args = parser.parse_args()
    board = Board(args)

    master, slave = os.openpty()
    tty.setraw(slave)
    link = "/dev/serial/by-id/usb-Lens_Driver_%s-if00" % args.serial
    os.makedirs(os.path.dirname(link), exist_ok=True)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)

    def stop(signum, frame):
        raise SystemExit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print(link, flush=True)

    buffer = b""
    try:
        while True:
            select.select([master], [], [])
            buffer += os.read(master, 4096)
            while buffer:
                command = split(buffer)
                if command is None:
                    break
                identifier, payload, crc, length = command
                buffer = buffer[length:]
                if not identifier:
                    print("unknown %s" % payload.hex(), flush=True)
                    os.write(master, board.reply("E", bytes([3])))
                    continue
                data = identifier.encode() + payload
                crc_ok = identifier == "Start" or crc == bytes([crc16_ibm(data) & 0xFF, crc16_ibm(data) >> 8])
                print("%s %s crc %s" % (identifier, payload.hex() or "-", "ok" if crc_ok else "wrong"), flush=True)
                if not crc_ok:
                    os.write(master, b"N\r\n")
                elif identifier == "RESET":
                    print("boot mode: leaving serial mode to be flashed", flush=True)
                    return
                else:
                    response = board.answer(identifier, payload)
                    if response is not None:
                        os.write(master, response)
    finally:
        if os.path.lexists(link):
            os.remove(link)


if __name__ == "__main__":
    sys.exit(main())
