// Stand-in for the Unity engine's assets, sound, animation, rendering, UI and navigation. Nothing is
// drawn or heard: what a player would see or hear is printed, one line each.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear }
    public enum RenderMode { ScreenSpaceOverlay }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend, minDistance, maxDistance, volume = 1f;
        public bool playOnAwake = true, loop;
        public AudioRolloffMode rolloffMode;
        public AudioClip clip;
        bool playing, paused;

        public bool isPlaying { get { return playing && !paused; } }
        public bool isPaused { get { return paused; } }

        public void Play()
        {
            playing = true;
            paused = false;
            // A source with no clip throws here, unlike Unity, where Play with no clip does not
            // throw.
            Console.WriteLine("[sound] " + clip.name);
        }

        public void Stop()
        {
            playing = false;
            if (clip != null) Console.WriteLine("[sound stop] " + clip.name);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { Console.WriteLine("[sound] " + clip.name); }
        public void Pause() { paused = true; }
        /// <summary>Plays on from where it was, so a silent source starts.</summary>
        public void UnPause() { playing = true; paused = false; }
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        public void SetTrigger(string name) { Console.WriteLine("[anim " + gameObject.Path + "] " + name); }
        public void SetBool(string name, bool value) { Console.WriteLine("[anim " + gameObject.Path + "] " + name + "=" + value); }
        public void SetFloat(string name, float value) { }
    }

    /// <summary>The placeholder bundle is a text file naming one asset a line.</summary>
    public class AssetBundle : Object
    {
        string[] names;

        public static AssetBundle LoadFromFile(string path)
        {
            try { return new AssetBundle { names = File.ReadAllLines(path) }; }
            catch (Exception) { return null; }
        }

        /// <summary>A new asset of that name where the bundle lists it; a model carries an Animator and a skinned mesh.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!names.Contains(name)) return null;
            // Each call makes a new object, unlike Unity, which gives back the same loaded asset
            // for the same name.
            if (typeof(T) == typeof(GameObject)) return new GameObject(name, typeof(Animator), typeof(SkinnedMeshRenderer)) as T;
            T asset = (T)Activator.CreateInstance(typeof(T));
            asset.name = name;
            return asset;
        }
    }

    public class Texture : Object { }
    public class Texture2D : Texture { }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public int renderQueue;
        public Material(Shader shader) { }
        public void SetTexture(string name, Texture value) { }
        public void SetColor(string name, Color value) { }
        public void SetFloat(string name, float value) { }
        public void EnableKeyword(string keyword) { }
        public void SetOverrideTag(string tag, string val) { }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color;
        public bool raycastTarget;
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh = true, isStopped;
        public Vector3 velocity;
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue { AlphaTest = 2450 }
}
