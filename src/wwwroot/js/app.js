// Shared browser code of every page: JSON fetch helper, HTML escaping, the nav bar.
'use strict';

const NAV = [
  ['/Index', 'Home'], ['/Connectors', 'Connectors'], ['/Explorer', 'Explorer'], ['/Compare', 'Compare'],
  ['/Backups', 'Backups'], ['/QueryLab', 'Query Lab'], ['/Dashboard', 'Dashboard'], ['/Hub', 'Hub'],
  ['/AiAssistant', 'AI Assistant'], ['/WidgetBuilder', 'Widget Builder'], ['/SshTunnels', 'SSH Tunnels'],
  ['/SshConsole', 'SSH Console'], ['/SshFileExplorer', 'SSH Files'], ['/Users', 'Users'], ['/Settings', 'Settings'],
];

/** Escapes text for HTML. */
function esc(v) {
  return String(v ?? '').replace(/[&<>"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;', "'": '&#39;' }[c]));
}

/** Calls the API with a JSON body; resolves to {ok, status, data}. data is the parsed JSON or text. */
async function api(method, url, body) {
  // X-Requested-With makes the cookie handler answer 401/403 instead of redirecting.
  const opt = { method, headers: { 'X-Requested-With': 'XMLHttpRequest' }, credentials: 'same-origin' };
  if (body instanceof FormData) opt.body = body;
  else if (body !== undefined) { opt.headers['Content-Type'] = 'application/json'; opt.body = JSON.stringify(body); }
  const res = await fetch(url, opt);
  const text = await res.text();
  let data = text;
  try { data = text ? JSON.parse(text) : null; } catch { /* plain text */ }
  if (res.status === 401 || (res.redirected && res.url.includes('/Login'))) location.href = '/Login';
  return { ok: res.ok, status: res.status, data };
}

/** A readable line for a failed call: the {error} body, a 402 licence answer, or the status. */
function errText(r) {
  const d = r.data;
  const msg = (d && (d.error || d.message || d.detail || d.title)) || (typeof d === 'string' ? d : '') || ('HTTP ' + r.status);
  return (r.status === 402 ? 'Licence: ' : 'Error: ') + msg;
}

/** Writes a call's outcome into an element: the error text, or okText / the JSON. */
function show(el, r, okText) {
  el = typeof el === 'string' ? document.getElementById(el) : el;
  el.className = r.ok ? 'msg ok' : 'msg err';
  el.textContent = r.ok ? (okText ?? JSON.stringify(r.data, null, 2)) : errText(r);
}

/** Renders rows of objects (or arrays with columns) as an HTML table. */
function table(rows, columns) {
  if (!rows || rows.length === 0) return '<p class="muted">No rows.</p>';
  const cols = columns || Object.keys(rows[0]);
  const cell = v => esc(v !== null && typeof v === 'object' ? JSON.stringify(v) : v);
  return '<table><thead><tr>' + cols.map(c => '<th>' + esc(c) + '</th>').join('') + '</tr></thead><tbody>' +
    rows.map(r => '<tr>' + cols.map((c, i) => '<td>' + cell(Array.isArray(r) ? r[i] : r[c]) + '</td>').join('') + '</tr>').join('') +
    '</tbody></table>';
}

/** Inserts the nav bar with a link to every page route and sign out. */
function nav() {
  const bar = document.createElement('nav');
  bar.innerHTML = NAV.map(([href, name]) => `<a href="${href}"${location.pathname === href ? ' class="here"' : ''}>${esc(name)}</a>`).join('') +
    '<a href="/Login?logout">Sign out</a>';
  document.body.prepend(bar);
}

if (!location.pathname.startsWith('/Login')) document.addEventListener('DOMContentLoaded', nav);
