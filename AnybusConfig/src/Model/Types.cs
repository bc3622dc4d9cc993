namespace AnybusConfig.Model
{
    /// <summary>
    /// Positions in PredefineObjects.Frames.
    /// </summary>
    public enum FrameTypes
    {
        ByteConst = 0,
        WordConst = 1,
        DWordConst = 2,
        ByteLimit = 3,
        WordLimit = 4,
        DWordLimit = 5,
        Data = 6,
        Variable = 7,
        Checksum = 8,
    }

    /// <summary>
    /// Positions in PredefineObjects.Exchanges once Response has been inserted at 1.
    /// </summary>
    public enum ExchangeTypes
    {
        Query = 0,
        Response = 1,
        WriteSingleCoil = 2,
        WriteSingleRegister = 3,
        WriteMultipleCoils = 4,
        WriteMultipleRegisters = 5,
        Produce = 6,
        Consume = 7,
    }

    /// <summary>
    /// Positions in PredefineObjects.Nodes. The first node is named by several callers.
    /// </summary>
    public enum NodeTypes
    {
        Default = 0,
        ProcessData = 0,
        Fieldbus = 0,
        ModbusTcp = 0,
        Broadcast = 1,
        GenericData = 2,
    }

    /// <summary>
    /// Order of PredefineObjects.Groups.
    /// </summary>
    public enum GroupTypes
    {
        Exchange = 0,
        ReadCoils = 1,
        ReadDiscreteInputs = 2,
        ReadHoldingRegisters = 3,
        ReadInputRegisters = 4,
        WriteSingleCoil = 5,
        WriteSingleRegister = 6,
        WriteMultipleCoils = 7,
        WriteMultipleRegisters = 8,
    }

    public enum ParameterTypes
    {
        String = 0,
        Byte = 1,
        UInt16 = 2,
        UInt32 = 3,
        EnumIndex = 4,
        IPAddress = 5,
    }

    /// <summary>
    /// The master subnet is one stored type tag under four names.
    /// </summary>
    public enum ComponentTypes
    {
        FieldBus = 0,
        Communicator = 1,
        MasterSubNetwork = 2,
        ProcessDataSubNetwork = 2,
        ABCCMSubNetwork = 2,
        DataExchange = 2,
        GenericDataSubNetwork = 3,
    }

    /// <summary>
    /// Positions in PredefineObjects.SubNetworks: 0 is the master subnet, 1 the generic data subnet.
    /// Protocol Mode index 0 (Master Mode) and Physical Standard index 0 (RS232) pick position 0,
    /// so Master Mode gives the master template.
    /// </summary>
    public enum SubNetworkTypes
    {
        GenericDataSubNetwork = 0,
        RS232 = 0,
        ABCCMSubNetwork = 1,
        RS485 = 1,
    }

    /// <summary>
    /// Modbus function codes.
    /// </summary>
    public enum ProtocolFunctionTypes
    {
        ReadCoils = 0x01,
        ReadDiscreateInputs = 0x02,
        ReadHoldingRegs = 0x03,
        ReadInputRegister = 0x04,
        WriteSingleCoil = 0x05,
        WriteSingleRegister = 0x06,
        WriteMultipleCoils = 0x0F,
        WriteMultipleRegister = 0x10,
    }

    public enum ReadDataAddressTypes { Default = 1 }

    // The values below are positions in the Items of the parameter that uses them.
    public enum ByteSwapTypes { NoSwap = 0 }
    public enum FillUnusedBytesTypes { Disabled = 1 }
    public enum ErrorCheckTypes { CRC = 0 }
    public enum ErrorCheckTypeCombindedWithTypes { None = 0 }
    public enum CheckSumRepresentationTypes { Binary = 0 }
    public enum OfflineOptionForFieldBus { Clear = 0 }
    public enum OfflineOptionForSubNetwork { Clear = 0 }
    public enum TriggerByteTypes { Disabled = 1 }
    public enum UpdateModeTypes { Cyclically = 0 }
    public enum ModbusDataBitTypes { Eight = 1 }
    public enum ParityTypes { None = 0 }
    public enum StopBitTypes { One = 0 }
    public enum StatisticsTypes { Disable = 0 }
}
