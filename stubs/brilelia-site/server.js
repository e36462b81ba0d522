// Stand-in for the BRILELIA site and its server (https://brilelia.vn/), for running TorbeNo off
// Windows: node's own http module, data from data.json, state in memory. See README.md.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');

const data = JSON.parse(fs.readFileSync(path.join(__dirname, 'data.json'), 'utf8'));
const port = Number(process.env.BRILELIA_SITE_PORT || 8765);
const letters = ['A', 'B', 'C', 'D'];
const state = {
  user: '', selected: '', commands: [], nextCommand: 1, hostSeen: 0, phoneSeen: 0, ui: {}, restore: 0,
  answers: {}, frozen: false, results: [],
};

const classOf = value => data.classes.find(c => c.value === value);
const session = () => ({
  signedIn: !!state.user,
  username: state.user,
  selected: state.selected,
  classes: state.user ? data.classes.map(c => ({ value: c.value, label: c.label })) : [],
});
// What the page keeps of the session: the account, and the selected class's bank questions.
const pageState = () => ({ ...session(), bank: classOf(state.selected)?.bank || [] });
const student = (c, id) => c && c.students.find(s => s.id === id && !s.dropped);
const refuse = (status, message) => [status, { ok: false, message }];

function scan() {
  const c = classOf(state.selected);
  return {
    mon: c ? c.label : '',
    frozen: state.frozen,
    rows: c ? c.students.map(s => ({ id: s.id, name: s.name, answer: state.answers[s.id] || '', dropped: !!s.dropped })) : [],
  };
}

function save(b) {
  const c = classOf(state.selected);
  if (!c || b.mon !== c.label) return refuse(400, 'Lớp–Môn của kết quả không khớp với lớp đang chọn.');
  if (!letters.includes(b.correct)) return refuse(400, 'Đáp án đúng phải là A, B, C hoặc D.');
  if (typeof b.recordId !== 'string' || !b.recordId) return refuse(400, 'Thiếu mã lượt quét.');
  const answers = b.answers && typeof b.answers === 'object' ? Object.entries(b.answers) : [];
  if (!answers.length || answers.some(([id, answer]) => !student(c, id) || !letters.includes(answer))) {
    return refuse(400, 'Kết quả quét không hợp lệ.');
  }
  const right = answers.filter(([, answer]) => answer === b.correct).length;
  const record = { recordId: b.recordId, mon: c.label, correct: b.correct, right, total: answers.length, savedAt: new Date().toISOString() };
  // One record per round: saving the same round again replaces it.
  const index = state.results.findIndex(r => r.recordId === b.recordId);
  if (index >= 0) state.results[index] = record; else state.results.push(record);
  return { ok: true, message: `Đã lưu kết quả ${c.label}: ${right}/${answers.length} đúng` };
}

const routes = {
  'GET /api/session': () => session(),
  'POST /api/login': b => {
    if (b.username !== data.teacher.username || b.password !== data.teacher.password) {
      return refuse(401, 'Sai tên đăng nhập hoặc mật khẩu.');
    }
    state.user = b.username;
    return { ok: true, ...pageState() };
  },
  'POST /api/select-class': b => {
    if (!state.user) return refuse(401, 'Hãy đăng nhập trước.');
    if (!classOf(b.value)) return refuse(400, 'Không có Lớp–Môn này.');
    if (state.selected !== b.value) Object.assign(state, { selected: b.value, answers: {}, frozen: false });
    return { ok: true, ...pageState() };
  },
  'GET /api/results': () => state.results,
  'POST /api/remote/sync': b => {
    state.hostSeen = Date.now();
    state.ui = b.ui || {};
    const commands = state.commands.filter(x => Date.now() - x.at < 10000).map(({ id, command }) => ({ id, command }));
    state.commands = [];
    return { commands, phone: Date.now() - state.phoneSeen < 10000 };
  },
  'GET /api/remote/ui': () => {
    state.phoneSeen = Date.now();
    return { ui: state.ui, restore: state.restore, host: Date.now() - state.hostSeen < 5000 };
  },
  'POST /api/remote/command': b => {
    if (typeof b.command !== 'string' || !b.command || b.command.length > 64) return refuse(400, 'Lệnh không hợp lệ.');
    if (Date.now() - state.hostSeen > 5000) return refuse(409, 'Máy tính chưa bật điều khiển bằng điện thoại.');
    const id = String(state.nextCommand++);
    state.commands.push({ id, command: b.command, at: Date.now() });
    return { id };
  },
  'POST /api/remote/restore': () => {
    state.restore++;
    return { ok: true };
  },
  'GET /api/scan': () => scan(),
  'POST /api/scan/answer': b => {
    if (state.frozen) return refuse(409, 'Lượt quét đang khóa.');
    if (!student(classOf(state.selected), b.id)) return refuse(400, 'Không có học sinh này trong lớp.');
    if (!letters.includes(b.answer)) return refuse(400, 'Đáp án phải là A, B, C hoặc D.');
    state.answers[b.id] = b.answer;
    return { ok: true };
  },
  'POST /api/scan/save': save,
  'POST /api/scan/reset': () => {
    Object.assign(state, { answers: {}, frozen: false });
    return { ok: true };
  },
  'POST /api/scan/freeze': b => {
    state.frozen = !!b.frozen;
    return { ok: true };
  },
};

function page(name, values) {
  return fs.readFileSync(path.join(__dirname, name), 'utf8').replace('/*__BRILELIA_STATE__*/null', JSON.stringify(values));
}

function handle(req, body) {
  const url = new URL(req.url, 'http://localhost');
  const students = /^\/api\/classes\/([^/]+)\/students$/.exec(url.pathname);
  if (req.method === 'GET' && students) {
    const c = state.user && classOf(decodeURIComponent(students[1]));
    return c ? c.students.map(s => ({ id: s.id, name: s.name, dropped: !!s.dropped })) : refuse(404, 'Không có Lớp–Môn này.');
  }
  const route = routes[`${req.method} ${url.pathname}`];
  if (route) return route(body);
  if (req.method === 'GET' && url.pathname === '/') return [200, page('index.html', pageState()), 'text/html; charset=utf-8'];
  if (req.method === 'GET' && url.pathname === '/phone') return [200, page('phone.html', null), 'text/html; charset=utf-8'];
  return refuse(404, 'Không tìm thấy.');
}

http.createServer((req, res) => {
  let text = '';
  req.setEncoding('utf8');
  req.on('data', chunk => { text += chunk; });
  req.on('end', () => {
    let result;
    try {
      result = handle(req, text ? JSON.parse(text) : {});
    } catch {
      result = refuse(400, 'Yêu cầu không hợp lệ.');
    }
    const [status, value, type] = Array.isArray(result) && typeof result[0] === 'number' ? result : [200, result];
    res.writeHead(status, { 'Content-Type': type || 'application/json; charset=utf-8', 'Cache-Control': 'no-store' });
    res.end(typeof value === 'string' ? value : JSON.stringify(value));
  });
}).listen(port, '127.0.0.1', () => console.log(`BRILELIA site stand-in on http://127.0.0.1:${port}/`));
