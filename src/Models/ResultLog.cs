using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// ファイルに結果を出力するためのクラス
    /// </summary>
    public class ResultLogItem
    {
        /// <summary>
        /// 対象IPアドレス
        /// </summary>
        public String Ip;

        /// <summary>
        /// 最終アクセス日時
        /// </summary>
        public DateTime DTime;

        /// <summary>
        /// 対象ZIPファイル名
        /// </summary>
        public String ZipFieName;

        /// <summary>
        /// 処理結果　In:OK:True,NG:False
        /// </summary>
        public bool Result;

        /// <summary>
        /// Item追加用
        /// </summary>
        /// <param name="aIp"></param>
        /// <param name="aVer"></param>
        /// <param name="aResult"></param>
        public ResultLogItem(String aIp, string aVer, bool aResult)
        {
            this.Ip = aIp;
            this.DTime = DateTime.Now;
            this.ZipFieName = aVer;
            this.Result = aResult;
        }

        /// <summary>
        /// Xml Seliealize用
        /// </summary>
        public ResultLogItem()
        {
            // Used when reading from XML; these defaults stand until the reader fills the fields.
            this.DTime = DateTime.Now;
            this.ZipFieName = "000.000.000";
            this.Ip = "0.0.0.0";
            this.Result = false;
        }
    }

    /// <summary>
    /// The root and element names set the saved XML layout; renaming them makes existing log files
    /// unreadable.
    /// </summary>
    [XmlRoot(ElementName = "ResultLog")]
    public class ResultLog
    {
        /// <summary>
        /// 出力項目リスト
        /// </summary>
        [XmlElement("loglist")]
        public List<ResultLogItem> loglist { get; set; } = new List<ResultLogItem>();
    }
}
