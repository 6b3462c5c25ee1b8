/*
 * Drives the plug-in job by job through the HostTest helpers. Each test calls Start, then acts by
 * clicks, drags, key chords and frames at screen points, and checks drawn GUI items, audio
 * sources, face weights, saved files or camera counters. Points are window pixels, or timeline
 * seconds through X together with the lane constants. Frames run at the default 1/60 s, so frame
 * counts turn into seconds. Files written under Root outlast a second Start, which is how config
 * and scene persistence are checked.
 */
using System;
using System.IO;
using System.Linq;
using AIChara;
using HarmonyLib;
using Studio;
using UnityEngine;
using Xunit;

namespace LantaRio.Tests
{
    /// <summary>One test per job of the plug-in, driven through the example host.</summary>
    public class JobTests : HostTest
    {
        /// <summary>
        /// A one-second clip shared by all tests here; the placement message reports its length as
        /// 1.00 s, and the edit and transport arithmetic relies on that length.
        /// </summary>
        static readonly byte[] Voice = Wav.File(Wav.Vowel(850, 1400, 1.0));

        [Fact]
        public void Load_BindsSettingsMakesSourcesFolderPatchesAndLogs()
        {
            // Console output is captured only around Start, and the finally restores the real
            // writer even if Start throws, so the load line can be searched for afterwards.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try { Start(show: false); } finally { Console.SetOut(console); }

            Assert.Contains("LantaRio 0.3.4 loaded", log.ToString());
            Assert.Equal(3, H.Sources.Length);
            Assert.True(Directory.Exists(WavDir));
            Assert.Contains("UI scale (%) = 100", File.ReadAllText(Path.Combine(Root, "BepInEx", "config", "lantario.long.cfg")));
            // Both Harmony checks look for a patch whose owner is Plugin.GUID, and of the right
            // kind, a postfix on the face update and a prefix on the camera update.
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(FaceBlendShape), "OnLateUpdate")).Postfixes, p => p.owner == Plugin.GUID);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(CameraControl), "InternalUpdateCameraState")).Prefixes, p => p.owner == Plugin.GUID);
        }

        [Fact]
        public void ShowHide_ShortcutCloseButtonAndShowOnStart()
        {
            Start(show: false);
            Assert.Empty(GUI.Drawn);
            // A bare L must not open the window; only the chord with LeftAlt does, and the ×
            // button closes it again, leaving nothing drawn.
            H.Key("L");
            Assert.Empty(GUI.Drawn);
            H.Key("LeftAlt+L");
            Assert.True(Shows("LantaRio Long 0.3.4"));
            ClickOn("×");
            Assert.Empty(GUI.Drawn);

            // Overwrites the config from the first start with only the show-on-start key and then
            // restarts, so the window must appear without any key press.
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "lantario.long.cfg"), "[Window]\nShow window on start = true\n");
            Start(show: false);
            Assert.True(Shows("LantaRio Long 0.3.4"));
        }

        [Fact]
        public void WavList_EmptyMessageRefreshCountAndSortedSubfolders()
        {
            Start();
            Assert.True(Shows("（0件）"));
            // A click on lane A with the extra argument 1 reports that the wav folder holds no
            // files.
            H.Click(X(1), LaneA, 1);
            Assert.True(Shows("UserData\\LantaRio にwavがありません"));

            // Files are written after Start, so the count changes only once the refresh button
            // rescans; the file in the subfolder counts too, giving 2.
            WriteWav("z.wav", Voice);
            WriteWav(Path.Combine("sub", "a.wav"), Voice);
            ClickOn("一覧を更新");
            Assert.True(Shows("（2件）"));
            H.Click(X(1), LaneA, 1);
            Assert.True(Find("sub").Screen.y < Find("z.wav").Screen.y);
        }

        [Fact]
        public void PlaceClip_SnapsShowsAndReportsBadFiles()
        {
            WriteWav("voice.wav", Voice);
            WriteWav("bad.wav", Wav.File(Wav.Silence(0.5), bits: 8));
            Start();
            // 5.37 s is placed at 5.35 s, which fits a 0.05 s grid (5.37 / 0.05 = 107.4, rounded
            // to 107); the clip's label is drawn 4 pixels right of its start.
            Place("voice.wav", LaneA, 5.37f);
            Assert.True(Shows("配置: voice.wav @ 5.35秒（1.00秒）"));
            Assert.Contains(GUI.Drawn, c => c.Kind == "label" && c.Text == "voice" && Math.Abs(c.Screen.x - X(5.35f) - 4) < 1);

            // An 8-bit file is refused, with the bit depth named in the message, instead of being
            // placed.
            Place("bad.wav", LaneB, 1);
            Assert.True(Shows("音声読み込み失敗: 未対応のビット深度: 8"));
        }

        [Fact]
        public void EditClips_SelectDragMenuAndFooterDelete()
        {
            WriteWav("voice.wav", Voice);
            Start();
            Place("voice.wav", LaneA, 2);
            // A plain click at 2.5 s falls inside the clip spanning 2 to 3 s and selects it.
            H.Click(X(2.5f), LaneA);
            Assert.True(Shows("選択中: A voice.wav 開始2.00秒 長さ1.00秒"));

            // The drag moves the clip by the pointer offset, 6.52 - 2.5 = 4.02 s, so the start 2
            // becomes 6.02 and lands at 6.00.
            H.Drag(X(2.5f), LaneA, X(6.52f), LaneA);
            Assert.True(Shows("開始6.00秒"));

            H.Click(X(6.5f), LaneA, 1);
            // The copy of the clip spanning 6 to 7 s lands at 7.10 s, so the button-1 click at 7.5
            // s below hits the copy rather than the original.
            ClickOn("複製（直後に配置）");
            Assert.True(Shows("配置: voice.wav @ 7.10秒"));
            Assert.Equal(2, GUI.Drawn.Count(c => c.Text == "voice"));

            H.Click(X(7.5f), LaneA, 1);
            ClickOn("削除");
            Assert.Equal(1, GUI.Drawn.Count(c => c.Text == "voice"));

            H.Click(X(6.5f), LaneA, 1);
            // Playing from the clip starts at its own beginning: track A reports clip time 0.0 and
            // source 0 is playing.
            ClickOn("ここから再生");
            Assert.Contains("track A: voice time 0.0", H.Describe());
            Assert.True(H.Sources[0].isPlaying);

            H.Click(X(6.5f), LaneA);
            // The footer delete acts on the selection made by the plain click, not through the
            // button-1 menu.
            ClickOn("クリップ削除");
            Assert.DoesNotContain(GUI.Drawn, c => c.Text == "voice");
        }

        [Fact]
        public void Transport_PlayPauseStopScrubVolumeAndGaps()
        {
            WriteWav("voice.wav", Voice);
            Start();
            Place("voice.wav", LaneA, 1);
            H.Click(68 + 55, 241);
            Assert.True(Shows("ms"));

            H.Key("LeftAlt+J");
            // 89 frames of 1/60 s come to about 1.48 s; the source time 0.5 is the timeline
            // position minus the clip's 1 s start, and the 0.05 tolerance covers the difference.
            H.Frames(89);
            AudioSource a = H.Sources[0];
            Assert.True(a.isPlaying);
            Assert.Equal("voice", a.clip.name);
            Assert.Equal(0.5f, a.time, 0.05f);
            Assert.Equal(0.5f, a.volume, 0.01f);
            Assert.True(Shows("再生位置 1.50 / 30 秒"));

            ClickOn("一時停止");
            H.Frames(5);
            // While paused, the source reports isPaused and the shown position stays at 1.5.
            Assert.True(a.isPaused);
            Assert.True(Shows("再生位置 1.5"));
            ClickOn("再生");
            // The clip spans 1 to 2 s; about 0.67 s more from 1.5 runs past its end, so its source
            // is no longer playing.
            H.Frames(40);
            Assert.False(a.isPlaying);

            H.Key("LeftAlt+K");
            Assert.True(Shows("再生位置 0.00 / 30 秒"));
            // A click at y 189 seeks: the position follows X(1.2) to 1.20 s while stopped.
            H.Click(X(1.2f), 189);
            Assert.True(Shows("再生位置 1.20 / 30 秒"));
            ClickOn("停止・0秒へ");
            Assert.True(Shows("再生位置 0.00 / 30 秒"));
        }

        [Fact]
        public void LengthSlider_WholeSecondsRefusedBelowLastClipEnd()
        {
            WriteWav("voice.wav", Voice);
            Start();
            // The length slider starts at x 148 and spans 130 pixels for 5 to 180 s, as in the
            // rule tests' SetLength; 15.4 / 175 of the way gives 20.4 s, kept as whole seconds,
            // 20.
            H.Click(148 + 130 * 15.4f / 175, 144);
            Assert.True(Shows("総時間 20秒"));

            Place("voice.wav", LaneA, 18, 20);
            // A clip at 18 s runs to 19 s, so the 10 s asked for here is refused and the length
            // stays 20.
            H.Click(148 + 130 * 5f / 175, 144);
            Assert.True(Shows("総時間 20秒"));
            Assert.True(Shows("クリップがはみ出すため総時間を短くできません"));
        }

        [Fact]
        public void CharacterPerTrack_AssignAndUnassign()
        {
            Start();
            H.AddChar("Yui");
            // The track button's text carries the assigned name, so after assigning, the same
            // button is found as キャラB Yui to reopen the list and pick 未割り当て.
            ClickOn("キャラB 未割り当て");
            ClickOn("Yui");
            Assert.True(Shows("キャラB Yui"));
            ClickOn("キャラB Yui");
            ClickOn("未割り当て");
            Assert.True(Shows("キャラB 未割り当て"));
        }

        [Fact]
        public void LipSync_DrivesAssignedMouthAndRestoresOnStop()
        {
            WriteWav("voice.wav", Voice);
            Start();
            OCIChar yui = H.AddChar("Yui");
            ClickOn("キャラA 未割り当て");
            ClickOn("Yui");
            Place("voice.wav", LaneA, 0);
            H.Key("LeftAlt+J");
            // Half a second in, inside the clip, entry 0 of the face dictionary has fallen below
            // 0.2, and among the entries from 19 up, 19 weighs most.
            H.Frames(30);

            var face = yui.charInfo.mouthCtrl.dictNowFace;
            Assert.True(face[0] < 0.2f);
            Assert.Equal(19, face.Keys.Where(k => k >= 19).OrderByDescending(k => face[k]).First());
            Assert.Contains("shapes 0:", H.Describe());

            // After stop, the dictionary holds only entry 0 at 1.
            H.Key("LeftAlt+K");
            face = yui.charInfo.mouthCtrl.dictNowFace;
            Assert.Equal(new[] { 0 }, face.Keys.ToArray());
            Assert.Equal(1f, face[0]);
        }

        [Fact]
        public void SceneSaveLoad_KeepsArrangementRelinksCharactersAndCountsMissing()
        {
            WriteWav("voice.wav", Voice);
            Start();
            H.AddChar("Ai");
            H.AddChar("Yui");
            ClickOn("キャラB 未割り当て");
            ClickOn("Yui");
            // The Yui assignment on track B, the clip on lane B and the loop toggle are what the
            // reload must bring back.
            Place("voice.wav", LaneB, 3);
            ClickOn("ループ");
            string scene = Path.Combine(Root, "scene.txt");
            H.Save(scene);

            // A second Start gives a plug-in without that state, so all of it after Load comes
            // from the scene file.
            Start();
            H.Load(scene);
            Assert.True(Shows("キャラB Yui"));
            Assert.True(Shows("シーン読み込み完了"));
            // The clip label sits 4 pixels right of X(3) and 18 pixels above the lane B point.
            Assert.Contains(GUI.Drawn, c => c.Text == "voice" && Math.Abs(c.Screen.x - X(3) - 4) < 1 && Math.Abs(c.Screen.y - (LaneB - 18)) < 1);
            H.Save(scene);
            // Saving again after the load must write the same header; %09 is an escaped tab, so
            // the header reads v1, a 30 s length and loop flag 1.
            Assert.Contains("v1%0930%091%09", File.ReadAllText(scene));

            File.Delete(Path.Combine(WavDir, "voice.wav"));
            // The clip line now names a file that is gone, so the load counts one skipped clip.
            H.Load(scene);
            Assert.True(Shows("wavが見つからないクリップ 1件をスキップ"));
        }

        [Fact]
        public void Window_DragKeepsPositionAcrossRestartAndScaleMovesHitTests()
        {
            Start();
            // Dragging from (200, 70) moves the window by (100, 100), so the × button goes from 60
            // + 744 to 160 + 744.
            H.Drag(200, 70, 300, 170);
            Assert.Equal(160 + 744, Find("×").Screen.x, 1f);
            // The moved position survives a restart.
            Start();
            Assert.Equal(160 + 744, Find("×").Screen.x, 1f);

            // Rewriting the config leaves only the 50% scale, so the window is back at 60 and
            // every offset inside it halves: × at 60 + 372, and the hit point at 60 + 379.5, 60 +
            // 6.5 closes it.
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "lantario.long.cfg"), "[Window]\nUI scale (%) = 50\n");
            Start();
            Assert.Equal(60 + 744 * 0.5f, Find("×").Screen.x, 1f);
            H.Click(60 + 759 * 0.5f, 60 + 13 * 0.5f);
            Assert.Empty(GUI.Drawn);
        }

        [Fact]
        public void CameraBlock_SkipsUpdatesWhilePointerIsOverWindow()
        {
            Start();
            CameraControl cam = H.Studio.cameraCtrl;
            // (300, 300) is over the window, so five frames leave the camera's update count
            // unchanged and its no-control check true.
            H.Move(300, 300);
            int count = cam.updateCount;
            H.Frames(5);
            Assert.Equal(count, cam.updateCount);
            Assert.True(cam.noCtrlCondition());

            H.Move(1500, 900);
            H.Frames(5);
            // Outside the window the count grows by 6, one more than the five frames; in the rule
            // tests a lone H.Move also adds one update.
            Assert.Equal(count + 6, cam.updateCount);
            Assert.False(cam.noCtrlCondition());
        }
    }
}
