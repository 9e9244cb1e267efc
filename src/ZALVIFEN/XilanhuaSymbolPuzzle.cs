/*
 * Serializable data types with no logic that pair a symbol sprite with a word and command key, and
 * group per-piece command keys or words.
 */
using FMODUnity;
using Mirror;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace ZALVIFEN {
    [Serializable]
    public class SymbolWord {
        public Sprite symbolImage;
        public string word;
        public string commandKey;
    }

    [Serializable]
    public class PuzzlePieces {
        public string puzzlePieceCommandKey1;
        public string puzzlePieceCommandKey2;
        public string puzzlePieceCommandKey3;
    }

    [Serializable]
    public class PuzzlePieceWords {
        public string puzzlePieceWord1;
        public string puzzlePieceWord2;
        public string puzzlePieceWord3;
    }
}
