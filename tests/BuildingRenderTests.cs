/*
 * Checks the client building renderer: like wall pieces in one cell are drawn through one merged
 * proxy, and that proxy is dropped when a piece is damaged, when the camera passes the LOD range,
 * when a registered material modifier acts, or when the option is turned off. It also checks
 * fragments and the benchmark run. Every test opens a PluginHost in a using declaration, so the
 * plugin is torn down when the test ends. Scene builds the world and pieces and then runs 30
 * frames, and every later rebuild is also given 30 frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace BlastedSwimmingTarredBugFix.Tests;

public class BuildingRenderTests
{
    /// <summary>
    /// Set by each Scene call and moved by the LOD case, so every test works with the camera of its
    /// own scene.
    /// </summary>
    private static Camera _camera;

    // A world with a local player and a camera, then like wall pieces two units apart in one cell, each drawing one
    // shared triangle with one piece material. With snow the game's material manager writes each piece's snow level
    // into its renderer's property block after the session has started.
    private static List<WearNTear> Scene(int count, bool snow = true, bool lod = false, Type extra = null)
    {
        GameObject world = PluginHost.AddWorld();
        if (snow) world.AddComponent<MaterialMan>();
        new GameObject("Player", typeof(ZNetView), typeof(Player));
        _camera = new GameObject("Main Camera").AddComponent<Camera>();
        _camera.transform.position = new Vector3(9f, 1f, -3f);
        EngineLoop.RunFrame();
        // Every piece shares this one triangle, so a merge of n pieces holds 3n vertices and 3n
        // indices.
        var mesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, triangles = new[] { 0, 1, 2 } };
        var material = new Material(Shader.Find("Custom/Piece"));
        var pieces = new List<WearNTear>();
        for (int i = 0; i < count; i++)
        {
            var root = new GameObject("woodwall");
            // Pieces sit at x = 0, 2, 4 and so on, so nine of them span x = 0 to 16, and the
            // camera at x = 9 faces their middle.
            root.transform.position = new Vector3(2f * i, 1f, 1f);
            root.AddComponent<ZNetView>();
            if (extra != null) root.AddComponent(extra);
            WearNTear wear = root.AddComponent<WearNTear>();
            wear.m_new = new GameObject("new");
            wear.m_new.transform.SetParent(root.transform, false);
            wear.m_new.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer body = wear.m_new.AddComponent<MeshRenderer>();
            body.sharedMaterial = material;
            // With lod, the body is the only renderer of a single LOD level; the LOD case moves
            // the camera back to z = -60 to go past it.
            if (lod) root.AddComponent<LODGroup>().size = 4f;
            if (lod) root.GetComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { body }) });
            pieces.Add(wear);
        }
        // The tests count on 30 frames being enough for the cell to be found and merged before
        // they assert.
        EngineLoop.RunFrames(30);
        return pieces;
    }

    /// <summary>
    /// A merged piece keeps its renderer but with forceRenderingOff set, so only the proxy draws
    /// it.
    /// </summary>
    private static bool Merged(WearNTear wear) => wear.m_new.GetComponent<MeshRenderer>().forceRenderingOff;

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so a proxy that has only been switched
    /// off still counts; the bool check drops destroyed ones.
    /// </summary>
    private static GameObject[] Proxies() => Resources.FindObjectsOfTypeAll<GameObject>()
        .Where(g => g && g.name == "Blasted building cell").ToArray();

    /// <summary>
    /// True while any Harmony patch with the client rendering owner id is installed; used to show
    /// that turning the option off also unpatches.
    /// </summary>
    private static bool SessionPatched() => Harmony.GetAllPatchedMethods()
        .Any(m => Harmony.GetPatchInfo(m).Owners.Contains("zenritor.blastedswimmingtarredbugfix.ClientBuildingRendering"));

    /// <summary>
    /// BepInEx's Bind returns the entry already bound under the same section and key, so setting
    /// Value here drives the plugin's own option; the default false only applies to a new key.
    /// </summary>
    private static ConfigEntry<bool> Option(PluginHost host, string key) => host.Plugin.Config.Bind("Client rendering", key, false, "");

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LikePiecesInACellDrawThroughOneProxyUntilChangedOrTurnedOff(bool lod)
    {
        using var host = new PluginHost();
        List<WearNTear> pieces = Scene(9, lod: lod);
        GameObject proxy = Assert.Single(Proxies());
        Assert.True(proxy.activeSelf);
        Mesh merged = proxy.GetComponentsInChildren<MeshFilter>().Single(filter => filter.name == "Blasted building mesh").sharedMesh;
        // Nine pieces of one triangle each give 9 × 3 = 27 vertices and 27 indices, and the merged
        // mesh is not kept readable.
        Assert.Equal((27, 27u, false), (merged.vertexCount, merged.GetIndexCount(0), merged.isReadable));
        Assert.All(pieces, wear => Assert.True(Merged(wear)));
        if (lod)
        {
            // Past the pieces' LOD distance the camera sees the pieces themselves.
            _camera.transform.position = new Vector3(9f, 1f, -60f);
            EngineLoop.RunFrame();
            Assert.False(proxy.activeSelf);
            Assert.DoesNotContain(pieces, Merged);
            // Puts the camera back so the rest of the test runs like the non-LOD case.
            _camera.transform.position = new Vector3(9f, 1f, -3f);
        }

        // Without a worn model a damaged piece shows no body: its group goes back to the pieces at once, and the
        // other eight are merged again once the cell is rebuilt.
        pieces[0].SetHealthVisual(0.5f, false);
        // Unity's bool operator reports a destroyed object as false, so the proxy goes away at
        // once, within the same frame.
        Assert.False(proxy);
        Assert.DoesNotContain(pieces, Merged);
        EngineLoop.RunFrames(30);
        proxy = Assert.Single(Proxies());
        // pieces[0] is skipped: it stays damaged and is drawn by itself.
        Assert.All(pieces.Skip(1), wear => Assert.True(Merged(wear)));

        Assert.True(SessionPatched());
        // One frame after the option is turned off, the proxy is gone, every renderer is back on
        // and the patches are removed.
        Option(host, "Building render mode").Value = false;
        EngineLoop.RunFrame();
        Assert.False(proxy);
        Assert.DoesNotContain(pieces, Merged);
        Assert.False(SessionPatched());
        Assert.DoesNotContain("Keeping", host.Log);
    }

    [Fact]
    public void MergedPieceBreaksIntoFragmentsOnlyWhileItsVisibilityStandInIsSeen()
    {
        using var host = new PluginHost();
        List<WearNTear> pieces = Scene(8);
        // The proxy draws the merged pieces, so their own renderers stay culled; each has a stand-in, culled too.
        MeshRenderer[] StandIns() => Resources.FindObjectsOfTypeAll<MeshRenderer>().Where(r => r && r.name == "Blasted fragment visibility").ToArray();
        int Fragments() => Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g && g.name == "new" && !g.transform.parent);
        Assert.Equal(8, StandIns().Length);
        pieces[0].RPC_CreateFragments(0L);
        Assert.Equal(0, Fragments());

        EngineLoop.RunFrames(30);
        Array.ForEach(StandIns(), r => r.SetVisible(true));
        pieces[1].RPC_CreateFragments(0L);
        Assert.Equal(1, Fragments());
    }

    [Fact]
    public void BenchmarkMeasuresOffOnOffThenClearsItsOption()
    {
        using var host = new PluginHost();
        // Without snow the scene has no MaterialMan.
        Scene(9, snow: false);
        MessageHud hud = new GameObject("Hud").AddComponent<MessageHud>();
        hud.m_messageCenterText = hud.gameObject.AddComponent<TMP_Text>();
        ConfigEntry<bool> benchmark = Option(host, "Building render benchmark");
        benchmark.Value = true;
        // The run spans 3600 frames, and the On phase's summary counts 900 of them; where draw
        // counts and GPU times cannot be measured, the log reports them as unavailable.
        EngineLoop.RunFrames(3600);
        Assert.Contains("survey: Building survey: 9 world structures, 9 with eligible geometry", host.Log);
        Assert.Contains("summary phase=On color=True frames=900", host.Log);
        Assert.Contains("sceneDraws(avg/median)=unavailable gpuMs(avg/p95)=unavailable gpuSamples=0 coverage=merged", host.Log);
        Assert.Contains("blasted_batchbench complete.", host.Log);
        Assert.StartsWith("Building benchmark complete.", hud.m_lastMessage);
        // The benchmark turns its own option back off when it ends.
        Assert.False(benchmark.Value);
    }

    public class Paint : MonoBehaviour { }
    public abstract class AbstractPaint : MonoBehaviour { }

    [Fact]
    public void RegisteredModifierDropsItsPiecesGroupBeforeChangingMaterials()
    {
        using var host = new PluginHost();
        // Registration rejects an abstract type and a component that is not a MonoBehaviour, both
        // with ArgumentException.
        Assert.Throws<ArgumentException>(() => BuildingRenderCompatibility.RegisterMaterialModifier(typeof(AbstractPaint)));
        Assert.Throws<ArgumentException>(() => BuildingRenderCompatibility.RegisterMaterialModifier(typeof(MeshRenderer)));
        // The registration is disposed when this block ends.
        using (BuildingRenderCompatibility.RegisterMaterialModifier(typeof(Paint)))
        {
            List<WearNTear> pieces = Scene(8, snow: false, extra: typeof(Paint));
            GameObject proxy = Assert.Single(Proxies());
            // The piece's own component is not a registered modifier: nothing happens.
            BuildingRenderCompatibility.BeforeMaterialsChange(pieces[0]);
            Assert.True(proxy);
            // Called with the registered component itself, it drops the proxy at once and hands
            // all eight pieces back to their own renderers before the materials change.
            BuildingRenderCompatibility.BeforeMaterialsChange(pieces[0].GetComponent<Paint>());
            Assert.False(proxy);
            Assert.DoesNotContain(pieces, Merged);
            EngineLoop.RunFrames(30);
            // After 30 frames the cell has been built again.
            Assert.Single(Proxies());
        }
    }
}
