/*
 * Holds one shared set of peripheral row lists, plus a plan list whose first row gives the target
 * versions. Rows arrive in ruaListBeforeRecv. SortBeforeList and BeforBindListRefresh derive the
 * topology-sorted list and the bound list from it, and ZipCheck sets per-row update flags from the
 * archive contents and the plan. TrStart or MakeAfter seed afterListRecv from the sorted list.
 * AddAfterVer then fills in read-back versions and rebuilds afterListSorted, which CheckListVer
 * compares with the plan row.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// Only one instance exists: the constructor is private and _Instance is created by the static
    /// initializer, so every caller of GetInstance shares the same lists and lock objects.
    /// </summary>
    class PeripheralList
    {
        #region ■フィールド
        /// <summary>
        /// Index into ruaListBeforeSorted that GetRunTopology reads; the setter does no range
        /// check.
        /// </summary>
        private int _RunIndex;
        /// <summary>
        /// These lock objects are registered with WPF in the constructor; code that changes
        /// afterListRecv or afterListSorted off the UI thread is expected to hold the matching one,
        /// as AddAfterVer does for afterListSorted.
        /// </summary>
        public Object RecvLockObject = new object();
        public Object SortLockObject = new object();
        private static PeripheralList _Instance = new PeripheralList();
        private ObservableCollection<PeripheralRow> _ruaListBeforeSorted = new ObservableCollection<PeripheralRow>();
        private ObservableCollection<PeripheralRow> _ruaListBeforeBind = new ObservableCollection<PeripheralRow>();
        #endregion

        #region ■プロパティ
        /// <summary>
        /// Only the first row is read, by IsSamePlan, CheckListVer and ZipCheck; IsSamePlan and
        /// ZipCheck check Count first, while CheckListVer relies on its catch to turn an empty plan
        /// into false.
        /// </summary>
        public ObservableCollection<PeripheralRow> planList { get; set; } = new ObservableCollection<PeripheralRow>();  // Bulkインスト項目設定値
        #endregion

        #region ■リスト
        /// <summary>
        /// 実機受信リスト(直後)
        /// </summary>
        public ObservableCollection<PeripheralRow> ruaListBeforeRecv { get; set; }
        /// <summary>
        /// 当初ソート後リスト
        /// </summary>
        public ObservableCollection<PeripheralRow> ruaListBeforeSorted
        {
            get { return _ruaListBeforeSorted; }
            set { _ruaListBeforeSorted = value; }
        }
        /// <summary>
        /// 実機受信バインド用リスト
        /// </summary>
        public ObservableCollection<PeripheralRow> ruaListBeforeBind
        {
            get { return _ruaListBeforeBind; }
            set { _ruaListBeforeBind = value; }
        }

        ObservableCollection<PeripheralRow> _afterListRecv = new ObservableCollection<PeripheralRow>();
        /// <summary>
        /// 検査出力後リスト(バージョン含む)(直後)
        /// </summary>
        public ObservableCollection<PeripheralRow> afterListRecv
        {
            get { return _afterListRecv; }
            set 
            { _afterListRecv = value; }
        }

        ObservableCollection<PeripheralRow> _afterListSorted = new ObservableCollection<PeripheralRow>();
        /// <summary>
        /// 検査出力後リスト(バージョン含む)(ソート後)
        /// </summary>
        public ObservableCollection<PeripheralRow> afterListSorted
        {
            get { return _afterListSorted; }
            set
            { _afterListSorted = value; }
        }
        #endregion
        /// <summary>
        /// 周辺リストコンストラクタ
        /// </summary>
        private PeripheralList()
        {
            ruaListBeforeRecv = new ObservableCollection<PeripheralRow>();
            ruaListBeforeSorted = new ObservableCollection<PeripheralRow>();
            ruaListBeforeBind = new ObservableCollection<PeripheralRow>();

            afterListRecv = new ObservableCollection<PeripheralRow>();
            afterListSorted = new ObservableCollection<PeripheralRow>();

            // Registration is tied to these exact collection instances; a collection later
            // assigned through the afterListRecv or afterListSorted setter is not registered.
            BindingOperations.EnableCollectionSynchronization(afterListRecv, RecvLockObject);
            BindingOperations.EnableCollectionSynchronization(afterListSorted, SortLockObject);
        }
        /// <summary>
        /// インスタンス返却
        /// </summary>
        /// <returns></returns>
        public static PeripheralList GetInstance() { return _Instance; }
        /// <summary>
        /// RunIndex取得設定
        /// </summary>
        public int RunIndex
        {
            get
            {
                return _RunIndex;
            }
            set
            {
                _RunIndex = value;
                // Every assignment is logged, even when the value does not change.
                Log.GetInstance().Out($"PeripheralList.RunIndex[{_RunIndex}]",Log.Level.Debug);
            }
        }
        /// <summary>
        /// 実機受信リストにバージョン情報を追加
        /// </summary>
        public void AddVer(string aTopology, string aZipVer,string aMcuVer, string aDps1090Ver, string aFpgaVer, string aDsp195_1Ver, string aDsp195_2Ver)
        {
            // Matching is by exact topology string: every row with that topology gets all six
            // versions, and a topology that is not in the list changes nothing.
            foreach (PeripheralRow row in ruaListBeforeRecv)
            {
                if (aTopology == row.Topology)
                {
                    row.AddVer(aZipVer, aMcuVer, aDps1090Ver, aFpgaVer, aDsp195_1Ver, aDsp195_2Ver);
                }
            }
        }
        /// <summary>
        /// 検査出力後リストにバージョン情報を追加
        /// </summary>
        public void AddAfterVer(string aTopology, string aZipVer, string aMcuVer, string aDps1090Ver, string aFpgaVer, string aDsp195_1Ver, string aDsp195_2Ver)
        {
            try
            {
                foreach (PeripheralRow row in afterListRecv)
                {
                    if (aTopology == row.Topology)
                    {
                        row.AddVer(aZipVer, aMcuVer, aDps1090Ver, aFpgaVer, aDsp195_1Ver, aDsp195_2Ver);
                    }
                }

                // afterListSorted is rebuilt from scratch on each call, so it always mirrors
                // afterListRecv in topology order; holding SortLockObject keeps a bound view from
                // reading it between Clear and the last Add.
                lock (SortLockObject)
                {
                    afterListSorted.Clear();
                    // OrderBy compares topology as text, so for example "1-10" sorts before "1-2".
                    ObservableCollection<PeripheralRow> pr = new ObservableCollection<PeripheralRow>(afterListRecv.OrderBy(n => n.Topology));
                    foreach (PeripheralRow prTmp in pr)
                    {
                        afterListSorted.Add(prTmp);
                    }
                }
            }
            catch (Exception e)
            {
                string str = $"AddAfterVer[{e.Message}]";
                Log.GetInstance().Out(str, Log.Level.Debug);
            }
        }
        public void TrStart()
        {
            try
            {
                
                // Each before row is copied into a new row with topology, MAC, ZipVer (which the
                // constructor stores as AtdmVer) and serial, so afterListRecv does not share
                // objects with ruaListBeforeSorted and its version fields stay null until
                // AddAfterVer.
                afterListRecv.Clear();
                foreach (PeripheralRow row in ruaListBeforeSorted)
                {
                    PeripheralRow pr = new PeripheralRow(row.Topology, row.MacAdd, row.ZipVer, row.SerialNo);
                    afterListRecv.Add(pr);
                }
                Log.GetInstance().Out($"TrStart:afterListRecv.Count[{afterListRecv.Count}]", Log.Level.Debug);
            }
            catch(Exception e)
            {
                string str = $"TrStart[{e.Message}]";
                Log.GetInstance().Out(str, Log.Level.Debug);
            }

        }

        /// <summary>
        /// 実機受信リストを並べ直してリストに設定(トポロジー順)
        /// </summary>
        public void SortBeforeList()
        {
            // Clear empties the old collection object before the property is pointed at a new one,
            // so anything still holding the old reference sees it empty; the new collection holds
            // the same row objects as ruaListBeforeRecv.
            ruaListBeforeSorted.Clear();
            ruaListBeforeSorted = new ObservableCollection<PeripheralRow>(ruaListBeforeRecv.OrderBy(n => n.Topology));
        }
        /// <summary>
        /// RunIndexに対応するトポロジー情報の取得
        /// </summary>
        /// <returns></returns>
        public string GetRunTopology()
        {
            // An index that is negative or not below the sorted list's count throws
            // ArgumentOutOfRangeException, which is not caught here.
            int idx = GetInstance().RunIndex;
         return  GetInstance().ruaListBeforeSorted[idx].Topology;

        }
        /// <summary>
        /// Returns true when the device row at aIndex already carries the plan version for the
        /// category named by aKind; ZipCheck uses this to skip transfers.
        /// </summary>
        public bool IsSamePlan(int aIndex,string aKind)
        {
            if (planList.Count == 0)
            { return false; }
            // The bound is checked against ruaListBeforeRecv's count, while the row is read from
            // ruaListBeforeSorted.
            if (ruaListBeforeRecv.Count <= aIndex)
            { return false; }

            if (aKind == "MCU") {
                // Spaces are removed from the device value only, so a device value of "1. 0. 2"
                // matches a plan value of "1.0.2"; a null device version throws
                // NullReferenceException to the caller.
                if (planList[0].McuVer == ruaListBeforeSorted[aIndex].McuVer.Replace(" ", ""))
                { return true; }
            }
            if (aKind == "FPGA")
            {
                if (planList[0].FpgaVer == ruaListBeforeSorted[aIndex].FpgaVer.Replace(" ", ""))
                { return true; }
            }
            if (aKind == "1090")
            {
                if (planList[0].Dps1090Ver == ruaListBeforeSorted[aIndex].Dps1090Ver.Replace(" ", ""))
                { return true; }
            }
            if (aKind == "195")
            {
                // For "195" both DSP versions must match; one matching half alone gives false.
                if (planList[0].Dsp195_1Ver == ruaListBeforeSorted[aIndex].Dsp195_1Ver.Replace(" ", "") && planList[0].Dsp195_2Ver == ruaListBeforeSorted[aIndex].Dsp195_2Ver.Replace(" ", ""))
                { return true; }
            }
            // An aKind other than the four handled strings also reaches this false.
            return false;
        }
        /// <summary>
        /// バージョン取得後のリストの整合性チェック
        /// </summary>
        /// <returns>すべての個数で整合性ＯＫ true or すべての個数で整合性ＮＧ　false</returns>
        public bool CheckListVer()
        {
            try
            {
                //個数ＮＧ
                if (ruaListBeforeBind.Count != afterListSorted.Count)
                {
                    Log.GetInstance().Out($"CheckListVer:個数エラー ruaListBeforeBind[{ruaListBeforeBind.Count}]個 ruaListBeforeSorted[{ruaListBeforeSorted.Count}]個 afterListSorted[{afterListSorted.Count}]個", Log.Level.Debug);
                    return false;
                }
                else
                {
                    //個数ＯＫ
                    PeripheralRow plan = planList[0];
                    foreach (PeripheralRow p in afterListSorted)
                    {
                        // ZipVer is always compared; the other categories can be excluded by the
                        // plan.
                        if (plan.ZipVer.Trim() != p.ZipVer.Trim())
                        {
                            Log.GetInstance().Out($"ZipVerNG [{plan.ZipVer.Trim()}][{p.ZipVer.Trim()}]", Log.Level.Error);
                            return false;
                        }
                         
                        // If the plan value contains "----", the category is not compared for any
                        // row, so a plan McuVer of "----" accepts any device MCU version.
                        if (plan.McuVer.Trim().IndexOf("----") < 0)
                        {
                            if (plan.McuVer.Trim() != p.McuVer.Trim())
                            {
                                Log.GetInstance().Out($"McuVerNG [{plan.McuVer.Trim()}][{p.McuVer.Trim()}]", Log.Level.Error);
                                return false;
                            }
                        }
                        if (plan.Dps1090Ver.Trim().IndexOf("----") < 0)
                        {
                            if (plan.Dps1090Ver.Trim() != p.Dps1090Ver.Trim())
                            {
                                Log.GetInstance().Out($"Dsp1090VerNG [{plan.Dps1090Ver.Trim()}][{p.Dps1090Ver.Trim()}]", Log.Level.Error);
                                return false;
                            }
                        }
                        if (plan.FpgaVer.Trim().IndexOf("----") < 0)
                        {
                            if (plan.FpgaVer.Trim() != p.FpgaVer.Trim())
                            {
                                Log.GetInstance().Out($"FpgaVerNG [{plan.FpgaVer.Trim()}][{p.FpgaVer.Trim()}]", Log.Level.Error);
                                return false;
                            }
                        }
                        if (plan.Dsp195_1Ver.Trim().IndexOf("----") < 0)
                        {
                            if (plan.Dsp195_1Ver.Trim() != p.Dsp195_1Ver.Trim())
                            {
                                Log.GetInstance().Out($"Dsp195_1VerNG [{plan.Dsp195_1Ver.Trim()}][{p.Dsp195_1Ver.Trim()}]", Log.Level.Error);
                                return false;
                            }
                        }
                        if (plan.Dsp195_2Ver.Trim().IndexOf("----") < 0)
                        {
                            if (plan.Dsp195_2Ver.Trim() != p.Dsp195_2Ver.Trim())
                            {
                                Log.GetInstance().Out($"Dsp195_1VerNG [{plan.Dsp195_2Ver.Trim()}][{p.Dsp195_2Ver.Trim()}]", Log.Level.Error);
                                return false;
                            }
                        }

                    }
                    // Reached only when every row passed; with both lists empty the loop does
                    // nothing and the result is true.
                    return true;
                }
            }
            catch (Exception e)
            {
                string str = $"CheckListVer[{e.Message}]";
                Log.GetInstance().Out(str, Log.Level.Debug);
                return false;
            }
        }

        /// <summary>
        /// Unlike TrStart, this adds the same row objects, so a later AddAfterVer on afterListRecv
        /// also overwrites the versions held by ruaListBeforeSorted and ruaListBeforeBind.
        /// </summary>
        public void MakeAfter()
        {
            try
            {
                int i = 0;
                afterListRecv.Clear();
                foreach (PeripheralRow p in ruaListBeforeSorted)
                {
                    afterListRecv.Add(p);
                    Log.GetInstance().Out($"afterListSorted idx[{i}] Topo[{p.Topology}] [{p.ZipVer}]", Log.Level.Debug);
                    i++;
                }
            }
            catch (Exception e)
            {
                string str = $"CheckListVer[{e.Message}]";
                Log.GetInstance().Out(str, Log.Level.Debug);
            }
        }
        public void LoggingCount()
        {
            // Logs the same three counts that CheckListVer reports on a count mismatch, for
            // tracing how the lists change between steps.
            Log.GetInstance().Out($" ruaListBeforeBind[{ruaListBeforeBind.Count}]個 ruaListBeforeSorted[{ruaListBeforeSorted.Count}]個 afterListSorted[{afterListSorted.Count}]個", Log.Level.Debug);

        }
        //ruaListBeforeSortedを整理してruaListBeforeBindに設定
        public void BeforBindListRefresh()
        {
            try
            {
                int i = 0;
                // Re-sorting first makes the bound list follow ruaListBeforeRecv;
                // ruaListBeforeBind is then cleared and refilled rather than replaced, so the
                // collection instance a view is bound to receives the change notifications.
                SortBeforeList();
                ruaListBeforeBind.Clear();
                foreach (PeripheralRow p in ruaListBeforeSorted)
                {
                    ruaListBeforeBind.Add(p);
                    Log.GetInstance().Out($"BeforList idx[{i}] Topo[{p.Topology}] [{p.ZipVer}]", Log.Level.Debug);
                    i++;
                }
            }
            catch (Exception e)
            {
                string str = $"BeforBindListRefresh[{e.Message}]";
                Log.GetInstance().Out(str, Log.Level.Debug);
            }
        }

        /// <summary>
        /// .zipを展開して転送対象ファイル名と同名のファイルの存在をチェックしbeforeListSortedの情報を更新する
        /// </summary>
        /// <param name="aZip">入力Zipファイルパス</param>
        /// <param name="isOverWrite">上書き指定フラグ(true)</param>
        public void ZipCheck(string aZip,bool isOverWrite)
        {
            // Each of these stays empty unless the archive holds an entry of that category; only
            // empty versus non-empty matters in the flag step.
            string localMcuAdd = string.Empty;
            string local195File = string.Empty;
            string local495File = string.Empty;
            string localFpgaFile = string.Empty;

            // The arrays are sized once from the sorted list, and both later loops walk that same
            // collection in the same order, so idx names the same row in each array.
            bool[] isSameMcu = new bool[GetInstance().ruaListBeforeSorted.Count];
            bool[] isSameFpga = new bool[GetInstance().ruaListBeforeSorted.Count];
            bool[] isSame1090 = new bool[GetInstance().ruaListBeforeSorted.Count];
            bool[] isSame195 = new bool[GetInstance().ruaListBeforeSorted.Count];

            // With no plan, nothing is extracted and no row flags change.
            if (planList.Count == 0)
            {
                Log.GetInstance().Out($"Plan(ZipList)未生成の為に転送対象チェック(ZipCheck)処理をSKIP", Log.Level.Info);
            }
            else
            {
                try
                {


                    Log.GetInstance().Out($"ZipCheck({aZip})", Log.Level.Info);
                    //ファイル名YYMMDD_ALLr0.0.0.0.zipから0.0.0.0部分取得
                    string zrev = CMD.Right(Path.GetFileNameWithoutExtension(aZip), 11);

                    // Every named entry is extracted flat into the temp folder under its own name,
                    // overwriting any earlier file; directory entries have an empty Name and are
                    // skipped.
                    using (var archive = ZipFile.OpenRead(aZip))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            if (string.IsNullOrEmpty(entry.Name) == false)
                            {
                                var path = Path.Combine(Path.GetTempPath(), entry.Name);

                                entry.ExtractToFile(path, overwrite: true);
                                // Categories are found by substring of the full path, tested in
                                // the order MCU, 495Fp, 195Fp, FPGA, so a name containing both
                                // "MCU" and "FPGA" counts as MCU; a later entry of the same
                                // category replaces the earlier path.
                                if (0 <= path.IndexOf("MCU"))
                                {
                                    localMcuAdd = path;
                                }
                                else if (0 <= path.IndexOf("495Fp"))
                                {
                                    local495File = path;
                                }
                                else if (0 <= path.IndexOf("195Fp"))
                                {
                                    local195File = path;
                                }
                                else if (0 <= path.IndexOf("FPGA"))
                                {
                                    localFpgaFile = path;
                                }



                                Log.GetInstance().Out($"ZipCheck[{path}] [{entry.Length}]Byte", Log.Level.Info);
                            }
                        }
                    }

                    //別Planと同じの場合、転送SKIP
                    int idx = 0;
                    foreach (PeripheralRow p in GetInstance().ruaListBeforeSorted)
                    {
                        isSameMcu[idx] = false;
                        isSameFpga[idx] = false;
                        isSame1090[idx] = false;
                        isSame195[idx] = false;

                        // A category is marked as already current only when overwriting is off and
                        // IsSamePlan finds the plan version on the device; otherwise it stays
                        // false and the category is updated if the archive supplies it.
                        if (!Gloval.GetInstance().IsOverwrite && GetInstance().IsSamePlan(idx, "MCU"))
                        { Log.GetInstance().Out($"[{p.Topology}]のMCUはSKIP", Log.Level.Debug);
                            isSameMcu[idx] = true; }

                        if (!Gloval.GetInstance().IsOverwrite && GetInstance().IsSamePlan(idx, "FPGA"))
                        {
                            Log.GetInstance().Out($"[{p.Topology}]のMCUはSKIP", Log.Level.Debug);
                            isSameFpga[idx] = true;
                        }
                        if (!Gloval.GetInstance().IsOverwrite && GetInstance().IsSamePlan(idx, "1090"))
                        {
                            Log.GetInstance().Out($"[{p.Topology}]の1090はSKIP", Log.Level.Debug);
                            isSame1090[idx] = true;
                        }
                        if (!Gloval.GetInstance().IsOverwrite && GetInstance().IsSamePlan(idx, "195"))
                        {
                            Log.GetInstance().Out($"[{p.Topology}]の195はSKIP", Log.Level.Debug);
                            isSame195[idx] = true;
                        }
                        idx++;
                    }
                    //更新カテゴリ決定
                    idx = 0;
                    foreach (PeripheralRow p in GetInstance().ruaListBeforeSorted)
                    {
                        // Flags are reset before each decision so earlier runs leave nothing
                        // behind; ZipVer is always flagged.
                        p.IsUpdateClear();
                        p.IsUpdateZipVer = true;

                        // Example: for an archive with MCU and FPGA files only, a device whose MCU
                        // version already equals the plan (overwrite off) ends with ZipVer and
                        // FPGA flagged, and MCU, 1090 and 195 not flagged.
                        if (!string.IsNullOrEmpty(localMcuAdd) && !isSameMcu[idx])
                            p.IsUpdateMcuVer = true;
                        if (!string.IsNullOrEmpty(localFpgaFile) && !isSameFpga[idx])
                            p.IsUpdateFpgaVer = true;
                        if (!string.IsNullOrEmpty(local495File) && !isSame1090[idx])
                            p.IsUpdateDps1090Ver = true;
                        if (!string.IsNullOrEmpty(local195File) && !isSame195[idx])
                        {
                            // The global flag is set when any row gets a 195 update and is not
                            // reset in this method.
                            Gloval.GetInstance().IsNeedNvsDef = true;
                            p.IsUpdateDsp195_1Ver = true;
                            p.IsUpdateDsp195_2Ver = true;
                        }


                        idx++;
                    }
                    // When the sorted list came from SortBeforeList, its rows are the same objects
                    // as in ruaListBeforeRecv, so the flags set above survive this re-sort into
                    // the bound list.
                    BeforBindListRefresh();
                }
                catch (Exception e)
                {
                    // An exception can leave some rows flagged and others not, and the bound list
                    // is then not refreshed.
                    Log.GetInstance().Out($"ZipCheck() Exception[{e.Message}]", Log.Level.Error);
                }
            }
        }
    }

}
