/*
 * Drives patched game and mod code after Harness.Start and checks its effects: Network's scheduler
 * versus ZenModLib's send loop on a server, idle transform sync, tab sound throttling, ValheimTune
 * during client shutdown, and TeleportEverything's panel key. Call reaches instance methods,
 * including non-public ones, by name through reflection. Tests that set static game state clear it
 * at the end.
 */
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace CrossModCompat.Tests;

public class WorldAndUiTests
{
    /// <summary>
    /// Throws if no method has that name. An exception inside the target comes back wrapped in a
    /// TargetInvocationException and fails the test.
    /// </summary>
    private static void Call(object target, string method, params object[] arguments) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, arguments);

    [Fact]
    public void OnAServerZensSendLoopSitsOutWhileNetworksSchedulerIsOn()
    {
        // Without the server build, the send-loop group reports a client build and stays inactive.
        Harness.Start(("Network", ExpectedBuilds.Network), ("ZenModLib", ExpectedBuilds.ZenModLib));
        Assert.Contains("Network.SendLoop: client build; inactive.", Harness.Lines(LogLevel.Info));

        Harness.Start(ExpectedBuilds.ValheimLinuxServer, ("ZenModLib", ExpectedBuilds.ZenModLib), ("Network", ExpectedBuilds.Network));
        Assert.Contains("Network.SendLoop", Harness.Outcomes.Split(", "));
        ZDOMan manager = new(0);
        // The static counters are read before the call because they may hold counts from earlier
        // tests.
        int served = Network.Sending.PeerSendRate.ServeEveryPeerOnAnInterval.Served, zen = Zen.FixVanilla.Optimizations.OptimizeNetworkZDOManSendToPeers2.Sent;
        Call(manager, "SendZDOToPeers2", 1f);
        // With the scheduler on, Network serves the peers, ZenModLib's count stays the same and
        // the manager's m_sent stays 0.
        Assert.Equal((served + 1, zen, 0), (Network.Sending.PeerSendRate.ServeEveryPeerOnAnInterval.Served, Zen.FixVanilla.Optimizations.OptimizeNetworkZDOManSendToPeers2.Sent, manager.m_sent));
        // Turning the scheduler off hands the send to ZenModLib. Its count rises by one and m_sent
        // becomes 1, while Network's count does not move.
        Network.Network.adaptiveZdoScheduler.Value = Network.Network.Toggle.Off;
        Call(manager, "SendZDOToPeers2", 1f);
        Assert.Equal((served + 1, zen + 1, 1), (Network.Sending.PeerSendRate.ServeEveryPeerOnAnInterval.Served, Zen.FixVanilla.Optimizations.OptimizeNetworkZDOManSendToPeers2.Sent, manager.m_sent));
    }

    [Fact]
    public void IdleSyncSkipsATransformAtRestAndCountsIt()
    {
        Harness.Start();
        Assert.Contains("World.IdleSync: APPLIED; transforms at rest are not synced again.", Harness.Lines(LogLevel.Info));
        GameObject body = new("cart");
        body.AddComponent<ZNetView>().ClaimOwnership();
        ZSyncTransform sync = body.AddComponent<ZSyncTransform>();
        ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
        body.transform.position = new Vector3(1f, 0f, 0f);
        // The first frame after the move writes the position, giving revision 1, and the transform
        // is not yet settled.
        MonoBehaviour.RunFrame();
        Assert.Equal(1u, zdo.m_dataRevision);
        Assert.False(CompatEvents.IsIdleSettled(sync));
        // A second frame without movement leaves the revision at 1 and marks the transform
        // settled.
        MonoBehaviour.RunFrame();
        Assert.Equal(1u, zdo.m_dataRevision);
        Assert.True(CompatEvents.IsIdleSettled(sync));
        Assert.Equal((true, 1, 1L, 2L), CompatEvents.IdleSyncStats());
        // Moving again raises the revision to 2 and clears the settled state.
        body.transform.position = new Vector3(2f, 0f, 0f);
        MonoBehaviour.RunFrame();
        Assert.Equal((2u, false), (zdo.m_dataRevision, CompatEvents.IsIdleSettled(sync)));
        MonoBehaviour.RunFrame();
        // Destroying the object drops it from tracking, so its flag is false and the settled count
        // returns to 0.
        Object.DestroyImmediate(body);
        Assert.Equal((false, 0), (CompatEvents.IsIdleSettled(sync), CompatEvents.IdleSyncStats().Settled));
    }

    [Fact]
    public void ATabsSoundPlaysOncePerFrame()
    {
        Harness.Start();
        Assert.Contains("UI.TabAudio: APPLIED; a tab's sound plays once per frame.", Harness.Lines(LogLevel.Info));
        ButtonSfx tab = new GameObject("tab").AddComponent<ButtonSfx>();
        tab.m_sfxPrefab = new GameObject("sfx_tab");
        // Three clicks within one frame play the sound once. After RunFrame starts a new frame,
        // the next click plays again, giving 2.
        tab.OnClick();
        tab.OnClick();
        tab.OnClick();
        Assert.Equal(1, tab.m_played);
        MonoBehaviour.RunFrame();
        tab.OnClick();
        Assert.Equal(2, tab.m_played);
    }

    [Fact]
    public void ValheimTuneRestsWhileTheClientShutsDown()
    {
        Harness.Start(("ValheimTune", ExpectedBuilds.ValheimTune));
        Assert.Contains("World.ClientShutdown", Harness.Outcomes.Split(", "));
        Game game = new GameObject("game").AddComponent<Game>();
        ZNetScene.instance = new GameObject("scene").AddComponent<ZNetScene>();
        ZNetScene.instance.m_prefabs.Add(new GameObject("Boar"));
        // With one prefab in the scene, Update runs ValheimTune's tuning once.
        Call(game, "Update");
        Assert.Equal(1, ValheimTune.Patches.GameTuning.Tuned);
        // After Shutdown, and with no ZNetScene instance, Update must return without throwing; an
        // exception would fail the test through Call.
        Call(game, "Shutdown", false);
        ZNetScene.instance = null;
        Call(game, "Update");
        Object.DestroyImmediate(game.gameObject);
    }

    [Fact]
    public void TeleportEverythingsPanelIgnoresItsKeyWhileTyping()
    {
        Harness.Start(("TeleportEverything", ExpectedBuilds.TeleportEverything));
        Assert.Contains("UI.PanelInput", Harness.Outcomes.Split(", "));
        Player.m_localPlayer = new GameObject("player").AddComponent<Player>();
        TextInput.instance = new GameObject("text").AddComponent<TextInput>();
        // While text input is visible, the pressed toggle key leaves the panel's visibility
        // unchanged. Once the input is hidden, the same key flips it.
        TextInput.instance.m_visible = true;
        Input.pressed.Add(TeleportEverything.Panel.Toggle);
        bool before = TeleportEverything.Panel.Visible;
        TeleportEverything.Panel.HandleKeys();
        Assert.Equal(before, TeleportEverything.Panel.Visible);
        TextInput.instance.m_visible = false;
        TeleportEverything.Panel.HandleKeys();
        Assert.NotEqual(before, TeleportEverything.Panel.Visible);
        // Clears the pressed key and the text input so this static state does not carry into other
        // tests.
        Input.pressed.Clear();
        TextInput.instance = null;
    }
}
