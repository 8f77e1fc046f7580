// Stand-in for Unity.Collections: only the allocator kinds the plugin passes to FastBufferWriter.
// Buffers here are managed arrays, so the kind changes nothing.
namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }
}
