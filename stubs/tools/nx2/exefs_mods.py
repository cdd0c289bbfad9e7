"""Stand-in for the build tools' code mod reader (nx2/exefs_mods.py).

`exefs_mods.py --list <mods folder> --exefs <game>/.hookshot_exefs` prints, as JSON, every mod
folder that holds an exefs folder: its name, whether it is on (a name starting with - or _ is
off), its patches (.ips, IPS32 or .pchtxt) matched by build id against the game's code modules,
and the files it will not use. build.py applies the same patches with `patches`.
"""
import argparse
import json
import os
import sys

MODULES = ("main", "rtld", "sdk")


def module_ids(exefs):
    """Build id (upper-case hex) of each code module in the exefs folder."""
    ids = {}
    if not os.path.isdir(exefs):
        return ids
    for name in sorted(os.listdir(exefs)):
        if name not in MODULES and not name.startswith("subsdk"):
            continue
        with open(os.path.join(exefs, name), "rb") as f:
            head = f.read(0x60)
        if head[:4] == b"NSO0" and len(head) == 0x60:
            ids[name] = head[0x40:0x60].hex().upper()
    return ids


def read_ips(data):
    """The (offset, bytes) records of an IPS or IPS32 patch."""
    if data.startswith(b"IPS32"):
        width, end = 4, b"EEOF"
    elif data.startswith(b"PATCH"):
        width, end = 3, b"EOF"
    else:
        raise ValueError("not an IPS patch")
    pos, records = 5, []
    while data[pos:pos + len(end)] != end:
        if pos + width + 2 > len(data):
            raise ValueError("the patch ends early")
        offset = int.from_bytes(data[pos:pos + width], "big")
        size = int.from_bytes(data[pos + width:pos + width + 2], "big")
        pos += width + 2
        if size == 0:  # a run of one byte
            count = int.from_bytes(data[pos:pos + 2], "big")
            records.append((offset, data[pos + 2:pos + 3] * count))
            pos += 3
        else:
            records.append((offset, data[pos:pos + size]))
            pos += size
    return records


def read_pchtxt(text):
    """The build id and (offset, bytes) records of the enabled part of a .pchtxt."""
    build, shift, enabled, records = None, 0, False, []
    for line in text.splitlines():
        line = line.split("//")[0].strip()
        if line.startswith("@nsobid-"):
            build = line[8:].upper()
        elif line.startswith("@flag offset_shift"):
            shift = int(line.split()[-1], 0)
        elif line == "@enabled":
            enabled = True
        elif line in ("@disabled", "@stop"):
            enabled = False
        elif enabled and line and not line.startswith("@"):
            offset, value = line.split()[:2]
            records.append((int(offset, 16) + shift, bytes.fromhex(value)))
    if build is None:
        raise ValueError("no @nsobid line")
    return build, records


def patches(folder, ids):
    """A mod's exefs folder: (patch entries with their records, skipped files)."""
    found, skipped = [], []
    for name in sorted(os.listdir(folder)):
        path = os.path.join(folder, name)
        stem, ext = os.path.splitext(name)
        if ext.lower() not in (".ips", ".pchtxt"):
            reason = ("a code module of its own, which a recompiled game cannot run"
                      if name in MODULES or name.startswith("subsdk")
                      else "not a code patch (.ips or .pchtxt)")
            skipped.append({"file": name, "reason": reason})
            continue
        entry = {"file": name, "kind": ext[1:].lower(), "state": "refused", "module": None,
                 "records": 0, "bytes": 0, "note": "", "patch": []}
        try:
            if ext.lower() == ".ips":
                with open(path, "rb") as f:
                    data = f.read()
                build, records = stem.upper(), read_ips(data)
                if data.startswith(b"IPS32"):
                    entry["kind"] = "ips32"
            else:
                with open(path, encoding="utf-8") as f:
                    build, records = read_pchtxt(f.read())
        except (OSError, ValueError) as e:
            entry["note"] = f"not a valid patch: {e}"
            found.append(entry)
            continue
        module = next((m for m, i in ids.items() if len(build) >= 16 and i.startswith(build.rstrip("0"))), None)
        if module is None:
            entry["note"] = f"made for build {build[:16]}, which no code module of this game has"
        else:
            entry.update(state="ok", module=module, records=len(records),
                         bytes=sum(len(r) for _, r in records), patch=records)
        found.append(entry)
    return found, skipped


def mods(folder, exefs):
    """Every mod folder with an exefs folder, in name order."""
    ids, result = module_ids(exefs), []
    if not os.path.isdir(folder):
        return result
    for name in sorted(os.listdir(folder), key=str.lower):
        code = os.path.join(folder, name, "exefs")
        if not os.path.isdir(code):
            continue
        found, skipped = patches(code, ids)
        result.append({"name": name, "on": not name.startswith(("-", "_")),
                       "patches": found, "skipped": skipped})
    return result


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--list", required=True, help="the mods folder")
    parser.add_argument("--exefs", required=True, help="the game's code modules")
    a = parser.parse_args()
    listed = mods(a.list, a.exefs)
    for m in listed:
        for p in m["patches"]:
            del p["patch"]
    json.dump(listed, sys.stdout, indent=1)
    print()


if __name__ == "__main__":
    main()
