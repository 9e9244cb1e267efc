// Stand-in for FinalIK's grounder components (Grounder, GrounderFBBIK, Grounding, RootMotion.FinalIK): keep their settings.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    public abstract class Grounder : MonoBehaviour
    {
        public Grounding solver = new Grounding();
    }

    public class GrounderFBBIK : Grounder
    {
    }

    [Serializable]
    public class Grounding
    {
        public float maxStep = 0.5f;
    }
}
