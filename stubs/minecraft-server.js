// Stand-in for a Minecraft server: the npm package flying-squid with its default settings, but in
// offline mode on 127.0.0.1, a generated world kept in memory and a small view distance, so that a
// scan has chunks to observe. Usage: node stubs/minecraft-server.js [port] (default 25565).
const mcServer = require('flying-squid')
const defaults = require('flying-squid/config/default-settings.json')

mcServer.createMCServer({ ...defaults, worldFolder: undefined, host: '127.0.0.1', port: Number(process.argv[2] || 25565), 'online-mode': false, logging: false, 'view-distance': 2 })
