"""Stand-in for the build tools' build script (nx2/build.py).

The real tools translate the game to PC code and compile it; this stand-in keeps their protocol
with the builder and does it for real on the files it is given, without translating anything:

  --check --nup P --work W      reads P, refuses an empty or unreadable one
  --nup P | --romfs R --exefs X, --out O   a new game folder: romfs/ and .hookshot_exefs/ (a .nup
                                is kept whole in romfs/), bin/KAIROS.exe, hookshot_version.txt, save/
  --update O                    builds O again from the game files kept in it
  --fsr-runtime-only --out O    only fetches AMD's runtime into O
  --language L, --code-mods on|off, --no-prepare-shaders, --work W
  --fsr / --no-fsr, --fetch-fsr-runtime --accept-amd-license, --fetch-ngx-sdk --accept-nvidia-license

The vendors' downloads are stood for by placeholder files, made in the SDK folders that the builder
names in HOOKSHOT_NGX_SDK and HOOKSHOT_FFX_SDK. A changed file takes a tenth of a second to
"compile", as the compiler's time. It prints @@stage, @@progress, @@plan, @@file, @@eta, @@times
and @@done <game folder>, and exits non-zero with its failure as the last line on standard error.
"""
import argparse
import hashlib
import json
import os
import shutil
import sys
import time

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import exefs_mods  # noqa: E402

TOOLS = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PROGRAM = "KAIROS.exe"
FSR_FILES = ("amd_fidelityfx_loader_dx12.dll", "amd_fidelityfx_upscaler_dx12.dll",
             "amd_fidelityfx_framegeneration_dx12.dll")
COMPILE_SECONDS = 0.1


def say(*parts):
    print(*parts, flush=True)


def fail(message):
    print(message, file=sys.stderr, flush=True)
    sys.exit(1)


def version():
    with open(os.path.join(TOOLS, "hookshot_version.txt"), encoding="utf-8") as f:
        return next(l[8:].strip() for l in f if l.startswith("version="))


def check(nup):
    try:
        with open(nup, "rb") as f:
            head = f.read(1 << 16)
    except OSError as e:
        fail(f"The file cannot be read: {e.strerror}.")
    if not head:
        fail("The file is empty.")
    say("This is the version KAIROS supports.")


def files(sources):
    """(name in the game folder, path) of every source file."""
    found = []
    for target, path in sources:
        if os.path.isfile(path):
            found.append((target + "/" + os.path.basename(path), path))
            continue
        for top, _, names in os.walk(path):
            for n in sorted(names):
                full = os.path.join(top, n)
                found.append((target + "/" + os.path.relpath(full, path).replace(os.sep, "/"), full))
    return found


def digest(path):
    h = hashlib.sha1()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def vendor(sdk_variable, default, names, what):
    """The vendor's files, downloaded once into its SDK folder (placeholders here)."""
    sdk = os.environ.get(sdk_variable) or default
    os.makedirs(sdk, exist_ok=True)
    for n in names:
        path = os.path.join(sdk, n)
        if not os.path.exists(path):
            with open(path, "w", encoding="utf-8") as f:
                f.write(f"Placeholder for {what}'s {n}, made by the stand-in build tools.\n")
    return sdk


def fetch_fsr(out, accepted, work):
    if not accepted:
        fail("AMD's FSR 4 runtime needs --accept-amd-license.")
    sdk = vendor("HOOKSHOT_FFX_SDK", os.path.join(work, "ffx-sdk"), FSR_FILES, "AMD")
    for n in FSR_FILES:
        shutil.copyfile(os.path.join(sdk, n), os.path.join(out, n))


def code_mods(out, work):
    """Applies the on mods' patches to copies of the game's code modules in the workspace's exefs
    folder; a refused patch stops the build."""
    folder = os.environ.get("HOS_MODS") or os.path.join(out, "mods")
    exefs = os.path.join(work, "exefs")
    shutil.rmtree(exefs, ignore_errors=True)
    shutil.copytree(os.path.join(out, ".hookshot_exefs"), exefs)
    for mod in exefs_mods.mods(folder, exefs):
        if not mod["on"]:
            continue
        for p in mod["patches"]:
            if p["state"] != "ok":
                fail(f"Code mod {mod['name']}: {p['file']} is refused: {p['note']}")
            with open(os.path.join(exefs, p["module"]), "r+b") as f:
                for offset, data in p["patch"]:
                    f.seek(offset)
                    f.write(data)
            say(f"code mod {mod['name']}: {p['file']} applied to {p['module']}")


def main():
    a = argparse.ArgumentParser(description=__doc__)
    for flag in ("--nup", "--romfs", "--exefs", "--out", "--update", "--work", "--language"):
        a.add_argument(flag)
    a.add_argument("--code-mods", choices=("on", "off"))
    for flag in ("--check", "--fsr", "--no-fsr", "--fetch-fsr-runtime", "--accept-amd-license",
                 "--fsr-runtime-only", "--no-prepare-shaders", "--fetch-ngx-sdk",
                 "--accept-nvidia-license"):
        a.add_argument(flag, action="store_true")
    args = a.parse_args()

    if args.check:
        if not args.nup:
            fail("--check needs --nup.")
        return check(args.nup)

    out = args.update or args.out
    if not out:
        fail("Name the game folder with --out or --update.")
    out = os.path.abspath(out)
    work = os.path.abspath(args.work or os.path.join(out, ".hookshot_work"))
    if args.fsr_runtime_only:
        if not os.path.isdir(out):
            fail(f"There is no game folder at {out}.")
        say("@@stage download")
        fetch_fsr(out, args.accept_amd_license, work)
        say("@@progress 1")
        say(f"@@done {out}")
        return

    if args.update:
        if not (os.path.isdir(os.path.join(out, "romfs")) and os.path.isdir(os.path.join(out, ".hookshot_exefs"))):
            fail(f"{out} is not a game folder built by KAIROS.")
        sources = []
    elif args.nup:
        if not os.path.isfile(args.nup) or os.path.getsize(args.nup) == 0:
            fail(f"The game file {args.nup} is missing or empty.")
        sources = [("romfs", args.nup)]
    elif args.romfs and args.exefs:
        if not os.path.isdir(args.romfs):
            fail(f"The romfs folder {args.romfs} is missing.")
        if not os.path.isfile(os.path.join(args.exefs, "main")):
            fail(f"The exefs folder {args.exefs} has no file named main.")
        sources = [("romfs", args.romfs), (".hookshot_exefs", args.exefs)]
    else:
        fail("Name the game files with --nup, or with --romfs and --exefs.")
    if (args.fsr or args.fetch_fsr_runtime) and not args.accept_amd_license:
        fail("FSR 4 needs --accept-amd-license.")
    if args.fetch_ngx_sdk and not args.accept_nvidia_license:
        fail("DLSS needs --accept-nvidia-license.")
    say(f"{os.environ.get('HOOKSHOT_JOBS') or os.cpu_count()} compilers at once")
    started = time.monotonic()

    say("@@stage read")
    handled = files(sources or [("romfs", os.path.join(out, "romfs")),
                                (".hookshot_exefs", os.path.join(out, ".hookshot_exefs"))])
    hashes = {}
    for i, (name, path) in enumerate(handled, 1):
        hashes[name] = digest(path)
        say(f"@@progress {i / len(handled):.3f}")

    say("@@stage lift")
    cache = os.path.join(work, "objcache")
    os.makedirs(cache, exist_ok=True)
    index_path = os.path.join(cache, "index.json")
    try:
        with open(index_path, encoding="utf-8") as f:
            index = json.load(f)
    except (OSError, ValueError):
        index = {}
    changed = [n for n in hashes if not os.path.exists(os.path.join(cache, hashes[n]))]
    say("@@progress 1")

    say("@@stage compile")
    compile_started = time.monotonic()
    say(f"@@plan {len(changed)} {len(handled)}")
    for i, name in enumerate(changed, 1):
        time.sleep(COMPILE_SECONDS)
        with open(os.path.join(cache, hashes[name]), "w", encoding="utf-8") as f:
            f.write(name + "\n")
        say(f"@@file {name.replace(' ', '_')} {COMPILE_SECONDS} {'again' if name in index else 'new'}")
        index[name] = hashes[name]
        say(f"@@progress {i / len(changed):.3f}")
        say(f"@@eta {(len(changed) - i) * COMPILE_SECONDS:.1f}")
    with open(index_path, "w", encoding="utf-8") as f:
        json.dump(index, f)
    compile_seconds = time.monotonic() - compile_started
    sizes = {name: os.path.getsize(path) for name, path in handled}
    say(f"{len(handled)} files, {sum(sizes.values()) >> 20} MB")
    for name in changed:
        say(f"  {name.replace(' ', '_')}  {sizes[name] >> 20} MB  {COMPILE_SECONDS:.0f}s")

    say("@@stage finish")
    for name, path in handled if sources else []:
        target = os.path.join(out, *name.split("/"))
        os.makedirs(os.path.dirname(target), exist_ok=True)
        shutil.copyfile(path, target)
    for folder in ("romfs", ".hookshot_exefs", "bin", "save"):
        os.makedirs(os.path.join(out, folder), exist_ok=True)
    with open(os.path.join(out, "bin", PROGRAM), "w", encoding="utf-8") as f:
        f.write("Placeholder for the game's program, made by the stand-in build tools.\n")
    if args.code_mods == "on":
        code_mods(out, work)
    dlss = args.fetch_ngx_sdk
    if dlss:
        sdk = vendor("HOOKSHOT_NGX_SDK", os.path.join(work, "ngx-sdk"), ("LICENSE.txt", "nvngx_dlss.dll"), "NVIDIA")
        os.makedirs(os.path.join(out, "ngx"), exist_ok=True)
        shutil.copyfile(os.path.join(sdk, "nvngx_dlss.dll"), os.path.join(out, "ngx", "nvngx_dlss.dll"))
    else:
        shutil.rmtree(os.path.join(out, "ngx"), ignore_errors=True)
    if args.no_fsr:
        for n in ("LICENSE-AMD-FSR-SDK.md",) + FSR_FILES:
            if os.path.exists(os.path.join(out, n)):
                os.remove(os.path.join(out, n))
    elif args.fsr or args.fetch_fsr_runtime:
        with open(os.path.join(out, "LICENSE-AMD-FSR-SDK.md"), "w", encoding="utf-8") as f:
            f.write("Placeholder for AMD's FidelityFX SDK license, made by the stand-in build tools.\n")
        if args.fetch_fsr_runtime:
            fetch_fsr(out, True, work)
    with open(os.path.join(out, "hookshot_version.txt"), "w", encoding="utf-8") as f:
        f.write(f"version={version()}\nlanguage={args.language or ''}\n"
                f"dlss={'on' if dlss else 'off'}\ncode_mods={args.code_mods or 'off'}\n")
    say("@@progress 1")

    if not args.no_prepare_shaders:
        say("@@stage shaders")
        os.makedirs(os.path.join(out, "shaders"), exist_ok=True)
        with open(os.path.join(out, "shaders", "prepared.txt"), "w", encoding="utf-8") as f:
            f.write("\n".join(n for n in hashes if n.startswith(".hookshot_exefs/")) + "\n")
        say("@@progress 1")

    total_path = os.path.join(work, "last_total.txt")
    try:
        with open(total_path, encoding="utf-8") as f:
            previous = int(f.read().strip())
    except (OSError, ValueError):
        previous = 0
    total = int(time.monotonic() - started)
    with open(total_path, "w", encoding="utf-8") as f:
        f.write(str(total))
    say(f"@@times 0 {int(compile_seconds)} {previous}")
    say(f"@@done {out}")


if __name__ == "__main__":
    main()
