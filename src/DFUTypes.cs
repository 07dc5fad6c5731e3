namespace BioUpdate
{
    /// <summary>
    /// DFU parameters read from the device by LMDFUParamsGet, as in TI's lmdfu.h.
    /// </summary>
    public struct tLMDFUParams
    {
        public ushort usFlashBlockSize;
        public ushort usNumFlashBlocks;
        public uint ulFlashTop;
        public uint ulAppStartAddr;
    }

    /// <summary>
    /// Return values of the lmdfu.dll functions, as in TI's lmdfu.h.
    /// </summary>
    public enum tLMDFUErr
    {
        DFU_OK = 0,
        DFU_ERR_HANDLE = -1,
        DFU_ERR_MEMORY = -2,
        DFU_ERR_NOT_FOUND = -3,
        DFU_ERR_UNKNOWN = -4,
        DFU_ERR_UNSUPPORTED = -5,
        DFU_ERR_INVALID_FORMAT = -6,
        DFU_ERR_INVALID_ADDR = -7,
        DFU_ERR_INVALID_SIZE = -8,
        DFU_ERR_DISCONNECTED = -9,
        DFU_ERR_TIMEOUT = -10,
        DFU_ERR_STALL = -11,
        DFU_ERR_DNLOAD_FAIL = -12,
        DFU_ERR_CANT_VERIFY = -13,
        DFU_ERR_VERIFY_FAIL = -14
    }

    /// <summary>
    /// Results of TexasDFU's flash operations, with the values of BioUpdateF.GlobalError.
    /// </summary>
    public enum Err
    {
        OK = 0,
        FLASH_MEMORY_ERASE_ERROR = 50,
        FLASH_MEMORY_WRITE_ERROR = 51,
        FLASH_MEMORY_VERIFICATION_ERROR = 52,
        FLASH_MEMORY_VERIFICATION_FAIL = 53
    }
}
