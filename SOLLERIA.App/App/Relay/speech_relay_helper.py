"""The bundled speech relay: serves POST /api/speech on 127.0.0.1 and hands each request to the
speech server under speech/ beside the app. Prints "PORT <n>" first and exits when stdin closes."""
import argparse, base64, json, os, subprocess, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

app = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
server_exe = os.path.join(app, "speech", "SOLLERIA.SpeechServer")
command = ([server_exe + ".exe"] if os.path.exists(server_exe + ".exe") else [server_exe] if os.path.exists(server_exe)
           else ["dotnet", server_exe + ".dll"])
speech = subprocess.Popen(command, stdin=subprocess.PIPE, stdout=subprocess.PIPE, text=True)
lock = threading.Lock()


class Relay(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/speech":
            return self.send_error(404)
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            request = {"text": str(body["text"]), "voice": str(body.get("voice", "default")),
                       "speed": float(body.get("speed", 1)), "pitch": float(body.get("pitch", 0))}
        except (ValueError, KeyError, TypeError):
            return self.send_error(400)
        if request["voice"] not in ("default", "translate"):
            return self.send_error(422)
        with lock:
            speech.stdin.write(json.dumps(request) + "\n")
            speech.stdin.flush()
            answer = speech.stdout.readline().strip()
        if not answer or answer == "ERR":
            return self.send_error(502)
        wav = base64.b64decode(answer)
        self.send_response(200)
        self.send_header("Content-Type", "audio/wav")
        self.send_header("Content-Length", str(len(wav)))
        self.end_headers()
        self.wfile.write(wav)

    def log_message(self, *args):
        pass


parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=5123)
port = parser.parse_args().port
try:
    httpd = ThreadingHTTPServer(("127.0.0.1", port), Relay)
except OSError:
    httpd = ThreadingHTTPServer(("127.0.0.1", 0), Relay)
print(f"PORT {httpd.server_address[1]}", flush=True)
threading.Thread(target=httpd.serve_forever, daemon=True).start()
sys.stdin.read()
speech.stdin.close()
httpd.shutdown()
