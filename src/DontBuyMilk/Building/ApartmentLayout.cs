/*
 * Groups an apartment level's child objects into walls, floor and ceiling surfaces, and props,
 * based on the components each direct child carries. ApartmentWall holds one wall's plan-view
 * endpoints, size, material, trim flags and a list of openings. ApartmentFloor holds a rectangle,
 * an elevation and a flag that marks it as a ceiling. The layout's properties are lazy iterators
 * over its direct children only, so grandchildren are never visited and each enumeration reflects
 * the hierarchy at that moment.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DontBuyMilk.Building
{
    // Editable metadata for one wall of the level.
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class ApartmentWall : MonoBehaviour
    {
        public enum OpeningKind { Door, Window, Passage }
        public enum DoorStyle { Oak, Shaker, Fluted, Glass }

        // A door, window or passage in the wall.
        [System.Serializable]
        public sealed class Opening
        {
            public OpeningKind kind;
            public float center;
            public float width;
            public float bottom;
            public float height;
            public bool doorLeaf;
            public DoorStyle doorStyle;
        }

        [HideInInspector] public Vector2 start;
        [HideInInspector] public Vector2 end;
        [HideInInspector] public float height;
        [HideInInspector] public float thickness;
        [HideInInspector] public Material material;
        [HideInInspector] public bool baseboard;
        [HideInInspector] public bool cornice;
        [HideInInspector] public List<Opening> openings = new List<Opening>();
        /// <summary>
        /// Straight-line distance between the two plan-view endpoints; for start (0,0) and end
        /// (3,4) this is 5.
        /// </summary>
        public float Length => Vector2.Distance(start, end);
    }

    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class ApartmentFloor : MonoBehaviour
    {
        [HideInInspector] public Rect area;
        /// <summary>
        /// Decides which list a surface joins: true puts it in Ceilings, false in Floors.
        /// </summary>
        [HideInInspector] public bool ceiling;
        [HideInInspector] public float elevation;
    }

    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class ApartmentLayout : MonoBehaviour
    {
        public IEnumerable<ApartmentWall> Walls
        {
            get
            {
                foreach (Transform child in transform)
                    if (child.TryGetComponent(out ApartmentWall wall)) yield return wall;
            }
        }

        /// <summary>
        /// Both properties share one filter, so every ApartmentFloor child appears in exactly one
        /// of them.
        /// </summary>
        public IEnumerable<ApartmentFloor> Floors => Surfaces(false);
        public IEnumerable<ApartmentFloor> Ceilings => Surfaces(true);

        private IEnumerable<ApartmentFloor> Surfaces(bool ceiling)
        {
            foreach (Transform child in transform)
                if (child.TryGetComponent(out ApartmentFloor surface) && surface.ceiling == ceiling)
                    yield return surface;
        }

        /// <summary>
        /// Anything that is neither a wall nor a floor or ceiling counts as a prop, including
        /// children that carry nothing but a Transform.
        /// </summary>
        public IEnumerable<GameObject> Props
        {
            get
            {
                foreach (Transform child in transform)
                    if (!child.GetComponent<ApartmentWall>() && !child.GetComponent<ApartmentFloor>())
                        yield return child.gameObject;
            }
        }
    }
}
