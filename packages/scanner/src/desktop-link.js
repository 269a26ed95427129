'use strict'
// Signs the Microsoft account in for the window: prints DESKTOP_DEVICE_CODE <code> while waiting
// for the user, then DESKTOP_PROFILE <name>. The tokens go to the window's vault, under the same
// flow and username that the scan uses, so the scan reuses them.
const { Authflow, Titles } = require('prismarine-auth')
const vaultCache = require('./desktop-vault')

const authflow = new Authflow('minemaps-desktop', vaultCache, { flow: 'live', authTitle: Titles.MinecraftNintendoSwitch, deviceType: 'Nintendo' }, (response) => console.log(`DESKTOP_DEVICE_CODE ${response.user_code}`))

authflow.getMinecraftJavaToken({ fetchProfile: true })
  .then(({ profile }) => {
    if (!profile?.name) throw new Error('no Minecraft profile')
    console.log(`DESKTOP_PROFILE ${profile.name}`)
    process.exit(0)
  })
  .catch((error) => {
    console.log(`Sign-in failed: ${error.message}`)
    process.exit(1)
  })
