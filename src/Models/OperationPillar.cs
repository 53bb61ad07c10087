/*
 * Defines the enumerations shared by the update flow: the kinds of processing step, the state of a
 * step, the outcome of a program send, and the kinds of device action. Three of them start at NONE
 * = -1, so their default value 0 is a real member (BOOTLODER, FALSE, CON1) rather than an unset
 * marker, and later members count up by one from there.
 */
using Livet;

namespace R4180LkUpdateWzd.Models {
    public enum eProcKind {
        NONE = -1,
        BOOTLODER = 0,
        MCU_SEND, //1
        FPGA_SEND, //2
        FP195_SEND, //3
        FP495_SEND, //4
        SUB_SEND, //5
        SLAVE_SEND, //6
        TX_SEND, //7
        NORMALUP, //8
        ZIPVER, // 9
        ONLYCONECT, // 10
        DISCON, // 11
        FINALRESET, // 12
        RLRESET, // 13
        FINALVER, // 14
        DEVICEWAIT, // 15
        RECONECT, // 16
        ATDMRESET, // 17
        STANDBY, // 18
        NVS_DEF, // 19
        CHG_RUA, // 20
    }

    /// <summary>
    /// IDEL is 0, so a freshly defaulted status reads as idle.
    /// </summary>
    public enum eStat {
        IDEL = 0, //IDEL
        RUNNING, //RUNNING
        OK_DONE, //OK_DONE
        NG_DONE, //NG_DONE
    }

    public enum eProgSendResult {
        NONE = -1,
        FALSE = 0, //FALSE
        TRUE //TRUE
    }


    public enum enumActKind {
        NONE = -1,
        CON1 = 0,
        GET_MODE1,
        RESET1,
        CON2,
        GET_MODE2,
        TRANCE,
        RESET2,
        DISCON,
        ZIPVER,
        SL_TRANCE,
        PP_TRANCE,
        GET_MODE3,
        FNISH,
        RLRESET,
        FINALVER,
        DEVICEWAIT,
        ATDMRESET,
        FINALRESET,
        STANDBY,
        WAIT_TOPOLOGY,
        NVS_DEF,
        CHG_RUA
    }
}
