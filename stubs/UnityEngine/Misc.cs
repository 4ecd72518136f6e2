// Stand-in for small Unity types: GUILayout (IMGUI layout, draws nothing), AnimationCurve and AsyncOperation; not Unity's code.
using System;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly string m_Kind;
        internal readonly float m_Value;
        internal GUILayoutOption(string kind, float value) { m_Kind = kind; m_Value = value; }
    }

    // No screen and no input: layout calls only keep their nesting, and no button is ever pressed.
    public static class GUILayout
    {
        private static int s_HorizontalDepth;

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static void BeginHorizontal(params GUILayoutOption[] options) => s_HorizontalDepth++;
        public static void EndHorizontal() => s_HorizontalDepth = Math.Max(0, s_HorizontalDepth - 1);
        public static void FlexibleSpace() { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options) => false;
    }

    [Serializable]
    public class AnimationCurve
    {
    }

    // A piece of background work; whoever does the work marks it done.
    public class AsyncOperation
    {
        private bool m_Done;

        public event Action<AsyncOperation> completed;

        public bool isDone => m_Done;

        public void MarkDone()
        {
            if (m_Done) return;
            m_Done = true;
            completed?.Invoke(this);
        }
    }
}
