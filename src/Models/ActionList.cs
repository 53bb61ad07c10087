/*
 * Builds an ordered list of SeqAction steps for one process kind and tracks each step's status
 * while the caller runs the steps one at a time. The constructor chooses the steps and the number
 * passed with each one. A caller takes a kind from GetReadyAct, marks it with SetRun and reports
 * the outcome through SetResult. On failure, SetNg either puts the step back to IDEL for another
 * try or fails it together with every later step. GetActListStat and GetRunKind only read the
 * table, so the list's progress lives in each SeqAction's stat field.
 */
using System;
using System.Collections.Generic;

namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// 実施するアクションをセットする
    /// 追加した順番で処理が遂行されます
    /// </summary>
    public class ActionList
    {
        // ActionのTimeout値及びリトライ回数をセットする
        private eProcKind m_ProcKind;
        /// <summary>
        /// Entries stay in insertion order and every scan below walks them front to back, so the
        /// order of the Add calls in the constructor is the execution order.
        /// </summary>
        private List<SeqAction> tbl = new List<SeqAction>();
        /// <summary>
        /// Set after the all-OK debug line in GetActListStat is printed, so that line appears only
        /// once per list.
        /// </summary>
        private bool m_ActLog = false;

        public ActionList(eProcKind ProcKind)
        {
            tbl.Clear();
            // Each kind adds one step, except NORMALUP (RESET2, CON2, GET_MODE3) and RECONECT
            // (WAIT_TOPOLOGY, GET_MODE3); several send kinds share the same TRANCE step.
            if (ProcKind == eProcKind.BOOTLODER)
            {
                tbl.Add(new SeqAction(enumActKind.CON1, 10));
            }
            else if (ProcKind == eProcKind.MCU_SEND)
            {
                tbl.Add(new SeqAction(enumActKind.TRANCE, 1));
            }
            else if (ProcKind == eProcKind.SLAVE_SEND)
            {
                tbl.Add(new SeqAction(enumActKind.SL_TRANCE, 1));
            }
            else if (ProcKind == eProcKind.TX_SEND)
            {
                tbl.Add(new SeqAction(enumActKind.PP_TRANCE, 1));
            }
            else if (ProcKind == eProcKind.FPGA_SEND)
            {
                tbl.Add(new SeqAction(enumActKind.TRANCE, 1));
            }
            else if (ProcKind == eProcKind.SUB_SEND)
            {
                tbl.Add(new SeqAction(enumActKind.TRANCE, 1));
            }
            else if (ProcKind == eProcKind.NORMALUP)
            {
                tbl.Add(new SeqAction(enumActKind.RESET2, 3));
                tbl.Add(new SeqAction(enumActKind.CON2, 2 * 60));//2分
                tbl.Add(new SeqAction(enumActKind.GET_MODE3, 3));
            }
            else if (ProcKind == eProcKind.FP195_SEND)
            {
                tbl.Add(new SeqAction(enumActKind.TRANCE, 1));
            }
            else if (ProcKind == eProcKind.FP495_SEND)
            {
                tbl.Add(new SeqAction(enumActKind.TRANCE, 1));
            }
            else if (ProcKind == eProcKind.ONLYCONECT)
            {
                tbl.Add(new SeqAction(enumActKind.CON1, 2 * 60));//2分
            }
            else if (ProcKind == eProcKind.RECONECT)
            {
                tbl.Add(new SeqAction(enumActKind.WAIT_TOPOLOGY, 3));
                tbl.Add(new SeqAction(enumActKind.GET_MODE3, 3));
            }
            else if (ProcKind == eProcKind.DISCON)
            {
                tbl.Add(new SeqAction(enumActKind.DISCON, 1));
            }
            else if (ProcKind == eProcKind.ZIPVER)
            {
                tbl.Add(new SeqAction(enumActKind.ZIPVER, 3));
            }
            else if (ProcKind == eProcKind.NVS_DEF)
            {
                tbl.Add(new SeqAction(enumActKind.NVS_DEF, 1));
            }
            else if (ProcKind == eProcKind.CHG_RUA)
            {
                tbl.Add(new SeqAction(enumActKind.CHG_RUA, 1));
            }
            else if (ProcKind == eProcKind.FINALRESET)
            {
                tbl.Add(new SeqAction(enumActKind.FINALRESET, 1));
            }
            else if (ProcKind == eProcKind.STANDBY)
            {
                tbl.Add(new SeqAction(enumActKind.STANDBY, 1));
            }
            else if (ProcKind == eProcKind.FINALVER)
            {
                tbl.Add(new SeqAction(enumActKind.FINALVER, 20));//20秒
            }
            else if (ProcKind == eProcKind.DEVICEWAIT)
            {
                tbl.Add(new SeqAction(enumActKind.DEVICEWAIT, 1));
            }
            else if (ProcKind == eProcKind.ATDMRESET)
            {
                tbl.Add(new SeqAction(enumActKind.ATDMRESET, 3));
            }
            else
            {
                // An unrecognised kind leaves the table empty, so GetReadyAct on this list returns
                // FNISH at once.
                Log.GetInstance().Out(string.Format("ActionList kindERR[{0}]", ProcKind), Log.Level.Error);
            }
            m_ActLog = false;
            m_ProcKind = ProcKind;

            Log.GetInstance().Out(string.Format("ActionList生成[{0}] Count[{1}]", ProcKind, tbl.Count), Log.Level.Info);
        }

        /// <summary>
        /// Runningの次に実行すべきActionを返却します。
        /// ２つ以上RunningがあればNONEを返却します。
        /// すべて実行終了の場合はFNISHを返却します。
        /// </summary>
        public enumActKind GetReadyAct()
        {
            // The first entry that is RUNNING or IDEL decides the answer, and OK_DONE and NG_DONE
            // entries are passed over. For NORMALUP with RESET2 OK_DONE, CON2 RUNNING and
            // GET_MODE3 IDEL, the scan stops at CON2 and returns NONE, so nothing new starts until
            // CON2 is settled.
            foreach (SeqAction tmp in tbl)
            {
                if (tmp.stat == eStat.RUNNING)//２つ以上が中時に実行されることがないようにNONEを返却します。
                {
                    return enumActKind.NONE;
                }
                else if (tmp.stat == eStat.IDEL)//Idelをはさんで、実行中となるので、IDELは次に処理されるべきアイテム。
                {
                    Log.GetInstance().Out(string.Format("ActionReady[{0}] [{1}]", tmp.act_kind,m_ProcKind), Log.Level.Info);
                    return tmp.act_kind;
                }
            }
            // Reached when every entry is OK_DONE or NG_DONE, which includes the case where SetNg
            // failed a step and marked the rest NG_DONE.
            Log.GetInstance().Out(string.Format("ActionFin[{0}]", m_ProcKind), Log.Level.Info);
            return enumActKind.FNISH;
        }

        /// <summary>
        /// 各Actionの状態から、MINの状態を求める
        /// </summary>
        public eStat GetActListStat()
        {
            //1つでもNGがあればNGを返却

            foreach (SeqAction tmp in tbl)
            {
                // The first entry that is not OK_DONE decides the result, whichever of NG_DONE,
                // RUNNING or IDEL it holds. Because SetNg marks every step after a failed one
                // NG_DONE, a failed list reports NG_DONE once the scan reaches the failed step.
                if (tmp.stat == eStat.NG_DONE)
                {
                    return eStat.NG_DONE;
                }

                if (tmp.stat == eStat.RUNNING)
                {
                    return eStat.RUNNING;
                }

                if (tmp.stat == eStat.IDEL)
                {
                    return eStat.IDEL;
                }
            }
            // OK_DONE is returned only when every entry is OK_DONE; the log line names the kind of
            // the first step.
            if (m_ActLog == false)
            {
                Log.GetInstance().Out(string.Format("GetActListStat() All action is OK [{0}]", tbl[0].act_kind), Log.Level.Debug);
                m_ActLog = true;
            }
            return eStat.OK_DONE;
        }

        /// <summary>
        /// 指定したActionのステータスを実行中に変更する
        /// </summary>
        public void SetRun(enumActKind aItem)
        {
            // Only the first entry with a matching kind is changed; a kind that is not in the
            // table is ignored without a log.
            foreach (SeqAction tmp in tbl)
            {
                if (tmp.act_kind == aItem)
                {
                    Log.GetInstance().Out(string.Format("SetRUNNING [{0}]", aItem), Log.Level.Debug);
                    tmp.stat = eStat.RUNNING;
                    return;
                }
            }
        }

        /// <summary>
        /// 指定したActionのステータスにOKを入れる(NGならNg)
        /// </summary>
        public void SetResult(enumActKind aItem, bool aResult)
        {
            Log.GetInstance().Out(string.Format("SetResult [{0}] aResult[{1}]", aItem, aResult), Log.Level.Debug);
            if (aResult == true)
            {
                SetOk(aItem);
            }
            else
            {
                SetNg(aItem);
            }
        }

        /// <summary>
        /// 指定したActionのステータスにOKを入れる
        /// </summary>
        public void SetOk(enumActKind aItem)
        {
            int cnt = 0;
            // Unlike SetRun, this marks every entry with the matching kind OK_DONE. cnt is the
            // entry's index, so the log fires when the matched entry is the last one in the table.
            foreach (SeqAction tmp in tbl)
            {
                if (tmp.act_kind == aItem)
                {
                    tmp.stat = eStat.OK_DONE;
                    if(cnt == tbl.Count-1)
                    {
                        Log.GetInstance().Out(string.Format("last action [{0}] is OK", aItem), Log.Level.Debug);
                    }
                }
                cnt++;
            }
        }

        public void SetNg(enumActKind aItem)
        {
            // Once IsErr is set, the rest of the loop marks the failing entry and every later
            // entry NG_DONE; earlier entries keep their state.
            bool IsErr = false;
            foreach (SeqAction tmp in tbl)
            {
                if (tmp.act_kind == aItem)
                {
                    tmp.stat = eStat.IDEL;//再度実施するためにIDELにする
                    // A retrycnt of -1 returns with the step left IDEL and never counts down, so
                    // GetReadyAct offers the step again without limit.
                    if (tmp.retrycnt == -1)
                    {
                        return;
                    }
                    // Each failure spends one retry and returns the step to IDEL. With retrycnt 3,
                    // the first two failures leave 2 and 1, and the third reaches 0 and fails the
                    // step. In a NORMALUP list failing at CON2, GET_MODE3 is then marked NG_DONE
                    // too, while RESET2 stays OK_DONE.
                    tmp.retrycnt--;
                    if (tmp.retrycnt <= 0)
                    {
                        tmp.stat = eStat.NG_DONE;
                        Log.GetInstance().Out(string.Format("Action[{0}] is retry over.", tmp.act_kind), Log.Level.Error);
                        IsErr = true;
                        // Connection steps also log the target IP address held in Gloval.
                        if (tmp.act_kind == enumActKind.CON1 || tmp.act_kind == enumActKind.CON2)
                        {
                            string strr = string.Format("connection failure [{0}]", Gloval.GetInstance().IpAddress);
                            Log.GetInstance().Out(strr, Log.Level.Error);
                        }
                    }
                }

                if (IsErr == true)
                {
                    Log.GetInstance().Out(string.Format("Action[{0}] is error skip", tmp.act_kind), Log.Level.Error);
                    tmp.stat = eStat.NG_DONE;//以降のActionをNGにする
                }
            }
            if (IsErr == true)
            {
                Log.GetInstance().Out(string.Format("ActionList is error finish"), Log.Level.Error);
            }
        }

        /// <summary>
        /// 実行中のActionのkindを返却する。
        /// 実行中がなければFNISHを返却する
        /// </summary>
        public enumActKind GetRunKind()
        {
            // Returns the kind of the first RUNNING entry in table order. An empty or fully
            // settled list gives FNISH.
            foreach (SeqAction tmp in tbl)
            {
                if (tmp.stat == eStat.RUNNING)
                {
                    return tmp.act_kind;
                }
            }
            return enumActKind.FNISH;
        }
    }
}
