/*
 * Drives the device list window. A one-second dispatcher timer checks whether the background
 * search has produced a newer device list and, if so, merges it into ModelList under the global
 * data lock. Members wraps each row of ModelList's collection in a DetailWindowViewModel on the UI
 * dispatcher, with this object as parent. The first merge turns IsRing off, which runs
 * InitialLocate to check the single device matching the chosen zip file and to enable or disable
 * the overwrite option.
 */
using System;
using System.Net.NetworkInformation;
using Livet;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd.ViewModels
{
    public sealed class LocateWindowViewModel : Livet.ViewModel
    {
        #region DataBind

        /// <summary>
        /// リスト自動更新用のタイマー
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dispatcherTimer;

        #region IsRingプロパティ

        private Boolean _IsRing;

        /// <summary>
        /// True while the device list is still being gathered. The constructor sets it true, and
        /// its first change back to false runs InitialLocate. Later false assignments return at the
        /// guard unless it has been set true again.
        /// </summary>
        public Boolean IsRing
        {
            get
            {
                return _IsRing;
            }
            set
            {
                if (_IsRing == value)
                    return;

                _IsRing = value;
                RaisePropertyChanged("IsRing");

                if (_IsRing == false)  //デバイス一覧取りきれた?
                {
                    Log.GetInstance().Out("デバイス一覧がとりきれたのでデフォルトチェック実行", Log.Level.Debug);
                    InitialLocate();
                }
            }
        }

        #endregion

        #region ChkboxOverwriteプロパティ

        private Boolean _IsOverwrite;

        public Boolean IsOverwrite
        {
            get
            {
                return _IsOverwrite;
            }
            set
            {
                if (_IsOverwrite == value)
                    return;
                _IsOverwrite = value;
                Gloval gGlo = Gloval.GetInstance();
                // The global flag is written before ZipCheck runs, and the view is notified last.
                gGlo.IsOverwrite = _IsOverwrite;
                PeripheralList.GetInstance().ZipCheck(Gloval.VmInstance.TargetZipFile, _IsOverwrite);
                RaisePropertyChanged("IsOverwrite");
            }
        }

        #endregion

        #region 上書きイネーブルプロパティ

        private Boolean _IsOverwriteEnable;

        public Boolean IsOverwriteEnable
        {
            get
            {
                return _IsOverwriteEnable;
            }
            set
            {
                if (_IsOverwriteEnable == value)
                    return;
                // While the first checked device has 0 units, the option is forced off whatever
                // value is assigned. For example, assigning true with FirstRuaCount 0 leaves it
                // false but still raises the notification.
                if (0 == Gloval.VmInstance.FirstRuaCount)
                {
                    _IsOverwriteEnable = false;
                }
                else
                {
                    _IsOverwriteEnable = value;
                }
                RaisePropertyChanged("IsOverwriteEnable");
            }
        }

        #endregion

        #endregion

        #region member

        // UPnPデバイス検索
        private UPNPLib.UPnPDeviceFinder mUpnpDeviceFinder = new UPNPLib.UPnPDeviceFinder();

        /// <summary>
        /// デバイスリスト
        /// </summary>
        private ListMain m_modellist;

        /// <summary>
        /// DetailWiewersに入れられる
        /// </summary>
        private ReadOnlyDispatcherCollection<DetailWindowViewModel> m_members;



        #endregion

        #region Constructor and Destructor

        public LocateWindowViewModel()
        {
            try
            {
                Log.GetInstance().Out("LocateWindowViewModel Construction", Log.Level.Debug);
                // タイマの生成
                dispatcherTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
                // Normal priority, one-second interval; the timer ticks on the dispatcher of the
                // thread that creates this view model.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                // イベントハンドラの生成
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                dispatcherTimer.Start(); // タイマー開始

                // Changing from the default false to true raises the notification but does not run
                // InitialLocate.
                IsRing = true;
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(ex.Message, Log.Level.Error);
            }
        }

        #endregion

        #region ローカルメソッド (デフォルトチェック付けローカル)

        /// <summary>
        /// ※オーバーライトON
        /// 固定IPモードだった場合
        /// 各ZIPファイルに該当するデバイスを探す
        /// </summary>
        public void InitialLocate()
        {
            // Becomes true only when a row is given a check value below, and is then passed to
            // IsOverwriteEnable.
            Boolean result = false;
            try
            {
                Log.GetInstance().Out("InitialLocate()", Log.Level.Debug);
                //ヒートランモードだったら上書きにチェックを付ける
                if (true == Gloval.GetInstance().IsHeatRun())
                {
                    Log.GetInstance().Out("ヒートランモードなので上書きオプションを有効にする", Log.Level.Debug);
                    IsOverwrite = true;
                }
                if (true == Gloval.GetInstance().IsFixIP())
                {
                    Log.GetInstance().Out("固定IPモードなので上書きオプションを有効にする", Log.Level.Debug);
                    IsOverwrite = true;
                }

                if (true == _IsRing)
                {
                    Log.GetInstance().Out("デバイス一覧を取りきれていなので画面OPEN時デフォルトチェックBOXしない",
                        Log.Level.Debug);
                    return;
                }

                //ZipFileを指定されたかどうか
                if (string.IsNullOrEmpty(Gloval.VmInstance.TargetZipFile))
                {
                    Log.GetInstance().Out("ZIPファイルが未決定で InitialLocate()",
                        Log.Level.Debug);
                    return;
                }

                // 対象の台数
                int countAccord = 0;

                // Counts the rows matching the zip name. The tests run in order, so a zip name
                // containing T4101 is matched only against ESW-CHG4 models even if it also
                // contains another key. For example, a zip name with ESW-R4180 and rows ATDM-1012
                // and ESW-CHG4 give a count of 1.
                foreach (DetailWindowViewModel item in this.Members)
                {
                    if (0 <= Gloval.VmInstance.TargetZipFile.IndexOf("T4101"))
                    {
                        if (0 <= item.ModelName.IndexOf("ESW-CHG4"))
                        {

                            countAccord++;
                        }
                    }
                    else if (0 <= Gloval.VmInstance.TargetZipFile.IndexOf("ESW-R4180"))
                    {
                        if (0 <= item.ModelName.IndexOf("ATDM-"))
                        {
                            countAccord++;
                        }
                    }
                    else if (0 <= Gloval.VmInstance.TargetZipFile.IndexOf("CHG4"))
                    {
                        if (0 <= item.ModelName.IndexOf("ESW-CHG4"))
                        {
                            countAccord++;
                        }
                    }
                }


                //ZIPが対象指定されていてデバイスが一つしかなかったら
                if (countAccord == 1)
                {
                    foreach (DetailWindowViewModel item in this.Members)
                    {
                        // Each checked row is first reset through its setter, which also clears
                        // the global selection and the other rows.
                        if (0 != item.ChkNum)
                        {
                            item.ChkNum = 0;
                        }

                        // In this pass, only zip names containing T4101 or ESW-R4180 select a row.
                        // For ESW-R4180 the model test is "ATDM" rather than "ATDM-".
                        if (0 <= Gloval.VmInstance.TargetZipFile.IndexOf("T4101"))
                        {
                            if (0 <= item.ModelName.IndexOf("ESW-CHG4"))
                            {
                                // DefaultChkNum gives 0 for an ESW-CHG4 model, so this row stays
                                // unchecked even though result is set true.
                                item.ChkNum = item.DefaultChkNum(item.ModelName);
                                result = true;
                            }
                        }
                        else if (0 <= Gloval.VmInstance.TargetZipFile.IndexOf("ESW-R4180"))
                        {
                            if (0 <= item.ModelName.IndexOf("ATDM"))
                            {
                                // Gives 1 for an ATDM model while a zip is chosen; the ChkNum
                                // setter then reads the unit count and may reset the row to 0 with
                                // FirstRuaCount 0.
                                item.ChkNum = item.DefaultChkNum(item.ModelName);
                                result = true;
                            }
                        }
                    }
                }

                // With FirstRuaCount 0, the setter keeps the option off even when result is true.
                IsOverwriteEnable = result;
                // Re-runs the zip check with the current global overwrite flag once the selection
                // has settled.
                PeripheralList.GetInstance().ZipCheck(Gloval.VmInstance.TargetZipFile, Gloval.GetInstance().IsOverwrite);
            }
            catch (Exception ex)
            {
                var tMsg = string.Format("InitialLocate():Err[{0}]", ex.Message);
                Log.GetInstance().Out(tMsg, Log.Level.Error);
            }
        }

        #region ModelListプロパティ

        public ListMain ModelList
        {
            get
            {
                // Created on first read; Members and the merge both reach the list through this
                // getter.
                if (m_modellist == null)
                {
                    m_modellist = new ListMain();
                }

                return m_modellist;
            }
        }

        #endregion
        #region DetailWindowsプロパティ

        public ReadOnlyDispatcherCollection<DetailWindowViewModel> Members
        {
            get
            {
                if (m_members == null)
                {
                    //Vm:ViewModelの対義語(obserCollection) → (DetailWiewer) ← Member:Modelのobserのリスト(NWListMember) ← observの_list
                    //observのchangeイベントがDetailウィンドウに飛ぶ
                    m_members =
                        ViewModelHelper.CreateReadOnlyDispatcherCollection(ModelList.ObserCollectList,
                            (m) => new DetailWindowViewModel(m, this), DispatcherHelper.UIDispatcher);
                    // Disposed together with this view model.
                    this.CompositeDisposable.Add(m_members);
                }
                return m_members;
            }
        }

        #endregion
        #endregion

        #region ローカルメソッド（リスト自動更新）

        /// <summary>
        /// リスト自動更新用のタイマープロシージャ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Exceptions from the update are logged at debug level, so the timer keeps
                // ticking.
                AutoListUpdate();
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("dispatcherTimer_Tick Exception[{0}]", ex.Message),
                    Log.Level.Debug);
            }
        }

        /// <summary>
        /// リストを自動更新する
        /// 毎秒呼ばれているのはTimerイベント
        /// </summary>
        public void AutoListUpdate()
        {
            try
            {
                //バッググラウンドマージ時間Nullじゃないか判定
                DateTime tIni = new DateTime(2018, 1, 1, 1, 0, 0);
                // A make time earlier than this fixed threshold is taken to mean no background
                // list exists yet, so nothing is merged.
                if (BackGroundThread.LastBackThreadMakeTime < tIni)
                {
                    return;
                }

                // Merges only when the background list differs from the one last merged. Copying
                // its time afterwards keeps the same list from being merged again on the next
                // tick.
                if (BackGroundThread.LastMergeTime !=
                    BackGroundThread.LastBackThreadMakeTime)
                {
                    Log.GetInstance().Out(
                        string.Format("Maerge Run: Main list time[{0}] Back ground list make time[{1}]",
                            BackGroundThread.LastMergeTime,
                            BackGroundThread.LastBackThreadMakeTime),
                        Log.Level.Debug);
                    //機器数変化時のData処理
                    MergeBackGround();
                    BackGroundThread.LastMergeTime = BackGroundThread.LastBackThreadMakeTime;
                }

            }
            catch (Exception e)
            {
                Log.GetInstance().Out(string.Format("AutoListUpdate Exception[{0}]", e.Message),
                    Log.Level.Error);
            }
        }

        /// <summary>
        /// バッググラウンド処理結果の分析を行う
        /// </summary>
        /// <remarks>16/11/09 本明細書で作った通信機器リストの新2つを比較してリストをマージして
        /// ObsevCollectionの増減の処理を行う。でないとRUAが状態が変わると消えてしまうので
        /// 使ってる
        /// </remarks>
        public void MergeBackGround()
        {
            //分析開始
            try
            {
                if (null == ModelList)
                {
                    Log.GetInstance().Out(string.Format("MergeBackGround Exception[{0}]", ModelList),
                        Log.Level.Error);
                    return;
                }

                // From page index 3 on, the list is left as it is and IsRing is not changed.
                if (3 <= Gloval.VmInstance.PageIndex)
                {
                    return;
                }

                // The global dataLock is held across the whole start, compare and end sequence, so
                // other code locking it never sees a half-merged list.
                lock (Gloval.GetInstance().dataLock)
                {
                    ModelList.DellMarkStart();
                    //新しい接続先が見つからないものは削除処理のマーキング
                    foreach (RowMember mem in BackGroundThread.mBackGroundList)
                    {
                        // Each background row is passed by model name, address and band code, with
                        // 0 in the third position.
                        ModelList.ChgList(mem.ModelNameRow, mem.IpAdrRow, 0, mem.BandCodeRow);
                    }
                    ModelList.DellMarkEnd();
                }
            }
            catch (Exception e)
            {
                Log.GetInstance().Out(string.Format("MergeBackGround Exception[{0}]", e.Message), Log.Level.Error);
            }
            // Reached after a merge or an exception, but not after the early returns above; the
            // first time it turns IsRing off, InitialLocate runs.
            IsRing = false;
        }

        public void ClearDeviceList()
        {
            try
            {
                // Removes the row whose address is the global selection set by the ChkNum setter;
                // when nothing is checked, that address is empty.
                ModelList.DelDevice(Gloval.GetInstance().IpAddress);
            }
            catch (Exception e)
            {
                // Failures are only logged at debug level; the list is left as it was.
                Log.GetInstance().Out(string.Format("ClearDeviceList Exception[{0}]", e.Message),
                    Log.Level.Debug);
            }
        }

        #endregion

    }
}
