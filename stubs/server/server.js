// 대역(stand-in): 프로그램의 웹 서비스(/api/...)와 방송 플랫폼의 채팅(socket.io, Engine.IO 3)을 한 포트에서 흉내 낸다.
// 시청자 쪽은 POST /chat · /donation · /revoke · /drop 으로 움직인다.
// node server.js --port N [--root DIR] [--channel NAME] [--cert FILE --key FILE] [--ping MS]
const http = require('http'), https = require('https'), fs = require('fs'), path = require('path'), crypto = require('crypto');
const { Server } = require('socket.io');

const arg = (n, d) => { const i = process.argv.indexOf('--' + n); return i > 0 ? process.argv[i + 1] : d; };
const root = path.resolve(arg('root', '.')), channel = arg('channel', '테스트채널');
const tls = arg('cert') ? { cert: fs.readFileSync(arg('cert')), key: fs.readFileSync(arg('key')) } : null;
const rand = () => crypto.randomBytes(18).toString('base64url');

const links = new Map();      // 묶기 대기: p → { s, key?, name?, why? }
const keys = new Map();       // 액세스 키 → 채널
const revoked = new Set();    // 허락을 거둔 채널
const sessions = new Map();   // 세션 토큰 → { name, socket, key }
const subs = new Map();       // sessionKey → 세션

const send = (res, code, body, type = 'application/json; charset=utf-8') => {
  res.writeHead(code, { 'Content-Type': type });
  res.end(typeof body === 'string' || Buffer.isBuffer(body) ? body : JSON.stringify(body));
};
const bearer = req => (req.headers.authorization || '').replace(/^Bearer /, '');
const own = req => (tls ? 'https://' : 'http://') + req.headers.host;
const live = name => [...sessions.values()].filter(s => s.name === name && s.on && s.socket);

function api(req, res, u, b) {
  const p = u.pathname, post = req.method === 'POST';
  let m;
  if (post && p === '/api/link') {
    if (!b.p || !b.s) return send(res, 400, {});
    links.set(b.p, { s: b.s });
    const url = own(req) + '/link/' + encodeURIComponent(b.p);
    console.log('승인 화면: ' + url);      // 브라우저를 못 여는 곳에서는 이 주소를 직접 연다
    return send(res, 200, { url });
  }
  if (req.method === 'GET' && (m = p.match(/^\/link\/([^/]+)$/))) {   // 사용자가 브라우저로 여는 승인 화면
    const l = links.get(decodeURIComponent(m[1]));
    if (!l) return send(res, 404, '<p>없는 요청이에요</p>', 'text/html; charset=utf-8');
    const deny = u.searchParams.get('deny');
    if (deny) l.why = deny;
    else { l.name = u.searchParams.get('name') || channel; l.key = rand(); keys.set(l.key, l.name); revoked.delete(l.name); }
    return send(res, 200, deny ? '<p>거절했어요</p>' : '<p>' + l.name + ' 채널을 허락했어요. 창을 닫아도 돼요.</p>', 'text/html; charset=utf-8');
  }
  if (req.method === 'GET' && (m = p.match(/^\/api\/link\/([^/]+)$/))) {
    const id = decodeURIComponent(m[1]), l = links.get(id);
    if (!l || l.s !== u.searchParams.get('s')) return send(res, 200, { gone: true });
    if (l.key) { links.delete(id); return send(res, 200, { ok: true, key: l.key, name: l.name }); }
    if (l.why) { links.delete(id); return send(res, 200, { ok: false, why: l.why }); }
    return send(res, 200, {});
  }
  if (post && p === '/api/unlink') { keys.delete(bearer(req)); return send(res, 200, {}); }
  if (post && p === '/api/session') {
    const name = keys.get(bearer(req));
    if (!name) return send(res, 401, {});
    if (revoked.has(name)) return send(res, 409, {});
    const t = rand();
    sessions.set(t, { name, key: bearer(req) });
    return send(res, 200, { url: own(req) + '/?t=' + t, name });
  }
  if (post && p === '/api/subscribe') {
    const s = subs.get(b.sessionKey);
    if (!s || keys.get(bearer(req)) !== s.name) return send(res, 200, { ok: 0 });
    s.on = true;
    return send(res, 200, { ok: 1 });
  }
  // 플랫폼 쪽 — 시청자와 스트리머를 대신한다
  const name = b.name || channel;
  if (post && p === '/chat') return send(res, 200, { sent: live(name).map(s => s.socket.emit('CHAT', { profile: { nickname: b.nick }, content: b.text, emojis: b.emojis || {} })).length });
  if (post && p === '/donation') return send(res, 200, { sent: live(name).map(s => s.socket.emit('DONATION', { donatorNickname: b.nick, payAmount: String(b.amount), donationText: b.text, emojis: b.emojis || {} })).length });
  if (post && p === '/revoke') { revoked.add(name); return send(res, 200, { sent: live(name).map(s => s.socket.emit('SYSTEM', { type: 'revoked' })).length }); }
  if (post && p === '/drop') return send(res, 200, { sent: live(name).map(s => s.socket.disconnect(true)).length });
  if (req.method !== 'GET') return send(res, 404, {});
  const file = path.join(root, path.normalize(decodeURIComponent(p)).replace(/^([/\\]|\.\.)+/, ''));
  fs.readFile(file, (e, d) => e ? send(res, 404, {}) : send(res, 200, d, /\.json$/.test(file) ? 'application/json' : 'application/octet-stream'));
}

const handler = (req, res) => {
  let body = '';
  req.on('data', d => body += d);
  req.on('end', () => {
    let b = {};
    try { b = body ? JSON.parse(body) : {}; } catch { return send(res, 400, {}); }
    api(req, res, new URL(req.url, 'http://x'), b);
  });
};
const server = tls ? https.createServer(tls, handler) : http.createServer(handler);
const ping = +arg('ping', 25000);     // 하트비트 간격 — 그 절반 안에 ping이 안 오면 끊는다
const io = new Server(server, { allowEIO3: true, transports: ['websocket'], pingInterval: ping, pingTimeout: ping / 2 });
io.on('connection', socket => {
  const s = sessions.get(socket.handshake.query.t);
  if (!s) return socket.disconnect(true);
  const sessionKey = rand();
  s.socket = socket; subs.set(sessionKey, s);
  socket.on('disconnect', () => { subs.delete(sessionKey); s.socket = null; });
  socket.emit('SYSTEM', { type: 'connected', data: { sessionKey } });
});
server.listen(+arg('port', 0), '127.0.0.1', () => console.log((tls ? 'https://localhost:' : 'http://127.0.0.1:') + server.address().port));
