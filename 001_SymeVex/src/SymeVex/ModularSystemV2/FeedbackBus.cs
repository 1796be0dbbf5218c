using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Process-wide named channels used by Send / Receive (feedback) module
    /// pairs. A Send publishes a channel key; Receive reads it.
    ///
    /// Keys encode the scope explicitly (<c>g:</c> / <c>p:&lt;group guid&gt;:</c>)
    /// so a Global "Frame" can never collide with a Group "Frame", regardless of
    /// which composite is being evaluated.
    ///
    /// Only one Send may publish a key at a time — claiming a key that another
    /// owner holds logs a warning and takes over.
    /// </summary>
    public static class FeedbackBus
    {
        /// <summary>
        /// The prefixes keep Global and Group keys apart, so the same channel name can exist in
        /// both scopes.
        /// </summary>
        private const string GlobalPrefix = "g:";
        private const string GroupPrefix = "p:";

        private class TextureChannel
        {
            public object owner;
            public RenderTexture texture;
        }

        private class FloatChannel
        {
            public object owner;
            public float value;
        }

        /// <summary>
        /// Static state lives for the whole process and is shared by every graph; entries stay
        /// until their owner releases them.
        /// </summary>
        private static readonly Dictionary<string, TextureChannel> textureChannels =
            new Dictionary<string, TextureChannel>();

        private static readonly Dictionary<string, FloatChannel> floatChannels =
            new Dictionary<string, FloatChannel>();

        /// <summary>
        /// Build the process-wide key for a channel name. Returns null when the
        /// channel is empty after trimming — empty channels never carry data.
        /// </summary>
        public static string ComposeKey(ChannelScope scope, string projectGuid, string channel)
        {
            // Whitespace around a name is ignored, so " Frame " and "Frame" address the same
            // channel.
            channel = (channel ?? "").Trim();
            if (channel.Length == 0)
            {
                return null;
            }

            if (scope == ChannelScope.Group)
            {
                // No owning project: there is no group channel to address.
                if (string.IsNullOrEmpty(projectGuid))
                {
                    return null;
                }

                // Example: group "abc" with channel "Frame" gives "p:abc:Frame".
                return GroupPrefix + projectGuid + ":" + channel;
            }

            return GlobalPrefix + channel;
        }

        // ── Texture channels ─────────────────────────────────────────────────

        /// <summary>
        /// Declare <paramref name="owner"/> as the publisher for <paramref name="key"/>,
        /// clearing the texture when ownership changes hands.
        /// </summary>
        public static void ClaimTexture(string key, object owner)
        {
            if (string.IsNullOrEmpty(key) || owner == null)
            {
                return;
            }

            if (textureChannels.TryGetValue(key, out var existing))
            {
                // Claiming again by the same owner changes nothing and keeps the published
                // texture.
                if (existing.owner != owner)
                {
                    Debug.LogWarning(
                        "[FeedbackBus] RT channel '" + key + "' is already published by another Send. Last one wins.");
                    existing.owner = owner;
                    existing.texture = null;
                }

                return;
            }

            textureChannels[key] = new TextureChannel { owner = owner };
        }

        /// <summary>Publish a texture for a key (claims unclaimed keys; ignored for other owners).</summary>
        public static void PublishTexture(string key, object owner, RenderTexture texture)
        {
            if (string.IsNullOrEmpty(key) || owner == null)
            {
                return;
            }

            // Publishing to an unclaimed key claims it, so a Send works without calling
            // ClaimTexture first.
            if (!textureChannels.TryGetValue(key, out var channel))
            {
                textureChannels[key] = new TextureChannel { owner = owner, texture = texture };
                return;
            }

            // Writes from a non-owner are dropped silently, so the last claimant keeps control.
            if (channel.owner != owner)
            {
                return;
            }

            channel.texture = texture;
        }

        /// <summary>Release a key if <paramref name="owner"/> still owns it.</summary>
        public static void ReleaseTexture(string key, object owner)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // A stale owner releasing after a takeover cannot remove the new owner's channel.
            if (textureChannels.TryGetValue(key, out var existing) && existing.owner == owner)
            {
                textureChannels.Remove(key);
            }
        }

        /// <summary>Returns the published texture, or null if no Send is publishing the key.</summary>
        public static RenderTexture GetTexture(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            // A claimed channel with nothing published yet also returns null.
            return textureChannels.TryGetValue(key, out var channel) ? channel.texture : null;
        }

        /// <summary>Channels (without the scope prefix) currently published in this scope.</summary>
        public static void CollectTextureChannels(List<string> results, ChannelScope scope, string projectGuid)
        {
            CollectScoped(textureChannels.Keys, results, scope, projectGuid);
        }

        // ── Float (CV) channels ──────────────────────────────────────────────

        /// <summary>Declare float ownership for a key (idempotent for the owner).</summary>
        public static void ClaimFloat(string key, object owner)
        {
            if (string.IsNullOrEmpty(key) || owner == null)
            {
                return;
            }

            if (floatChannels.TryGetValue(key, out var existing))
            {
                if (existing.owner != owner)
                {
                    Debug.LogWarning(
                        "[FeedbackBus] Float channel '" + key + "' is already published by another Send. Last one wins.");
                    // Unlike textures, the previous value survives a takeover until the new owner
                    // publishes.
                    existing.owner = owner;
                }

                return;
            }

            floatChannels[key] = new FloatChannel { owner = owner };
        }

        /// <summary>Publish a float value for a key (claims unclaimed keys; ignored for other owners).</summary>
        public static void PublishFloat(string key, object owner, float value)
        {
            if (string.IsNullOrEmpty(key) || owner == null)
            {
                return;
            }

            if (!floatChannels.TryGetValue(key, out var channel))
            {
                floatChannels[key] = new FloatChannel { owner = owner, value = value };
                return;
            }

            if (channel.owner != owner)
            {
                return;
            }

            channel.value = value;
        }

        /// <summary>Release a float key if <paramref name="owner"/> still owns it.</summary>
        public static void ReleaseFloat(string key, object owner)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            if (floatChannels.TryGetValue(key, out var existing) && existing.owner == owner)
            {
                floatChannels.Remove(key);
            }
        }

        /// <summary>Returns the published float for <paramref name="key"/>, or false if unclaimed.</summary>
        public static bool TryGetFloat(string key, out float value)
        {
            value = 0f;
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            // A claimed but never-published key returns true with 0, not false.
            if (!floatChannels.TryGetValue(key, out var channel))
            {
                return false;
            }

            value = channel.value;
            return true;
        }

        /// <summary>Channels (without the scope prefix) currently published in this scope.</summary>
        public static void CollectFloatChannels(List<string> results, ChannelScope scope, string projectGuid)
        {
            CollectScoped(floatChannels.Keys, results, scope, projectGuid);
        }

        private static void CollectScoped(
            IEnumerable<string> keys,
            List<string> results,
            ChannelScope scope,
            string projectGuid)
        {
            // Results are cleared even when the scope cannot be resolved, so callers get an empty
            // list, not stale names.
            results.Clear();

            string prefix;
            if (scope == ChannelScope.Group)
            {
                if (string.IsNullOrEmpty(projectGuid))
                {
                    return;
                }

                prefix = GroupPrefix + projectGuid + ":";
            }
            else
            {
                prefix = GlobalPrefix;
            }

            foreach (var key in keys)
            {
                // Ordinal matching, so a GUID prefix cannot match another culture's equivalent
                // string.
                if (key.StartsWith(prefix, System.StringComparison.Ordinal))
                {
                    results.Add(key.Substring(prefix.Length));
                }
            }

            // Sorted so name lists appear in a stable order.
            results.Sort();
        }
    }
}
