// Stand-in for the game's pause-menu slider and player list. Plain: a slider follows the mouse
// along its bar, and reacts to it a little past the bar's end, where a profile button sits.
using UnityEngine;

public partial class MenuElementHover : MonoBehaviour
{
    public bool isHovering { get; set; }
}

public partial class MenuSlider : MonoBehaviour
{
    public Transform barPointer;
    public float mouseX;          // where the mouse is along the bar, 0..1, past 1 beyond its end
    public bool mouseDown;
    public float currentValue = 0.5f;

    private void Update() => PointerLogic();

    private void PointerLogic()
    {
        if (!mouseDown || mouseX < 0f || mouseX > 1.1f) return;
        currentValue = Mathf.Clamp01(mouseX) * 2f;
        if (barPointer != null) barPointer.gameObject.SetActive(true);
    }
}

public partial class MenuSliderPlayerMicGain : MonoBehaviour { }
public partial class MenuElementSliderPlayerMicGainSteam : MonoBehaviour { }
public partial class MenuPlayerListed : MonoBehaviour { }
public partial class MenuPlayerListedSteam : MonoBehaviour { }
