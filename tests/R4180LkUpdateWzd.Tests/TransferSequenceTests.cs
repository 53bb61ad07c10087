/*
 * Tests the ordering rules of the update sequence. ActionList hands out one step at a time for a
 * process kind. ProcList starts the first idle ProcItem and takes its overall state from the first
 * unfinished item. It also reports progress as a step counter plus done and total byte counts. The
 * tests set the item states directly through procitem_stat, SetRun and SetResult, with no device
 * involved.
 */
using System.IO;
using R4180LkUpdateWzd.Models;
using Xunit;

namespace R4180LkUpdateWzd.Tests
{
    public class TransferSequenceTests
    {
        [Fact]
        public void ActionList_HandsOutStepsInOrderAndHoldsTheNextWhileOneRuns()
        {
            // For NORMALUP the expected steps are RESET2, CON2 and GET_MODE3, and FNISH marks the
            // end of the list.
            var list = new ActionList(eProcKind.NORMALUP);

            Assert.Equal(enumActKind.RESET2, list.GetReadyAct());
            list.SetRun(enumActKind.RESET2);
            // NONE here means the next step is held until the running one reports a result.
            Assert.Equal(enumActKind.NONE, list.GetReadyAct());
            Assert.Equal(eStat.RUNNING, list.GetActListStat());
            list.SetResult(enumActKind.RESET2, true);
            Assert.Equal(enumActKind.CON2, list.GetReadyAct());
            // These results are set without a SetRun call first, and the list still moves on to
            // the end.
            list.SetResult(enumActKind.CON2, true);
            list.SetResult(enumActKind.GET_MODE3, true);
            Assert.Equal(enumActKind.FNISH, list.GetReadyAct());
            Assert.Equal(eStat.OK_DONE, list.GetActListStat());
        }

        [Fact]
        public void ProcList_HandsOutTheFirstIdleItemAndHoldsTheRestWhileOneRuns()
        {
            var procList = new ProcList();
            var zip = new ProcItem(eProcKind.ZIPVER, string.Empty, procList.tcpControl);
            var nvs = new ProcItem(eProcKind.NVS_DEF, string.Empty, procList.tcpControl);
            procList.procList.Add(zip);
            procList.procList.Add(nvs);

            // A timer tick with a null state argument starts the first idle item in the list.
            procList.ProcListTimer(null);
            Assert.Equal(eStat.RUNNING, zip.procitem_stat);
            Assert.Equal(eProcKind.NONE, procList.GetReadyProc());

            zip.procitem_stat = eStat.OK_DONE;
            Assert.Equal(eProcKind.NVS_DEF, procList.GetReadyProc());
            procList.SetRun(eProcKind.NVS_DEF);
            // The run index is zero-based, so 1 is the second item, nvs.
            Assert.Equal(1, procList.GetRunIdx());
        }

        [Fact]
        public void GetProcState_IsDecidedByTheFirstUnfinishedItem()
        {
            var procList = new ProcList();
            var first = new ProcItem(eProcKind.ZIPVER, string.Empty, procList.tcpControl);
            var second = new ProcItem(eProcKind.CHG_RUA, string.Empty, procList.tcpControl);
            procList.procList.Add(first);
            procList.procList.Add(second);
            // The second item is running while the first is still idle.
            second.actList.SetRun(enumActKind.CHG_RUA);

            // State comes from the first unfinished item, which is the idle first item here.
            Assert.Equal(eStat.IDEL, procList.GetProcState());
            first.actList.SetResult(enumActKind.ZIPVER, true);
            // With the first item done, the running second item now decides the state.
            Assert.Equal(eStat.RUNNING, procList.GetProcState());
            second.actList.SetResult(enumActKind.CHG_RUA, true);
            Assert.Equal(eStat.OK_DONE, procList.GetProcState());
        }

        [Fact]
        public void Progress_CountsFileStepsAndFinishedItems()
        {
            var procList = new ProcList();
            var mcu = new ProcItem(eProcKind.MCU_SEND, TempFile("R4180_MCU_001.000.000.bin", 100), procList.tcpControl);
            var fpga = new ProcItem(eProcKind.FPGA_SEND, TempFile("R4180_FPGA_001.000.000.bin", 200), procList.tcpControl);
            var zip = new ProcItem(eProcKind.ZIPVER, string.Empty, procList.tcpControl);
            var dsp = new ProcItem(eProcKind.FP195_SEND, TempFile("R4180_195Fp_001.000.000.bin", 300), procList.tcpControl);
            procList.procList.AddRange(new[] { mcu, fpga, zip, dsp });

            // Only the three items with a file are counted, so the running fpga item shows as
            // [2/3]. Done bytes are 100 (mcu) + 50 (fpga bunnshi) = 150. The total is 100 + 200 +
            // 300 = 600, plus one.
            mcu.procitem_stat = eStat.OK_DONE;
            fpga.procitem_stat = eStat.RUNNING;
            fpga.bunnshi = 50;
            Assert.Equal("[2/3] " + fpga.InfoStr, procList.GetInfoStr());
            Assert.Equal(150, procList.GetAllBunshi());
            Assert.Equal(601, procList.GetAllBunbo());

            fpga.procitem_stat = eStat.OK_DONE;
            zip.procitem_stat = eStat.RUNNING;
            // The running item has no file, so its info string carries no counter prefix.
            Assert.Equal(zip.InfoStr, procList.GetInfoStr());
            // Both finished file items count in full: 100 + 200 = 300.
            Assert.Equal(300, procList.GetAllBunshi());
        }

        /// <summary>
        /// Writes a zero-filled file of the given size so the item's byte total equals aSize.
        /// </summary>
        private static string TempFile(string aName, int aSize)
        {
            string path = Path.Combine(Path.GetTempPath(), aName);
            File.WriteAllBytes(path, new byte[aSize]);
            return path;
        }
    }
}
