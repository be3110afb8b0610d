// Stand-in for the add-on's gui-experimental.cjs, a script the host editor loads (outside code).
