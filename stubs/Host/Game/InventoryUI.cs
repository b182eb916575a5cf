// Stand-in for the game's inventory bar (InventoryUI) and the TextMeshPro text of its key labels.
// A run sets the slots up; a mod that adds slots puts its own past the game's three.
using TMPro;
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; }
    }
}

public partial class InventoryUI : MonoBehaviour
{
    public static InventoryUI instance;
    internal InventorySpot[] inventorySpots;
    internal TextMeshProUGUI[] bindingLabels;
    internal string[] previousBindings;
    internal float[] slotPositionsX;
    internal float slotCenterX;
    internal float itemWidth = 40f;
    private void Awake() => instance = this;
    private void Start() => LayoutSetup();
    private void Update() => RefreshBindingLabels();

    // Spaces only the game's three slots, itemWidth apart around slotCenterX; a slot is moved by
    // the change in its applied offset. Slots past the third stay where they are.
    internal void LayoutSetup()
    {
        for (int i = 0; i < 3 && i < inventorySpots.Length; i++)
        {
            var spot = inventorySpots[i];
            slotPositionsX[i] = slotCenterX + (i - 1) * itemWidth;
            spot.transform.localPosition += new Vector3(slotPositionsX[i] - spot.appliedLayoutOffsetX, 0f, 0f);
            spot.appliedLayoutOffsetX = slotPositionsX[i];
        }
    }

    // Each label shows the key of its slot (by default the slot's number); from the third slot on
    // the key is the third slot's, so every added slot shows "3".
    internal void RefreshBindingLabels()
    {
        for (int i = 0; i < bindingLabels.Length; i++)
            bindingLabels[i].text = (Mathf.Min(i, 2) + 1).ToString();
    }
}
