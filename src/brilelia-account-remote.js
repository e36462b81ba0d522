// Runs in every document of BrileliaPanel. Reports the BRILELIA account to the panel, and while the
// phone remote is on, syncs with the site about every 1.5 s: it sends what the phone should show and
// posts each command that the phone sent.
(() => {
  if (window.top !== window || window.__BRILELIAPptAccountRemoteV9) return;
  const post = message => window.chrome?.webview?.postMessage(message);
  const pageFetch = window.fetch;
  const api = (url, body) => pageFetch(url, body === undefined ? {} : {
    method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify(body),
  }).then(r => r.ok ? r.json() : Promise.reject(new Error('HTTP ' + r.status)));
  let enabled = false, status = 'off', ui = null, bankMode = false, busy = false, timer = 0;

  const setStatus = value => {
    if (value === status) return;
    status = value;
    post({ type: 'brilelia_ppt_remote_status', status });
  };
  // In bank mode the arrows move the bank presenter's question instead of the slide.
  const moveQuestion = next => {
    const presenter = document.getElementById('singleExamPresenter');
    if (presenter && !presenter.hidden) presenter.querySelector(next ? '[data-presenter-next]' : '[data-presenter-prev]')?.click();
  };
  async function tick() {
    if (!enabled || busy) return;
    busy = true;
    try {
      const reply = await api('/api/remote/sync', { ui });
      if (!enabled) return;
      setStatus(reply.phone ? 'connected' : 'waiting');
      for (const { id, command } of reply.commands || []) {
        if (bankMode && (command === 'ppt_prev' || command === 'ppt_next')) moveQuestion(command === 'ppt_next');
        else post({ type: 'brilelia_ppt_remote_command', command, id: String(id) });
      }
    } catch {
      if (enabled) setStatus('error');
    } finally {
      busy = false;
    }
  }

  window.__BRILELIAPptAccountRemoteV9 = {
    setActive(active) {
      enabled = !!active;
      clearInterval(timer);
      if (!enabled) return setStatus('off');
      timer = setInterval(tick, 1500);
      tick();
    },
    getStatus: () => ({ enabled, status }),
    setUiState(state) { ui = state; },
    tick,
    restoreAfterScan() { api('/api/remote/restore', {}).catch(() => {}); },
    setBankMode(active) { bankMode = !!active; },
  };
  window.brileliaRemoteRefreshState = tick;

  // The site signs in and changes class without reloading, so the page's calls for those are
  // watched; each one that succeeds is reported, and a sign-in also returns to the slides.
  const report = signedIn => api('/api/session').then(session => {
    post({ type: 'brilelia_ppt_classes', ...session });
    if (signedIn && session.signedIn) post({ type: 'brilelia_ppt_return_slide', tool: 'login_success' });
  }, () => {});
  window.fetch = function (resource) {
    const reply = pageFetch.apply(this, arguments);
    const path = new URL(resource?.url || resource, location.href).pathname;
    if (path === '/api/login' || path === '/api/select-class') {
      reply.then(r => { if (r.ok) report(path === '/api/login'); }, () => {});
    }
    return reply;
  };
  report(false);
})();
