#!/usr/bin/python3
"""Stand-in for the console's surface CPUs (SMARC units), which these machines lack.

A small SSH server (Debian's python3-paramiko) that listens on port 22 of each address it is given,
lets `root` in with the `none` method and answers the commands SshUpdater sends from one device state
per address: installed packages, grubenv, the booted entry, whether / is read-only, and the
smarc_manager service. Uploads are taken as an scp sink. It is not the device's own software.

Run: /usr/bin/python3 smarc_device.py SEED.json ADDRESS [ADDRESS ...]
The seed is the state each address starts from, for example:
  {"packages": {"smarc-manager": {"version": "1.0.0-r0", "flutter": "3.7.12"}},
   "grubenv": {"saved_entry": "system", "next_entry": ""}, "booted": "system",
   "read_only": true, "smarc_manager": {"active": true, "restarts": 0}}
"""
import copy
import gzip
import io
import json
import re
import shlex
import socket
import sys
import tarfile
import threading

import paramiko

PORT = 22
HOST_KEY = paramiko.ECDSAKey.generate()


def read_ipk(data):
    """Returns (control text, data.tar.gz bytes) of an .ipk: an ar archive or a gzipped tar."""
    members = {}
    if data.startswith(b"!<arch>\n"):
        pos = 8
        while pos + 60 <= len(data):
            name = data[pos:pos + 16].decode().strip().rstrip("/")
            size = int(data[pos + 48:pos + 58].decode().strip())
            members[name] = data[pos + 60:pos + 60 + size]
            pos += 60 + size + size % 2
    else:
        with tarfile.open(fileobj=io.BytesIO(data), mode="r:gz") as outer:
            for entry in outer.getmembers():
                if entry.isfile():
                    members[entry.name.lstrip("./")] = outer.extractfile(entry).read()
    with tarfile.open(fileobj=io.BytesIO(members["control.tar.gz"]), mode="r:gz") as control:
        entry = next(e for e in control.getmembers() if e.name.lstrip("./") == "control")
        text = control.extractfile(entry).read().decode()
    return text, members.get("data.tar.gz", gzip.compress(b""))


class Device:
    def __init__(self, seed):
        self.state = copy.deepcopy(seed)
        self.files = {}
        self.transports = []
        self.lock = threading.Lock()

    def run(self, command):
        """Runs one command: (stdout, stderr, exit status), or None for reboot."""
        state = self.state
        if command.startswith("grep ") and "/proc/mounts" in command:
            return ("/dev/root / ext4 ro,relatime 0 0\n", "", 0) if state["read_only"] else ("", "", 1)
        if command == "mount -o remount,rw / && (umount /var/lib || /bin/true)":
            state["read_only"] = False
            return "", "", 0
        if command == "sync && mount -o remount,ro /":
            state["read_only"] = True
            return "", "", 0
        args = shlex.split(command)
        name = args[0] if args else ""
        if name == "hostname":
            return ("smarc-recovery\n" if state["booted"] == "recovery" else "smarc\n"), "", 0
        if args == ["cat", "/boot/grub/grubenv"]:
            env = state["grubenv"]
            text = "# GRUB Environment Block\nsaved_entry=%s\nnext_entry=%s\n" % (env["saved_entry"], env.get("next_entry", ""))
            return text + "#" * (1024 - len(text)), "", 0
        if name == "opkg":
            return self.opkg(args[1:])
        if name == "systemctl":
            return self.systemctl(args[1:])
        if name in ("grub-set-default", "grub-reboot") and len(args) == 2:
            state["grubenv"]["saved_entry" if name == "grub-set-default" else "next_entry"] = args[1]
            return "", "", 0
        if name == "reboot":
            return None
        return "", "sh: %s: not found\n" % name, 127

    def opkg(self, args):
        packages = self.state["packages"]
        if args[:1] == ["info"]:
            package = packages.get(args[1])
            if package is None:
                return "", "", 0
            return "Package: %s\nVersion: %s\nStatus: install user installed\n" % (args[1], package["version"]), "", 0
        if args[:1] == ["files"]:
            package = packages.get(args[1])
            if package is None:
                return "", "Package %s not installed.\n" % args[1], 1
            files = "Package %s (%s) is installed on root and has the following files:\n" % (args[1], package["version"])
            if package.get("flutter"):
                files += "/usr/share/flutter/%s/%s\n" % (args[1], package["flutter"])
            return files, "", 0
        if args[:1] == ["install"]:
            paths = [arg for arg in args[1:] if not arg.startswith("--")]
            missing = [path for path in paths if path not in self.files]
            if missing:
                return "", "Collected errors:\n * opkg_prepare_url_for_install: Couldn't find anything to satisfy '%s'.\n" % missing[0], 255
            if self.state["read_only"]:
                return "", "Collected errors:\n * opkg_install_pkg: Failed to extract data files for %s: Read-only file system.\n" % paths[0], 255
            out = ""
            for path in paths:
                control, data = read_ipk(self.files[path])
                fields = dict(line.split(":", 1) for line in control.splitlines() if ":" in line)
                name, version = fields["Package"].strip(), fields["Version"].strip()
                with tarfile.open(fileobj=io.BytesIO(data), mode="r:gz") as files:
                    flutter = [m.group(1) for m in (re.match(r"\.?/?usr/share/flutter/[^/]+/((?:\d+\.)*\d+)(/|$)", e.name) for e in files.getmembers()) if m]
                packages[name] = {"version": version, "flutter": flutter[0] if flutter else None}
                out += "Installing %s (%s) on root.\nConfiguring %s.\n" % (name, version, name)
            return out, "", 0
        return "", "opkg: unknown sub-command %s\n" % " ".join(args[:1]), 1

    def systemctl(self, args):
        manager = self.state["smarc_manager"]
        if len(args) < 2 or args[1] != "smarc_manager":
            return "", "Unit %s.service not found.\n" % (args[1] if len(args) > 1 else ""), 5
        if args[0] in ("start", "stop"):
            manager["active"] = args[0] == "start"
            return "", "", 0
        if args[0] == "is-active":
            return ("active\n", "", 0) if manager["active"] else ("inactive\n", "", 3)
        if args[0] == "show" and args[2:] == ["--property=NRestarts"]:
            return "NRestarts=%d\n" % manager["restarts"], "", 0
        return "", "Unknown command verb %s.\n" % args[0], 1

    def reboot(self):
        """Drops every connection, then boots next_entry if set, else saved_entry, with / read-only."""
        for transport in list(self.transports):
            try:
                transport.sock.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass
            transport.close()
        env = self.state["grubenv"]
        self.state["booted"] = env.get("next_entry") or env["saved_entry"]
        env["next_entry"] = ""
        self.state["read_only"] = True
        self.state["smarc_manager"] = {"active": self.state["booted"] == "system", "restarts": 0}
        self.files.clear()

    def scp_sink(self, channel, args):
        """Takes `scp -t [-d] TARGET`: C<mode> <size> <name> headers, each followed by the file's bytes."""
        target = args[-1]
        stream = channel.makefile("rb")
        channel.sendall(b"\0")
        while True:
            line = stream.readline()
            if not line:
                break
            if line.startswith(b"C"):
                _, size, name = line.decode().rstrip("\n").split(" ", 2)
                channel.sendall(b"\0")
                data = stream.read(int(size))
                stream.read(1)
                path = target.rstrip("/") + "/" + name if "-d" in args else target
                with self.lock:
                    self.files[path] = data
            channel.sendall(b"\0")
        channel.send_exit_status(0)
        channel.close()


class Server(paramiko.ServerInterface):
    def __init__(self, device):
        self.device = device

    def get_allowed_auths(self, username):
        return "none"

    def check_auth_none(self, username):
        return paramiko.AUTH_SUCCESSFUL if username == "root" else paramiko.AUTH_FAILED

    def check_channel_request(self, kind, chanid):
        return paramiko.OPEN_SUCCEEDED if kind == "session" else paramiko.OPEN_FAILED_ADMINISTRATIVELY_PROHIBITED

    def check_channel_exec_request(self, channel, command):
        # Answered once the request's reply has gone out, as a shell would.
        threading.Timer(0.01, self.execute, (channel, command.decode())).start()
        return True

    def execute(self, channel, command):
        device = self.device
        args = shlex.split(command)
        if args[:1] == ["scp"] and "-t" in args:
            device.scp_sink(channel, args)
            return
        with device.lock:
            result = device.run(command.strip())
            if result is None:
                device.reboot()
                return
        out, err, status = result
        channel.sendall(out.encode())
        channel.sendall_stderr(err.encode())
        channel.send_exit_status(status)
        channel.close()


def serve(address, device):
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind((address, PORT))
    listener.listen(16)

    def accept():
        while True:
            client, _ = listener.accept()
            transport = paramiko.Transport(client)
            transport.add_server_key(HOST_KEY)
            with device.lock:
                device.transports = [t for t in device.transports if t.is_active()] + [transport]
            try:
                transport.start_server(server=Server(device))
            except (paramiko.SSHException, EOFError, OSError):
                transport.close()

    threading.Thread(target=accept, daemon=True).start()


def main():
    with open(sys.argv[1]) as seed_file:
        seed = json.load(seed_file)
    for address in sys.argv[2:]:
        serve(address, Device(seed))
    print("listening on " + " ".join(sys.argv[2:]), flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
