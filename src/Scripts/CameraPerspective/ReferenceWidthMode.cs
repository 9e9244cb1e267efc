using UnityEngine;

public enum ReferenceWidthMode { _480p, _960p, _1920p, Native }
