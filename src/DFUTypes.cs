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
    /// Return values of the lmdfu.dll functions that TexasDFU tells apart, with the values of
    /// BioUpdateF.GlobalError.
    /// </summary>
    public enum tLMDFUErr
    {
        DFU_ERR_CANT_VERIFY = BioUpdateF.GlobalError.DFU_ERR_CANT_VERIFY,
        DFU_ERR_VERIFY_FAIL = BioUpdateF.GlobalError.DFU_ERR_VERIFY_FAIL
    }

    /// <summary>
    /// Results of TexasDFU's flash operations, with the values of BioUpdateF.GlobalError.
    /// </summary>
    public enum Err
    {
        OK = 0,
        FLASH_MEMORY_ERASE_ERROR = BioUpdateF.GlobalError.FLASH_MEMORY_ERASE_ERROR,
        FLASH_MEMORY_WRITE_ERROR = BioUpdateF.GlobalError.FLASH_MEMORY_WRITE_ERROR,
        FLASH_MEMORY_VERIFICATION_ERROR = BioUpdateF.GlobalError.FLASH_MEMORY_VERIFICATION_ERROR,
        FLASH_MEMORY_VERIFICATION_FAIL = BioUpdateF.GlobalError.FLASH_MEMORY_VERIFICATION_FAIL
    }
}
