// Stand-in for the camera portal, which this project can't have: it serves the Windows update
// feed and accepts camera streams, enough for the app and its tests to run against this machine.
// Usage: node stubs/portal/server.js --port 8080 --updates DIR [--sessions ABC123,XYZ789 --output DIR]
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');
const { parseArgs } = require('util');
const { WebSocketServer } = require('ws');

const { values: options } = parseArgs({
  options: {
    port: { type: 'string', default: '0' },
    updates: { type: 'string', default: '.' },
    sessions: { type: 'string', default: '' },
    output: { type: 'string', default: '.' }
  }
});
const sessions = new Set(options.sessions.split(',').filter(Boolean).map(code => code.toUpperCase()));
const updateFile = /^PraxisCamera-(\d+(?:\.\d+)*)\.exe$/;

function compareVersions(a, b) {
  const left = a.split('.').map(Number);
  const right = b.split('.').map(Number);
  for (let i = 0; i < Math.max(left.length, right.length); i++) {
    const difference = (left[i] || 0) - (right[i] || 0);
    if (difference !== 0) return difference;
  }
  return 0;
}

// The update files in the folder, newest first.
function releases() {
  return fs.readdirSync(options.updates)
    .map(name => ({ name, match: updateFile.exec(name) }))
    .filter(release => release.match)
    .map(release => ({ name: release.name, version: release.match[1] }))
    .sort((a, b) => compareVersions(b.version, a.version));
}

const server = http.createServer((request, response) => {
  const url = new URL(request.url, 'http://' + request.headers.host);
  if (url.pathname === '/api/camera/windows/latest') {
    const latest = releases()[0];
    if (!latest) return send(response, 404, 'application/json', JSON.stringify({ error: 'No release' }));
    const sha256 = crypto.createHash('sha256').update(fs.readFileSync(path.join(options.updates, latest.name))).digest('hex');
    return send(response, 200, 'application/json', JSON.stringify({ version: latest.version, url: '/updates/' + latest.name, sha256 }));
  }
  const file = /^\/updates\/([^/]+)$/.exec(url.pathname);
  if (file && updateFile.test(file[1]) && fs.existsSync(path.join(options.updates, file[1])))
    return send(response, 200, 'application/octet-stream', fs.readFileSync(path.join(options.updates, file[1])));
  if (url.pathname === '/downloads') {
    const links = releases().map(release => `<li><a href="/updates/${release.name}">Praxis Camera ${release.version}</a></li>`).join('');
    return send(response, 200, 'text/html', `<!doctype html><title>Downloads</title><h1>Praxis Camera for Windows</h1><ul>${links}</ul>`);
  }
  send(response, 404, 'text/plain', 'Not found');
});

function send(response, statusCode, type, body) {
  response.writeHead(statusCode, { 'Content-Type': type });
  response.end(body);
}

// Each stream is appended to <CODE>-<steamId64>.webm in the output folder.
const streams = new WebSocketServer({ server });
streams.on('connection', (socket, request) => {
  const url = new URL(request.url, 'http://' + request.headers.host);
  const match = /^\/api\/camera\/sessions\/([^/]+)\/stream$/.exec(url.pathname);
  const code = match ? decodeURIComponent(match[1]).toUpperCase() : '';
  if (!sessions.has(code)) return socket.close(4404, 'Unknown session ' + code);
  const steamId64 = (url.searchParams.get('steamId64') || '').replace(/\D/g, '');
  const target = path.join(options.output, `${code}-${steamId64}.webm`);
  console.log(`stream ${code} from ${steamId64} (${url.searchParams.get('personaName')})`);
  socket.on('message', (data, isBinary) => {
    if (isBinary) fs.appendFileSync(target, data);
  });
});

server.listen(Number(options.port), '127.0.0.1', () => {
  console.log('listening on http://127.0.0.1:' + server.address().port);
});
