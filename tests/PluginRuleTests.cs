/*
 * Checks the numeric and format rules behind the jobs through the same HostTest helpers. Covered
 * are snapping and clamping of clip starts, overlap refusal, timeline growth and its 180 s cap,
 * stop or loop at the end, and seeking. Also covered are the text written to and read from the
 * scene's extended data, mouth weights, and the camera block under UI scale. The helpers here turn
 * seconds into slider and clip pixels, and LoadText writes a scene file by hand so that
 * out-of-range or unknown values reach the loader.
 */
using System;
using System.IO;
using System.Linq;
using LantaRio.Example;
using Studio;
using UnityEngine;
using Xunit;

namespace LantaRio.Tests
{
    /// <summary>The rules the plug-in's jobs rest on, driven through the example host.</summary>
    public class PluginRuleTests : HostTest
    {
        static readonly byte[] Voice = Wav.File(Wav.Vowel(850, 1400, 1.0));

        /// <summary>
        /// The file is written before Start, so the first wav list already holds it.
        /// </summary>
        Host StartWithVoice()
        {
            WriteWav("voice.wav", Voice);
            return Start();
        }

        /// <summary>
        /// Takes the nth voice label in draw order and subtracts the label's 4-pixel offset to get
        /// that clip's start pixel.
        /// </summary>
        float ClipX(int nth = 0) => GUI.Drawn.Where(c => c.Text == "voice").ElementAt(nth).Screen.x - 4;

        /// <summary>
        /// The slider maps 5 to 180 s onto 130 pixels from x 148. The cap of 129.9 keeps 180 s
        /// inside the control, because Rect.Contains excludes the right edge x + width.
        /// </summary>
        void SetLength(float seconds) => H.Click(148 + Math.Min(129.9f, 130 * (seconds - 5) / 175), 144);

        [Fact]
        public void Placing_ClampsIntoTimelineGrowsToFitAtMost180AndRefusesOverlap()
        {
            StartWithVoice();
            // A 1 s clip at 29.5 s ends at 30.5, past the 30 s default, so the length grows to the
            // next whole second, 31.
            Place("voice.wav", LaneA, 29.5f);
            Assert.True(Shows("総時間 31秒"));

            // 28.8 to 29.8 overlaps the clip at 29.5 on the same lane and is refused; 28.5 ends
            // exactly where that clip begins and is accepted, and lane B is checked on its own.
            Place("voice.wav", LaneA, 28.8f, 31);
            Assert.True(Shows("同じトラックのクリップと重なるため配置できません"));
            Place("voice.wav", LaneA, 28.5f, 31);
            Assert.True(Shows("配置: voice.wav @ 28.50秒"));
            Place("voice.wav", LaneB, 30f, 31);
            Assert.True(Shows("配置: voice.wav @ 30.00秒"));

            // At the 180 s cap, a drop at 179.97 s is placed at 179.90 and the length does not
            // grow past 180.
            SetLength(180);
            Place("voice.wav", LaneC, 179.97f, 180);
            Assert.True(Shows("配置: voice.wav @ 179.90秒"));
            Assert.True(Shows("総時間 180秒"));
        }

        [Fact]
        public void Dragging_SnapsStopsBeforeOverlapAndClampsAtEnd()
        {
            StartWithVoice();
            Place("voice.wav", LaneA, 2);
            Place("voice.wav", LaneA, 5);
            // A drag of +2.7 s would put the first clip at 4.7 s, over the clip at 5; it stops at
            // 4.00, ending against that clip.
            H.Drag(X(2.5f), LaneA, X(5.2f), LaneA);
            Assert.InRange(ClipX(), X(3.9f), X(4.01f));
            Assert.True(Shows("開始4.00秒"));

            // Dragging far right clamps the second clip's start at 29, where the 1 s clip meets
            // the 30 s end.
            H.Drag(X(5.5f), LaneA, 900, LaneA);
            Assert.Equal(X(29), ClipX(1), 0.5f);
            Assert.True(Shows("開始29.00秒"));
        }

        [Fact]
        public void Playback_LoopsOrStopsAtEndAndRestartsFromEnd()
        {
            StartWithVoice();
            SetLength(5);
            Place("voice.wav", LaneA, 0, 5);
            H.Key("LeftAlt+J");
            // 310 frames are about 5.17 s, past the 5 s end: without loop the position rests at
            // 5.00 and the source stops.
            H.Frames(310);
            Assert.True(Shows("再生位置 5.00 / 5 秒"));
            Assert.True(Shows("再生終了"));
            Assert.False(H.Sources[0].isPlaying);

            // Play from the end restarts at 0: 11 frames are about 0.18 s, within 0.03 of 0.2.
            H.Key("LeftAlt+J");
            H.Frames(11);
            Assert.Equal(0.2f, H.Sources[0].time, 0.03f);

            // With loop on, 300 frames are 5 s, one full cycle, so both the position and the clip
            // time come back to about 0.2.
            ClickOn("ループ");
            H.Frames(300);
            Assert.True(Shows("再生位置 0.2"));
            Assert.True(H.Sources[0].isPlaying);
            Assert.Equal(0.2f, H.Sources[0].time, 0.05f);
        }

        [Fact]
        public void Seeking_RestartsAudioAtNewOffsetWhilePlayingAndOnResume()
        {
            StartWithVoice();
            Place("voice.wav", LaneA, 0);
            H.Key("LeftAlt+J");
            H.Frames(6);
            // Seeking while playing restarts the source at the new offset, 0.6 s into the clip,
            // and keeps it playing.
            H.Click(X(0.6f), 189);
            Assert.Equal(0.6f, H.Sources[0].time, 0.05f);
            Assert.True(H.Sources[0].isPlaying);

            // The second LeftAlt+J pauses; dragging on the ruler then moves the position to 2.5 s
            // without starting audio.
            H.Key("LeftAlt+J");
            H.Drag(X(0.6f), 189, X(2.5f), 189);
            Assert.True(Shows("再生位置 2.50 / 30 秒"));
            Assert.False(H.Sources[0].isPlaying);
            H.Click(X(0.3f), 189);
            // Resuming after a seek to 0.3 s starts the source at that offset, not where it
            // paused.
            H.Key("LeftAlt+J");
            Assert.Equal(0.3f, H.Sources[0].time, 0.05f);
        }

        [Fact]
        public void SavedText_HasHeaderKeysVolumesAndEscapedClips()
        {
            WriteWav(Path.Combine("sub", "a b.wav"), Voice);
            Start();
            H.AddChar("Yui");
            ClickOn("キャラC 未割り当て");
            ClickOn("Yui");
            // 1.23 s is saved as 1.25 on the 0.05 s grid; the path is written with / and
            // percent-escaped, so / becomes %2F and the space %20.
            Place("sub/a b.wav", LaneC, 1.23f);
            // After this click, the saved vol line reads 0 for track C.
            H.Click(68, 60 + 278);
            string scene = Path.Combine(Root, "scene.txt");
            H.Save(scene);

            // The ext line's fifth field is the timeline text escaped again as a whole; unescaping
            // it once gives the lines compared below.
            string ext = File.ReadLines(scene).Single(l => l.StartsWith("ext\tlantario.long"));
            string text = Uri.UnescapeDataString(ext.Split('\t')[4]);
            // The expected lines are the header, the character key per track with -1 for none, the
            // three track volumes, and one line per clip as track index, start and escaped path.
            Assert.Equal("v1\t30\t0\t1\t1\n-1\t-1\t0\nvol\t1\t1\t0\n2\t1.25\tsub%2Fa%20b.wav\n", text.Replace("\r\n", "\n"));
        }

        void LoadText(string timeline, params string[] charas)
        {
            string scene = Path.Combine(Root, "scene.txt");
            // Character lines get keys 4, 5 and so on in argument order, so a timeline naming key
            // 4 links the first name.
            File.WriteAllLines(scene, charas.Select((name, key) => $"chara\t{key + 4}\t{name}")
                .Append("ext\tlantario.long\t1\ttimeline\t" + Uri.EscapeDataString(timeline)));
            H.Load(scene);
        }

        [Fact]
        public void Reload_ClampsHeaderSkipsUnknownKeysAndTracksAndCountsMissing()
        {
            StartWithVoice();
            // The header's 500 is capped at 180 and its 9 at the 2.50 mouth limit. Key 4 links Yui
            // to A, while the unknown 9 and the non-number x leave B and C unassigned. Track 9 is
            // dropped silently and gone.wav counts as missing. Volumes 2 and -1 clamp to 1 and 0,
            // and 2.02 s lands at 2.00.
            LoadText("v1\t500\t1\t9\t0.1\n4\t9\tx\n9\t1\tvoice.wav\n0\t2\tgone.wav\nvol\t2\t-1\t0.5\n0\t2.02\tvoice.wav\n", "Yui");
            Assert.True(Shows("総時間 180秒"));
            Assert.True(Shows("口の開き具合 2.50"));
            Assert.True(Shows("ループ [on]"));
            Assert.True(Shows("キャラA Yui"));
            Assert.True(Shows("キャラB 未割り当て"));
            Assert.Equal(new[] { "1", "0", "0.5" }, GUI.Drawn.Where(c => c.Kind == "slider").Skip(2).Select(c => c.Text));
            Assert.Single(GUI.Drawn, c => c.Text == "voice");
            Assert.Equal(X(2, 180), ClipX(), 0.5f);
            Assert.True(Shows("wavが見つからないクリップ 1件をスキップ"));

            // Too-small values clamp up: length 1 becomes 5 s, mouth 0 becomes 0.10, and -1
            // unassigns track A.
            LoadText("v1\t1\t0\t0\n-1\n", "Yui");
            Assert.True(Shows("総時間 5秒"));
            Assert.True(Shows("口の開き具合 0.10"));
            Assert.True(Shows("キャラA 未割り当て"));
        }

        [Fact]
        public void Mouth_DrivesOnlyAssignedFaceAndRestoresOnGapAndUnassign()
        {
            StartWithVoice();
            OCIChar ai = H.AddChar("Ai");
            OCIChar yui = H.AddChar("Yui");
            ClickOn("キャラA 未割り当て");
            ClickOn("Yui");
            Place("voice.wav", LaneA, 0);
            Place("voice.wav", LaneA, 2);
            H.Key("LeftAlt+J");
            // In the first clip the mouth opens by 1 minus entry 0, and the weights from entry 19
            // up add up to that same amount; the unassigned character keeps entry 0 alone.
            H.Frames(30);
            var face = yui.charInfo.mouthCtrl.dictNowFace;
            float open = 1f - face[0];
            Assert.True(open > 0.5f);
            Assert.Equal(open, face.Where(kv => kv.Key >= 19).Sum(kv => kv.Value), 0.01f);
            Assert.Equal(new[] { 0 }, ai.charInfo.mouthCtrl.dictNowFace.Keys);

            // 72 frames are 1.2 s, in the gap between the clips at 0 to 1 s and 2 to 3 s, where
            // entry 0 is back at 1.
            H.Frames(42);
            Assert.Equal(1f, yui.charInfo.mouthCtrl.dictNowFace[0]);
            // 132 frames are 2.2 s, inside the second clip, so the mouth opens again.
            H.Frames(60);
            Assert.True(yui.charInfo.mouthCtrl.dictNowFace[0] < 0.5f);
            ClickOn("キャラA Yui");
            ClickOn("未割り当て");
            // Unassigning during playback restores the face within two frames to entry 0 alone at
            // 1.
            H.Frames(2);
            Assert.Equal(new[] { 0 }, yui.charInfo.mouthCtrl.dictNowFace.Keys);
            Assert.Equal(1f, yui.charInfo.mouthCtrl.dictNowFace[0]);
        }

        [Fact]
        public void Mouth_AboveFullOpeningWritesBlendShapesPast100()
        {
            StartWithVoice();
            OCIChar yui = H.AddChar("Yui");
            ClickOn("キャラA 未割り当て");
            ClickOn("Yui");
            Place("voice.wav", LaneA, 0);
            SkinnedMeshRenderer smr = yui.charInfo.mouthCtrl.FBSTarget[0].smrTarget;
            H.Key("LeftAlt+J");
            H.Frames(30);
            // At the default opening, the weight of blend shape 19 stays within 1 to 100.
            Assert.InRange(smr.GetBlendShapeWeight(19), 1f, 100f);

            // The click at (657, 144) moves the mouth slider to about 2.4, and the weight then
            // passes 100.
            H.Click(657, 144);
            H.Frames(2);
            Assert.True(Shows("口の開き具合 2.4"));
            Assert.True(smr.GetBlendShapeWeight(19) > 100f);
        }

        [Fact]
        public void CameraBlock_FollowsScaledWindowAndVisibility()
        {
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config")).FullName, "lantario.long.cfg"), "[Window]\nUI scale (%) = 50\n");
            Start();
            CameraControl cam = H.Studio.cameraCtrl;
            // 0.45 of 780 by 442 lands inside the window drawn at 50%, so the camera is blocked.
            H.Move(60 + 780 * 0.45f, 60 + 442 * 0.45f);
            Assert.True(cam.blocked || cam.noCtrlCondition());
            int count = cam.updateCount;
            // 60 + 0.6 × 780 is past the half-size right edge at 60 + 390, so the move's own frame
            // updates the camera once.
            H.Move(60 + 780 * 0.6f, 100);
            Assert.Equal(count + 1, cam.updateCount);

            H.Move(300, 200);
            // Hiding the window while the pointer stays over its former area lifts the block, so
            // both frames update.
            H.Key("LeftAlt+L");
            count = cam.updateCount;
            H.Frames(2);
            Assert.False(cam.noCtrlCondition());
            Assert.Equal(count + 2, cam.updateCount);
        }
    }
}
