// Replacement of the maker's API assembly: the common enums, with the members the files name.
namespace ZENLELIO.MTB.Api
{
    using System;

    [Flags]
    public enum MTBAccessibility
    {
        None = 0,
        Readable = 0x1,
        Writable = 0x2,
        Writeable = Writable,
        Operational = 0x4,
        PartInit = 0x8,
        EX___ACCESS = 0x10,
        MTBHardwareAvailable = 0x100,
        MTBEmulated = 0x200,
    }

    public enum MTBCmdSetModes
    {
        Default,
        Direct,
        Asynchronous,
        QueueInteractive,
        CSM_IMMEDIATE_ACTION,
    }

    public enum MTBOnOff
    {
        Off,
        On,
    }

    public enum BusyState
    {
        NotBusy,
        Busy,
        ToBeBusy,
        SettlingStarted,
        SettlingStopped,
    }
}
