/*
 * STAND-IN for the Electron host, which can't be had here. It is not Electron: a Node program that
 * runs the socket.io bridge that ElectronNET.API talks to, starts the program in Electron mode and
 * answers its calls in the terminal. Windows are only printed, message boxes answer their first
 * button, and the open-folder dialog reads a folder path from standard input (an empty line or the
 * end of input cancels). Ctrl+C or SIGTERM closes the window, waits for the program's cache
 * clearing and then stops the program. The auto-updater reads the update feed file and compares
 * its version with this host's (package.json).
 * Settings: host.json beside this file; ELECTRON_HOST_<KEY> in the environment overrides a key.
 */
'use strict';
const fs = require('fs');
const path = require('path');
const http = require('http');
const readline = require('readline');
const { spawn } = require('child_process');

const settings = JSON.parse(fs.readFileSync(path.join(__dirname, 'host.json'), 'utf8'));
for (const key of Object.keys(settings)) {
  const value = process.env['ELECTRON_HOST_' + key.toUpperCase()];
  if (value) settings[key] = value;
}
const appVersion = require('./package.json').version;
const log = (text) => console.log('[host] ' + text);

// Standard input answers the open-folder dialogs, one line a dialog.
const pendingLines = [];
const waitingDialogs = [];
let inputEnded = false;
readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const waiting = waitingDialogs.shift();
  if (waiting) waiting(line); else pendingLines.push(line);
}).on('close', () => {
  inputEnded = true;
  while (waitingDialogs.length) waitingDialogs.shift()(null);
});
function readAnswer(answer) {
  if (pendingLines.length) answer(pendingLines.shift());
  else if (inputEnded) answer(null);
  else waitingDialogs.push(answer);
}

function newerThan(a, b) {
  const pa = String(a).split('.').map(Number);
  const pb = String(b).split('.').map(Number);
  for (let i = 0; i < Math.max(pa.length, pb.length); i++) {
    if ((pa[i] || 0) !== (pb[i] || 0)) return (pa[i] || 0) > (pb[i] || 0);
  }
  return false;
}

const server = http.createServer();
const io = require('socket.io')(server, { pingTimeout: 60000 });
let program = null;
let bridge = null;
let stopping = false;
const windows = [];
const closeHandlers = new Set();
let cacheCleared = null;

function stopProgram(code) {
  if (program && program.exitCode === null) program.kill('SIGTERM');
  setTimeout(() => process.exit(code), program ? 30000 : 0).unref();
}

io.on('connection', (socket) => {
  bridge = socket;
  log('program connected to the bridge');
  let nextWindowId = windows.length + 1;
  const updater = { available: null, downloaded: null };

  socket.on('createBrowserWindow', (options, loadUrl) => {
    const id = nextWindowId++;
    windows.push(id);
    log(`window ${id} "${options && options.title}" opened on ${loadUrl}`);
    socket.emit('BrowserWindowCreated', id);
  });
  socket.on('register-browserWindow-close', (id) => closeHandlers.add(id));

  socket.on('showMessageBox', (...args) => {
    const guid = args[args.length - 1];
    const options = args.length > 2 ? args[1] : args[0];
    log(`message box "${options.title || ''}": ${options.message}`);
    socket.emit('showMessageBoxComplete' + guid, [0, false]);
  });
  socket.on('showErrorBox', (title, content) => log(`error box "${title}": ${content}`));
  socket.on('showOpenDialog', (window, options, guid) => {
    log(`open dialog "${options.title || ''}": ${options.message || ''} (type a folder path, an empty line cancels)`);
    readAnswer((line) => {
      const chosen = line && line.trim() ? [line.trim()] : [];
      log(chosen.length ? `chosen: ${chosen[0]}` : 'dialog cancelled');
      socket.emit('showOpenDialogComplete' + guid, chosen);
    });
  });

  for (const what of ['clearCache', 'clearStorageData', 'clearAuthCache']) {
    socket.on('webContents-session-' + what, (id, guid) => {
      log(`window ${id}: session ${what} done`);
      socket.emit(`webContents-session-${what}-completed${guid}`);
      if (what === 'clearCache' && cacheCleared) cacheCleared();
    });
  }

  socket.on('register-autoUpdater-update-available-event', (hash) => { updater.available = hash; });
  socket.on('register-autoUpdater-update-downloaded-event', (hash) => { updater.downloaded = hash; });
  socket.on('autoUpdaterCheckForUpdates', (guid) => {
    let feed;
    try {
      feed = JSON.parse(fs.readFileSync(path.resolve(__dirname, settings.updateFeed), 'utf8'));
    } catch (e) {
      socket.emit('autoUpdaterCheckForUpdatesError' + guid, String(e.message));
      return;
    }
    if (!newerThan(feed.version, appVersion)) {
      log(`no update: ${appVersion} is current`);
      socket.emit('autoUpdaterCheckForUpdatesComplete' + guid, { updateInfo: { version: appVersion } });
      return;
    }
    log(`update ${feed.version} found (running ${appVersion})`);
    socket.emit('autoUpdaterCheckForUpdatesComplete' + guid, { updateInfo: feed });
    if (updater.available !== null) socket.emit('autoUpdater-update-available' + updater.available, feed);
    setTimeout(() => {
      log(`update ${feed.version} downloaded`);
      if (updater.downloaded !== null) socket.emit('autoUpdater-update-downloaded' + updater.downloaded, feed);
    }, 1000);
  });
  socket.on('autoUpdaterQuitAndInstall', (isSilent, isForceRunAfter) => {
    log(`quitAndInstall (isSilent ${isSilent}, isForceRunAfter ${isForceRunAfter}): stopping the program`);
    stopProgram(0);
  });
});

function shutdown() {
  if (stopping) return;
  stopping = true;
  log('closing the window');
  const done = () => stopProgram(0);
  if (!bridge || !windows.length) return done();
  cacheCleared = done;
  setTimeout(done, 5000).unref();
  for (const id of windows) if (closeHandlers.has(id)) bridge.emit('browserWindow-close' + id);
}
process.on('SIGINT', shutdown);
process.on('SIGTERM', shutdown);

server.listen(Number(settings.socketPort), '127.0.0.1', () => {
  log(`bridge listening on localhost:${settings.socketPort}`);
  const dll = path.resolve(__dirname, settings.programDll);
  program = spawn('dotnet', [dll, `/electronPort=${settings.socketPort}`, `/electronWebPort=${settings.webPort}`], {
    cwd: path.resolve(__dirname, settings.workingDir),
    stdio: ['ignore', 'inherit', 'inherit'],
    detached: true
  });
  program.on('exit', (code) => {
    log(`program ended (${code})`);
    process.exit(code || 0);
  });
});
