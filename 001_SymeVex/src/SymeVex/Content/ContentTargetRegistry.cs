/*
 * Static, process-wide list of live content assign targets, kept in registration order. Register
 * skips null and duplicates, Unregister removes an entry, and FindById scans for the first target
 * whose ContentTargetId matches. Nothing is removed automatically, so a target stays listed until
 * it unregisters.
 */
using System.Collections.Generic;

namespace SymeVex.Content
{
    /// <summary>
    /// 生存中の IContentAssignTarget の Id/参照を集約する static レジストリ。
    /// </summary>
    public static class ContentTargetRegistry
    {
        private static readonly List<IContentAssignTarget> targets = new();

        /// <summary>生存中のターゲット（最後に入ったものが末尾）。</summary>
        public static IReadOnlyList<IContentAssignTarget> All => targets;

        public static void Register(IContentAssignTarget target)
        {
            if (target == null) return;
            // Equality check keeps one entry per object, and a repeated Register leaves the target
            // at its first position.
            if (targets.Contains(target)) return;
            targets.Add(target);
        }

        public static void Unregister(IContentAssignTarget target)
        {
            if (target == null) return;
            targets.Remove(target);
        }

        /// <summary>指定 Id のターゲットを引く。見つからなければ null。</summary>
        public static IContentAssignTarget FindById(string id)
        {
            // A null or empty id returns null without scanning, so a target whose id is empty is
            // never found here.
            if (string.IsNullOrEmpty(id)) return null;

            foreach (var target in targets)
            {
                if (target == null) continue;
                // If several targets share an id, the one registered earliest wins.
                if (target.ContentTargetId == id) return target;
            }

            return null;
        }
    }
}
