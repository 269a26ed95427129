'use strict'
// prismarine-auth's cache factory backed by the window's vault helper: cache name N is read with
// "$MC_DESKTOP_VAULT" --vault read N (JSON on standard output) and written with
// "$MC_DESKTOP_VAULT" --vault write N (JSON on standard input). A non-zero exit throws.
const { execFileSync } = require('child_process')

function vault (action, cacheName, input) {
  return execFileSync(process.env.MC_DESKTOP_VAULT, ['--vault', action, cacheName], { input, encoding: 'utf8', stdio: ['pipe', 'pipe', 'inherit'] })
}

module.exports = ({ cacheName }) => ({
  async getCached () {
    if (this.cache === undefined) this.cache = JSON.parse(vault('read', cacheName) || '{}')
    return this.cache
  },
  async setCached (cached) {
    vault('write', cacheName, JSON.stringify(cached))
    this.cache = cached
  },
  async setCachedPartial (cached) {
    await this.setCached({ ...(await this.getCached()), ...cached })
  },
  async reset () {
    await this.setCached({})
    return {}
  }
})
