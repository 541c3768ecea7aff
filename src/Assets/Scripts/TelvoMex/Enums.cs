/*
 * Declares the byte-sized codes used in device replies, status and flag fields, and the
 * application-side states for samples, channels and users. Members without an explicit value are
 * numbered from zero in declaration order, so inserting a member renumbers those after it.
 */
using System;

namespace TelvoMex
{
    // Result of a transaction: 0 = success, 1 = transport failure, otherwise the device's error byte.
    public enum Result : byte
    {
        /// <summary>
        /// Success, OK and Ok share the value 0, so comparisons work with any of them, but ToString
        /// of 0 yields only one of the names.
        /// </summary>
        Success = 0,
        OK = 0,
        Ok = 0,
        Error = 1,
        TransactError = 2,
        DeviceError = 3,
        Disconnect = 4,
        /// <summary>
        /// 11 is 0x0B, the code that Errors.GetTag maps to error_cluster_changed.
        /// </summary>
        ClusterChanged = 11
    }

    /// <summary>
    /// Only the success value is named; any other byte still casts into these types.
    /// </summary>
    public enum GP_Result : byte { Success = 0 }
    public enum GAI_Result : byte { Success = 0, OK = 0 }
    public enum WA_Result : byte { Success = 0, OK = 0 }
    public enum SAS_Result : byte { Success = 0 }
    public enum S_Result : byte { Success = 0 }
    public enum E_Result : byte { Success = 0 }
    public enum SDD_Result : byte { Success = 0 }
    public enum H_Result : byte { Success = 0 }
    public enum DC_Result : byte { Success = 0 }

    public enum StatusMode
    {
        Single = 0,
        Array = 1
    }

    public enum DeviceStatus : byte
    {
        Initialization = 0,
        Available,
        Ready,
        InProgress,
        Finished,
        Error,
        Warning,
        Maintenance,
        FirmwareUpdate
    }

    public enum AssayStatus : byte
    {
        Ready = 0,
        Injected = 1,
        Out = 2
    }

    /// <summary>
    /// Bits combine: 0x03 means the cluster changed and the user interrupted.
    /// </summary>
    [Flags]
    public enum Flag : ushort
    {
        ClusterChanged = 0x01,
        UserInterrupted = 0x02
    }

    public enum DisplayType : byte
    {
        PingTimeSec = 0,
        LineNumber = 1,
        Sound = 2
    }

    public enum ChannelControl : byte { }

    // DeviceName and NVM_INFO name the same NVM area.
    public enum NvmType
    {
        NVM_INFO = 0,
        DeviceName = NVM_INFO
    }

    public enum ConfirmType : byte
    {
        Proceed = 0,
        Refuse = 1,
        GetReason = 2
    }

    // Subcommand of GET_PD_DATA.
    public enum TypeGetRawData : byte
    {
        Points = 1,
        Remains = 2,
        PointsCounter = 3
    }

    // Subcommand of SET_TEST_STATE.
    public enum TypeTestControl : byte
    {
        Start = 1,
        Stop = 2
    }

    /// <summary>
    /// None is what VirusChecker reports for a channel with no stored state, and Positive, Valid
    /// and IPC_Valid turn into LIS code 1.
    /// </summary>
    public enum SampleState
    {
        None = 0,
        Negative,
        Positive,
        Valid,
        Invalid,
        Unknown,
        IPC_Valid,
        IPC_Invalid,
        IPC_Unknown
    }

    public enum SampleStatus
    {
        Finished,
        Progress,
        Cancelled,
        Error,
        Unknown
    }

    public enum ChannelType
    {
        none = 0,
        Covid19,
        IPC,
        FluA,
        FluB,
        GBS,
        CT,
        NG,
        MTB,
        MG
    }

    public enum UserResult
    {
        Success,
        WrongPassword,
        NoUser,
        IncorrectLogin,
        IncorrectPassword,
        UserExists
    }
}
