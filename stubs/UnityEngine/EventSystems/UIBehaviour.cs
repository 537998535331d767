// Stand-in for the Unity engine: UnityEngine.EventSystems, the base of the UI components (no pointer
// events are raised here).
namespace UnityEngine.EventSystems;

public class UIBehaviour : MonoBehaviour
{
    public UIBehaviour()
    {
    }
}
