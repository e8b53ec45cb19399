// Stand-in for the receiver runtime that the launcher (src/MainForm.cs) downloads and starts
// as `node.exe "server\index.js"`: not the real receiver, only what the launcher calls.
// It keeps phone backups in LANLADOR_ROOT, listens on the first free port from 8083 to 8088,
// answers GET /api/v2/info and serves the QR & passcode console at GET /admin.
// On start it writes <ApplicationData>/Lanlador/config.json, which the launcher reads.
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');
const QRCode = require('qrcode');

const root = process.env.LANLADOR_ROOT;
const online = process.env.LANLADOR_AUTO_ONLINE === '1';
const passcode = String(crypto.randomInt(1000000)).padStart(6, '0');
fs.mkdirSync(root, { recursive: true });

function lanAddress() {
  for (const addresses of Object.values(os.networkInterfaces())) {
    for (const a of addresses) {
      if (a.family === 'IPv4' && !a.internal) { return a.address; }
    }
  }
  return '127.0.0.1';
}

function saveConfig() {
  const appData = process.env.APPDATA || process.env.XDG_CONFIG_HOME || path.join(os.homedir(), '.config');
  const file = path.join(appData, 'Lanlador', 'config.json');
  let config = {};
  try { config = JSON.parse(fs.readFileSync(file, 'utf8')); } catch {}
  config.rootPath = root;
  config.setupComplete = true;
  fs.mkdirSync(path.dirname(file), { recursive: true });
  fs.writeFileSync(file, JSON.stringify(config, null, 2));
}

async function handle(req, res) {
  const port = req.socket.localPort;
  if (req.method === 'GET' && req.url === '/api/v2/info') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ rootPath: root, port, online }));
  } else if (req.method === 'GET' && req.url === '/admin') {
    const address = `http://${lanAddress()}:${port}/`;
    const qr = await QRCode.toString(address, { type: 'svg', width: 240 });
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(`<!doctype html><meta charset="utf-8"><title>Receiver console</title>
<h1>QR &amp; Passcode</h1>
<p>On your phone, on the same network, open <b>${address}</b> or scan:</p>
<div style="width:240px">${qr}</div>
<p>Passcode: <b id="passcode">${passcode}</b></p>
<p>Backup folder: <code>${root}</code></p>
<p>Online mode: ${online ? 'asked for, but' : 'not asked for;'} this stand-in has no online relay, only the offline address above.</p>`);
  } else {
    res.writeHead(404);
    res.end();
  }
}

function listen(port) {
  const server = http.createServer(handle);
  server.once('error', (err) => {
    if (err.code === 'EADDRINUSE' && port < 8088) { listen(port + 1); } else { throw err; }
  });
  server.listen(port, () => {
    saveConfig();
    console.log(`Receiver for ${root} on port ${port}, passcode ${passcode}`);
  });
}

listen(8083);
