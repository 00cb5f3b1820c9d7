// window.nuages: eq
