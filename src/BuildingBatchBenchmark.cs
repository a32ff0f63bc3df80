/*
 * Runs a three-phase rendering benchmark that measures frames with building merging off, then on,
 * then off again, and logs a summary for each phase. The caller passes frames one at a time to
 * RecordFrame, which hands each to a BuildingFrameWindow. For each frame the window accepts, it
 * stores the latest draw-call and GPU-time counter readings. After three completed 300-frame
 * windows, FinishWindow writes the phase summary and advances Stage, which WantsMerge exposes.
 * BeginTiming must run first to start the counters and enter Off1, and Dispose releases them.
 */
using System;
using System.Globalization;
using Unity.Profiling;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix {
internal sealed class BuildingBatchBenchmark : IDisposable {
  internal enum Phase { Survey, Off1, On, Off2, Complete }
  /// <summary>
  /// Each measured phase collects 3 windows of 300 frames, 900 samples, stored at window * 300 +
  /// frame.
  /// </summary>
  private const int Windows = 3, WindowFrames = 300, Samples = Windows * WindowFrames;
  private readonly BuildingFrameWindow Window = new BuildingFrameWindow();
  private readonly double[] _frameMs = new double[Samples];
  /// <summary>
  /// A draw count of -1 or a GPU time of 0 marks a frame whose counter had no reading, and the
  /// summaries skip it.
  /// </summary>
  private readonly long[] _draws = new long[Samples], _gpuNs = new long[Samples];
  private readonly string[] _summaries = new string[Windows];
  internal readonly ZNetScene Scene;
  internal readonly Player Player;
  private ProfilerRecorder _drawCounter, _gpuCounter;
  private int _windowsDone;
  private double _slots, _checkedSlots, _batches;
  private bool _startNoticePending = true;
  internal Phase Stage { get; private set; }
  internal bool SurveyStarted { get; set; }
  internal bool WantsMerge { get { return Stage == Phase.On; } }

  internal BuildingBatchBenchmark(ZNetScene scene, Player player) {
    Scene = scene; Player = player;
  }

  internal static void Report(string message) { LiquidStuckFixPlugin.Log.LogInfo("blasted_batchbench " + message); }
  /// <summary>
  /// Either counter may fail to start. The benchmark then runs without it, and that summary reports
  /// unavailable.
  /// </summary>
  internal void BeginTiming() {
    try { _drawCounter = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default); }
    catch (Exception ex) { LiquidStuckFixPlugin.Log.LogInfo("Scene draw counter unavailable: " + ex.Message); }
    try { _gpuCounter = ProfilerRecorder.StartNew(ProfilerCategory.Internal, "GPU Frame Time", 1, ProfilerRecorderOptions.Default); }
    catch (Exception ex) { LiquidStuckFixPlugin.Log.LogInfo("GPU frame counter unavailable: " + ex.Message); }
    Stage = Phase.Off1; Report("phase=Off1 measuring with merging off. Keep the same view.");
  }

  internal void ResetWindow() { Window.Reset(2d); }

  /// <summary>
  /// Shows a centre message only while the benchmark's player and scene are still current and the
  /// HUD is visible, and returns whether it did. Korean text is used when that is the selected
  /// language.
  /// </summary>
  private bool ShowNotice(string english, string korean) {
    if (!Player || Player != Player.m_localPlayer || !Scene || Scene != ZNetScene.instance) return false;
    try {
      MessageHud hud = MessageHud.instance;
      if (!hud || !hud.isActiveAndEnabled || !hud.m_messageCenterText || Hud.IsUserHidden()) return false;
      string text = Localization.instance.GetSelectedLanguage() == "Korean" ? korean : english;
      hud.ShowMessage(MessageHud.MessageType.Center, text);
      return true;
    }
    catch (Exception ex) { LiquidStuckFixPlugin.Log.LogWarning("Could not display building benchmark notice: " + ex.Message); return false; }
  }

  internal void NotifyFinished(bool completed) {
    if (completed) ShowNotice("Building benchmark complete.\nResults are in BepInEx/LogOutput.log.", "건축물 렌더링 측정 완료\nBepInEx/LogOutput.log에서 결과를 확인하세요.");
    else ShowNotice("Building benchmark cancelled.", "건축물 렌더링 측정이 취소되었습니다.");
  }

  internal bool RecordFrame(double seconds, double managerMs, int slots, double validationMs,
    int checkedSlots, int nativeBatches, double meshEventMs) {
    // The start notice is tried once. If it appears, the window restarts with 5 instead of the 2
    // used by ResetWindow.
    if (_startNoticePending) {
      _startNoticePending = false;
      if (ShowNotice("Building benchmark started.\nKeep the camera still.", "건축물 렌더링 측정 시작\n같은 곳을 계속 바라봐 주세요.")) Window.Reset(5d);
    }
    int windowFrame = Window.Count;
    bool completed = Window.Record(seconds, managerMs, slots, validationMs, checkedSlots, nativeBatches, meshEventMs);
    // Counter readings are stored only for frames the window accepted, keeping them aligned with
    // the frame times.
    if (Window.Count > windowFrame) {
      int index = _windowsDone * WindowFrames + windowFrame;
      _draws[index] = _drawCounter.Valid && _drawCounter.Count > 0 ? _drawCounter.LastValue : -1;
      _gpuNs[index] = _gpuCounter.Valid && _gpuCounter.Count > 0 ? _gpuCounter.LastValue : 0;
    }
    return completed && FinishWindow();
  }

  private bool FinishWindow() {
    Window.CopyFrameTimes(_frameMs, _windowsDone * WindowFrames);
    _slots += Window.SourceSlots; _checkedSlots += Window.CheckedSlots; _batches += Window.NativeBatches;
    ++_windowsDone;
    Report(string.Format(CultureInfo.InvariantCulture, "phase={0} window={1}/{2} {3}", Stage, _windowsDone, Windows, Window.Finish()));
    if (_windowsDone < Windows) return false;
    // The 900 sorted times give nearest-rank percentiles: p95 is the 855th value, index 854, and
    // p99 the 891st, index 890.
    Array.Sort(_frameMs);
    double sum = 0;
    foreach (double ms in _frameMs) sum += ms;
    // Coverage is reported only for On: merged when slots were drawn, otherwise whether any were
    // checked.
    string mode = Stage == Phase.On ? _slots > 0 ? " coverage=merged" : _checkedSlots > 0 ? " coverage=native-at-sampled-view" : " coverage=no-audited-sources" : "";
    string avg = FormattableString.Invariant($"frames={Samples} frameMs(avg/p95/p99)={sum / Samples:F2}/{_frameMs[854]:F2}/{_frameMs[890]:F2}");
    string coverage = FormattableString.Invariant($"drawnSlots/frame={_slots / Samples:F1} checkedSlots/frame={_checkedSlots / Samples:F1} nativeBatchRenderers/frame={_batches / Samples:F1}");
    // Off1, On and Off2 are enum values 1 to 3, which map to summary slots 0 to 2.
    _summaries[(int)Stage - 1] = string.Format(CultureInfo.InvariantCulture, "summary phase={0} color={1} {2} {3} {4} {5}{6}", Stage, WantsMerge, avg, coverage, DrawSummary(), GpuSummary(), mode);
    // Advancing Stage flips WantsMerge for the next phase and restarts the coverage totals.
    ++Stage; _windowsDone = 0; _slots = _checkedSlots = _batches = 0;
    if (Stage == Phase.Complete) { foreach (string s in _summaries) Report(s); Report("complete. Returning to configured rendering settings."); return true; }
    Report("phase=" + Stage + " measuring " + (WantsMerge ? "On/true" : "Off/false") + " after settling.");
    return false;
  }

  /// <summary>
  /// Negative entries sort first and are skipped. The median averages the two middle valid values,
  /// for example offsets 449 and 450 for 900 readings; the two coincide when the count is odd.
  /// </summary>
  private string DrawSummary() {
    Array.Sort(_draws);
    int valid = 0;
    while (valid < Samples && _draws[valid] < 0) ++valid;
    int count = Samples - valid;
    if (count == 0) return "sceneDraws(avg/median)=unavailable";
    double sum = 0;
    for (int i = valid; i < Samples; ++i) sum += _draws[i];
    double median = (_draws[valid + (count - 1) / 2] + (double)_draws[valid + count / 2]) / 2;
    return FormattableString.Invariant($"sceneDraws(avg/median)={sum / count:F1}/{median:F1} drawSamples={count}");
  }

  private string GpuSummary() {
    Array.Sort(_gpuNs);
    // After sorting, valid is the index of the first positive reading, or -1 when there is none.
    int valid = Array.FindIndex(_gpuNs, value => value > 0), count = Samples - valid;
    if (valid < 0) return "gpuMs(avg/p95)=unavailable gpuSamples=0";
    double sum = 0;
    for (int i = valid; i < Samples; ++i) sum += _gpuNs[i];
    // Ceiling of 95% of the count, minus one: 900 readings give (85500 + 99) / 100 - 1 = 854.
    // Nanoseconds are divided by 1e6 to give milliseconds.
    int p95 = valid + (count * 95 + 99) / 100 - 1;
    return FormattableString.Invariant($"gpuMs(avg/p95)={sum / count / 1e6:F2}/{_gpuNs[p95] / 1e6:F2} gpuSamples={count}");
  }

  public void Dispose() { _drawCounter.Dispose(); _gpuCounter.Dispose(); }
}
}
