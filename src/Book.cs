/*
 * A shop tool that is read a limited number of times. HostUse rolls a disease index as the use's
 * data and always accepts the use. OnUsed takes that index, plays a sound at the reader and passes
 * the index to Diseases.Catch.
 */
using UnityEngine;

namespace SCPItems
{
    // SCP-1025. The host rolls a disease, everyone plays the onset, and the lasting
    // effects only run on the reader's machine.
    internal class Book : UseItem
    {
        internal const string PrefabName = "Item SCP 1025";

        internal static void BuildAndRegister()
        {
            var parts = new[] { "scp1025" };
            var b = Build.ShopItem(PrefabName, "SCP-1025",
                "The Encyclopedia of Common Diseases. Read a page and you'll catch whatever's " +
                "on it. Most of it is bad for you. Most of it.",
                SemiFunc.itemType.tool,
                Plugin.BookPriceMin.Value, Plugin.BookPriceMax.Value,
                parts, "Items/Item Health Pack Small", 1.3f);
            // Uses between 1 and 10, clamped from config; the height is scaled by 1.3 to match the
            // model scale given to ShopItem.
            BatteryGraft.Add(b, Build.Bounds(parts).size.y * 1.3f, "SCP-1025",
                Mathf.Clamp(Plugin.BookReads.Value, 1, 10), false);
            var bounds = Build.Bounds(parts);
            var size = bounds.size * 1.3f;
            // The icon frame is centred at half the scaled height, so it sits on the model's base
            // rather than around its origin.
            Build.FrameIcon(b, new Bounds(new Vector3(0, size.y * 0.5f, 0), size), 50f, 1.15f);
            b.AddComponent<Book>();
            Build.Register(b, "SCP-1025");
        }

        protected override bool HostUse(PlayerAvatar player, out int data)
        {
            // An index from 0 to 13 into the disease table.
            data = Diseases.Roll();
            return true;
        }

        protected override void OnUsed(PlayerAvatar player, int data, bool gone)
        {
            SlAssets.Play(CandyValuables.Grab, player.transform.position, player.transform, 0.6f, 15f);
            Diseases.Catch(player, data);
        }

        protected override string Label => "SCP-1025";
        protected override float Cooldown => 2f;
    }
}
