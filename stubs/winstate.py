# Stand-in for Windows' own state behind the sc/net/netsh/reg/powershell stand-ins: services and
# drivers, TCP settings, registry values and network adapters, kept in one JSON file
# (BRITEREL_STUB_STATE, default eltelin-stub-state.json in the temp folder).
import contextlib, fcntl, json, os, signal, subprocess, tempfile

PATH = os.environ.get("BRITEREL_STUB_STATE") or os.path.join(tempfile.gettempdir(), "eltelin-stub-state.json")


@contextlib.contextmanager
def state():
    """The state, locked for the stand-in's whole command and saved after it."""
    with open(PATH + ".lock", "w") as lock:
        fcntl.flock(lock, fcntl.LOCK_EX)
        try:
            with open(PATH) as f:
                data = json.load(f)
        except (OSError, ValueError):
            data = {}
        for key in ("services", "registry"):
            data.setdefault(key, {})
        data.setdefault("tcp", {"timestamps": "disabled"})
        data.setdefault("adapters", [])
        alive(data)
        yield data
        with open(PATH + ".tmp", "w") as f:
            json.dump(data, f, indent=1)
        os.replace(PATH + ".tmp", PATH)


def running(pid):
    try:
        with open(f"/proc/{pid}/stat") as f:
            return f.read().rsplit(")", 1)[1].split()[0] != "Z"
    except OSError:
        return False


def alive(data):
    """A service whose process has ended is stopped, as Windows' service manager sees it."""
    for name, svc in list(data["services"].items()):
        if svc.get("pid") and not running(svc["pid"]):
            svc["pid"] = 0
            svc["state"] = "STOPPED"
            if svc.get("delete_pending"):
                del data["services"][name]


def find(data, name):
    return next((k for k in data["services"] if k.lower() == name.lower()), None)


def split_windows(line):
    """A command line split as Windows programs split it: quotes group, \\" is a quote."""
    args, cur, quoted, i, any_ = [], [], False, 0, False
    while i < len(line):
        c = line[i]
        if c == "\\":
            n = 0
            while i < len(line) and line[i] == "\\":
                n += 1; i += 1
            if i < len(line) and line[i] == '"':
                cur.append("\\" * (n // 2))
                if n % 2:
                    cur.append('"'); i += 1
            else:
                cur.append("\\" * n)
            any_ = True
            continue
        if c == '"':
            quoted = not quoted; any_ = True
        elif c in " \t" and not quoted:
            if any_ or cur:
                args.append("".join(cur)); cur, any_ = [], False
        else:
            cur.append(c); any_ = True
        i += 1
    if any_ or cur:
        args.append("".join(cur))
    return args


def start(svc):
    """Starts a service: a driver only changes state, a program's binPath is run on its own."""
    if svc.get("type") != "kernel":
        argv = split_windows(svc["bin"])
        proc = subprocess.Popen(argv, stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL,
                                stderr=subprocess.DEVNULL, start_new_session=True)
        svc["pid"] = proc.pid
    svc["state"] = "RUNNING"


def stop(data, name):
    svc = data["services"][name]
    if svc.get("pid"):
        with contextlib.suppress(OSError):
            os.killpg(svc["pid"], signal.SIGTERM)
    svc["pid"] = 0
    svc["state"] = "STOPPED"
    if svc.get("delete_pending"):
        del data["services"][name]
