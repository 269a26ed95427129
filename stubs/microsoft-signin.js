// Stand-in for Microsoft's, Xbox Live's and Minecraft services' sign-in, which cannot be reached
// here. Preloaded with `node --require`, it answers prismarine-auth's 'live' device-code flow in
// process: a fresh random user code, one pending poll, then random tokens valid for a day and the
// profile { id, name } with the name from SIGNIN_STANDIN_PLAYER (default StandInPlayer). Anything
// else on those hosts is a 404; every other URL goes to the real fetch.
const crypto = require('crypto')

const realFetch = globalThis.fetch
const polls = new Map()
const random = (bytes = 24) => crypto.randomBytes(bytes).toString('base64url')
const notAfter = () => new Date(Date.now() + 86_400_000).toISOString()
const json = (body, status = 200) => new Response(JSON.stringify(body), { status, headers: { 'Content-Type': 'application/json' } })
const xboxToken = (DisplayClaims) => json({ IssueInstant: new Date().toISOString(), NotAfter: notAfter(), Token: random(), DisplayClaims })
const liveToken = () => json({ token_type: 'bearer', expires_in: 86400, scope: 'service::user.auth.xboxlive.com::MBI_SSL', access_token: random(), refresh_token: random(), user_id: random(8) })

const routes = {
  'login.live.com/oauth20_connect.srf': () => {
    const deviceCode = random()
    polls.set(deviceCode, 0)
    return json({ device_code: deviceCode, user_code: crypto.randomBytes(4).toString('hex').toUpperCase(), verification_uri: 'https://www.microsoft.com/link', expires_in: 900, interval: 1 })
  },
  'login.live.com/oauth20_token.srf': (body) => {
    if (body.get('grant_type') === 'refresh_token') return liveToken()
    const count = polls.get(body.get('device_code'))
    if (count === undefined) return json({ error: 'expired_token', error_description: 'Unknown device code.' }, 400)
    polls.set(body.get('device_code'), count + 1)
    return count === 0 ? json({ error: 'authorization_pending', error_description: 'Waiting for the user.' }, 400) : liveToken()
  },
  'user.auth.xboxlive.com/user/authenticate': () => xboxToken({ xui: [{ uhs: random(8) }] }),
  'device.auth.xboxlive.com/device/authenticate': () => xboxToken({ xdi: { did: random(8) } }),
  'title.auth.xboxlive.com/title/authenticate': () => xboxToken({ xti: { tid: '2037747551' } }),
  'xsts.auth.xboxlive.com/xsts/authorize': () => xboxToken({ xui: [{ xid: String(crypto.randomInt(1e9)), uhs: random(8), gtg: player() }] }),
  'api.minecraftservices.com/authentication/login_with_xbox': () => json({ username: crypto.randomUUID(), roles: [], access_token: random(), token_type: 'Bearer', expires_in: 86400 }),
  'api.minecraftservices.com/minecraft/profile': () => json({ id: crypto.createHash('md5').update(player()).digest('hex'), name: player() })
}
const hosts = new Set(Object.keys(routes).map((route) => route.split('/')[0]))

function player () { return process.env.SIGNIN_STANDIN_PLAYER || 'StandInPlayer' }

globalThis.fetch = async (input, init = {}) => {
  const url = new URL(typeof input === 'string' || input instanceof URL ? input : input.url)
  if (!hosts.has(url.hostname)) return realFetch(input, init)
  const route = routes[url.hostname + url.pathname]
  return route ? route(new URLSearchParams(typeof init.body === 'string' ? init.body : '')) : json({ error: 'Not Found' }, 404)
}
