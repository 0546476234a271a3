/*
 * Holds a frame marker byte, a format version, fixed byte lengths and a byte-backed enum of
 * operation codes numbered 1 to 18, all plain constants.
 */
using BelvoNia.Abstractions;

namespace BelvoNia.Storage
{
    internal static class VectorWalConstants
    {
        public const byte FrameMagic = 0x56; // 'V'
        public const ushort FormatVersion = 1;
        public const int HeaderByteLength = 4;
        /// <summary>
        /// Adds fields of one, one and four bytes, giving six.
        /// </summary>
        public const int FrameHeadByteLength = 1 + 1 + 4;
        public const int CrcByteLength = 4;
    }

    /// <summary>
    /// Every code fits in one byte, and explicit values keep each code fixed if members are
    /// reordered.
    /// </summary>
    public enum VectorWalOp : byte
    {
        RegisterCollection = 1,
        UpsertPoint = 2,
        DeletePoint = 3,
        DefinePayloadField = 4,
        CreatePayloadIndex = 5,
        ConfigureHnsw = 6,
        SetAnnReady = 7,
        ConfigureIvf = 8,
        RegisterTenant = 9,
        SetTenantBudgets = 10,
        BindCollectionTenant = 11,
        ConfigureDiskAnn = 12,
        SetCollectionTier = 13,
        SetCollectionMemoryBudget = 14,
        SetPointExpiry = 15,
        DropCollection = 16,
        DeletePoints = 17,
        SetCostMode = 18,
    }
}
