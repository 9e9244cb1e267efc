using UnityEngine;

namespace ZALVIFEN.Utilities
{
    public interface ICullable { }
}
