/*
 * Runs the plug-in outside the game and drives it one frame at a time. The constructor sets the
 * settings root, then creates the Studio object and the plug-in's GameObject. Each input action
 * stores the pointer or button state and then calls Frame. Frame sends Update, advances audio,
 * runs the faces and camera, passes the given events to OnGUI, and ends with a Repaint whose
 * recorded controls Describe reports.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using Studio;
using UnityEngine;

namespace LantaRio.Example
{
    /// <summary>
    /// Does what the game and BepInEx do for the plug-in: makes the Studio scene, adds the plug-in
    /// to a GameObject and runs frames, turning the user's keys and mouse into Input and Events.
    /// </summary>
    public sealed class Host
    {
        public readonly Studio.Studio Studio;
        public readonly GameObject PluginObject;
        public readonly Plugin Plugin;
        /// <summary>Pointer in screen pixels from the top-left corner, as GUI events carry it.</summary>
        Vector2 _pointer;

        public Host(string gameRoot)
        {
            // This has to come before the plug-in is added, because BaseUnityPlugin's constructor
            // builds the settings file path from GameRootPath.
            Paths.GameRootPath = gameRoot;
            Studio = new GameObject("Studio").AddComponent<Studio.Studio>();
            PluginObject = new GameObject("BepInEx_Manager");
            Plugin = PluginObject.AddComponent<Plugin>();
        }

        /// <summary>
        /// The sources are read fresh on each use, so sources the plug-in adds later are included;
        /// Describe letters them A, B, C in this order.
        /// </summary>
        public AudioSource[] Sources => PluginObject.GetComponents<AudioSource>();

        /// <summary>One frame: Update, audio time, late face updates, camera, then OnGUI per event and to draw.</summary>
        public void Frame(params Event[] events)
        {
            // Input counts y from the bottom and GUI events count it from the top, so y is
            // flipped: on a screen 1080 high, a pointer at y 100 reads as 980.
            Input.mousePosition = new Vector3(_pointer.x, Screen.height - _pointer.y, 0f);
            PluginObject.SendMessage("Update");
            // Audio time moves after Update, so any change the plug-in makes to a source in Update
            // is in place before the frame's time is added.
            foreach (AudioSource source in Sources)
            {
                source.Advance(Time.deltaTime);
            }
            // The faces' late update runs after Update, so a mouth set during Update shows in this
            // frame's blend shape weights.
            foreach (OCIChar oci in Studio.dicObjectCtrl.Values.OfType<OCIChar>())
            {
                oci.charInfo.fbsCtrl.OnLateUpdate();
            }
            Studio.cameraCtrl.InternalUpdateCameraState();
            foreach (Event e in events)
            {
                Event.current = e;
                PluginObject.SendMessage("OnGUI");
            }
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = _pointer };
            PluginObject.SendMessage("OnGUI");
            // This is called with no keys once the frame is done, so keys given by Key stay down
            // for this one frame only.
            Input.SetKeys();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frame();
            }
        }

        /// <summary>Keys such as "LeftAlt+J" go down together for one frame.</summary>
        public void Key(string keys)
        {
            // Names are trimmed and matched without regard to case, so "leftalt + j" works. An
            // unknown name throws ArgumentException before any frame runs.
            Input.SetKeys(keys.Split('+').Select(k => (KeyCode) Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray());
            Frame();
        }

        public void Move(float x, float y)
        {
            _pointer = new Vector2(x, y);
            Frame();
        }

        public void Click(float x, float y, int button = 0)
        {
            _pointer = new Vector2(x, y);
            // The button state is set before the down frame and cleared before the up frame, so
            // Input and the GUI event agree in both frames.
            Input.SetMouseButton(button, true);
            Frame(Mouse(EventType.MouseDown, button, Vector2.zero));
            Input.SetMouseButton(button, false);
            Frame(Mouse(EventType.MouseUp, button, Vector2.zero));
        }

        /// <summary>A left press at the first point, moved in steps to the second, released there.</summary>
        public void Drag(float x1, float y1, float x2, float y2, int steps = 8)
        {
            _pointer = new Vector2(x1, y1);
            Input.SetMouseButton(0, true);
            Frame(Mouse(EventType.MouseDown, 0, Vector2.zero));
            // The path is split evenly. From (0, 0) to (80, 40) in 8 steps, each drag frame moves
            // by (10, 5) and the last one lands on (80, 40). A drag takes steps plus two frames.
            var step = new Vector2((x2 - x1) / steps, (y2 - y1) / steps);
            for (int i = 1; i <= steps; i++)
            {
                _pointer = new Vector2(x1 + step.x * i, y1 + step.y * i);
                Frame(Mouse(EventType.MouseDrag, 0, step));
            }
            Input.SetMouseButton(0, false);
            Frame(Mouse(EventType.MouseUp, 0, Vector2.zero));
        }

        Event Mouse(EventType type, int button, Vector2 delta)
        {
            return new Event { type = type, button = button, mousePosition = _pointer, delta = delta };
        }

        public OCIChar AddChar(string name)
        {
            OCIChar oci = Studio.AddChara(name);
            Frame();
            return oci;
        }

        public void Save(string path)
        {
            Studio.SaveScene(path);
        }

        public void Load(string path)
        {
            Studio.LoadScene(path);
            Frame();
        }

        /// <summary>What the window drew last, each track's source, each character's mouth and the camera.</summary>
        public string Describe()
        {
            // Lines come in a fixed order: drawn controls, such as button "Play" (10, 20, 100,
            // 22), then audio sources, then each character's mouth dictionary with only its
            // nonzero blend shapes, then the camera.
            var sb = new StringBuilder();
            foreach (DrawnControl c in GUI.Drawn)
            {
                sb.AppendLine(Invariant($"{c.Kind} \"{c.Text}\" ({c.Screen.x:0.#}, {c.Screen.y:0.#}, {c.Screen.width:0.#}, {c.Screen.height:0.#})"));
            }
            AudioSource[] sources = Sources;
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource s = sources[i];
                string state = s.isPlaying ? "playing" : s.isPaused ? "paused" : "stopped";
                sb.AppendLine(Invariant($"track {(char) ('A' + i)}: {s.clip?.name ?? "no clip"} time {s.time:0.00} volume {s.volume:0.##} {state}"));
            }
            foreach (var kv in Studio.dicObjectCtrl)
            {
                if (kv.Value is OCIChar oci)
                {
                    var mouth = oci.charInfo.mouthCtrl;
                    var smr = mouth.FBSTarget[0].smrTarget;
                    string face = string.Join(" ", mouth.dictNowFace.Select(f => Invariant($"{f.Key}:{f.Value:0.###}")));
                    string shapes = string.Join(" ", Enumerable.Range(0, smr.sharedMesh.blendShapeCount)
                        .Where(i => smr.GetBlendShapeWeight(i) != 0f).Select(i => Invariant($"{i}:{smr.GetBlendShapeWeight(i):0.#}")));
                    sb.AppendLine($"char {kv.Key} {oci.charInfo.fileParam.fullname}: mouth {face} | shapes {shapes}");
                }
            }
            sb.AppendLine($"camera: {Studio.cameraCtrl.updateCount} updates{(Studio.cameraCtrl.blocked ? ", blocked" : "")}");
            return sb.ToString();
        }

        /// <summary>
        /// Formats the interpolated numbers with a '.' decimal point, whatever the machine's
        /// culture.
        /// </summary>
        static string Invariant(FormattableString s)
        {
            return s.ToString(CultureInfo.InvariantCulture);
        }
    }
}
