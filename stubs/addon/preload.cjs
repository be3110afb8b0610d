// Stand-in for the add-on's preload.cjs, a script the host editor loads (outside code).
