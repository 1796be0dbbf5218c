/*
 * Exercises semantic search with no model loaded: the index reports itself unavailable and a text
 * query completes empty. Recommendations are then computed from vectors and usage written straight
 * into the shared index. A SentencePiece tokenizer is read from a binary file the test writes, and
 * the embedding store is checked for persistence tied to one model name. Each instance works in
 * its own temp folder, which Dispose deletes recursively.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SymeVex.Content;
using SymeVex.SemanticSearch;
using SymeVex.UIToolkit;
using SymeVex.VirtualFileSystem;
using Xunit;

namespace SymeVex.Tests
{
    /// <summary>Semantic search (J44) on data the test gives: recommendations from the start, the tokenizer, the
    /// embedding store. No model is loaded here, so the embedding parts stay off.</summary>
    public sealed class SemanticTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "symevex-semantic-" + Guid.NewGuid().ToString("N"));

        public SemanticTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Returns a full-dimension vector with only the first two components set, scaled to length
        /// 1. For example, Unit(0.95f, 0.3f) has length ≈ 0.9962 and gives about (0.9536, 0.3011).
        /// </summary>
        static float[] Unit(float x, float y)
        {
            var v = new float[SemanticModelPaths.EmbeddingDim];
            float length = (float)Math.Sqrt(x * x + y * y);
            v[0] = x / length;
            v[1] = y / length;
            return v;
        }

        [Fact]
        public void ForYouAndDiscoverRecommendFromGivenEmbeddingsAndUsageWithoutAModel()
        {
            Harness.Start();
            var index = SemanticIndexManager.Instance;
            Assert.False(index.IsAvailable);
            var query = index.QueryTextAsync("a red car").AsTask();
            Harness.Until(() => query.IsCompleted);
            Assert.Empty(query.Result);

            // The index and the file system contents are shared with other content. The random
            // suffix lets the asserts filter out every entry but this test's three.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            string seed = "seed-" + tag, near = "near-" + tag, far = "far-" + tag;
            var contents = UnityEngine.Object.FindFirstObjectByType<VirtualFileSystemManager>().VFS.contents;
            // seed lies at 0°, near at about 17.5° (cosine ≈ 0.954 to seed), and far at 90°
            // (cosine 0).
            var vectors = new[] { (seed, Unit(1, 0)), (near, Unit(0.95f, 0.3f)), (far, Unit(0, 1)) };
            try
            {
                foreach (var (name, vector) in vectors)
                {
                    contents[name] = new ImageContent { uniqueName = name };
                    index.Store.Upsert(name, vector, 1);
                }
                // Three recorded uses make seed the item the recommendations start from. Of the
                // tagged names, only near comes back, not seed itself and not far.
                for (int i = 0; i < 3; i++) index.Usage.Record(seed);

                IExternalSourceProvider Row(string folder) => index.EnabledRecommendationProviders.Single(p => p.FolderName == folder);
                Assert.Equal(new[] { near }, Row("★ For You").GetContents().Select(c => c.uniqueName).Where(n => n.EndsWith(tag)));
                Assert.Equal(new[] { near }, Row("◎ Discover").GetSourceNames().Where(n => n.EndsWith(tag)));
            }
            finally
            {
                // The entries are removed even when an assert fails, so the shared singleton
                // carries nothing into later tests.
                foreach (var (name, _) in vectors)
                {
                    contents.Remove(name);
                    index.Store.Remove(name);
                }
            }
        }

        /// <summary>A tokenizer file ("SRTK" v1): max length 8, eos 1, pad 0; pieces ▁=5 c=6 a=7 t=8; merges
        /// a+t=9, c+at=10, ▁+cat=11 by rank; byte b falls back to id 100+b.</summary>
        string TokenizerFile()
        {
            string path = Path.Combine(folder, "tokenizer.bin");
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes("SRTK"));
            // After the magic come four ints in this order: version, max length, eos id, pad id.
            foreach (int v in new[] { 1, 8, 1, 0 }) w.Write(v);
            var pieces = new[] { ("▁", 5), ("c", 6), ("a", 7), ("t", 8) };
            w.Write(pieces.Length);
            foreach (var (piece, id) in pieces)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(piece);
                // Each piece is written as its UTF-8 byte count in one signed byte, then its
                // bytes, then its id. "▁" takes three bytes.
                w.Write((sbyte)bytes.Length);
                w.Write(bytes);
                w.Write(id);
            }
            // There are 256 fallback ids, written in byte order; byte b maps to 100 + b.
            for (int b = 0; b < 256; b++) w.Write(100 + b);
            // Each merge is (left, right, merged), and its rank is its place in this array.
            // Tracing "cat": a+t becomes 9 first, then c+9 becomes 10.
            var merges = new[] { (7, 8, 9), (6, 9, 10), (5, 10, 11) };
            w.Write(merges.Length);
            foreach (var (left, right, merged) in merges) { w.Write(left); w.Write(right); w.Write(merged); }
            return path;
        }

        [Theory]
        [InlineData("cat", new[] { 10, 1, 0, 0, 0, 0, 0, 0 })]               // merges by rank, then eos and padding
        [InlineData(" cat", new[] { 11, 1, 0, 0, 0, 0, 0, 0 })]              // a space is ▁
        [InlineData("é", new[] { 100 + 0xC3, 100 + 0xA9, 1, 0, 0, 0, 0, 0 })] // unknown character: its UTF-8 bytes
        [InlineData("ccccccccc", new[] { 6, 6, 6, 6, 6, 6, 6, 1 })]          // too long: cut, ending in eos
        public void TokenizerEncodesAsTheExportedVocabularySays(string text, int[] ids)
        {
            Assert.Equal(ids, new SentencePieceTokenizer(TokenizerFile()).Encode(text));
        }

        [Fact]
        public void EmbeddingStoreKeepsVectorsOnDiskForItsModelOnly()
        {
            var store = new EmbeddingStore(folder, "model-a", 3);
            store.Upsert("near", new[] { 0.8f, 0.6f, 0f }, 7);
            store.Upsert("far", new[] { 0f, 0f, 1f }, 7);
            store.FlushNow();

            var reopened = new EmbeddingStore(folder, "model-a", 3);
            reopened.Load();
            Assert.True(reopened.IsCurrent("near", 7));
            // Against the query (1, 0, 0), near scores 0.8 and far scores 0. Only near clears the
            // 0.5 minimum, although k allows 5 results.
            Assert.Equal(new[] { "near" }, reopened.TopK(new[] { 1f, 0f, 0f }, 5, 0.5f).Select(i => i.uniqueName));

            // The renamed file sits under model-b's name but holds model-a's data, and it loads no
            // entries.
            File.Move(Path.Combine(folder, "model-a.emb"), Path.Combine(folder, "model-b.emb"));
            var otherModel = new EmbeddingStore(folder, "model-b", 3);
            otherModel.Load();
            Assert.Equal(0, otherModel.Count);
        }
    }
}
