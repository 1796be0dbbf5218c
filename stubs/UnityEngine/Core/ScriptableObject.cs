// Stand-in for the Unity engine (ScriptableObject, TextAsset).
using System;
using System.Text;

namespace UnityEngine
{
    public partial class ScriptableObject
    {
        internal bool m_SOEnabled;

        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = CreateUninitialized(type);
            StandIn.Player.ScriptableObjectCreated(so);
            return so;
        }

        internal static ScriptableObject CreateUninitialized(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public partial class TextAsset
    {
        readonly byte[] m_Bytes;
        string m_Text;

        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Text = text ?? ""; m_Bytes = Encoding.UTF8.GetBytes(m_Text); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

        public string text => m_Text ??= DecodeText(m_Bytes);
        public byte[] bytes => m_Bytes;
        public override string ToString() => text;

        static string DecodeText(byte[] b)
        {
            int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(b, skip, b.Length - skip);
        }
    }
}
