#!/bin/sh
# Starts the stand-in backend on 127.0.0.1, points the plug-in's settings at it, and opens the
# stand-in back-office window with the plug-in. Build first: dotnet build InvoiceAI.sln
set -eu
cd "$(dirname "$0")/../.."
BACKEND_PORT="${BACKEND_PORT:-5080}"
REST_PORT="${REST_PORT:-8080}"
HOST_BIN=stubs/BackOffice/bin/Debug/net48
export MONO_IOMAP=all

# The plug-in reads invoice-settings.json from the first of its places that holds one
# (the machine's common data folder, then beside its assembly); only BackendBaseUrl is set here.
python3 - "$HOST_BIN" "http://127.0.0.1:$BACKEND_PORT" <<'PY'
import json, os, sys
host_bin, url = sys.argv[1], sys.argv[2]
candidates = ["/usr/share/InvoiceAI/invoice-settings.json", os.path.join(host_bin, "invoice-settings.json"),
              os.path.join(os.path.dirname(os.path.abspath(host_bin)), "invoice-settings.json")]
path = next((c for c in candidates if os.path.exists(c)), candidates[1])
data = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
data["BackendBaseUrl"] = url
with open(path, "w", encoding="utf-8") as f:
    json.dump(data, f, indent=2)
print("Backend address written to " + path)
PY

mono stubs/Backend/bin/Debug/net48/InvoiceAI.Backend.Stub.exe --port "$BACKEND_PORT" &
BACKEND_PID=$!
trap 'kill "$BACKEND_PID" 2>/dev/null' EXIT INT TERM
mono "$HOST_BIN/BackOffice.exe" --rest-port "$REST_PORT" "$@"
