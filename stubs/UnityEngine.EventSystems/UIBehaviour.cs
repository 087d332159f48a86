// Stand-in for the UI base classes of the Unity engine (not the engine): lifecycle hooks and event data.
namespace UnityEngine.EventSystems;

public abstract class UIBehaviour : MonoBehaviour
{
    protected virtual void Awake() { }
    protected virtual void OnEnable() { }
    protected virtual void OnDisable() { }
    protected virtual void OnDestroy() { }
}

public abstract class BaseRaycaster : UIBehaviour { }

public abstract class AbstractEventData { }

public class BaseEventData : AbstractEventData
{
    public BaseEventData(EventSystem eventSystem) { }
}
