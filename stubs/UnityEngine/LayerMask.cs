// Stand-in for Unity's LayerMask (UnityEngine). Layer names: the built-in ones, plus those the host adds with LayerMask.SetLayerName.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        [SerializeField] private int m_Mask;

        private static readonly string[] _names = CreateDefaultNames();

        private static string[] CreateDefaultNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        // Stand-in only: the host names the project's layers (Unity keeps them in the project settings).
        public static void SetLayerName(int layer, string layerName)
        {
            if (layer >= 0 && layer < 32)
            {
                _names[layer] = layerName;
            }
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? _names[layer] ?? string.Empty : string.Empty;

        // Unity reads layer names from the project settings, which are not here: a name not yet known
        // takes the next free user layer (8-31), so the same name always gives the same layer.
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            for (int i = 0; i < 32; i++)
            {
                if (_names[i] == layerName)
                {
                    return i;
                }
            }
            for (int i = 8; i < 32; i++)
            {
                if (_names[i] == null)
                {
                    _names[i] = layerName;
                    return i;
                }
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        public override string ToString() => m_Mask.ToString();
    }
}
