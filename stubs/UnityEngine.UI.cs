// Stand-in for Unity's UI: graphics whose mesh the canvas builds, images, and buttons whose click
// runs their listeners.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new(1f, 1f, 1f);
        public Material? material;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The mesh the canvas built, or null before the first build.</summary>
        public VertexHelper? mesh { get; private set; }

        /// <summary>
        /// Unity's default Graphic fills the mesh with a four-vertex rectangle, but this stub
        /// leaves it empty.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        /// <summary>Called by the canvas each frame while the graphic is active.</summary>
        internal void Rebuild()
        {
            // Builds the mesh only once and never rebuilds it here, whereas Unity rebuilds a
            // graphic whenever its vertices are marked dirty.
            if (mesh is not null) return;
            mesh = new VertexHelper();
            OnPopulateMesh(mesh);
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }

        public Sprite? sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public struct SpriteState
    {
    }

    public struct ColorBlock
    {
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap }

        public Graphic targetGraphic = null!;
        public bool interactable = true;
        public SpriteState spriteState;
        public ColorBlock colors;
        public Transition transition = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new();
    }

    public class VertexHelper
    {
        private readonly List<(Vector2 position, Color32 color)> vertices = new();
        private readonly List<int> indices = new();

        public int currentVertCount => vertices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector2 position, Color32 color, Vector2 uv0) => vertices.Add((position, color));

        public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange(new[] { idx0, idx1, idx2 });
    }
}
