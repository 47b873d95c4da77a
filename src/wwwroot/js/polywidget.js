// The PolyWidget SDK that a JS widget runs with inside its sandboxed iframe, shared by the dashboard
// and the widget builder; it talks to the page by postMessage ({poly: true, type, ...}).
'use strict';

const POLYWIDGET_SDK = `<div id="root"></div><script>(function () {
  var handlers = {}, config = {}, data = null;
  function post(type, extra) { parent.postMessage(Object.assign({ poly: true, type: type }, extra || {}), '*'); }
  function fire(ev, e) { (handlers[ev] || []).forEach(function (fn) { try { fn(e); } catch (err) { post('error', { message: String(err && err.message || err) }); } }); }
  window.PolyWidget = {
    on: function (ev, fn) { (handlers[ev] = handlers[ev] || []).push(fn); },
    getConfig: function () { return config; }, getData: function () { return data; },
    setHeight: function (px) { post('height', { px: px }); }, sendData: function (d) { post('data', { data: d }); },
    reportError: function (msg) { post('error', { message: String(msg) }); }, refresh: function () { post('refresh'); }
  };
  window.onerror = function (msg) { post('error', { message: String(msg) }); };
  window.addEventListener('message', function (m) {
    var d = m.data || {};
    if (!d.poly) return;
    if (d.type === 'init' || d.type === 'refresh') { config = d.config || {}; data = d.data; fire(d.type, { config: config, data: data }); }
    if (d.type === 'resize') fire('resize', { width: d.width, height: d.height });
  });
})();<\/script>`;

/** The srcdoc of a sandboxed iframe (sandbox="allow-scripts") running a widget's source with the SDK. */
function polyWidgetDoc(source) {
  return POLYWIDGET_SDK + '<script>' + String(source || '').replace(/<\/script/gi, '<\\/script') + '<\/script>';
}
