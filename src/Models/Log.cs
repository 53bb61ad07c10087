/*
 * Writes application log messages through log4net behind a single shared instance, and mirrors the
 * latest message into a change-notifying property on the WPF UI thread. Out and LogFileOnly route
 * by level to the same logger, and only Out also updates lastmsg. LogDelate reads the retention
 * setting from the log4net configuration section, records the active log file path and prunes old
 * files. ErrSnap copies that recorded file, so it has something to copy only after LogDelate has
 * found a file appender. CoreDumpLogDelate separately prunes the copies that ErrSnap leaves in the
 * temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;

using log4net;
using log4net.Repository;
using log4net.Appender;

namespace R4180LkUpdateWzd.Models {
    // log4net によるログ出力
    public sealed class Log : Livet.NotificationObject {
        #region ロガー取得
        // インスタンス
        private static Log _Instance = new Log();

        // Loggerの取得
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns the one instance created when the class is first used; the private constructor
        /// keeps other code from creating more.
        /// </summary>
        public static Log GetInstance() {
            return _Instance;
        }

        private Log() {
        }

        // ログレベル
        public enum Level {
            /// <summary>
            /// Values map one-to-one onto the log4net Debug, Info and Error calls in Out and
            /// LogFileOnly; any other cast value falls back to Debug.
            /// </summary>
            Debug = 0,// デバッグ  
            Info = 1, // 通知      
            Error = 2 // エラー    
        }
        #endregion

        #region プロパティ
        /// <summary>
        /// Path of the active log4net file appender, filled in by LogDelate; it stays null until
        /// then, and setting it raises no change notification.
        /// </summary>
        private string _CurrentLogFile;
        public string CurrentLogFile {
            get {
                return this._CurrentLogFile;
            }
            set {
                if (_CurrentLogFile == value) return;
                _CurrentLogFile = value;
            }
        }

        private string _lastmsg;
        public string lastmsg {
            get {
                return this._lastmsg;
            }
            set {
                // The update runs synchronously on the WPF application dispatcher so bound UI
                // elements receive the change on their own thread; the caller waits until it is
                // applied, and an unchanged value raises no notification.
                System.Windows.Application.Current.Dispatcher.Invoke(
                    new Action(
                        () => {
                            if (_lastmsg == value) return;
                            this._lastmsg = value;
                            RaisePropertyChanged("lastmsg");
                        }
                    )
                 );
            }
        }
        #endregion

        #region ログ出力メソッド
        /// <summary>
        /// Logs at the chosen level first and then publishes the text to lastmsg, so a failure in
        /// the UI update still leaves the message in the log file. Any exception is only written to
        /// the debugger output, so callers never see logging failures.
        /// </summary>
        public void Out(string aStr, Level aLvl = Level.Debug) {
            try {
                switch (aLvl) {
                    case Level.Debug: logger.Debug(aStr); break;
                    case Level.Info: logger.Info(aStr); break;
                    case Level.Error: logger.Error(aStr); break;
                    default: logger.Debug(aStr); break;
                }
                lastmsg = aStr;
            }
            catch (Exception e) {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Same level routing as Out, but lastmsg is left untouched, for messages that should not
        /// reach the UI.
        /// </summary>
        public void LogFileOnly(string aStr, Level aLvl = Level.Debug) {
            try {
                switch (aLvl) {
                    case Level.Debug: logger.Debug(aStr); break;
                    case Level.Info: logger.Info(aStr); break;
                    case Level.Error: logger.Error(aStr); break;
                    default: logger.Debug(aStr); break;
                }
            }
            catch (Exception e) {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }

        // エラー発生時にエラーログを作成する。
        public void ErrSnap() {
            try {
                // The name combines the user temp folder, the application name and the current
                // time, and ends in .errlog so CoreDumpLogDelate can find it and age it out later.
                string DestinationPath = System.IO.Path.GetTempPath() +
                    "R4180LkUpdateWzd-" + DateTime.Now.ToString("yyyyMMdd-Hmmss") + ".errlog"
                    ;
                // CurrentLogFile is null until LogDelate has run, and Copy without overwrite fails
                // if the destination already exists; either failure is caught below and only
                // traced.
                System.IO.File.Copy(CurrentLogFile, DestinationPath);
            }
            catch (Exception e) {
                System.Diagnostics.Debug.WriteLine(e.Message);

            }
        }

        // コアダンプログ削除
        public void CoreDumpLogDelate() {
            try {
                Stopwatch sw = Stopwatch.StartNew();
                string Path = System.IO.Path.GetTempPath();
                // Copies are kept for seven days: the cutoff is midnight seven days before today,
                // so a copy last written eight days ago is deleted while one written six days ago
                // stays.
                int keepDays = 7; // errlogファイル保持期間(日)
                // 設定の日数より以前のファイルを削除
                if (!string.IsNullOrEmpty(Path)) {
                    DirectoryInfo OpDir = new DirectoryInfo(Path);
                    foreach (FileInfo Opfi in OpDir.GetFiles()) {
                        string ext = System.IO.Path.GetExtension(Opfi.Name);
                        // Only files with the .errlog extension whose names contain the
                        // application name are candidates, so other files in the temp folder are
                        // left alone.
                        if (ext == ".errlog") {
                            string name = Opfi.Name;
                            if (0 <= name.IndexOf("R4180LkUpdateWzd")) {
                                if (Opfi.LastWriteTime < DateTime.Today.AddDays(-keepDays)) {
                                    Out(string.Format("errlog: Delete[{0}]", Opfi.Name), Log.Level.Debug);
                                    Opfi.Delete();
                                }
                            }
                        }
                    }
                }
                // The elapsed time of the whole scan is logged; any exception, such as a file that
                // cannot be deleted, ends the scan for the remaining files and is logged at Debug
                // level instead of being thrown.
                Out(string.Format("CoreDumpLogDelate [{0}]ms", sw.ElapsedMilliseconds), Log.Level.Debug);
            }
            catch (Exception e) {
                Out(string.Format("CoreDumpLogDelate Error[{0}]", e.Message), Log.Level.Debug);
            }
        }

        // ログの保持期間を超えているものを削除する
        public void LogDelate() {
            try {
                string Path = string.Empty;
                // app.configからログファイル保存期間と出力ファイルパス取得
                int keepDays = 999;
                // The cast expects the section as an XmlElement; a missing section leaves confDoc
                // null, and the whole cleanup then ends in the catch below.
                XmlElement confDoc = (XmlElement)System.Configuration.ConfigurationManager.GetSection("log4net");
                // Each appender element is searched for a KeepDays child; the first appender that
                // yields a value other than 999 ends the search, so a configured value of 999
                // keeps looking at later appenders.
                XmlNodeList appenders = confDoc.SelectNodes("appender");
                foreach (XmlNode item in appenders) {
                    XmlNodeList Parameter = item.ChildNodes; // param要素を取得
                    foreach (XmlNode param in Parameter) {
                        if (param.Name == "KeepDays") {
                            // A non-numeric value leaves keepDays unchanged: KeepDays "30" sets
                            // 30, while "abc" keeps 999 and the search moves on.
                            keepDays = int.TryParse(param.InnerText, out int days) ? days : keepDays;
                            Out(string.Format("LOG: keep Days[{0}]", keepDays), Log.Level.Debug);
                            break;
                        }
                    }
                    if (keepDays != 999) {
                        break;
                    }
                }
                // ログリポジトリを取得, ログ出力を取得
                ILoggerRepository[] rep = LogManager.GetAllRepositories();
                // The first FileAppender found in any repository decides both the recorded current
                // log file and the folder to prune; the outer loop stops once a folder is known.
                foreach (ILoggerRepository Repository in rep) {
                    foreach (IAppender repApp in Repository.GetAppenders()) {
                        FileAppender fApp = repApp as FileAppender;
                        if (fApp != null) {
                            CurrentLogFile = fApp.File;
                            Path = System.IO.Path.GetDirectoryName(fApp.File);
                            Out(string.Format("LOG: Output Current[{0}]", CurrentLogFile), Log.Level.Debug);
                            break;
                        }
                    }
                    if (!string.IsNullOrEmpty(Path)) {
                        break;
                    }
                }

                // 設定の日数より以前のファイルを削除
                if (!string.IsNullOrEmpty(Path)) {
                    // Every file in the log folder is compared against the cutoff, whatever its
                    // name or extension; with KeepDays 30, files last written before midnight 30
                    // days ago are removed.
                    DirectoryInfo OpDir = new DirectoryInfo(Path);
                    foreach (FileInfo Opfi in OpDir.GetFiles()) {
                        if (Opfi.LastWriteTime < DateTime.Today.AddDays(-keepDays)) {
                            Out(string.Format("LOG: Delete[{0}]", Opfi.Name), Log.Level.Debug);
                            Opfi.Delete();
                        }
                    }
                }
            }
            catch (Exception e) {
                System.Diagnostics.Debug.WriteLine(e.Message);
            }
        }
        #endregion
    }
}
