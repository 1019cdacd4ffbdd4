// The camera page in Debian's Chromium with two fake cameras, against stubs/portal. The test
// plays MainWindow's part through a window.chrome.webview shim, in MainWindow's order.
'use strict';
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { chromium } = require('playwright-core');

const root = path.join(__dirname, '..', '..');
const output = fs.mkdtempSync(path.join(os.tmpdir(), 'praxis-streams-'));
let portal, browser, page, apiBaseUrl;
let seen = 0;

// Waits for the next message of that type the page posts after the ones already taken.
async function next(type) {
  const handle = await page.waitForFunction(([type, from]) => {
    const index = window.posted.findIndex((message, i) => i >= from && message.type === type);
    return index >= 0 && [index, window.posted[index]];
  }, [type, seen], { timeout: 15000 });
  const [index, message] = await handle.jsonValue();
  seen = index + 1;
  return message;
}

const send = message => page.evaluate(message => window.chrome.webview.receive(message), message);

const fileSize = name => fs.existsSync(path.join(output, name)) ? fs.statSync(path.join(output, name)).size : 0;

async function waitForGrowth(name) {
  const start = fileSize(name);
  for (let i = 0; i < 50 && fileSize(name) <= start; i++) await new Promise(resolve => setTimeout(resolve, 200));
  assert.ok(fileSize(name) > start, name + ' did not grow');
}

before(async () => {
  portal = spawn('node', [path.join(root, 'stubs', 'portal', 'server.js'), '--port', '0', '--sessions', 'KNOWN1', '--output', output]);
  apiBaseUrl = await new Promise(resolve => portal.stdout.once('data', data => resolve(/http\S+/.exec(String(data))[0])));
  browser = await chromium.launch({
    executablePath: '/usr/bin/chromium',
    args: ['--no-sandbox', '--use-fake-ui-for-media-stream', '--use-fake-device-for-media-stream=device-count=2',
      '--disable-background-networking', '--disable-component-update', '--disable-sync']
  });
  // The portal stub is on loopback, which a page must be granted to reach.
  page = await browser.newPage({ permissions: ['local-network-access'] });
  await page.addInitScript(() => {
    window.posted = [];
    const target = new EventTarget();
    window.chrome = window.chrome || {};
    window.chrome.webview = {
      postMessage: message => window.posted.push(JSON.parse(JSON.stringify(message))),
      addEventListener: (type, listener) => target.addEventListener(type, listener),
      receive: data => target.dispatchEvent(Object.assign(new Event('message'), { data }))
    };
  });
  // Served under the virtual host that MainWindow maps to the extracted folder.
  await page.route('https://praxis-camera.local/**', route =>
    route.fulfill({ contentType: 'text/html', body: fs.readFileSync(path.join(root, 'src', 'web', 'camera.html')) }));
  await page.goto('https://praxis-camera.local/camera.html');
});

after(async () => {
  await browser?.close();
  portal?.kill();
});

let cameras;

test('ready, then the cameras are listed', async () => {
  await next('ready');
  await send({ type: 'identity', steamId64: '76561197960265770', personaName: 'Player', apiBaseUrl });
  await send({ type: 'enumerate-cameras' });
  cameras = (await next('cameras')).devices;
  assert.strictEqual(cameras.length, 2);
  assert.ok(cameras.every(camera => camera.deviceId && camera.label));
  assert.strictEqual((await next('status')).level, 'idle');
});

test('preview plays the chosen camera in the page', async () => {
  await send({ type: 'preview', deviceId: cameras[1].deviceId, quality: '720p30' });
  await page.waitForFunction(() => document.querySelector('video').videoWidth > 0);
  const settings = await page.evaluate(() => document.querySelector('video').srcObject.getVideoTracks()[0].getSettings());
  assert.deepStrictEqual([settings.deviceId, settings.width, settings.height], [cameras[1].deviceId, 1280, 720]);
});

const start = (code, steamId64) => ({ type: 'start', code, deviceId: cameras[1].deviceId, quality: '720p30', steamId64, personaName: 'Player' });

test('start on a known session goes live and the portal receives WebM', async () => {
  await send(start('KNOWN1', '76561197960265770'));
  assert.strictEqual((await next('status')).level, 'working');
  assert.strictEqual((await next('publishing')).value, true);
  assert.strictEqual((await next('status')).level, 'live');
  await waitForGrowth('KNOWN1-76561197960265770.webm');
  // Every WebM stream opens with the EBML header.
  assert.strictEqual(fs.readFileSync(path.join(output, 'KNOWN1-76561197960265770.webm')).subarray(0, 4).toString('hex'), '1a45dfa3');
});

test('stop ends publishing', async () => {
  await send({ type: 'stop' });
  assert.strictEqual((await next('publishing')).value, false);
  assert.strictEqual((await next('status')).level, 'idle');
});

test('start on an unknown session ends in an error status', async () => {
  await send(start('UNKNOWN9', '76561197960265770'));
  // The portal accepts the connection before it refuses the session, so live may come first.
  let status;
  do status = await next('status'); while (status.level !== 'error');
  assert.match(status.message, /Unknown session UNKNOWN9/);
  assert.strictEqual(await page.evaluate(() => window.posted.filter(m => m.type === 'publishing').at(-1).value), false);
});

test('steam-identity-lost ends publishing, steam-identity-changed reopens under the new account', async () => {
  await send(start('KNOWN1', '76561197960265770'));
  assert.strictEqual((await next('publishing')).value, true);
  await send({ type: 'steam-identity-lost' });
  assert.strictEqual((await next('publishing')).value, false);
  await send({ ...start('KNOWN1', '76561197960265999'), type: 'steam-identity-changed' });
  assert.strictEqual((await next('publishing')).value, true);
  await waitForGrowth('KNOWN1-76561197960265999.webm');
});
