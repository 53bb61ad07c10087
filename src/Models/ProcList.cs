/*
 * Builds and runs the ordered queue of ProcItem steps for one update run. AddBinFile is called
 * once for each chosen file, which only records the path by name, and then once with an empty
 * name, which turns the recorded paths into items for each peripheral entry and starts the run.
 * ProcListTimer, called from a timer, drives at most one RUNNING item per tick, copies a finished
 * action list into its item's state, publishes FinalStat, and starts the first IDEL item when none
 * is running. All items share one TcpControl, which Renew disconnects and replaces. The remaining
 * getters scan the list for the progress label and byte counts.
 */
using Livet;
using System;
using System.Collections.Generic;

namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// Derives from Livet's NotificationObject so that setting FinalStat notifies bound views.
    /// </summary>
    public class ProcList : NotificationObject
    {
        /// <summary>
        /// Starts with a new TcpControl, an empty queue and no recorded file paths.
        /// </summary>
        public ProcList()
        {
            tcpControl = new TcpControl();
            procList.Clear();
            mFileMcu = string.Empty;
            mFile195Fp = string.Empty;
            mFile495Fp = string.Empty;
            mFileFpga = string.Empty;
            mFileChgMain = string.Empty;
            mFileChgSub = string.Empty;
            Log.GetInstance().Out(string.Format("ProcList construct listCnt[{0}]", procList.Count), Log.Level.Debug);
        }

        /// <summary>
        /// Disconnects the previous TcpControl before replacing it, so a connection left from an
        /// earlier run is closed; the old items are cleared, and items added afterwards get the new
        /// instance.
        /// </summary>
        public void Renew()
        {
            // ProcList生成（再生成）時にTCP通信を非活性化する
            if (tcpControl != null) tcpControl.DisConnect();
            tcpControl = new TcpControl();
            procList.Clear();
            mFileMcu = string.Empty;
            mFile195Fp = string.Empty;
            mFile495Fp = string.Empty;
            mFileFpga = string.Empty;
            mFileChgMain = string.Empty;
            mFileChgSub = string.Empty;
            Log.GetInstance().Out(string.Format("ProcList construct listCnt[{0}]", procList.Count), Log.Level.Debug);
        }

        /// <summary>
        /// ProcItem(プロセス)のリストポインタ
        /// </summary>
        public List<ProcItem> procList = new List<ProcItem>();

        public TcpControl tcpControl;

        private eStat _FinalStat;

        /// <summary>
        /// ProcListTimer sets this on every tick while the overall state is finished, so the change
        /// notification repeats with the same value.
        /// </summary>
        public eStat FinalStat
        {
            get
            {
                return this._FinalStat;
            }
            set
            {
                this._FinalStat = value;
                RaisePropertyChanged("FinalStat");
            }
        }

        /// <summary>
        /// ファイルパスベース化の為に追加
        /// </summary>
        private string mFileMcu;
        private string mFile195Fp;
        private string mFile495Fp;
        private string mFileFpga;
        private string mFileChgMain;
        private string mFileChgSub;

        /// <summary>
        /// 1秒遅れカウンタ
        /// </summary>
        private int DmyCount;

        /// <summary>
        /// ProcListのリストを気持ちのタイミングでチェック　タイマーから呼出される
        /// </summary>
        public void ProcListTimer(IProgress<int> a_progress)
        {
            //リストが空なら帰る
            if (procList == null) return;

            //リストの数
            if (procList.Count == 0) return;

            // runIdx is -1 when no item is RUNNING, and then no item is driven this tick.
            try
            {
                //実行中インデックス取得
                int runIdx = GetRunIdx();
                if ((!(runIdx >= procList.Count)) && (runIdx != -1))
                {
                    //仕事にんげん
                    procList[runIdx].ProcItemTimer(a_progress);

                    // For kinds other than MCU_SEND, the item is marked finished as soon as its
                    // action list finishes, without waiting for its FNISH action; MCU_SEND items
                    // change state only through FNISH inside ProcItemTimer.
                    if (procList[runIdx].proc_kind != eProcKind.MCU_SEND)
                    {//aginレアゲンァ
                        if (procList[runIdx].actList != null)
                        {
                            if (procList[runIdx].actList.GetActListStat() == eStat.OK_DONE)
                            {
                                // Comparing first means the setter's log lines and this one are
                                // written once, not on every tick.
                                if (procList[runIdx].procitem_stat != eStat.OK_DONE)
                                {
                                    procList[runIdx].procitem_stat = eStat.OK_DONE;
                                    Log.GetInstance().Out(string.Format("プロセス更新 idx[{1}] [{0}]->[OK_DONE]", procList[runIdx].proc_kind, runIdx), Log.Level.Debug);
                                }
                            }
                            else if (procList[runIdx].actList.GetActListStat() == eStat.NG_DONE)
                            {
                                if (procList[runIdx].procitem_stat != eStat.NG_DONE)
                                {
                                    procList[runIdx].procitem_stat = eStat.NG_DONE;
                                    Log.GetInstance().Out(string.Format("プロセス更新 idx[{1}] [{0}]->[NG_DONE]", procList[runIdx].proc_kind, runIdx), Log.Level.Debug);
                                }
                            }
                        }
                    }
                }

                //プロセス全てが終了状態確認 
                //過去RUNNING終了設定有のバグあり
                if (GetProcState() == eStat.OK_DONE || GetProcState() == eStat.NG_DONE)
                {
                    // Once every item's action list is OK_DONE, or the scan in GetProcState meets
                    // an NG_DONE first, FinalStat is set again on every tick.
                    DmyCount++;
                    Log.GetInstance().Out(string.Format("FinalSta[{0}]",GetProcState()), Log.Level.Debug);
                    FinalStat = GetProcState();
                }

                //実行すべきプロセスを取得
                eProcKind rdy = GetReadyProc();

                //nullが帰ったら終了
                if (rdy == eProcKind.NONE)
                {//実行すべきプロセスがなかった場合ReturnUp
                    // NONE covers both an item still RUNNING and no IDEL item left, so a new item
                    // starts only after the current one has left RUNNING.
                    return;//終了しとこ
                }

                //指定プロセスをセットラン 集中は要チェッ句
                SetRun(rdy);
            }
            catch (Exception e)
            {
                string out_str = string.Format("ProcListTimer[{0}]", e.Message);
                Log.GetInstance().Out(out_str, Log.Level.Error);
            }
        }

        /// <summary>
        /// 実行すべきプロセスを先頭から検索
        /// </summary>
        public eProcKind GetReadyProc()
        {
            if (procList == null)
            {
                return eProcKind.NONE;
            }

            // Scans in list order and stops at the first RUNNING or IDEL item: RUNNING blocks with
            // NONE, IDEL returns its kind, and finished items are passed over. For example,
            // [OK_DONE, IDEL, IDEL] returns the second item's kind.
            foreach (ProcItem item in procList)
            {
                //実行中がある場合はNoneを返却
                if (item.procitem_stat == eStat.RUNNING)
                {
                    return eProcKind.NONE;
                }

                //準備完了を見つけたら種別を返却
                if (item.procitem_stat == eStat.IDEL)
                {
                    return item.proc_kind;
                }
            }

            return eProcKind.NONE;
        }

        /// <summary>
        /// プロシージャーリスト全体の状態を返却
        /// </summary>
        public eStat GetProcState()
        {
            if (procList == null)
            {
                return eStat.IDEL;
            }

            // Judges each item by its action list, not by procitem_stat, and stops at the first
            // item that is not OK_DONE. For example, [OK, IDEL, NG] gives IDEL, because the IDEL
            // item is reached first. An empty list gives OK_DONE, which ProcListTimer avoids by
            // returning early when Count is 0.
            foreach (ProcItem item in procList)
            {
                //アクションリストが空なら待機状態扱い
                if (item.actList == null)
                {
                    return eStat.IDEL;
                }

                //NGがいたらそれを返却
                if (item.actList.GetActListStat() == eStat.NG_DONE)
                {
                    return eStat.NG_DONE;
                }

                //1件でも実行中なら実行中
                if (item.actList.GetActListStat() == eStat.RUNNING)
                {
                    return eStat.RUNNING;
                }

                //待機中
                if (item.actList.GetActListStat() == eStat.IDEL)
                {
                    return eStat.IDEL;
                }
            }

            //全て正常完了
            return eStat.OK_DONE;
        }

        /// <summary>
        /// プロシージャーの状態を実行中に
        /// </summary>
        public void SetRun(eProcKind aKind)
        {
            //全ての要素を探す
            foreach (ProcItem item in procList)
            {
                // Matches by kind, and AddBinFile adds several items of one kind (one per
                // peripheral entry), so finished ones are skipped and the first unfinished item of
                // that kind becomes RUNNING.
                if (item.proc_kind == aKind)
                {
                    //エラーと完了済みだったら変えない
                    if (item.procitem_stat == eStat.NG_DONE
                        || item.procitem_stat == eStat.OK_DONE)
                    {
                        continue;
                    }

                    item.procitem_stat = eStat.RUNNING;
                    break;
                }
            }
        }

        /// <summary>
        /// 現在実行中の種別を返す
        /// </summary>
        public eProcKind GetRunKind()
        {
            //全検索
            foreach (ProcItem item in procList)
            {
                // Kind of the first RUNNING item, or NONE when none is running.
                if (item.procitem_stat == eStat.RUNNING)
                {
                    return item.proc_kind;
                }
            }
            return eProcKind.NONE;
        }

        /// <summary>
        /// Position of the first RUNNING item, or -1; ProcListTimer uses it to choose which item to
        /// drive.
        /// </summary>
        public int GetRunIdx()
        {
            //全検索
            int idx = 0;
            foreach (ProcItem item in procList)
            {
                if (item.procitem_stat == eStat.RUNNING)
                {
                    return idx;
                }
                idx++;
            }
            return -1;//not found
        }

        public int GetRunIdxFile()
        {
            // Counts the file-transfer items that come before the first RUNNING one of them,
            // giving a zero-based position among transfers. Other kinds are not counted even when
            // running, and when no transfer is running the result equals GetFileCount. For
            // example, [ONLYCONECT, MCU_SEND done, FPGA_SEND RUNNING] gives 1.
            int ret = 0;
            //全検索
            foreach (ProcItem item in procList)
            {
                //プロセス種別見て判定
                if(item.proc_kind == eProcKind.FPGA_SEND
                    || item.proc_kind == eProcKind.SUB_SEND
                    || item.proc_kind == eProcKind.FP195_SEND
                    || item.proc_kind == eProcKind.FP495_SEND
                    || item.proc_kind == eProcKind.SLAVE_SEND
                    || item.proc_kind == eProcKind.TX_SEND 
                    || item.proc_kind == eProcKind.MCU_SEND )
                {
                    if (item.procitem_stat == eStat.RUNNING)
                    {
                        return ret;
                    }
                    else
                    {//リストに対しRunを返却
                        ret++;
                    }                    
                }
            }
            return ret;//all process done
        }

        public string GetInfoStr()
        {
            string ret = string.Empty;
            // With no transfer running, GetRunIdxFile equals GetFileCount, so the position would
            // pass the total and only the label is shown. Otherwise, with 3 transfers and the
            // second running, the text is "[2/3] " followed by the running item's label.
            if (GetRunIdxFile() + 1 > GetFileCount())
            {//SetVersionFin後の %12にならない不具合修正
                ret = string.Format("{0}", GetNowPrcStr());
            }
            else
            {
                ret = string.Format("[{0}/{1}] {2}", GetRunIdxFile()+1, GetFileCount(), GetNowPrcStr());
            }
            return ret;
        }

        public long GetProcCount()
        {
            return procList.Count;
        }
        public int GetFileCount()
        {
            // Uses the same seven transfer kinds as GetRunIdxFile, so the two give the position
            // and the total of one "n of total" pair.
            int ret = 0;
            //全検索
            foreach (ProcItem item in procList)
            {
                //プロセス種別見て判定 MCUいつの間にか消えてた
                if (item.proc_kind == eProcKind.FPGA_SEND
                    || item.proc_kind == eProcKind.SUB_SEND
                    || item.proc_kind == eProcKind.FP195_SEND
                    || item.proc_kind == eProcKind.FP495_SEND
                    || item.proc_kind == eProcKind.MCU_SEND 
                    || item.proc_kind == eProcKind.TX_SEND
                    || item.proc_kind == eProcKind.SLAVE_SEND)
                {
                    ret++;
                }
            }
            return ret;//all process done
        }

        public string GetNowPrcStr()
        {
            // Label of the first RUNNING item, or empty when none is running.
            string ret = string.Empty;

            //全検索
            foreach (ProcItem item in procList)
            {
                if (item.procitem_stat == eStat.RUNNING)
                {
                    return item.InfoStr;
                }
            }
            return ret;
        }

        /// <summary>
        /// Bytes done for the first RUNNING item, which ProcItemTimer copies from tcp during
        /// transfers.
        /// </summary>
        public long GetNowPrcBunshi()
        {
            //全検索

            int idx = 0;
            foreach (ProcItem item in procList)
            {
                if (item.procitem_stat == eStat.RUNNING)
                {
                    return item.bunnshi;
                }
                idx++;
            }
            if (GetNowBunbo() < idx)
            {
                Log.GetInstance().Out(string.Format("分母越え[{0}]", procList.Count), Log.Level.Debug);
            }
            
            return idx;
        }

        /// <summary>
        /// Byte total of the first RUNNING item: its file size, or 1 when it has no file.
        /// </summary>
        public long GetNowBunbo()
        {
            //全検索
            int idx = 0;
            foreach (ProcItem item in procList)
            {
                if(item.procitem_stat == eStat.RUNNING)
                {
                    return item.bunbo;
                }
                idx++;
            }
            return idx;
        }

        public long GetAllBunshi()
        {
            long ret = 0;
            //全検索
            foreach (ProcItem item in procList)
            {
                // Finished items (OK_DONE or NG_DONE) count their full bunbo, the running item its
                // bunnshi, and IDEL items 0. For example, bunbo 1, 1000 and 500 with states
                // OK_DONE, RUNNING at 250, and IDEL give 251 of GetAllBunbo's 1501.
                if(item.procitem_stat == eStat.RUNNING)
                {
                    ret += item.bunnshi;
                }
                else if(item.procitem_stat == eStat.IDEL)
                {
                    ret += 0;
                }
                else
                {
                    ret += item.bunbo;
                }
            }
            return ret;
        }

        public long GetAllBunbo()
        {
            long ret = 0;
            //全検索
            foreach (ProcItem item in procList)
            {
                // Items without a file each add their default bunbo of 1.
                ret += item.bunbo;
            }
            return ret;
        }

        /// <summary>
        /// ファイルパスベース化の為に変更
        /// </summary>
        /// <param name="aBinFile"></param>
        /// <param name="aSize"></param>
        /// <returns></returns>
        public bool AddBinFile(string aBinFile, long aSize)
        {
            // Works in two modes chosen by aBinFile: a non-empty name only records its path in the
            // matching mFile field, and an empty name builds the whole queue from the recorded
            // paths and starts the run.
            int cnt = 0;
            // The skip flags are sized to the peripheral list and indexed by the same position in
            // both loops below.
            bool[] mcuSkipFlag = new bool[PeripheralList.GetInstance().ruaListBeforeSorted.Count];
            bool[] fpgaSkipFlag = new bool[PeripheralList.GetInstance().ruaListBeforeSorted.Count];
            bool[] dsp1090SkipFlag = new bool[PeripheralList.GetInstance().ruaListBeforeSorted.Count];
            bool[] dsp195SkipFlag = new bool[PeripheralList.GetInstance().ruaListBeforeSorted.Count];
            //DefaultをTrueで初期化
            Gloval.GetInstance().IsNeedNvsDef = true;            

            if (string.IsNullOrEmpty(aBinFile))
            {
                //片方でも指定されていればスタートさせる
                if (Gloval.VmInstance.isATL())
                {
                    //最初に切断要求を発生させる ConnectのOKとペア
                    procList.Add(new ProcItem(eProcKind.ONLYCONECT, null, tcpControl));

                    //ログイン画面の省略　Toがstandby以外ならatdmモードに変化
                    procList.Add(new ProcItem(eProcKind.STANDBY, null, tcpControl));

                    //対象外ファイルを判定
                    int idx = 0;
                    // First pass: unless IsOverwrite is set, each entry is marked per file type
                    // where IsSamePlan reports true, so that entry's transfer item of that type is
                    // left out below.
                    foreach(var entry in PeripheralList.GetInstance().ruaListBeforeSorted)
                    {
                        //skip用フラグを初期化
                        mcuSkipFlag[idx] = false;
                        fpgaSkipFlag[idx] = false;
                        dsp1090SkipFlag[idx] = false;
                        dsp195SkipFlag[idx] = false;
                        //306連続で通った後に変になるので追加
                        if (Gloval.GetInstance().IsOverwrite == false)
                        {
                            //既に最新版ならTrue　_MおよびSは同一とみなす
                            if (PeripheralList.GetInstance().IsSamePlan(idx, "MCU"))
                            {
                                //リスト後ろからなのでforループ内でadd実行
                                Log.GetInstance().Out(string.Format("[{0}]のMCUはSKIP", entry.Topology), Log.Level.Debug);
                                mcuSkipFlag[idx] = true;
                            }
                            if (PeripheralList.GetInstance().IsSamePlan(idx, "FPGA"))
                            {
                                Log.GetInstance().Out(string.Format("[{0}]のFPGAはSKIP", entry.Topology), Log.Level.Debug);
                                fpgaSkipFlag[idx] = true;
                            }
                            if (PeripheralList.GetInstance().IsSamePlan(idx, "1090"))
                            {
                                Log.GetInstance().Out(string.Format("[{0}]の1090はSKIP", entry.Topology), Log.Level.Debug);
                                dsp1090SkipFlag[idx] = true;
                            }
                            if (PeripheralList.GetInstance().IsSamePlan(idx, "195"))
                            {
                                Log.GetInstance().Out(string.Format("[{0}]の195はSKIP", entry.Topology), Log.Level.Debug);
                                dsp195SkipFlag[idx] = true;
                            }
                        }
                        idx++;
                    }

                    //後ろからaddしていく
                    for (int cIdx = PeripheralList.GetInstance().ruaListBeforeSorted.Count - 1; 0 <= cIdx; cIdx--)
                    {
                        // Second pass runs from the last entry to the first. For each entry it
                        // queues MCU, FPGA, 1090 DSP and 195 DSP transfers, then an optional
                        // NVS_DEF, then ZIPVER and CHG_RUA. RunIndex starts at the last position,
                        // and each group's CHG_RUA lowers it by one. With 2 entries, the group for
                        // index 1 runs with RunIndex 1, its CHG_RUA sets 0, and then the group for
                        // index 0 runs.
                        var entry = PeripheralList.GetInstance().ruaListBeforeSorted[cIdx];

                        //SubMainメイン送信プリセット
                        entry.IsUpdateClear();

                        //Zipは常時書くので先に立てた
                        entry.IsUpdateZipVer = true;

                        //パスから生成する形に変更
                        if (!string.IsNullOrEmpty(mFileMcu) && !mcuSkipFlag[cIdx])
                        {
                            // cnt counts the transfers queued across all entries; any nonzero
                            // count adds FINALRESET and RECONECT after the loop.
                            procList.Add(new ProcItem(eProcKind.MCU_SEND, mFileMcu, tcpControl));
                            entry.IsUpdateMcuVer = true;
                            cnt++;//書き換えありカウンタ 最後にReset打つ
                        }

                        if (!string.IsNullOrEmpty(mFileFpga) && !fpgaSkipFlag[cIdx])
                        {
                            procList.Add(new ProcItem(eProcKind.FPGA_SEND, mFileFpga, tcpControl));
                            entry.IsUpdateFpgaVer = true;
                            cnt++;//書き換えありカウンタ 最後にReset打つ
                        }

                        if (!string.IsNullOrEmpty(mFile495Fp) && !dsp1090SkipFlag[cIdx])
                        {
                            procList.Add(new ProcItem(eProcKind.FP495_SEND, mFile495Fp, tcpControl));
                            Gloval.GetInstance().IsNeedNvsDef = true;
                            entry.IsUpdateDps1090Ver = true;
                            cnt++;//書き換えありカウンタ 最後にReset打つ
                        }

                        //外される程に変更
                        if (!string.IsNullOrEmpty(mFile195Fp) && !dsp195SkipFlag[cIdx])
                        {                            
                            procList.Add(new ProcItem(eProcKind.FP195_SEND, mFile195Fp, tcpControl));
                            Gloval.GetInstance().IsNeedNvsDef = true;
                            entry.IsUpdateDsp195_1Ver = true;
                            entry.IsUpdateDsp195_2Ver = true;
                            cnt++;//書き換えありカウンタ 最後にReset打つ
                        }

                        //NVS_DEF実行可否項目追加
                        if (Properties.Settings.Default.IsNvsDefault)
                        {
                            Log.GetInstance().Out(string.Format("NVS default は実行予定({0})", Properties.Settings.Default.IsNvsDefault), Log.Level.Info);
                            // Added for each entry whenever the IsNvsDefault setting is on,
                            // whether or not a DSP file was queued for it.
                            procList.Add(new ProcItem(eProcKind.NVS_DEF, string.Empty, tcpControl));
                        }
                        else
                        {
                            Log.GetInstance().Out(string.Format("NVS default は実行しない({0})", Properties.Settings.Default.IsNvsDefault), Log.Level.Info);
                        }

                        //ZIPバージョンは必ず送る　トポロジーがかわるなら
                        procList.Add(new ProcItem(eProcKind.ZIPVER, string.Empty, tcpControl));

                        //最後にMainに後ろから送っていったときにMainとSubを入れ替え入れ替え
                        procList.Add(new ProcItem(eProcKind.CHG_RUA, string.Empty, tcpControl));
                    }

                    //R4180書き換え発生時にはReset
                    if (0 < cnt)
                    {//いずれかの対象ファイルが範囲内に存在
                     //Rst処理機能独立の為文言変更
                        procList.Add(new ProcItem(eProcKind.FINALRESET, string.Empty, tcpControl));
                        // With every transfer skipped, the queue goes straight from the last
                        // CHG_RUA to FINALVER and ATDMRESET, with no reset or reconnect.
                        procList.Add(new ProcItem(eProcKind.RECONECT, string.Empty, tcpControl));
                    }

                    //一つRenewのタイミングでMain側のみのチェックに変更
                    procList.Add(new ProcItem(eProcKind.FINALVER, string.Empty, tcpControl));
                    procList.Add(new ProcItem(eProcKind.ATDMRESET, string.Empty, tcpControl));
                }

                //最終列のメインの添え字を適用
                PeripheralList.GetInstance().RunIndex = PeripheralList.GetInstance().ruaListBeforeSorted.Count - 1;

                //全族滅時にはFalse
                if (PeripheralList.GetInstance().RunIndex < 0)
                {
                    // RunIndex is set whether or not isATL let items be added above; an empty
                    // peripheral list gives -1, which fails the call before TrStart.
                    Log.GetInstance().Out(string.Format("ruaListBefore数NG({0})", PeripheralList.GetInstance().RunIndex), Log.Level.Error);
                    return false;
                }
                else
                {
                    PeripheralList.GetInstance().TrStart();//start
                    return true;
                }
            }
            else
            {
                Log.GetInstance().Out(string.Format("AddBinFile({0})", aBinFile),Log.Level.Debug);

                // Only names containing the model string are accepted. The part type is taken from
                // the first substring that matches, in the order MCU, 495Fp, 195Fp, FPGA, and a
                // later name of the same type replaces the earlier path.
                if(0 <= aBinFile.IndexOf("R4180"))
                {
                    if (0 <= aBinFile.IndexOf("MCU"))
                    {
                        mFileMcu = aBinFile;
                    }
                    else if (0 <= aBinFile.IndexOf("495Fp"))
                    {
                        mFile495Fp = aBinFile;
                    }
                    else if (0 <= aBinFile.IndexOf("195Fp"))
                    {
                        mFile195Fp = aBinFile;
                    }
                    else if (0 <= aBinFile.IndexOf("FPGA"))
                    {
                        mFileFpga = aBinFile;
                    }
                    else
                    {
                        // An accepted model with an unknown part type shows a modal error but
                        // still returns true; an unknown model returns false without a modal.
                        string modalMsg = string.Format("FileNameFormat NG[{0}]", aBinFile);
                        Gloval.GetInstance().MsgModalErr(modalMsg);
                    }
                }
                else
                {
                    Log.GetInstance().Out(string.Format("未対応のモデルです Err[{0}]" , aBinFile), Log.Level.Error);
                    return false;
                }

                return true;
            }
        }
    }
}
