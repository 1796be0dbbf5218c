namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// 레이어 참조 타입
    /// 레이어의 고유 GUID 또는 레이어 인덱스 중 하나로 대상을 지정한다.
    /// 사용자는 GUID 또는 인덱스 중 편한 방식으로 입력 가능하다.
    /// </summary>
    [System.Serializable]
    public struct LayerRef
    {
        /// <summary>레이어의 GUID. 인덱스보다 우선한다.</summary>
        public string Guid;
        /// <summary>fallback용 인덱스. Guid가 비어 있을 때만 사용된다.</summary>
        public int Index;

        /// <summary>None 상태의 레이어 참조</summary>
        public static LayerRef None => new LayerRef { Guid = "", Index = -1 };

        /// <summary>GUID로 레이어 참조 생성</summary>
        public static LayerRef FromGuid(string guid) => new LayerRef { Guid = guid ?? "", Index = -1 };
        /// <summary>Index로 레이어 참조 생성</summary>
        public static LayerRef FromIndex(int index) => new LayerRef { Guid = "", Index = index };

        /// <summary>GUID가 지정되었는지 여부</summary>
        public bool HasGuid => !string.IsNullOrEmpty(Guid);
        /// <summary>Index만 지정되고 GUID는 없는지 여부</summary>
        public bool HasIndex => !HasGuid && Index >= 0;
        /// <summary>아무것도 지정되지 않았는지 여부</summary>
        public bool IsNone => !HasGuid && Index < 0;

        /// <summary>
        /// GUID wins over index: a ref with both set prints as Layer(guid). An index below zero
        /// with no GUID prints as Layer(None).
        /// </summary>
        public override string ToString()
        {
            if (HasGuid) return $"Layer({Guid})";
            if (HasIndex) return $"Layer[#{Index}]";
            return "Layer(None)";
        }
    }
}
