/*
 * Base for the test classes. It gives each fact a freshly deleted config file and captures console
 * output in Log, then loads the plug-ins and world on demand. Dispose destroys the loaded
 * plug-ins, steps a frame so the destroys take effect, and restores the console.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Example;
using NordCastCrafting;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Loads the plug-in and a world as the example does, from a fresh config file, and captures the
/// log. Like the game, the prefabs and the libraries' state live on for the whole run.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected const string ServerConfigPath = "server.cfg";
    /// <summary>
    /// This is the file the plug-in binds. Deleting it in the constructor means every fact starts
    /// from defaults unless Load writes text into it.
    /// </summary>
    private static readonly string ConfigPath = Path.GetFullPath("BepInEx/config/cyvenex.nordcastcrafting.cfg");
    private readonly TextWriter _console = Console.Out;
    protected readonly StringWriter Log = new StringWriter();
    protected Plugin Plugin;

    protected PluginTest()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.Delete(ConfigPath);
        Console.SetOut(Log);
    }

    protected ObjectDB Load(string config = null, bool dualSwords = true)
    {
        if (config != null)
        {
            File.WriteAllText(ConfigPath, config);
        }

        // Passing false for dualSwords loads without the dual swords mod.
        Plugin = GameWorld.LoadPlugins(dualSwords);
        return GameWorld.LoadWorld();
    }

    protected static void Reapply()
    {
        RecipeStationSwap.ApplyConfiguredStations();
        GameWorld.StepFrames();
    }

    protected static Recipe RecipeFor(ObjectDB database, string output) => database.m_recipes.First(recipe => recipe.m_item.name == output);

    protected static CookingStation Foundry() => GameWorld.Prefab("piece_FrostFoundry").GetComponent<CookingStation>();

    /// <summary>
    /// Splitting on the text gives one more piece than there are occurrences; for example, "a x b
    /// x" split on "x" gives three pieces, so the count is 2.
    /// </summary>
    protected int Count(string text) => Log.ToString().Split(text).Length - 1;

    public void Dispose()
    {
        // The dual swords mod is taken out of the Chainloader registry so that the next fact can
        // load it again.
        if (Chainloader.PluginInfos.Remove(DualSwordsMod.Guid, out var dualSwords))
        {
            UnityEngine.Object.Destroy(dualSwords.Instance.gameObject);
        }

        if (Plugin != null)
        {
            UnityEngine.Object.Destroy(Plugin.gameObject);
        }

        Frame.Step();
        Console.SetOut(_console);
    }
}
