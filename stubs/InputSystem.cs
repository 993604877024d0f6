// Stand-in for Unity's Input System: the keyboard and the mouse, pressed by the host.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Holds only None and the letters; the Input System's Key enum has many more keys, so the
    /// numeric values differ.
    /// </summary>
    public enum Key { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public class ButtonControl
    {
        static readonly List<ButtonControl> all = new List<ButtonControl>();

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        public ButtonControl() { all.Add(this); }

        public void Press() { isPressed = wasPressedThisFrame = true; }
        public void Release() { isPressed = false; }

        /// <summary>The "this frame" flags clear when a frame ends.</summary>
        internal static void EndFrame()
        {
            foreach (ButtonControl b in all) b.wasPressedThisFrame = false;
        }
    }

    public class Keyboard
    {
        readonly Dictionary<Key, ButtonControl> keys = new Dictionary<Key, ButtonControl>();
        public static Keyboard current { get; } = new Keyboard();

        public ButtonControl this[Key key]
        {
            get { return keys.TryGetValue(key, out ButtonControl b) ? b : keys[key] = new ButtonControl(); }
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }
}
