// Stand-in for the engine's rendering types (UnityEngine): nothing is drawn. Materials keep their
// properties; the camera projects world points from its transform onto the 1920x1080 screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    public class Texture : Object { }

    public class Sprite : Object { }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;
        /// <summary>
        /// Kept apart from the property table, so SetColor with "_Color" leaves it unchanged here,
        /// while in Unity color reads and writes that same shader property.
        /// </summary>
        public Color color = Color.white;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            color = source.color;
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
        }
        public void SetFloat(string property, float value) { properties[property] = value; }
        public void SetColor(string property, Color value) { properties[property] = value; }
        public void SetTexture(string property, Texture value) { properties[property] = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        [NonSerialized] Material[] instances;

        /// <summary>Reading it gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get { return materials[0]; }
            set { sharedMaterial = value; instances = null; }
        }
        public Material[] materials
        {
            get
            {
                // Always one copy, unlike Unity, where there is one material per slot.
                if (instances == null) instances = new[] { new Material(sharedMaterial) };
                return instances;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class Projector : Behaviour
    {
        public Material material;
        public float orthographicSize = 1f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public static Camera main
        {
            get
            {
                foreach (GameObject go in GameObject.FindGameObjectsWithTag("MainCamera"))
                {
                    Camera c = go.GetComponent<Camera>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float scale = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f) / Math.Max(Math.Abs(local.z), 1e-4f);
            return new Vector3(Screen.width * 0.5f + local.x * scale, Screen.height * 0.5f + local.y * scale, local.z);
        }
    }
}
