namespace SqlSage.Core
{
    /// <summary>
    /// Marker for gateways that run the tool loop themselves (a CLI calling the tools through
    /// <see cref="McpToolServer"/>): <see cref="ChatSession"/> surfaces their tool requests but never
    /// resolves them.
    /// </summary>
    public interface IManagesToolLoop
    {
    }
}
