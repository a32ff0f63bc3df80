// The host example: does BepInEx's part (creates the plugin's GameObject and adds the plugin, which
// runs Awake) and the engine's part (runs a few frames: Start, Update, LateUpdate), then destroys the
// plugin (OnDestroy). The plugin's log goes to the console.
using BlastedSwimmingTarredBugFix;
using UnityEngine;

var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<LiquidStuckFixPlugin>();
EngineLoop.RunFrames(3);
Object.Destroy(manager);
