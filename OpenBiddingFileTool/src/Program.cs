/*
 * Checks for exactly three arguments with a first value of 1, 2 or 3, runs the progress dialog
 * until it closes, then prints OK or the dialog's message and returns 0 or 1.
 */
using System;
using System.Windows.Forms;

namespace OpenBiddingFileTool
{
    static class Program
    {
        /// <summary>
        /// OpenBiddingFileTool.exe &lt;zipType&gt; &lt;source&gt; &lt;target&gt;
        /// 1 压缩文件夹为.tbgs文件，2 解压.tbgs文件到文件夹，3 从URL下载招标文件
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            int zipType;
            if (args.Length != 3 || !int.TryParse(args[0], out zipType) || zipType < 1 || zipType > 3)
            {
                Console.WriteLine("用法: OpenBiddingFileTool.exe <1|2|3> <source> <target>");
                return 1;
            }
            // Mode 1 takes args[1] as the source folder; modes 2 and 3 pass it as the third
            // constructor argument instead.
            Form_ProgressBarInfo form = zipType == 1
                ? new Form_ProgressBarInfo(args[1], args[2], "", 1)
                : new Form_ProgressBarInfo("", args[2], args[1], zipType);
            Application.Run(form);
            Console.WriteLine(form.DialogResultOk ? "OK" : form.Meassage);
            return form.DialogResultOk ? 0 : 1;
        }
    }
}
