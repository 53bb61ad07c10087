/*
 * Right returns the last aLen characters, so Right("ABCDE", 2) gives "DE"; when aLen is at or
 * above the length, the string comes back unchanged.
 */
namespace R4180LkUpdateWzd.Models
{
    /// <summary>
    /// 文字列の切り出し
    /// </summary>
    static class CMD
    {
        /// <summary>
        /// 末尾からaLen文字を返す。aLenより短い文字列はそのまま返す
        /// </summary>
        public static string Right(string aStr, int aLen)
        {
            if (aStr.Length <= aLen)
            {
                return aStr;
            }
            return aStr.Substring(aStr.Length - aLen);
        }
    }
}
