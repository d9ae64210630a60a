// The capacity display: polls /api/parking/capacity/status and shows free places, vehicles inside
// and FULL, with the location's branding. The main page opens it with the key in its fragment; it
// shares the main page's session cookie and stored licence. Esc closes it.
'use strict';
const key = new URLSearchParams(location.hash.slice(1)).get('key') || '';
const $ = id => document.getElementById(id);
let sequence = null, branded = false;

async function post(path) {
  const headers = { 'Content-Type': 'application/json', 'X-Host-Key': key }, license = localStorage.getItem('braranix-hourly-license');
  if (license) headers['X-License'] = license;
  const r = await fetch(path, { method: 'POST', headers, body: '{}' });
  const data = await r.json().catch(() => ({}));
  if (!r.ok) throw new Error(data.error || 'The display cannot reach Parking Business.');
  return data;
}

async function branding() {
  const b = await post('/api/parking/capacity/branding');
  $('name').textContent = b.name;
  $('logo').src = b.logo || ''; $('logo').hidden = !b.logo;
  branded = !!b.name;
}

async function poll() {
  try {
    const s = await post('/api/parking/capacity/status'), on = s.settings.enabled, over = on && s.settings.allowOverCapacity && s.overCapacity > 0;
    // Branding is empty while the display is off, so it is read again once it is on.
    if (on && !branded) await branding();
    $('program').hidden = !!s.settings.hideProgramLogo;
    $('full').hidden = !s.full;
    $('free').textContent = !on ? '' : over ? '+' + s.overCapacity : s.available;
    $('label').textContent = !on ? '' : over ? 'over capacity' : 'free places of ' + s.settings.capacity;
    $('inside').textContent = on ? s.inside + ' vehicles inside' : '';
    $('message').textContent = on ? '' : 'The capacity display is off.';
    // A new counted entry flashes the screen.
    if (sequence !== null && s.entrySequence > sequence) { document.body.classList.add('entry'); setTimeout(() => document.body.classList.remove('entry'), 1500); }
    sequence = s.entrySequence;
  } catch (e) {
    $('message').textContent = e.message;
  }
  setTimeout(poll, 3000);
}

addEventListener('keydown', e => { if (e.key === 'Escape') window.close(); });
$('close').addEventListener('click', () => window.close());
poll();
