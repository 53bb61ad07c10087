/*
 * Holds process-wide state and helpers shared by the views and the background thread, reached
 * through one instance created eagerly by a static field. That instance carries the target IP
 * address, model name, mode flags, Zip version and error text. The mode checks read TechOption
 * substrings and IsRescueFlg, and the message helpers skip their dialogs while IsHeatRun is true.
 * PingCheck writes IsConSelectIP, which BackGroundThread copies every second. Dispose releases the
 * two owned view models and deletes the files queued in DelFileList.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Net.NetworkInformation;

namespace R4180LkUpdateWzd.Models
{
    public class Gloval : IDisposable
    {
        public Window MainWindowInstance;
        /// <summary>
        /// Static, unlike the other members, so it can be reached without GetInstance;
        /// BackGroundThread reads its PageIndex.
        /// </summary>
        public static ViewModels.MainWindowViewModel VmInstance = null;
        public List<string> DelFileList = new List<string>();

        public object dataLock = new object();//マルチスレッド用IpAddrの参照、変更ようのロックオブジェクト

        /// <summary>
        /// Created on first use of the class. Because the constructor is private, every GetInstance
        /// call returns this same object.
        /// </summary>
        private static Gloval _Instance = new Gloval();

        public static Gloval GetInstance()
        {
            return _Instance;
        }

        // LocateWindowのインスタンス
        public ViewModels.LocateWindowViewModel LocateWindowViewModel = new ViewModels.LocateWindowViewModel();

        // Zipの作成
        public ViewModels.ZipMakeViewModel ZipMakeViewModel = new ViewModels.ZipMakeViewModel();

        /// <summary>
        /// 通信先IPアドレス
        /// </summary>
        private string _IpAddress;
        public string IpAddress
        {
            get { return _IpAddress; }
            set
            {
                // Setters in this class return early on an equal value; for ModelName this keeps
                // the debug log to real changes.
                if (_IpAddress == value)
                    return;
                _IpAddress = value;
            }
        }

        /// <summary>
        /// 内部で保持する接続先の有無
        /// </summary>
        private bool _IsConSelectIP;
        public bool IsConSelectIP
        {
            get { return _IsConSelectIP; }
            set
            {
                if (_IsConSelectIP == value)
                    return;
                _IsConSelectIP = value;
            }
        }
        /// <summary>
        /// Model名
        /// </summary>
        private string _ModelName;
        public string ModelName
        {
            get { return _ModelName; }
            set
            {
                if (_ModelName == value)
                    return;
                _ModelName = value;
                //Model名情報で複数台構成等を切り替えているのでデバグログで追加
                Log.GetInstance().Out(string.Format("ModelName[{0}]", _ModelName), Log.Level.Debug);
            }
        }
        /// <summary>
        /// Globalが保持しているZipバージョン
        /// </summary>
        private string _ZipVerion;
        public string ZipVerion
        {
            get { return _ZipVerion; }
            set
            {
                if (_ZipVerion == value)
                    return;
                _ZipVerion = value;
            }
        }
        /// <summary>
        /// ZIPの書戻しファイル有無
        /// </summary>
        private bool _IsOverwrite;
        public bool IsOverwrite
        {
            get { return _IsOverwrite; }
            set { _IsOverwrite = value; }
        }
        private bool _IsExistArgZip;
        public bool IsExistArgZip
        {
            get { return _IsExistArgZip; }
            set
            {
                _IsExistArgZip = value;
            }
        }
        /// <summary>
        /// Read by IsFixIP and IsCoolRun: when true it forces fixed-IP mode but turns the cooling
        /// mode off.
        /// </summary>
        private bool _IsRescueFlg;
        public bool IsRescueFlg
        {
            get { return _IsRescueFlg; }
            set { _IsRescueFlg = value; }
        }

        public bool IsSendOKBand;

        /// <summary>
        /// NVS_DEFのクリア実行の有無のフラグ
        /// 2Tでは、フォームウエア送達が成功したらNVS_DEFのクリア指示を送ります、Zipに含まれているファイルで判定
        /// 通常のUPのシーケンスでは、含まれていないのでNVS_DEFで機器状態を初期化しません。
        /// </summary>
        public bool IsNeedNvsDef;

        public bool IsMacMaxOver;

        /// <summary>
        /// 送信レスポンス待ちカウンタ
        /// </summary>
        private int _PpCount;
        public int PpCount
        {
            get { return _PpCount; }
            set { _PpCount = value; }
        }

        /// <summary>
        /// エラーの要因を示す
        /// </summary>
        private string _ErrReasonMsg;
        public string ErrReasonMsg
        {
            get { return _ErrReasonMsg; }
            set
            {
                if (_ErrReasonMsg == value)
                    return;
                _ErrReasonMsg = value;
            }
        }

        private Gloval()
        {
            DelFileList.Clear();
        }

        // IDisposeを継承しているため
        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path releases anything. Each path listed in DelFileList is
            // deleted if it still exists, and a missing one is skipped.
            if (disposing)
            {
                LocateWindowViewModel.Dispose();
                ZipMakeViewModel.Dispose();
                
                // 不要なファイルを削除する
                foreach ( string cFilePath in DelFileList )
                {
                    if (System.IO.File.Exists(cFilePath))
                    {
                        // An exception from File.Delete is not caught here, so it ends the loop
                        // and leaves the later files in place.
                        System.IO.File.Delete(cFilePath);
                    }
                }
            }
        }

        // IDisposeを継承しているため
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 引数のローカルPCパスのファイルをチェックし、問題なければtrue
        /// NULL許容、存在チェックの有無を、引数で調整できる
        /// </summary>
        public bool FileNameCheck(string aPath, bool IsNullOK = false, bool chkExist = true)
        {
            // A null or empty path fails unless IsNullOK is set. In that case it passes at once,
            // without the existence, extension or version checks.
            if (string.IsNullOrEmpty(aPath))
            {
                if (IsNullOK == false)
                {
                    Log.GetInstance().Out(string.Format("FileNameCheck [{0}]はNULL", aPath), Log.Level.Debug);
                    return false;
                }
                else
                return true;
            }
            if (chkExist == true)
            {
                if (System.IO.File.Exists(aPath) == false)
                {
                    Log.GetInstance().Out(string.Format("FileNameCheck：not exist error [{0}]", aPath), Log.Level.Debug);
                    return false;
                }
            }

            // The extension is compared upper-cased, so ".bin" and ".BIN" both pass. A name
            // without an extension gives an empty string and fails.
            string strExt = System.IO.Path.GetExtension(aPath);
                if (strExt.ToUpper() != ".BIN" && strExt.ToUpper() != ".MOT" && strExt.ToUpper() != ".SPIHEX" && strExt.ToUpper() != ".FBIN"  && strExt.ToUpper() != ".AIS" && strExt.ToUpper() != ".BIT" && strExt.ToUpper() != ".HEX")
                {
                    Log.GetInstance().Out(string.Format("FileNameCheck：extension error [{0}]", strExt), Log.Level.Debug);
                    return false;
                }

            //末尾11バイトのBXXXXXX.XXXXを取得
            string verstr = CMD.Right(System.IO.Path.GetFileNameWithoutExtension(aPath), 11);

            //三桁目はドット
            if (verstr.Length < 8 || verstr[3] != '.')
            {
                Log.GetInstance().Out(string.Format("FileNameCheck [{0}]verに「.」なし", aPath), Log.Level.Debug);
                return false;
            }

            //七桁目もドット
            if (verstr[7] != '.')
            {
                Log.GetInstance().Out(string.Format("FileNameCheck [{0}]verに「.」なし", aPath), Log.Level.Debug);
                return false;
            }
            // A tail of "100.200.300" passes both dot tests at index 3 and index 7, then becomes
            // "100200300" and parses. Requiring a length of at least 8 is what makes index 7 safe
            // to read.
            string verstr2 = verstr.Replace(".", "");//ドット2つ消去し数値にする
            int verInt;
            if (Int32.TryParse(verstr2,out verInt) ==false)
            {
                Log.GetInstance().Out(string.Format("FileNameCheck [{0}]verが数字に変換できない", aPath), Log.Level.Debug);
                return false;
            }

            // The full file name, extension included, must split into exactly three parts on '_'.
            // "ab_cd_100.200.300.bin" passes, while "ab_100.200.300.bin" fails.
            string[] words = System.IO.Path.GetFileName(aPath).Split('_');//アンダーバーで文字列を分割
            if (words.Length != 3)
            {
                Log.GetInstance().Out(string.Format("FileNameCheck：デリミタが３以外 [{0}]", aPath), Log.Level.Debug);
                return false;
            }

            return true;
        }

        /// <summary>
        ///  ファイル名から対象となる2文字を返却する
        /// </summary>
        public string GetTwoWord(string aFileName) 
        {
            string FileNameWoEx = System.IO.Path.GetFileNameWithoutExtension(aFileName);

            string twoWord = string.Empty;
            // The tests run in this order and the first match wins, so "FPGA_495" gives "fp" and
            // "SUB_195" gives "19". Matching is case-sensitive, so "fpga" falls through to "mc".
            if (0<=FileNameWoEx.IndexOf("FPGA"))//FPGAが入っている場合は次パターン以外は全てFPGA
            {
                twoWord = "fp";
            }
            else if (0 <= FileNameWoEx.IndexOf("495"))//495が入っている場合
            {
                twoWord = "49";
            }
            else if (0 <= FileNameWoEx.IndexOf("195"))//195が入っている場合
            {
                twoWord = "19";
            }
            else if (0 <= FileNameWoEx.IndexOf("SUB"))//SUBが入っている場合
            {
                twoWord = "sb";
            }
            else //それ以外
            {
                twoWord = "mc";
            }
            Log.GetInstance().Out(string.Format("GetTwoWord([{0}]) ret[{1}]", FileNameWoEx, twoWord), Log.Level.Debug);
            return twoWord;
        }

        /// <summary>
        /// バージョン表記からドットあり文字列を受け取り、ドットなし数値を返却する。
        /// </summary>
        public uint GetVerInt(string aVer)
        {
            uint ret = 0;
            // Dots are removed before "MCU", and the result is trimmed: "MCU 1.02.03" becomes "MCU
            // 10203", then " 10203", then 10203. Anything still non-numeric, such as an inner
            // space, makes TryParse fail, and the method returns 0.
            string strtmp = aVer.Replace(".", "");
            strtmp = strtmp.Replace("MCU", "");
            strtmp = strtmp.Trim();//スペースを2つ入れていた場合考慮

            UInt32.TryParse(strtmp, out ret);
            Log.GetInstance().Out(string.Format("GetVerInt[{0}]→[{1}]", aVer, ret), Log.Level.Debug);
            return ret;
        }

        /// <summary>
        /// FixIPオプションがあればTrue、接続対象固定モード進行中でTrue
        /// Recuseフラグ立っていてもFixモード
        /// </summary>
        /// <returns></returns>
        public bool IsFixIP()
        {
            // Rescue mode counts as fixed-IP even without the option. Otherwise "FixIP" anywhere
            // in TechOption, as a substring, turns it on.
            if (IsRescueFlg == true)
            {
                return true;
            }

            if (0 <= Properties.Settings.Default.TechOption.IndexOf("FixIP"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 検索結果に対して、ダブルクリックし次画面へ進まない/暖房稼働モードならTrue
        /// FixIPでも暖房稼働モードならATDMをクリックする、切断はそのままシーケンスへ
        /// </summary>
        /// <returns></returns>
        public bool IsHeatRun()
        {
            // Looks only at TechOption, not IsRescueFlg. Without "FixIP" the result is false; with
            // it, either "CoolRun" or "HeatRun" makes it true. So whenever IsCoolRun is true, this
            // is true as well.
            if (0 > Properties.Settings.Default.TechOption.IndexOf("FixIP"))
            {
                return false;
            }

            if (0 <= Properties.Settings.Default.TechOption.IndexOf("CoolRun")) return true;
            if (0 <= Properties.Settings.Default.TechOption.IndexOf("HeatRun")) return true;
            return false;
        }

        /// <summary>
        /// 検索結果に対して、ダブルクリックし次画面へ進まない/正常稼働モードならTrue
        /// FixIPかつ正常稼働中ならTrue
        /// Recuseフラグが立っていたらFixモードでもFalse
        /// </summary>
        /// <returns></returns>
        public bool IsCoolRun()
        {
            // Rescue mode turns this off even when TechOption holds both "FixIP" and "CoolRun".
            if (IsRescueFlg == true)
            {
                return false;
            }

            if (0 > Properties.Settings.Default.TechOption.IndexOf("FixIP"))
            {
                return false;
            }

            if (0 <= Properties.Settings.Default.TechOption.IndexOf("CoolRun"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 情報モーダルを共通化
        /// </summary>
        public void MsgModalInfo(string a_str)
        {
            // BeginInvoke queues the box on the UI thread and returns at once, so callers on other
            // threads neither block nor wait for the user. While IsHeatRun is true nothing is
            // shown, and unlike the error and warning helpers, nothing is logged.
            if (GetInstance().IsHeatRun() == false)//暖房動作モードは情報では止めない
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show
                    (
                        MainWindowInstance,
                        a_str,
                        "R4180LK Update Wizard",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk
                    );
                }));
            }
        }

        /// <summary>
        /// 質問モーダルを共通化
        /// </summary>
        public void MsgModalQ(string a_str)
        {
            if (GetInstance().IsHeatRun() == false)//暖房動作モードは情報では止めない
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show
                    (
                        MainWindowInstance,
                        a_str,
                        "R4180LK Update Wizard",
                        MessageBoxButton.OK, MessageBoxImage.Question
                    );
                }));
            }
        }
        /// <summary>
        /// エラーモーダルを共通化
        /// </summary>
        public void MsgModalErr(string a_str)
        {
            // Logged before the heat-run test, so the message is recorded even when the dialog is
            // suppressed.
            Log.GetInstance().Out("ErrDlg:"+a_str, Log.Level.Error);
            if (GetInstance().IsHeatRun() == false)//暖房動作モードの警告は止めない
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show
                    (
                        MainWindowInstance,
                        a_str,
                        "Error",
                        MessageBoxButton.OK, MessageBoxImage.Hand
                    );
                }));
            }
        }
        /// <summary>
        /// 警告モーダルを共通化
        /// </summary>
        public void MsgModalWarning(string a_str)
        {
            // Logged at Info level before the heat-run test, so it is kept even when the dialog is
            // suppressed.
            Log.GetInstance().Out("WarningDlg:" + a_str, Log.Level.Info);
            if (GetInstance().IsHeatRun() == false)//暖房動作モードでは警告では止めない
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MessageBox.Show
                    (
                        MainWindowInstance,
                        a_str,
                        "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Exclamation
                    );
                }));
            }
        }

        /// <summary>
        /// Gveri(PING等で取得するファームウエアバージョンを取得する)
        /// </summary>
        public string GetCrtDeviceVerion(string a_gveri, int index)
        {
            try
            {
                string ret = string.Empty;
                if (string.IsNullOrEmpty(a_gveri))
                {
                    return ret;
                }
                // Splitting on '"' puts the quoted values at odd positions. For a="X" b="Y" the
                // parts are a=, X, b=, Y and an empty tail, so index 1 maps to position 3 and
                // returns "Y".
                string[] buf = a_gveri.Split(new char[] { '"' });//①「"」で区切られたデータを作る
                // An index of 6 or more returns an empty string. A negative index, or a string
                // with too few quoted values, throws inside the try; the exception is logged and
                // an empty string is returned.
                if (index < 6)
                {
                    int[] idxTbl = { 1, 3, 5, 7, 9, 11 };
                    return buf[idxTbl[index]].Trim();
                }
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("GetCrtDeviceVerion([{0},{1}]) Exception[{2}]", a_gveri, index, ex.Message), Log.Level.Error);
            }
            return string.Empty;
        }

        /// <summary>
        /// 通信先IPアドレスへPINGを送り、結果をIsConSelectIPに入れる
        /// </summary>
        public void PingCheck()
        {
            try
            {
                // An empty target counts as not connected, and no ping is sent.
                if (string.IsNullOrEmpty(GetInstance().IpAddress))
                {
                    IsConSelectIP = false;
                    return;
                }
                System.Net.NetworkInformation.PingReply pngSub;
                using (Ping PingSnd = new System.Net.NetworkInformation.Ping())
                {
                    // Ping.Send uses its default timeout. Any status other than Success, including
                    // a timeout, counts as disconnected.
                    pngSub = PingSnd.Send(GetInstance().IpAddress);
                }
                if (pngSub.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    // Logged only when the state changes, so a steady link does not add a log line
                    // every second.
                    if (IsConSelectIP != true)
                    {
                        Log.GetInstance().Out(string.Format("[{0}]のPING 切断⇒接続", Gloval.GetInstance().IpAddress), Log.Level.Debug);
                    }
                    IsConSelectIP = true;
                }
                else
                {
                    if (IsConSelectIP != false)
                    {
                        Log.GetInstance().Out(string.Format("[{0}]のPING 接続⇒切断", Gloval.GetInstance().IpAddress), Log.Level.Debug);
                    }
                    IsConSelectIP = false;
                }
            }
            catch (Exception ex)
            {
                // Errors such as an unresolvable host name also leave the state as disconnected.
                Log.GetInstance().Out(string.Format("PingCheck err[{0}]", ex.Message), Log.Level.Debug);
                IsConSelectIP = false;
                return;
            }
        }
    }
}
