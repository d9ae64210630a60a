// The Online Access portal, served by the second listener: sign-in, then the accounting, traffic
// and activity reports the account may see. It sends no pairing key and no licence.
'use strict';
const $ = id => document.getElementById(id);
const columns = {
  accounting: [['Plate', 'plate'], ['Entry', 'entry'], ['Exit', 'exit'], ['Status', 'status'], ['Minutes', 'minutes'], ['Amount', 'amount'], ['Paid', 'paidAmount'], ['Due', 'amountDue'], ['Paid at', 'paidAt']],
  history: [['Time', 'time'], ['Plate', 'plate'], ['Camera', 'camera'], ['Direction', 'direction'], ['Status', 'status'], ['Entry', 'entryTime'], ['Minutes', 'durationMinutes'], ['Amount', 'amount'], ['Due', 'amountDue']],
  activity: [['Time', 'time'], ['Plate', 'plate'], ['User', 'actor'], ['Action', 'action'], ['Camera', 'camera'], ['Status', 'status']]
};
let report = '', query = {}, offset = 0;

async function post(path, body) {
  const r = await fetch(path, { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body || {}) });
  const data = await r.json().catch(() => ({}));
  if (!r.ok) throw new Error(data.error || 'The request could not be completed.');
  return data;
}
const fields = form => Object.fromEntries(new FormData(form));
const show = text => { $('message').textContent = text || ''; };

function signedIn(account) {
  $('login').hidden = !!account; $('reports').hidden = !account; $('logout').hidden = !account;
  $('who').textContent = account ? account.username : '';
  if (!account) return;
  document.querySelectorAll('[data-report]').forEach(b => { b.hidden = !account[b.dataset.report === 'accounting' ? 'accounting' : 'history']; });
  choose(account.accounting ? 'accounting' : 'history');
}

function choose(name) {
  report = name;
  document.querySelectorAll('[data-report]').forEach(b => b.classList.toggle('on', b.dataset.report === name));
  $('action').hidden = name !== 'activity';
  $('head').replaceChildren(...columns[name].map(([label]) => Object.assign(document.createElement('th'), { textContent: label })));
  $('query').requestSubmit();
}

async function load(at) {
  try {
    // Activity reads the History log, whose range is inclusive date and time.
    const body = Object.assign({}, query, { offset: at }, report === 'activity' ? { start: query.start + ' 00:00:00', end: query.end + ' 23:59:59' } : {});
    const r = await post('/api/' + report, body), rows = r.records || [];
    offset = r.offset || 0; show('');
    $('rows').replaceChildren(...rows.map(row => {
      const tr = document.createElement('tr');
      for (const [, field] of columns[report]) tr.append(Object.assign(document.createElement('td'), { textContent: row[field] == null ? '' : row[field] === true ? 'Yes' : row[field] === false ? 'No' : row[field] }));
      return tr;
    }));
    $('count').textContent = rows.length ? (offset + 1) + '–' + (offset + rows.length) + ' of ' + r.total : 'No records.';
    $('summary').textContent = report === 'accounting' ? 'Charged ' + r.IQD + ' · received ' + r.receivedIQD + ' · due ' + r.dueIQD + ' ' + r.currency : '';
    $('prev').disabled = offset <= 0; $('next').disabled = !r.hasMore;
  } catch (e) { show(e.message); }
}

$('login').addEventListener('submit', async e => {
  e.preventDefault();
  try { signedIn(await post('/api/login', fields(e.target))); show(''); } catch (err) { show(err.message); }
});
$('logout').addEventListener('click', async () => { try { await post('/api/logout'); } catch (e) { show(e.message); } signedIn(null); });
$('query').addEventListener('submit', e => { e.preventDefault(); query = fields(e.target); load(0); });
$('prev').addEventListener('click', () => load(Math.max(0, offset - 50)));
$('next').addEventListener('click', () => load(offset + 50));
document.querySelectorAll('[data-report]').forEach(b => b.addEventListener('click', () => choose(b.dataset.report)));
const today = new Date(Date.now() - new Date().getTimezoneOffset() * 60000).toISOString().slice(0, 10);
$('query').start.value = $('query').end.value = today;
post('/api/status').then(signedIn, () => signedIn(null));
