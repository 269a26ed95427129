// Working replacement of the map service's contributions server, which cannot be reached here.
//   node stubs/contributions-server.js [port]   listens on 127.0.0.1 (default 8787) for
//     POST /api/contributions with "Authorization: Bearer <invitation>" and a gzip JSON array of captures.
//   node stubs/contributions-server.js invite <host:port> <dimension> [--stream] [--minutes N]
//     prints an invitation signed with the same secret.
// The secret and the stored submissions live in stubs/data/ (git-ignored), or CONTRIBUTIONS_DATA.
const crypto = require('crypto')
const fs = require('fs')
const http = require('http')
const path = require('path')
const zlib = require('zlib')

const dataFolder = process.env.CONTRIBUTIONS_DATA || path.join(__dirname, 'data')
const sign = (part) => crypto.createHmac('sha256', secret()).update(part).digest('base64url')

// The signing secret, made on first use.
function secret () {
  const file = path.join(dataFolder, 'secret')
  fs.mkdirSync(dataFolder, { recursive: true })
  try { fs.writeFileSync(file, crypto.randomBytes(32).toString('hex'), { flag: 'wx' }) } catch (error) { if (error.code !== 'EEXIST') throw error }
  return fs.readFileSync(file, 'utf8')
}

// The invitation's claims when its signature holds and it has not expired; null otherwise.
function verify (authorization) {
  const [part, signature, ...rest] = (authorization || '').replace(/^Bearer /, '').split('.')
  if (!part || !signature || rest.length || signature.length !== 43 || !crypto.timingSafeEqual(Buffer.from(signature), Buffer.from(sign(part)))) return null
  try {
    const claims = JSON.parse(Buffer.from(part, 'base64url').toString('utf8'))
    return claims.expires > Date.now() ? claims : null
  } catch { return null }
}

function serve (port) {
  http.createServer((request, response) => {
    const answer = (status, body) => response.writeHead(status, { 'Content-Type': 'application/json' }).end(JSON.stringify(body))
    if (request.method !== 'POST' || request.url !== '/api/contributions') return answer(404, { error: 'not found' })
    const invite = verify(request.headers.authorization)
    if (!invite) return answer(401, { error: 'invalid or expired invitation' })
    const body = []
    request.on('data', (chunk) => body.push(chunk)).on('end', () => {
      let captures
      try { captures = JSON.parse(zlib.gunzipSync(Buffer.concat(body))) } catch { return answer(400, { error: 'body is not gzip JSON' }) }
      if (!Array.isArray(captures) || !captures.length || !captures.every((capture) => capture?.dimension === invite.dimension && capture.columns?.length === 256)) return answer(400, { error: 'captures do not match the invitation' })
      const id = crypto.randomUUID()
      fs.mkdirSync(path.join(dataFolder, 'submissions'), { recursive: true })
      fs.writeFileSync(path.join(dataFolder, 'submissions', `${id}.json`), JSON.stringify({ id, address: invite.address, dimension: invite.dimension, scope: invite.scope ?? null, receivedAt: new Date().toISOString(), captures }))
      answer(201, { id })
    })
  }).listen(port, '127.0.0.1', () => console.log(`Contributions server on http://127.0.0.1:${port}/api/contributions`))
}

const args = process.argv.slice(2)
if (args[0] === 'invite') {
  const minutes = args.includes('--minutes') ? Number(args[args.indexOf('--minutes') + 1]) : 60
  const claims = { address: args[1], dimension: args[2], expires: Date.now() + minutes * 60_000, ...(args.includes('--stream') ? { scope: 'stream' } : {}) }
  const part = Buffer.from(JSON.stringify(claims)).toString('base64url')
  console.log(`${part}.${sign(part)}`)
} else serve(Number(args[0] || 8787))
