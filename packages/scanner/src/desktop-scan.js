'use strict'
// Bounded scan of a Minecraft server for the window. Each chunk column that loads is kept as
// SCANNER_OUTPUT/MC_WORLD_ID/<dimension>/<chunkX>_<chunkZ>.ndjson and reported as
// "Saved <dimension> chunk <x>,<z>"; with MC_DESKTOP_STREAM_INVITE set it is also sent to the map
// service. The scan ends on a "stop" line, at MC_SCAN_DURATION_SECONDS or at MC_SCAN_MAX_CHUNKS.
const fs = require('fs')
const path = require('path')
const readline = require('readline')
const zlib = require('zlib')
const mineflayer = require('mineflayer')
const vaultCache = require('./desktop-vault')

const env = process.env
const maxChunks = Number(env.MC_SCAN_MAX_CHUNKS)
const deadline = Date.now() + Number(env.MC_SCAN_DURATION_SECONDS) * 1000
const endpoint = env.CONTRIBUTIONS_ENDPOINT || 'https://uploads.example/api/contributions'
const airNames = new Set(['air', 'cave_air', 'void_air'])
const saved = new Set()
const sending = new Set()
let bot
let finishing = false

function connect () {
  let signedIn = env.MC_AUTH !== 'microsoft'
  bot = mineflayer.createBot({ host: env.MC_HOST, port: Number(env.MC_PORT), username: env.MC_USERNAME, auth: env.MC_AUTH, profilesFolder: vaultCache, onMsaCode: (response) => console.log(`DESKTOP_DEVICE_CODE ${response.user_code}`) })
  bot._client.once('session', () => { signedIn = true })
  bot.once('spawn', () => { if (!finishing) console.log('Connected.') })
  bot.on('chunkColumnLoad', (corner) => save(bot, corner.x >> 4, corner.z >> 4))
  // Connection errors carry a syscall and end in 'end'; any other error before the session is the sign-in's.
  bot.on('error', (error) => {
    if (signedIn || error.syscall) return
    console.log(`Sign-in failed: ${error.message}`)
    process.exit(1)
  })
  bot.on('end', (reason) => {
    if (finishing || Date.now() >= deadline) return
    console.log(`Reconnecting… (${reason})`)
    setTimeout(connect, 5000)
  })
}

// Writes one chunk column as its capture file, replacing an earlier one through a temporary file.
function save (bot, chunkX, chunkZ) {
  const column = bot.world.getColumn(chunkX, chunkZ)
  const game = bot.game.dimension.includes(':') ? bot.game.dimension : `minecraft:${bot.game.dimension}`
  const dimension = game.replace(/:/g, '_')
  const key = `${dimension} chunk ${chunkX},${chunkZ}`
  if (!column || finishing || (saved.size >= maxChunks && !saved.has(key))) return
  const minY = bot.game.minY
  const maxY = minY + bot.game.height - 1
  const columns = []
  for (let z = 0; z < 16; z++) {
    for (let x = 0; x < 16; x++) {
      let top = null
      for (let y = maxY; y >= minY && !top; y--) {
        const name = bot.registry.blocksByStateId[column.getBlockStateId({ x, y, z })]?.name
        if (name && !airNames.has(name)) top = { name, y }
      }
      columns.push(top)
    }
  }
  const capture = { dimension, chunkX, chunkZ, minY, maxY, scannedAt: new Date().toISOString(), columns, prismarine: column.toJson() }
  const file = path.join(env.SCANNER_OUTPUT, env.MC_WORLD_ID, dimension, `${chunkX}_${chunkZ}.ndjson`)
  fs.mkdirSync(path.dirname(file), { recursive: true })
  fs.writeFileSync(file + '.tmp', JSON.stringify(capture) + '\n')
  fs.renameSync(file + '.tmp', file)
  saved.add(key)
  console.log(`Saved ${key}`)
  if (env.MC_DESKTOP_STREAM_INVITE) share(capture)
  if (saved.size >= maxChunks) finish()
}

// Sends one saved chunk to the map service as the window submits a capture.
function share (capture) {
  const request = fetch(endpoint, { method: 'POST', headers: { Authorization: `Bearer ${env.MC_DESKTOP_STREAM_INVITE}`, 'Content-Type': 'application/gzip' }, body: zlib.gzipSync(JSON.stringify([capture])) })
    .then((response) => { if (!response.ok) console.log(`Live sharing failed: HTTP ${response.status}`) })
    .catch((error) => console.log(`Live sharing failed: ${error.message}`))
    .finally(() => sending.delete(request))
  sending.add(request)
}

function finish () {
  if (finishing) return
  finishing = true
  console.log('Finishing bounded scan…')
  bot.end()
  Promise.allSettled([...sending]).then(() => setTimeout(() => process.exit(0), 250))
}

readline.createInterface({ input: process.stdin }).on('line', (line) => { if (line.trim() === 'stop') finish() })
setTimeout(finish, Math.max(0, deadline - Date.now()))
connect()
