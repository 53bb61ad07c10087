/*
 * Keeps the list of found devices, one row per IP, in step with repeated background searches. Each
 * pass calls DellMarkStart, then ChgList for every device found, then DellMarkEnd. DellMarkStart
 * raises each row's DelCounter, ChgList sets a found row back to 0, and DellMarkEnd removes rows
 * whose counter reached 2. A device missing from one pass therefore stays, while one missing from
 * two passes in a row is dropped. Rows join and leave the collection only through RowMember's own
 * methods.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// 検索で見つかった機器の一覧　バックグラウンド検索の結果をマージする
    /// </summary>
    public class ListMain
    {
        public ObservableCollection<RowMember> ObserCollectList { get; } = new ObservableCollection<RowMember>();

        /// <summary>
        /// RowMember.Backupの退避先(1行分)
        /// </summary>
        public RowMember RollBack { get; } = new RowMember(null);

        /// <summary>
        /// 検索開始　全行に削除マークを付ける
        /// </summary>
        public void DellMarkStart()
        {
            foreach (RowMember row in ObserCollectList)
            {
                row.DelCounter++;
            }
        }

        /// <summary>
        /// 見つかった機器を反映　同じIPの行は更新してマークを外し、チェックはそのまま。無ければ追加
        /// </summary>
        public void ChgList(string aModel, string aIp, int aChk, string aBand)
        {
            // Rows match on IP alone, so a device that reports a new model or band at the same
            // address updates its row.
            RowMember row = ObserCollectList.FirstOrDefault(r => r.IpAdrRow == aIp);
            if (row != null)
            {
                row.ModelNameRow = aModel;
                row.BandCodeRow = aBand;
                row.DelCounter = 0;
                return;
            }
            row = new RowMember(this);
            row.ModelNameRow = aModel;
            row.IpAdrRow = aIp;
            row.ChkNumRow = aChk;
            row.BandCodeRow = aBand;
            row.AddThisToMainCollection();
            Log.GetInstance().Out(string.Format("ListMain Add[{0}][{1}]", aIp, aModel), Log.Level.Debug);
        }

        /// <summary>
        /// 検索終了　2回続けて見つからなかった行を削除
        /// </summary>
        public void DellMarkEnd()
        {
            // ToList copies the matches first, because removing from an ObservableCollection while
            // enumerating it throws InvalidOperationException.
            foreach (RowMember row in ObserCollectList.Where(r => 2 <= r.DelCounter).ToList())
            {
                Log.GetInstance().Out(string.Format("ListMain Delete[{0}][{1}]", row.IpAdrRow, row.ModelNameRow), Log.Level.Debug);
                row.RemoveThisFromMainCollection();
            }
        }

        /// <summary>
        /// 指定IPの行を削除
        /// </summary>
        public void DelDevice(string aIp)
        {
            foreach (RowMember row in ObserCollectList.Where(r => r.IpAdrRow == aIp).ToList())
            {
                row.RemoveThisFromMainCollection();
            }
        }
    }
}
