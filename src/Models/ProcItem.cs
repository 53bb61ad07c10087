/*
 * Represents one step of an update run and advances it one action per timer tick. The constructor
 * chooses an ActionList and a progress label from the step kind, and takes the byte total from the
 * file size. On each call ProcItemTimer (driven by ProcList.ProcListTimer) first polls any
 * transfer or wait already under way and records its result. It then asks the action list for the
 * next ready action and performs it through the TcpControl shared with the other steps, passing
 * each bool outcome to SetResult. When the list yields FNISH, procitem_stat becomes OK_DONE or
 * NG_DONE from the state of the whole action list.
 */
using System;

namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// Dispose only sets a flag and releases nothing; the TcpControl in tcp is passed in by the
    /// caller, shared with other items, and is not disposed here.
    /// </summary>
    public class ProcItem : IDisposable
    {
        //プロセス種別　ファイル送信種別を渡す
        public eProcKind proc_kind;

        //送信ファイルバス
        public string filepath;

        //アクションリスト
        public ActionList actList;

        private eStat _procitem_stat;

        /// <summary>
        /// Each assignment writes an Info log line, even when the value is unchanged, and reaching
        /// NG_DONE or OK_DONE writes a second Fin line; ProcList reads this state to find the
        /// running item and the next one to start.
        /// </summary>
        public eStat procitem_stat {
            get
            {
                return _procitem_stat;
            }
            set
            {
                _procitem_stat = value;
                //Stat変化時にログ出力
                Log.GetInstance().Out(string.Format("ProcStateChg[{0}] kind[{1}]", value, proc_kind), Log.Level.Info);

                if (value == eStat.NG_DONE || value == eStat.OK_DONE)
                {
                    Log.GetInstance().Out(string.Format("ProcStateChg Fin[{0}] kind[{1}]", value, proc_kind), Log.Level.Info);
                }
            }
        }

        private bool disposedValue = false;

        /// <summary>
        /// ProcList gives the same instance to all of its items, so TranceStat, tcpBunshi and the
        /// connection left by one item are what the next item sees.
        /// </summary>
        public TcpControl tcp;

        /// <summary>
        /// Returned by ProcList.GetNowPrcStr while this item is RUNNING, and used as the progress
        /// label.
        /// </summary>
        public string InfoStr;

        /// <summary>
        /// Progress total in bytes (the file size, or 1 when there is no file) and the bytes done
        /// so far, which are copied from tcp.tcpBunshi while a transfer action runs; ProcList sums
        /// both across items for overall progress.
        /// </summary>
        public long bunbo;
        public long bunnshi;

        /// <summary>
        /// シーケンスエラーを避けるため送信要求が1秒以内に連続しないようにする　あくまで簡易Sem
        /// </summary>
        public DateTime ModeReqTime;

        /// <summary>
        /// DeviceWaitの時間計測タイマ
        /// </summary>
        public long waitTimer;

        /// <summary>
        /// Throws from FileInfo.Length when aFilepath names a file that does not exist, so no item
        /// is built for a missing file.
        /// </summary>
        public ProcItem(eProcKind aKind, string aFilepath, TcpControl aTcp)
        {
            Log.GetInstance().Out(string.Format("ProcItem ConstructStart[{0}", aFilepath), Log.Level.Info);

            // Assigned before procitem_stat below, because the property setter writes proc_kind
            // into its log line.
            proc_kind = aKind;

            //Info用文字確保
            InfoStr = string.Empty;

            //状態の初期化
            procitem_stat = eStat.IDEL;

            //Proc作成時にTcp端子値を共有
            tcp = aTcp;

            //ファイルサイズ関連を初期化　0割り防止と途中％計算の為初期値を1に
            bunbo = 1;
            // For example, a 1048576-byte file gives bunbo 1048576. A null path (ONLYCONECT,
            // STANDBY) or string.Empty (ZIPVER, CHG_RUA and the others) keeps bunbo at 1 and
            // leaves filepath null.
            if (!string.IsNullOrEmpty(aFilepath))
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(aFilepath);
                filepath = aFilepath;
                bunbo = fi.Length;
            }
            bunnshi = 0;

            //プロセス種別とファイル名からコマンドキューを生成
            //ProcItem構造体終了タイミングでコマンドチェック

            if (aKind == eProcKind.BOOTLODER)
            {
                // Each branch builds the ActionList from the same kind it tests, so the chain only
                // chooses InfoStr; a new kind needs its own branch only if it needs its own label.
                actList = new ActionList(eProcKind.BOOTLODER);
                InfoStr = "bootloader progress";
            }
            else if (aKind == eProcKind.MCU_SEND)
            {
                actList = new ActionList(eProcKind.MCU_SEND);
                InfoStr = "MCU file transfer progress";
            }
            else if (aKind == eProcKind.NORMALUP)
            {
                actList = new ActionList(eProcKind.NORMALUP);
                InfoStr = "MCU loading progress";
            }
            else if (aKind == eProcKind.FP195_SEND)
            {
                actList = new ActionList(eProcKind.FP195_SEND);
                InfoStr = "DSP(14195) file transfer progress";
            }
            else if (aKind == eProcKind.FP495_SEND)
            {
                actList = new ActionList(eProcKind.FP495_SEND);
                InfoStr = "DSP(1090) file transfer progress";
            }
            else if (aKind == eProcKind.FPGA_SEND)
            {
                actList = new ActionList(eProcKind.FPGA_SEND);
                InfoStr = "FPGA file transfer progress";
            }
            else if (aKind == eProcKind.SUB_SEND)
            {
                actList = new ActionList(eProcKind.SUB_SEND);
                InfoStr = "Sub microcontroller file transfer progress";
            }
            else if (aKind == eProcKind.SLAVE_SEND)
            {
                actList = new ActionList(eProcKind.SLAVE_SEND);
                InfoStr = "Sending to spare main microcontroller";
            }
            else if (aKind == eProcKind.TX_SEND)
            {
                actList = new ActionList(eProcKind.TX_SEND);
                InfoStr = "Transmitter file transfer progress";
            }
            else if (aKind == eProcKind.ZIPVER)
            {
                actList = new ActionList(eProcKind.ZIPVER);
                InfoStr = "ZIP version write progress";
            }
            else if (aKind == eProcKind.NVS_DEF)
            {
                actList = new ActionList(eProcKind.NVS_DEF);
                InfoStr = "NVS default progress";
            }
            else if (aKind == eProcKind.CHG_RUA)
            {
                actList = new ActionList(eProcKind.CHG_RUA);
                InfoStr = "change RUA topology progress";
            }
            else if (aKind == eProcKind.ATDMRESET)
            {
                actList = new ActionList(eProcKind.ATDMRESET);
                InfoStr = "ATDM reset progress";
            }
            else if (aKind == eProcKind.ONLYCONECT)
            {
                actList = new ActionList(eProcKind.ONLYCONECT);
                InfoStr = "connecting progress";
            }
            else if (aKind == eProcKind.RECONECT)
            {
                actList = new ActionList(eProcKind.RECONECT);
                InfoStr = "reconnecting progress";
            }
            else if (aKind == eProcKind.DISCON)
            {
                actList = new ActionList(eProcKind.DISCON);
                InfoStr = "disconnecting progress";
            }
            else if (aKind == eProcKind.FINALRESET)
            {
                actList = new ActionList(eProcKind.FINALRESET);
                InfoStr = "final reset progress";
            }
            else if (aKind == eProcKind.STANDBY)
            {
                actList = new ActionList(eProcKind.STANDBY);
                InfoStr = "set standby progress";
            }
            else if (aKind == eProcKind.FINALVER)
            {
                actList = new ActionList(eProcKind.FINALVER);
                InfoStr = "final version gettin' now";
            }
            else if (aKind == eProcKind.DEVICEWAIT)
            {
                actList = new ActionList(eProcKind.DEVICEWAIT);
                InfoStr = "device wait";
            }
            else
            {
                actList = new ActionList(aKind);
                InfoStr = "etc process";
            }

            //リセット時の送信要求禁止用時間を初期化
            ModeReqTime = new DateTime(1900, 1, 1);

            Log.GetInstance().Out(string.Format("ProcItem Construct ([{0}],[{1}]) All[{2}]Bytes", aKind ,aFilepath, bunbo), Log.Level.Info);
        }

        /// <summary>
        /// すすめ　すすめ
        /// </summary>
        public void ProcItemTimer(IProgress<int> a_progress)
        {
            // Each tick has two phases: poll long-running actions, then start the next ready one.
            // Any exception is logged and swallowed, leaving the action list as it was for the
            // next tick.
            try
            {
                //呼出し時点でコマンドリストが空ならReturn
                if (actList == null)
                {//CheckOut List is Null
                    return;
                }

                //Trance中の有効なアクションは100%終了を持つ必要がある
                //ここで100％終了を検出してファイル送信を終了させる
                if (actList.GetRunKind() == enumActKind.TRANCE)
                {
                    // TRANCE is started without a result (see below), so its result is decided
                    // here on later ticks. It succeeds only when TcpControl reports OK_DONE and
                    // its counter matches the total, e.g. 4096/4096; NG_DONE fails it.
                    bunnshi = tcp.tcpBunshi;

                    //最後のファイル転送の完了を確認
                    if (tcp.TranceStat == eStat.OK_DONE
                        && (tcp.tcpBunshi == tcp.tcpBunbo))

                    {//アクション正常完了 a_progress？
                        Log.GetInstance().Out(string.Format("Tranceアクション監視(OK)[{0}] [{1}/{2}]", tcp.TranceStat, bunnshi, tcp.tcpBunbo), Log.Level.Debug);
                        actList.SetResult(enumActKind.TRANCE, true);
                    }

                    if (tcp.TranceStat == eStat.NG_DONE)
                    {
                        Log.GetInstance().Out(string.Format("Tranceアクション監視(NG)[{0}] [{1}/{2}]", tcp.TranceStat, bunnshi, tcp.tcpBunbo), Log.Level.Debug);
                        actList.SetResult(enumActKind.TRANCE, false);
                    }
                }
                // These two kinds are polled the same way as TRANCE, but the result goes to
                // whichever of the two is currently running.
                if (actList.GetRunKind() == enumActKind.SL_TRANCE
                    || actList.GetRunKind() == enumActKind.PP_TRANCE)
                {
                    bunnshi = tcp.tcpBunshi;

                    //最後のファイル転送の完了を確認
                    if (tcp.TranceStat == eStat.OK_DONE
                        && (tcp.tcpBunshi == tcp.tcpBunbo))

                    {//アクション正常完了 a_progress？
                        Log.GetInstance().Out(string.Format("Tranceプロセス監視2[{0}] [{1}]", tcp.TranceStat, bunnshi), Log.Level.Debug);
                        actList.SetResult(actList.GetRunKind(), true);
                    }

                    if (tcp.TranceStat == eStat.NG_DONE)
                    {
                        Log.GetInstance().Out(string.Format("Tranceプロセス監視2[{0}] [{1}]", tcp.TranceStat, bunnshi), Log.Level.Debug);
                        actList.SetResult(actList.GetRunKind(), false);
                    }
                }
                if (actList.GetRunKind() == enumActKind.DEVICEWAIT)
                {
                    //経過時間計算
                    long unit = GetUnixTime(DateTime.Now);
                    // The wait ends on the first tick where more seconds than waitTime have
                    // passed; with PpCount 3, waitTime is 4*3+4+10 = 26, so the action succeeds
                    // once now - waitTimer reaches 27.
                    int waitTime = (4 * Gloval.GetInstance().PpCount) + 4 + 10;
                    if (waitTime < (unit - waitTimer))
                    {
                        Log.GetInstance().Out(string.Format("PP[{0}]台転送なので[{1}]秒後に最終Ver要求する", Gloval.GetInstance().PpCount, waitTime), Log.Level.Debug);
                        Log.GetInstance().Out(string.Format("DEVICEWAIT Finish[{0}]", procitem_stat), Log.Level.Debug);
                        actList.SetResult(enumActKind.DEVICEWAIT,true);
                    }
                }

                //リストの先頭展開
                enumActKind defCMD = actList.GetReadyAct();

                // Nothing is ready to start this tick; a result recorded by the polling above
                // still stands.
                if (defCMD == enumActKind.NONE)
                {
                    //Ready cmd is none
                    return;
                }

                //Device Ip取得
                string ip = Gloval.GetInstance().IpAddress;
                // CON1 and DISCON set the item RUNNING themselves and do not call SetRun; the
                // connect or disconnect runs synchronously and its bool becomes the action result.
                if (defCMD == enumActKind.CON1)
                {
                    procitem_stat = eStat.RUNNING;
                    actList.SetResult(enumActKind.CON1, tcp.Connect(ip));
                }
                //　ONLY CONNECT時は切断しない
                else if(defCMD == enumActKind.DISCON)
                {
                    procitem_stat = eStat.RUNNING;
                    actList.SetResult(enumActKind.DISCON,tcp.DisConnect());
                }
                else if (defCMD == enumActKind.GET_MODE1)
                {
                    actList.SetRun(enumActKind.GET_MODE1);
                    actList.SetResult(enumActKind.GET_MODE1, tcp.GetMode());
                    // When the device already reports LODER mode, the reset, reconnect and second
                    // mode check that would follow are recorded as successful without being run.
                    if (tcp.recvMode == RxRcvDat.eRxMode.LODER)
                    {//既にLoderモードなら
                     //循環リクエストをスキップ
                        Log.GetInstance().Out(string.Format("already bootloader wakeup then skip DoReset[{0}]",
                            tcp.recvMode), Log.Level.Info);
                        actList.SetResult(enumActKind.RESET1, true);
                        actList.SetResult(enumActKind.CON2, true);
                        actList.SetResult(enumActKind.GET_MODE2, true);
                    }
                }
                else if (defCMD == enumActKind.RESET1)
                {
                    actList.SetRun(enumActKind.RESET1);
                    actList.SetResult(enumActKind.RESET1, tcp.Reset(2));
                }
                else if (defCMD == enumActKind.RESET2)
                {
                    actList.SetRun(enumActKind.RESET2);
                    actList.SetResult(enumActKind.RESET2, tcp.Reset(0));
                    Log.GetInstance().Out(string.Format("RESET2 RunIndex[{0}]", PeripheralList.GetInstance().RunIndex), Log.Level.Debug);
                }
                else if (defCMD == enumActKind.FINALRESET)
                {//RebootKind 0:AppReset 1:BootReset 2:HardReset
                    actList.SetRun(enumActKind.FINALRESET);
                    actList.SetResult(enumActKind.FINALRESET, tcp.FinalReset());
                    Log.GetInstance().Out(string.Format("RESET2 RunIndex[{0}]", PeripheralList.GetInstance().RunIndex), Log.Level.Debug);
                }
                else if (defCMD == enumActKind.ATDMRESET)
                {
                    actList.SetRun(enumActKind.ATDMRESET);
                    actList.SetResult(enumActKind.ATDMRESET, tcp.AtdmReset());
                    Log.GetInstance().Out(string.Format("ATDM1012 Reset"), Log.Level.Debug);
                }
                else if (defCMD == enumActKind.CON2)
                {
                    actList.SetRun(enumActKind.CON2);
                    actList.SetResult(enumActKind.CON2, tcp.Connect(ip));
                }
                else if (defCMD == enumActKind.GET_MODE2)
                {
                    actList.SetRun(enumActKind.GET_MODE2);
                    actList.SetResult(enumActKind.GET_MODE2, tcp.GetModeEx(RxRcvDat.eRxMode.LODER));
                }
                else if (defCMD == enumActKind.GET_MODE3)
                {
                    actList.SetRun(enumActKind.GET_MODE3);
                    actList.SetResult(enumActKind.GET_MODE3, tcp.LinkRuaReconnect());
                }
                else if (defCMD == enumActKind.WAIT_TOPOLOGY)
                {
                    actList.SetRun(enumActKind.WAIT_TOPOLOGY);
                    actList.SetResult(enumActKind.WAIT_TOPOLOGY, tcp.WaitTopology());
                }
                else if (defCMD == enumActKind.TRANCE)
                {
                    // TranceStat is cleared before the send starts, so an OK_DONE or NG_DONE left
                    // on the shared tcp by an earlier transfer is not read as this transfer's
                    // result. No SetResult is made here; the polling block at the top of later
                    // ticks records it.
                    tcp.TranceStat = eStat.IDEL;
                    actList.SetRun(enumActKind.TRANCE);
                    tcp.SendProgMemStart(filepath, a_progress, "");
                }
                else if (defCMD == enumActKind.ZIPVER)
                {
                    actList.SetRun(enumActKind.ZIPVER);
                    if (tcp.SetZipVersion(Gloval.GetInstance().ZipVerion))
                    {
                        actList.SetResult(enumActKind.ZIPVER, true);
                        Log.GetInstance().Out(string.Format("ZipVersionSetOK [{0}]", Gloval.GetInstance().ZipVerion), Log.Level.Debug);
                    }
                    else
                    {
                        actList.SetResult(enumActKind.ZIPVER, false);
                    }
                }
                else if (defCMD == enumActKind.CHG_RUA)
                {
                    // Steps PeripheralList.RunIndex one place toward 0 on the UI thread;
                    // Dispatcher.Invoke blocks until that is done, so the log reads the new value,
                    // e.g. 2 becomes 1 and logs [2]->[1]. At 0 the index stays put, and the action
                    // succeeds either way.
                    actList.SetRun(enumActKind.CHG_RUA);
                    //メイン側が到達しているか確認
                    if (PeripheralList.GetInstance().RunIndex != 0)
                    {
                        //インデックスを書き換え
                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            PeripheralList.GetInstance().RunIndex--;
                            });
                        Log.GetInstance().Out(string.Format("トポロジ変更 [{0}]->[{1}]", PeripheralList.GetInstance().RunIndex + 1, PeripheralList.GetInstance().RunIndex), Log.Level.Debug);
                    }
                    else
                    {
                        Log.GetInstance().Out(string.Format("トポロジ変更なし(既に0) [{0}]", PeripheralList.GetInstance().RunIndex), Log.Level.Debug);
                    }
                    actList.SetResult(enumActKind.CHG_RUA, true);
                }
                else if (defCMD == enumActKind.NVS_DEF)
                {
                    actList.SetRun(enumActKind.NVS_DEF);
                    // The NVS default command's result is logged before it is recorded, so a
                    // failure shows up in the debug log.
                    bool reslt = tcp.SetNvsDef();
                    Log.GetInstance().Out(string.Format("NVS_DEF result[{0}]", reslt), Log.Level.Debug);

                    actList.SetResult(enumActKind.NVS_DEF, reslt);
                }
                else if (defCMD == enumActKind.FINALVER)
                {
                    actList.SetRun(enumActKind.FINALVER);

                    // Standby must succeed before the final version is requested; GetFinalVer is
                    // skipped when SetStandby fails, and either failure fails the action.
                    if(tcp.SetStandby(0))
                    {
                        if(tcp.GetFinalVer())
                        {
                            actList.SetResult(enumActKind.FINALVER, true);
                        }
                        else
                        {
                            Log.GetInstance().Out(string.Format("FinalVerの取得に失敗[{0}]", procitem_stat), Log.Level.Debug);
                            actList.SetResult(enumActKind.FINALVER, false);
                        }
                    }
                    else
                    {
                        Log.GetInstance().Out(string.Format("SetStandbyに失敗[{0}]",procitem_stat), Log.Level.Debug);
                        actList.SetResult(enumActKind.FINALVER, false);
                    }
                }
                else if (defCMD == enumActKind.STANDBY)
                {
                    actList.SetRun(enumActKind.STANDBY);
                    // SetAtdmMente must succeed before SetStandby is tried; either failure fails
                    // the action.
                    if (tcp.SetAtdmMente(3))
                    {
                        if (tcp.SetStandby(1))
                        {
                            actList.SetResult(enumActKind.STANDBY, true);
                        }
                        else
                        {
                            Log.GetInstance().Out(string.Format("SetStandby失敗[{0}]", procitem_stat), Log.Level.Debug);
                            actList.SetResult(enumActKind.STANDBY, false);
                        }
                    }
                    else
                    {
                        Log.GetInstance().Out(string.Format("SetAtdmMente失敗[{0}]", procitem_stat), Log.Level.Debug);
                        actList.SetResult(enumActKind.STANDBY, false);
                    }
                }
                else if (defCMD == enumActKind.FNISH)
                {
                    //列が全てOKならOK
                    if (actList.GetActListStat() == eStat.OK_DONE)
                    {
                        // FNISH ends the list: the item's state comes from the whole action list's
                        // state. On success the shared tcp byte counter is reset to 0 so the next
                        // item's progress starts from zero.
                        procitem_stat = eStat.OK_DONE;
                        Log.GetInstance().Out(string.Format("OK_DONE Finish [{0}] [{1}]", procitem_stat, proc_kind), Log.Level.Debug);
                        tcp.tcpBunshi = 0;
                    }
                    else
                    {
                        // On failure the shared counter is left as it is.
                        procitem_stat = eStat.NG_DONE;
                        Log.GetInstance().Out(string.Format("NG_DONE Finish [{0}] [{1}]", procitem_stat, proc_kind), Log.Level.Debug);
                    }
                        Log.GetInstance().Out(string.Format("ProcItemTimer Finish [{0}]", procitem_stat), Log.Level.Debug);
                }
                else if (defCMD == enumActKind.DEVICEWAIT)
                {
                    Log.GetInstance().Out(string.Format("DEVICEWAIT Start[{0}]", procitem_stat), Log.Level.Debug);
                    // Only the start time is recorded here; the DEVICEWAIT polling block at the
                    // top of later ticks ends the wait.
                    actList.SetRun(enumActKind.DEVICEWAIT);

                    //経過時間記録
                    waitTimer = GetUnixTime(DateTime.Now);
                }
                else
                {
                    // Any other action kind is only logged; no result is set for it.
                    Log.GetInstance().Out(string.Format("TimerError act[{0}]", defCMD), Log.Level.Error);
                }
            }
            catch (Exception e)
            {
                string out_str = string.Format("TimerError[{0}]", e.Message);
                Log.GetInstance().Out(out_str, Log.Level.Error);
            }
        }

        /// <summary>
        /// Returns whole seconds since the fixed base instant built below, truncated by the cast to
        /// long. Only differences between two results are used (DEVICEWAIT), so the choice of base
        /// cancels out.
        /// </summary>
        public static long GetUnixTime(DateTime targetTime)
        {
            var unixBaseTime = new DateTime(2000, 1, 1, 0, 0, 0, 0);

            // 2000年1月1日からの経過時間を取得（秒単位）
            targetTime = targetTime.ToUniversalTime();
            // DateTime subtraction ignores Kind, so the UTC target and the base (whose Kind is
            // Unspecified) are both compared as plain clock values.
            TimeSpan elapsedTime = targetTime - unixBaseTime;

            return (long)elapsedTime.TotalSeconds;
        }

        // インスタンス破棄時の処理
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                disposedValue = true;
            }
        }

        // このコードは、破棄可能なパターンを正しく実装できるように追加されました。
        public void Dispose()
        {
            // このコードを変更しないでください。クリーンアップ コードを上の Dispose(bool disposing) に記述します。
            Dispose(true);
        }
    }
}
