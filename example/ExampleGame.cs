/*
 * The host's part, as the mod loader does it: creates the loader's object and adds the plugin to
 * it, which runs the plugin's Awake.
 */
using AbsolutePeakEmote;
using UnityEngine;

namespace Example;

/// <summary>
/// Lädt das Plugin wie der Mod-Loader.
/// </summary>
public sealed class ExampleGame
{
    public ExampleGame()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }
}
