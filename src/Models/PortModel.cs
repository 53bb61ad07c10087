/*
 * Manages one TCP connection to a device and exchanges ASCII commands and replies over it. Open
 * builds the TcpClient and NetworkStream and sets isCon; every send method writes to NetStream, so
 * each needs a successful Open first, and Close disposes both and clears them. The SyncSend
 * overloads and SyncSendRcvCE store the reply in RecvBuffer and RecvStr, shared state that each
 * call overwrites, and treat any reply containing "NAK" as a failure. Traffic is logged through
 * the shared Log instance, in more detail when the DtlLog setting is on.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using R4180LkUpdateWzd.Properties;

namespace R4180LkUpdateWzd.Models {
    public class PortModel : Livet.NotificationObject {

        public TcpClient TcpObj {
            get;
            set;
        }

        public NetworkStream NetStream {
            get;
            set;
        }

        /// <summary>
        /// Backing value for isCon; it is public, so writing it directly skips the change
        /// notification that isCon raises.
        /// </summary>
        public bool _isCon {
            get;
            set;
        }

        public string RecvStr {
            get;
            set;
        }

        /// <summary>
        /// Raises a notification only on a real change, so bound views update once per connect or
        /// disconnect.
        /// </summary>
        public bool isCon {
            get {
                return this._isCon;
            }
            set {
                if (this._isCon == value) return;
                this._isCon = value;
                RaisePropertyChanged("isCon");
            }
        }

        private bool _isSendLog;
        /// <summary>
        /// Turns on per-call logging in Send; Open copies the DtlLog setting into it on each
        /// successful connect.
        /// </summary>
        public bool isEnableSendLog {
            get {
                return this._isSendLog;
            }
            set {
                if (this._isSendLog == value) return;
                this._isSendLog = value;
            }
        }

        // コンストラクタ
        public PortModel() {
        }

        /// <summary>
        /// Reports the client's own Connected flag, which reflects the last socket operation rather
        /// than a live probe; it is false when no client exists.
        /// </summary>
        public bool Connected() {
            try {
                if (TcpObj == null) return false;
                return TcpObj.Connected;
            }
            catch (Exception e) {
                Log.GetInstance().Out("Connected" + e.Message, Log.Level.Error);
            }
            return false;
        }

        /// <summary>
        /// The stream is closed before the client that owns it, and both references are nulled so a
        /// later Close skips disposal and Connected returns false. isCon is cleared even if
        /// disposal throws, so the result is always false.
        /// </summary>
        public bool Close() {
            try {
                if (NetStream != null) {
                    NetStream.Close();
                    NetStream.Dispose();
                    NetStream = null;
                }
                if (TcpObj != null) {
                    TcpObj.Close();
                    TcpObj.Dispose();
                    TcpObj = null;
                    Log.GetInstance().Out(String.Format("TCPソケットを正常にCLOSE"), Log.Level.Debug);
                }
            }
            catch (Exception e) {
                Log.GetInstance().Out(e.Message, Log.Level.Error);
            }
            this.isCon = false;
            return this.isCon;
        }

        /// <summary>
        /// aTimeOut applies to sends and receives on the socket and stream, while the connect
        /// itself is bounded by the ConnectionTimeOut setting.
        /// </summary>
        public bool Open(string aIP, int aPort, int aTimeOut) {
            var sw = Stopwatch.StartNew();

            try {
                Log.GetInstance().Out(String.Format("TCP Open Start [{0}:{1}] TO[{2}]", aIP, aPort, Settings.Default.ConnectionTimeOut), Log.Level.Debug);
                TcpObj = new TcpClient();
                TcpObj.ReceiveTimeout = aTimeOut;
                TcpObj.SendTimeout = aTimeOut;
                // Connecting asynchronously lets the wait be capped: if the task is still pending
                // after ConnectionTimeOut ms, the client is closed and the timeout becomes an
                // exception handled below.
                var task = TcpObj.ConnectAsync(aIP, aPort); // 非同期的にコネクト
                if (!task.Wait(Settings.Default.ConnectionTimeOut)) {
                    TcpObj.Close();
                    throw new Exception(String.Format("[{0}:{1}] Connection TIMEOUT[{2}]ms", aIP, aPort, Settings.Default.ConnectionTimeOut));
                }
                // The stream gets the same timeouts as the client because all reads and writes go
                // through the stream.
                NetStream = TcpObj.GetStream();
                NetStream.ReadTimeout = aTimeOut;
                NetStream.WriteTimeout = aTimeOut;
                isCon = true;
                isEnableSendLog = Settings.Default.DtlLog;
            }
            catch (Exception e) {
                // Any failure, including the timeout above, tears down whatever was created, logs
                // the inner exception when there is one, and leads to a false result.
                Close();
                string LogStr = string.Empty;
                if (e.InnerException != null) {
                    LogStr = string.Format("Open() Err [{0}]\n [{1}]\n [{2}] TimeOut[{3}]ms",
                        e.Message, e.InnerException.Message, e.ToString(), Settings.Default.ConnectionTimeOut);
                }
                else {
                    LogStr = String.Format("Open() Err {0}", e.Message);
                }
                Log.GetInstance().Out(LogStr, Log.Level.Info);
                isCon = false;
                // コネクションタイムアウト時間内でBREAKしたら、時間いっぱいまで待たんかい
                if (sw.ElapsedMilliseconds < Settings.Default.ConnectionTimeOut) {
                    Log.GetInstance().Out(String.Format("コネクションタイムアウト前に接続例外 [{0}]ms間TCPを停止", Settings.Default.ConnectionTimeOut - sw.ElapsedMilliseconds), Log.Level.Debug);
                    System.Threading.Thread.Sleep((int)(Settings.Default.ConnectionTimeOut - sw.ElapsedMilliseconds));
                }
            }
            return this.isCon;
        }

        /// <summary>
        /// Writes without waiting for a reply and returns true unless the stream throws. When
        /// logging is enabled, at most the first five bytes are shown as ASCII.
        /// </summary>
        public bool Send(byte[] buffer, int offset, int size) {
            var sw = Stopwatch.StartNew();
            NetStream.Write(buffer, offset, size);
            var str = Encoding.ASCII.GetString(buffer, offset, Math.Min(5, size));
            if (this.isEnableSendLog) {
                Log.GetInstance().Out(String.Format("Send()len[{0}] [{1}]ms [{2}]", size, sw.ElapsedMilliseconds, str), Log.Level.Info);
                Log.GetInstance().Out(String.Format("sned:{0}", Util.ToHexString(buffer, size) ), Log.Level.Info);
            }
            return true;
        }

        /// <summary>
        /// Raw bytes of the most recent reply, replaced on every receive; in SyncSendRcvCE it holds
        /// only the last chunk read.
        /// </summary>
        public byte[] RecvBuffer;

        /// <summary>
        /// Sends a binary buffer and waits for a single reply read of up to 512 bytes; a reply
        /// containing "NAK" returns false.
        /// </summary>
        public bool SyncSend(byte[] buffer) {
            int size = buffer.Length;
            RecvStr = String.Empty;
            NetStream.ReadTimeout = 1000;
            NetStream.Write(buffer, 0, size);
            var sw = Stopwatch.StartNew();

            // Only the first 54 bytes are rendered as text for the log; the full buffer is logged
            // as hex only when DtlLog is set.
            var str = Encoding.ASCII.GetString(buffer, 0, Math.Min(size, 54));
            Log.GetInstance().Out(String.Format("Send()len[{0}] [{1}]ms ---\n{2}---", size, sw.ElapsedMilliseconds, str), Log.Level.Info);
            if (Settings.Default.DtlLog) {
                Log.GetInstance().Out(String.Format("Sned[{0}]", BitConverter.ToString(buffer)), Log.Level.Debug);
            }
            int readsize = 0;
            byte[] tmp = new byte[512];
            // Up to five read attempts are made, each timeout adding 2000 ms, so the reads wait
            // 1000, 3000, 5000, 7000 and 9000 ms, and a fifth failure throws with the logged
            // message. The raised timeout stays on the stream until the next call resets it.
            for (int cnt = 0; cnt < 5; cnt++) {
                try {
                    readsize = NetStream.Read(tmp, 0, 512);
                } catch (Exception e) {
                    var rLog = String.Format("RX Responce NG Timeout[{0}]->[{1}] except[{2}]", NetStream.ReadTimeout, NetStream.ReadTimeout+2000, e.Message);
                    Log.GetInstance().Out(rLog, Log.Level.Error);
                    NetStream.ReadTimeout += 2000;
                    if (cnt>3) {
                        throw new Exception(rLog);
                    }
                    // The stopwatch restarts after each failed read, so the logged response time
                    // covers only the final attempt.
                    sw = Stopwatch.StartNew();
                    continue;
                }
                break;
            }
            // Only the bytes actually read are kept; a reply longer than 512 bytes is cut at that
            // point and the rest stays in the stream for the next read.
            RecvBuffer = new byte[readsize];
            Array.Copy(tmp, RecvBuffer, readsize);
            RecvStr = Encoding.ASCII.GetString(tmp, 0, readsize);
            Log.GetInstance().Out(String.Format("Recv() Renesas responce time [{0}]ms ---\n{1}---", sw.ElapsedMilliseconds, RecvStr), Log.Level.Info);
            if (0 <= RecvStr.IndexOf("NAK")) {
                Log.GetInstance().Out(String.Format("negative acknowledge responce"), Log.Level.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a text command and repeats the whole exchange up to ten times, one second apart,
        /// while the reply contains NAK; busy, parameter and other NAK replies are all retried
        /// alike and differ only in the log line.
        /// </summary>
        public bool SyncSend(string aStr) {
            var sw = Stopwatch.StartNew();
            var buffer = Encoding.ASCII.GetBytes(aStr);
            int size = buffer.Length;

            for (int i = 0; i < 10; i++) {
                RecvStr = String.Empty;
                NetStream.Write(buffer, 0, size);
                // Logged times come from one stopwatch started before the loop, so they accumulate
                // across retries.
                Log.GetInstance().Out(String.Format("Send()len[{0}] [{1}]ms \n---send---\n{2}", size, sw.ElapsedMilliseconds, aStr), Log.Level.Info);
                if (Settings.Default.DtlLog) {
                    Log.GetInstance().Out(String.Format("sned:{0}", Util.ToHexString(buffer, size)), Log.Level.Debug);
                }
                int len = 0;
                byte[] tmp = new byte[512];
                // Each attempt reads once with a one-second timeout; a read timeout is not caught
                // here and propagates to the caller.
                NetStream.ReadTimeout = 1000;
                len = NetStream.Read(tmp, 0, 512);
                RecvBuffer = new byte[len];
                Array.Copy(tmp, RecvBuffer, len);
                RecvStr = Encoding.ASCII.GetString(tmp, 0, len);

                Log.GetInstance().Out(String.Format("Recv() Renesas Respons [{0}]ms \n---recv---\n{1}", sw.ElapsedMilliseconds, RecvStr), Log.Level.Info);
                if (0 <= RecvStr.IndexOf("NAK 90")) { // BUSY
                    Log.GetInstance().Out(String.Format("SyncSend:BUSYによるリトライ実行 cnt[{0}]", i), Log.Level.Error);
                }
                else if (0 <= RecvStr.IndexOf("NAK 04")) { // Parameter Error
                    Log.GetInstance().Out(String.Format("SyncSend:パラメータエラーによるリトライ実行 cnt[{0}]", i), Log.Level.Error);
                }
                else if (0 <= RecvStr.IndexOf("NAK")) { // Other Error
                    Log.GetInstance().Out(String.Format("SyncSend:その他エラーでリトライcnt[{0}]", i), Log.Level.Error);
                }
                else {
                    return true;
                }
                System.Threading.Thread.Sleep(1000);
            }
            // Reached after ten NAK replies; RecvStr still holds the last one for the caller to
            // inspect.
            Log.GetInstance().Out(String.Format("SyncSend:リトライしても失敗[{0}]", RecvStr), Log.Level.Error);
            return false;
        }

        /// <summary>
        /// Sends a text command and collects a reply that may arrive in several pieces, reading
        /// until the stream goes quiet.
        /// </summary>
        public bool SyncSendRcvCE(String aStr) {
            try {
                var sw = Stopwatch.StartNew();
                byte[] buffer = Encoding.ASCII.GetBytes(aStr);
                int size = buffer.Length;

                NetStream.Write(buffer, 0, size);
                Log.GetInstance().Out(String.Format("SyncSendRcvCE()len[{0}] [{1}]ms \n---send---\n{2}", size, sw.ElapsedMilliseconds, aStr), Log.Level.Info);
                Log.GetInstance().Out(String.Format("sned:{0}", Util.ToHexString(buffer, size)), Log.Level.Debug);

                int len = 0;
                RecvStr = string.Empty;
                // The caller's read timeout is saved so the short polling timeout below can be
                // undone once reading stops.
                int curRollTimeout = NetStream.ReadTimeout;
                try {
                    // Up to 16 reads of 2048 bytes are made, each with a 100 ms timeout. RecvStr
                    // accumulates every piece, and the NAK check runs on the accumulated text, so
                    // a NAK split across two reads is still caught.
                    for (int j = 0; j < 16; j++) {
                        NetStream.ReadTimeout = 100;
                        byte[] tmp = new byte[2048];
                        // Readは受信してなくてもブロックしてしまう。Timeout待ちになる。
                        int readLen = NetStream.Read(tmp, 0, 2048);
                        len += readLen;
                        RecvBuffer = new byte[readLen];
                        Array.Copy(tmp, RecvBuffer, readLen);
                        RecvStr += Encoding.ASCII.GetString(tmp, 0, readLen);
                        Log.GetInstance().Out(String.Format("SyncSendRcvCE() Renesas Respons [{0}]ms \n---recv---\n{1}", sw.ElapsedMilliseconds, Encoding.ASCII.GetString(tmp, 0, readLen)), Log.Level.Info);
                        if (0 <= RecvStr.IndexOf("NAK")) {
                            Log.GetInstance().Out(String.Format("SyncSendRcvCE negative acknowledge!"), Log.Level.Error);
                            return false;
                        }
                    }
                } catch (System.IO.IOException e) {
                    // A read timeout raises IOException, which here means no more data and ends
                    // collection normally, so a device that sends nothing further still yields
                    // true.
                    Log.GetInstance().Out(String.Format("受信の残りなし[{0}]", e.Message), Log.Level.Debug);
                }
                NetStream.ReadTimeout = curRollTimeout;
                return true;
            }
            catch (Exception e) {
                // Other failures, such as a stream that was never opened, are logged and return
                // false.
                Log.GetInstance().Out(e.Message, Log.Level.Error);
            }
            return false;
        }
    }
}
