// window.nuages: player
