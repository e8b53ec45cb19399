// Drives the built launcher (bin/ElriVex.exe) under Mono as a user does, with the README's start
// environment: xdotool clicks its controls at the form's fixed places, wmctrl closes its window.
// Each test has its own HOME and XDG_CONFIG_HOME; the saved backup folder's name has a space.
const { describe, test, before, after, afterEach } = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const http = require('node:http');
const os = require('node:os');
const path = require('node:path');

const repo = path.resolve(__dirname, '..');
const runtime = path.join(repo, 'stubs', 'Lanlador', 'runtime');
const mainWindow = 'HDD Receiver';
const messageBox = '^lanlador\\.in$';
const controls = { browse: [477, 170], folderBox: [305, 171], start: [272, 223], openFolder: [409, 331] };
const running = [];

const sleep = (ms) => new Promise((resolve) => setTimeout(resolve, ms));

async function waitFor(check, what, ms = 20000) {
  for (const end = Date.now() + ms; Date.now() < end; await sleep(200)) {
    const value = await check();
    if (value) { return value; }
  }
  assert.fail(`timed out waiting for ${what}`);
}

function xdotool(...args) { return execFileSync('xdotool', args.map(String)).toString(); }
function windows(name) { try { return xdotool('search', '--onlyvisible', '--name', name).split('\n').filter(Boolean); } catch { return []; } }
function click([x, y]) { xdotool('mousemove', '--window', windows(mainWindow)[0], x, y, 'click', 1); }

async function info(port = 8083) {
  try {
    const res = await fetch(`http://127.0.0.1:${port}/api/v2/info`);
    return res.ok ? await res.json() : null;
  } catch { return null; }
}

function sandbox(config) {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'elrivex-'));
  const backup = path.join(dir, 'backup one');
  for (const d of ['home', 'config/Lanlador', backup]) { fs.mkdirSync(path.resolve(dir, d), { recursive: true }); }
  const configFile = path.join(dir, 'config', 'Lanlador', 'config.json');
  if (config) { fs.writeFileSync(configFile, JSON.stringify({ rootPath: backup, ...config }, null, 2)); }
  const env = {
    ...process.env, HOME: path.join(dir, 'home'), XDG_CONFIG_HOME: path.join(dir, 'config'),
    XDG_DATA_HOME: path.join(repo, 'stubs'), PATH: `${path.join(repo, 'stubs', 'bin')}:${process.env.PATH}`,
  };
  const ruleNames = () => fs.readFileSync(path.join(dir, 'home', '.netsh-firewall-rules'), 'utf8').trim().split('\n').map((r) => r.split(' ')[0]);
  return { dir, backup, configFile, env, ruleNames };
}

function track(proc) {
  proc.output = '';
  if (proc.stdout) { proc.stdout.on('data', (chunk) => { proc.output += chunk; }); }
  running.push(proc);
  return proc;
}

async function launch(box) {
  const proc = track(spawn('mono', [path.join(repo, 'bin', 'ElriVex.exe')], { env: box.env, detached: true, stdio: ['ignore', 'pipe', 'inherit'] }));
  await waitFor(() => windows(mainWindow)[0], 'the launcher window');
  return proc;
}

async function closeLauncher(proc) {
  execFileSync('wmctrl', ['-c', mainWindow]);
  await waitFor(() => proc.exitCode !== null, 'the launcher to exit');
}

// Reads the message box's text (Ctrl+C copies it, as on Windows), then presses OK.
async function dismissMessage(pattern) {
  const box = await waitFor(() => windows(messageBox)[0], 'a message box');
  await waitFor(() => {
    xdotool('windowactivate', '--sync', box, 'key', 'ctrl+c');
    try { return pattern.test(execFileSync('xclip', ['-o', '-selection', 'clipboard']).toString()); } catch { return false; }
  }, `a message box saying ${pattern}`);
  xdotool('windowactivate', '--sync', box, 'key', 'Return');
  await waitFor(() => !windows(messageBox)[0], 'the message box to close');
}

function typeFolder(text) {
  xdotool('windowactivate', '--sync', windows(mainWindow)[0]);
  click(controls.folderBox);
  xdotool('key', 'ctrl+a', 'BackSpace');
  if (text) { xdotool('type', '--delay', 5, text); }
}

async function stopAll() {
  for (const proc of running.splice(0)) { try { process.kill(-proc.pid, 'SIGKILL'); } catch {} }
  await waitFor(async () => !(await info()), 'port 8083 to be free');
}

let openbox;
before(() => { openbox = spawn('openbox', [], { stdio: 'ignore' }); });
after(() => openbox.kill());

describe('a saved folder, started, closed and launched again', () => {
  const box = sandbox({});
  let launcher;
  after(stopAll);

  test('Start serves the saved folder with the QR & passcode console, saves the setup and adds the firewall rules', async () => {
    launcher = await launch(box);
    click(controls.start);
    assert.equal((await waitFor(info, 'the receiver')).rootPath, box.backup);
    const admin = await (await fetch('http://127.0.0.1:8083/admin')).text();
    assert.match(admin, /Passcode: <b id="passcode">\d{6}<\/b>/);
    assert.match(admin, /<svg/);
    assert.match(fs.readFileSync(box.configFile, 'utf8'), /"setupComplete": true/);
    assert.deepEqual(box.ruleNames(), ['name=Lanlador', 'name=Lanlador.mDNS']);
  });

  test('closing the window stops the receiver that the launcher started', async () => {
    // Lets the launcher's own wait for its receiver end first: under Mono, a request that the
    // receiver's stop cuts off never returns, and the launcher would not exit.
    await sleep(1000);
    await closeLauncher(launcher);
    await waitFor(async () => !(await info()), 'the receiver to stop');
  });

  test('the next launch starts the completed setup by itself and adds no firewall rule twice', async () => {
    await launch(box);
    assert.equal((await waitFor(info, 'the receiver')).rootPath, box.backup);
    assert.deepEqual(box.ruleNames(), ['name=Lanlador', 'name=Lanlador.mDNS']);
  });
});

describe('one launch each', () => {
  afterEach(stopAll);

  test('Start refuses an empty folder box and a folder that cannot be created, and starts no receiver', async () => {
    const box = sandbox();
    fs.writeFileSync(path.join(box.dir, 'plain-file'), '');
    const launcher = await launch(box);
    typeFolder('');
    click(controls.start);
    await dismissMessage(/Please select a backup drive or folder first\./);
    typeFolder(path.join(box.dir, 'plain-file', 'backup'));
    click(controls.start);
    await dismissMessage(/Cannot write to folder: /);
    await closeLauncher(launcher);
    assert.equal(await info(), null);
  });

  test('a receiver that never answers is not shown as running, and Start tries it again', async () => {
    const box = sandbox({});
    let probes = 0;
    let lastProbe = 0;
    const holders = [8083, 8084, 8085, 8086, 8087, 8088].map((port) => http.createServer((req, res) => {
      if (port === 8083) { probes++; lastProbe = Date.now(); }
      res.writeHead(404);
      res.end();
    }).listen(port));
    await launch(box);
    click(controls.start);
    await waitFor(() => probes > 2 && Date.now() - lastProbe > 1500, 'the launcher to stop waiting for its receiver');
    await Promise.all(holders.map((server) => new Promise((resolve) => { server.closeAllConnections(); server.close(resolve); })));
    const started = await waitFor(async () => { click(controls.start); await sleep(1000); return info(); }, 'the receiver');
    assert.equal(started.rootPath, box.backup);
  });

  test('a receiver already answering is used: no second one starts, and it outlives the launcher', async () => {
    const box = sandbox();
    const env = { ...box.env, LANLADOR_ROOT: box.backup };
    track(spawn(path.join(runtime, 'node.exe'), ['server\\index.js'], { cwd: runtime, env, detached: true, stdio: 'ignore' }));
    await waitFor(info, 'the test\'s receiver');
    const launcher = await launch(box);
    for (const end = Date.now() + 3000; Date.now() < end; await sleep(200)) { assert.equal(await info(8084), null); }
    await closeLauncher(launcher);
    assert.equal((await info()).rootPath, box.backup);
  });

  test('Open Backup Folder opens the folder in the file manager', async () => {
    const box = sandbox({});
    const launcher = await launch(box);
    click(controls.openFolder);
    await waitFor(() => launcher.output.includes(`explorer.exe: ${box.backup}\n`), 'the file manager');
  });

  test('Browse… cancelled leaves the folder that Start uses', async () => {
    const box = sandbox({});
    await launch(box);
    click(controls.browse);
    const dialog = await waitFor(() => windows('Browse For Folder')[0], 'the Browse For Folder dialog');
    xdotool('windowactivate', '--sync', dialog, 'key', 'Escape');
    await waitFor(() => !windows('Browse For Folder')[0], 'the dialog to close');
    click(controls.start);
    assert.equal((await waitFor(info, 'the receiver')).rootPath, box.backup);
  });

  test('with no saved folder, Start uses Lanlador-Backup on the preselected drive', async () => {
    await launch(sandbox());
    click(controls.start);
    const { rootPath } = await waitFor(info, 'the receiver');
    assert.equal(path.basename(rootPath), 'Lanlador-Backup');
    fs.rmdirSync(rootPath);
  });
});
