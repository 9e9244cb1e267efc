/*
 * Names the generation strategies; Backtracking is its only member.
 */
namespace DungeonGeneration
{
    public enum GenerationMode
    {
        Backtracking
    }
}
