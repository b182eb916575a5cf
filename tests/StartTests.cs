/*
 * Checks the plugin's start-up: the patch count and the default cfg keys, carrying settings over
 * from the old cfg file, disabling an earlier copy of the plugin, throttled reporting of swallowed
 * exceptions, and Unity's stack trace settings. Applied reads the patch count from the single
 * summary log line. OldCopy is a small plugin under the old id that patches one method, so the
 * test can check what happens to its patches.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Tests;

public class StartTests
{
    /// <summary>
    /// Single throws if there is no summary line or more than one. For a line containing "loaded:
    /// 42 patches applied, 0 failed." it returns 42.
    /// </summary>
    private static int Applied() =>
        int.Parse(Run.Log.Single(l => l.Contains(" patches applied, ")).Split("loaded: ")[1].Split(' ')[0]);

    [Fact]
    public void LoadAppliesEveryGroupAndASwitchedOffGroupIsLeftOut()
    {
        var run = Run.Start();
        Assert.True(Run.Logged(" patches applied, 0 failed."));
        int all = Applied();
        var cfg = File.ReadAllText(run.CfgPath);
        // The written cfg must hold each of these keys with a value.
        foreach (var key in new[] { "EnemyTrackerFix", "ConnectionTimeoutSeconds", "PupilSizeMessageLimit", "ToggleMuteShowIndicator", "VoiceLogCrashFix" })
            Assert.Contains(key + " = ", cfg);

        // A fresh run with GrabBeamAntispam off applies five fewer patches, and none fail.
        Run.Start(Run.Settings("Fixes.GrabBeamAntispam = false"));
        Assert.Equal(all - 5, Applied());
        Assert.True(Run.Logged(" 0 failed."));
    }

    [Fact]
    public void OldSettingsAreCarriedOverAndANewFileIsNeverOverwritten()
    {
        // The old-id cfg turns InstantGrabBeam off, and that setting is copied into the new file.
        // When a new file already exists, it wins, nothing is reported as kept, and two more
        // patches apply.
        void Old(string dir) => File.WriteAllText(Path.Combine(dir, Run.OldGuid + ".cfg"), "[Fixes]\nInstantGrabBeam = false\n");
        var run = Run.Start(Old);
        Assert.True(Run.Logged("Kept your settings from the old settings file."));
        Assert.Contains("InstantGrabBeam = false", File.ReadAllText(run.CfgPath));
        int without = Applied();

        run = Run.Start(dir => { Old(dir); File.WriteAllText(Path.Combine(dir, Run.Guid + ".cfg"), "[Fixes]\nInstantGrabBeam = true\n"); });
        Assert.False(Run.Logged("Kept your settings"));
        Assert.Contains("InstantGrabBeam = true", File.ReadAllText(run.CfgPath));
        Assert.Equal(without + 2, Applied());
    }

    [Fact]
    public void ASecondCopyUnderTheEarlierIdIsUnpatchedAndDisabled()
    {
        // Prepare followed by Load puts OldCopy's assembly through the Chainloader with the
        // plugin. Afterwards the old copy is disabled, its version appears in the log, and no
        // patch owned by the old id remains.
        Run.Prepare().Load(false, typeof(OldCopy).Assembly);
        var old = Chainloader.PluginInfos[Run.OldGuid];
        Assert.False(old.Instance.enabled);
        Assert.True(Run.Logged("(1.3.8) is installed too"));
        Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(Run.OldGuid));
    }

    [Fact]
    public void ASwallowedExceptionIsLoggedAtItsFirstAndEveryThousandthReport()
    {
        Run.Start();
        var eyes = Run.Make<PlayerEyes>();
        var gone = new GameObject("grabbed").transform;
        Object.Destroy(gone.gameObject);
        // The same destroyed transform is passed 1000 times. Only two reports are logged, at count
        // 1 and at count 1000.
        for (int i = 0; i < 1000; i++) eyes.LookAtTransform(gone, false);
        var reports = Run.Log.Where(l => l.Contains("Suppressed exception in PlayerEyes.LookAtTransform")).ToList();
        Assert.Equal(2, reports.Count);
        Assert.Contains("(1 so far)", reports[0]);
        Assert.Contains("(1000 so far)", reports[1]);
    }

    [Fact]
    public void InfoAndWarningLoseTheirStackTracesErrorsKeepThem()
    {
        Run.Start();
        // Log and Warning messages get no stack trace, while Error keeps script-only traces.
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Log));
        Assert.Equal(StackTraceLogType.None, Application.GetStackTraceLogType(LogType.Warning));
        Assert.Equal(StackTraceLogType.ScriptOnly, Application.GetStackTraceLogType(LogType.Error));
    }
}

/// <summary>An earlier copy of the plugin, loaded under the earlier id, that patches under that id.</summary>
[BepInEx.BepInPlugin(Run.OldGuid, "old copy", "1.3.8")]
public class OldCopy : BepInEx.BaseUnityPlugin
{
    /// <summary>
    /// The patch is registered under OldGuid, so unpatching by owner id can be seen in the patch
    /// info.
    /// </summary>
    private void Awake() => new HarmonyLib.Harmony(Run.OldGuid).Patch(
        HarmonyLib.AccessTools.Method(typeof(SpectateCamera), "StopSpectate"),
        finalizer: new HarmonyLib.HarmonyMethod(typeof(OldCopy), nameof(Finalizer)));

    /// <summary>
    /// A Harmony finalizer that returns null swallows any exception thrown by StopSpectate.
    /// </summary>
    private static System.Exception Finalizer() => null;
}
