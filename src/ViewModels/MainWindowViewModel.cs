/*
 * Runs a five-page firmware-update wizard. PageIndex holds the current page, its setter runs the
 * side effects for each page, and Next and Prev move between the pages through the
 * NavigationService passed to the constructor. A chosen zip is checked in the TargetZipFile
 * setter. That check fills the Errors dictionary exposed through INotifyDataErrorInfo and records
 * the zip's entries in ZipInModel, which later supplies the per-part versions. On the transfer
 * page, TranceOpen extracts the zip into a ProcList and drives it on a worker task until the list
 * reports a final state; TranceClose then writes the result texts and moves to the end page.
 * Device state is read over PortModel connections, and the replies are parsed into the shared
 * PeripheralList lists, while one-second dispatcher timers poll the connection and, in heat-run
 * mode, advance pages without user input.
 */
using System;
using System.IO;
using Livet;
using Livet.Commands;
using Livet.Messaging;
using Livet.EventListeners;
using Livet.Messaging.Windows;

using R4180LkUpdateWzd.Models;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Windows.Threading;
using System.ComponentModel;

using Microsoft.WindowsAPICodePack.Dialogs;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace R4180LkUpdateWzd.ViewModels
{
    public class MainWindowViewModel : ViewModel, INotifyDataErrorInfo
    {
        /// <summary>
        /// Shared between the UI thread and the worker loop in DoProg. DoProg keeps calling it
        /// while it is non-null, so TranceClose setting it to null is what ends that loop.
        /// </summary>
        private ProcList procList = null;
        /// <summary>
        /// Created in TranceOpen on the UI thread. Progress&lt;int&gt; captures that thread's
        /// context, so each report reaches ShowProgress on the UI thread, where bound properties
        /// can be set.
        /// </summary>
        public Progress<int> m_prog = null;

        /// <summary>
        /// Ticks once a second for the whole life of the view model, refreshing the connection flag
        /// and the status text.
        /// </summary>
        DispatcherTimer dispatcherTimer = null;
        /// <summary>
        /// Created only in heat-run mode. It advances pages without user input, and in cool-run
        /// mode it is stopped once a failure shows on the end page.
        /// </summary>
        DispatcherTimer heatRunTimer = null;
        // ヒートランモード用で前の待ちを表現
        private int _heatCont = 0;

        /// <summary>
        /// Validation messages per property name for INotifyDataErrorInfo. A null value means the
        /// property currently has no error, and HasErrors relies on that to tell valid entries from
        /// invalid ones.
        /// </summary>
        private Dictionary<string, string[]> Errors;

        /// <summary>
        /// Supplied by the constructor. Every page change ends by navigating it to the URI at the
        /// new PageIndex.
        /// </summary>
        NavigationService Navi;

        /// <summary>
        /// Page URIs indexed by PageIndex 0 to 4. The list is static, so the constructor's swap of
        /// entry 0 and Next's reset of entry 2 change it for every instance.
        /// </summary>
        private static List<Uri> _uriList = new List<Uri>()
        {
            new Uri("../Views/PageWellcome.xaml", UriKind.Relative),
            new Uri("../Views/PageFileSelect.xaml", UriKind.Relative),
            new Uri("../Views/PageLocate.xaml", UriKind.Relative),
            new Uri("../Views/PageProgress.xaml", UriKind.Relative),
            new Uri("../Views/PageEnd.xaml", UriKind.Relative)
        };

        // ローケートLEDのスレッド
        private static Thread mBgThread = new Thread( BackGroundThread.ThreadFunction);

        #region PageIndexプロパティ
        private int _PageIndex;
        /// <summary>
        /// The setter is the one place where page-specific side effects run. They fire for every
        /// value assigned, including the temporary steps that Next and Prev make while moving. The
        /// equality guard stops a repeated assignment of the same page from running them twice.
        /// </summary>
        public int PageIndex
        {
            get
            { return _PageIndex; }
            set
            { 
                if (_PageIndex == value)
                    return;
                _PageIndex = value;
                RaisePropertyChanged();
                // CanPrev and CanNext depend on the page, so both commands are re-queried after
                // each change; otherwise the buttons would keep stale enabled states.
                PrevCommand.RaiseCanExecuteChanged();
                NextCommand.RaiseCanExecuteChanged();
                if (_PageIndex == 1)
                {
                    // The abort of the shared background thread happens only when the technical
                    // option text contains this tag and the file page is reached.
                    if (0 <= Properties.Settings.Default.TechOption.IndexOf("WriteFactBand"))
                    { 
                        if (mBgThread != null)
                        {
                            mBgThread.Abort();
                        }
                    }
                }
                // ロケート表示開始(PageLocate)
                if (_PageIndex == 2)
                {
                    // Each arrival at page 2 restarts the locate display's initialisation,
                    // including arrivals caused by the assignments inside Next.
                    Gloval.GetInstance().LocateWindowViewModel.InitialLocate();
                }
                if (_PageIndex == 3)
                {
                    // Arriving at the transfer page resets both bars to 0 of 100 before TranceOpen
                    // starts reporting.
                    InitiaProg();
                }
                if (_PageIndex < 2)
                {
                    // The title is reset only when showing pages 0 or 1.
                    SetTitle(string.Empty);
                }
            }
        }
        #endregion
        #region IsConnectDefIPプロパティ
        private bool _IsConnectDefIP = false;
        /// <summary>
        /// The setter re-queries NextCommand, because CanNext blocks leaving page 0 in fixed-IP
        /// mode until this is true, and it rewrites the guide text to match.
        /// </summary>
        public bool IsConnectDefIP
        {
            get
            { return _IsConnectDefIP; }
            set
            { 
                if (_IsConnectDefIP == value)
                    return;
                _IsConnectDefIP = value;
                RaisePropertyChanged();
                NextCommand.RaiseCanExecuteChanged();
                // ここにATDMのConnect/NGをGuideMessageに反映　7月12日
                SetGuideMessage();
            }
        }
        #endregion        
        #region DefIPConMsgプロパティ
        /// <summary>
        /// Outside fixed-IP mode the guide text is cleared. Inside it, the text follows
        /// _IsConnectDefIP, so this must run after that field changes; the IsConnectDefIP setter,
        /// Initialize and Rescue call it for that reason.
        /// </summary>
        public void SetGuideMessage()
        {
            if (Gloval.GetInstance().IsFixIP())
            {
                if (!_IsConnectDefIP)
                {
                    DefIPConMsg = "Awaiting ATDM-1012 Connection";
                } else
                {
                    DefIPConMsg = "Device Connection Established, click Next to continue.";
                }
            } else
            {
                DefIPConMsg = string.Empty;
            }
        }
        private string _DefIPConMsg;
        public string DefIPConMsg
        {
            get
            { return _DefIPConMsg; }
            set
            { 
                if (_DefIPConMsg == value)
                    return;
                _DefIPConMsg = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        #region CanCloseCommand

        private bool _CanClose = false;
        /// <summary>
        /// Set false in Initialize and set true in CloseCanceledCallback just before the close
        /// message is posted.
        /// </summary>
        public bool CanClose
        {
            get
            { return _CanClose; }
            set
            { 
                if (_CanClose == value)
                    return;
                _CanClose = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        // File名から想定機種が未知なら赤Error付与
        public bool ZipFileNameCheck(string aZipFile)
        {
            // The entry is cleared first, so a file that passes every check leaves it null,
            // HasErrors becomes false and NextCommand can enable. Each failing check below writes
            // one message and returns at once, so only the first problem is reported.
            Errors["TargetZipFile"] = null;
            if (string.IsNullOrEmpty(aZipFile))
            {
                Errors["TargetZipFile"] = new string[] { "Null is not allowed" };
                return false;
            }
            if (!File.Exists(aZipFile))
            {
                Errors["TargetZipFile"] = new string[] { "file not found" };
                return false;
            }
            string ext = Path.GetExtension(aZipFile);
            // The extension is upper-cased before comparing, so ".zip" and ".Zip" pass as well as
            // ".ZIP".
            if (ext.ToUpper() != ".ZIP")
            {
                Errors["TargetZipFile"] = new string[] { "extention error" };
                return false;
            }

            string fileName = Path.GetFileName(aZipFile);
            // Only the tail that CMD.Right returns for 11 is checked as the version. For the tail
            // "004.005.001", indices 3 and 7 are dots and the length is at least 8, so both dot
            // tests pass. A tail such as "4.05.001xyz" fails the first test, because index 3 holds
            // '5'. The length test comes first, so indexing never runs past the end.
            string aTrueFileName = CMD.Right(Path.GetFileNameWithoutExtension(fileName), 11);
            // LkX.Y.Z
            if (aTrueFileName.Length < 8 || aTrueFileName[3] != '.')
            { // i.e. L4.05.001
                Log.GetInstance().Out(string.Format("FileNameCheck [{0}]verに「.」なし", fileName), Log.Level.Debug);
                Errors["TargetZipFile"] = new string[] { "version format error" };
                return false;
            }
            // X.Y.Zはファームのバージョン
            if (aTrueFileName[7] != '.')
            { // i.e. L4.05.001
                Log.GetInstance().Out(string.Format("FileNameCheck [{0}]verに「.」なし", fileName), Log.Level.Debug);
                Errors["TargetZipFile"] = new string[] { "version format error" };
                return false;
            }
            // .を消して数値に出来る事
            string WO_Delimit = aTrueFileName.Replace(".", "");
            int num;
            // After the dots are removed, the text must parse as an int. "004005001" becomes
            // 4005001 and passes; a letter anywhere in the tail, or a value beyond int range,
            // fails here.
            if (!int.TryParse(WO_Delimit, out num))
            {
                Log.GetInstance().Out(string.Format("FileNameCheck [{0}]verが数字に変換できない", fileName), Log.Level.Debug);
                Errors["TargetZipFile"] = new string[] { "version number error" };
                return false;
            }

            // 「_」で分割して2つになる事をチェック
            // install_ESW-R4180LK 4.05.001
            string[] tmp = Path.GetFileName(fileName).Split('_');
            
            // Splitting the whole file name on '_' must give exactly two parts, so the name needs
            // exactly one underscore. For example, "install_X.zip" gives ["install", "X.zip"],
            // while a second underscore makes three parts and fails.
            if (tmp.Length != 2)
            {
                Log.GetInstance().Out(string.Format("FileNameCheck：Zipデリミタ分割結果2以外 [{0}]", fileName), Log.Level.Debug);
                Errors["TargetZipFile"] = new string[] { "delimiter error" };
                return false;
            }
            // The model tag is searched for only in the part before the underscore, and the search
            // is case-sensitive.
            if (0 > tmp[0].IndexOf("ESW-R4180LK"))
            {
                Log.GetInstance().Out(string.Format("FileNameCheck：model name error [{0}]", tmp[0]), Log.Level.Debug);
                Errors["TargetZipFile"] = new string[] { "model name error" };
                return false;
            }

            // ここから機種名がZIPの中身にあるか調べ、同時にZIPのチェックサムを調べる
            try
            {
                // Rebuilt from empty on every check, so it lists only the entries of the zip
                // checked last. Each entry is appended as "name,", leaving a trailing comma that
                // GetZipDtlVerion later splits on.
                ZipInModel = string.Empty;
                // Zipチェック
                using (ZipArchive zip = ZipFile.OpenRead(aZipFile))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Entries whose full name is empty or "/" are skipped. Every other entry
                        // must pass Gloval's FileNameCheck, and the first entry it rejects fails
                        // the whole zip.
                        if ((!string.IsNullOrEmpty(entry.FullName)) && (entry.FullName != "/"))
                        {
                            string path = Path.Combine(Path.GetTempPath(), entry.FullName);
                            if (!Gloval.GetInstance().FileNameCheck(entry.FullName, false, false))
                            {
                                Errors["TargetZipFile"] = new string[] { "zip include file error" };
                                Log.GetInstance().Out(string.Format("ZipFileNameCheck() ZIP内NG[{0}]", entry.FullName), Log.Level.Error);
                                return false;
                            }
                            else
                            {
                                ZipInModel += (entry.FullName + ",");
                            }
                        }
                    }
                }
                Log.GetInstance().Out(string.Format("ZipInModel[{0}]", ZipInModel), Log.Level.Debug);
                // The checksum step runs only when IsExistArgZip is set. Initialize clears that
                // flag before it assigns the command-line zip, so the first check of that zip
                // skips this block; Next repeats the check once the flag is true.
                if (Gloval.GetInstance().IsExistArgZip)
                {
                    // The .sha256 file must sit next to the zip and hold the lowercase hex SHA-256
                    // on its own; line breaks are removed before comparing.
                    string sum256File = Path.ChangeExtension(_TargetZipFile, ".sha256");
                    if (!File.Exists(sum256File))
                    {
                        Errors["TargetZipFile"] = new string[] { "sha256 file not found" };
                        return false;
                    }

                    // The digest covers the whole file read as a stream, so the checksum file must
                    // describe the exact bytes of the zip.
                    using (FileStream fs = new FileStream(_TargetZipFile, FileMode.Open, FileAccess.Read))
                    {
                        // 計算
                        SHA256 sha256 = SHA256.Create();
                        byte[] hash = sha256.ComputeHash(fs);
                        // BitConverter gives pairs such as "AB-0F". Removing the dashes and
                        // lower-casing gives "ab0f", which is the form compared with the file
                        // text.
                        string calcHash = BitConverter.ToString(hash).Replace("-", "").ToLower();

                        using (StreamReader sr = new StreamReader(sum256File))
                        {
                            // Removing CR and LF lets a checksum file that ends with a newline
                            // still match. Spaces or tabs are kept, and they would make the
                            // comparison fail.
                            string gotHash = sr.ReadToEnd().Replace("\r", "").Replace("\n", "");
                            if (calcHash != gotHash)
                            {
                                Errors["TargetZipFile"] = new string[] { "sha256 does not match" };
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failure while opening the zip or reading the checksum is logged, and the check
                // returns false.
                Log.GetInstance().Out(string.Format("ZipFileNameCheck() Exception[{0}]", ex.Message), Log.Level.Error);
                return false;
            }
        }

        #region TargetZipFileプロパティ
        private string _TargetZipFile;
        public string TargetZipFile
        {
            get
            { return _TargetZipFile; }
            set
            {
                // The setter has no equality guard, so assigning the same path validates it again.
                // The order matters: validation fills Errors before ErrorsChanged is raised, and
                // NextCommand is re-queried afterwards, so CanNext reads the new HasErrors.
                _TargetZipFile = value;
                ZipFileNameCheck(value);
                RaiseErrorsChanged("TargetZipFile");
                RaisePropertyChanged();
                NextCommand.RaiseCanExecuteChanged();
                // Gloval's model name is derived from the path text by substring match,
                // independent of the validation result above.
                ZipName2ModelName(_TargetZipFile);
                //変更時は再度問い合わせ。固定IPの時だけだと思うが変わり得る
                isDevChk = false;
            }
        }
        #endregion

        #region ZipInModelプロパティ
        private string _ZipInModel;
        public string ZipInModel
        {
            get { return _ZipInModel; }
            set
            {
                if (_ZipInModel == value)
                    return;
                _ZipInModel = value;

                // This setter raises ErrorsChanged rather than PropertyChanged for this name. It
                // is skipped when the text is unchanged.
                RaiseErrorsChanged("ZipInModel");
            }
        }
        #endregion


        #region ProgressBar_Val1プロパティ
        private long _ProgressBar_Val1;
        public long ProgressBar_Val1
        {
            get
            { return _ProgressBar_Val1; }
            set
            { 
                if (_ProgressBar_Val1 == value)
                    return;
                _ProgressBar_Val1 = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region ProgressBar_Val2プロパティ
        private long _ProgressBar_Val2;
        public long ProgressBar_Val2
        {
            get
            { return _ProgressBar_Val2; }
            set
            { 
                if (_ProgressBar_Val2 == value)
                    return;
                _ProgressBar_Val2 = value;
                RaisePropertyChanged();
                // The overall bar value also gates CloseCanceledCallback, so the Prev, Next and
                // Cancel commands are re-queried whenever it moves.
                PrevCommand.RaiseCanExecuteChanged();
                NextCommand.RaiseCanExecuteChanged();
                CanselCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        #region ProgressBar_Max1プロパティ
        private long _ProgressBar_Max1;
        public long ProgressBar_Max1
        {
            get
            { return _ProgressBar_Max1; }
            set
            { 
                if (_ProgressBar_Max1 == value)
                    return;
                _ProgressBar_Max1 = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region ProgressBar_Max2プロパティ
        private long _ProgressBar_Max2;
        public long ProgressBar_Max2
        {
            get
            { return _ProgressBar_Max2; }
            set
            { 
                if (_ProgressBar_Max2 == value)
                    return;
                _ProgressBar_Max2 = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region ProgressBar_Str1プロパティ
        private string _ProgressBar_Str1;
        public string ProgressBar_Str1
        {
            get
            { return _ProgressBar_Str1; }
            set
            { 
                _ProgressBar_Str1 = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region ProgressBar_Str2プロパティ
        private string _ProgressBar_Str2;
        public string ProgressBar_Str2
        {
            get
            { return _ProgressBar_Str2; }
            set
            { 
                _ProgressBar_Str2 = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region IsMargueeプロパティ
        private Visibility _IsMarguee;

        /// <summary>
        /// Visible while waiting on the device between steps and hidden while a step reports
        /// measurable progress. ShowProgress sets it on each report.
        /// </summary>
        public Visibility IsMarguee
        {
            get
            { return _IsMarguee; }
            set
            { 
                if (_IsMarguee == value)
                    return;
                _IsMarguee = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        #region ProcInfoプロパティ
        private string _ProcInfo;

        public string ProcInfo
        {
            get
            { return _ProcInfo; }
            set
            { 
                if (_ProcInfo == value)
                    return;
                _ProcInfo = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        #region LastMsgプロパティ
        private string _LastMsg;
        public string LastMsg
        {
            get
            { return _LastMsg; }
            set
            { 
                _LastMsg = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region NextMsgプロパティ
        private string _NextMsg;
        public string NextMsg
        {
            get
            { return _NextMsg; }
            set
            { 
                _NextMsg = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region IsDevCheckプロパティ

        private bool _isDevChk;
        /// <summary>
        /// CanNext on page 2 requires this to be true unless heat-run mode is on. The TargetZipFile
        /// setter clears it, so choosing a new zip needs another device check. There is no equality
        /// guard, so every assignment re-queries NextCommand.
        /// </summary>
        public bool isDevChk
        {
            get
            { return _isDevChk; }
            set
            { 
                _isDevChk = value;
                RaisePropertyChanged();
                NextCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        #region AtdmConnectStringプロパティ
        private string _AtdmConnectString;
        public string AtdmConnectString
        {
            get
            { return _AtdmConnectString; }
            set
            {
                _AtdmConnectString = value;
                RaisePropertyChanged();
                // Each assignment, even of the same text, re-queries RefreshCommand.
                RefreshCommand.RaiseCanExecuteChanged();
            }
        }
        #endregion

        #region FirstRuaCountプロパティ

        private int _FirstRuaCount;
        /// <summary>
        /// Keeps the first non-zero value assigned. After that, later assignments never change it,
        /// and a different value is only logged as an error. Assigning 0 while it is still unset
        /// keeps it unset. Next and Refresh compare new device counts against this stored value.
        /// </summary>
        public int FirstRuaCount
        {
            get
            { return _FirstRuaCount; }
            set
            {
                if (_FirstRuaCount == 0)
                {
                    _FirstRuaCount = value;
                    Log.GetInstance().Out(string.Format("RUAの接続台数(初回)[{0}]", value), Log.Level.Info);
                }
                else
                {
                    if (_FirstRuaCount != value)
                    {
                        Log.GetInstance().Out(string.Format("RUAの接続台数に異変[{0}]->[{1}]", _FirstRuaCount,value), Log.Level.Error);
                    }
                }
            }
        }
        #endregion

        // ZIPを一時フォルダへ展開して転送リストに登録する
        // 戻り値はZIPファイル名末尾のバージョン(失敗時は空文字)
        public string UnfreezeZip(string aZip, ProcList aProcList)
        {
            // Stays empty until the end of the method, so every failure path returns an empty
            // string. TranceOpen treats an empty string as failure.
            string zipVersion = string.Empty;
            try
            {
                Log.GetInstance().Out(string.Format("UnfreezeZip({0})", aZip), Log.Level.Info);
                // The version is taken from the zip's file name before extraction, in the same way
                // as in ZipFileNameCheck.
                zipVersion = CMD.Right(Path.GetFileNameWithoutExtension(aZip), 11);
                // Cleared first, so entries from an earlier run do not stay in the list.
                aProcList.procList.Clear();
                using (ZipArchive zip = ZipFile.OpenRead(aZip))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Folder entries have an empty Name and are skipped. Files are extracted
                        // by Name alone, which drops the folder part, and with overwrite set, so
                        // an existing temp file of the same name is replaced.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            continue;
                        }
                        string extractPath = Path.Combine(Path.GetTempPath(), entry.Name);
                        entry.ExtractToFile(extractPath, true);
                        // 終了時に消すファイルとして覚えておく
                        Gloval.GetInstance().DelFileList.Add(extractPath);
                        aProcList.AddBinFile(extractPath, entry.Length);
                        Log.GetInstance().Out(string.Format("UnZip[{0}] [{1}]Byte", extractPath, entry.Length), Log.Level.Info);
                    }
                }
                // 登録の締めくくり
                if (!aProcList.AddBinFile(null, 0L))
                {
                    // A null path with length 0 is passed as a closing call after the last file.
                    // If that call returns false, the version is discarded and an empty string is
                    // returned.
                    Log.GetInstance().Out("UnfreezeZip() Error", Log.Level.Error);
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("UnfreezeZip() Exception[{0}]", ex.Message), Log.Level.Error);
                return string.Empty;
            }
            return zipVersion;
        }

        // プログレスバー初期化
        public void InitiaProg()
        {
            // The maxima are set before the values, so both bars start at 0 of 100. The PageIndex
            // setter calls this each time page 3 is reached.
            try
            {
                Log.GetInstance().Out("InitiaProg()", Log.Level.Debug);
                ProgressBar_Max1 = 100;
                ProgressBar_Max2 = 100;
                ProgressBar_Val1 = 0;
                ProgressBar_Val2 = 0;
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(ex.Message, Log.Level.Error);
            }
        }
        // 開く
        // ファイルからZipにより更新データをコピー
        public async void TranceOpen()
        {
            // This method is async void, so Next's call returns at the await below and Next goes
            // on to navigate while the worker loop runs. Exceptions thrown inside the task come
            // back here after the await and are only logged.
            try
            {
                Log.GetInstance().Out(string.Format("TranceOpen() Model[{0}] ZIP[{1}]", Gloval.GetInstance().ModelName, TargetZipFile), Log.Level.Info);
                // 転送の準備
                procList = new ProcList();
                // Subscribing before extraction and start means the list's final-state change
                // reaches FinalStat_PropertyChanged, and that handler is what ends the run.
                procList.PropertyChanged += new PropertyChangedEventHandler(FinalStat_PropertyChanged);
                // 展開と書き換え
                string zipVersion = UnfreezeZip(TargetZipFile, procList);
                Gloval.GetInstance().ZipVerion = zipVersion;
                // Every early exit goes through TranceClose(false), which sets the failure text
                // and moves on to the end page.
                if (string.IsNullOrEmpty(zipVersion))
                {
                    TranceClose(false);
                    return;
                }
                if (procList == null)
                {
                    TranceClose(false);
                    return;
                }
                if (0 == procList.GetProcCount())
                {
                    TranceClose(false);
                    return;
                }
                // Shows the starting state on the UI thread before the worker begins reporting.
                ShowProgress(0);
                m_prog = new Progress<int>(ShowProgress);

                // DoProg runs on a thread-pool thread, and its progress reports are posted back
                // through m_prog.
                await Task.Run(() => DoProg(m_prog));
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("TranceOpen() Exception[{0}]", ex.Message), Log.Level.Error);
            }
        }
        // 閉じる
        public void TranceClose(bool aResult)
        {
            // Reached from TranceOpen's early exits and from FinalStat_PropertyChanged's
            // dispatcher callback.
            try
            {
                Log.GetInstance().Out(string.Format("TranceClose() Model[{0}] ZIP[{1}]", Gloval.GetInstance().ModelName, TargetZipFile), Log.Level.Info);
                if (m_prog != null)
                {
                    m_prog = null;
                }
                if (procList != null)
                {
                    // Setting procList to null here is what makes DoProg's loop exit on the worker
                    // thread.
                    procList.Renew();
                    procList = null;
                }

                // The failure branch calls NextMsg.IndexOf, so both texts are turned from null
                // into empty first.
                if (LastMsg == null)
                {
                    LastMsg = string.Empty;
                }
                if (NextMsg == null)
                {
                    NextMsg = string.Empty;
                }
                // Success needs a true result and no MAC-limit flag. With the flag set, a true
                // result still takes the failure branch and shows the MAC text, unless the model
                // name contains the tag tested first in that branch.
                if (aResult == true && !Gloval.GetInstance().IsMacMaxOver)
                {
                    LastMsg = "Update was successfully completed";

                    if (Gloval.GetInstance().IsRescueFlg)
                    {
                        NextMsg = "You need to transfer again without using rescue mode.";
                    }
                    else
                    {
                        // The text here depends on the FixIP tag in the technical options, not on
                        // Gloval's IsFixIP().
                        if (0 <= Properties.Settings.Default.TechOption.IndexOf("FixIP"))
                        {
                            NextMsg = "Transfer with fixed IP is complete.";
                        }
                        else
                        {
                            NextMsg = "Select next if there are other devices to update.";
                        }
                    }
                }
                else
                {
                    LastMsg = "Firmware update failed";
                    if (!string.IsNullOrEmpty(Gloval.GetInstance().ErrReasonMsg))
                    {
                        // A reason text stored in Gloval replaces the generic failure line.
                        LastMsg = Gloval.GetInstance().ErrReasonMsg;
                    }
                    //ログをメモリからフラッシュへ書き出す2019/10/2
                    Log.GetInstance().ErrSnap();
                    if (0 <= Gloval.GetInstance().ModelName.IndexOf("T4101"))
                    {
                        NextMsg = "The current version will be [unknown], but please update again regardless.";
                    }
                    else
                    {
                        if (Gloval.GetInstance().IsMacMaxOver)
                        {
                            NextMsg = "You need to rewrite your mac address";
                        }
                        else
                        {
                            // A NextMsg that already contains this phrase is kept; any other text
                            // is replaced by the network hint.
                            if (NextMsg.IndexOf("Please update again") < 0)
                            {
                                NextMsg = "Please check the network environment and update again";
                            }
                        }
                    }
                    // Cleared here so the flag affects only this one result.
                    Gloval.GetInstance().IsMacMaxOver = false;
                }
                Log.GetInstance().Out(string.Format("ShowLast[{0}]NextMsg[{1}]", LastMsg, NextMsg), Log.Level.Info);
                // Moves from page 3 to page 4. The bars are zeroed after that, so the value and
                // maximum of the overall bar are both 0, which CloseCanceledCallback requires
                // before it allows closing.
                Next();

                // プログレスバーの表示位置を最後にしておく
                ProgressBar_Max1 = 0;
                ProgressBar_Max2 = 0;
                ProgressBar_Val1 = 0;
                ProgressBar_Val2 = 0;
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("TranceClose() Exception[{0}]", ex.Message), Log.Level.Error);
            }
        }
        //----------------------------------
        // ファイル転送処理
        private int DoProg(IProgress<int> a_progress)
        {
            try
            {
                // ProcListTimer is called in a loop with no delay. The loop ends only when
                // procList becomes null, which TranceClose does on the UI thread, or when an
                // exception is thrown, which is logged here; cnt counts the iterations for the log
                // line.
                var sw = new Stopwatch();
                sw.Start();
                Log.GetInstance().Out(string.Format("DoProg() Start"), Log.Level.Debug);
                //動作を止めさせないように
                int cnt = 0;
                while (procList != null)
                {
                    procList.ProcListTimer(a_progress);
                    cnt++;
                }
                Log.GetInstance().Out(string.Format("DoProg()全シーケンス完了 [{0}] [{1}]ms", cnt, sw.ElapsedMilliseconds), Log.Level.Debug);
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("DoProg() Exception[{0}]", ex.Message), Log.Level.Error);
            }
            // Always returns 0, whatever the outcome.
            return 0;
        }

        //----------------------------------
        // プログレスバー表⽰
        private void ShowProgress(int a_val)
        {
            // Runs on the UI thread through m_prog. val1 and val2 stay 0 when there is no list, so
            // the last test below appends the topology instead of showing the programming text.
            long val1 = 0;
            long val2 = 0;
            if (procList != null)
            {
                // A negative run index means no step is running, and the step bar is shown full.
                if (procList.GetRunIdx() < 0)
                {
                    ProgressBar_Max1 = 100;
                    ProgressBar_Val1 = 100;
                }
                else
                {
                    // For a running step, the list's current denominator becomes the bar's maximum
                    // and the reported value becomes its position.
                    ProgressBar_Max1 = procList.GetNowBunbo();
                    ProgressBar_Val1 = a_val;
                    ProcInfo = procList.GetInfoStr();
                }
                // A step at or past its maximum switches to the marquee and the waiting text. The
                // overall bar keeps the values from the previous report, because the else branch
                // that reloads them is skipped.
                if (ProgressBar_Max1 <= ProgressBar_Val1)
                {
                    ProgressBar_Max1 = 100;
                    ProgressBar_Val1 = 100;
                    IsMarguee = Visibility.Visible;
                    ProcInfo = "Waiting Device...";
                }
                else
                {
                    ProgressBar_Val2 = procList.GetAllBunshi();
                    ProgressBar_Max2 = procList.GetAllBunbo();
                    IsMarguee = Visibility.Hidden;
                }
                // An overall value above its maximum is clamped to a full bar.
                if (ProgressBar_Max2 < ProgressBar_Val2)
                {
                    ProgressBar_Max2 = 100;
                    ProgressBar_Val2 = 100;
                }
                if ((ProgressBar_Max1 != 0) && (ProgressBar_Max2 != 0))
                {
                    // Percentages use integer division: Val1 30 of Max1 120 gives 25, and Val2 45
                    // of Max2 200 gives 22, with the fraction dropped.
                    val1 = (ProgressBar_Val1 * 100) / ProgressBar_Max1;
                    val2 = (ProgressBar_Val2 * 100) / ProgressBar_Max2;
                    if (IsMarguee == Visibility.Visible)
                    {
                        ProgressBar_Str1 = " ";
                    }
                    else
                    {
                        ProgressBar_Str1 = string.Format("{0}%", val1);
                    }
                    ProgressBar_Str2 = string.Format("{0}%", val2);
                    // The combination 0 and 100 is only logged. At 99 percent or more of a step,
                    // the marquee takes over as if the step were finished.
                    if ((val1 == 0) && (val2 == 100))
                    {
                        Log.GetInstance().Out(string.Format("ShowProgress() [{0}]/ [{1}]", procList.GetAllBunshi(), procList.GetAllBunbo()), Log.Level.Debug);
                    }
                    else if (99 <= val1)
                    {
                        IsMarguee = Visibility.Visible;
                        ProcInfo = "Waiting Device...";
                        ProgressBar_Str1 = " ";
                    }
                }
                else
                {
                    // A zero maximum would divide by zero, so both texts read "not ready" instead.
                    ProgressBar_Str1 = "not ready";
                    ProgressBar_Str2 = "not ready";
                }
            }
            else
            {
                IsMarguee = Visibility.Visible;
                ProcInfo = "Waiting Device...";
            }

            // Once the overall percentage reaches 99, the info line switches to the programming
            // text. Below that, the running topology is appended to whatever ProcInfo was set to
            // above.
            if (99 <= val2)
            {
                ProcInfo = "Programming Device...";
            }
            else {
                // 20191113 確認用追加
                ProcInfo += " (" + PeripheralList.GetInstance().GetRunTopology() + ")";
            }
        }
        /// <summary>
        /// The work is posted to the application dispatcher, so TranceClose and the bound
        /// properties are updated on the UI thread. The procList check inside skips a notice that
        /// arrives after TranceClose has already run.
        /// </summary>
        private void FinalStat_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == nameof(ProcList.FinalStat))
                {
                    App.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (procList != null)
                        {
                            // Only NG_DONE and OK_DONE lead to action; any other state is just
                            // logged.
                            eStat stat = procList.GetProcState();
                            Log.GetInstance().Out(string.Format("FinalStat PropertyChanged [{0}]", stat), Log.Level.Debug);
                            if (stat == eStat.NG_DONE)
                            {
                                Log.GetInstance().Out(string.Format("最終結果<<<失敗>>>終了[{0}]", stat), Log.Level.Debug);
                                // TranceClose runs first: it sets procList to null, which stops
                                // DoProg, and moves to the end page. The reset command is then
                                // sent over a new connection, and if that connection fails only a
                                // log line is written.
                                TranceClose(false);
                                PortModel pm = new PortModel();
                                bool ret = pm.Open(
                                    Gloval.GetInstance().IpAddress,
                                    Properties.Settings.Default.Port,
                                    Properties.Settings.Default.SockTimeOut + 5000);
                                if (ret)
                                {
                                    pm.SyncSend("reboot S 0000 00 NC  \r");
                                    Log.GetInstance().Out(string.Format("失敗時のATDMリセット送信"), Log.Level.Debug);
                                    pm.Close();
                                }
                                else
                                {
                                    Log.GetInstance().Out(string.Format("ATDMと接続できないので最後のリセットが送信できない"), Log.Level.Debug);
                                }
                            }
                            else if (stat == eStat.OK_DONE)
                            {
                                Log.GetInstance().Out(string.Format("最終結果<<<成功>>>終了[{0}]", stat), Log.Level.Debug);
                                TranceClose(true);
                            }

                            // The lambda continues after TranceClose, and this model test writes
                            // only a log line.
                            if (0 <= Gloval.GetInstance().ModelName.IndexOf("R4180LK"))
                            {
                                Log.GetInstance().Out(string.Format("AT-LINKシリアルなら何も表示しない(FinalStat)[{0}]", Gloval.GetInstance().ModelName), Log.Level.Error);
                            }
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("DoProg() Exception[{0}]", ex.Message), Log.Level.Error);
            }
        }
#region ErrorsChanged実装
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// CallerMemberName would supply the caller's name, but the calls in this class pass the
        /// property name explicitly.
        /// </summary>
        protected virtual void RaiseErrorsChanged([CallerMemberName]string propertyName = "")
        {
            this.ErrorsChanged?.Invoke(
                this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns null for a blank name or a key that was never stored. For a known key it returns
        /// the stored array, which is null after a passing check.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName) ||
              !this.Errors.ContainsKey(propertyName)) return null;
            return this.Errors[propertyName];
        }

        /// <summary>
        /// True while any stored entry holds a message array. ZipFileNameCheck is the only writer,
        /// so this reflects whether the last zip check failed.
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return Errors.Values.Any(x => x != null);
            }
        }
#endregion

        /// <summary>
        /// Errors is created here, before Initialize can assign a command-line zip and run the
        /// first check.
        /// </summary>
        public MainWindowViewModel(NavigationService _arg)
        {
            try
            {
                Log.GetInstance().Out(string.Format("MainWindowViewModel() Construction"), Log.Level.Debug);
                if (Errors == null)
                {
                    Errors = new Dictionary<string, string[]>();
                }
                // Changing the static page list here means page 0 shows the zip-creation page for
                // every later navigation while the option is set.
                if (0 <= Properties.Settings.Default.TechOption.IndexOf("CreateZIP"))
                { 
                    _uriList[0] = new Uri("../Views/PageMakezip.xaml", UriKind.Relative);
                }
                else
                {
                    Log.GetInstance().Out(string.Format("NoCreateZIP Show Wellcome opt[{0}]", Properties.Settings.Default.TechOption), Log.Level.Debug);
                }
                this.Navi = _arg;

                //タイマーの設定
                dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal);
                // One-second interval; the handler runs on the dispatcher thread.
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1); //1秒単位
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                dispatcherTimer.Start();
                //ヒートランモード
                if (Gloval.GetInstance().IsHeatRun())
                {
                    // Started only in heat-run mode, with the same one-second interval, so
                    // _heatCont counts seconds.
                    heatRunTimer = new DispatcherTimer(DispatcherPriority.Normal);
                    heatRunTimer.Interval = new TimeSpan(0, 0, 1); //1秒単位
                    heatRunTimer.Tick += new EventHandler(heatRunTimer_Tick);
                    heatRunTimer.Start();
                }
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(ex.Message, Log.Level.Error);
            }
        }

        /// <summary>
        /// The title is rebuilt from the base text on each call. The rescue suffix takes precedence
        /// over the fixed-IP suffix, and a suffix disappears as soon as its mode is off.
        /// </summary>
        public void SetTitle(string fwver)
        {
            string ess = "ESW-R4180LK Update Wizard ";
            if (Gloval.GetInstance().IsRescueFlg)
            {
                ess += " 192.168.0.20 RESCUE MODE ";
            } else if (Gloval.GetInstance().IsFixIP())
            {
                ess += " Connect to a fixed IP address of " + Properties.Settings.Default.FixIPStr;
            }
            Gloval.GetInstance().MainWindowInstance.Title = ess;
            Log.GetInstance().Out(string.Format("Title[{0}]", Gloval.GetInstance().MainWindowInstance.Title), Log.Level.Info);
        }
        /// <summary>
        /// In fixed-IP mode, the background flag is copied into IsConnectDefIP on every tick, and
        /// the setter does nothing unless the value changed. Outside that mode, the status text is
        /// updated only while the end page is shown.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            try {
                // 固定IPモード
                if (Gloval.GetInstance().IsFixIP())
                {
                    // This copy is the only path shown by which IsConnectDefIP becomes true, so
                    // fixed-IP navigation waits on the background thread's flag.
                    IsConnectDefIP = BackGroundThread.IsConIP;
                    if (IsConnectDefIP)
                    {
                        AtdmConnectString = string.Format("ATDM1012({0}) ping sucess", Gloval.GetInstance().IpAddress);
                    } else
                    {
                        AtdmConnectString = string.Format("ATDM1012({0}) connettion lost ", Gloval.GetInstance().IpAddress);
                    }

                }
                else
                {
                    // Off fixed-IP mode the status text is left as it was on pages 0 to 3.
                    if (PageIndex == 4)
                    {
                        if (BackGroundThread.IsConIP)
                        {
                            AtdmConnectString = string.Format("ATDM1012({0}) ping sucess", Gloval.GetInstance().IpAddress);
                        }
                        else
                        {
                            AtdmConnectString = string.Format("ATDM1012({0}) booting... ", Gloval.GetInstance().IpAddress);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("dispatcherTimer_Tick Exception[{0}]", ex.Message), Log.Level.Debug);
            }
        }
        /// <summary>
        /// Page 0 and page 1 are tested in separate if statements, so after a move from 0 to 1 the
        /// page 1 logic runs in the same tick. The pages after that form one else-if chain.
        /// </summary>
        private void heatRunTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                //ワンボタンでAT-1012の探索開始
                if (PageIndex == 0)
                {
                    if (IsConnectDefIP)
                    {
                        // The counter restarts on leaving page 0, so page 1 counts its own ten
                        // seconds.
                        _heatCont = 0;
                        Log.GetInstance().Out(string.Format("ヒートランモードP0->P1 Connect[{0}]", IsConnectDefIP), Log.Level.Info);
                        Next();
                    }
                    else
                    {
                        _heatCont++;
                        Log.GetInstance().Out(string.Format("ヒートランモードP0でコネクション待ち[{0}]秒経過", _heatCont), Log.Level.Info);
                    }
                }
                // ファイルが存在したら次へ行くけれど
                if (PageIndex == 1)
                {
                    // Page 1 advances only after ten connected ticks in a row with a zip chosen,
                    // and a disconnected tick resets the count. For example, seven connected
                    // ticks, one drop, then ten more connected ticks before Next runs.
                    if (!string.IsNullOrEmpty(TargetZipFile))
                    {
                        if (!IsConnectDefIP){
                            Log.GetInstance().Out(string.Format("ヒートランモードZip指定画面で再コネクト待ち Con[{0}]", IsConnectDefIP), Log.Level.Info);
                            _heatCont = 0;
                        }
                        else
                        {
                            Log.GetInstance().Out(string.Format("ヒートランモードP1からP2実行 _heatCont[{0}](10秒でgo)", _heatCont), Log.Level.Info);
                            _heatCont++;
                            if (_heatCont >= 10)
                            {
                                _heatCont = 0;
                                Log.GetInstance().Out(string.Format("ヒートランモードP1->P2 Connect[{0}]", IsConnectDefIP), Log.Level.Info);
                                Next();
                            }
                        }
                    }
                    else
                    {
                        Log.GetInstance().Out(string.Format("ヒートランモードZipファイルが未選択[{0}]", PageIndex), Log.Level.Info);
                    }
                }
                else if (PageIndex == 2)
                {
                    Log.GetInstance().Out(string.Format("ATLかつヒートランの場合は自動で転送を開始[{0}]", 15 - _heatCont), Log.Level.Info);
                    _heatCont++;
                    // After ten ticks the counter restarts whether or not Next runs. Next is
                    // called only if the sorted device list has entries; otherwise another ten
                    // ticks pass before the next try.
                    if (_heatCont >= 10)
                    {
                        _heatCont = 0;
                        if (0 < PeripheralList.GetInstance().ruaListBeforeSorted.Count)
                        {
                            Next();
                        }
                    }
                }
                else if (PageIndex == 3)
                {
                    // Kept at 0 during the transfer, so the end page starts counting from zero.
                    _heatCont = 0;
                }
                //最終ページで再度
                else if (PageIndex == 4)
                {
                    // In cool-run mode, a result text containing "failed" stops the heat-run timer
                    // for good and leaves the failure on screen.
                    if (Gloval.GetInstance().IsCoolRun())
                    {
                        if (0 <= LastMsg.IndexOf("failed"))
                        {
                            Log.GetInstance().Out(string.Format("クールランモードで失敗を検出[{0}]", _heatCont), Log.Level.Info);
                            heatRunTimer.Stop();
                            return;
                        }
                    }
                    Log.GetInstance().Out(string.Format("ヒートランモードP4からP1実行[{0}]", 30 - this._heatCont), Log.Level.Info);
                    _heatCont++;
                    // After thirty ticks on the end page, Next wraps around to page 0 or 1 for
                    // another run.
                    if (_heatCont >= 30)
                    {
                        _heatCont = 0;
                        Next();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("heatRunTimer_Tick Exception[{0}]", ex.Message), Log.Level.Debug);
            }
        }

        /// <summary>
        /// The order matters. The page is set and navigated before the background thread starts,
        /// and IsExistArgZip is cleared before a command-line path is assigned, so that first
        /// validation skips the checksum. The flag is set only afterwards, and only if the file
        /// exists.
        /// </summary>
        public void Initialize()
        {
            try
            {
                Log.GetInstance().Out("MainWindowViewModel:Initialize()", Log.Level.Debug);
                SetTitle(string.Empty);
                IsConnectDefIP = false;
                SetGuideMessage();

                CanClose = false;
                PageIndex = 0;
                Navi.Navigate(_uriList[PageIndex]);
                // A background thread does not keep the process alive. A Thread object can be
                // started only once, and mBgThread is static and shared.
                mBgThread.IsBackground = true;
                mBgThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                mBgThread.Start();
                //引数チェック
                Gloval.GetInstance().IsExistArgZip = false;
                // Only the first command-line argument is used, and assigning it runs the full
                // setter, including model-name detection.
                if (App.CommandLineArgs != null)
                {
                    if (App.CommandLineArgs.Length != 0)
                    {
                        TargetZipFile = App.CommandLineArgs[0];
                        if (File.Exists(TargetZipFile))
                        {
                            Gloval.GetInstance().IsExistArgZip = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(ex.Message, Log.Level.Error);
            }
        }
        /// <summary>
        /// Does nothing while the overall bar's value differs from its maximum, for example 40 of
        /// 100 during a transfer. Both are 0 before any transfer and after TranceClose, so closing
        /// is allowed then.
        /// </summary>
        public void CloseCanceledCallback()
        {
            if (ProgressBar_Val2 != ProgressBar_Max2)
            {
                return;
            }
            // Away from the end page, a confirmation message goes through the Livet messenger. A
            // null Response counts as cancel.
            if (PageIndex != 4)
            {
                var message = new ConfirmationMessage("Exit?", "R4180LK Update Wizard", MessageBoxImage.Question, MessageBoxButton.OKCancel, "Confirm");

                this.Messenger.Raise(message);

                if (message.Response ?? false)
                {
                    Log.GetInstance().Out("[UserAct]AppExit", Log.Level.Info);
                    // CanClose is set before the close request. The request is posted through the
                    // UI dispatcher rather than raised inline.
                    CanClose = true;
                    DispatcherHelper.UIDispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        this.Messenger.Raise(new WindowActionMessage(WindowAction.Close, "WindowAction"));
                    }));
                }else
                {
                    Log.GetInstance().Out("[UserAct]AppExit Cancel", Log.Level.Info);
                }
            }
            else
            {
                Log.GetInstance().Out("[UserAct]AppExit", Log.Level.Info);
                CanClose = true;
                DispatcherHelper.UIDispatcher.BeginInvoke(
                new Action(() =>
                {
                    this.Messenger.Raise(new WindowActionMessage(WindowAction.Close, "WindowAction"));
                }));
            }
        }
        /// <summary>
        /// The tags are tested in order and the first match wins. Matching is case-sensitive, and a
        /// path with none of the tags gives "unknown".
        /// </summary>
        private void ZipName2ModelName(string ZipName)
        {
            if (0 <= ZipName.IndexOf("CHG4"))
            {
                Gloval.GetInstance().ModelName = "ESW-CHG4";
            }
            else if (0 <= ZipName.IndexOf("R4180LK"))
            {
                Gloval.GetInstance().ModelName = "ESW-R4180LK";
            }
            else if (0 <= ZipName.IndexOf("T4101-T4102"))
            {
                Gloval.GetInstance().ModelName = "ESW-T4101-T4102-T4106-T4107";
            }
            else
            {
                Gloval.GetInstance().ModelName = "unknown";
            }
        }
        #region RescueCommand
        ViewModelCommand _RescueCommand;

        public ViewModelCommand RescueCommand
        {
            get
            {
                if (_RescueCommand == null)
                {
                    _RescueCommand = new ViewModelCommand(Rescue, CanRescue);
                }
                return _RescueCommand;
            }
        }

        public bool CanRescue()
        {
            return true;
        }
            
        /// <summary>
        /// Only switching rescue mode on asks for confirmation; switching it off happens at once.
        /// </summary>
        public void Rescue()
        {
            if (!Gloval.GetInstance().IsRescueFlg)
            {
                var dr = MessageBox.Show(Gloval.GetInstance().MainWindowInstance, "Are you sure?", "R4180LK Update Wizard", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (dr != MessageBoxResult.OK)
                {
                    return;
                }

            }
            // Toggles the flag. The title, the guide text and NextCommand are refreshed afterwards
            // because each of them reads it.
            Gloval.GetInstance().IsRescueFlg = Gloval.GetInstance().IsRescueFlg ? false : true;
            Log.GetInstance().Out(string.Format("RescueMode CHange[{0}]", Gloval.GetInstance().IsRescueFlg), Log.Level.Info);
            SetTitle(string.Empty);
            SetGuideMessage();
            NextCommand.RaiseCanExecuteChanged();
        }

        #endregion


        #region CanselCommand
        ViewModelCommand _CanselCommand;

        public ViewModelCommand CanselCommand
        {
            get
            {
                if (_CanselCommand == null)
                {
                    _CanselCommand = new ViewModelCommand(Cansel, CanCansel);
                }
                return _CanselCommand;
            }
        }

        /// <summary>
        /// Disabled during the transfer page, so the cancel path cannot start a close mid-run.
        /// </summary>
        public bool CanCansel()
        {
            if (PageIndex == 3)
            {
                return false;
            }
            return true;
        }

        public void Cansel()
        {
            CloseCanceledCallback();
        }
        #endregion


        #region PrevCommand
        ViewModelCommand _PrevCommand;

        public ViewModelCommand PrevCommand
        {
            get
            {
                if (_PrevCommand == null)
                {
                    _PrevCommand = new ViewModelCommand(Prev, CanPrev);
                }
                return _PrevCommand;
            }
        }

        /// <summary>
        /// With the zip-creation option, Prev is allowed from pages 1 and 2. Without that option it
        /// is allowed only from page 2, and never when the zip came from the command line, because
        /// that case refuses pages below 3 and pages 3 and 4 are refused anyway.
        /// </summary>
        public bool CanPrev()
        {
            // PrevできないCase
            if (PageIndex == 3)//転送中は戻れない
            {
                return false;
            }
            else{
                if (0 <= Properties.Settings.Default.TechOption.IndexOf("CreateZIP"))
                {
                    if (PageIndex < 1)
                    {
                        return false;
                    }
                }
                else
                { 
                    if (PageIndex < 2)
                    {
                        return false;
                    }
                    if (Gloval.GetInstance().IsExistArgZip)
                    {
                        if (PageIndex < 3)
                        {
                            return false;
                        }
                    }
                }

                if (PageIndex == 4)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The decrement runs the PageIndex setter before navigating.
        /// </summary>
        public void Prev()
        {
            Log.GetInstance().Out(string.Format("[UserAct]Next[{0}]→[{1}]", PageIndex, PageIndex - 1), Log.Level.Info);
            PageIndex--;
            // Going below page 0 snaps back to 0 without navigating.
            if (PageIndex < 0)
            {
                PageIndex = 0;
            }
            else Navi.Navigate(_uriList[PageIndex]);
        }
        #endregion


        #region NextCommand
        ViewModelCommand _NextCommand;

        public ViewModelCommand NextCommand
        {
            get
            {
                if (_NextCommand == null)
                {
                    _NextCommand = new ViewModelCommand(Next, CanNext);
                }
                return _NextCommand;
            }
        }

        /// <summary>
        /// Page 1 needs a selected zip with no recorded errors. Page 2 needs, outside heat-run
        /// mode, a completed device check and at least one sorted device. Page 4 allows another
        /// round except in rescue mode or when the FixIP option is set.
        /// </summary>
        public bool CanNext()
        {
            // 固定IPで未接続ならWellcomeから先へは行けない
            if ((PageIndex == 0) && (Gloval.GetInstance().IsFixIP()))
            {
                if (!IsConnectDefIP)
                {
                    return false;
                }
            }
            if (PageIndex == 3)
            {
                return false;
            }
            if (PageIndex == 1)
            {
                if (string.IsNullOrEmpty(TargetZipFile))
                {
                    return false;
                }
                // null check
                if (HasErrors)
                {
                    return false;
                }
            }

            // ここからデバイス選択
            if (PageIndex == 2)
            {
                if (Gloval.GetInstance().IsHeatRun())
                {
                    return true;
                }
                
                // Heat-run mode returned true above, so these two tests apply only to interactive
                // use.
                if (!isDevChk)
                {
                    return false;
                }
                if (PeripheralList.GetInstance().ruaListBeforeSorted.Count == 0)
                {
                    return false;
                }
                Log.GetInstance().Out(string.Format("デバイス選択画面表示時の転送台数[{0}]", Gloval.GetInstance().PpCount), Log.Level.Info);
            }

            //最終画面に来たとき
            if (PageIndex == 4)
            {
                if (Gloval.GetInstance().IsRescueFlg)
                {
                    return false;
                }
                if (0 <= Properties.Settings.Default.TechOption.IndexOf("FixIP"))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The PageIndex setter runs for each value this method passes through, so the side effects
        /// of pages 1 and 2 fire even when Next skips past them.
        /// </summary>
        public void Next()
        {
            Log.GetInstance().Out(string.Format("[UserAct]Next[{0}]→[{1}]", PageIndex, PageIndex + 1), Log.Level.Info);
            PageIndex++;
            // Past the last page, the three device lists are cleared. The wizard restarts at page
            // 0 in fixed-IP mode, where it waits for the connection, and at page 1 otherwise.
            if (_uriList.Count <= PageIndex)
            {
                PeripheralList.GetInstance().ruaListBeforeSorted.Clear();
                PeripheralList.GetInstance().ruaListBeforeRecv.Clear();
                PeripheralList.GetInstance().afterListRecv.Clear();
                if (Gloval.GetInstance().IsFixIP())
                {
                    PageIndex = 0;
                }
                else 
                { 
                    PageIndex = 1;
                }
            }
            if (PageIndex == 1)
            {
                Gloval.GetInstance().IsNeedNvsDef = false;
                // With a command-line zip the file page is skipped. The zip is checked again, now
                // including the checksum, because the flag is set; a failure shows a modal error
                // and returns without navigating, leaving PageIndex at 1.
                if (Gloval.GetInstance().IsExistArgZip)
                {
                    Gloval.GetInstance().LocateWindowViewModel.InitialLocate();
                    // 入力エラーはダイアログでだす
                    if (!ZipFileNameCheck(TargetZipFile))
                    {
                        string error = string.Format("Next() Err[{0}]", Errors["TargetZipFile"]?[0]);
                        Gloval.GetInstance().MsgModalErr(error);
                        return;
                    }
                    //早送りしてしまうので
                    PageIndex = 2;
                }
            }
            if (PageIndex == 2)
            {
                // Puts the locate page URI back into the static list.
                _uriList[2] = new Uri("../Views/PageLocate.xaml", UriKind.Relative);
                // In fixed-IP mode the locate page is skipped: the device query runs here, and the
                // step to page 3 below starts the transfer in the same call.
                if (Gloval.GetInstance().IsFixIP())
                {
                    Gloval.GetInstance().IpAddress = Properties.Settings.Default.FixIPStr;
                    SetTitle(string.Empty);
                    if (PeripheralList.GetInstance().ruaListBeforeSorted.Count == 0){
                        Log.GetInstance().Out(string.Format("トポロジ再取得開始 Count[{0}]", PeripheralList.GetInstance().ruaListBeforeSorted.Count), Log.Level.Info);
                        // The version tail is stored before the query because SetZipInVer below
                        // reads it.
                        Gloval.GetInstance().ZipVerion = CMD.Right(Path.GetFileNameWithoutExtension(Gloval.VmInstance.TargetZipFile), 11);
                        // ここで1012に問い合わせる
                        int ruaCount = GetTopologyBefore(Gloval.GetInstance().IpAddress);
                        // No device is found, or the query failed, or a device was rejected for
                        // its boot revision. In all these cases the wizard steps back to page 1
                        // without navigating.
                        if (ruaCount == 0)
                        {
                            Log.GetInstance().Out(string.Format("ATDM1012[{0}](FixIP)には現在1台もRUAが接続されていない", Gloval.GetInstance().IpAddress), Log.Level.Info);
                            PageIndex--;
                            return;
                        }
                        // FirstRuaCount is 0 before the first query, so the first successful query
                        // always stores its count and steps back; the next Next must then see the
                        // same count. For example, the first query finds 3, which is stored, and
                        // the wizard steps back. A second query of 3 continues, while 2 or 4 steps
                        // back again and the stored 3 stays.
                        if (Gloval.VmInstance.FirstRuaCount < ruaCount)
                        {
                            Log.GetInstance().Out(string.Format("RUA初回接続台数[{0}台]->[{1}台]", Gloval.VmInstance.FirstRuaCount, ruaCount), Log.Level.Info);
                            Gloval.VmInstance.FirstRuaCount = ruaCount;
                            PageIndex--;
                            return;
                        }
                        else if (Gloval.VmInstance.FirstRuaCount != ruaCount)
                        {
                            Log.GetInstance().Out(string.Format("RUA接続台数[{0}台]!=[{1}台](リトライ)", Gloval.VmInstance.FirstRuaCount, ruaCount), Log.Level.Info);
                            PageIndex--;
                            return;
                        }
                        // ここに来る前にZipverだけセットしておいて比較する
                        Gloval.VmInstance.SetZipInVer();
                        // ここのタイミングでZipCheckをかけてpip_insを判定する
                        PeripheralList.GetInstance().ZipCheck(Gloval.VmInstance.TargetZipFile, Gloval.GetInstance().IsOverwrite);
                        Log.GetInstance().Out(string.Format("トポロジ再取得終了 Count[{0}]", PeripheralList.GetInstance().ruaListBeforeSorted.Count), Log.Level.Info);
                    }
                    // From page 2 straight to page 3, so the transfer check below runs in the same
                    // call.
                    PageIndex++;
                }
            }
            if (PageIndex == 3)
            {
                Log.GetInstance().Out(string.Format("転送開始直前の転送台数[{0}]", Gloval.GetInstance().PpCount), Log.Level.Info);
                // TranceOpen returns at its first await, so the navigation below runs while the
                // transfer continues.
                TranceOpen();
            }
            if(PageIndex == 4){
                // Arriving at the end page clears the locate display's device list.
                Gloval.GetInstance().LocateWindowViewModel.ClearDeviceList();
            }

            Navi.Navigate(_uriList[PageIndex]);
        }
        #endregion

        #region FileSelectCommand
        ViewModelCommand _FileSelectCommand;

        public ViewModelCommand FileSelectCommand
        {
            get
            {
                if (_FileSelectCommand == null)
                {
                    _FileSelectCommand = new ViewModelCommand(FileSelect, CanFileSelect);
                }
                return _FileSelectCommand;
            }
        }

        public bool CanFileSelect()
        {
            return true;
        }

        /// <summary>
        /// On OK, assigning TargetZipFile runs the full validation in its setter. Cancel leaves the
        /// current path unchanged.
        /// </summary>
        public void FileSelect()
        {
            CommonOpenFileDialog cofd = new CommonOpenFileDialog(
               "firmware file");
            // 既存のパッケージがあればそのフォルダから開く
            if (File.Exists(TargetZipFile))
                cofd.DefaultDirectory = Path.GetDirectoryName(Path.GetFullPath(TargetZipFile));
            CommonFileDialogFilter filter = new CommonFileDialogFilter();
            filter.DisplayName = "ATW Archive";
            filter.Extensions.Add("zip");
            cofd.Filters.Add(filter);
            // The dialog is modal, so this call blocks the UI thread until the user closes it.
            if (CommonFileDialogResult.Ok == cofd.ShowDialog())
            {
                TargetZipFile = cofd.FileName;
            }
        }

        #endregion

        // ZIP内のファイル一覧(カンマ区切り)から部位ごとのバージョンを取り出す
        // index 1:MCU 2:SUB/495Fp 3:FPGA 4,5:195Fp
        public string GetZipDtlVerion(string binAry, int index)
        {
            // The version is the third underscore field of the bare file name, so
            // "pkg_MCU_0102.bin" gives "0102". The trailing comma in ZipInModel leaves an empty
            // last element, which matches no tag.
            string[] binList = binAry.Split(',');
            // T4101系は先頭ファイルのバージョンで代表する
            if (0 <= binList[0].IndexOf("T4101"))
            {
                // A first entry with this tag short-cuts the search, and the index is ignored.
                return Path.GetFileNameWithoutExtension(binList[0]).Split('_')[2];
            }
            // The first entry in list order whose name contains the tag for the index wins.
            // Indices 4 and 5 share a tag, and any other index falls through to Const.VerNone.
            foreach (string binFile in binList)
            {
                bool isHit = false;
                switch (index)
                {
                    case 1:
                        isHit = (0 <= binFile.IndexOf("MCU"));
                        break;
                    case 2:
                        isHit = (0 <= binFile.IndexOf("SUB")) || (0 <= binFile.IndexOf("495Fp"));
                        break;
                    case 3:
                        isHit = (0 <= binFile.IndexOf("FPGA"));
                        break;
                    case 4:
                    case 5:
                        isHit = (0 <= binFile.IndexOf("195Fp"));
                        break;
                }
                if (isHit)
                {
                    return Path.GetFileNameWithoutExtension(binFile).Split('_')[2];
                }
            }
            return Const.VerNone;
        }

        public bool isATL()
        {
            return 0 <= Gloval.GetInstance().ModelName.IndexOf("R4180LK");
        }

        // ZIPに含まれるバージョンを比較用の計画リストへセットする
        public bool SetZipInVer()
        {
            // Reads ZipInModel from the last ZipFileNameCheck and ZipVerion, which Next sets just
            // before calling this method.
            string mcuVer = GetZipDtlVerion(ZipInModel, 1);
            string subVer = GetZipDtlVerion(ZipInModel, 2);
            string fpgaVer = GetZipDtlVerion(ZipInModel, 3);
            string fpVer = GetZipDtlVerion(ZipInModel, 4);
            PeripheralRow zipRow = new PeripheralRow("ZipVer", "", "", "");
            // The same part version fills both of the last two slots, because indices 4 and 5
            // share a tag.
            zipRow.AddVer(Gloval.GetInstance().ZipVerion, mcuVer, subVer, fpgaVer, fpVer, fpVer);
            // Cleared so the plan list holds only this one row.
            PeripheralList.GetInstance().planList.Clear();
            PeripheralList.GetInstance().planList.Add(zipRow);
            return true;
        }

        #region RefreshCommand
        ViewModelCommand _RefreshCommand;

        public ViewModelCommand RefreshCommand
        {
            get
            {
                if (_RefreshCommand == null)
                {
                    _RefreshCommand = new ViewModelCommand(Refresh, CanRefresh);
                }
                return _RefreshCommand;
            }
        }

        public bool CanRefresh()
        {
            return true;
        }

        /// <summary>
        /// A count that differs from the stored FirstRuaCount fails without comparing versions.
        /// Otherwise the result is whatever PeripheralList.CheckListVer reports.
        /// </summary>
        public void Refresh()
        {
            LastMsg = "cheking...";
            NextMsg = "";
            int ruaCount = GetTopologyAfter();
            // GetTopologyAfter returns 0 on any connection or reply failure, so such failures show
            // up here as a count mismatch.
            if (ruaCount != FirstRuaCount)
            {
                LastMsg = "Firmware update failed";
                Log.GetInstance().Out(string.Format("開始時と終了時でRUAの接続台数が違う[{0}台]->[{1}台]", FirstRuaCount,ruaCount), Log.Level.Error);
            }else if(PeripheralList.GetInstance().CheckListVer())
            {
                LastMsg = "Update was successfully completed";
            }
            else
            {
                LastMsg = "Firmware update failed";
            }
        }
        /// <summary>
        /// Works in two phases. The device list is read over one connection, which is closed before
        /// the versions are fetched, because GetRuVer opens its own connection for each device.
        /// </summary>
        public int GetTopologyAfter()
        {
            Log.GetInstance().Out(string.Format("GetTopologyAfter[{0}] Start", Gloval.GetInstance().IpAddress), Log.Level.Info);
            try
            {
                PortModel pm = new PortModel();
                bool ret = pm.Open(
                    Gloval.GetInstance().IpAddress,
                    Properties.Settings.Default.Port,
                    Properties.Settings.Default.SockTimeOut + 5000);
                if (!ret)
                {
                    String errMsg = string.Format("Connect Error[{0}]({1})", Gloval.GetInstance().IpAddress, Properties.Settings.Default.Port);
                    Gloval.GetInstance().MsgModalErr(errMsg);
                    pm.Close();
                    return 0;
                }

                // The reply must be confirmed by SyncSendRcvCE. On failure the received text is
                // only logged, and 0 devices are reported.
                string cmd = "g_peripheral_info O 0000 00 NC C0, \r";
                if (!pm.SyncSendRcvCE(cmd))
                {
                    string snd = string.Format("{0}", pm.RecvStr);
                    Log.GetInstance().Out(snd, Log.Level.Debug);
                    pm.Close();
                    return 0;
                }
                // The reply is split into lines on CR, and the after-list is cleared so it holds
                // only this query's devices.
                string[] aRslt = pm.RecvStr.Split('\r');
                PeripheralList.GetInstance().afterListRecv.Clear();

                //コマンドの戻りを行単位で配列に入れる
                foreach (string line in aRslt)
                {
                    // A line is kept only if it has at least five comma fields and its first field
                    // has at least five space-separated words, with the fifth comma field not "0"
                    // and the fifth word equal to "C0". The log labels name fields 1, 3, 5 and 6
                    // as serial, version, topology and MAC.
                    if (line.Length < 2) continue;//最後の「\r」対策
                    string[] comma = line.Split(',');//戻りを「,」で分割
                    string[] space = comma[0].Split(' ');//前文字をスペースで分割

                    if (comma.Length < 5) continue;
                    if (space.Length < 5) continue;
                    if ((comma[4] == "0") || (space[4] != "C0"))
                    {
                        Log.GetInstance().Out(string.Format("非接続(after)：[{0}]", line), Log.Level.Debug);
                        continue;
                    }
                    Log.GetInstance().Out(string.Format("接続(after)：[{0}]", line), Log.Level.Debug);
                    Log.GetInstance().Out(string.Format("トポロジ番号：[{0}]", comma[5]), Log.Level.Debug);
                    Log.GetInstance().Out(string.Format("MAC：[{0}]", comma[6]), Log.Level.Debug);
                    Log.GetInstance().Out(string.Format("バージョン：[{0}]", comma[3]), Log.Level.Debug);
                    Log.GetInstance().Out(string.Format("SerialNo：[{0}]", comma[1]), Log.Level.Debug);
                    PeripheralList.GetInstance().afterListRecv.Add(new PeripheralRow(
                        comma[5],
                        comma[6],
                        comma[3],
                        comma[1]));
                }

                pm.Close();
                foreach (PeripheralRow data in PeripheralList.GetInstance().afterListRecv)
                {
                    string[] ruVer = GetRuVer(data.Topology);
                    // Quoted values sit at odd indices after splitting on '"'; for example, 'a "x"
                    // b "y"' puts "x" at 1 and "y" at 3. GetRuVer's one-element default and its
                    // empty array both fail this length test, so such devices keep their row
                    // without version details.
                    if (10 < ruVer.Length)
                    {
                        PeripheralList.GetInstance().AddAfterVer(
                            data.Topology,
                            ruVer[1],
                            ruVer[3],
                            ruVer[5],
                            ruVer[7],
                            ruVer[9],
                            ruVer[11]);
                    }
                }
                // The count of listed devices, whether or not versions were added for them.
                return PeripheralList.GetInstance().afterListRecv.Count;
            }
            catch (Exception ex)
            {
                // Any exception shows a modal error, and 0 is returned.
                string errMsg = string.Format("[{0}]", ex.Message);
                Gloval.GetInstance().MsgModalErr(errMsg);
            }
            return 0;
        }

        public string[] GetRuVer(string aTopology)
        {
            // The default result when no reply is parsed. It is a single element, and the callers'
            // length tests treat it as no version data.
            string[] ret = { "000.0000.000" };
            Log.GetInstance().Out(string.Format("GetRuVer[{0}]", aTopology), Log.Level.Info);
            try
            {
                PortModel pm = new PortModel();
                bool Ret = pm.Open(
                    Gloval.GetInstance().IpAddress,
                    Properties.Settings.Default.Port,
                    Properties.Settings.Default.SockTimeOut+5000);
                if (Ret)
                {
                    // Three commands are sent in order over one connection. Only the first reply
                    // is returned. The second is checked only for send success, and the third
                    // decides whether the device is rejected.
                    string cmd = string.Format("gveri O {0} C1 NC \r", aTopology);
                    if (!pm.SyncSend(cmd))
                    {
                        string snd = string.Format("{0}", pm.RecvStr);
                        Gloval.GetInstance().MsgModalErr(snd);
                    }
                    else
                        ret = pm.RecvStr.Split('"');
                    // A failed send here is only logged, and the reply of the first command is
                    // kept as the result.
                    cmd = string.Format("upsby O {0} C1 NC 0 \r", aTopology);
                    if (!pm.SyncSend(cmd))
                    {
                        Log.GetInstance().Out(string.Format("upsby[{0}]", aTopology), Log.Level.Error);
                    }
                    cmd = string.Format("btver O {0} C1 NC \r", aTopology);
                    if (!pm.SyncSend(cmd))
                    {
                        Log.GetInstance().Out(string.Format("btver[{0}]", aTopology), Log.Level.Error);
                    }
                    else{
                        // ブートローダのリビジョンが8未満なら旧バージョン
                        string[] tmp = pm.RecvStr.Split('"');
                        // The last two characters of the first quoted value are the revision. A
                        // value ending in "07" gives 7 and is rejected, while "12" gives 12 and
                        // passes. Text that does not parse leaves revision at -1 and also counts
                        // as old.
                        string tmpVer = tmp[1].Substring(tmp[1].Length-2,2);
                        bool isNewRevision = false;
                        int revision = -1;
                        if (int.TryParse(tmpVer, out revision))
                        {
                            //(L4.05.006)
                            if (8 <= revision)
                            {
                                isNewRevision = true;
                            }
                        }
                        if (!isNewRevision)
                        {
                            Gloval.GetInstance().MsgModalErr(string.Format("[{0}({1})] is an older version", tmp[1], aTopology));
                            pm.Close();
                            // An empty array is the rejection signal, and GetTopologyBefore stops
                            // the whole query when it receives one.
                            return new string[0];
                        }
                    }

                    pm.Close();
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("[{0}]", ex.Message);
                Gloval.GetInstance().MsgModalErr(errMsg);
            }
            return ret;
        }

        // 転送前にトポロジ情報を取得する
        public int GetTopologyBefore(string aIP)
        {
            // Unlike GetTopologyAfter, this method calls GetRuVer for each device while its own
            // connection is still open, so a second connection is opened during each of those
            // calls.
            Log.GetInstance().Out(string.Format("GetTopologyBefore [{0}]", aIP), Log.Level.Info);
            try
            {
                PortModel pm = new PortModel();
                bool ret = pm.Open(
                    aIP,
                    Properties.Settings.Default.Port,
                    Properties.Settings.Default.SockTimeOut + 5000);
                if (!ret)
                {
                    String errMsg = string.Format("Connect Error[{0}]({1})", aIP, Properties.Settings.Default.Port);
                    Gloval.GetInstance().MsgModalErr(errMsg);
                    pm.Close();
                    return 0;
                }

                string cmd = "g_peripheral_info O 0000 00 NC C0, \r";
                if (!pm.SyncSendRcvCE(cmd))
                {
                    string snd = string.Format("{0}", pm.RecvStr);
                    Log.GetInstance().Out(snd, Log.Level.Debug);
                    pm.Close();
                    return 0;
                }
                string[] aRslt = pm.RecvStr.Split('\r');

                // Both lists are cleared so only this query's devices remain. ruaListBeforeSorted
                // is not touched here.
                PeripheralList.GetInstance().ruaListBeforeRecv.Clear();
                // リストのまとめはZip展開時に(1)へ移動した。
                PeripheralList.GetInstance().ruaListBeforeBind.Clear();

                //コマンドの戻りを行単位で配列に入れる
                foreach (string line in aRslt)
                {
                    if (line.Length < 2) continue;//最後の「\r」対策
                    string[] comma = line.Split(',');//戻りを「,」で分割
                    string[] space = comma[0].Split(' ');//前文字をスペースで分割
                    if (comma.Length < 5) continue;
                    if (space.Length < 5) continue;
                    
                    if ((comma[4] == "0") || (space[4] != "C0"))
                    {
                        Log.GetInstance().Out(string.Format("非接続：[{0}]", line), Log.Level.Debug);
                        continue;
                    }
                    Log.GetInstance().Out(string.Format("接続：[{0}]", line), Log.Level.Debug);
                    Log.GetInstance().Out(string.Format("トポロジ番号：[{0}]", comma[5]), Log.Level.Debug);
                    Log.GetInstance().Out(string.Format("MAC：[{0}]", comma[6]), Log.Level.Debug);
                    Log.GetInstance().Out(string.Format("バージョン：[{0}]", comma[3]), Log.Level.Debug);
                    Log.GetInstance().Out(string.Format("SerialNo：[{0}]", comma[1]), Log.Level.Debug);
                    PeripheralList.GetInstance().ruaListBeforeRecv.Add(new PeripheralRow(
                        comma[5],
                        comma[6],
                        comma[3],
                        comma[1]));

                    // An empty result from GetRuVer, meaning an older boot revision, ends the
                    // query with 0. Next treats that as no devices and steps back to page 1.
                    string[] ruVer = GetRuVer(comma[5]);
                    if (ruVer.Length == 0)
                    {
                        Log.GetInstance().Out(string.Format("RUA0台又はBL非対応[{0}]", ruVer.Length), Log.Level.Debug);
                        pm.Close();
                        return 0;
                    }
                    // Versions are recorded only when six quoted values came back; otherwise the
                    // device stays listed without them.
                    if (10 < ruVer.Length)
                    {
                        PeripheralList.GetInstance().AddVer(
                            comma[5],
                            ruVer[1],
                            ruVer[3],
                            ruVer[5],
                            ruVer[7],
                            ruVer[9],
                            ruVer[11]);
                    }
                }
                pm.Close();
                // The count of devices in the before-list, which Next compares against
                // FirstRuaCount.
                return PeripheralList.GetInstance().ruaListBeforeRecv.Count;
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("[{0}]", ex.Message);
                Gloval.GetInstance().MsgModalErr(errMsg);
            }
            return 0;
        }
        #endregion
    }
}
