namespace SymeVex.SemanticSearch
{
    /// <summary>
    /// 検索・推薦の 1 件（素材の uniqueName とスコア）。
    /// </summary>
    public class ScoredItem
    {
        public string uniqueName;
        public float score;
    }
}
