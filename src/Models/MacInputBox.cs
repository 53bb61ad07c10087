/*
 * Checks MAC address text against the MacMin and MacMax settings, and shows a small WinForms
 * dialog for typing one. Each check removes '-' from the input and from both bounds, then reads
 * all three as unsigned 64-bit hexadecimal numbers, so "12-34" compares as 0x1234. MacCheck may
 * also replace the caller's value, while ErrCheck and BoolCheck only report. Text that is not
 * hexadecimal, or has more than 16 digits, makes Convert.ToUInt64 throw, and none of these methods
 * catches it.
 */
using System;
using System.Windows.Forms;
using System.Drawing;//Sizeを使用する
using R4180LkUpdateWzd.Properties;

namespace R4180LkUpdateWzd.Models
{
    static class MacInputBox
    {
        public static string MacCheck(ref string value)
        {

            string strMin = Settings.Default.MacMin;
            string strMax = Settings.Default.MacMax;
            string strIn = value;

            strMin = strMin.Replace("-", "");
            strMax = strMax.Replace("-", "");
            strIn = strIn.Replace("-", "");

            ulong min_addr = Convert.ToUInt64(strMin, 16);
            ulong max_addr = Convert.ToUInt64(strMax, 16);
            ulong in_addr = Convert.ToUInt64(strIn, 16);

            // 入力されたMAC値が設定の最低値より小さい場合は、最低値を入力値とする
            if (in_addr < min_addr)
            {
                Log.GetInstance().Out(string.Format("Mac[{0}]<Min[{1}] 最低値MACに変更", strIn,strMin), Log.Level.Debug);
                // A value below the minimum is replaced with the MacMin setting exactly as stored,
                // dashes included, and no error is returned for it. The upper-bound test that
                // follows still uses the original number.
                value = Settings.Default.MacMin;
            }

            // 設定の最大値を超えている場合は、エラー文字列を返却
            if (max_addr < in_addr)
            {
                // Only input above MacMax produces a message; an empty return means the value is
                // accepted.
                string errStr = string.Format("I have already written the maximum MAC Adress [{0}]", Settings.Default.MacMax);
                Log.GetInstance().Out(errStr, Log.Level.Debug);
                return errStr;
            }

            return string.Empty;
        }

        public static string ErrCheck(ref string value)
        {
            string strMin = Settings.Default.MacMin;
            string strMax = Settings.Default.MacMax;
            string strIn = value;

            strMin = strMin.Replace("-", "");
            strMax = strMax.Replace("-", "");
            strIn = strIn.Replace("-", "");

            ulong min_addr = Convert.ToUInt64(strMin, 16);
            ulong max_addr = Convert.ToUInt64(strMax, 16);
            ulong in_addr = Convert.ToUInt64(strIn, 16);

            // 設定の範囲外
            if ((max_addr < in_addr) || (in_addr < min_addr))
            {
                // Reached only outside the inclusive range, so values equal to MacMin or MacMax
                // pass. Unlike MacCheck, a low value is reported rather than replaced, and value
                // is left unchanged.
                string errStr = string.Format("[{0}] cannot write outside the range ", value);
                Log.GetInstance().Out(errStr, Log.Level.Debug);
                return errStr;
            }
            return string.Empty;
        }

        // 設定の範囲外ならfalse
        public static bool BoolCheck(string value)
        {

            string strMin = Settings.Default.MacMin;
            string strMax = Settings.Default.MacMax;
            string strIn = value;

            strMin = strMin.Replace("-", "");
            strMax = strMax.Replace("-", "");
            strIn = strIn.Replace("-", "");

            ulong min_addr = Convert.ToUInt64(strMin, 16);
            ulong max_addr = Convert.ToUInt64(strMax, 16);
            ulong in_addr = Convert.ToUInt64(strIn, 16);
            // 設定の範囲外
            if ((max_addr < in_addr) || (in_addr < min_addr))
            {
                string errStr = string.Format("[{0}] write DO!! outside the range ", value);
                Log.GetInstance().Out(errStr, Log.Level.Debug);
                // Uses the same inclusive range test as ErrCheck but returns false instead of a
                // message.
                return false;
            }
            return true;
        }

        public static DialogResult MacBox(ref string value)
        {
            Form form = new Form();
            Label label = new Label();

            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            string strMin = Settings.Default.MacMin;
            string strMax = Settings.Default.MacMax;

            form.Text = "Write MAC Address";
            label.Text = string.Format("Min[{0}] Max[{1}]", strMin, strMax);
            textBox.Text = value;
            buttonOk.Text = "OK";
            buttonOk.DialogResult = DialogResult.OK;

            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            buttonOk.SetBounds(309, 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor = textBox.Anchor | AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new Size(396, 107);
            form.Controls.AddRange(new Control[] { label, textBox, buttonOk });
            // Recomputed after AddRange, when the auto-sized label has its final width. The window
            // is made at least 300 wide and 10 wider than the label's right edge.
            form.ClientSize = new Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            form.StartPosition = FormStartPosition.CenterScreen;//CenterOwnerでは画面先頭に行かない
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = buttonOk;
            form.TopMost = true;
            // With no control box and OK as the only button, the dialog closes through that button
            // or Enter via AcceptButton.
            form.ControlBox = false;
            form.ShowDialog();

            // The text is read before the form is disposed, and the method returns OK however the
            // dialog closed, so value always ends up holding what was in the box.
            value = textBox.Text;
            form.Dispose();
            return DialogResult.OK;
        }
    }
}
