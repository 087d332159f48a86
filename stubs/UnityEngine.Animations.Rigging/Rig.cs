// Stand-in for Unity's Animation Rigging package (not the engine): only its namespace is imported, so it holds one plain type.
namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour { }
}
