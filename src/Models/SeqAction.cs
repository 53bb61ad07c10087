/*
 * Holds one step's kind, its state and the retries left; every new step starts in IDEL with the
 * given count.
 */
namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// ActionListの1ステップ　種別、状態、残りリトライ回数
    /// </summary>
    public class SeqAction
    {
        public enumActKind act_kind;
        public eStat stat;
        public int retrycnt;

        public SeqAction(enumActKind aKind, int aRetryCnt)
        {
            act_kind = aKind;
            stat = eStat.IDEL;
            retrycnt = aRetryCnt;
        }
    }
}
