namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// 機器からの受信データ
    /// </summary>
    public static class RxRcvDat
    {
        /// <summary>
        /// 機器が動かしているプログラム　APP:アプリケーション LODER:ブートローダ
        /// </summary>
        public enum eRxMode
        {
            NONE = 0,
            APP,
            LODER,
        }
    }
}
