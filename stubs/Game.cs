/*
 * Stand-in for the game's Studio, which can't run here: a scene of characters, each with a face
 * whose mouth controller turns a pattern dictionary into blend shape weights, a camera that counts
 * its updates unless one of its conditions blocks it, and a plain scene file that keeps the
 * characters and the extended data. It draws, animates and loads no real character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using AIChara;
using ExtensibleSaveFormat;
using KKAPI.Studio.SaveLoad;
using UnityEngine;

public class Singleton<T> : MonoBehaviour where T : class
{
    public static T Instance { get; private set; }

    protected virtual void Awake()
    {
        Instance = this as T;
    }
}

public class FBSTargetInfo
{
    public SkinnedMeshRenderer smrTarget;
    public CloseOpen[] PtnSet;

    public class CloseOpen
    {
        public int Close;
        public int Open;
    }
}

public class FBSCtrlMouth
{
    public Dictionary<int, float> dictNowFace = new Dictionary<int, float> { { 0, 1f } };
    public FBSTargetInfo[] FBSTarget;

    public void ChangeFace(Dictionary<int, float> dictFace, bool blend)
    {
        dictNowFace = new Dictionary<int, float>(dictFace);
    }

    /// <summary>Sets every pattern's blend shape to the sum of the weights that name it, held within 0-100.</summary>
    public void CalculateBlendShape()
    {
        foreach (FBSTargetInfo target in FBSTarget ?? new FBSTargetInfo[0])
        {
            var sums = new Dictionary<int, float>();
            foreach (FBSTargetInfo.CloseOpen pair in target.PtnSet)
            {
                sums[pair.Open] = 0f;
            }
            foreach (KeyValuePair<int, float> kv in dictNowFace)
            {
                if (kv.Key >= 0 && kv.Key < target.PtnSet.Length)
                {
                    sums[target.PtnSet[kv.Key].Open] += kv.Value * 100f;
                }
            }
            foreach (KeyValuePair<int, float> kv in sums)
            {
                target.smrTarget.SetBlendShapeWeight(kv.Key, Mathf.Clamp(kv.Value, 0f, 100f));
            }
        }
    }
}

public class FaceBlendShape
{
    public FBSCtrlMouth MouthCtrl;

    /// <summary>The face's own late update: recomputes the mouth from its current dictionary.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLateUpdate()
    {
        MouthCtrl.CalculateBlendShape();
    }
}

namespace AIChara
{
    public class ChaFileParameter
    {
        public string fullname;
    }

    public class ChaControl
    {
        /// <summary>Patterns on the stand-in face; pattern i drives blend shape i alone.</summary>
        public const int PatternCount = 24;

        public ChaFileParameter fileParam;
        public FBSCtrlMouth mouthCtrl;
        public FaceBlendShape fbsCtrl;

        public ChaControl(string fullname)
        {
            fileParam = new ChaFileParameter { fullname = fullname };
            var target = new FBSTargetInfo
            {
                smrTarget = new SkinnedMeshRenderer { sharedMesh = new Mesh { blendShapeCount = PatternCount } },
                PtnSet = Enumerable.Range(0, PatternCount).Select(i => new FBSTargetInfo.CloseOpen { Close = i, Open = i }).ToArray(),
            };
            mouthCtrl = new FBSCtrlMouth { FBSTarget = new[] { target } };
            fbsCtrl = new FaceBlendShape { MouthCtrl = mouthCtrl };
            mouthCtrl.CalculateBlendShape();
        }
    }
}

namespace Studio
{
    public class ObjectCtrlInfo
    {
    }

    public class OCIChar : ObjectCtrlInfo
    {
        public ChaControl charInfo;
    }

    public class CameraControl : MonoBehaviour
    {
        public delegate bool NoCtrlFunc();

        public NoCtrlFunc noCtrlCondition;
        public NoCtrlFunc zoomCondition;
        public NoCtrlFunc keyCondition;

        /// <summary>How many updates moved the camera.</summary>
        public int updateCount;

        /// <summary>True when a condition held the camera still in the last update.</summary>
        public bool blocked;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InternalUpdateCameraState()
        {
            blocked = new[] { noCtrlCondition, zoomCondition, keyCondition }.Any(c => c != null && c());
            if (!blocked)
            {
                updateCount++;
            }
        }
    }

    public class Studio : Singleton<Studio>
    {
        public Dictionary<int, ObjectCtrlInfo> dicObjectCtrl = new Dictionary<int, ObjectCtrlInfo>();
        CameraControl m_CameraCtrl;
        int _nextKey;

        public CameraControl cameraCtrl => m_CameraCtrl;

        protected override void Awake()
        {
            base.Awake();
            m_CameraCtrl = gameObject.AddComponent<CameraControl>();
        }

        public OCIChar AddChara(string fullname)
        {
            var oci = new OCIChar { charInfo = new ChaControl(fullname) };
            dicObjectCtrl[_nextKey++] = oci;
            return oci;
        }

        /// <summary>Raises the save event, then writes each character and each extended data string.</summary>
        public void SaveScene(string path)
        {
            StudioSaveLoadApi.RaiseSceneSave();
            var lines = new List<string>();
            foreach (KeyValuePair<int, ObjectCtrlInfo> kv in dicObjectCtrl)
            {
                if (kv.Value is OCIChar oci)
                {
                    lines.Add($"chara\t{kv.Key}\t{Uri.EscapeDataString(oci.charInfo.fileParam.fullname)}");
                }
            }
            foreach (KeyValuePair<string, PluginData> ext in ExtendedSave.SceneData)
            {
                foreach (KeyValuePair<string, object> kv in ext.Value.data)
                {
                    lines.Add($"ext\t{Uri.EscapeDataString(ext.Key)}\t{ext.Value.version}\t{Uri.EscapeDataString(kv.Key)}\t{Uri.EscapeDataString(kv.Value?.ToString() ?? "")}");
                }
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>Makes the saved characters anew, fills the extended data and raises the load event.</summary>
        public void LoadScene(string path)
        {
            string[] lines = File.ReadAllLines(path);
            dicObjectCtrl.Clear();
            ExtendedSave.SceneData.Clear();
            var loaded = new Dictionary<int, ObjectCtrlInfo>();
            foreach (string[] f in lines.Select(l => l.Split('\t')))
            {
                if (f[0] == "chara")
                {
                    loaded[int.Parse(f[1])] = AddChara(Uri.UnescapeDataString(f[2]));
                }
                else if (f[0] == "ext")
                {
                    string id = Uri.UnescapeDataString(f[1]);
                    if (!ExtendedSave.SceneData.TryGetValue(id, out PluginData data))
                    {
                        ExtendedSave.SceneData[id] = data = new PluginData { version = int.Parse(f[2]) };
                    }
                    data.data[Uri.UnescapeDataString(f[3])] = Uri.UnescapeDataString(f[4]);
                }
            }
            StudioSaveLoadApi.RaiseSceneLoad(loaded);
        }
    }
}
