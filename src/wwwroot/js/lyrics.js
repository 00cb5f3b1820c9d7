// window.nuages: lyrics
