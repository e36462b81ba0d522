// Runs in every document of BrileliaPanel. While active it polls the site's answer-card scan and
// posts "scan" when a student's answer was added or changed, "roster" on any other change and
// "status" when the connection changes; it also saves, resets and freezes scan rounds.
(() => {
  if (window.top !== window || window.__BRILELIAPptScanV13) return;
  const post = message => window.chrome?.webview?.postMessage({ type: 'brilelia_ppt_scan_v12', ...message });
  const api = (url, body) => fetch(url, body === undefined ? {} : {
    method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body),
  }).then(r => r.json().then(value => r.ok || value.message ? value : Promise.reject(new Error('HTTP ' + r.status))));
  let active = false, busy = false, timer = 0, round = 0, last = null, connection = '';

  const setConnection = (status, message) => {
    if (status === connection) return;
    connection = status;
    post({ event: 'status', status, message });
  };
  async function tick() {
    if (!active || busy) return;
    busy = true;
    const started = round;
    try {
      const scan = await api('/api/scan');
      setConnection('connected', 'Đã kết nối');
      // A reply that was under way while the round was reset is stale.
      if (!active || started !== round || !scan.mon) return;
      const key = JSON.stringify([scan.mon, scan.rows]);
      if (key === last?.key) return;
      const before = last?.mon === scan.mon ? last.answers : {};
      const added = scan.rows.some(r => r.answer && r.answer !== before[r.id]);
      last = { key, mon: scan.mon, answers: Object.fromEntries(scan.rows.map(r => [r.id, r.answer])) };
      post({ event: added ? 'scan' : 'roster', mon: scan.mon, rows: scan.rows });
    } catch {
      setConnection('error', 'Mất kết nối máy chủ quét thẻ');
    } finally {
      busy = false;
    }
  }

  const scanApi = {
    setActive(value) {
      active = !!value;
      clearInterval(timer);
      if (!active) return;
      timer = setInterval(tick, 1500);
      tick();
    },
    getStatus: () => ({ active }),
    tick,
    requestFullRoster() {
      api('/api/scan').then(scan => post({ event: 'class_roster_full', mon: scan.mon, rows: scan.rows.map(r => ({ ...r, answer: '' })) }), () => {});
    },
    startSave(id, request) {
      const saved = (ok, message) => window.chrome?.webview?.postMessage({ type: 'brilelia_ppt_save_result', id, ok, message });
      api('/api/scan/save', request).then(reply => saved(!!reply.ok, reply.message), error => saved(false, 'Lỗi kết nối: ' + error.message));
      return true;
    },
    resetRound() {
      round++;
      last = null;
      api('/api/scan/reset', {}).then(tick, () => {});
    },
    setFrozen(frozen) { api('/api/scan/freeze', { frozen: !!frozen }).catch(() => {}); },
  };
  window.__BRILELIAPptScanV13 = window.__BRILELIAPptScanV14 = scanApi;
})();
