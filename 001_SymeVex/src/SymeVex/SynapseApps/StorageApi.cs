/*
 * Turns four storage.* calls into calls on the app's context.Storage and wraps each result in a
 * JSON object. Get, set and delete first require a non-empty "key" and throw invalid-params
 * otherwise. Get reports the stored value together with an "exists" flag. Set echoes the value it
 * wrote, and delete passes on the store's removed flag. List takes no parameters and returns every
 * key the store reports.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// `storage.*` — app-scoped persistent key/value. Reads are plain methods; set and
    /// delete are registered as file-writing.
    /// </summary>
    public sealed class StorageApi : IAppApiGroup
    {
        public void Register(AppApiRegistry registry)
        {
            registry.Register("storage.get", Get);
            registry.RegisterFileWriting("storage.set", Set);
            registry.RegisterFileWriting("storage.delete", Delete);
            registry.Register("storage.list", List);
        }

        static JToken Get(AppApiContext context, JObject parameters)
        {
            string key = parameters.Value<string>("key");
            if (string.IsNullOrEmpty(key))
                throw SynapseAppApiException.InvalidParams("storage key is required");
            JToken value = context.Storage.Get(key);
            // A null from Storage.Get sets "exists" to false; the value is swapped for a JSON null
            // so the "value" field is always present.
            return new JObject { ["key"] = key, ["value"] = value ?? JValue.CreateNull(), ["exists"] = value != null };
        }

        static JToken Set(AppApiContext context, JObject parameters)
        {
            string key = parameters.Value<string>("key");
            if (string.IsNullOrEmpty(key))
                throw SynapseAppApiException.InvalidParams("storage key is required");
            // When "value" is absent, parameters["value"] is null and is handed to Storage.Set as
            // is; only the echoed reply turns it into a JSON null.
            context.Storage.Set(key, parameters["value"]);
            return new JObject { ["key"] = key, ["value"] = parameters["value"] ?? JValue.CreateNull(), ["ok"] = true };
        }

        static JToken Delete(AppApiContext context, JObject parameters)
        {
            string key = parameters.Value<string>("key");
            if (string.IsNullOrEmpty(key))
                throw SynapseAppApiException.InvalidParams("storage key is required");
            // Whether anything was removed is returned to the caller rather than thrown.
            bool removed = context.Storage.Delete(key);
            return new JObject { ["key"] = key, ["removed"] = removed };
        }

        static JToken List(AppApiContext context, JObject parameters)
        {
            List<string> keys = context.Storage.Keys();
            return new JObject { ["keys"] = new JArray(keys) };
        }
    }
}
