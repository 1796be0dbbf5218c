namespace SymeVex.Serialize
{
    /// <summary>
    /// .synapse の形式番号（JSON に int で保存。SaveProject のシーン設定値が書かれる）。
    /// </summary>
    public enum ProjectVersion
    {
        p_b0_1_0,
    }

    /// <summary>
    /// レイヤー構造の形式番号（LayerStructureInfomation に int で保存）。
    /// </summary>
    public enum LayerStructureVersion
    {
        l_b0_1_0,
    }
}

namespace SymeVex
{
    /// <summary>
    /// ノードプロジェクトの形式番号（V1 の .node と V2 の NodeProjectInformation の両方が使う）。
    /// </summary>
    public enum NodeProjectVersion
    {
        n_b0_1_0,
    }
}
