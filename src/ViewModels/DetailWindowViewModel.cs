/*
 * Presents one device row of the locate window and keeps it in step with its RowMember model.
 * Model property changes reach the view through a weak listener, and ResultColor and ChkNum are
 * written back to the row. Setting ChkNum makes this row the only checked one among the parent
 * window's Members. It also updates the global selection, reads how many units the device has
 * connected, and re-runs the zip file check. The Identify and version methods each open a short
 * TCP session to the row's address, send one text command and read the reply.
 */
using System;
using System.Windows.Input;
using Livet.Commands;
using Livet.EventListeners.WeakEvents;
using R4180LkUpdateWzd.Models;

namespace R4180LkUpdateWzd.ViewModels
{
    public sealed class DetailWindowViewModel : Livet.ViewModel
    {
        #region member

        /// <summary>
        /// Row model mirrored here; its address and model name are read, and ChkNum and ResultColor
        /// are written back to it.
        /// </summary>
        private RowMember m_member;

        /// <summary>
        /// Parent window view model; its Members list is walked so that only one row stays checked.
        /// </summary>
        private LocateWindowViewModel m_VMparent;

        private PropertyChangedWeakEventListener m_weak;

        /// <summary>
        /// Lazily built by RemoveCommand and reused on every later read.
        /// </summary>
        private ViewModelCommand m_removeCommand;

        private string _Name;

        private string _IpAdr;

        private int _ResultColor;

        private string _VerDtl;

        private int _ChkNum;

        private string _subnet;

        #endregion

        #region IDLE methods

        /// <summary>
        /// Logs the press of the setting button with the row's address; any exception while
        /// logging, such as from a missing model, is logged at error level instead of propagating.
        /// </summary>
        public void Initialize()
        {
            try
            {
                Log.GetInstance()
                    .Out(string.Format("User PUSH [setting] [{0}]", m_member.IpAdrRow),
                        Log.Level.Info);
            }
            catch (System.Exception ex)
            {
                Log.GetInstance()
                    .Out(ex.Message, Log.Level.Error);
            }
        }

        //==================================================================================
        /// <summary>
        ///　リストから削除する処理
        /// </summary>
        public ICommand RemoveCommand
        {
            get
            {
                if (m_removeCommand == null)
                {
                    m_removeCommand = new ViewModelCommand(() =>
                    {
                        // Removal is done by the model row, which works on the main collection
                        // itself.
                        m_member.RemoveThisFromMainCollection();
                    });
                }
                return m_removeCommand;
            }
        }
        //==========================================================================================

        #endregion

        #region 自発リクエストの設定

        public void IdetifyCommand()
        {
            // Only writes a debug log; an exception while building the message is shown to the
            // user as a modal error rather than logged.
            try
            {
                Log.GetInstance()
                    .Out(string.Format("Detail VM IdetifyCommand Start[{0}]",
                        m_member.IpAdrRow),
                        Log.Level.Debug);
            }
            catch (System.Exception e)
            {
                var str = string.Format("IdetifyCommand() Exception[{0}]", e.Message);
                Gloval.GetInstance().MsgModalErr(str);
            }
        }

        #endregion

        #region Constructor and Distructor

        /// <summary>
        /// 詳細ウィンドウのViewModel介入用のコンストラクタ
        /// </summary>
        /// <param name="member"></param>
        /// <param name="parent">親のLocationのWinのVM</param>
        public DetailWindowViewModel(RowMember member,
            LocateWindowViewModel parent)
        {
            // Both references are stored before any property is set, because the ChkNum setter
            // reached from InitializeInput reads m_VMparent and m_member.
            m_member = member;
            m_VMparent = parent;

            // The backing fields already hold 0, so the equality guards make these two assignments
            // return with no side effects.
            ChkNum = 0;
            ResultColor = 0;

            // Copies the row's values in; IpAdr must be filled here because the subnet choice
            // below reads it and would throw on null.
            InitializeInput();

            // Every property name the model raises is re-raised unchanged here, so a binding only
            // reacts if this class has a property of that name; an "IpAdr" change is raised twice.
            m_weak = new PropertyChangedWeakEventListener(member, (o, e) =>
            {
                RaisePropertyChanged(e.PropertyName);
                if (e.PropertyName == "IpAdr")
                {
                    RaisePropertyChanged("IpAdr");
                }
            });
            // Registered with CompositeDisposable so the listener is detached when this view model
            // is disposed.
            this.CompositeDisposable.Add(m_weak);

            if (0 <= IpAdr.IndexOf("169.254"))
            {
                Subnet = "255.255.0.0";
            }
            else
            {
                Subnet = "255.255.255.0";
            }

        }

        #endregion

        #region DataBind member

        #region ModelNameプロパティ

        public string ModelName
        {
            get
            {
                return _Name;
            }
            set
            {
                // No equality guard, so every assignment raises ModelName even when the value is
                // unchanged.
                _Name = value;
                RaisePropertyChanged("ModelName");
            }
        }

        #endregion


        #region DefaultChkNum

        /// <summary>
        /// ZIPファイルが指定済みでATDMのモデルなら1、それ以外は0を返す
        /// </summary>
        public int DefaultChkNum(string a_Model)
        {
            // Example: with a zip file chosen, "ATDM-1012" returns 1 and "ESW-CHG4" returns 0;
            // with no zip file every model returns 0. An empty zip path is not null and so passes
            // this test, and a_Model must not be null.
            if (Gloval.VmInstance.TargetZipFile == null)
            {
                return 0;
            }
            else if (0 <= a_Model.IndexOf("ATDM"))
            {
                return 1;
            }
            return 0;
        }

        #endregion

        #region IpAdrプロパティ

        public string IpAdr
        {
            get
            {
                return _IpAdr;
            }
            set
            {
                if (_IpAdr == value)
                    return;
                _IpAdr = value;

                RaisePropertyChanged("IpAdr");
            }
        }

        #endregion

        #region ResultColorプロパティ

        /// <summary>
        /// LEDの色の変更
        /// </summary>
        public int ResultColor
        {
            get
            {
                return _ResultColor;
            }
            set
            {
                if (_ResultColor == value)
                    return;
                _ResultColor = value;
                RaisePropertyChanged("ResultColor");
                // Written to the row after notifying, so the model holds the same LED color the
                // view shows.
                m_member.ResultColorRow = _ResultColor;
            }
        }

        #endregion

        #region VerDtlプロパティ

        public string VerDtl
        {
            get
            {
                return _VerDtl;
            }
            set
            {
                if (_VerDtl == value)
                    return;
                _VerDtl = value;
                RaisePropertyChanged("VerDtl");

            }
        }

        #endregion

        #region ChkNumプロパティ

        public int ChkNum
        {
            get
            {
                return _ChkNum;
            }
            set
            {
                // Rows already at 0 return here, which ends the chain of setter calls the loop
                // below sets off in the other rows.
                if (_ChkNum == value)
                    return;

                //チェック付けが2度されたので、一つだけに
                for (int i = 0; i < m_VMparent.Members.Count; i++)
                {
                    // Every other row is reset to 0 through its own setter, which clears the
                    // global selection, before this row's value is written; the globals therefore
                    // end up describing this row. The reset runs even when the new value is 0.
                    if (false == m_VMparent.Members[i].Equals(this))
                    {
                        m_VMparent.Members[i].ChkNum = 0;
                    }
                }
                this._ChkNum = value;
                RaisePropertyChanged("ChkNum");
                m_member.ChkNumRow = _ChkNum;
                // 0 clears the global check flag and address; any other value, 1 and 2 alike,
                // marks a device as checked and publishes this row's address.
                if (this._ChkNum == 0)
                {
                    Gloval.VmInstance.isDevChk = false;
                    Gloval.GetInstance().IpAddress = string.Empty;
                }
                else if (this._ChkNum == 2)
                {
                    Gloval.VmInstance.isDevChk = true;
                    Gloval.GetInstance().IpAddress = m_member.IpAdrRow;
                }
                else
                {
                    Gloval.VmInstance.isDevChk = true;
                    Gloval.GetInstance().IpAddress = m_member.IpAdrRow;
                }

                // The title is refreshed from the zip path only after the global selection above
                // has been written.
                Gloval.VmInstance.SetTitle(Gloval.VmInstance.TargetZipFile);

                if (0 == this._ChkNum)
                {
                    // Unchecking empties the shown version text and both peripheral lists
                    // collected for this device.
                    VerDtl = string.Empty;
                    PeripheralList.GetInstance().ruaListBeforeRecv.Clear();
                    PeripheralList.GetInstance().ruaListBeforeBind.Clear();
                }
                else
                {
                    // Passes the zip file name, without its extension, and 11 to CMD.Right, and
                    // keeps the result in ZipVerion.
                    Gloval.GetInstance().ZipVerion = CMD.Right(System.IO.Path.GetFileNameWithoutExtension(Gloval.VmInstance.TargetZipFile), 11);
                    // The count returned here decides whether the check can stand.
                    int ruaCount = Gloval.VmInstance.GetTopologyBefore(m_member.IpAdrRow);
                    // A device with no connected units is left unchecked: the row is unchecked
                    // through this setter, which also clears the global selection.
                    if (0 == ruaCount)
                    {
                        Log.GetInstance()
                            .Out(string.Format("ATDM1012[{0}]には1台もRUAが接続されていない",
                                m_member.IpAdrRow),
                                Log.Level.Info);
                        // Trace: setting 1 on a device with 0 units runs this setter again with 0.
                        // That nested call clears the globals, VerDtl and both lists and runs the
                        // zip checks. FirstRuaCount is then zeroed, and the return skips this
                        // call's own trailing checks, which the nested call already ran.
                        ChkNum = 0;
                        Gloval.VmInstance.FirstRuaCount = 0;
                        return;
                    }
                    // Kept globally; the locate window's IsOverwriteEnable setter forces the
                    // option off while this is 0.
                    Gloval.VmInstance.FirstRuaCount = ruaCount;

                    PeripheralList.GetInstance().SortBeforeList();
                }

                //ゴールドファイルの有効性受取
                //何だかわからないタイミングでも有効になってるかもしれないんでここでしてる
                Gloval.VmInstance.SetZipInVer();
                //ZIPファイルのバージョンをグローバルに保存
                PeripheralList.GetInstance().ZipCheck(Gloval.VmInstance.TargetZipFile,
                                                        Gloval.GetInstance().IsOverwrite);
                Log.GetInstance().Out(string.Format("ChkNum[{0}]", ChkNum), Log.Level.Debug);
            }
        }

        #endregion

        #region Subnetプロパティ

        public string Subnet
        {
            get
            {
                return _subnet;
            }
            set
            {
                _subnet = value;
                RaisePropertyChanged("Subnet");
            }
        }

        #endregion

        #endregion

        private void InitializeInput()
        {
            ChkNum = m_member.ChkNumRow;
            ModelName = m_member.ModelNameRow;
            IpAdr = m_member.IpAdrRow;
            ResultColor = m_member.ResultColorRow;
        }

        #region ローカルメソッド（設定通信用）

        private Livet.Commands.ListenerCommand<string> _IdentiftyCommand;

        public Livet.Commands.ListenerCommand<string> IdentiftyCommand
        {
            get
            {
                if (_IdentiftyCommand == null)
                {
                    // Built once; CanIdentifty always returns true, so the command is never
                    // disabled.
                    _IdentiftyCommand = new Livet.Commands.ListenerCommand<string>(Identifty, CanIdentifty);
                }
                return _IdentiftyCommand;
            }
        }

        public Boolean CanIdentifty()
        {
            return true;
        }

        public void Identifty(String parameter)
        {
            // Opens a TCP session to the row's address with the configured port and timeout and
            // sends one command. A failed connection, a failed send or an exception each end in a
            // modal error message rather than a thrown exception.
            Log.GetInstance().Out(string.Format("User PUSH [Identify] [{0}][{1}]", m_member.IpAdrRow, m_member.ModelNameRow), Log.Level.Info);

            try
            {
                PortModel aTcpClient = new PortModel();
                //接続
                bool aRet = aTcpClient.Open(m_member.IpAdrRow, Properties.Settings.Default.Port,
                                                Properties.Settings.Default.SockTimeOut);
                if (true == aRet)
                {
                    //送信
                    string aCmd = "rdflp S 0000 C1 NC ,1 \r";
                    // Models whose name contains "ATDM-" get the identify command; any other model
                    // gets the rdflp command.
                    if (0 <= m_member.ModelNameRow.IndexOf("ATDM-"))
                    {
                        aCmd = "identify S 0000 00 NC \r";
                    }

                    if (false == aTcpClient.SyncSend(aCmd))
                    {
                        // On a failed send, the text received from the device is shown as the
                        // error message.
                        var tMsg = string.Format("{0}", aTcpClient.RecvStr);
                        Gloval.GetInstance().MsgModalErr(tMsg);
                    }

                    aTcpClient.Close();
                }
                else
                {
                    var ss = string.Format("ConnectError[{0}]", m_member.IpAdrRow);
                    Gloval.GetInstance().MsgModalErr(ss);
                }
            }
            catch (Exception ex)
            {
                var tMsg = string.Format("[{0}]", ex.Message);
                Gloval.GetInstance().MsgModalErr(tMsg);
            }
        }

        /// <summary>
        /// Geveri gverc各トポロジーでのファイルバージョンを取得
        /// </summary>
        /// <param name="chkidx"></param>
        /// <param name="isChg">PreProg or Prog</param>
        /// <param name="aTopology">RUAの数 Geveriの場合はゴールドファイルの数ASAPはASAPの値</param>
        /// <returns></returns>
        public string GetVer(int chkidx, bool isChg, string aTopology)
        {
            // Stays empty if an exception is thrown before the default below is applied, so the
            // caller gets an empty string in that case.
            string tVer = string.Empty;
            Log.GetInstance().Out(string.Format("GetVer [{0}][{1}]", m_member.IpAdrRow, m_member.ModelNameRow),
                Log.Level.Info);

            try
            {
                // The version queries add 5000 to the configured socket timeout.
                PortModel aTcpClient = new PortModel();
                //接続
                bool aRet = aTcpClient.Open(m_member.IpAdrRow, Properties.Settings.Default.Port,
                    Properties.Settings.Default.SockTimeOut + 5000); //バージョン取得だけタイムアウトでかめに設定

                if (true == aRet)
                {
                    //送信
                    string aCmd = string.Format("gveri O {0} C1 NC \r", aTopology);
                    // isChg selects the gverc query instead of gveri; both carry aTopology in the
                    // same position.
                    if (true == isChg)
                    {
                        aCmd = string.Format("gverc O {0} C1 NC \r", aTopology);
                    }

                    if (false == aTcpClient.SyncSend(aCmd))
                    {
                        var tMsg = string.Format("{0}", aTcpClient.RecvStr);
                        Gloval.GetInstance().MsgModalErr(tMsg);
                    }
                    else
                    {
                        // Splitting on double quotes puts the quoted fields at odd indices. A
                        // reply like a "x" b "y" splits into a, x, b, y and an empty tail, so
                        // index 3 is the second quoted field and index 9 the fifth. chkidx 2 takes
                        // the fifth, any other value the second, and a shorter reply throws into
                        // the catch.
                        string[] tRreg = aTcpClient.RecvStr.Split('"');
                        if (2 == chkidx)
                        {
                            tVer = tRreg[9];
                        }
                        else
                        {
                            tVer = tRreg[3];
                        }
                    }
                    // The raw reply is shown in VerDtl whether or not the send succeeded.
                    VerDtl = aTcpClient.RecvStr;

                    aTcpClient.Close();
                }

                // A failed connection, a failed send or an empty quoted field all yield
                // 000.000.000 here.
                if (string.IsNullOrWhiteSpace(tVer))
                {
                    tVer = "000.000.000";
                }
            }
            catch (Exception ex)
            {
                var tMsg = string.Format("[{0}]", ex.Message);
                Gloval.GetInstance().MsgModalErr(tMsg);
            }

            return tVer;
        }

        /// <summary>
        /// バージョン取得各RUA
        /// </summary>
        /// <param name="aTopology">トポロジー値</param>
        /// <returns> full:IPaddress,topology,fullversion</returns>
        /// <remarks>こっちはRUAバージョン全部1000.0000.000とか返す</remarks>
        public string[] GetRuVer(string aTopology)
        {
            // Returned unchanged when the connection or send fails or an exception is thrown. On
            // success the whole split reply replaces it, with quoted fields at odd indices.
            string[] tVer = { "000.0000.000" };
            Log.GetInstance().Out(string.Format("GetRuVer[{0}]", aTopology), Log.Level.Info);

            try
            {
                PortModel aTcpClient = new PortModel();
                //接続
                bool aRet = aTcpClient.Open(m_member.IpAdrRow, Properties.Settings.Default.Port,
                    Properties.Settings.Default.SockTimeOut + 5000); //バージョン取得だけタイムアウトでかめに設定

                if (true == aRet)
                {
                    //送信
                    string aCmd = string.Format("gveri O {0} C1 NC \r", aTopology);
                    if (false == aTcpClient.SyncSend(aCmd))
                    {
                        var tMsg = string.Format("{0}", aTcpClient.RecvStr);
                        Gloval.GetInstance().MsgModalErr(tMsg);
                    }
                    else
                    {
                        // No field is picked here; the caller indexes the pieces itself.
                        tVer = aTcpClient.RecvStr.Split('"');
                    }
                    VerDtl = aTcpClient.RecvStr;

                    aTcpClient.Close();
                }
            }
            catch (Exception ex)
            {
                var tMsg = string.Format("[{0}]", ex.Message);
                Gloval.GetInstance().MsgModalErr(tMsg);
            }

            return tVer;
        }

        #endregion


    }
}
