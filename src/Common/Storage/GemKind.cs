using System;

namespace LorleLix.Common.Storage
{
    /// <summary>
    /// The kind of Gem Placeholder
    /// </summary>
    [Serializable]
    public enum GemKind
    {
        /// <summary>
        /// Represented by a round brilliant-cut stone
        /// </summary>
        Round,

        /// <summary>
        /// Represented by a simple circle instead of an actual stone
        /// </summary>
        GemPlaceholderCircle
    }
}
