// The Parking Business page: boot (pairing key, first-run setup, phone claim, licence, sign-in),
// then one section per job, shown by the signed-in user's permissions. Plain DOM, no framework.
// The Content-Security-Policy allows no inline script or style, so every handler is attached here.
'use strict';
const LICENSE = 'braranix-hourly-license';
const $ = selector => document.querySelector(selector);
const sleep = ms => new Promise(done => setTimeout(done, ms));
const day = (d = new Date()) => new Date(d - d.getTimezoneOffset() * 60000).toISOString().slice(0, 10);
const hash = new URLSearchParams(location.hash.slice(1));
let invite = hash.get('mobile') || '', key = '', info = {}, user = null, config = {}, current = null;
const sections = [];
// The key, invite and restore token stay out of the address bar once read.
if (location.hash) history.replaceState(null, '', location.pathname);

// ---- Small shared helpers: elements, messages, requests, forms and tables ----

function el(tag, props, ...kids) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(props || {}))
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v); else if (k in e) e[k] = v; else e.setAttribute(k, v);
  e.append(...kids.flat(3).filter(k => k != null && k !== false && k !== '').map(k => k instanceof Node ? k : String(k)));
  return e;
}
const cell = v => v instanceof Node ? v : Array.isArray(v) ? (v.every(x => typeof x === 'string') ? v.join(', ') : v)
  : v === true ? 'Yes' : v === false ? 'No' : v == null ? '' : typeof v === 'object' ? JSON.stringify(v) : String(v);
// Any reply shown as "name: value" pairs, for replies whose fields are plain status values.
const describe = (r, skip = []) => Object.entries(r || {}).filter(([k, v]) => !skip.includes(k) && v !== '' && v != null && typeof v !== 'object').map(([k, v]) => k + ': ' + cell(v)).join(' · ');
const can = p => !!user && (user.role === 'admin' || (user.permissions || []).includes(p));
const admin = () => !!user && user.role === 'admin';
const camName = id => ((config.cameras || []).find(c => c.id === id) || { name: id }).name;
const bytes = b64 => Uint8Array.from(atob(b64), c => c.charCodeAt(0));
const withTimes = v => Object.assign({}, v, { start: v.start + ' 00:00:00', end: v.end + ' 23:59:59' });

function note(text, bad) { const n = $('#note'); n.textContent = text || ''; n.hidden = !text; n.className = bad ? 'bad' : ''; }

function btn(label, action) {
  return el('button', { type: 'button', onclick: async e => {
    const b = e.currentTarget; b.disabled = true;
    try { await action(); } catch (err) { note(err.message, true); } finally { b.disabled = false; }
  } }, label);
}

// Every POST carries the pairing key, the licence when there is one, and a JSON object.
async function api(path, body, opts = {}) {
  const headers = { 'Content-Type': 'application/json', 'X-Host-Key': key }, license = localStorage.getItem(LICENSE);
  if (license) headers['X-License'] = license;
  const r = await fetch(path, { method: 'POST', headers, body: JSON.stringify(body || {}) });
  if (r.ok && opts.blob) return r.blob();
  const text = await r.text();
  let data; try { data = JSON.parse(text); } catch (e) { data = { error: text }; }
  if (r.ok) return data;
  const error = Object.assign(new Error(data.error || 'Request failed (' + r.status + ').'), { data, status: r.status });
  if (opts.quiet) throw error;
  if (data.licenseRequired) showLicense(error.message);
  else if (data.loginRequired) showLogin(error.message);
  else if (/^Close and reopen the app/.test(error.message)) showRestart(error.message);
  else if (r.status === 423 || r.status === 503) note(error.message, true);
  throw error;
}

// Field: [name, label, type, options]. Types: text (default), password, email, number, date,
// month, hidden, area, select, camera (the configured cameras; options 'all' adds "All cameras"),
// check (sent as the string "true"/"false"), checks (an array of the ticked values) and
// file:text|dataurl|base64 (the chosen file's content).
function input([name, label, type = 'text', options]) {
  const props = { name, 'data-kind': type }, choices = () => (options || []).map(o => [].concat(o)).map(([v, t = v]) => [v, t]);
  if (type === 'checks') return el('fieldset', {}, el('legend', {}, label), choices().map(([v, t]) => el('label', { className: 'check' }, el('input', Object.assign({ type: 'checkbox', value: v }, props)), t)));
  if (type === 'camera' && options === 'all') props['data-all'] = '1';
  const i = type === 'select' ? el('select', props, choices().map(([v, t]) => el('option', { value: v }, t)))
    : type === 'camera' ? cameraOptions(el('select', props)) : type === 'area' ? el('textarea', props)
    : el('input', Object.assign(props, { type: type === 'check' ? 'checkbox' : type.startsWith('file') ? 'file' : type }));
  return type === 'hidden' ? i : el('label', { className: type === 'check' ? 'check' : '' }, label, ' ', i);
}
function cameraOptions(s) {
  const value = s.value;
  s.replaceChildren(...(s.dataset.all ? [el('option', { value: '' }, 'All cameras')] : []), ...(config.cameras || []).map(c => el('option', { value: c.id }, c.name)));
  if (value) s.value = value;
  return s;
}
function read(file, how) {
  return new Promise((done, fail) => {
    const r = new FileReader();
    r.onload = () => done(how === 'text' ? r.result : how === 'base64' ? r.result.split(',')[1] : r.result);
    r.onerror = () => fail(r.error);
    if (how === 'text') r.readAsText(file); else r.readAsDataURL(file);
  });
}
async function values(f) {
  const v = {};
  for (const i of f.querySelectorAll('[name]')) {
    const kind = i.dataset.kind || '';
    if (kind === 'checks') { v[i.name] = v[i.name] || []; if (i.checked) v[i.name].push(i.value); }
    else if (kind === 'check') v[i.name] = String(i.checked);
    else if (kind.startsWith('file')) v[i.name] = i.files[0] ? await read(i.files[0], kind.slice(5)) : '';
    else v[i.name] = i.value;
  }
  return v;
}
function fill(f, v) {
  for (const i of f.querySelectorAll('[name]')) {
    const kind = i.dataset.kind || '', x = v[i.name];
    if (kind === 'checks') i.checked = (x || []).includes(i.value);
    else if (kind === 'check') i.checked = x === true || x === 'true';
    else if (kind.startsWith('file')) i.value = '';
    else if (x != null || i.tagName !== 'SELECT') i.value = x == null ? '' : x;
  }
}
// A form whose submit sends its values to `submit`; a string result is shown as its message.
function form(title, fields, label, submit, ...extra) {
  const out = el('p', { className: 'out' });
  const f = el('form', { className: 'form' }, title && el('h3', {}, title), fields.map(input), el('button', {}, label), extra, out);
  f.addEventListener('submit', async e => {
    e.preventDefault(); out.className = 'out'; out.textContent = 'Working…';
    try { const r = await submit(await values(f)); out.textContent = typeof r === 'string' ? r : 'Done.'; }
    catch (err) { out.className = 'out bad'; out.textContent = err.message; }
  });
  f.fill = v => fill(f, v);
  return f;
}
// A table of reply.records; with a page size, Previous/Next ask `load` for other offsets.
function table(columns, load, size) {
  const body = el('tbody'), count = el('span'), out = el('span', { className: 'bad' });
  let offset = 0;
  const go = at => t.load(at).catch(e => { out.textContent = ' ' + e.message; });
  const prev = el('button', { type: 'button', disabled: true, onclick: () => go(Math.max(0, offset - size)) }, 'Previous');
  const next = el('button', { type: 'button', disabled: true, onclick: () => go(offset + size) }, 'Next');
  const t = el('div', { className: 'table' }, el('table', {}, el('thead', {}, el('tr', {}, columns.map(c => el('th', {}, c[0])))), body),
    el('p', { className: 'pager', hidden: !size }, prev, count, next, out));
  t.load = async (at = 0) => {
    const r = await load(at), rows = r.records || [];
    offset = r.offset || 0; out.textContent = ''; t.offset = offset;
    body.replaceChildren(...rows.map((row, i) => el('tr', {}, columns.map(c => { const v = typeof c[1] === 'function' ? c[1](row, offset + i) : row[c[1]]; return el('td', {}, typeof c[1] === 'function' && v === false ? '' : cell(v)); }))));
    if (!rows.length) body.append(el('tr', {}, el('td', { colSpan: columns.length }, 'No records.')));
    count.textContent = rows.length ? ' ' + (offset + 1) + '–' + (offset + rows.length) + (r.total == null ? '' : ' of ' + r.total) + ' ' : ' ';
    prev.disabled = offset <= 0; next.disabled = !(r.hasMore || (r.total != null && offset + rows.length < r.total));
    return r;
  };
  return t;
}
function download(name, data, type) {
  const a = el('a', { href: URL.createObjectURL(new Blob([data], { type: type || 'application/octet-stream' })), download: name });
  document.body.append(a); a.click(); a.remove();
  setTimeout(() => URL.revokeObjectURL(a.href), 60000);
}
function view(src, text) {
  $('#photo').src = src || ''; $('#photo').hidden = !src;
  $('#photo-note').textContent = text || (src ? '' : 'No image.');
  $('#viewer').showModal();
}
async function eventPhoto(id) { const r = await api('/api/parking/photo', { id }); view(r.image, r.note); }
async function pay(visitId, exitEventId, amount, after) {
  if (!confirm('Record a payment of ' + amount + ' IQD?')) return;
  const r = await api('/api/parking/pay', { visitId, exitEventId, amount: String(amount) });
  note((r.alreadyPaid ? 'Already paid: ' : 'Payment recorded: ') + r.payment.amount + ' IQD.');
  if (after) await after();
}
const eventColumns = after => [['Time', 'time'], ['Plate', 'plate'], ['Camera', 'camera'], ['Direction', 'direction'], ['Status', 'status'],
  ['Amount', 'amount'], ['Due', 'amountDue'], ['', r => [btn('Photo', () => eventPhoto(r.id)), r.canPay && btn('Pay', () => pay(r.sessionId, r.id, r.amountDue, after))]]];
const dateFields = [['start', 'From', 'date'], ['end', 'To', 'date'], ['plate', 'Plate']];

// ---- Boot: setup, phone claim, licence, sign-in, restart ----

function gate(title, ...kids) {
  current = null; user = null;
  $('#nav').replaceChildren(); $('#main').replaceChildren(); $('#logout').hidden = true; $('#who').textContent = '';
  $('#gate').replaceChildren(el('h2', {}, title), ...kids.filter(Boolean));
}
const bad = text => text && el('p', { className: 'bad' }, text);

async function start() {
  note('');
  try { info = await (await fetch('/api/info')).json(); }
  catch (e) { return gate('Parking Business', bad('Parking Business is not answering. Reopen the program.')); }
  // After a start fresh the stored key and licence belong to the old profile.
  const generation = String(info.profileGeneration);
  if (localStorage.getItem('pb-generation') !== generation) {
    if (localStorage.getItem('pb-generation') !== null) { localStorage.removeItem('pb-key'); sessionStorage.removeItem('pb-key'); if (!hash.has('desktopRestore')) localStorage.removeItem(LICENSE); }
    localStorage.setItem('pb-generation', generation);
  }
  // Phones keep the key, since their sign-in lasts a year; the desktop keeps it for the window.
  if (hash.get('key')) (invite || localStorage.getItem('pb-key') ? localStorage : sessionStorage).setItem('pb-key', hash.get('key'));
  key = hash.get('key') || sessionStorage.getItem('pb-key') || localStorage.getItem('pb-key') || '';
  $('#close').hidden = !info.setupLocal;
  if (!key) return gate('Open Parking Business', bad('Open the complete link from the Windows host window.'));
  if (info.needsSetup) return showSetup();
  if (invite) {
    try { localStorage.setItem(LICENSE, (await api('/api/mobile/claim', { invite }, { quiet: true })).code); }
    catch (e) { return gate('Connect this phone', bad(e.message)); }
    finally { invite = ''; }
  }
  try { const s = await api('/api/user/status', {}, { quiet: true }); if (s.user) return enter(s); showLogin(); }
  catch (e) { if (e.data && e.data.licenseRequired) showLicense(e.message); else showLogin(e.message); }
}

function showSetup() {
  if (!info.setupLocal) return gate('First-run setup', bad('Create the first Admin on the Windows host using 127.0.0.1.'));
  gate('Create the Admin account', el('p', {}, 'The Admin username is admin.'),
    form('', [['password', 'Password', 'password'], ['confirmation', 'Confirm password', 'password'], ['email', 'Recovery email', 'email'], ['recoveryDeferred', 'Add the recovery email later', 'check']],
      'Create Admin', async v => enter(await api('/api/setup', v))));
}

async function activate(code) {
  for (let i = 0; ; i++)
    try { const r = await api('/api/license', { code }, { quiet: true }); localStorage.setItem(LICENSE, code); return r.payload; }
    catch (e) { if (!e.data || !e.data.retryableLicenseActivation || i >= 2) throw e; await sleep(2000); }
}
function showLicense(message) {
  gate('Activate your licence', bad(message),
    form('', [['code', 'Licence code']], 'Activate', async v => { await activate(v.code.trim()); start(); }));
  $('#logout').hidden = false;
}

function showLogin(message) {
  const forgotten = el('details', {}, el('summary', {}, 'Forgot the Admin password?'), recovery('reset'));
  api('/api/recovery/status', {}, { quiet: true }).then(s => { forgotten.hidden = !s.available; }).catch(() => {});
  gate('Sign in', bad(message),
    form('', [['username', 'Username'], ['password', 'Password', 'password']].concat(info.setupLocal ? [['remember', 'Remember me on this computer', 'check']] : []),
      'Sign in', async v => enter(await api('/api/user/login', v))),
    forgotten, info.setupLocal && el('details', {}, el('summary', {}, 'Start fresh: a new Admin account on this computer'), startFresh()));
}
// A code is mailed (purpose "reset" or "enroll"), then sent back with the new password or email.
function recovery(purpose) {
  let challengeId = '';
  const send = form('', [['email', 'Recovery email', 'email']], 'Send code', async v => { const r = await api('/api/recovery/send', { email: v.email, purpose }); challengeId = r.challengeId; return r.message; });
  const finish = purpose === 'reset'
    ? form('', [['email', 'Recovery email', 'email'], ['code', 'Code'], ['password', 'New password', 'password'], ['confirmation', 'Confirm password', 'password']], 'Reset password',
      async v => (await api('/api/recovery/reset', Object.assign(v, { challengeId }))).message)
    : form('', [['email', 'Recovery email', 'email'], ['code', 'Code']], 'Verify email', async v => 'Verified: ' + (await api('/api/recovery/enroll', Object.assign(v, { challengeId }))).email);
  return [send, finish];
}
function startFresh() {
  let challengeId = '';
  return [form('', [['email', 'Recovery email of the current Admin', 'email']], 'Send code', async v => { const r = await api('/api/start-fresh/send', v); challengeId = r.challengeId; return r.message || 'Code sent. Check your email.'; }),
    form('', [['email', 'Email', 'email'], ['code', 'Code'], ['password', 'New Admin password', 'password'], ['confirmation', 'Confirm password', 'password']], 'Create the new account',
      async v => { const r = await api('/api/start-fresh', Object.assign(v, { challengeId })); showRestart(r.message || 'Close and reopen the app to finish creating your new account.'); })];
}
function showRestart(message) { gate('Restart Parking Business', bad(message), info.setupLocal && btn('Close program', closeProgram)); }
async function closeProgram() {
  await api('/api/host-shutdown', { processId: info.processId });
  gate('Parking Business is closing', el('p', {}, 'You can close this window.'));
}

async function enter(account) {
  user = account.user;
  try { config = await api('/api/config'); }
  catch (e) { if (!e.data || (!e.data.licenseRequired && !e.data.loginRequired)) gate('Parking Business', bad(e.message)); return; }
  $('#gate').replaceChildren(); $('#who').textContent = user.username; $('#logout').hidden = false;
  const visible = sections.filter(s => s.visible());
  visible.forEach(s => { s.node = null; });
  $('#nav').replaceChildren(...visible.map(s => { s.button = el('button', { type: 'button', onclick: () => open(s) }, s.title); return s.button; }));
  $('#main').replaceChildren();
  open(visible[0]);
  if (account.recoveryPending || config.recoveryPending) note('The Admin recovery email is not verified yet: verify it under Account.');
  if (can('register')) api('/api/sync/status', {}, { quiet: true }).then(s => { if (s.required) note('Sync Data is required: open Registration lists and choose Sync Data.'); }).catch(() => {});
}
function open(s) {
  current = s; note('');
  for (const b of $('#nav').children) b.classList.toggle('on', b === s.button);
  if (!s.node) { s.node = el('section', {}, el('h2', {}, s.title)); $('#main').append(s.node); s.refresh = s.build(s.node); }
  for (const n of $('#main').children) n.hidden = n !== s.node;
  s.node.querySelectorAll('[data-kind=camera]').forEach(cameraOptions);
  if (s.refresh) s.refresh().catch(e => note(e.message, true));
}
// build(node) fills the section once and may return an async refresh, run on each opening (and
// every 10 s for a polled section while it is shown).
function section(title, visible, build, poll) { sections.push({ title, visible, build, poll }); }
setInterval(() => { if (current && current.poll && current.refresh && document.visibilityState === 'visible') current.refresh().catch(() => {}); }, 10000);

// ---- Sections, one per job ----

section('Dashboard', () => true, sec => {
  let status = {}, kind = 'inside';
  const stats = el('div', { className: 'stats' });
  const latest = table(eventColumns(() => refresh()), async () => ({ records: (status.latest || []).concat(status.latestEntry || []) }));
  const plates = table([['Plate', 'plate'], ['Entry', 'entryTime'], ['Exit', 'exitTime']], at => api('/api/parking/plates', { kind, offset: at }), 20);
  const monitor = el('p', { className: 'bad' });
  const alerts = table([['Time', 'time'], ['Plate', 'plate'], ['Camera', 'camera'], ['Direction', 'direction'], ['Reason', 'reason'],
    ['', r => btn('Photo', async () => view((await api('/api/parking/blocked/photo', { id: r.id })).image, r.photoNote))]],
    async () => { const r = await api('/api/parking/blocked/alerts'); monitor.textContent = [r.error].concat(r.monitorErrors || []).filter(Boolean).join(' '); return r; });
  const simulate = async direction => { const r = await api('/api/parking/demo', { direction }); note('Demo ' + direction + ': ' + r.record.plate + ' (' + r.record.status + ').'); await refresh(); };
  sec.append(stats, el('h3', {}, 'Latest'), latest);
  if (admin()) sec.append(el('p', {}, btn('Synchronize camera archives now', async () => { status = await api('/api/parking/scan'); await show(); }),
    info.demo && btn('Simulate entry', () => simulate('entry')), info.demo && btn('Simulate exit', () => simulate('exit'))));
  if (can('register')) {
    sec.append(el('h3', {}, 'Blocked plate alerts'), monitor, alerts,
      form('Vehicles', [['kind', 'List', 'select', [['inside', 'Inside now'], ['entries', "Today's entries"], ['exits', "Today's exits"]]]], 'Show', async v => { kind = v.kind; await plates.load(0); }), plates,
      form('Live picture', [['id', 'Camera', 'camera']], 'Show picture', async v => view(URL.createObjectURL(await api('/api/snapshot', v, { blob: true })))));
    plates.load(0).catch(e => note(e.message, true));
  }
  function show() {
    const s = status.settings || {};
    stats.replaceChildren(...[[['Inside', status.inside], ['Entries today', status.todayEntries], ['Exits today', status.todayExits], ['Fees today (IQD)', status.todayTotal],
      ['Automatic reading', s.enabled ? 'On' : 'Off'], ['Last sync', status.lastSync || '—']].map(([k, v]) => el('p', {}, el('b', {}, cell(v)), k)),
      status.scanning && el('p', {}, 'Synchronizing…'), status.cameraPaused && el('p', { className: 'bad' }, 'Camera connections are paused.'),
      status.error && el('p', { className: 'bad' }, status.error),
      Object.entries(status.imageStreams || {}).map(([id, text]) => el('p', {}, camName(id) + ': ' + text))].flat().filter(Boolean));
    return latest.load();
  }
  async function refresh() { status = await api('/api/parking/status'); await show(); if (can('register')) await alerts.load(); }
  return refresh;
}, true);

section('Outstanding debts', () => can('accounting') && info.setupLocal, sec => {
  let query = {};
  const t = table([['Plate', 'plate'], ['Entry', 'entry'], ['Exit', 'exit'], ['Entry camera', 'entryCamera'], ['Exit camera', 'exitCamera'], ['Due (IQD)', 'amountDue'],
    ['', r => [r.photoStatus !== 'missing' && btn('Photo', () => debtPhoto(r.id)), r.canPay && btn('Pay', () => pay(r.id, r.exitEventId, r.amountDue, () => t.load(t.offset)))]]],
    at => api('/api/parking/debts', Object.assign({ offset: at }, query)), 50);
  async function debtPhoto(id) {
    let r;
    for (let i = 0; i < 15; i++) { r = await api('/api/parking/debts/photo', { id }); if (r.status !== 'pending') break; note(r.note); await sleep(2000); }
    note(''); view(r.image, r.note);
  }
  const f = form('', [['plate', 'Plate']], 'Search', async v => { query = v; const r = await t.load(0); return r.total + ' unpaid visits, ' + r.dueIQD + ' ' + r.currency + ' due.'; });
  sec.append(f, t);
  return async () => f.requestSubmit();
});

section('Fee report', () => can('accounting'), sec => {
  let query = {}, last = {};
  const summary = el('p');
  const visits = table([['Plate', 'plate'], ['Entry', 'entry'], ['Exit', 'exit'], ['Status', 'status'], ['Minutes', 'minutes'], ['Amount', 'amount'], ['Paid', 'paidAmount'],
    ['Due', 'amountDue'], ['Paid at', 'paidAt'], ['By', 'paidBy'], ['', r => r.canPay && btn('Pay', () => pay(r.id, r.exitEventId, r.amountDue, () => run(visits.offset)))]],
    async at => (last = await api('/api/parking/report', Object.assign({ offset: at }, query))), 50);
  const daily = table([['Day', 'day'], ['Visits', 'count'], ['Amount', 'amount'], ['Received', 'received'], ['Due', 'due']], async () => ({ records: last.daily }));
  async function run(at) {
    await visits.load(at); await daily.load();
    summary.textContent = last.total + ' visits · charged ' + last.IQD + ' · received ' + last.receivedIQD + ' (visit payments ' + last.visitPaymentsIQD + ') · due ' + last.dueIQD + ' ' + last.currency;
  }
  const f = form('', dateFields, 'Show report', async v => { query = v; await run(0); });
  f.fill({ start: day(), end: day() });
  sec.append(f, summary, el('h3', {}, 'By day'), daily, el('h3', {}, 'Visits'), visits);
  return async () => f.requestSubmit();
});

section('Traffic log', () => can('search') || can('history'), sec => {
  let query = {};
  const t = table(eventColumns(() => t.load(t.offset)), at => api('/api/parking/events', Object.assign({ offset: at }, query)), 50);
  const f = form('', dateFields, 'Search', async v => { query = v; return (await t.load(0)).total + ' events.'; });
  f.fill({ start: day(), end: day() });
  sec.append(f, t);
  return async () => f.requestSubmit();
});

section('Capacity', () => can('register') || can('accounting'), sec => {
  const box = el('div', { className: 'stats' });
  const f = form('Capacity settings', [['enabled', 'Capacity display on', 'check'], ['capacity', 'Places', 'number'], ['allowOverCapacity', 'Allow entries over capacity', 'check'],
    ['hideProgramLogo', 'Hide the program logo on the display', 'check']], 'Save', async v => { show(await api('/api/parking/capacity/save', v)); return 'Saved.'; });
  function show(s) {
    box.replaceChildren(...[['Places', s.settings.capacity], ['Inside', s.inside], ['Free', s.available], ['Over capacity', s.overCapacity],
      ['Display', !s.settings.enabled ? 'Off' : s.full ? 'FULL' : 'On']].map(([k, v]) => el('p', {}, el('b', {}, cell(v)), k)));
    f.fill(s.settings);
  }
  sec.append(box, el('p', {}, btn('Open the capacity display', async () => window.open('/capacity-display.html#key=' + encodeURIComponent(key), 'capacity'))));
  if (admin()) sec.append(f);
  return async () => show(await api(admin() ? '/api/parking/capacity/config' : '/api/parking/capacity/status'));
});

section('Blocked and fee-exempt plates', admin, sec => {
  let query = { list: 'Blocklist' }, search = {};
  const save = form('Block a plate or exempt it from fees', [['id', '', 'hidden'], ['revision', '', 'hidden'], ['archiveToken', '', 'hidden'], ['plate', 'Plate'],
    ['list', 'List', 'select', [['Blocklist', 'Blocked'], ['Allowlist', 'Fee-exempt']]], ['reason', 'Note', 'area']], 'Save',
    async v => { const r = await api('/api/parking/blocked/save', v); save.fill({ list: v.list }); await list.load(list.offset); return r.message; });
  const change = async (action, r) => {
    if (!confirm((action === 'retry' ? 'Send ' : 'Remove ') + r.plate + ' to all cameras?')) return;
    note((await api('/api/parking/blocked/' + action, { id: r.id, revision: r.revision, confirmed: 'yes' })).message);
    await list.load(list.offset);
  };
  const list = table([['Plate', 'plate'], ['List', 'list'], ['Note', 'reason'], ['Active', 'active'], ['Updated', 'updated'], ['By', 'actor'],
    ['Cameras', r => r.cameras.map(c => c.camera + ': ' + c.status + (c.error ? ' (' + c.error + ')' : '')).join('; ')],
    ['', r => [r.active && btn('Edit', async () => save.fill(r)), r.active && btn(r.list === 'Allowlist' ? 'Remove exemption' : 'Unblock', () => change('unblock', r)), btn('Retry', () => change('retry', r))]]],
    async at => { const r = await api('/api/parking/blocked/list', Object.assign({ offset: at }, query)); if (r.error) note(r.error, true); return r; }, 25);
  // The archive search runs in the background: the same searchId is asked again until every camera is done.
  const found = table([['Plate', 'plate'], ['Last entry', 'lastEntry'], ['Camera', 'camera'], ['Direction', 'direction'], ['Blocked', 'blocked'], ['Fee-exempt', 'allowed'],
    ['', r => btn('Use', async () => save.fill({ plate: r.plate, archiveToken: r.archiveToken, list: 'Blocklist' }))]],
    async at => {
      let r;
      for (let i = 0; i < 60; i++) { r = await api('/api/parking/blocked/search', Object.assign({ offset: at }, search)); search.searchId = r.searchId; if (r.total != null) break; await sleep(2000); }
      return r;
    }, 25);
  const lists = form('', [['list', 'List', 'select', [['Blocklist', 'Blocked plates'], ['Allowlist', 'Fee-exempt plates']]], ['query', 'Plate contains']], 'Show',
    async v => { query = v; return (await list.load(0)).total + ' plates.'; });
  sec.append(lists, list, save,
    form('Find a plate in the camera archives', [['query', 'Plate'], ['cameraId', 'Camera', 'camera', 'all'], ['start', 'From', 'date'], ['end', 'To', 'date']], 'Search', async v => {
      search = v.start || v.end ? withTimes(v) : Object.assign(v, { start: '', end: '' });
      const r = await found.load(0);
      return [].concat(r.errors || [], r.warnings || []).map(x => x.camera + ': ' + (x.error || x.warning)).join(' ') || (r.total == null ? '' : r.total + ' plates.');
    }), found);
  return async () => lists.requestSubmit();
});

section('Camera archive', () => can('archive'), sec => {
  let query = {}, job = {};
  const rows = table([['Plate', 'PlateNumber'], ['Captured', 'CapturedAt'], ['Event', 'EventType'], ['Camera', 'CameraName'],
    ['', (r, i) => btn('Photo', async () => { const p = await api('/api/archive/photo', { queryId: job.queryId, id: query.id, offset: i }); view(p.image, p.message || p.status); })]],
    async at => {
      for (let i = 0; i < 150; i++) {
        job = await api('/api/archive', Object.assign({ offset: at, queryId: job.queryId || '' }, query));
        if (!job.loading) break;
        note('Reading the archive… ' + (job.loadingStage || '') + ' ' + (job.scannedRecords || 0) + ' records scanned.'); await sleep(2000);
      }
      note(job.storageWarning || '');
      return job;
    }, 50);
  const days = el('p');
  sec.append(form('', [['id', 'Camera', 'camera'], ['start', 'From', 'date'], ['end', 'To', 'date'], ['plate', 'Plate'],
    ['source', 'Source', 'select', [['snapshots', 'Camera snapshots'], ['parking', 'Camera parking records'], ['application', 'This program']]]], 'Search',
    async v => { query = Object.assign(withTimes(v), { stable: 'true' }); job = {}; const r = await rows.load(0); return r.total + ' records · ' + r.source + ' · ' + r.timeBasis; }), rows,
    form('Days with records', [['id', 'Camera', 'camera'], ['month', 'Month', 'month'], ['plate', 'Plate'], ['source', 'Source', 'select', [['snapshots', 'Camera'], ['application', 'This program']]]], 'Check',
      async v => {
        let r = {};
        for (let i = 0; i < 150; i++) { r = await api('/api/archive/availability', Object.assign({}, v, { jobId: r.jobId || '' })); if (!r.loading) break; await sleep(2000); }
        days.textContent = (r.days || []).filter(d => d.status !== 'empty').map(d => d.date + ': ' + d.status).join(' · ') || 'No records this month.';
        return r.error || '';
      }), days);
});

section('History', () => can('history') || can('accounting'), sec => {
  const actions = [['', 'All'], 'Add plate', 'Edit plate', 'Delete plate', 'Block plate', 'Create User', 'users', 'settings', 'Connect mobile', 'Create mobile invitation', 'Disconnect mobile', 'Allowlist', 'Blocked plate detected'];
  let query = {}, registrations = {};
  const history = table([['Time', 'time'], ['User', 'actor'], ['Action', 'action'], ['Camera', 'camera'], ['Plate', 'plate'], ['Status', 'status'], ['Note', 'note']],
    at => api('/api/history', Object.assign({ offset: at }, query)), 50);
  const f = form('Activity history', [['action', 'Change', 'select', actions]].concat(dateFields), 'Search', async v => { query = withTimes(v); return (await history.load(0)).total + ' entries.'; });
  f.fill({ start: day(), end: day() });
  const summary = el('p');
  const accounting = table([['Time', 'time'], ['User', 'actor'], ['Camera', 'camera'], ['Plate', 'plate'], ['List', 'list'], ['Price', 'price'], ['Currency', 'currency']],
    async at => { const r = await api('/api/accounting', Object.assign({ offset: at }, registrations)); summary.textContent = r.startDate + ' – ' + r.endDate + ': ' + r.registeredCount + ' registrations, ' + r.IQD + ' IQD, ' + r.USD + ' USD, ' + r.reviewCount + ' to review.'; return r; }, 50);
  if (can('history')) sec.append(f, history);
  if (can('accounting')) {
    const a = form('Registration accounting', [['period', 'Period', 'select', [['month', 'Month'], ['year', 'Year'], ['custom', 'Custom']]], ['month', 'Month', 'month'], ['year', 'Year', 'number'],
      ['startDate', 'From', 'date'], ['endDate', 'To', 'date']], 'Show', async v => { registrations = v; await accounting.load(0); });
    a.fill({ month: day().slice(0, 7), year: day().slice(0, 4), startDate: day(), endDate: day() });
    sec.append(a, summary, accounting);
  }
  if (can('history')) return async () => f.requestSubmit();
});

section('Registration lists', () => can('search') || can('register'), sec => {
  let last = {}, camera = '';
  const rows = table([['Plate', 'plate'], ['Name', 'name'], ['Phone', 'phone'], ['List', 'list'], ['From', 'start'], ['To', 'end'], ['Status', 'status'], ['Location', 'registrationLocation'],
    ['', r => can('register') && btn('Details', async () => {
      const d = await api('/api/record', { id: camera, list: r.list, recordId: r.id, plate: r.plate });
      view('', Object.entries(d.record).filter(([k, v]) => typeof v === 'string' && v).map(([k, v]) => k + ': ' + v).concat('parking space: ' + d.parkingSpace).join('\n'));
    })]], async () => last);
  const sync = el('p');
  async function syncStatus() { const s = await api('/api/sync/status'); sync.textContent = 'Sync Data: ' + s.completed + ' of ' + s.total + ' cameras' + (s.required ? ' (required)' : '') + '.'; }
  sec.append(form('', [['id', 'Camera', 'camera'], ['from', 'Read', 'select', [['read', 'From the camera'], ['stored-data', 'Stored copy']]]], 'Read lists', async v => {
    camera = v.id; last = await api('/api/' + v.from, { id: v.id }); await rows.load();
    return (last.method || 'Stored copy') + ' · ' + (last.readAt || '') + (last.complete === false ? ' · incomplete' : '') + (last.warnings && last.warnings.length ? ' · ' + last.warnings.join(' ') : '');
  }), rows);
  if (can('register')) sec.append(sync, btn('Sync Data', async () => {
    await api('/api/sync/begin');
    for (const c of config.cameras || []) { sync.textContent = 'Reading ' + c.name + '…'; await api('/api/sync/camera', { id: c.id }); }
    await syncStatus();
  }), form('Registration check', [['id', 'Camera', 'camera'], ['plate', 'Plate'], ['vehicleLocation', 'Vehicle location']], 'Check', async v => {
    const r = await api('/api/registration-check', v);
    return r.matches.length ? 'Other plates at this location: ' + r.matches.map(m => m.plate + ' (' + m.camera + ', ' + m.list + ')').join(', ') : 'No other plate is registered at this location.';
  }));
  const defaults = form('Registration validity defaults', [['enabled', 'Set the expiry date automatically', 'check'], ['expiryDate', 'Expiry date', 'date']], 'Save',
    async v => { config.validityDefaults = (await api('/api/validity-defaults', v)).validityDefaults; return 'Saved.'; });
  if (admin()) sec.append(defaults);
  return async () => { if (config.validityDefaults) defaults.fill(config.validityDefaults); if (can('register')) await syncStatus(); };
});

section('Users', admin, sec => {
  const perms = [['register', 'Parking monitor'], ['search', 'Search'], ['accounting', 'Accounting'], ['history', 'History'], ['archive', 'Archive']];
  const change = async (path, body) => { await api(path, body); await t.load(); return 'Saved.'; };
  async function invite(username) {
    const label = prompt('Name of the phone'); if (label === null) return;
    const r = await api('/api/users/mobile', { username, label });
    view('', 'Open one of these links on the phone within ' + r.expiresMinutes + ' minutes:\n' + (r.links.join('\n') || 'This computer has no network address for phones.'));
  }
  const t = table([['User', 'username'], ['Role', 'role'], ['Permissions', 'permissions'], ['Enabled', 'enabled'], ['Deleted', 'deleted'],
    ['Phones', r => r.devices.map(d => el('span', {}, d.label + ' (' + (d.lastSeenUtc || 'not seen') + ')', btn('Revoke', () => change('/api/users/revoke', { id: d.id }))))],
    ['', r => r.role !== 'admin' && [btn('Edit', async () => f.fill(Object.assign({}, r, { password: '' }))),
      btn(r.deleted ? 'Restore' : 'Delete', async () => confirm((r.deleted ? 'Restore ' : 'Delete ') + r.username + '?') && change(r.deleted ? '/api/users/restore' : '/api/users/delete', { username: r.username, confirmed: 'yes' })),
      !r.deleted && r.enabled && btn('Phone link', () => invite(r.username))]]],
    async () => ({ records: (await api('/api/users/list')).users }));
  const f = form('Add or change a user', [['username', 'Username'], ['password', 'Password (blank keeps it)', 'password'], ['enabled', 'Enabled', 'check'], ['permissions', 'Permissions', 'checks', perms]],
    'Save user', async v => { await change('/api/users/save', Object.assign(v, { permissions: v.permissions || [] })); f.fill({ enabled: true }); return 'Saved.'; });
  f.fill({ enabled: true });
  sec.append(t, f);
  return () => t.load();
});

section('Settings', admin, sec => {
  const blank = { httpPort: 80, sdkPort: 37777, vendor: 'dahua', reader: 'auto', phoneField: 'auto' };
  const test = async body => { const r = await api('/api/camera/test', body); note([describe(r)].concat(r.warnings || []).join(' · ') || 'Connected.'); };
  const cam = form('Camera', [['id', '', 'hidden'], ['name', 'Name'], ['ip', 'IP address'], ['username', 'Username'], ['password', 'Password (blank keeps it)', 'password'], ['location', 'Location'],
    ['httpPort', 'HTTP port', 'number'], ['sdkPort', 'SDK port', 'number'], ['vendor', 'Make', 'select', [['dahua', 'Dahua'], ['hikvision', 'Hikvision']]],
    ['reader', 'Reader', 'select', [['auto', 'Automatic'], ['sdk', 'SDK']]], ['phoneField', 'Phone field', 'select', ['auto', 'TelephoneNumber', 'Telephone', 'PhoneNumber', 'Phone', 'Mobile', 'Local', 'LegacyOwner']]],
    'Save camera', async v => { config.cameras = (await api('/api/save', v)).cameras; cam.fill(blank); await cams.load(); return 'Camera saved.'; },
    btn('Test connection', async () => test(await values(cam))), btn('New camera', async () => cam.fill(blank)));
  const cams = table([['Name', 'name'], ['Location', 'location'], ['IP', 'ip'], ['Make', 'vendor'], ['HTTP', 'httpPort'], ['SDK', 'sdkPort'],
    ['', r => [btn('Edit', async () => cam.fill(Object.assign({}, r, { password: '' }))), btn('Test', () => test(Object.assign({}, r, { password: '' }))),
      btn('Picture', async () => view(URL.createObjectURL(await api('/api/snapshot', { id: r.id }, { blob: true })))),
      btn('Remove', async () => { if (confirm('Remove ' + r.name + '?')) { config.cameras = (await api('/api/remove', { id: r.id })).cameras; await cams.load(); } })]]],
    async () => ({ records: config.cameras }));
  const logo = el('img', { id: 'logo-preview', alt: '' });
  const place = form('Location', [['name', 'Name'], ['address', 'Address', 'area'], ['phone', 'Phone'], ['logo', 'Logo (PNG)', 'file:dataurl'], ['removeLogo', 'Remove the logo', 'check']], 'Save', async v => {
    const r = await api('/api/location-parameters', Object.assign(v, { logo: v.logo || (v.removeLogo === 'true' ? '' : config.locationParameters.logo) }));
    config.locationParameters = r.locationParameters; showPlace(); return 'Saved.';
  }, logo);
  const showPlace = () => { place.fill(config.locationParameters || {}); logo.src = (config.locationParameters || {}).logo || ''; logo.hidden = !logo.src; };
  let settings = {};
  const tariff = form('Tariff', [['freeMinutes', 'Free minutes', 'number'], ['mode', 'Charge', 'select', [['hourly', 'Per started hour'], ['fixed', 'Fixed per visit']]], ['amount', 'Amount (IQD)', 'number']],
    'Save tariff', async v => { settings = (await api('/api/parking/settings', Object.assign({ section: 'tariff' }, v))).settings; await tariffs.load(); });
  const tariffs = table([['From', 'from'], ['Free minutes', r => r.tariff.freeMinutes], ['Charge', r => r.tariff.mode], ['Amount', r => r.tariff.amount]], async () => ({ records: settings.tariffHistory }));
  const directions = el('div');
  function showDirections() {
    const f = form('Camera directions', (config.cameras || []).map(c => ['role:' + c.id, c.name, 'select', [['off', 'Off'], ['entry', 'Entry'], ['exit', 'Exit']]]).concat([['enabled', 'Automatic plate reading', 'check']]),
      'Save directions', async v => {
        const roles = {};
        for (const c of config.cameras || []) roles[c.id] = v['role:' + c.id];
        settings = (await api('/api/parking/settings', { section: 'cameras', roles, enabled: v.enabled })).settings;
      });
    const chosen = { enabled: settings.enabled };
    for (const c of config.cameras || []) chosen['role:' + c.id] = (settings.roles || {})[c.id] || 'off';
    f.fill(chosen); directions.replaceChildren(f);
  }
  sec.append(el('h3', {}, 'Cameras'), cams, cam, place, tariff, el('h3', {}, 'Tariff history'), tariffs, directions);
  cam.fill(blank);
  return async () => {
    config = await api('/api/config'); settings = (await api('/api/parking/status')).settings;
    await cams.load(); showPlace(); tariff.fill(settings.tariff); await tariffs.load(); showDirections();
  };
});

// Online Access and the cloud agent share a shape: status, save (enabled "true"/"false") and the
// accounts allowed (users: [names]).
function access(sec, title, base, fields) {
  const state = el('p'), pick = el('div');
  const f = form(title, fields, 'Save', async v => show(await api(base + 'save', v)));
  function show(s) {
    state.textContent = describe(s);
    f.fill(s);
    const names = (s.users || []).filter(u => u.eligible !== false && u.enabled !== false).map(u => u.username);
    const p = form('', [['users', 'Accounts allowed', 'checks', names]], 'Save accounts', async v => show(await api(base + 'users', { users: v.users || [] })));
    p.fill({ users: (s.users || []).filter(u => u.onlineEnabled).map(u => u.username) });
    pick.replaceChildren(p);
    return 'Saved.';
  }
  sec.append(f, state, pick);
  return async () => show(await api(base + 'status'));
}
section('Online Access', admin, sec => {
  const online = access(sec, 'Online reports', '/api/online-search/', [['mode', 'Connection', 'select', [['dedicated', 'Dedicated (this computer behind HTTPS)'], ['hosted', 'Hosted']]],
    ['enabled', 'On', 'check'], ['port', 'Local port', 'number'], ['publicUrl', 'Public HTTPS address']]);
  const cloud = access(sec, 'Cloud agent', '/api/cloud/', [['enabled', 'On', 'check']]);
  return async () => { for (const refresh of [online, cloud]) await refresh().catch(e => note(e.message, true)); };
});

section('Backup', admin, sec => {
  let status = {}, plan = '', excel = '', job = '';
  const state = el('p');
  const saved = table([['Camera', 'name'], ['IP', 'ip'], ['Records', 'count'], ['Saved', 'savedUtc'], ['Problem', 'error']], async () => ({ records: status.saved }));
  let changes = [];
  const history = table([['Time', 'time'], ['User', 'actor'], ['Action', 'action'], ['Plate', 'plate'], ['Status', 'status']], async () => ({ records: changes }));
  const cameras = table([['Camera', 'name'], ['IP', 'ip'], ['', r => [
    btn('Receive data', async () => { const x = await api('/api/backup/receive', { id: r.id }); download(x.fileName, JSON.stringify(x.document), 'application/json'); show(x.status); }),
    btn('History', async () => { const x = await api('/api/backup/history', { id: r.id }); changes = Array.isArray(x) ? x : x.records; await history.load(); })]]],
    async () => ({ records: status.cameras }));
  function show(s) { status = s; state.textContent = describe(s); auto.fill(s); saved.load(); cameras.load(); }
  const auto = form('', [['automatic', 'Automatic backup after each change', 'check']], 'Save', async v => show(await api('/api/backup/automatic', v)));
  sec.append(state, auto,
    form('Export application data', [['includeImages', 'Include vehicle images', 'check'], ['password', 'Password (optional)', 'password']], 'Export',
      async v => { const r = await api('/api/backup/export', v); download(r.fileName, r.payload); return 'Saved as ' + r.fileName + '.'; }),
    form('Import application data', [['payload', 'Backup file', 'file:text'], ['password', 'Password', 'password'], ['confirmed', 'Type IMPORT to confirm']], 'Import',
      async v => { const r = await api('/api/backup/import', v); config.cameras = r.cameras; return 'Restored. Safety copy: ' + r.safetyBackup; }),
    form('Reset data', [['hasBackup', 'I have a backup', 'select', [['no', 'No'], ['yes', 'Yes']]], ['confirmed', 'Type RESET to confirm']], 'Reset',
      async v => 'Data reset. Safety copy: ' + (await api('/api/backup/reset', v)).safetyFolder),
    el('h3', {}, 'Camera data'), cameras, saved,
    form('Send a camera backup to a camera', [['id', 'To camera', 'camera'], ['sourceId', 'Saved copy of', 'camera'], ['payload', 'Or a backup file', 'file:text'], ['updateExisting', 'Update existing records', 'check']], 'Plan',
      async v => { const r = await api('/api/backup/plan-send', v); plan = r.token; return 'From ' + r.sourceName + ' to ' + r.targetName + ': add ' + r.add + ', update ' + r.update + ', skip ' + r.skip + ', conflicts ' + r.conflicts + '.'; }),
    form('', [['confirmed', 'Type SEND to send the plan']], 'Send', async v => describe(await api('/api/backup/send', Object.assign(v, { token: plan }))) || 'Sent.'),
    el('h3', {}, 'History of a camera'), history,
    el('h3', {}, 'Excel vehicles'),
    form('', [['cameraId', 'Camera', 'camera', 'all']], 'Export to Excel', async v => {
      const r = await api('/api/backup/excel/export', v);
      download(r.fileName, bytes(r.base64), 'application/vnd.openxmlformats-officedocument.spreadsheetml.sheet'); return r.records + ' vehicles exported.';
    }),
    form('', [['base64', 'Excel file (.xlsx)', 'file:base64']], 'Preview import', async v => { const r = await api('/api/backup/excel/preview', v); excel = r.token; return r.records + ' vehicles for ' + r.cameras.join(', ') + ', ' + r.skippedDuplicates + ' duplicates skipped. ' + r.message; }),
    form('', [['confirmed', 'Type IMPORT to import the preview']], 'Import', async v => (await api('/api/backup/excel/import', Object.assign(v, { token: excel }))).message),
    form('', [['cameraId', 'Camera', 'camera', 'all']], 'Plan sending imported vehicles', async v => { const r = await api('/api/backup/excel/plan-send', v); excel = r.token; return r.records + ' vehicles for ' + r.cameras.join(', ') + '.'; }),
    form('', [['confirmed', 'Type SEND to send them to the cameras']], 'Send', async v => {
      job = (await api('/api/backup/excel/send', Object.assign(v, { token: excel }))).id;
      let s;
      for (;;) { s = await api('/api/backup/excel/status', { id: job }); if (s.state !== 'Running') break; note('Sending ' + s.processed + ' of ' + s.total + ' (' + s.plate + ')…'); await sleep(2000); }
      note(''); return s.state + ': ' + s.added + ' added, ' + s.updated + ' updated of ' + s.total + (s.error ? '. ' + s.error : '.');
    }));
  return async () => show(await api('/api/backup/status'));
});

section('Updates', () => admin() && info.setupLocal, sec => {
  const state = el('p');
  const show = s => { state.textContent = describe(s); auto.fill(s); };
  const auto = form('', [['automatic', 'Check for updates automatically', 'check']], 'Save', async v => show(await api('/api/update-preferences', v)));
  sec.append(state, el('p', {}, btn('Check now', async () => show(await api('/api/update/check'))), btn('Download', async () => show(await api('/api/update/download'))),
    btn('Install', async () => { if (confirm('Install the update now? Parking Business will restart.')) show(await api('/api/update/install', { confirmed: 'yes' })); })), auto);
  return async () => show(await api('/api/update/status'));
});

section('Account', admin, sec => {
  const licence = el('p'), mail = el('p');
  const smtp = form('Recovery mail server', [['host', 'SMTP server'], ['port', 'Port', 'select', ['465', '587', '2525']], ['username', 'Username'], ['password', 'Password (blank keeps it)', 'password'], ['from', 'From address', 'email']],
    'Save', async v => { showMail(await api('/api/recovery/settings', Object.assign({ save: 'yes' }, v))); return 'Saved.'; });
  function showMail(s) {
    smtp.fill(Object.assign({}, s.mail, { port: String(s.mail.port || 465), password: '' }));
    mail.textContent = 'Recovery email: ' + (s.email || 'none') + (s.verified ? ' (verified)' : s.pending ? ' (not verified)' : '') + (s.recoveryDeferred ? ' · added later' : '') + ' · mail server ' + (s.mail.ready ? 'ready' : 'not set');
  }
  sec.append(el('h3', {}, 'Licence'), licence,
    info.setupLocal && btn('Deactivate the licence on this computer', async () => {
      if (!confirm('Deactivate the licence on this computer?')) return;
      await api('/api/license/release'); localStorage.removeItem(LICENSE); showLicense('The licence was deactivated.');
    }));
  if (info.setupLocal) sec.append(el('h3', {}, 'Recovery email'), mail, smtp, el('h3', {}, 'Change the recovery email'), recovery('enroll'));
  return async () => {
    const code = localStorage.getItem(LICENSE);
    try {
      const p = code && (await api('/api/license', { code }, { quiet: true })).payload;
      licence.textContent = !p ? 'No licence is stored in this window.' : p.type === 'lifetime' ? 'Lifetime licence ' + p.id : p.days + '-day licence ' + p.id + ', expires ' + p.effectiveExpires;
    } catch (e) { licence.textContent = e.message; }
    if (info.setupLocal) showMail(await api('/api/recovery/settings'));
  };
});

// ---- Header buttons, the desktop window heartbeat, and the start ----

$('#logout').addEventListener('click', async () => { try { await api('/api/user/logout'); showLogin('Signed out.'); } catch (e) { note(e.message, true); } });
$('#close').addEventListener('click', async () => { if (confirm('Close Parking Business?')) try { await closeProgram(); } catch (e) { note(e.message, true); } });
if (hash.get('desktop')) {
  const token = hash.get('desktop'), windowId = Math.random().toString(36).slice(2) + Date.now().toString(36);
  const beat = action => fetch('/api/desktop-window', { method: 'POST', keepalive: true, headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ action, token, window: windowId }) }).catch(() => {});
  beat('open'); addEventListener('pagehide', () => beat('close'));
}
start();
