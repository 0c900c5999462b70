/*
 * Builds a simple 3D model for nine building ids out of Unity cubes, cylinders and spheres placed
 * under a root transform. Has tells whether an id has such a model, and Build picks the model
 * routine for the id. Build returns false for any other id and spawns nothing, so the caller can
 * keep its fallback house. Each routine shrinks the footprint scale to a unit u and multiplies
 * local offsets and sizes by it. Stone, path and trunk materials come from the theme; the other
 * colours go through the colored callback. Every piece is spawned through Part.
 */
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Le visuel des bâtiments simples : chaque bâtiment a sa forme, construite avec des
    /// cubes, des cylindres et des sphères. Un bâtiment qui n'a pas de forme propre garde sa maison de repli.
    /// </summary>
    public static class SimpleBuildingModels
    {
        /// <summary>
        /// Palette colours for the models; a routine turns each one into a material by passing it
        /// to the colored callback.
        /// </summary>
        public static readonly Color Clay = new Color(0.78f, 0.52f, 0.32f);
        public static readonly Color WetClay = new Color(0.62f, 0.38f, 0.22f);
        public static readonly Color Sand = new Color(0.93f, 0.84f, 0.60f);
        public static readonly Color WetSand = new Color(0.80f, 0.68f, 0.46f);
        public static readonly Color Terracotta = new Color(0.74f, 0.40f, 0.24f);
        public static readonly Color Ore = new Color(0.36f, 0.38f, 0.37f);
        public static readonly Color Copper = new Color(0.82f, 0.46f, 0.24f);
        public static readonly Color Tin = new Color(0.72f, 0.76f, 0.78f);
        public static readonly Color Bronze = new Color(0.80f, 0.56f, 0.26f);
        public static readonly Color Glow = new Color(1.00f, 0.55f, 0.15f);
        public static readonly Color Banner = new Color(0.55f, 0.66f, 0.88f);
        public static readonly Color Daub = new Color(0.88f, 0.78f, 0.60f);
        public static readonly Color Wattle = new Color(0.56f, 0.40f, 0.24f);
        public static readonly Color Thatch = new Color(0.84f, 0.68f, 0.36f);
        public static readonly Color DarkThatch = new Color(0.72f, 0.56f, 0.28f);
        public static readonly Color Door = new Color(0.36f, 0.23f, 0.13f);

        /// <summary>Ce bâtiment a-t-il une forme propre (les autres gardent la maison de repli) ?</summary>
        public static bool Has(string buildingId)
        {
            // This id list must match the branches in Build: each id here has its own branch
            // there. The comparison is exact and case-sensitive, so a null or differently cased id
            // gets false.
            return buildingId == "stone_circle"
                   || buildingId == "storyteller_circle"
                   || buildingId == "smelter"
                   || buildingId == "clay_pit"
                   || buildingId == "wattle_house"
                   || buildingId == "sand_pit"
                   || buildingId == "launch_pad"
                   || buildingId == "trading_post"
                   || buildingId == "observatory";
        }

        /// <summary>Construit la forme du bâtiment dans root ; renvoie false s'il n'en a pas (→ maison de repli).</summary>
        public static bool Build(string buildingId, Transform root, VillageTheme theme, System.Func<Color, Material> colored, float width, float depth)
        {
            // The smaller side sets the size, so the model fits on both sides of a non-square
            // footprint; for example, width 4 and depth 3 give scale 3, so u is 1.5 in routines
            // that halve it and 1 in StoneCircle, which divides it by three.
            float scale = Mathf.Min(width, depth);
            if (buildingId == "stone_circle")
            {
                StoneCircle(root, theme, colored, scale);
                return true;
            }
            if (buildingId == "storyteller_circle")
            {
                StorytellerCircle(root, theme, colored, scale);
                return true;
            }
            if (buildingId == "smelter")
            {
                Smelter(root, theme, colored, scale);
                return true;
            }
            if (buildingId == "clay_pit")
            {
                // The clay pit and the sand pit share one routine and differ only in the dry and
                // wet colours passed to it.
                ClayPit(root, theme, colored, scale, Clay, WetClay);
                return true;
            }
            if (buildingId == "sand_pit")
            {
                ClayPit(root, theme, colored, scale, Sand, WetSand);
                return true;
            }
            if (buildingId == "launch_pad")
            {
                LaunchPad(root, theme, colored, scale);
                return true;
            }
            if (buildingId == "trading_post")
            {
                TradingPost(root, theme, colored, scale);
                return true;
            }
            if (buildingId == "observatory")
            {
                Observatory(root, theme, colored, scale);
                return true;
            }
            if (buildingId == "wattle_house")
            {
                WattleHouse(root, theme, colored, scale);
                return true;
            }
            // Nothing has been spawned under root at this point, so the caller can build its
            // fallback house there.
            return false;
        }

        /// <summary>
        /// Unity's primitive cylinder is two units tall and one unit across at scale 1, so a y
        /// scale is half the height; a cylinder centred at y = s with y scale s stands on the
        /// ground.
        /// </summary>
        private static void WattleHouse(Transform r, VillageTheme t, System.Func<Color, Material> colored, float k)
        {
            float u = k / 2f;
            // A plinth running from 0 to 0.08u, a little wider than the wall above it (1.6224
            // against 1.56).
            Part(r, PrimitiveType.Cylinder, t.Stone, new Vector3(0f, 0.04f, 0f) * u, new Vector3(1.6223999f, 0.04f, 1.6223999f) * u);
            // The daub wall runs from 0.04u to 0.68u, and its radius is 0.78u.
            Part(r, PrimitiveType.Cylinder, colored(Daub), new Vector3(0f, 0.36f, 0f) * u, new Vector3(1.56f, 0.32f, 1.56f) * u);
            Part(r, PrimitiveType.Cylinder, colored(Wattle), new Vector3(0f, 0.50f, 0f) * u, new Vector3(1.5755999f, 0.05f, 1.5755999f) * u);
            // The door is set 0.76u forward, just inside the wall's front face at 0.78u. It runs
            // from 0.03u to 0.49u, with the lintel above it at 0.51u.
            Part(r, PrimitiveType.Cube, colored(Door), new Vector3(0f, 0.26f, 0.76f) * u, new Vector3(0.30f, 0.46f, 0.10f) * u);
            Part(r, PrimitiveType.Cube, colored(Wattle), new Vector3(0f, 0.51f, 0.78f) * u, new Vector3(0.40f, 0.06f, 0.12f) * u);
            // Toit de chaume : anneaux empilés qui rétrécissent jusqu'à un faîte.
            const int layers = 6;
            for (int i = 0; i < layers; i++)
            {
                // The fraction runs 0, 1/6, … 5/6 and never reaches 1, so the top ring is not the
                // 0.1404 end of the Lerp. At 5/6 the size is 0.9984 − 0.858 × 5/6 ≈ 0.283, a
                // diameter of about 0.57u, while the bottom ring is about 2.0u across.
                float fraction = i / (float)layers;
                float size = Mathf.Lerp(0.9983999f, 0.1404f, fraction);
                // Even rings use Thatch and odd rings DarkThatch. Each ring is 0.15u thick and
                // they are 0.13u apart, so they overlap, and the top ring reaches 1.445u.
                Color thatch = i % 2 == 0 ? Thatch : DarkThatch;
                Part(r, PrimitiveType.Cylinder, colored(thatch),
                    new Vector3(0f, 0.72f + i * 0.13f, 0f) * u, new Vector3(size * 2f, 0.075f, size * 2f) * u);
            }
            // The cap at 1.50u, 0.14u tall, spans 1.43u to 1.57u and so covers the top ring.
            Part(r, PrimitiveType.Sphere, colored(DarkThatch), new Vector3(0f, 1.50f, 0f) * u, new Vector3(0.18f, 0.14f, 0.18f) * u);
        }

        /// <summary>
        /// Here u is a third of the scale, not a half. The grass disc's height stays at a fixed
        /// 0.01 while its diameter (2.7u) scales.
        /// </summary>
        private static void StoneCircle(Transform r, VillageTheme t, System.Func<Color, Material> colored, float k)
        {
            float u = k / 3f;
            Part(r, PrimitiveType.Cylinder, colored(new Color(0.55f, 0.66f, 0.4f)), new Vector3(0f, 0.01f, 0f), new Vector3(2.7f, 0.01f, 2.7f) * u);
            const int standingStones = 8;
            float ringRadius = 1.05f * u;
            for (int i = 0; i < standingStones; i++)
            {
                // Eight stones at 45° steps on a ring of radius 1.05u.
                float angle = i * Mathf.PI * 2f / standingStones;
                Vector3 side = new Vector3(Mathf.Cos(angle) * ringRadius, 0.45f * u, Mathf.Sin(angle) * ringRadius);
                // Even stones are full height (0.9u) and odd stones are 0.85 of that. Setting y to
                // half the height keeps each base on the ground.
                float tallness = i % 2 == 0 ? 1f : 0.85f;
                // A yaw of 90° minus the angle turns the stone's wide 0.26 side along the ring and
                // its thin side toward the centre. Stones 0, 3 and 6 lean 4° and the others lean
                // −3°.
                Part(r, PrimitiveType.Cube, t.Stone, new Vector3(side.x, 0.45f * u * tallness, side.z),
                    new Vector3(0.26f, 0.9f * tallness, 0.18f) * u, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg + 90f, i % 3 == 0 ? 4f : -3f));
            }
            for (int i = 0; i < 2; i++)
            {
                // Angles (0 + 0.5) × 45° = 22.5° and (4 + 0.5) × 45° = 202.5° fall midway between
                // stones 0 and 1 and between stones 4 and 5, on opposite sides. The gap between
                // neighbouring stones is about 2 × 1.05u × sin 22.5° ≈ 0.80u, so a 0.95u lintel
                // bridges it.
                float angle = (i * 4 + 0.5f) * Mathf.PI * 2f / standingStones;
                // The lintel's underside, at 0.87u, is just under the 0.9u top of the tall even
                // stones.
                Part(r, PrimitiveType.Cube, t.Stone, new Vector3(Mathf.Cos(angle) * ringRadius, 0.94f * u, Mathf.Sin(angle) * ringRadius),
                    new Vector3(0.95f, 0.14f, 0.2f) * u, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg + 90f, 0f));
            }
            // A flat, oval centre stone, 0.6u by 0.45u.
            Part(r, PrimitiveType.Cylinder, t.Stone, new Vector3(0f, 0.08f * u, 0f), new Vector3(0.6f, 0.08f, 0.45f) * u);
        }

        private static void StorytellerCircle(Transform r, VillageTheme t, System.Func<Color, Material> colored, float k)
        {
            float u = k / 2f;
            Part(r, PrimitiveType.Cylinder, t.Path, new Vector3(0f, 0.01f, 0f), new Vector3(1.7f, 0.01f, 1.7f) * u);
            const int seats = 6;
            for (int i = 0; i < seats; i++)
            {
                // The half-step offset puts the six seats at 30°, 90°, 150° and so on, 0.65u from
                // the centre.
                float angle = (i + 0.5f) * Mathf.PI * 2f / seats;
                Vector3 seat = new Vector3(Mathf.Cos(angle) * 0.65f * u, 0.08f * u, Mathf.Sin(angle) * 0.65f * u);
                // Unity applies the z rotation first, which lays the log on its side; the yaw then
                // points its axis at the centre. Its radius of 0.08u matches y, so it rests on the
                // ground.
                Part(r, PrimitiveType.Cylinder, t.TreeTrunk, seat, new Vector3(0.16f, 0.2f, 0.16f) * u, Quaternion.Euler(0f, -angle * Mathf.Rad2Deg, 90f));
            }
            // The central stump runs from the ground to 0.28u.
            Part(r, PrimitiveType.Cylinder, t.TreeTrunk, new Vector3(0f, 0.14f * u, 0f), new Vector3(0.32f, 0.14f, 0.32f) * u);
            // A pole 1.1u tall; the banner hangs 0.1u to one side of it near the top, at 0.92u.
            Part(r, PrimitiveType.Cylinder, t.TreeTrunk, new Vector3(0.62f * u, 0.55f * u, -0.62f * u), new Vector3(0.04f, 0.55f, 0.04f) * u);
            Part(r, PrimitiveType.Cube, colored(Banner), new Vector3(0.72f * u, 0.92f * u, -0.62f * u), new Vector3(0.22f, 0.16f, 0.02f) * u);
        }

        private static void Smelter(Transform r, VillageTheme t, System.Func<Color, Material> colored, float k)
        {
            float u = k / 2f;
            // The furnace parts sit 0.10u toward +z. The stone base runs from 0 to 0.5u, the dome
            // from 0.12u to 0.92u, and the chimney from 0.75u to 1.25u.
            Part(r, PrimitiveType.Cylinder, t.Stone, new Vector3(0f, 0.25f * u, 0.10f * u), new Vector3(1.0f, 0.25f, 1.0f) * u);
            Part(r, PrimitiveType.Sphere, colored(Terracotta), new Vector3(0f, 0.52f * u, 0.10f * u), new Vector3(0.95f, 0.8f, 0.95f) * u);
            Part(r, PrimitiveType.Cylinder, colored(Terracotta), new Vector3(0f, 1.0f * u, 0.10f * u), new Vector3(0.22f, 0.25f, 0.22f) * u);
            // The dome's front surface lies at 0.10u − 0.475u = −0.375u, so the glow at −0.38u
            // sits flat on it like a lit mouth.
            Part(r, PrimitiveType.Sphere, colored(Glow), new Vector3(0f, 0.30f * u, -0.38f * u), new Vector3(0.36f, 0.26f, 0.10f) * u);
            // One material is shared by both ore lumps.
            Material rock = colored(Ore);
            // Un tas de roche grise : le minerai.
            Part(r, PrimitiveType.Sphere, rock, new Vector3(0.60f * u, 0.08f * u, -0.62f * u), new Vector3(0.26f, 0.16f, 0.22f) * u);
            Part(r, PrimitiveType.Sphere, rock, new Vector3(0.74f * u, 0.09f * u, -0.48f * u), new Vector3(0.20f, 0.16f, 0.20f) * u);
            // A copper nugget set on top of the ore heap.
            Part(r, PrimitiveType.Sphere, colored(Copper), new Vector3(0.66f * u, 0.18f * u, -0.58f * u), new Vector3(0.09f, 0.08f, 0.09f) * u);
            // A bronze ingot in the opposite front corner, turned 20°.
            Part(r, PrimitiveType.Cube, colored(Bronze), new Vector3(-0.62f * u, 0.06f * u, -0.62f * u), new Vector3(0.30f, 0.10f, 0.16f) * u, Quaternion.Euler(0f, 20f, 0f));
        }

        // Une fosse à argile ou à sable : le fond mouillé, le tas, le porteur et un baquet d'eau.
        private static void ClayPit(Transform r, VillageTheme t, System.Func<Color, Material> colored, float k,
                                    Color dry, Color wet)
        {
            float u = k / 2f;
            // Le fond mouillé de la fosse.
            Part(r, PrimitiveType.Cylinder, colored(wet), new Vector3(-0.20f * u, 0.015f, 0.15f * u), new Vector3(1.10f, 0.015f, 0.95f) * u);
            Material crumble = colored(dry);
            // Le tas : deux mottes.
            Part(r, PrimitiveType.Sphere, crumble, new Vector3(-0.35f * u, 0.08f * u, 0.25f * u), new Vector3(0.3f, 0.16f, 0.26f) * u);
            Part(r, PrimitiveType.Sphere, crumble, new Vector3(0.05f * u, 0.07f * u, 0.35f * u), new Vector3(0.24f, 0.14f, 0.22f) * u);
            // Le porteur : deux perches de bois et une planche au sommet.
            Part(r, PrimitiveType.Cube, t.TreeTrunk, new Vector3(0.45f * u, 0.18f * u, -0.45f * u), new Vector3(0.06f, 0.36f, 0.06f) * u);
            Part(r, PrimitiveType.Cube, t.TreeTrunk, new Vector3(0.75f * u, 0.18f * u, -0.45f * u), new Vector3(0.06f, 0.36f, 0.06f) * u);
            Part(r, PrimitiveType.Cube, t.TreeTrunk, new Vector3(0.60f * u, 0.36f * u, -0.45f * u), new Vector3(0.50f, 0.04f, 0.22f) * u);
            // Trois blocs posés sur le porteur.
            for (int i = 0; i < 3; i++)
            {
                // The blocks sit at x = 0.45u, 0.60u and 0.75u, along the plank, which spans 0.35u
                // to 0.85u. Their undersides at 0.385u rest on its top.
                Part(r, PrimitiveType.Cube, crumble, new Vector3((0.45f + i * 0.15f) * u, 0.42f * u, -0.45f * u),
                    new Vector3(0.11f, 0.07f, 0.16f) * u);
            }
            // Un baquet d'eau.
            Part(r, PrimitiveType.Cylinder, t.TreeTrunk, new Vector3(-0.6f * u, 0.12f * u, -0.55f * u), new Vector3(0.2f, 0.12f, 0.2f) * u);
            // The tub rim is at 0.24u, so this slightly narrower wet disc, spanning 0.235u to
            // 0.255u, reads as water filling it to the brim.
            Part(r, PrimitiveType.Cylinder, colored(wet),
                 new Vector3(-0.6f * u, 0.245f * u, -0.55f * u), new Vector3(0.17f, 0.01f, 0.17f) * u);
        }

        // L'aire de lancement : une plaque rainurée sur quatre pieds de bois.
        private static void LaunchPad(Transform r, VillageTheme t, System.Func<Color, Material> colored, float k)
        {
            float u = k / 2f;
            Material metal = colored(new Color(0.70f, 0.52f, 0.32f));
            // La plaque : un plateau couleur rouille et des rainures plus sombres.
            Part(r, PrimitiveType.Cube, metal, new Vector3(0f, 0.08f * u, 0f), new Vector3(1.6f, 0.08f, 1.6f) * u);
            // Five grooves at x = −0.64u to 0.64u, each 0.01u thick, laid from 0.12u to 0.13u on
            // the plate's top face.
            for (int i = -2; i <= 2; i++)
            {
                Part(r, PrimitiveType.Cube, colored(new Color(0.58f, 0.42f, 0.25f)),
                    new Vector3(i * 0.32f * u, 0.125f * u, 0f), new Vector3(0.02f, 0.01f, 1.6f) * u);
            }
            for (int i = 0; i < 4; i++)
            {
                // The parity of i picks the x side and i < 2 picks the z side, which gives the
                // four corner combinations at ±0.72u.
                float legX = ((i % 2 == 0) ? -1f : 1f) * 0.72f * u;
                float legZ = ((i < 2) ? -1f : 1f) * 0.72f * u;
                Part(r, PrimitiveType.Cylinder, t.TreeTrunk, new Vector3(legX, 0.30f * u, legZ), new Vector3(0.08f, 0.3f, 0.08f) * u);
            }
            // Un disque posé dans un coin.
            Part(r, PrimitiveType.Cylinder, colored(new Color(0.82f, 0.70f, 0.48f)), new Vector3(0.55f * u, 0.16f * u, 0.55f * u), new Vector3(0.22f, 0.04f, 0.22f) * u);
        }

        // Le comptoir : un plateau de marbre rainuré, un muret de brique, quatre piliers de bronze et une étagère.
        private static void TradingPost(Transform r, VillageTheme t, System.Func<Color, Material> colored, float k)
        {
            float u = k / 2f;
            Material marble = colored(new Color(0.78f, 0.76f, 0.72f));
            Material marbleDark = colored(new Color(0.62f, 0.60f, 0.56f));
            Material brick = colored(new Color(0.72f, 0.30f, 0.20f));
            Material bronze = colored(Bronze);
            // Le plateau de marbre et ses rainures croisées.
            Part(r, PrimitiveType.Cube, marble, new Vector3(0f, 0.07f * u, 0f), new Vector3(1.8f, 0.14f, 1.8f) * u);
            for (int i = -2; i <= 2; i++)
            {
                // The cross grooves sit at ±0.68u, ±0.34u and 0, one pair per step, just proud of
                // the slab top (0.1395u to 0.1445u).
                Part(r, PrimitiveType.Cube, marbleDark, new Vector3(i * 0.34f * u, 0.142f * u, 0f), new Vector3(0.015f, 0.005f, 1.8f) * u);
                Part(r, PrimitiveType.Cube, marbleDark, new Vector3(0f, 0.142f * u, i * 0.34f * u), new Vector3(1.8f, 0.005f, 0.015f) * u);
            }
            // The four walls stand at ±0.92u, just outside the slab edges. They are 1.9u long, so
            // each pair overlaps at the corners.
            Part(r, PrimitiveType.Cube, brick, new Vector3(0f, 0.10f * u, 0.92f * u), new Vector3(1.9f, 0.2f, 0.08f) * u);
            Part(r, PrimitiveType.Cube, brick, new Vector3(0f, 0.10f * u, -0.92f * u), new Vector3(1.9f, 0.2f, 0.08f) * u);
            Part(r, PrimitiveType.Cube, brick, new Vector3(0.92f * u, 0.10f * u, 0f), new Vector3(0.08f, 0.2f, 1.9f) * u);
            Part(r, PrimitiveType.Cube, brick, new Vector3(-0.92f * u, 0.10f * u, 0f), new Vector3(0.08f, 0.2f, 1.9f) * u);
            // Quatre piliers de bronze coiffés d'une boule.
            for (int i = 0; i < 4; i++)
            {
                // The same corner choice as the launch pad legs, inset to ±0.78u. Each pillar runs
                // from 0.12u to 0.52u, and its ball (0.49u to 0.59u) caps it.
                float pilarX = ((i % 2 == 0) ? -1f : 1f) * 0.78f * u;
                float pilarZ = ((i < 2) ? -1f : 1f) * 0.78f * u;
                Part(r, PrimitiveType.Cylinder, bronze, new Vector3(pilarX, 0.32f * u, pilarZ), new Vector3(0.07f, 0.2f, 0.07f) * u);
                Part(r, PrimitiveType.Sphere, bronze, new Vector3(pilarX, 0.54f * u, pilarZ), new Vector3(0.10f, 0.10f, 0.10f) * u);
            }
            // Une étagère de bois portant un plateau de bronze.
            Part(r, PrimitiveType.Cube, t.TreeTrunk, new Vector3(0f, 0.3f * u, 0.72f * u), new Vector3(0.7f, 0.06f, 0.18f) * u);
            Part(r, PrimitiveType.Cube, t.TreeTrunk, new Vector3(-0.3f * u, 0.22f * u, 0.72f * u), new Vector3(0.05f, 0.16f, 0.05f) * u);
            Part(r, PrimitiveType.Cube, t.TreeTrunk, new Vector3(0.3f * u, 0.22f * u, 0.72f * u), new Vector3(0.05f, 0.16f, 0.05f) * u);
            Part(r, PrimitiveType.Cylinder, bronze, new Vector3(0.18f * u, 0.36f * u, 0.72f * u), new Vector3(0.12f, 0.01f, 0.12f) * u);
        }

        // L'observatoire : un socle d'albâtre, une tour ronde cerclée de deux anneaux, un dôme de verre, une porte et une lunette de bronze inclinée.
        private static void Observatory(Transform r, VillageTheme t, System.Func<Color, Material> colored, float k)
        {
            float u = k / 2f;
            Material alabaster = colored(new Color(0.80f, 0.78f, 0.74f));
            Material ringMaterial = colored(new Color(0.72f, 0.30f, 0.20f));
            Material glass = colored(new Color(0.62f, 0.80f, 0.92f));
            Material bronze = colored(Bronze);
            // Socle d'albâtre, puis la tour ronde.
            Part(r, PrimitiveType.Cube, alabaster, new Vector3(0f, 0.06f * u, 0f), new Vector3(1.7f, 0.12f, 1.7f) * u);
            // The tower runs from 0.1u to 1.1u and has a radius of 0.475u.
            Part(r, PrimitiveType.Cylinder, alabaster, new Vector3(0f, 0.6f * u, 0f), new Vector3(0.95f, 0.5f, 0.95f) * u);
            // Deux anneaux de terre cuite.
            Part(r, PrimitiveType.Cylinder, ringMaterial, new Vector3(0f, 0.45f * u, 0f), new Vector3(0.98f, 0.04f, 0.98f) * u);
            Part(r, PrimitiveType.Cylinder, ringMaterial, new Vector3(0f, 1.08f * u, 0f), new Vector3(1.02f, 0.04f, 1.02f) * u);
            // Le dôme de verre.
            Part(r, PrimitiveType.Sphere, glass, new Vector3(0f, 1.12f * u, 0f), new Vector3(0.95f, 0.8f, 0.95f) * u);
            // La porte : un rectangle de bois dans le mur.
            Part(r, PrimitiveType.Cube, t.TreeTrunk, new Vector3(0f, 0.3f * u, 0.47f * u), new Vector3(0.22f, 0.36f, 0.04f) * u);
            // La lunette de bronze, inclinée.
            Part(r, PrimitiveType.Cylinder, bronze, new Vector3(0.18f * u, 1.42f * u, 0.12f * u), new Vector3(0.1f, 0.38f, 0.1f) * u, Quaternion.Euler(35f, 0f, -25f));
        }

        /// <summary>
        /// Position, scale and rotation go unchanged to PrimitiveMeshes.Spawn; rotation stays null
        /// for a piece that is not turned. Shadow casting is then turned on for each spawned piece.
        /// </summary>
        private static void Part(Transform parent, PrimitiveType type, Material material, Vector3 position, Vector3 scale, Quaternion? rotation = null)
        {
            MeshRenderer visual = PrimitiveMeshes.Spawn(parent, type, material, position, scale, rotation).GetComponent<MeshRenderer>();
            visual.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }
}
