/*
 * Sends the transfer sequence to the device and its units over the one PortModel connection that
 * Connect opens. Each public method builds a text command, sends it as a synchronous request and
 * reply, and returns success as a bool. Unit commands go either to the running unit's topology or,
 * through SendAllUnit, to each unit of the pre-transfer list in turn. Device commands use the
 * fixed S 0000 00 address. The file send runs on a worker task, so the caller polls TranceStat,
 * tcpBunbo and tcpBunshi; that task and any other command use the same m_Port.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using R4180LkUpdateWzd.Properties;

namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// 転送シーケンスの通信　ProcItemの各アクションをPortModelで機器(ATDM)とユニットへ送る
    /// </summary>
    public class TcpControl
    {
        /// <summary>
        /// ファイル送信の1ブロックのバイト数
        /// </summary>
        private const int BlockSize = 1024;

        /// <summary>
        /// The single connection used by every command and by the send task.
        /// </summary>
        private PortModel m_Port = new PortModel();

        /// <summary>
        /// ファイル送信の状態
        /// </summary>
        public eStat TranceStat;

        /// <summary>
        /// 送信中ファイルのバイト数
        /// </summary>
        public long tcpBunbo;

        /// <summary>
        /// 送信済みバイト数
        /// </summary>
        public long tcpBunshi;

        /// <summary>
        /// GetModeで受け取った実行中のプログラム
        /// </summary>
        public RxRcvDat.eRxMode recvMode;

        /// <summary>
        /// The port and the socket timeout come from the application settings; the result is
        /// whatever PortModel.Open reports.
        /// </summary>
        public bool Connect(string aIp)
        {
            return m_Port.Open(aIp, Settings.Default.Port, Settings.Default.SockTimeOut);
        }

        /// <summary>
        /// Returns true in every case; the outcome of Close is not checked.
        /// </summary>
        public bool DisConnect()
        {
            m_Port.Close();
            return true;
        }

        /// <summary>
        /// 実行中ユニットへファイル送信を開始する　結果はTranceStatとtcpBunshiで見る
        /// </summary>
        public void SendProgMemStart(string aFile, IProgress<int> aProgress, string aOption)
        {
            // Set before the task starts, so a caller that polls at once sees RUNNING rather than
            // the previous send's OK_DONE or NG_DONE.
            TranceStat = eStat.RUNNING;
            // This runs on the caller's thread, so a missing file throws here and not inside
            // SendProgMem's catch.
            tcpBunbo = new FileInfo(aFile).Length;
            tcpBunshi = 0;
            // The topology is read once and handed to the task, so pstart and pend both go to this
            // same unit.
            string topology = PeripheralList.GetInstance().GetRunTopology();
            Log.GetInstance().Out(string.Format("SendProgMemStart[{0}] [{1}]Byte Topology[{2}]", aFile, tcpBunbo, topology), Log.Level.Info);
            // The task is not awaited; its end is visible only through TranceStat.
            Task.Run(() => SendProgMem(aFile, topology, aProgress));
        }

        private void SendProgMem(string aFile, string aTopology, IProgress<int> aProgress)
        {
            try
            {
                byte[] data = File.ReadAllBytes(aFile);
                // A 2500-byte file named a.bin sends the parameter "a.bin,2500,1024" before any
                // data.
                bool ret = SendUnit("pstart", aTopology, string.Format("{0},{1},{2}", Path.GetFileName(aFile), data.Length, BlockSize));
                // ブロック毎にACKを待つ
                for (int pos = 0; ret && pos < data.Length; pos += BlockSize)
                {
                    // A 2500-byte file goes as blocks of 1024, 1024 and then Min(1024, 2500 -
                    // 2048) = 452 bytes. A failed block ends the loop with ret false.
                    byte[] block = new byte[Math.Min(BlockSize, data.Length - pos)];
                    Array.Copy(data, pos, block, 0, block.Length);
                    ret = m_Port.SyncSend(block);
                    if (ret)
                    {
                        // tcpBunshi grows only after a block succeeds, and the progress report
                        // carries the running byte total, not a percentage.
                        tcpBunshi += block.Length;
                        aProgress.Report((int)tcpBunshi);
                    }
                }
                // pend is sent only when every block went through.
                ret = ret && SendUnit("pend", aTopology, string.Empty);
                Log.GetInstance().Out(string.Format("SendProgMem Fin[{0}] [{1}/{2}]", ret, tcpBunshi, tcpBunbo), Log.Level.Info);
                TranceStat = ret ? eStat.OK_DONE : eStat.NG_DONE;
            }
            catch (Exception e)
            {
                // Any exception, from reading the file or from the port, ends the send as NG_DONE.
                Log.GetInstance().Out(string.Format("SendProgMem Err[{0}] [{1}]", aFile, e.Message), Log.Level.Error);
                TranceStat = eStat.NG_DONE;
            }
        }

        /// <summary>
        /// 全ユニットのスタンバイ設定 1:スタンバイ 0:解除
        /// </summary>
        public bool SetStandby(int aMode)
        {
            // SetStandby(1) sends "upsby O <topology> C1 NC 1 \r" to each unit in turn.
            return SendAllUnit("upsby", aMode.ToString());
        }

        /// <summary>
        /// 機器(ATDM)をメンテナンスモードにする
        /// </summary>
        public bool SetAtdmMente(int aMode)
        {
            return SendAtdm("mente", aMode.ToString());
        }

        /// <summary>
        /// 実行中ユニットの設定(NVS)を初期値に戻す
        /// </summary>
        public bool SetNvsDef()
        {
            return SendUnit("nvsdef", PeripheralList.GetInstance().GetRunTopology(), string.Empty);
        }

        /// <summary>
        /// 実行中ユニットへZipバージョンを書く
        /// </summary>
        public bool SetZipVersion(string aVer)
        {
            return SendUnit("szver", PeripheralList.GetInstance().GetRunTopology(), aVer);
        }

        /// <summary>
        /// 実行中ユニットのリセット 0:AppReset 1:BootReset 2:HardReset
        /// </summary>
        public bool Reset(int aKind)
        {
            // For example, Reset(1) sends "reset O <topology> C1 NC 1 \r" to the running unit
            // only.
            return SendUnit("reset", PeripheralList.GetInstance().GetRunTopology(), aKind.ToString());
        }

        /// <summary>
        /// 全ユニットをAppResetし新しいファームを起動させる
        /// </summary>
        public bool FinalReset()
        {
            // Sends "reset ... 0" to every unit of the pre-transfer list and stops at the first
            // unit that fails.
            return SendAllUnit("reset", "0");
        }

        /// <summary>
        /// 機器(ATDM)のリセット
        /// </summary>
        public bool AtdmReset()
        {
            // With an empty parameter the line becomes "reboot S 0000 00 NC  \r", with two spaces
            // before the \r.
            return SendAtdm("reboot", string.Empty);
        }

        /// <summary>
        /// FinalReset後、接続台数が転送前の台数に戻るのを待つ
        /// </summary>
        public bool WaitTopology()
        {
            // The target count is taken once, before any waiting. GetTopologyCount returns -1 on a
            // failed query, and -1 never equals a list count, so a failed query just means another
            // try. There are up to 120 tries.
            int count = PeripheralList.GetInstance().ruaListBeforeSorted.Count;
            return WaitFor(() => count == GetTopologyCount(), 120);
        }

        /// <summary>
        /// 実行中ユニットのプログラムを問い合わせてrecvModeに入れる
        /// </summary>
        public bool GetMode()
        {
            // Cleared first, so a failed query never leaves the previous mode behind.
            recvMode = RxRcvDat.eRxMode.NONE;
            if (!SendUnit("gmode", PeripheralList.GetInstance().GetRunTopology(), string.Empty))
            {
                return false;
            }
            // 「ACK」の後ろがモード名
            string ans = m_Port.RecvStr.Substring(m_Port.RecvStr.IndexOf("ACK") + 3).Trim();
            // A reply such as "... ACK APP" gives "APP" and then eRxMode.APP. Enum.TryParse is
            // case sensitive here and also accepts numeric text such as "2".
            RxRcvDat.eRxMode mode;
            if (!Enum.TryParse(ans, out mode))
            {
                Log.GetInstance().Out(string.Format("GetMode unknown[{0}]", ans), Log.Level.Error);
                return false;
            }
            recvMode = mode;
            Log.GetInstance().Out(string.Format("GetMode[{0}]", recvMode), Log.Level.Debug);
            return true;
        }

        /// <summary>
        /// True only when the query succeeds and the reported mode equals aMode.
        /// </summary>
        public bool GetModeEx(RxRcvDat.eRxMode aMode)
        {
            return GetMode() && recvMode == aMode;
        }

        /// <summary>
        /// リセット後の実行中ユニットがアプリケーションで応答するのを待つ
        /// </summary>
        public bool LinkRuaReconnect()
        {
            // Up to 30 tries, about one second apart, until the running unit reports APP.
            return WaitFor(() => GetModeEx(RxRcvDat.eRxMode.APP), 30);
        }

        /// <summary>
        /// 転送後のバージョンをafterListRecvの全ユニットから取得する
        /// </summary>
        public bool GetFinalVer()
        {
            // Queries each unit of afterListRecv in turn and stops at the first failure; versions
            // already added by AddAfterVer for earlier units stay in place.
            foreach (PeripheralRow row in PeripheralList.GetInstance().afterListRecv)
            {
                if (!SyncSend(string.Format("gveri O {0} C1 NC \r", row.Topology)))
                {
                    return false;
                }
                // A reply ending in "a","b","c","d","e","f" splits on the quote mark into 13
                // pieces, with the values at indexes 1, 3, 5, 7, 9 and 11. Fewer than 12 pieces
                // means a value is missing.
                string[] f = m_Port.RecvStr.Split('"');
                if (f.Length < 12)
                {
                    Log.GetInstance().Out(string.Format("GetFinalVer NG[{0}] [{1}]", row.Topology, m_Port.RecvStr), Log.Level.Error);
                    return false;
                }
                PeripheralList.GetInstance().AddAfterVer(row.Topology, f[1], f[3], f[5], f[7], f[9], f[11]);
            }
            return true;
        }

        // 接続中のユニット数 GetTopologyBeforeと同じ数え方
        private int GetTopologyCount()
        {
            // Returns -1 when the query fails, so that WaitTopology can tell failure apart from
            // any real count.
            if (!m_Port.SyncSendRcvCE("g_peripheral_info O 0000 00 NC C0, \r"))
            {
                return -1;
            }
            int cnt = 0;
            // A line counts when its fifth comma field is not "0" and the fifth space-separated
            // word before the first comma is "C0". For example, "PI 0001 00 NC C0,x,y,z,1,..."
            // counts, while a line whose fifth field is "0" does not.
            foreach (string line in m_Port.RecvStr.Split('\r'))
            {
                string[] comma = line.Split(',');
                string[] space = comma[0].Split(' ');
                if (5 <= comma.Length && 5 <= space.Length && comma[4] != "0" && space[4] == "C0")
                {
                    cnt++;
                }
            }
            Log.GetInstance().Out(string.Format("GetTopologyCount[{0}]", cnt), Log.Level.Debug);
            return cnt;
        }

        // aCheckがtrueになるまで1秒毎にaSec回まで試す
        private bool WaitFor(Func<bool> aCheck, int aSec)
        {
            // The check runs up to aSec times, with a one-second sleep after each failure,
            // including the last. This blocks the calling thread for about aSec seconds, and aSec
            // of 0 returns false without checking at all.
            for (int i = 0; i < aSec; i++)
            {
                if (aCheck())
                {
                    return true;
                }
                Thread.Sleep(1000);
            }
            return false;
        }

        private bool SendAllUnit(string aCmd, string aParam)
        {
            // Stops at the first unit that fails, so the units after it never receive the command.
            foreach (PeripheralRow row in PeripheralList.GetInstance().ruaListBeforeSorted)
            {
                if (!SendUnit(aCmd, row.Topology, aParam))
                {
                    return false;
                }
            }
            return true;
        }

        // ユニット宛 <cmd> O <topology> C1 NC <params>
        private bool SendUnit(string aCmd, string aTopology, string aParam)
        {
            // SendUnit("szver", "0002", "1.2.3") sends "szver O 0002 C1 NC 1.2.3 \r".
            return SyncSend(string.Format("{0} O {1} C1 NC {2} \r", aCmd, aTopology, aParam));
        }

        // 機器(ATDM)宛 <cmd> S 0000 00 NC <params>
        private bool SendAtdm(string aCmd, string aParam)
        {
            return SyncSend(string.Format("{0} S 0000 00 NC {1} \r", aCmd, aParam));
        }

        // 受信タイムアウトや未接続の例外はログに残して失敗とする
        private bool SyncSend(string aStr)
        {
            try
            {
                return m_Port.SyncSend(aStr);
            }
            catch (Exception e)
            {
                // TrimEnd strips the trailing space and \r from the command before it is logged.
                Log.GetInstance().Out(string.Format("TcpControl SyncSend Err[{0}] [{1}]", aStr.TrimEnd(), e.Message), Log.Level.Error);
                return false;
            }
        }
    }
}
