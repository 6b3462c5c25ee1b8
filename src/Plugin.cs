/*
 * Arranges WAV clips from a folder under the game root on three timeline tracks, plays them
 * through one AudioSource per track, and drives each assigned character's mouth from the audio
 * being played. Update advances the shared playhead and, through UpdateTrackAudioAndMouth, starts
 * the right clip at the right offset and smooths per-track openness and five vowel weights. A
 * Harmony postfix on the face update then writes those values into the character's mouth
 * controller each frame. OnGUI draws the timeline, popups and mouse editing, all of which mutate
 * the same track and playhead state. Scene save and load serialize the arrangement as
 * tab-separated text in the scene's extended data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AIChara;
using BepInEx;
using BepInEx.Configuration;
using ExtensibleSaveFormat;
using HarmonyLib;
using KKAPI.Studio;
using KKAPI.Studio.SaveLoad;
using Studio;
using UnityEngine;

namespace LantaRio
{
    /// <summary>
    /// Loads only inside the StudioNEOV2 process and needs KKAPI present, since scene save/load
    /// events come from it.
    /// </summary>
    [BepInPlugin(GUID, PluginName, Version)]
    [BepInProcess("StudioNEOV2")]
    [BepInDependency("marco.kkapi", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID doubles as the Harmony id, the extended-save key and, via its hash, the IMGUI
        /// window id.
        /// </summary>
        public const string GUID = "lantario.long";
        public const string PluginName = "LantaRio Long";
        public const string Version = "0.3.4";
        /// <summary>
        /// Set in Awake; the static camera prefix and the Harmony postfix reach plugin state
        /// through it and do nothing while it is null.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Shortcut, window and scale settings bound in Awake; the window position entry is written
        /// back from OnGUI after a drag.
        /// </summary>
        ConfigEntry<KeyboardShortcut> _keyUi;
        ConfigEntry<KeyboardShortcut> _keyPlayPause;
        ConfigEntry<KeyboardShortcut> _keyStop;
        ConfigEntry<bool> _showOnStart;
        ConfigEntry<Vector2> _windowPos;
        ConfigEntry<float> _uiScale;

        /// <summary>
        /// Transport state: _playing with _paused distinguishes stopped, playing and paused, and
        /// _playhead is seconds from timeline start.
        /// </summary>
        bool _shown;
        float _playhead;
        bool _playing;
        bool _paused;
        bool _loop;
        /// <summary>
        /// Exponential moving average of the time Update spends on audio and mouth work, shown in
        /// the window.
        /// </summary>
        double _frameCostMs;

        /// <summary>
        /// Popup state: which popup is open, where it is drawn, which track and snapped time it
        /// targets, and the clip a clip menu acts on.
        /// </summary>
        PopupKind _popup;
        Vector2 _popupPos;
        int _popupTrack;
        float _popupTime;
        Clip _popupClip;
        Vector2 _popupScroll;

        /// <summary>
        /// _dragOffset is the distance in seconds between the grab point and the clip start, so a
        /// dragged clip does not jump to the pointer.
        /// </summary>
        Clip _dragClip;
        float _dragOffset;
        bool _scrubbing;
        Clip _selectedClip;

        /// <summary>
        /// Styles and 1x1 textures are built lazily by EnsureStyles on the first OnGUI call.
        /// </summary>
        GUIStyle _labelStyle;
        GUIStyle _buttonStyle;
        GUIStyle _toggleStyle;
        GUIStyle _windowStyle;
        GUIStyle _clipStyle;
        GUIStyle _headerStyle;
        GUIStyle _listButtonStyle;
        Texture2D _texDark;
        Texture2D _texTrack;
        Texture2D _texClipA;
        Texture2D _texClipB;
        Texture2D _texClipC;
        Texture2D _texPlayhead;

        void Awake()
        {
            // Assigned before anything else so the Harmony hooks patched below can find the plugin
            // as soon as they run.
            Instance = this;
            Log = Logger;

            _keyUi = Config.Bind("Shortcuts", "Toggle UI (LeftAlt)", new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt), "Show/hide the LantaRio window.");
            _keyPlayPause = Config.Bind("Shortcuts", "Play/Pause (LeftAlt)", new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt), "Play or pause the timeline.");
            _keyStop = Config.Bind("Shortcuts", "Stop (LeftAlt)", new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt), "Stop and return the playhead to 0.");
            _showOnStart = Config.Bind("Window", "Show window on start", false, "Show the window when Studio starts.");
            _windowPos = Config.Bind("Window", "Position", new Vector2(60, 60), "Where the window was last.");
            // Values outside 50–150 are rejected by the range; UiScale clamps again anyway before
            // dividing by 100.
            _uiScale = Config.Bind("Window", "UI scale (%)", 100f,
                new ConfigDescription("Size of the LantaRio window.", new AcceptableValueRange<float>(50f, 150f)));
            // The saved position is applied before the first OnGUI; width and height are forced in
            // OnGUI every frame.
            _shown = _showOnStart.Value;
            _rect.x = _windowPos.Value.x;
            _rect.y = _windowPos.Value.y;

            // Each track gets its own 2D AudioSource on the plugin's GameObject so the three
            // tracks can play and pause independently.
            for (int i = 0; i < _tracks.Length; i++)
            {
                _tracks[i].Source = gameObject.AddComponent<AudioSource>();
                _tracks[i].Source.playOnAwake = false;
                _tracks[i].Source.spatialBlend = 0f;
            }

            // Folder creation failure is only logged; RefreshWavList then finds no folder and
            // leaves the list empty.
            try { Directory.CreateDirectory(WavFolder); } catch (Exception e) { Log.LogWarning("LantaRio folder: " + e.Message); }
            RefreshWavList();

            // Applies the attribute patches in Hooks; the returned instance is reused for the
            // by-name camera patch below.
            var harmony = new Harmony(GUID);
            harmony.CreateClassProcessor(typeof(Hooks)).Patch();

            // Skip Studio's camera update while the pointer is over LantaRio's window.
            try
            {
                // Resolved by name through reflection, so if the type or method is absent the
                // camera patch is skipped with a warning instead of failing load.
                var camType = AccessTools.TypeByName("Studio.CameraControl");
                var mi = camType != null ? AccessTools.Method(camType, "InternalUpdateCameraState") : null;
                if (mi != null)
                    harmony.Patch(mi, prefix: new HarmonyMethod(typeof(Plugin), nameof(CameraUpdatePrefix)));
                else
                    Log.LogWarning("CameraControl.InternalUpdateCameraState not found; camera block may be unreliable.");
            }
            catch (Exception e) { Log.LogWarning("Camera patch failed: " + e.Message); }

            try
            {
                // Saving and loading are routed through KKAPI scene events; failures in each
                // handler are caught inside SaveToScene and LoadFromScene.
                StudioSaveLoadApi.SceneSave += (_, __) => SaveToScene();
                StudioSaveLoadApi.SceneLoad += (_, e) => LoadFromScene(e);
            }
            catch (Exception e) { Log.LogWarning("Scene save/load hook failed: " + e.Message); }

            Log.LogInfo($"LantaRio {Version} loaded. WAV folder: {WavFolder}");
        }

        /// <summary>
        /// WAV clips are stored and saved as paths relative to this folder, so a scene references
        /// files by their location under it.
        /// </summary>
        internal static string WavFolder =>
            Path.Combine(Paths.GameRootPath, "UserData", "LantaRio");

        static bool ShortcutDown(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null)
            {
                return false;
            }

            KeyboardShortcut shortcut = entry.Value;
            if (shortcut.MainKey == KeyCode.None)
            {
                return false;
            }

            // && binds tighter than ||, so the shortcut fires either when the main key went down
            // this frame with every modifier held, or when the library's own IsDown check passes.
            return Input.GetKeyDown(shortcut.MainKey)
                   && shortcut.Modifiers.All(Input.GetKey)
                   || shortcut.IsDown();
        }

        // While the pointer is over our window, Studio's camera update is skipped.
        static bool CameraUpdatePrefix()
        {
            // Returning false makes Harmony skip the original camera update; with no plugin
            // instance the update always runs.
            return Instance == null || !Instance.MouseOverWindow();
        }

        /// <summary>
        /// Tests the pointer against the window rectangle scaled by UiScale, because OnGUI draws
        /// the window through a scale matrix anchored at _rect's position.
        /// </summary>
        bool MouseOverWindow()
        {
            if (!_shown)
            {
                return false;
            }
            // GUI space is top-left; Input.mousePosition is bottom-left.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // For example at 120% the 780x442 window covers 936x530.4 screen pixels starting at
            // _rect.x, _rect.y.
            float s = UiScale;
            Rect scaled = new Rect(_rect.x, _rect.y, _rect.width * s, _rect.height * s);
            return scaled.Contains(mouse);
        }

        /// <summary>
        /// Per condition field name, _camDelegates holds the wrapper installed on the camera and
        /// _camPrevious the delegate it replaced.
        /// </summary>
        readonly Dictionary<string, Delegate> _camDelegates = new Dictionary<string, Delegate>();
        readonly Dictionary<string, Delegate> _camPrevious = new Dictionary<string, Delegate>();

        /// <summary>
        /// Returns true to tell the camera condition that control should be blocked, combining
        /// whatever delegate was there before with the pointer test.
        /// </summary>
        bool CamBlock(string fieldName)
        {
            // Keep any other active block logic, then force the camera off while the pointer is over LantaRio.
            if (_camPrevious.TryGetValue(fieldName, out var prev) && prev != null)
            {
                // Skips calling the previous delegate when it is the wrapper itself, which would
                // otherwise recurse into CamBlock.
                if (!_camDelegates.TryGetValue(fieldName, out var mine) || prev != mine)
                {
                    try
                    {
                        // DynamicInvoke is used because the field's delegate type is only known at
                        // run time; a throwing or non-bool result is ignored and the pointer test
                        // decides.
                        object r = prev.DynamicInvoke();
                        if (r is bool b && b)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
            }
            return MouseOverWindow();
        }

        object _wrappedCam;
        /// <summary>
        /// Runs every Update but only rewrites the camera's condition fields once per camera
        /// instance, tracked by _wrappedCam, so a new camera object after a scene change gets
        /// wrapped again.
        /// </summary>
        void EnsureCameraBlock()
        {
            var studio = Singleton<Studio.Studio>.Instance;
            if (studio == null)
            {
                return;
            }
            object cam = GetField(studio, "m_CameraCtrl");
            if (cam == null || _wrappedCam == cam)
            {
                return;
            }
            _wrappedCam = cam;

            foreach (var fieldName in new[] { "noCtrlCondition", "zoomCondition", "keyCondition" })
            {
                // Each condition field is looked up independently; a missing one is skipped while
                // the others are still wrapped.
                var fi = cam.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi == null)
                {
                    continue;
                }
                _camPrevious[fieldName] = fi.GetValue(cam) as Delegate;
                // A fresh local is captured per iteration so each wrapper calls CamBlock with its
                // own field name.
                string captured = fieldName;
                Func<bool> impl = () => CamBlock(captured);
                // Binds the Func<bool> body to the field's own delegate type; with
                // throwOnBindFailure false an incompatible signature yields null and the field is
                // left untouched.
                Delegate wrapper = Delegate.CreateDelegate(fi.FieldType, impl.Target, impl.Method, false);
                if (wrapper != null)
                {
                    _camDelegates[fieldName] = wrapper;
                    fi.SetValue(cam, wrapper);
                }
            }
        }

        void Update()
        {
            // Called before the shortcuts so the camera wrappers are installed even while the
            // timeline is idle.
            EnsureCameraBlock();

            if (ShortcutDown(_keyUi))
            {
                _shown = !_shown;
            }

            if (ShortcutDown(_keyPlayPause))
            {
                TogglePlayPause();
            }

            if (ShortcutDown(_keyStop))
            {
                StopPlayback();
            }

            // Everything below runs only while actively playing; pausing and stopping freeze the
            // playhead here.
            if (!_playing || _paused)
            {
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();
            _playhead += Time.deltaTime;
            // On reaching the end, looping restarts at 0 rather than carrying the overshoot, and
            // RestartClipAudio clears each track's playing clip so the next pass restarts audio at
            // the new offset.
            if (_playhead >= _totalLength)
            {
                if (_loop)
                {
                    _playhead = 0f;
                    RestartClipAudio();
                }
                else
                {
                    // Without loop the playhead is pinned to the end, sources stop and each mouth
                    // is returned to its saved shape.
                    _playhead = _totalLength;
                    _playing = false;
                    _paused = false;
                    foreach (Track t in _tracks)
                    {
                        t.Source.Stop();
                        t.PlayingClip = null;
                        RestoreMouth(t);
                    }
                    _status = "再生終了";
                    return;
                }
            }

            UpdateTrackAudioAndMouth();

            sw.Stop();
            // Weights the newest sample at 10%; for example a 1.0 ms average and a 2.0 ms frame
            // give 1.1 ms.
            _frameCostMs = _frameCostMs * 0.9 + sw.Elapsed.TotalMilliseconds * 0.1;
        }

        /// <summary>
        /// For each track, finds the clip under the playhead, switches the AudioSource when that
        /// clip changes, and eases the mouth values toward the clip's sample at the current offset.
        /// </summary>
        void UpdateTrackAudioAndMouth()
        {
            foreach (Track track in _tracks)
            {
                // Volume is reapplied every frame so the header slider takes effect on a clip that
                // is already playing.
                track.Source.volume = track.Volume;

                // Clips on one track never overlap, so at most one matches; the start is inclusive
                // and the end exclusive, so a clip ending at 3.0 gives way to one starting at 3.0.
                Clip active = track.Clips.FirstOrDefault(c => _playhead >= c.Start && _playhead < c.End);
                if (active == null)
                {
                    // Leaving a clip into a gap stops audio and restores the mouth once, guarded
                    // by PlayingClip so it does not repeat every frame.
                    if (track.PlayingClip != null)
                    {
                        track.Source.Stop();
                        track.PlayingClip = null;
                        RestoreMouth(track);
                    }
                    continue;
                }

                // A clip change, or PlayingClip having been cleared by a seek, restart or loop,
                // loads the clip and starts it mid-way at the playhead's offset.
                if (!ReferenceEquals(track.PlayingClip, active))
                {
                    track.PlayingClip = active;
                    track.Source.clip = active.Wav.ToAudioClip(Path.GetFileNameWithoutExtension(active.RelPath));
                    track.Source.volume = track.Volume;
                    // For example a clip starting at 4.0 with the playhead at 5.3 starts at 1.3 s;
                    // the clamp keeps the offset inside the clip's length.
                    track.Source.time = Mathf.Clamp(_playhead - active.Start, 0f, Mathf.Max(0f, active.Duration - 0.01f));
                    track.Source.Play();
                    // Captures the character's current mouth before the hook starts overwriting
                    // it, so RestoreMouth can put it back.
                    SnapshotMouth(track);
                }

                float local = _playhead - active.Start;
                active.Wav.SampleAt(local, out float open, out float[] weights);
                // Each frame moves 45% of the remaining way to the target; openness rising from 0
                // toward 1 reads 0.45, then 0.6975, and so on.
                float smooth = 0.45f;
                track.Open = Mathf.Lerp(track.Open, open, smooth);
                for (int i = 0; i < 5; i++)
                {
                    track.Weights[i] = Mathf.Lerp(track.Weights[i], weights[i], smooth);
                }
                // The Harmony postfix drives the mouth only while this flag is set, so a track
                // with no character plays audio but moves no face.
                track.MouthActive = track.Char != null;
            }
        }

        /// <summary>
        /// Stops audio and forgets the playing clip without touching the playhead; the next Update
        /// restarts whichever clip lies under the playhead at the correct offset.
        /// </summary>
        void RestartClipAudio()
        {
            foreach (Track track in _tracks)
            {
                track.Source.Stop();
                track.PlayingClip = null;
            }
        }

        /// <summary>
        /// From pause it resumes the paused sources where they were; from stop it starts again,
        /// rewinding first if the playhead sits within 0.01 s of the end.
        /// </summary>
        void Play()
        {
            if (_playing && !_paused)
            {
                return;
            }

            if (_playing && _paused)
            {
                _paused = false;
                foreach (Track t in _tracks)
                {
                    t.Source.UnPause();
                }
                _status = "再生中（一時停止から再開）";
                return;
            }

            if (_playhead >= _totalLength - 0.01f)
            {
                _playhead = 0f;
            }
            _playing = true;
            _paused = false;
            // Clears any stale PlayingClip so the first Update after starting begins audio fresh.
            RestartClipAudio();
            _status = "再生中";
        }

        /// <summary>
        /// Only sources that are actually playing are paused, so tracks sitting in a gap stay
        /// stopped and resume through Update when the playhead reaches their next clip.
        /// </summary>
        void Pause()
        {
            if (!_playing || _paused)
            {
                return;
            }
            _paused = true;
            foreach (Track t in _tracks)
            {
                if (t.Source.isPlaying)
                {
                    t.Source.Pause();
                }
            }
            _status = $"一時停止中（{_playhead:F2}秒で停止、再生で続きから）";
        }

        void TogglePlayPause()
        {
            if (_playing && !_paused)
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        /// <summary>
        /// Stop always rewinds to 0 and restores every mouth, unlike pause which keeps the playhead
        /// and the mouth state.
        /// </summary>
        void StopPlayback()
        {
            _playing = false;
            _paused = false;
            _playhead = 0f;
            foreach (Track t in _tracks)
            {
                t.Source.Stop();
                t.PlayingClip = null;
                RestoreMouth(t);
            }
            _status = "停止（0秒へ）";
        }

        /// <summary>
        /// Copies the mouth controller's current face dictionary once per character; while a
        /// snapshot for the same character exists it is kept, so switching between clips does not
        /// overwrite the original shape with a driven one.
        /// </summary>
        void SnapshotMouth(Track track)
        {
            ChaControl cha = track.Char?.charInfo;
            if (cha == null || cha.mouthCtrl == null)
            {
                return;
            }
            if (ReferenceEquals(track.SavedCha, cha) && track.SavedDict != null)
            {
                return;
            }
            track.SavedCha = cha;
            var now = GetDict(cha.mouthCtrl, "dictNowFace");
            // The copy keeps later face changes from altering the snapshot; when the dictionary
            // cannot be read, a single entry with key 0 at full weight is used instead.
            track.SavedDict = now != null ? new Dictionary<int, float>(now) : new Dictionary<int, float> { { 0, 1f } };
        }

        /// <summary>
        /// Clears the driven values first so the postfix stops writing, then reapplies the snapshot
        /// and recomputes blend shapes, and finally drops the snapshot so the next clip takes a new
        /// one.
        /// </summary>
        void RestoreMouth(Track track)
        {
            track.MouthActive = false;
            track.Open = 0f;
            Array.Clear(track.Weights, 0, track.Weights.Length);
            var cha = track.SavedCha;
            if (cha != null && cha.mouthCtrl != null && track.SavedDict != null)
            {
                // A new dictionary is passed so the face controller does not hold the snapshot
                // itself.
                Call(cha.mouthCtrl, "ChangeFace", new Dictionary<int, float>(track.SavedDict), false);
                Call(cha.mouthCtrl, "CalculateBlendShape");
            }
            track.SavedDict = null;
            track.SavedCha = null;
        }

        void RefreshWavList()
        {
            _wavFiles.Clear();
            try
            {
                if (Directory.Exists(WavFolder))
                {
                    // Subfolders are included and the list is sorted by full path so the picker
                    // order is stable.
                    _wavFiles.AddRange(Directory.GetFiles(WavFolder, "*.wav", SearchOption.AllDirectories).OrderBy(p => p));
                }
            }
            catch (Exception e)
            {
                _status = "WAV一覧の取得に失敗: " + e.Message;
            }
        }

        /// <summary>
        /// Paths under the WAV folder become relative, for example the folder plus "sub\a.wav"
        /// yields "sub\a.wav"; anything else falls back to its bare file name.
        /// </summary>
        string RelPathOf(string fullPath)
        {
            return fullPath.StartsWith(WavFolder) ? fullPath.Substring(WavFolder.Length).TrimStart('\\', '/') : Path.GetFileName(fullPath);
        }

        /// <summary>
        /// Caches loaded audio by relative path, so duplicates and reloaded scenes reuse one
        /// WavData; a failed load is not cached and throws to the caller.
        /// </summary>
        WavData LoadWav(string relPath)
        {
            if (_wavCache.TryGetValue(relPath, out WavData cached))
            {
                return cached;
            }
            WavData wav = WavData.Load(Path.Combine(WavFolder, relPath));
            _wavCache[relPath] = wav;
            return wav;
        }

        /// <summary>
        /// Load errors are reported in the status line and reported as a false return rather than
        /// thrown, so UI and scene loading can continue.
        /// </summary>
        bool TryAddClip(int trackIndex, string relPath, float start)
        {
            WavData wav;
            try
            {
                wav = LoadWav(relPath);
            }
            catch (Exception e)
            {
                _status = "音声読み込み失敗: " + e.Message;
                return false;
            }
            return AddClip(trackIndex, relPath, start, wav);
        }

        /// <summary>
        /// Places a clip after snapping and clamping its start, rejects the clip if it overlaps
        /// another on the same track, and otherwise grows the timeline to fit it.
        /// </summary>
        bool AddClip(int trackIndex, string relPath, float start, WavData wav)
        {
            // For example a start of 1.23 snaps to 1.25; with a 30 s timeline the start is capped
            // at 29.9 s so a clip can always begin inside it. A start past the end, as a
            // duplicate's may be, is capped at 179.9 s instead, as the timeline grows to fit it.
            start = Mathf.Clamp(Snap(start), 0f, Mathf.Max(0f, (start > _totalLength ? 180f : _totalLength) - 0.1f));
            Clip clip = new Clip { RelPath = relPath, Start = start, Wav = wav };
            if (Overlaps(trackIndex, clip, null))
            {
                _status = "同じトラックのクリップと重なるため配置できません";
                return false;
            }
            if (clip.End > _totalLength)
            {
                // A clip ending at 31.4 s on a 30 s timeline raises the length to 32 s, never past
                // 180 s.
                _totalLength = Mathf.Min(180f, Mathf.Ceil(clip.End));
            }
            _tracks[trackIndex].Clips.Add(clip);
            // Clips are kept ordered by start time after every insertion.
            _tracks[trackIndex].Clips.Sort((a, b) => a.Start.CompareTo(b.Start));
            _selectedClip = clip;
            _selectedTrack = trackIndex;
            _status = $"配置: {relPath} @ {start:F2}秒（{wav.Duration:F2}秒）";
            return true;
        }

        /// <summary>
        /// Two clips overlap when their ranges intersect by more than 0.001 s at either edge, so
        /// clips that touch end to start are allowed; the ignored clip lets a dragged clip be
        /// tested against everything but itself.
        /// </summary>
        bool Overlaps(int trackIndex, Clip candidate, Clip ignore)
        {
            foreach (Clip c in _tracks[trackIndex].Clips)
            {
                if (ReferenceEquals(c, ignore))
                {
                    continue;
                }
                if (candidate.Start < c.End - 0.001f && candidate.End > c.Start + 0.001f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rounds to the nearest 0.05 s grid step: 2.37 divided by 0.05 is 47.4, rounding to 47
        /// gives 2.35.
        /// </summary>
        static float Snap(float t)
        {
            return Mathf.Round(t / 0.05f) * 0.05f;
        }

        /// <summary>
        /// Finds the Studio object key for a character by scanning the scene's object dictionary;
        /// -1 means no character or not found.
        /// </summary>
        int DicKeyOf(OCIChar oci)
        {
            var studio = Singleton<Studio.Studio>.Instance;
            if (studio == null || oci == null)
            {
                return -1;
            }
            foreach (KeyValuePair<int, ObjectCtrlInfo> kv in studio.dicObjectCtrl)
            {
                if (ReferenceEquals(kv.Value, oci))
                {
                    return kv.Key;
                }
            }
            return -1;
        }

        /// <summary>
        /// Writes the arrangement as lines of tab-separated text: a header with length, loop flag
        /// and mouth settings, one line of character keys per track, a volume line, then one line
        /// per clip.
        /// </summary>
        void SaveToScene()
        {
            try
            {
                var sb = new StringBuilder();
                // Invariant formatting keeps decimal points as dots so the data parses the same
                // under any system locale.
                sb.AppendLine(FormattableString.Invariant($"v1\t{_totalLength}\t{(_loop ? 1 : 0)}\t{_mouthStrength}\t{_mouthOpenCap}"));
                sb.AppendLine(string.Join("\t", _tracks.Select(t => DicKeyOf(t.Char).ToString())));
                sb.AppendLine("vol\t" + string.Join("\t", _tracks.Select(t => t.Volume.ToString(CultureInfo.InvariantCulture))));
                for (int i = 0; i < _tracks.Length; i++)
                {
                    foreach (Clip c in _tracks[i].Clips)
                    {
                        // The relative path is percent-escaped so tabs or newlines in a file name
                        // cannot break the line format.
                        sb.AppendLine(FormattableString.Invariant($"{i}\t{c.Start}\t{Uri.EscapeDataString(c.RelPath)}"));
                    }
                }
                var data = new PluginData { version = 1 };
                data.data["timeline"] = sb.ToString();
                ExtendedSave.SetSceneExtendedDataById(GUID, data);
            }
            catch (Exception e)
            {
                Log.LogWarning("Scene save failed: " + e.Message);
            }
        }

        /// <summary>
        /// Clears the current arrangement first, then rebuilds it from the scene's saved text;
        /// missing data leaves an empty timeline.
        /// </summary>
        void LoadFromScene(SceneLoadEventArgs e)
        {
            try
            {
                StopPlayback();
                foreach (Track t in _tracks)
                {
                    t.Clips.Clear();
                    t.Char = null;
                }
                _selectedClip = null;

                var data = ExtendedSave.GetSceneExtendedDataById(GUID);
                if (data == null || !data.data.TryGetValue("timeline", out object raw) || !(raw is string text))
                {
                    return;
                }
                // Empty lines are dropped, so both CRLF and LF line endings split into the same
                // records.
                string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 2)
                {
                    return;
                }

                string[] meta = lines[0].Split('\t');
                // The header values are clamped on load, and the saved open cap is not read: the
                // cap is set equal to the strength.
                if (meta.Length >= 4)
                {
                    _totalLength = Mathf.Clamp(ParseFloat(meta[1], 30f), 5f, 180f);
                    _loop = meta[2] == "1";
                    _mouthStrength = Mathf.Clamp(ParseFloat(meta[3], 1f), 0.1f, 2.5f);
                    _mouthOpenCap = _mouthStrength;
                }

                string[] keys = lines[1].Split('\t');
                for (int i = 0; i < _tracks.Length && i < keys.Length; i++)
                {
                    // Saved keys are resolved through the loaded-object map from the event;
                    // unassigned tracks were saved as -1 and are skipped.
                    if (int.TryParse(keys[i], out int k) && k >= 0 && e.LoadedObjects != null && e.LoadedObjects.TryGetValue(k, out ObjectCtrlInfo info) && info is OCIChar oci)
                    {
                        _tracks[i].Char = oci;
                    }
                }

                int skipped = 0;
                // The volume line and clip lines are told apart by their first field, so the
                // volume line is found wherever it appears after the first two lines.
                for (int i = 2; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split('\t');
                    if (f.Length >= 2 && f[0] == "vol")
                    {
                        for (int t = 0; t < _tracks.Length && t + 1 < f.Length; t++)
                        {
                            _tracks[t].Volume = Mathf.Clamp01(ParseFloat(f[t + 1], 1f));
                        }
                        continue;
                    }
                    if (f.Length < 3)
                    {
                        continue;
                    }
                    int ti = int.TryParse(f[0], out int t0) ? t0 : -1;
                    if (ti < 0 || ti >= _tracks.Length)
                    {
                        continue;
                    }
                    string rel = Uri.UnescapeDataString(f[2]);
                    string full = Path.Combine(WavFolder, rel);
                    // Clips whose WAV no longer exists are counted and reported instead of failing
                    // the whole load.
                    if (!File.Exists(full))
                    {
                        skipped++;
                        continue;
                    }
                    // Clips go through the normal add path, so they are snapped, clamped and
                    // overlap-checked again as they are placed.
                    TryAddClip(ti, rel, ParseFloat(f[1], 0f));
                }

                _status = skipped > 0 ? $"シーン読み込み: wavが見つからないクリップ {skipped}件をスキップ" : "シーン読み込み完了";
            }
            catch (Exception ex)
            {
                Log.LogWarning("Scene load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Parses with the invariant culture to match SaveToScene; any unparsable value yields the
        /// caller's fallback.
        /// </summary>
        static float ParseFloat(string s, float fallback)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }

        /// <summary>
        /// Indices of the five mouth patterns used as face-dictionary keys and as indices into each
        /// target's pattern set.
        /// </summary>
        static readonly int[] VowelPtn = { 19, 20, 21, 22, 23 };
        /// <summary>
        /// Reflection lookups keyed by type name and member name; misses are cached as null so a
        /// missing member is searched only once.
        /// </summary>
        static readonly Dictionary<string, FieldInfo> _fieldCache = new Dictionary<string, FieldInfo>();
        static readonly Dictionary<string, MethodInfo> _methodCache = new Dictionary<string, MethodInfo>();

        static object GetField(object obj, string name)
        {
            if (obj == null)
            {
                return null;
            }
            string key = obj.GetType().FullName + "." + name;
            if (!_fieldCache.TryGetValue(key, out FieldInfo f))
            {
                f = obj.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                _fieldCache[key] = f;
            }
            return f?.GetValue(obj);
        }

        static Dictionary<int, float> GetDict(object obj, string name)
        {
            return GetField(obj, name) as Dictionary<int, float>;
        }

        static FBSTargetInfo[] GetTargets(FBSCtrlMouth mouth)
        {
            return GetField(mouth, "FBSTarget") as FBSTargetInfo[];
        }

        static FBSTargetInfo.CloseOpen[] GetPtnSet(FBSTargetInfo target)
        {
            return GetField(target, "PtnSet") as FBSTargetInfo.CloseOpen[];
        }

        /// <summary>
        /// Returns -1 when the field is missing or not an int, which callers treat as invalid.
        /// </summary>
        static int GetInt(object obj, string name)
        {
            object v = GetField(obj, name);
            return v is int i ? i : -1;
        }

        /// <summary>
        /// Picks the first instance method with the given name and argument count, caching per
        /// type, name and count; returns null without calling anything when no such method exists.
        /// </summary>
        static object Call(object obj, string name, params object[] args)
        {
            if (obj == null)
            {
                return null;
            }
            string key = obj.GetType().FullName + "." + name + "/" + args.Length;
            if (!_methodCache.TryGetValue(key, out MethodInfo m))
            {
                m = obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args.Length);
                _methodCache[key] = m;
            }
            return m?.Invoke(obj, args);
        }

        /// <summary>
        /// Lists Studio scene objects that are characters with a live ChaControl, for the character
        /// picker.
        /// </summary>
        List<OCIChar> SceneChars()
        {
            var list = new List<OCIChar>();
            var studio = Singleton<Studio.Studio>.Instance;
            if (studio == null || studio.dicObjectCtrl == null)
            {
                return list;
            }
            return studio.dicObjectCtrl.Values.OfType<OCIChar>().Where(o => o != null && o.charInfo != null).ToList();
        }

        /// <summary>
        /// Builds a 1x1 texture of one color, stretched by DrawTexture and used as a style
        /// background.
        /// </summary>
        static Texture2D MakeTex(Color c)
        {
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Styles are built on first use inside OnGUI because GUI.skin is only available during GUI
        /// calls.
        /// </summary>
        void EnsureStyles()
        {
            if (_labelStyle != null)
            {
                return;
            }
            _texDark = MakeTex(new Color(0.12f, 0.12f, 0.14f, 0.96f));
            _texTrack = MakeTex(new Color(0.20f, 0.20f, 0.23f, 1f));
            _texClipA = MakeTex(new Color(0.25f, 0.55f, 0.85f, 1f));
            _texClipB = MakeTex(new Color(0.85f, 0.45f, 0.25f, 1f));
            _texClipC = MakeTex(new Color(0.35f, 0.75f, 0.40f, 1f));
            _texPlayhead = MakeTex(new Color(1f, 0.85f, 0.20f, 1f));

            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = _texDark; _windowStyle.onNormal.background = _texDark;
            _windowStyle.normal.textColor = Color.white;

            _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            _labelStyle.normal.textColor = Color.white;

            _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 13 };
            _buttonStyle.normal.textColor = Color.white; _buttonStyle.hover.textColor = Color.white; _buttonStyle.active.textColor = Color.white;

            _toggleStyle = new GUIStyle(GUI.skin.button) { fontSize = 13 };
            _toggleStyle.normal.textColor = Color.white; _toggleStyle.onNormal.textColor = Color.yellow;
            _toggleStyle.hover.textColor = Color.white; _toggleStyle.onHover.textColor = Color.yellow;

            _clipStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            _clipStyle.normal.textColor = Color.white;

            _headerStyle = new GUIStyle(GUI.skin.button) { fontSize = 13, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _headerStyle.normal.textColor = Color.white; _headerStyle.hover.textColor = Color.yellow;

            _listButtonStyle = new GUIStyle(_buttonStyle) { alignment = TextAnchor.MiddleLeft };
        }

        // ---- UI ----
        Rect _rect = new Rect(60, 60, 780, 430);

        /// <summary>
        /// Converts the percentage setting to a scale factor, for example 75 becomes 0.75; 1 before
        /// settings are bound.
        /// </summary>
        float UiScale
        {
            get
            {
                return _uiScale != null ? Mathf.Clamp(_uiScale.Value, 50f, 150f) / 100f : 1f;
            }
        }

        void OnGUI()
        {
            if (!_shown)
            {
                return;
            }
            EnsureStyles();
            // Size is fixed each frame; the window is laid out in unscaled units and the matrix
            // below scales it.
            _rect.width = 780;
            _rect.height = 442;

            float s = UiScale;
            Matrix4x4 prev = GUI.matrix;
            // Places the window's local origin at _rect's screen position and scales around it, so
            // the window itself is drawn at 0,0 in local space.
            GUI.matrix = Matrix4x4.TRS(new Vector3(_rect.x, _rect.y, 0f), Quaternion.identity, new Vector3(s, s, 1f));
            Rect local = GUI.Window(GUID.GetHashCode(), new Rect(0, 0, _rect.width, _rect.height), DrawWindow, PluginName + " " + Version, _windowStyle);
            GUI.matrix = prev;

            // A drag moves the local rectangle; its offset is multiplied by the scale to become
            // screen pixels and folded back into _rect.
            _rect.x += local.x * s;
            _rect.y += local.y * s;
            // The position is saved only once the mouse is released and it moved more than 0.5 px,
            // avoiding config writes during a drag.
            if (!Input.GetMouseButton(0))
            {
                Vector2 pos = new Vector2(_rect.x, _rect.y);
                if ((pos - _windowPos.Value).sqrMagnitude > 0.25f)
                {
                    _windowPos.Value = pos;
                }
            }
        }

        /// <summary>
        /// Track 0 shows as A, 1 as B, 2 as C.
        /// </summary>
        static string TrackLetter(int t)
        {
            return ((char)('A' + t)).ToString();
        }

        /// <summary>
        /// The timeline lane starts 126 px in and spans the remaining width minus a 16 px margin:
        /// 780 - 126 - 16 = 638 px.
        /// </summary>
        float TimelineX0 => 126f;
        float TimelineW => _rect.width - TimelineX0 - 16f;

        /// <summary>
        /// With a 30 s timeline, 15 s maps to 126 + 638 × 0.5 = 445 px.
        /// </summary>
        float TimeToX(float t)
        {
            return TimelineX0 + TimelineW * (t / _totalLength);
        }

        /// <summary>
        /// The inverse of TimeToX, clamped so points left or right of the lane give 0 or the full
        /// length.
        /// </summary>
        float XToTime(float x)
        {
            return Mathf.Clamp((x - TimelineX0) / TimelineW * _totalLength, 0f, _totalLength);
        }

        /// <summary>
        /// Gives a track's vertical band: track t starts at 144 + t × 52, so tracks sit at 144, 196
        /// and 248.
        /// </summary>
        static Rect TrackRect(int t)
        {
            return new Rect(0f, TrackY0 + t * (TrackH + TrackGap), 0f, TrackH);
        }

        /// <summary>
        /// Any UI exception is shown in the window instead of breaking the GUI; it is logged only
        /// when its message differs from the current status, so a repeating error is not logged
        /// every frame.
        /// </summary>
        void DrawWindow(int id)
        {
            try
            {
                DrawWindowInner();
            }
            catch (Exception e)
            {
                GUI.Label(new Rect(12, 30, _rect.width - 24, 60), "UIエラー: " + e.GetType().Name + ": " + e.Message, _labelStyle);
                if (_status != e.Message)
                {
                    _status = e.Message;
                    Log.LogError(e);
                }
            }
            // The drag strip covers the title bar but stops 40 px short of the right edge so the
            // close button still receives clicks.
            GUI.DragWindow(new Rect(0, 0, _rect.width - 40, 24));
        }

        void DrawWindowInner()
        {
            if (GUI.Button(new Rect(_rect.width - 36, 2, 30, 22), "×", _buttonStyle))
            {
                _shown = false;
            }

            float x = 12f;
            if (GUI.Button(new Rect(x, 30, 130, 30), _playing && !_paused ? "一時停止" : "再生", _buttonStyle))
            {
                TogglePlayPause();
            }
            x += 138;
            if (GUI.Button(new Rect(x, 30, 110, 30), "停止・0秒へ", _buttonStyle))
            {
                StopPlayback();
            }
            x += 118;
            _loop = GUI.Toggle(new Rect(x, 30, 80, 30), _loop, "ループ", _toggleStyle);
            x += 88;
            GUI.Label(new Rect(x, 34, 150, 24), $"再生位置 {_playhead:F2} / {_totalLength:F0} 秒", _labelStyle);
            x += 158;
            if (GUI.Button(new Rect(x, 30, 110, 30), "一覧を更新", _buttonStyle))
            {
                RefreshWavList();
            }

            GUI.Label(new Rect(12, 68, 76, 24), $"総時間 {_totalLength:F0}秒", _labelStyle);
            // The latest clip end on any track, or 0 with no clips, is the floor below which the
            // length slider cannot go.
            float maxEnd = _tracks.SelectMany(t => t.Clips).Select(c => c.End).DefaultIfEmpty(0f).Max();
            float newTotal = GUI.HorizontalSlider(new Rect(88, 74, 130, 20), _totalLength, 5f, 180f);
            // The slider works in whole seconds; a change that would cut off a clip is refused
            // with a status message.
            newTotal = Mathf.Round(newTotal);
            if (Math.Abs(newTotal - _totalLength) > 0.01f)
            {
                if (newTotal >= maxEnd)
                {
                    _totalLength = newTotal;
                }
                else
                {
                    _status = "クリップがはみ出すため総時間を短くできません";
                }
            }

            GUI.Label(new Rect(228, 68, 130, 24), $"口の開き具合 {_mouthStrength:F2}", _labelStyle);
            float newStrength = GUI.HorizontalSlider(new Rect(358, 74, 240, 20), _mouthStrength, 0.1f, 2.5f);
            // Strength and open cap are set together, so the cap always equals the strength here.
            _mouthStrength = newStrength;
            _mouthOpenCap = newStrength;

            GUI.Label(new Rect(680, 68, 92, 24), $"{_frameCostMs:F3} ms", _labelStyle);

            DrawRuler();

            for (int t = 0; t < _tracks.Length; t++)
            {
                DrawTrack(t);
            }
            DrawPlayhead();
            HandleTimelineMouse();

            // Footer starts below the last track: 144 + 3 × 52 + 14 = 314.
            float footerY = TrackY0 + _tracks.Length * (TrackH + TrackGap) + 14;
            GUI.Label(new Rect(12, footerY, _rect.width - 24, 26), "トラック名クリック=キャラ割り当て / 右クリック=wav追加・メニュー / 目盛りドラッグ=ヘッド移動", _labelStyle);
            GUI.Label(new Rect(12, footerY + 26, _rect.width - 24, 24), $"wavフォルダ: UserData\\LantaRio（{_wavFiles.Count}件）", _labelStyle);
            if (_selectedClip != null)
            {
                GUI.Label(new Rect(12, footerY + 54, 640, 24), $"選択中: {TrackLetter(_selectedTrack)} {_selectedClip.RelPath} 開始{_selectedClip.Start:F2}秒 長さ{_selectedClip.Duration:F2}秒", _clipStyle);
                if (GUI.Button(new Rect(660, footerY + 50, 100, 26), "クリップ削除", _buttonStyle))
                {
                    // Deletes the selected clip from the track it was selected on.
                    _tracks[_selectedTrack].Clips.Remove(_selectedClip);
                    _selectedClip = null;
                }
            }
            if (!string.IsNullOrEmpty(_status))
            {
                GUI.Label(new Rect(12, footerY + 84, _rect.width - 24, 40), _status, _labelStyle);
            }

            // Drawn last so the popup sits above the timeline it overlaps.
            DrawPopup();
        }

        void DrawRuler()
        {
            // Tick spacing grows with length so labels stay readable; a 45 s timeline gets ticks
            // at 0, 10, 20, 30 and 40.
            float step = _totalLength <= 10f ? 1f : _totalLength <= 30f ? 5f : _totalLength <= 60f ? 10f : 30f;
            GUI.DrawTexture(new Rect(TimelineX0, RulerY, TimelineW, 22), _texTrack);
            for (float t = 0f; t <= _totalLength; t += step)
            {
                float x = TimeToX(t);
                GUI.DrawTexture(new Rect(x, RulerY + 14, 1f, 8f), _texPlayhead);
                GUI.Label(new Rect(x - 10, RulerY - 3, 30, 22), t.ToString("F0"), _labelStyle);
            }
        }

        /// <summary>
        /// Draws one track's header button, volume slider and lane, with each clip as a colored
        /// block from its start to its end.
        /// </summary>
        void DrawTrack(int t)
        {
            Track track = _tracks[t];
            float y = TrackY0 + t * (TrackH + TrackGap);
            string name = track.Char != null && track.Char.charInfo != null && track.Char.charInfo.fileParam != null
                ? track.Char.charInfo.fileParam.fullname : "未割り当て";

            // Clicking the header opens the character picker below this track.
            if (GUI.Button(new Rect(8, y, HeaderW, 26), "キャラ" + TrackLetter(t) + " " + name, _headerStyle))
            {
                _popup = PopupKind.CharPicker;
                _popupTrack = t;
                _popupPos = new Vector2(8, y + TrackH + 4);
            }
            track.Volume = GUI.HorizontalSlider(new Rect(8, y + 30, HeaderW, 14), track.Volume, 0f, 1f);

            GUI.DrawTexture(new Rect(TimelineX0, y, TimelineW, TrackH), _texTrack);

            foreach (Clip clip in track.Clips)
            {
                float x = TimeToX(clip.Start);
                // Very short clips are drawn at least 14 px wide so they remain visible.
                float w = Mathf.Max(14, TimeToX(clip.End) - x);
                Rect r = new Rect(x, y + 4, w, 36);
                GUI.DrawTexture(r, t == 0 ? _texClipA : t == 1 ? _texClipB : _texClipC);
                if (ReferenceEquals(clip, _selectedClip))
                {
                    GUI.DrawTexture(new Rect(x, y + 4, w, 3), _texPlayhead);
                }
                GUI.Label(new Rect(x + 4, y + 4, w - 6, 36), Path.GetFileNameWithoutExtension(clip.RelPath), _clipStyle);
            }
        }

        /// <summary>
        /// One line through the ruler and all track lanes at the playhead's position.
        /// </summary>
        void DrawPlayhead()
        {
            float x = TimeToX(_playhead);
            GUI.DrawTexture(new Rect(x - 1, RulerY, 2, TrackY0 + _tracks.Length * (TrackH + TrackGap) - RulerY), _texPlayhead);
        }

        /// <summary>
        /// Handles ruler scrubbing, clip dragging, right-click menus and left-click selection; each
        /// handled event is consumed and the method returns early.
        /// </summary>
        void HandleTimelineMouse()
        {
            Event e = Event.current;
            if (e == null)
            {
                return;
            }
            Vector2 mouse = e.mousePosition;

            // While any popup is open, the timeline ignores the mouse so clicks reach the popup.
            if (_popup != PopupKind.None)
            {
                return;
            }

            Rect ruler = new Rect(TimelineX0, RulerY, TimelineW, 22);
            if (e.type == EventType.MouseDown && e.button == 0 && ruler.Contains(mouse))
            {
                _scrubbing = true;
                SeekTo(XToTime(mouse.x));
                e.Use();
                return;
            }
            if (_scrubbing && e.type == EventType.MouseDrag)
            {
                SeekTo(XToTime(mouse.x));
                e.Use();
                return;
            }
            // Releasing the mouse anywhere ends scrubbing, even outside the ruler.
            if (e.type == EventType.MouseUp)
            {
                _scrubbing = false;
            }

            if (_dragClip != null)
            {
                if (e.type == EventType.MouseDrag)
                {
                    // The new start is snapped and clamped so the clip stays inside the timeline;
                    // for a clip grabbed 1.0 s after its start, a pointer at 7.02 s gives 6.02,
                    // which snaps to 6.0.
                    float newStart = Mathf.Clamp(Snap(XToTime(mouse.x) - _dragOffset), 0f, _totalLength - _dragClip.Duration);
                    // A temporary clip with the same audio has the same length, so the overlap
                    // test sees exactly where the dragged clip would land.
                    Clip probe = new Clip { Start = newStart, Wav = _dragClip.Wav };
                    // A move that would overlap is refused and the clip stays at its last valid
                    // position.
                    if (!Overlaps(_dragTrack, probe, _dragClip))
                    {
                        _dragClip.Start = newStart;
                    }
                    e.Use();
                    return;
                }
                if (e.type == EventType.MouseUp)
                {
                    // Drag changes starts freely, so the track is resorted on release to restore
                    // start order.
                    _tracks[_dragTrack].Clips.Sort((a, b) => a.Start.CompareTo(b.Start));
                    _dragClip = null;
                    _dragTrack = -1;
                    e.Use();
                }
                // While a drag is in progress, every other event is ignored.
                return;
            }

            if (e.type != EventType.MouseDown)
            {
                return;
            }

            for (int t = 0; t < _tracks.Length; t++)
            {
                float y = TrackY0 + t * (TrackH + TrackGap);
                Rect lane = new Rect(TimelineX0, y, TimelineW, TrackH);
                if (!lane.Contains(mouse))
                {
                    continue;
                }

                Clip hit = null;
                foreach (Clip c in _tracks[t].Clips)
                {
                    float x0 = TimeToX(c.Start);
                    float x1 = TimeToX(c.End);
                    if (mouse.x >= x0 && mouse.x <= x1)
                    {
                        hit = c;
                        break;
                    }
                }

                // Right-click opens the clip menu over a clip, or the WAV picker at the snapped
                // time over empty lane, refreshing the file list first.
                if (e.button == 1)
                {
                    _popupTrack = t;
                    _popupPos = mouse;
                    _popupScroll = Vector2.zero;
                    if (hit != null)
                    {
                        _popup = PopupKind.ClipMenu;
                        _popupClip = hit;
                        _selectedClip = hit;
                        _selectedTrack = t;
                    }
                    else
                    {
                        _popup = PopupKind.WavPicker;
                        _popupTime = Snap(XToTime(mouse.x));
                        RefreshWavList();
                    }
                    e.Use();
                }
                else if (e.button == 0 && hit != null)
                {
                    _selectedClip = hit;
                    _selectedTrack = t;
                    _dragClip = hit;
                    _dragTrack = t;
                    _dragOffset = XToTime(mouse.x) - hit.Start;
                    e.Use();
                }
                return;
            }
        }

        /// <summary>
        /// A seek while playing clears the playing clips so Update restarts audio at the new
        /// position; when stopped or paused only the playhead moves.
        /// </summary>
        void SeekTo(float time)
        {
            _playhead = Mathf.Clamp(time, 0f, _totalLength);
            if (_playing)
            {
                RestartClipAudio();
            }
        }

        /// <summary>
        /// Draws the open popup, sized by kind and pulled inside the window's bounds so it never
        /// spills off the window.
        /// </summary>
        void DrawPopup()
        {
            if (_popup == PopupKind.None)
            {
                return;
            }
            float w = _popup == PopupKind.WavPicker ? 390f : 300f;
            float h = _popup == PopupKind.ClipMenu ? 110f : _popup == PopupKind.WavPicker ? 338f : 260f;
            float x = Mathf.Min(_popupPos.x, _rect.width - w - 8);
            float y = Mathf.Min(_popupPos.y, _rect.height - h - 8);
            Rect r = new Rect(x, y, w, h);
            GUI.DrawTexture(r, _texDark);
            GUI.Box(r, GUIContent.none);

            Event e = Event.current;
            // Checked before the popup's contents run; a click outside closes the popup once the
            // contents have been processed.
            bool outsideClick = e != null && e.type == EventType.MouseDown && !r.Contains(e.mousePosition);

            GUILayout.BeginArea(new Rect(x + 8, y + 8, w - 16, h - 16));
            if (_popup == PopupKind.CharPicker)
            {
                GUILayout.Label("キャラ" + TrackLetter(_popupTrack) + "に割り当てるキャラ:", _labelStyle);
                _popupScroll = GUILayout.BeginScrollView(_popupScroll);
                if (GUILayout.Button("未割り当て", _listButtonStyle))
                {
                    // The current character's mouth is restored before it is replaced or cleared,
                    // so it is not left in a driven shape.
                    RestoreMouth(_tracks[_popupTrack]);
                    _tracks[_popupTrack].Char = null;
                    _popup = PopupKind.None;
                }
                foreach (OCIChar c in SceneChars())
                {
                    string label = c.charInfo.fileParam != null ? c.charInfo.fileParam.fullname : "(no name)";
                    if (GUILayout.Button(label, _listButtonStyle))
                    {
                        RestoreMouth(_tracks[_popupTrack]);
                        _tracks[_popupTrack].Char = c;
                        // A clip already playing keeps its PlayingClip, so the new character's
                        // mouth is captured here for RestoreMouth to put back.
                        if (_tracks[_popupTrack].PlayingClip != null)
                        {
                            SnapshotMouth(_tracks[_popupTrack]);
                        }
                        _status = "キャラ" + TrackLetter(_popupTrack) + " = " + label;
                        _popup = PopupKind.None;
                    }
                }
                GUILayout.EndScrollView();
            }
            else if (_popup == PopupKind.WavPicker)
            {
                GUILayout.Label($"トラック{TrackLetter(_popupTrack)} {_popupTime:F2}秒に追加するwav:", _labelStyle);
                _popupScroll = GUILayout.BeginScrollView(_popupScroll);
                if (_wavFiles.Count == 0)
                {
                    GUILayout.Label("UserData\\LantaRio にwavがありません", _labelStyle);
                }
                foreach (string path in _wavFiles)
                {
                    string rel = RelPathOf(path);
                    if (GUILayout.Button(rel, _listButtonStyle))
                    {
                        // The popup closes whether the add succeeded or failed; a failure only
                        // shows in the status line.
                        TryAddClip(_popupTrack, rel, _popupTime);
                        _popup = PopupKind.None;
                    }
                }
                GUILayout.EndScrollView();
            }
            else if (_popup == PopupKind.ClipMenu)
            {
                if (_popupClip != null)
                {
                    GUILayout.Label(Path.GetFileName(_popupClip.RelPath), _labelStyle);
                    if (GUILayout.Button("削除", _buttonStyle))
                    {
                        _tracks[_popupTrack].Clips.Remove(_popupClip);
                        if (ReferenceEquals(_selectedClip, _popupClip))
                        {
                            _selectedClip = null;
                        }
                        _popup = PopupKind.None;
                    }
                    if (GUILayout.Button("複製（直後に配置）", _buttonStyle))
                    {
                        // The copy starts 0.1 s after the original ends; it goes through the
                        // normal add path, so it may extend the timeline or be refused if it
                        // overlaps.
                        TryAddClip(_popupTrack, _popupClip.RelPath, _popupClip.End + 0.1f);
                        _popup = PopupKind.None;
                    }
                    if (GUILayout.Button("ここから再生", _buttonStyle))
                    {
                        SeekTo(_popupClip.Start);
                        // Only starts playback when not already running, so an active playback
                        // just jumps to the clip.
                        if (!_playing || _paused)
                        {
                            TogglePlayPause();
                        }
                        _popup = PopupKind.None;
                    }
                }
            }
            GUILayout.EndArea();

            if (outsideClick)
            {
                _popup = PopupKind.None;
            }
        }

        string _status = "";
        /// <summary>
        /// Timeline length in seconds, kept within 5 to 180.
        /// </summary>
        float _totalLength = 30f;
        /// <summary>
        /// Multiplier on mouth openness from audio, 0.1 to 2.5; the open cap limits the product in
        /// the face hook.
        /// </summary>
        float _mouthStrength = 1f;
        float _mouthOpenCap = 1f;

        /// <summary>
        /// Layout constants in unscaled window units, shared by drawing and mouse hit tests.
        /// </summary>
        const float HeaderW = 110f;
        const float RulerY = 118f;
        const float TrackY0 = 144f;
        const float TrackH = 44f;
        const float TrackGap = 8f;

        /// <summary>
        /// One placed recording: its path relative to the WAV folder, its start in seconds and its
        /// audio; length comes from the audio, or 0 when there is none.
        /// </summary>
        sealed class Clip
        {
            public string RelPath;
            public float Start;
            public WavData Wav;
            public float Duration => Wav != null ? Wav.Duration : 0f;
            public float End => Start + Duration;
        }

        /// <summary>
        /// Per-track state shared between the editor, playback and the face hook: assigned
        /// character, clips sorted by start, audio source, volume, the smoothed mouth values, and
        /// the mouth snapshot to restore.
        /// </summary>
        sealed class Track
        {
            public OCIChar Char;
            public readonly List<Clip> Clips = new List<Clip>();
            public AudioSource Source;
            public float Volume = 1f;
            public readonly float[] Weights = new float[5];
            public Clip PlayingClip;
            public bool MouthActive;
            public float Open;
            public Dictionary<int, float> SavedDict;
            public ChaControl SavedCha;
        }

        /// <summary>
        /// Fixed at three tracks; track indices from the UI and from saved scenes are checked
        /// against this length.
        /// </summary>
        readonly Track[] _tracks = { new Track(), new Track(), new Track() };
        readonly Dictionary<string, WavData> _wavCache = new Dictionary<string, WavData>();
        readonly List<string> _wavFiles = new List<string>();

        /// <summary>
        /// -1 means no drag or no selected track.
        /// </summary>
        int _dragTrack = -1;
        int _selectedTrack = -1;

        enum PopupKind
        {
            None,
            CharPicker,
            WavPicker,
            ClipMenu
        }

        internal static class Hooks
        {
            /// <summary>
            /// Runs after the game's face update for each character, so the values written here
            /// replace whatever that update set for the mouth in the same frame.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(FaceBlendShape), "OnLateUpdate")]
            static void AfterOnLateUpdate(FaceBlendShape __instance)
            {
                Plugin p = Plugin.Instance;
                if (p == null)
                {
                    return;
                }
                foreach (Track track in p._tracks)
                {
                    if (!track.MouthActive || track.Char == null)
                    {
                        continue;
                    }
                    ChaControl cha = track.Char.charInfo;
                    // Each face instance is matched to its own character, so a track only drives
                    // the character it is assigned to.
                    if (cha == null || !ReferenceEquals(cha.fbsCtrl, __instance) || cha.mouthCtrl == null)
                    {
                        continue;
                    }

                    // Openness is scaled by strength and capped; for example openness 0.6 at
                    // strength 1.5 gives 0.9, leaving key 0 at 0.1 and each vowel at its weight
                    // times 0.9.
                    float open = Mathf.Min(track.Open * p._mouthStrength, p._mouthOpenCap);
                    var dict = new Dictionary<int, float> { { 0, 1f - open } };
                    for (int i = 0; i < 5; i++)
                    {
                        float w = track.Weights[i] * open;
                        // Near-zero vowel weights are left out of the dictionary.
                        if (w > 0.001f)
                        {
                            dict[VowelPtn[i]] = w;
                        }
                    }
                    Call(cha.mouthCtrl, "ChangeFace", new Dictionary<int, float>(dict), false);
                    Call(cha.mouthCtrl, "CalculateBlendShape");

                    // Beyond full opening, write the vowel blend shapes directly so they can exceed 100.
                    if (open > 1.0f)
                    {
                        // Only past full opening: for example a vowel weight of 0.8 with openness
                        // 1.6 writes 1.28 × 100 = 128 straight into the mesh.
                        FBSTargetInfo[] targets = Plugin.GetTargets(cha.mouthCtrl);
                        if (targets != null)
                        {
                            foreach (FBSTargetInfo target in targets)
                            {
                                if (target == null)
                                {
                                    continue;
                                }
                                SkinnedMeshRenderer smr = Plugin.GetField(target, "smrTarget") as SkinnedMeshRenderer;
                                FBSTargetInfo.CloseOpen[] ptn = Plugin.GetPtnSet(target);
                                // Needs at least 24 patterns so every index in VowelPtn is valid,
                                // plus a mesh to write to.
                                if (smr == null || smr.sharedMesh == null || ptn == null || ptn.Length <= 23)
                                {
                                    continue;
                                }
                                for (int i = 0; i < 5; i++)
                                {
                                    FBSTargetInfo.CloseOpen pair = ptn[VowelPtn[i]];
                                    int closeShape = Plugin.GetInt(pair, "Close");
                                    int openShape = Plugin.GetInt(pair, "Open");
                                    float w = track.Weights[i] * open;
                                    // Writes only when the pattern's close and open shapes are the
                                    // same blend shape and that index exists on the mesh.
                                    if (closeShape >= 0 && closeShape == openShape && closeShape < smr.sharedMesh.blendShapeCount)
                                    {
                                        smr.SetBlendShapeWeight(closeShape, w * 100f);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
