/*
 * Records the outcome of one drop import while the video, image and shader tasks of
 * DroppedContentProcessor write to it at the same time. Unique names and registered contents sit
 * under one lock and are read out as copied lists. The already-cached count is kept apart with
 * interlocked operations.
 */
using System.Collections.Generic;
using System.Linq;

namespace SymeVex.Content.FFmpeg
{
    /// <summary>
    /// ドロップされたコンテンツの処理結果
    /// アサインフォルダへの登録用
    /// </summary>
    public class DroppedContentProcessResult
    {
        /// <summary>
        /// Guards both importedUniqueNames and producedContents, so a name and its content are
        /// added together.
        /// </summary>
        private readonly object importedLock = new object();
        private readonly List<string> importedUniqueNames = new List<string>();
        // uniqueName -> 登録された content
        private readonly Dictionary<string, PolymorphicContentData> producedContents = new Dictionary<string, PolymorphicContentData>();
        private int alreadyCachedCount;

        // 登録先フォルダ名
        public string TargetFolder { get; }
        /// <summary>
        /// The volatile read pairs with the Interlocked increment in RecordAlreadyCached, so this
        /// counter needs no lock.
        /// </summary>
        public int AlreadyCachedCount => System.Threading.Volatile.Read(ref alreadyCachedCount);

        /// <summary>
        /// 今回処理対象となった全ファイルのuniqueName（重複除去済み）
        /// </summary>
        public IReadOnlyList<string> ImportedUniqueNames
        {
            get
            {
                lock (importedLock)
                {
                    // Returns a copy, so callers can enumerate it while other tasks keep
                    // recording.
                    return importedUniqueNames.ToList();
                }
            }
        }

        /// <summary>
        /// 今回の処理で生成（登録）された content の一覧
        /// </summary>
        public IReadOnlyList<PolymorphicContentData> ProducedContents
        {
            get
            {
                lock (importedLock)
                {
                    return producedContents.Values.ToList();
                }
            }
        }

        public DroppedContentProcessResult(string targetFolder)
        {
            TargetFolder = targetFolder;
        }

        public void RecordImported(string uniqueName)
        {
            // Null or empty names are ignored without a message.
            if (string.IsNullOrEmpty(uniqueName)) return;

            lock (importedLock)
            {
                // Duplicates are skipped, so a name recorded both as imported and as produced
                // appears once, in the order it was first recorded.
                if (!importedUniqueNames.Contains(uniqueName))
                {
                    importedUniqueNames.Add(uniqueName);
                }
            }
        }

        /// <summary>
        /// 登録に成功したコンテンツを記録する（importedUniqueNames にも自動で加える）
        /// </summary>
        public void RecordProduced(PolymorphicContentData content)
        {
            if (content == null || string.IsNullOrEmpty(content.uniqueName)) return;

            lock (importedLock)
            {
                if (!importedUniqueNames.Contains(content.uniqueName))
                {
                    importedUniqueNames.Add(content.uniqueName);
                }
                // A later content with the same unique name replaces the earlier one, so
                // ProducedContents holds one entry per name.
                producedContents[content.uniqueName] = content;
            }
        }

        public void RecordAlreadyCached()
        {
            System.Threading.Interlocked.Increment(ref alreadyCachedCount);
        }
    }
}
