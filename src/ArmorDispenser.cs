/*
 * Defines a hideout furniture item and the armor effect tied to it. Create passes the item's
 * constants, display text, an image resource name and BuildModel as a callback to
 * HideoutFurniture. BuildModel draws the item's look from colored boxes. ApplyTo is the effect
 * itself and changes one player's armor fields.
 */
using UnityEngine;

namespace CoolStuffMod
{
    /// <summary>
    /// Hideout furniture that raises each player's armor to full and marks the armor as worn.
    /// </summary>
    internal static class ArmorDispenser
    {
        /// <summary>
        /// Also the prefix of NameTerm, which appends ".name" to it.
        /// </summary>
        private const string ContentId = "com.brilarix.coolstuffmod.armor-dispenser";
        internal const string NameTerm = ContentId + ".name";
        internal const int Price = 10000;
        internal const int PurchaseLimit = 1;
        internal const long SaveId = 6697382455916195844;
        /// <summary>
        /// ApplyTo writes this value and also compares against it.
        /// </summary>
        internal const int FullArmor = 100;

        /// <summary>
        /// BuildModel is handed over as a delegate rather than called here, so HideoutFurniture
        /// decides when the geometry gets built.
        /// </summary>
        internal static HideoutFurniture Create(Transform templates)
        {
            return new HideoutFurniture(
                templates,
                ContentId,
                "Armor Dispenser",
                "Gives the whole crew full armor at the start of each mission while placed in the hideout.",
                Price,
                PurchaseLimit,
                SaveId,
                "873b17a4-001a-4341-a26f-de01a3b36e91",
                "CoolStuffMod.ArmorDispenser.png",
                BuildModel);
        }

        internal static void ApplyTo(FPP_Player player)
        {
            // Armor already at or above 100 on a player who has armor is left untouched, so a
            // value such as 120 is kept. A player with hasArmor false is set to 100 whatever
            // armorHealth holds. For example, 40 with armor becomes 100.
            if (!player.hasArmor || player.armorHealth < FullArmor)
            {
                player.armorHealth = FullArmor;
                player.hasArmor = true;
            }
        }

        /// <summary>
        /// Five solid materials are shared across the parts. Only the cabinet, plinth and tray pass
        /// collides: true, and the rest are decoration.
        /// </summary>
        private static void BuildModel(GameObject model, GameObject shadow)
        {
            FurnitureModel geometry = new FurnitureModel(model, shadow);
            Material dark = geometry.Solid(new Color32(46, 56, 58, 255));
            Material stone = geometry.Solid(new Color32(103, 122, 114, 255));
            Material gold = geometry.Solid(new Color32(207, 144, 56, 255));
            Material display = geometry.Solid(new Color32(22, 38, 39, 255));
            Material ready = geometry.Solid(new Color32(92, 190, 143, 255));

            geometry.SetPlacementBounds(new Vector3(0f, 0.81f, 0.01f), new Vector3(0.84f, 1.62f, 0.43f));

            geometry.AddPart("Cabinet", new Vector3(0f, 0.83f, 0f), new Vector3(0.79f, 1.47f, 0.36f), dark, collides: true);
            geometry.AddPart("Plinth", new Vector3(0f, 0.048f, 0f), new Vector3(0.84f, 0.096f, 0.40f), stone, collides: true);

            // The front details use z offsets of about 0.18 to 0.2, near half the cabinet's 0.36
            // depth.
            geometry.AddPart("Header", new Vector3(0f, 1.49f, 0.186f), new Vector3(0.73f, 0.18f, 0.034f), gold);
            geometry.AddPart("Display", new Vector3(-0.12f, 1.29f, 0.184f), new Vector3(0.37f, 0.126f, 0.026f), display);
            geometry.AddPart("Ready light", new Vector3(0.258f, 1.29f, 0.188f), new Vector3(0.05f, 0.05f, 0.028f), ready);

            geometry.AddPart("Armor compartment", new Vector3(0f, 0.84f, 0.184f), new Vector3(0.65f, 0.62f, 0.022f), display);
            geometry.AddPart("Vest panel", new Vector3(0f, 0.79f, 0.20f), new Vector3(0.36f, 0.36f, 0.025f), stone);
            geometry.AddPart("Left vest strap", new Vector3(-0.12f, 1.005f, 0.20f), new Vector3(0.09f, 0.09f, 0.025f), stone);
            geometry.AddPart("Right vest strap", new Vector3(0.12f, 1.005f, 0.20f), new Vector3(0.09f, 0.09f, 0.025f), stone);

            // The tray is the only front detail that collides.
            geometry.AddPart("Tray", new Vector3(0f, 0.47f, 0.199f), new Vector3(0.61f, 0.075f, 0.05f), gold, collides: true);
            geometry.AddPart("Service panel", new Vector3(0f, 0.25f, 0.182f), new Vector3(0.63f, 0.23f, 0.022f), stone);
        }
    }
}
