using UnityEngine;

namespace PribeVio.Game
{
    // Shape logic for stock piles.
    //
    // A store reads by the shape of its goods: wood is logs stacked
    // log-cabin style, planks are boards, clay/sand, stone and ore are
    // piles of rocks, bronze and bricks are blocks, clay goods are pots,
    // wool/cloth are rolls, everything else is a heap of food.
    //
    // This class maps a resource id onto that shape grammar and lays out a
    // CONCRETE item count (there is no fractional stock - less than 0.5
    // shows nothing, full capacity shows the whole shape).
    public static class StockPileModels
    {
        // Full at twelve pieces: a basket of one, a stockpile of twelve.
        public const int MaxItems = 12;

        // Concrete pieces for an amount in [0, cap]; every visible unit is
        // at least one piece.
        public static int ItemsFor(float amount, float capacity)
        {
            // Below half a unit nothing shows, and a zero or negative capacity also yields no
            // pieces instead of dividing by it.
            if (amount < 0.5f || capacity <= 0f) return 0;
            // Example: amount 3 of capacity 10 gives 3/10*12 = 3.6, rounded up to 4 pieces. The
            // clamp keeps a tiny stock such as 0.5 of 100 at one piece, and an amount above
            // capacity at MaxItems.
            return Mathf.Clamp(Mathf.CeilToInt(amount / capacity * MaxItems),
                1, MaxItems);
        }

        // Renders `count` pieces of `resourceId` under `parent`, centred on
        // it, each piece the RESOURCE'S OWN material (from the village theme
        // or the colour factory).
        public static void Build(Transform parent, string resourceId, int count,
            VillageTheme theme,
            System.Func<Color, Material> colored)
        {
            // A zero or negative count spawns nothing, and the shape and material lookups are
            // skipped.
            if (count <= 0) return;
            Shape shape = ShapeOf(resourceId);
            Material material = MaterialOf(resourceId, theme, colored);

            // Logs and boards have their own stacking, and every other shape shares the 3x3 grid.
            switch (shape)
            {
                case Shape.Logs: BuildLogs(parent, count, material); break;
                case Shape.Boards: BuildBoards(parent, count, material); break;
                default: BuildGrid(parent, count, shape, material, resourceId); break;
            }
        }

        private static Shape ShapeOf(string resourceId)
        {
            switch (resourceId)
            {
                case "wood": return Shape.Logs;
                case "planks": return Shape.Boards;
                case "clay": case "sand":
                case "stone": case "ore": case "charcoal": return Shape.Rocks;
                case "bronze": case "cut_stone": return Shape.Blocks;
                case "milk": case "pottery": return Shape.Pots;
                case "wool": case "cloth": return Shape.Rolls;
                case "brick": return Shape.Blocks;
                case "bronze_tools": return Shape.Blocks;
                case "glass": return Shape.Pots;
                case "flax": case "rope": case "wheat": return Shape.Rolls;
                case "flour": return Shape.Pots;
                // Any id not listed here, including new ones, falls through to a food heap.
                default: return Shape.Food;   // berries, meat, bowls, crafted goods
            }
        }

        private static Material MaterialOf(string resourceId, VillageTheme t,
            System.Func<Color, Material> colored)
        {
            // These five ids use shared theme materials. Every other id gets a material from the
            // colour factory, with an unlisted id getting the default tan.
            switch (resourceId)
            {
                case "wood": return t.TreeTrunk;
                case "stone": return t.Stone;
                case "berries": return t.Berries;
                case "mushrooms": return t.MushroomCap;
                case "roots": return t.Roots;
                case "planks": return colored(new Color(0.86f, 0.66f, 0.42f));
                case "cut_stone": return colored(new Color(0.7f, 0.7f, 0.68f));
                case "clay": return colored(new Color(0.68f, 0.42f, 0.28f));
                case "pottery": return colored(new Color(0.82f, 0.46f, 0.26f));
                case "meat": return colored(new Color(0.78f, 0.32f, 0.3f));
                case "smoked_meat": return colored(new Color(0.45f, 0.24f, 0.14f));
                case "vegetables": return colored(new Color(0.9f, 0.22f, 0.16f));
                case "milk": return colored(new Color(0.97f, 0.97f, 0.94f));
                case "wool": return colored(new Color(0.97f, 0.94f, 0.86f));
                case "cloth": return colored(new Color(0.55f, 0.62f, 0.84f));
                case "brick": return colored(new Color(0.72f, 0.3f, 0.2f));
                case "charcoal": return colored(new Color(0.18f, 0.17f, 0.17f));
                case "bronze_tools": return colored(new Color(0.86f, 0.6f, 0.3f));
                case "sand": return colored(new Color(0.93f, 0.84f, 0.6f));
                case "glass": return colored(new Color(0.55f, 0.8f, 0.82f));
                case "wheat": return colored(new Color(0.93f, 0.76f, 0.3f));
                case "flour": return colored(new Color(0.9f, 0.86f, 0.76f));
                case "bread": return colored(new Color(0.78f, 0.5f, 0.22f));
                case "flax": return colored(new Color(0.55f, 0.7f, 0.4f));
                case "rope": return colored(new Color(0.82f, 0.68f, 0.42f));
                case "ore": return colored(new Color(0.48f, 0.4f, 0.35f));
                case "bronze": return colored(new Color(0.82f, 0.56f, 0.26f));
                default: return colored(new Color(0.75f, 0.65f, 0.5f));
            }
        }

        private enum Shape { Logs, Boards, Rocks, Blocks, Pots, Rolls, Food }

        // ---- lumber: horizontal logs along X, four across the base,
        //      stepping up layer by layer ---------------------------------
        private static void BuildLogs(Transform parent, int count, Material material)
        {
            int made = 0;
            // The full pyramid holds 4+3+2+1 = 10 logs, and whatever remains goes to the spill
            // loop below.
            for (int layer = 0; layer < 4 && made < count; layer++)
            {
                int across = 4 - layer;
                for (int k = 0; k < across && made < count; k++, made++)
                {
                    // Centres each layer's logs on the parent. Four logs sit at z = -0.27, -0.09,
                    // 0.09 and 0.27.
                    float z = (k - (across - 1) * 0.5f) * 0.18f;
                    // Layers overlap to 86% of the log diameter so each row nests between the logs
                    // below: layer 1 sits at 0.085 + 0.146 = 0.231.
                    float y = 0.085f + layer * 0.17f * 0.86f;
                    // Shifts each log along X by -0.024 to 0.024 depending only on its index, so a
                    // given pile looks the same on every rebuild.
                    float settle = ((made * 37) % 5 - 2) * 0.012f;
                    PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder,
                        material,
                        new Vector3(settle, y, z),
                        new Vector3(0.17f, 0.31f, 0.17f),
                        Quaternion.Euler(0f, 0f, 90f));
                }
            }
            // An overfull pile keeps piling across the top rather than
            // dropping logs outside the shape.
            int spill = 0;
            for (; made < count; made++)
            {
                // Spilled logs sit above the top layer and lie along Z, crossing the pyramid. The
                // first two land at x = -0.1 and 0.1, and any further ones keep stepping out along
                // X.
                PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder, material,
                    new Vector3((spill - 0.5f) * 0.2f, 0.714f, 0f),
                    new Vector3(0.153f, 0.27f, 0.153f),
                    Quaternion.Euler(90f, 0f, 0f));
                spill++;
            }
        }

        // ---- boards: long thin planks on a 4-wide base -------------------
        private static void BuildBoards(Transform parent, int count, Material material)
        {
            for (int i = 0; i < count; i++)
            {
                // Four boards per layer, so twelve pieces make three layers.
                int layer = i / 4;
                // Offsets -0.255, -0.085, 0.085 and 0.255 centre the four boards of a row.
                float across = (i % 4 - 1.5f) * 0.17f;
                // Odd layers turn their boards 90 degrees, so the stack interlocks crosswise.
                bool alongZ = layer % 2 == 1;       // crossing boards per layer
                Vector3 at = alongZ
                    ? new Vector3(across, 0.055f * (layer + 0.5f), 0f)
                    : new Vector3(0f, 0.055f * (layer + 0.5f), across);
                Vector3 size = alongZ
                    ? new Vector3(0.15f, 0.055f, 0.72f)
                    : new Vector3(0.72f, 0.055f, 0.15f);
                PrimitiveMeshes.Spawn(parent, PrimitiveType.Cube, material,
                    at, size);
            }
        }

        // ---- everything else: an orderly 3x3-based grid of one shape -----
        private static void BuildGrid(Transform parent, int count, Shape shape,
            Material material, string resourceId)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 slot;
                float layer;
                // The pyramid holds 9 + 4 + 1 = 14 slots, which is more than MaxItems, so a count
                // from ItemsFor never reaches the apex.
                if (i < 9)                          // base 3x3
                {
                    slot = new Vector3((i % 3 - 1) * 0.24f, 0f,
                        (i / 3 - 1) * 0.24f);
                    layer = 0f;
                }
                else if (i < 13)                    // second layer 2x2
                {
                    int k = i - 9;
                    slot = new Vector3((k % 2 - 0.5f) * 0.24f, 0f,
                        (k / 2 - 0.5f) * 0.24f);
                    layer = 1f;
                }
                else                                // single apex
                {
                    slot = Vector3.zero;
                    layer = 2f;
                }
                // Slight deterministic settle so it reads as poured, not
                // placed.
                float jitter = ((i * 53 + resourceId.Length * 7) % 7 - 3) * 0.01f;
                slot.x += jitter;
                slot.z -= jitter;

                Piece(parent, shape, material, slot, layer, i);
            }
        }

        // One piece of a non-linear shape at a grid slot; `layer` raises it
        // for the upper layers.
        private static void Piece(Transform parent, Shape shape, Material material,
            Vector3 slot, float layer, int index)
        {
            // Each piece is turned 37 degrees further about Y than the one before, which breaks up
            // the grid's regularity.
            Quaternion tilt = Quaternion.Euler(0f, index * 37f, 0f);
            switch (shape)
            {
                case Shape.Rocks:
                    PrimitiveMeshes.Spawn(parent, PrimitiveType.Sphere, material,
                        slot + new Vector3(0f, 0.07f + layer * 0.12f, 0f),
                        new Vector3(0.22f, 0.15f, 0.2f), tilt);
                    break;
                case Shape.Blocks:
                    PrimitiveMeshes.Spawn(parent, PrimitiveType.Cube, material,
                        slot + new Vector3(0f, 0.065f + layer * 0.13f, 0f),
                        new Vector3(0.2f, 0.13f, 0.2f), tilt);
                    break;
                case Shape.Pots:
                    // Pots get no tilt, since turning an upright cylinder about its own axis would
                    // not show.
                    PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder, material,
                        slot + new Vector3(0f, 0.1f + layer * 0.2f, 0f),
                        new Vector3(0.16f, 0.1f, 0.16f));
                    break;
                case Shape.Rolls:
                    // The tilt is applied after the 90 degree roll, so the roll lies on its side
                    // and is then spun about the vertical axis.
                    PrimitiveMeshes.Spawn(parent, PrimitiveType.Cylinder, material,
                        slot + new Vector3(0f, 0.08f + layer * 0.15f, 0f),
                        new Vector3(0.16f, 0.1f, 0.16f),
                        tilt * Quaternion.Euler(0f, 0f, 90f));
                    break;
                // Each shape's base height is half its scaled height, so the lowest layer rests on
                // the parent's origin.
                default:                            // food: berries/bowls
                    PrimitiveMeshes.Spawn(parent, PrimitiveType.Sphere, material,
                        slot + new Vector3(0f, 0.06f + layer * 0.1f, 0f),
                        new Vector3(0.17f, 0.13f, 0.17f), tilt);
                    break;
            }
        }
    }
}
