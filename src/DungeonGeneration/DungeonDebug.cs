/*
 * Keeps one attempt's text lines and placement-rejection tallies in static state shared by every
 * caller. ClearAndLogAttemptStart empties that state and writes the header line. The Log methods
 * append to the line buffer, while LogPlacementRejection counts room-and-reason pairs instead of
 * adding lines. PrintLogs joins everything into one Unity log entry and empties the buffers again.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DungeonGeneration
{
    // Collects the generator's messages for one attempt and prints them as one block; errors also go out at once.
    public static class DungeonDebug
    {
        /// <summary>
        /// Cap on buffered lines; once it is reached, Add only counts further lines in
        /// _droppedLines, so one attempt's buffer stops growing.
        /// </summary>
        private const int MaxBufferedLines = 2000;

        private static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Maps rejection text to how often it occurred; repeated rejections never count against
        /// MaxBufferedLines.
        /// </summary>
        private static readonly Dictionary<string, int> Rejections = new Dictionary<string, int>();
        private static int _droppedLines;

        public static void ClearAndLogAttemptStart(int attempt, int maxAttempts, int seed)
        {
            Lines.Clear();
            Rejections.Clear();
            _droppedLines = 0;
            Log($"Dungeon Generator:: Attempt {attempt}/{maxAttempts} with seed [{seed}]");
        }

        public static void Log(string message)
        {
            Add(message);
        }

        public static void LogWarning(string message)
        {
            Add("WARNING: " + message);
        }

        public static void LogError(string message)
        {
            Add("ERROR: " + message);
            Debug.LogError(message);
        }

        public static void LogPlacementRejection(string roomName, string reason)
        {
            string key = $"{roomName}: {reason}";
            // A missing key leaves count at 0, so the first rejection stores 1 and a third
            // identical one prints as (x3).
            Rejections.TryGetValue(key, out int count);
            Rejections[key] = count + 1;
        }

        public static void PrintLogs(string title)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("[DungeonDebug] ").AppendLine(title);
            foreach (string line in Lines)
            {
                builder.AppendLine(line);
            }

            if (_droppedLines > 0)
            {
                builder.AppendLine($"({_droppedLines} further lines dropped)");
            }

            if (Rejections.Count > 0)
            {
                builder.AppendLine("Placement rejections:");
                foreach (KeyValuePair<string, int> rejection in Rejections)
                {
                    builder.AppendLine($"  {rejection.Key} (x{rejection.Value})");
                }
            }

            Debug.Log(builder.ToString());
            // Because the buffers are emptied here, a second PrintLogs with no new messages prints
            // only the title.
            Lines.Clear();
            Rejections.Clear();
            _droppedLines = 0;
        }

        public static void PrintLogsWithAttemptNumber(string title, int attempt, int maxAttempts)
        {
            PrintLogs($"{title} (attempt {attempt}/{maxAttempts})");
        }

        private static void Add(string line)
        {
            if (Lines.Count >= MaxBufferedLines)
            {
                _droppedLines++;
                return;
            }

            Lines.Add(line);
        }
    }
}
