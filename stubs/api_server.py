#!/usr/bin/env python3
"""Stand-in for the service's HTTP API that src/ApiClient.cs talks to (the real server can't be
had here). Python 3 standard library only; it serves what stubs/data.json holds.
Usage: python3 stubs/api_server.py [port] [data.json]   (listens on 127.0.0.1, default port 18080)"""
import datetime, hashlib, hmac, json, os, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = json.load(open(sys.argv[2] if len(sys.argv) > 2 else os.path.join(HERE, "data.json"), encoding="utf-8"))
USER_FIELDS = ("id", "username", "email", "level", "status", "expire_at", "max_devices", "created_at")
tokens, devices, totals = {}, {}, {}
lock = threading.Lock()


class ApiError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


def find_user(name):
    return next((u for u in DATA["users"] if u["username"] == name), None)


def login(body):
    name, password = body.get("username", ""), body.get("password", "")
    if not name or not password:
        raise ApiError(1000, "用户名和密码不能为空")
    user = find_user(name)
    if user is None or user["password"] != password:
        raise ApiError(1001, "用户名或密码错误")
    expire = datetime.datetime.strptime(user["expire_at"], "%Y-%m-%d %H:%M:%S")
    if user["status"] != "active" or expire < datetime.datetime.now():
        raise ApiError(1002, "账号已停用或已过期")
    with lock:
        known = devices.setdefault(name, set())
        device = body.get("device_id", "")
        if device not in known and len(known) >= user["max_devices"]:
            raise ApiError(1003, "登录设备已达上限")
        known.add(device)
        token = secrets.token_hex(16)
        tokens[token] = name
    return {"token": token}


def heartbeat(user, body):
    name = user["username"]
    with lock:
        t = totals.setdefault(name, {"total_up": 0, "total_down": 0})
        t["total_up"] += int(body.get("up_bytes", 0))
        t["total_down"] += int(body.get("down_bytes", 0))
        result = dict(t)
    print("heartbeat %s up=%s down=%s total_up=%d total_down=%d" % (
        name, body.get("up_bytes"), body.get("down_bytes"), result["total_up"], result["total_down"]), flush=True)
    return result


def announcements(query):
    limit = int(query.get("limit", ["10"])[0])
    items = sorted(DATA["announcements"], key=lambda a: a["published_at"], reverse=True)
    items.sort(key=lambda a: not a["pinned"])
    return {"announcements": items[:limit]}


def version_check(query):
    v = DATA["version"]
    return dict(v, has_update=v["version_code"] > int(query.get("version_code", ["0"])[0]))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_api("GET")

    def do_POST(self):
        self.handle_api("POST")

    def handle_api(self, method):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        route = query.get("r", [""])[0]
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0) or 0))
        try:
            data = self.route(method, route, query, raw)
            self.reply(200, {"code": 0, "message": "ok", "data": data})
        except ApiError as e:
            self.reply(e.code if e.code in (401, 403, 404) else 200, {"code": e.code, "message": str(e)})

    def route(self, method, route, query, raw):
        if self.headers.get("X-Api-Key") != DATA["app_key"]:
            raise ApiError(403, "无效的 App Key")
        secret = DATA.get("sign_secret", "")
        if secret and route != "config":
            canonical = "\n".join([method, route, self.headers.get("X-Timestamp", ""), self.headers.get("X-Nonce", ""), raw.decode("utf-8")])
            expected = hmac.new(secret.encode(), canonical.encode("utf-8"), hashlib.sha256).hexdigest()
            if not hmac.compare_digest(expected, self.headers.get("X-Signature", "")):
                raise ApiError(403, "签名校验失败")
        if route == "config":
            return {"sign_secret": secret}
        if route == "version/check":
            return version_check(query)
        if route == "auth/login" and method == "POST":
            return login(json.loads(raw or b"{}"))
        authed = {"bootstrap", "nodes", "announcements", "device/heartbeat"}
        if route not in authed:
            raise ApiError(404, "接口不存在")
        auth = self.headers.get("Authorization", "")
        name = tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
        if name is None:
            raise ApiError(401, "未登录或登录已失效")
        user = find_user(name)
        if route == "bootstrap":
            return {k: user[k] for k in USER_FIELDS}
        if route == "nodes":
            return {"nodes": DATA["nodes"]}
        if route == "announcements":
            return announcements(query)
        return heartbeat(user, json.loads(raw or b"{}"))

    def reply(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 18080
    print("api stand-in on http://127.0.0.1:%d/" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
