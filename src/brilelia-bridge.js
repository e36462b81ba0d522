// Run by BrileliaPanel in the BRILELIA page for one action; its value is {ok, message}. The first
// run in a document installs window.__BRILELIAPowerPointBridgeV2 and the watchers that tell the
// panel when the site's tools show, hide or ask to return to the slides.
(() => {
  const post = message => window.chrome?.webview?.postMessage(message);
  if (!window.__BRILELIAPowerPointBridgeV2) {
    const visible = el => !!el && !el.hidden && getComputedStyle(el).display !== 'none';
    const views = {
      cv7991MagicWheelModal: { type: 'brilelia_ppt_tool_view', tool: 'wheel' },
      brileliaDuckRaceModal: { type: 'brilelia_ppt_tool_view', tool: 'duck' },
      brileliaRelayOverlay: { type: 'brilelia_ppt_tool_view', tool: 'relay' },
      brileliaBankEditor: { type: 'brilelia_ppt_tool_view', tool: 'bank_editor' },
      singleExamPresenter: { type: 'brilelia_ppt_bank_presenter' },
    };
    const returns = {
      cv7991MagicWheelCloseBtn: 'wheel',
      brileliaDuckRaceCloseBtn: 'duck',
      brileliaRelayCloseBtn: 'relay',
      brileliaGamePickerCloseBtn: 'relay',
      brileliaBankCloseBtn: 'bank',
      brileliaBankEditorCloseBtn: 'bank_editor',
      brileliaBankEmptyCloseBtn: 'bank_no_bank',
      brileliaStatsCloseBtn: 'stats',
      brileliaWhiteboardCloseBtn: 'whiteboard',
    };
    const results = { cv7991MagicWheelResult: 'Vòng quay: ', brileliaDuckRaceWinner: 'Đua vịt: ' };
    const seen = {};
    const watch = report => {
      for (const [id, view] of Object.entries(views)) {
        const shown = visible(document.getElementById(id));
        if (report && seen[id] !== shown) post({ ...view, visible: shown });
        seen[id] = shown;
      }
      for (const [id, prefix] of Object.entries(results)) {
        const text = document.getElementById(id)?.textContent.trim() || '';
        if (report && text && seen[id] !== text) post({ type: 'brilelia_ppt_status', message: prefix + text });
        seen[id] = text;
      }
    };
    watch(false);
    new MutationObserver(() => watch(true)).observe(document.body, {
      subtree: true, childList: true, characterData: true, attributes: true, attributeFilter: ['hidden', 'class', 'style'],
    });
    // Capture phase: the page's own close handlers may hide the button before it bubbles.
    document.addEventListener('click', e => {
      const tool = returns[e.target.closest?.('button[id]')?.id];
      if (tool) post({ type: 'brilelia_ppt_return_slide', tool });
    }, true);

    window.__BRILELIAPowerPointBridgeV2 = {
      selectClass(value) {
        const select = document.getElementById('brileliaClassSelect');
        const option = select && [...select.options].find(o => o.value && o.value === value);
        if (!option) return { ok: false, message: 'Không tìm thấy Lớp–Môn này.' };
        select.value = value;
        select.dispatchEvent(new Event('change', { bubbles: true }));
        return { ok: true, message: 'Đã chọn Lớp–Môn ' + option.textContent };
      },
      run(action) {
        const state = window.BRILELIA || {};
        if (action === 'login') {
          fetch('/api/session').then(r => r.json()).then(s => post({ type: 'brilelia_ppt_classes', ...s }), () => {});
          if (state.signedIn) return { ok: true, message: 'Đã đăng nhập: ' + state.username };
          document.getElementById('brileliaUsername')?.focus();
          return { ok: true, message: 'Hãy đăng nhập tài khoản BRILELIA trên trang.' };
        }
        const button = document.querySelector(`[data-brilelia-tool="${action}"]`);
        if (!button) return { ok: false, message: 'Trang BRILELIA chưa có công cụ này.' };
        if (!state.signedIn) return { ok: false, message: 'Hãy đăng nhập BRILELIA trước.' };
        if (action !== 'whiteboard' && !state.selected) return { ok: false, message: 'Hãy chọn Lớp–Môn trước.' };
        button.click();
        if (action === 'whiteboard') document.body.classList.add('brilelia-ppt-whiteboard');
        return { ok: true, message: 'Đã mở ' + button.textContent.trim() };
      },
    };
  }
  return window.__BRILELIAPowerPointBridgeV2.run(__BRILELIA_ACTION__);
})()
