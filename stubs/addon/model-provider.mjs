// Stand-in for the add-on's model-provider.mjs, a script the host editor loads (outside code).
