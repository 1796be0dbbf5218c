/*
 * Converts between JSON arrays and T[] by wrapping them in a serializable struct with a single
 * array field, since JsonUtility works on objects rather than bare arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class JsonHelper
{
    public static T[] FromJson<T>(string json)
    {
        var wrapper = JsonUtility.FromJson<DummyNode<T>>($"{{\"{DummyNode<T>.ROOT_NAME}\": {json}}}");

        return wrapper.array;
    }

    public static string ToJson<T>(IEnumerable<T> collection)
    {
        var wrapper = new DummyNode<T>(collection);
        var json = JsonUtility.ToJson(wrapper);

        // For {"array":[1,2]} (15 chars), fromIndex is 5+4=9 and the length is 15-10=5, which
        // leaves [1,2].
        int fromIndex = DummyNode<T>.ROOT_NAME.Length + 4; // {"ROOT_NAME": ...
        int toIndex = json.Length - (fromIndex + 1); // ... }

        return json.Substring(fromIndex, toIndex);
    }

    [Serializable]
    private struct DummyNode<T>
    {
        public const string ROOT_NAME = "array";
        public T[] array;

        public DummyNode(IEnumerable<T> collection) : this()
        {
            array = collection.ToArray();
        }
    }
}
