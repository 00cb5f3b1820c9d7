// window.nuages: app
