# 本机测试端点：打印收到的请求；/token 发令牌，其余路径答 {"data":{"code":"<CODE>"}}。
# 用法: python3 endpoint.py [端口=8765] [CODE=0]
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
code = sys.argv[2] if len(sys.argv) > 2 else "0"

class Handler(BaseHTTPRequestHandler):
    def answer(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        extra = {k: v for k, v in self.headers.items() if k.lower() not in ("host", "content-length", "content-type")}
        print(self.command, self.path, extra, body, flush=True)
        reply = {"access_token": "demo-token"} if self.path.startswith("/token") else {"data": {"code": code}}
        data = json.dumps(reply).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = answer

    def log_message(self, *args):
        pass

HTTPServer(("127.0.0.1", port), Handler).serve_forever()
