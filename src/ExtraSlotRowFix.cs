/*
 * Holds the reflection handles for InventoryUI's private layout fields and for InventorySpot's
 * applied offset. It also provides helpers to check those lookups, capture and restore a layout,
 * and work out where the first slots were centred. Every field is found by name, so LookupsFound
 * must be true before Capture or Restore is used. StartPatch triggers RelayoutAllSlots each time a
 * slot at index FirstAddedSlotIndex or above starts.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace REPOFixesPlus
{
    /// <summary>
    /// Lays out inventory slots past the vanilla three. InventoryUI's layout assumes three slots, so
    /// the extra slots would otherwise hang off the end of the strip.
    /// </summary>
    internal static partial class ExtraSlotRowFix
    {
        // The layout fields of one InventoryUI, as copied by Capture.
        private sealed class LayoutState
        {
            public InventorySpot[] Spots;
            public System.Array Labels;
            public string[] PreviousBindings;
            public float[] PositionsX;
            public float CenterX;
            public float ItemWidth;
        }

        // Index of the first slot beyond the vanilla three.
        private const int FirstAddedSlotIndex = 3;

        /// <summary>
        /// Each AccessTools lookup yields null when the name is not found; nothing throws at class
        /// load.
        /// </summary>
        private static readonly FieldInfo InventorySpotsField =
            AccessTools.Field(typeof(InventoryUI), "inventorySpots");
        private static readonly FieldInfo BindingLabelsField =
            AccessTools.Field(typeof(InventoryUI), "bindingLabels");
        private static readonly FieldInfo PreviousBindingsField =
            AccessTools.Field(typeof(InventoryUI), "previousBindings");
        private static readonly FieldInfo SlotPositionsXField =
            AccessTools.Field(typeof(InventoryUI), "slotPositionsX");
        private static readonly FieldInfo SlotCenterXField =
            AccessTools.Field(typeof(InventoryUI), "slotCenterX");
        private static readonly FieldInfo ItemWidthField =
            AccessTools.Field(typeof(InventoryUI), "itemWidth");
        private static readonly MethodInfo LayoutSetupMethod =
            AccessTools.Method(typeof(InventoryUI), "LayoutSetup");
        private static readonly FieldInfo AppliedLayoutOffsetXField =
            AccessTools.Field(typeof(InventorySpot), "appliedLayoutOffsetX");

        private static InventoryUI centreOwner;
        private static float vanillaCentreX;

        // Only the first warning is logged.
        private static bool warned;

        /// <summary>
        /// Must be true before Capture, Restore or LayoutSetup are used, because those dereference
        /// every handle without checking it.
        /// </summary>
        private static bool LookupsFound()
        {
            return InventorySpotsField != null && BindingLabelsField != null &&
                   PreviousBindingsField != null && SlotPositionsXField != null &&
                   SlotCenterXField != null && ItemWidthField != null &&
                   LayoutSetupMethod != null && AppliedLayoutOffsetXField != null;
        }

        /// <summary>
        /// Only the first warning is ever logged, whatever its text; later messages are dropped.
        /// </summary>
        private static void WarnOnce(string message)
        {
            if (warned)
            {
                return;
            }
            warned = true;
            Plugin.Log.LogWarning($"[{nameof(ExtraSlotRowFix)}] {message}");
        }

        // Copies the layout fields of one InventoryUI.
        private static LayoutState Capture(InventoryUI ui)
        {
            // The arrays are cloned as shallow copies, so later writes to the UI's arrays do not
            // change the capture, though the InventorySpot objects are shared. A null array stays
            // null, but the two floats are unboxed directly.
            return new LayoutState
            {
                Spots = (InventorySpot[])((InventorySpot[])InventorySpotsField.GetValue(ui))?.Clone(),
                Labels = (Array)((Array)BindingLabelsField.GetValue(ui))?.Clone(),
                PreviousBindings = (string[])((string[])PreviousBindingsField.GetValue(ui))?.Clone(),
                PositionsX = (float[])((float[])SlotPositionsXField.GetValue(ui))?.Clone(),
                CenterX = (float)SlotCenterXField.GetValue(ui),
                ItemWidth = (float)ItemWidthField.GetValue(ui),
            };
        }

        /// <summary>
        /// Writes the captured arrays back by reference, so the InventoryUI then holds the captured
        /// copies themselves.
        /// </summary>
        private static void Restore(InventoryUI ui, LayoutState state)
        {
            InventorySpotsField.SetValue(ui, state.Spots);
            BindingLabelsField.SetValue(ui, state.Labels);
            PreviousBindingsField.SetValue(ui, state.PreviousBindings);
            SlotPositionsXField.SetValue(ui, state.PositionsX);
            SlotCenterXField.SetValue(ui, state.CenterX);
            ItemWidthField.SetValue(ui, state.ItemWidth);
        }

        /// <summary>Midpoint of the vanilla three in an awake-time layout; the captured centre when it cannot be read.</summary>
        private static float VanillaCentre(LayoutState awakeState)
        {
            // The per-slot average is used only when both arrays exist and have matching lengths;
            // otherwise the captured centre is returned.
            if (awakeState.Spots != null && awakeState.PositionsX != null &&
                awakeState.Spots.Length == awakeState.PositionsX.Length)
            {
                float sum = 0f;
                int n = 0;
                for (int i = 0; i < awakeState.Spots.Length; i++)
                {
                    InventorySpot spot = awakeState.Spots[i];
                    // Null entries and slots at FirstAddedSlotIndex or above are left out of the
                    // average.
                    if (spot == null || spot.inventorySpotIndex >= FirstAddedSlotIndex)
                    {
                        continue;
                    }
                    sum += awakeState.PositionsX[i];
                    n++;
                }

                if (n > 0)
                {
                    // Example: for slots 0, 1 and 2 at x = -150, -50 and 50, this returns -150 / 3
                    // = -50.
                    return sum / n;
                }
            }

            // Used as the fallback when no slot below FirstAddedSlotIndex had a usable position.
            return awakeState.CenterX;
        }

        /// <summary>
        /// Lays the slot row out again whenever a slot beyond the vanilla three starts.
        /// </summary>
        [HarmonyPatch(typeof(InventorySpot), "Start")]
        internal static class StartPatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventorySpot __instance)
            {
                // Slots below FirstAddedSlotIndex start without triggering a relayout.
                if (__instance == null || __instance.inventorySpotIndex < FirstAddedSlotIndex)
                {
                    return;
                }

                RelayoutAllSlots();
            }
        }
    }
}
