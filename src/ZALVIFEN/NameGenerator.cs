/*
 * Builds a dungeon title from fixed word lists. Half of the titles carry an owner, giving 192
 * short and 1920 long combinations.
 */
using System;

namespace ZALVIFEN
{
    // Dungeon titles drawn from the generator's seeded random, so every client gets the same name.
    public static class NameGenerator
    {
        private static readonly string[] Adjectives =
        {
            "Forgotten", "Sunken", "Whispering", "Hollow", "Crooked", "Silent", "Mouldering", "Drowned",
            "Cursed", "Ashen", "Gloomy", "Echoing", "Shattered", "Withered", "Murmuring", "Restless",
        };

        private static readonly string[] Places =
        {
            "Catacombs", "Crypt", "Halls", "Vaults", "Tunnels", "Cellars", "Sanctum", "Labyrinth",
            "Barrows", "Depths", "Chambers", "Warrens",
        };

        private static readonly string[] Owners =
        {
            "the Mumbling King", "Old Grelda", "the Lost Choir", "Saint Ombric", "the Nameless Bard",
            "the Goblin Queen", "Brother Yap", "the Last Wizard", "the Stammering Monk", "the Pale Duke",
        };

        /// <summary>
        /// The caller's Random is advanced two or three times in a fixed order, so the same seed
        /// and call sequence always give the same title.
        /// </summary>
        public static string GenerateName(Random random)
        {
            // Next(n) returns 0 to n-1, so every index is in range.
            string adjective = Adjectives[random.Next(Adjectives.Length)];
            string place = Places[random.Next(Places.Length)];

            if (random.Next(2) == 0)
            {
                return $"The {adjective} {place}";
            }

            return $"The {adjective} {place} of {Owners[random.Next(Owners.Length)]}";
        }
    }
}
