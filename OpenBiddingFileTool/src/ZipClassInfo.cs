/*
 * Holds a flag-and-message result type and a helper that walks a folder and all its subfolders,
 * mapping each file path to its last write time; a missing folder makes Directory.GetFiles throw.
 */
using System;
using System.Collections;
using System.IO;

namespace OpenBiddingFileTool
{
    public class ZipClassInfo
    {
        public class FlagMessage
        {
            public int Flag { get; set; }
            public string Msg { get; set; }
        }

        /// <summary>
        /// 取得文件夹及其子文件夹下的所有文件：键为文件路径，值为最后修改时间
        /// </summary>
        public static Hashtable GetAllFies(string dir)
        {
            Hashtable hashtable = new Hashtable();
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                hashtable.Add(file, File.GetLastWriteTime(file));
            }
            return hashtable;
        }
    }
}
