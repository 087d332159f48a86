using UnityEngine;

namespace DontBuyMilk.City
{
    // Source meshes retained to rebake city geometry after edits.
    [AddComponentMenu("")]
    public sealed class VesperBakedGeometry : MonoBehaviour
    {
        [SerializeField, HideInInspector] private MeshRenderer[] sources;
        public MeshRenderer[] Sources => sources;
        /// <summary>
        /// The array is stored as given.
        /// </summary>
        public void SetSources(MeshRenderer[] value) => sources = value;
    }
}
