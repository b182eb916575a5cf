/*
 * RelayoutAllSlots, the other half of ExtraSlotRowFix. It lets the game's LayoutSetup run, then
 * lays every slot out in one even row, itemWidth apart, centred where the game's own slots sat
 * when this InventoryUI was first seen. The new positions are written to a captured copy that is
 * then restored into the UI; if anything throws, the layout captured before is put back.
 */
using System;
using UnityEngine;

namespace REPOFixesPlus
{
    internal static partial class ExtraSlotRowFix
    {
        private static void RelayoutAllSlots()
        {
            if (!LookupsFound())
            {
                WarnOnce("InventoryUI's layout fields were not found; added slots keep the game's layout.");
                return;
            }

            InventoryUI ui = InventoryUI.instance;
            if (ui == null)
            {
                return;
            }

            LayoutState before = null;
            try
            {
                before = Capture(ui);
                // The centre is read once per InventoryUI, before this fix has moved any slot.
                if (centreOwner != ui)
                {
                    centreOwner = ui;
                    vanillaCentreX = VanillaCentre(before);
                }

                LayoutSetupMethod.Invoke(ui, null);
                LayoutState row = Capture(ui);
                int n = row.Spots.Length;
                for (int i = 0; i < n; i++)
                {
                    InventorySpot spot = row.Spots[i];
                    if (spot == null)
                    {
                        continue;
                    }
                    // Example: five slots 40 apart around 100 sit at 20, 60, 100, 140 and 180.
                    float x = vanillaCentreX + (i - (n - 1) / 2f) * row.ItemWidth;
                    row.PositionsX[i] = x;
                    // The spot is moved by the change in its applied offset, as the game does.
                    float applied = (float)AppliedLayoutOffsetXField.GetValue(spot);
                    spot.transform.localPosition += new Vector3(x - applied, 0f, 0f);
                    AppliedLayoutOffsetXField.SetValue(spot, x);
                }
                Restore(ui, row);
            }
            catch (Exception e)
            {
                if (before != null)
                {
                    Restore(ui, before);
                }
                Suppressed.Report("Extra slot row fix (relayout)", e);
            }
        }
    }
}
