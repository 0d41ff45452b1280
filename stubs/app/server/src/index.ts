// Stand-in for the Skill Finder web app, which is not in this repo: it answers
// /api/health as the app does and serves web/dist/index.html for every other path.
import { createServer } from "node:http";
import { readFileSync } from "node:fs";

const root: URL = new URL("../../", import.meta.url);
const version: string = JSON.parse(readFileSync(new URL("package.json", root), "utf8")).version;
const port: number = Number(process.env.PORT || 4317);

createServer((req, res) => {
  if ((req.url || "").split("?")[0] === "/api/health") {
    res.writeHead(200, { "content-type": "application/json" });
    res.end(JSON.stringify({ ok: true, app: "skill-finder", appVersion: version }));
  } else {
    res.writeHead(200, { "content-type": "text/html; charset=utf-8" });
    res.end(readFileSync(new URL("web/dist/index.html", root)));
  }
}).listen(port, "127.0.0.1", () => console.log("Skill Finder " + version + ": http://127.0.0.1:" + port));
