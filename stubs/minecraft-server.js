// Stand-in for a Minecraft server: the npm package flying-squid in offline mode on 127.0.0.1, a
// small generated world kept in memory and a small view distance, so that a scan has chunks to
// observe. Usage: node stubs/minecraft-server.js [port] (default 25565).
const mcServer = require('flying-squid')

mcServer.createMCServer({
  motd: 'Stand-in server',
  host: '127.0.0.1',
  port: Number(process.argv[2] || 25565),
  'max-players': 10,
  'online-mode': false,
  logging: false,
  gameMode: 1,
  difficulty: 1,
  generation: { name: 'diamond_square', options: { worldHeight: 80 } },
  kickTimeout: 10000,
  plugins: {},
  modpe: false,
  'view-distance': 2,
  'player-list-text': { header: { text: 'Stand-in' }, footer: { text: 'Stand-in' } },
  'everybody-op': false,
  'max-entities': 100,
  version: '1.21.4'
})
