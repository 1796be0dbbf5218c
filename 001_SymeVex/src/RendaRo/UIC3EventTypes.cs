namespace RendaRo
{
    /// <summary>
    /// Events raised through UIC3_Manager.UICEvents; the argument is the object concerned.
    /// </summary>
    public enum UIC3EventTypes
    {
        /// <summary>The pointer was released; the object pressed (or null) is passed.</summary>
        OnPointerUp,
        /// <summary>AddConnection made a new connection, which is passed.</summary>
        OnConnectionCreated
    }
}
