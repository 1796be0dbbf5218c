/*
 * Runs one background bake at a time and reports on the main thread, by polling, whether its
 * result is still wanted. The caller calls Invalidate whenever inputs change, TryStart to put work
 * on the thread pool, then TryCollect each frame while IsRunning. The generation saved at start is
 * compared with the current one at collection, so a bake invalidated mid-run comes back stale.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace SymeVex.Render3D
{
    /// <summary>
    /// メッシュ生成ノードの単発バックグラウンドベイク共通基盤。
    /// メインスレッドはTaskの完了をポーリングするだけで、Task内の処理はUnity APIに
    /// 触れない純粋計算であることが条件。
    /// 世代番号で無効化を管理し、起動後に無効化された結果は破棄対象として通知する。
    /// </summary>
    public sealed class MeshBakeRunner
    {
        private readonly string logTag;
        private Task task;
        private int generation;
        private int taskGeneration;

        public MeshBakeRunner(string logTag)
        {
            this.logTag = logTag;
        }

        /// <summary>ベイク処理中か。</summary>
        public bool IsRunning => task != null;

        /// <summary>現在世代の番号（呼び出し側のポーリング要否=世代変更時だけ取得する判定に使う）。</summary>
        public int Generation => generation;

        /// <summary>
        /// 無効化=変更・削除等（進行中のベイクは完了時に結果破棄）。
        /// </summary>
        public void Invalidate()
        {
            // Only the counter changes; a running task keeps going and is reported stale when
            // collected.
            generation++;
        }

        /// <summary>
        /// ワーカ起動（workがnull、または実行中なら false）。true時の<see cref="TryCollect"/>の
        /// stale は「起動時の世代と異世代＝結果は破棄」。
        /// </summary>
        public bool TryStart(Action work)
        {
            if (work == null || task != null)
            {
                return false;
            }

            // Example: a bake started at generation 3 followed by one Invalidate finds generation
            // 4 at collection and reports stale.
            taskGeneration = generation;
            task = Task.Run(work);
            return true;
        }

        /// <summary>
        /// 完了回収ポーリング（呼び出し側はIsRunning判定後に呼ぶ）。失敗時=ログして stale=true
        /// （呼び出し側が保持消去）。
        /// </summary>
        public bool TryCollect(out bool stale)
        {
            stale = false;
            if (task == null || !task.IsCompleted)
            {
                return false;
            }

            Task done = task;
            // The slot is cleared before the outcome is inspected, so a faulted task does not
            // block the next TryStart.
            task = null;
            if (done.IsFaulted)
            {
                Debug.LogError($"[{logTag}] ベイク失敗: {done.Exception}");
                stale = true;
                return true;
            }

            stale = taskGeneration != generation;
            return true;
        }
    }
}
