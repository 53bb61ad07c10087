/*
 * Runs forever on a background thread, once a second updating IsConIP with whether the target
 * device is reachable. In fixed-IP mode, reachability comes from a TCP connect to the FixIPStr
 * setting. Otherwise it comes from Gloval.PingCheck against the selected IpAddress, and
 * mBackGroundList is refreshed by a UPnP search whenever WaitSec has counted down to zero.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using R4180LkUpdateWzd.Properties;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;

namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// 通信情報を収集するスレッド
    /// </summary>
    static class BackGroundThread
    {
        /// <summary>
        /// バックグラウンドで最後に取得した情報
        /// </summary>
        public static List<RowMember> mBackGroundList = new List<RowMember>();

        /// <summary>
        /// 検索周期カウンタ
        /// </summary>
        public static uint WaitSec = 0;
        public static bool IsConIP;

        public static DateTime LastBackThreadMakeTime = new DateTime(2000, 1, 1, 1, 0, 0);
        public static DateTime LastMergeTime = new DateTime(2000, 1, 1, 1, 0, 0);

        public static void ThreadFunction()
        {
            Log.GetInstance().Out(string.Format("BackGroundThread Start"), Log.Level.Debug);
            // Starts false, so readers see "not connected" until the first check completes.
            IsConIP = false;
            Log.GetInstance().CoreDumpLogDelate();

            while (true)
            {
                if (Gloval.GetInstance().IsFixIP() == true)
                {
                    // The sleep comes before the page-3 skip, so skipping still waits a second
                    // instead of spinning.
                    Thread.Sleep(1000);
                    if (Gloval.VmInstance.PageIndex == 3)
                    {
                        continue;
                    }
                    //TCP接続を試し、切断することで、IsConIPにその結果を入れます。
                    TcpControl tmpCon = new TcpControl();
                    // Both branches disconnect, so the probe holds no connection between passes.
                    if (tmpCon.Connect(Settings.Default.FixIPStr) == true)
                    {
                        IsConIP = true;
                        tmpCon.DisConnect();
                    }
                    else
                    {
                        IsConIP = false;
                        tmpCon.DisConnect();
                    }
                }
                else
                {

                    // After FindBy the counter stays at zero, so the search repeats on every pass
                    // until other code sets WaitSec again. Setting it to N postpones the search by
                    // N passes.
                    if (WaitSec == 0)
                    {
                        FindBy();
                    }
                    else
                    {
                        Log.GetInstance().Out(string.Format("FindBy CountDown Last[{0}]Seccond", WaitSec), Log.Level.Debug);
                    }

                    Gloval.GetInstance().PingCheck();
                    IsConIP = Gloval.GetInstance().IsConSelectIP;
                    Thread.Sleep(1000);
                    if (0 < WaitSec)
                    {
                        WaitSec--;
                    }
                }
            }
        }

        public static int CountChar(string s, char c)
        {
            // Counts occurrences by the length difference: removing '.' from "a.b.c" leaves "abc",
            // so the result is 5 - 3 = 2.
            return (s.Length - s.Replace(c.ToString(), "").Length);
        }
        
        /// <summary>
        /// 本当に機器を探すメソッド
        /// </summary>
        public static void FindBy()
        {
            try
            {
                UPNPLib.UPnPDeviceFinder upf = new UPNPLib.UPnPDeviceFinder();
                UPNPLib.UPnPDevices upd = upf.FindByType("urn:schemas-upnp-org:device:ATCUDevice:1", 0);
                // Cleared only after FindByType has returned, so if the search throws, the list
                // keeps the previous results.
                mBackGroundList.Clear();
                foreach (UPNPLib.UPnPDevice upd_sv in upd)
                {
                    RowMember memTmp = new RowMember(null);
                    if (0 <=upd_sv.ModelName.IndexOf("ESW-CHG") || 0 <= upd_sv.ModelName.IndexOf("ATDM-") || 0 <= upd_sv.ModelName.IndexOf("ESW-R4180"))
                    {
                        if(string.IsNullOrEmpty(upd_sv.PresentationURL))
                        {
                            continue;
                        }
                        String strURI = upd_sv.PresentationURL.Replace("http://", "");
                        strURI = strURI.Split(new char[] { '/' })[0];
                        string[] strDev = strURI.Split(new char[] { ':' });
                        strURI = strDev[0];
                        memTmp.ModelNameRow = upd_sv.ModelName;
                        memTmp.IpAdrRow = strURI;
                        // The band code and both counters are fixed values; only the model name
                        // and host come from the device.
                        memTmp.BandCodeRow = "123";
                        memTmp.ChkNumRow = 0;
                        memTmp.DelCounter = 0;
                        mBackGroundList.Add(memTmp);
                        // Updated for each device that is kept, so it does not change when no
                        // matching device is found.
                        LastBackThreadMakeTime = DateTime.Now;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetInstance().Out(string.Format("FindBy Exception[{0}]", ex.Message), Log.Level.Error);
            }
        }
    }
}
