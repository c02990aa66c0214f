/*
 * Holds a fixed table of five stores that other code reads. Each store is a name followed by four
 * positions, each with a heading. Within one store, all four positions share the same height, so
 * they stand on one floor level.
 */
using Rage;

namespace WestCoastCallouts.Callouts
{
    /// <summary>
    /// The stores that StoreRobberyCallout and ShopliftingCallout pick from, at the store places
    /// ArmedStoreRobberyCallout lists: the shopkeeper at the counter, the robber facing him, security
    /// at the entrance and the offender in the aisle between.
    /// </summary>
    internal static class StoreSceneDatabase
    {
        /// <summary>
        /// Valid indices run from 0 to 4. In every entry, the first two headings differ by exactly
        /// 180. For example, 248.7 − 180 = 68.7 for Innocence Boulevard, so those two peds face
        /// each other. Keep that gap when editing an entry.
        /// </summary>
        public static readonly StoreScene[] Scenes =
        {
            new StoreScene("Innocence Boulevard 24/7",
                new Vector3(24.2f, -1345.8f, 29.49f), 248.7f,
                new Vector3(26.0f, -1346.5f, 29.49f), 68.7f,
                new Vector3(24.49f, -1347.34f, 29.49f), 10.7f,
                new Vector3(25.24f, -1346.92f, 29.49f), 42.9f),
            new StoreScene("Grove Street LTD",
                new Vector3(-46.5f, -1757.7f, 29.42f), 260.0f,
                new Vector3(-44.8f, -1758.0f, 29.42f), 80.0f,
                new Vector3(-47.12f, -1758.73f, 29.42f), 329.0f,
                new Vector3(-45.96f, -1758.37f, 29.42f), 38.9f),
            new StoreScene("El Rancho Boulevard Liquor",
                new Vector3(1134.8f, -980.2f, 46.41f), 230.2f,
                new Vector3(1136.0f, -981.2f, 46.41f), 50.2f,
                new Vector3(1134.25f, -982.47f, 46.41f), 346.4f,
                new Vector3(1135.12f, -981.84f, 46.41f), 11.0f),
            new StoreScene("Route 68 Liquor",
                new Vector3(1165.2f, 2710.0f, 38.15f), 312.3f,
                new Vector3(1166.3f, 2711.0f, 38.15f), 132.3f,
                new Vector3(1165.05f, 2710.86f, 38.15f), 189.9f,
                new Vector3(1165.67f, 2710.93f, 38.15f), 153.2f),
            new StoreScene("San Andreas Avenue Liquor",
                new Vector3(-1221.9f, -906.1f, 12.32f), 225.0f,
                new Vector3(-1220.5f, -907.5f, 12.32f), 45.0f,
                new Vector3(-1222.01f, -908.29f, 12.32f), 357.1f,
                new Vector3(-1221.26f, -907.89f, 12.32f), 19.7f),
        };
    }
}
