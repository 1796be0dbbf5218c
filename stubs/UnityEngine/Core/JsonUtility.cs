// Stand-in for the Unity engine (JsonUtility): Unity's serializer rules (SerializedFields) over Newtonsoft.Json's
// token model. Engine object references are written as {"instanceID":n}; unknown keys are ignored on read.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || SerializedFields.ElementType(t) != null) return "{}";
            var token = ObjectToken(obj, t, 0);
            using var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                token.WriteTo(w);
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var obj = SerializedFields.NewInstance(type);
            Populate(Parse(json), obj, 0);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (objectToOverwrite.GetType().IsValueType)
                throw new ArgumentException("Cannot overwrite a value type: use FromJson for structs.");
            Populate(Parse(json), objectToOverwrite, 0);
        }

        static JObject Parse(string json)
        {
            JToken token;
            try { token = JToken.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            return token as JObject ?? throw new ArgumentException("JSON must represent an object type.");
        }

        // ---- write ----
        static JObject ObjectToken(object v, Type t, int depth)
        {
            var jo = new JObject();
            foreach (var f in SerializedFields.Of(t))
            {
                var tok = ToToken(f.GetValue(v), f.FieldType, depth + 1);
                if (tok != null) jo[f.Name] = tok;
            }
            return jo;
        }

        static JToken ToToken(object v, Type declared, int depth)
        {
            if (depth > MaxDepth) return null;
            if (typeof(Object).IsAssignableFrom(declared))
                return new JObject { ["instanceID"] = v is Object o && o ? o.GetInstanceID() : 0 };
            if (v == null)
            {
                if (declared == typeof(string)) return new JValue("");
                if (SerializedFields.ElementType(declared) != null) return new JArray();
                if (declared.IsAbstract || declared.IsInterface || !SerializedFields.IsSerializableType(declared)) return JValue.CreateNull();
                v = SerializedFields.NewInstance(declared);
            }
            var t = v.GetType();
            if (t.IsEnum) return new JValue(Convert.ToInt64(v));
            if (t == typeof(char)) return new JValue((int)(char)v);
            if (t.IsPrimitive || t == typeof(string) || t == typeof(decimal)) return new JValue(v);
            switch (v)
            {
                case Rect r: return new JObject { ["x"] = r.x, ["y"] = r.y, ["width"] = r.width, ["height"] = r.height };
                case RectInt r: return new JObject { ["x"] = r.x, ["y"] = r.y, ["width"] = r.width, ["height"] = r.height };
                case Bounds b: return new JObject { ["m_Center"] = ObjectToken(b.center, typeof(Vector3), depth), ["m_Extent"] = ObjectToken(b.extents, typeof(Vector3), depth) };
            }
            var elem = SerializedFields.ElementType(t);
            if (elem != null)
            {
                var arr = new JArray();
                foreach (var item in (IEnumerable)v)
                {
                    var tok = ToToken(item, elem, depth + 1);
                    if (tok != null) arr.Add(tok);
                }
                return arr;
            }
            return ObjectToken(v, t, depth);
        }

        // ---- read ----
        static void Populate(JObject jo, object target, int depth)
        {
            foreach (var f in SerializedFields.Of(target.GetType()))
            {
                if (!jo.TryGetValue(f.Name, out var tok))
                {
                    var old = f.GetCustomAttributes<FormerlySerializedAsAttribute>().FirstOrDefault(a => jo.ContainsKey(a.oldName));
                    if (old == null) continue;
                    tok = jo[old.oldName];
                }
                if (TryRead(tok, f.FieldType, f.GetValue(target), depth + 1, out var value)) f.SetValue(target, value);
            }
        }

        // A value of the wrong kind leaves the field as it was, as Unity does.
        static bool TryRead(JToken tok, Type type, object existing, int depth, out object value)
        {
            value = existing;
            if (depth > MaxDepth) return false;
            if (typeof(Object).IsAssignableFrom(type))
            {
                int id = tok is JObject o && o.TryGetValue("instanceID", out var idTok) && idTok.Type == JTokenType.Integer ? (int)idTok : 0;
                value = id == 0 ? null : Object.FindByInstanceID(id);
                if (value != null && !type.IsInstanceOfType(value)) value = null;
                return true;
            }
            if (tok.Type == JTokenType.Null) return false;
            try
            {
                if (type.IsEnum)
                {
                    if (tok.Type == JTokenType.Integer) { value = Enum.ToObject(type, (long)tok); return true; }
                    return tok.Type == JTokenType.String && Enum.TryParse(type, (string)tok, out value);
                }
                if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal))
                {
                    if (type == typeof(string) ? tok.Type != JTokenType.String : !(tok is JValue) || tok.Type == JTokenType.String) return false;
                    value = type == typeof(char) ? (object)(char)(int)tok : tok.ToObject(type);
                    return true;
                }
                if (type == typeof(Rect) || type == typeof(RectInt))
                {
                    if (!(tok is JObject r)) return false;
                    value = type == typeof(Rect)
                        ? (object)new Rect((float?)r["x"] ?? 0f, (float?)r["y"] ?? 0f, (float?)r["width"] ?? 0f, (float?)r["height"] ?? 0f)
                        : new RectInt((int?)r["x"] ?? 0, (int?)r["y"] ?? 0, (int?)r["width"] ?? 0, (int?)r["height"] ?? 0);
                    return true;
                }
                if (type == typeof(Bounds))
                {
                    if (!(tok is JObject b)) return false;
                    TryRead(b["m_Center"] ?? new JObject(), typeof(Vector3), Vector3.zero, depth, out var c);
                    TryRead(b["m_Extent"] ?? new JObject(), typeof(Vector3), Vector3.zero, depth, out var e);
                    value = new Bounds((Vector3)c, (Vector3)e * 2f);
                    return true;
                }
                var elem = SerializedFields.ElementType(type);
                if (elem != null)
                {
                    if (!(tok is JArray ja)) return false;
                    var items = new ArrayList();
                    foreach (var item in ja)
                        if (TryRead(item, elem, elem.IsValueType ? Activator.CreateInstance(elem) : null, depth + 1, out var iv)) items.Add(iv);
                    if (type.IsArray)
                    {
                        var arr = Array.CreateInstance(elem, items.Count);
                        items.CopyTo(arr);
                        value = arr;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var i in items) list.Add(i);
                        value = list;
                    }
                    return true;
                }
                if (!(tok is JObject obj)) return false;
                var target = existing ?? SerializedFields.NewInstance(type);
                Populate(obj, target, depth);
                value = target;
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException || e is JsonException)
            {
                return false;
            }
        }
    }
}
