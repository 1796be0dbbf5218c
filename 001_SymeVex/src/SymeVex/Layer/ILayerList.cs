/*
 * Single accessor returning every layer as a flat list of LayerAbstract.
 */
using System.Collections.Generic;

namespace SymeVex.Layer
{
    /// <summary>
    /// レイヤーの一覧（ツリーを平らにした順）を返す。LayerStructureManager が実装する。
    /// </summary>
    public interface ILayerList
    {
        List<LayerAbstract> GetLayerList();
    }
}
