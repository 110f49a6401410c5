// Stand-in for Unity's Transform and RectTransform (position and scale, no rotation but a facing
// for cameras), Canvas with its scaler, the world's renderers and colliders, and Camera with a
// perspective projection.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// World positions come from walking up the parent chain: TransformPoint scales by OwnScale and
    /// adds localPosition at each level, and InverseTransformPoint undoes this from the root down.
    /// RectTransform replaces localPosition and OwnScale with anchor arithmetic and, on a root
    /// screen canvas, with the screen centre and the canvas scale factor, so UI world coordinates
    /// come out in screen pixels. Camera projects with its stored forward vector, since nothing
    /// here has a rotation.
    /// </summary>
    public class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();
        internal Vector3 LocalPos;
        private Vector3 _forward = Vector3.forward;
        public Vector3 localScale = Vector3.one;

        internal void CopyFrom(Transform t)
        {
            Parent = t.Parent;
            if (Parent != null) Parent.Children[Parent.Children.IndexOf(t)] = this;
            Children.AddRange(t.Children);
            foreach (Transform c in Children) c.Parent = this;
            LocalPos = t.LocalPos;
            localScale = t.localScale;
            _forward = t._forward;
        }

        public Transform parent { get => Parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            bool wasActive = gameObject.activeInHierarchy;
            Parent?.Children.Remove(this);
            Parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
            if (!wasActive && gameObject.activeInHierarchy) Host.WakeTree(gameObject);
        }

        public void SetAsLastSibling()
        {
            if (Parent == null) return;
            Parent.Children.Remove(this);
            Parent.Children.Add(this);
        }

        public virtual Vector3 localPosition { get => LocalPos; set => LocalPos = value; }

        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.TransformPoint(localPosition);
            set => localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
        }

        internal virtual Vector3 OwnScale => localScale;

        public Vector3 lossyScale => Parent == null ? OwnScale : Vector3.Scale(Parent.lossyScale, OwnScale);

        public Vector3 forward { get => _forward; set => _forward = value.normalized; }
        public void LookAt(Vector3 target) => forward = target - position;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + Vector3.Scale(OwnScale, p);
            return Parent == null ? inParent : Parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 inParent = Parent == null ? world : Parent.InverseTransformPoint(world);
            Vector3 d = inParent - localPosition;
            Vector3 s = OwnScale;
            return new Vector3(d.x / s.x, d.y / s.y, s.z == 0f ? 0f : d.z / s.z);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.Children.Find(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        internal IEnumerable<Transform> Tree(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform c in Children.ToArray())
                foreach (Transform t in c.Tree(includeInactive)) yield return t;
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            foreach (Transform t in Tree(includeInactive))
                foreach (Component c in t.gameObject.Components)
                    if (!c.Destroyed && c is T hit) found.Add(hit);
            return found.ToArray();
        }

        /// <summary>
        /// Walks up through inactive objects too, whereas Unity's parameterless
        /// GetComponentInParent only returns components on active GameObjects.
        /// </summary>
        public new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t.Parent)
                if (t.gameObject.GetComponent(typeof(T)) is T hit) return hit;
            return default;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        // A root canvas covers the screen: its units are screen pixels divided by its scale factor.
        private Canvas ScreenCanvas
        {
            get
            {
                Canvas c = gameObject.GetComponent<Canvas>();
                return c != null && c.isRootCanvas && c.renderMode != RenderMode.WorldSpace ? c : null;
            }
        }

        private Rect ParentRect => Parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                Canvas c = ScreenCanvas;
                Vector2 size = c != null
                    ? new Vector2(Screen.width, Screen.height) / c.scaleFactor
                    : Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                Vector2 p = c != null ? new Vector2(0.5f, 0.5f) : pivot;
                return new Rect(-p.x * size.x, -p.y * size.y, size.x, size.y);
            }
        }

        internal override Vector3 OwnScale
        {
            get
            {
                Canvas c = ScreenCanvas;
                return c != null ? new Vector3(c.scaleFactor, c.scaleFactor, 1f) : localScale;
            }
        }

        private Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                return pr.min + Vector2.Scale(pr.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (ScreenCanvas != null) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 at = AnchorReference + anchoredPosition;
                return new Vector3(at.x, at.y, LocalPos.z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
                LocalPos.z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Overlay canvases only: their world space is screen pixels.
            localPoint = rect.InverseTransformPoint(screenPoint);
            // Always true, and cam is ignored; Unity uses the camera for canvases that are not
            // overlays and returns false when the screen ray misses the rect's plane.
            return true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private float _scaleFactor = 1f;
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;

        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }

        public float scaleFactor
        {
            get
            {
                var scaler = gameObject.GetComponent<UI.CanvasScaler>();
                return scaler != null ? scaler.Factor(_scaleFactor) : _scaleFactor;
            }
            set => _scaleFactor = value;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class CanvasRenderer : Component
    {
        /// <summary>Drops the mesh; the stand-in draws nothing, so there is nothing to clear.</summary>
        public void Clear() { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        /// <summary>The box around the mesh, in the object's own space.</summary>
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds => new Bounds(transform.TransformPoint(localBounds.center), Vector3.Scale(localBounds.size, transform.lossyScale));
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public sealed class RenderTexture : Texture
    {
        /// <summary>
        /// depth is ignored here; Unity uses it for the bits of the depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public RenderTexture targetTexture;
        public int cullingMask = -1;

        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                    if (c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Camera c in InScene<Camera>(false))
                    if (c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Pixels from the bottom left of the camera's target; z is the depth in front.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 f = transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, f).normalized;
            Vector3 up = Vector3.Cross(f, right);
            Vector3 d = world - transform.position;
            float z = Vector3.Dot(d, f);
            float half = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)pixelWidth / pixelHeight;
            float depth = Math.Abs(z) < 1e-6f ? 1e-6f : z;
            float sx = (Vector3.Dot(d, right) / (depth * half * aspect) * 0.5f + 0.5f) * pixelWidth;
            float sy = (Vector3.Dot(d, up) / (depth * half) * 0.5f + 0.5f) * pixelHeight;
            return new Vector3(sx, sy, z);
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;

        internal float Factor(float constant)
        {
            // ConstantPixelSize and ConstantPhysicalSize both return the canvas's own factor here,
            // whereas Unity takes ConstantPixelSize from the scaler's scaleFactor and
            // ConstantPhysicalSize from the screen's DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return constant;
            float w = Mathf.Log(Screen.width / referenceResolution.x, 2f);
            float h = Mathf.Log(Screen.height / referenceResolution.y, 2f);
            float log = screenMatchMode == ScreenMatchMode.Expand ? Math.Min(w, h)
                : screenMatchMode == ScreenMatchMode.Shrink ? Math.Max(w, h)
                : w + (h - w) * matchWidthOrHeight;
            return Mathf.Pow(2f, log);
        }
    }

    public sealed class GraphicRaycaster : Behaviour { }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => gameObject.GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => gameObject.GetComponent<CanvasRenderer>();
        /// <summary>
        /// Empty here; Unity's SetAllDirty marks the layout, vertices and material for rebuild.
        /// </summary>
        public virtual void SetAllDirty() { }
    }

    public class MaskableGraphic : Graphic { }

    public sealed class Image : MaskableGraphic { }
}
