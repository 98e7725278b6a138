/*
 * Runs one long job on a background thread behind a borderless progress-bar window: zipping a
 * folder into a ".tbgs" archive, unzipping an archive into a folder, or downloading a file from a
 * URL. Loading the form starts SleepT on a new thread, and the zipType given to the constructor
 * picks the job. While zipping, each chunk read is reported through SetTextMesssage, which moves
 * the bar on the UI thread and closes the form after the last file's write pass. The outcome is
 * left in DialogResultOk and Meassage, and the worker closes the form when the job returns.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System.Collections;
using ICSharpCode.SharpZipLib.Checksum;
using System.Threading;

namespace OpenBiddingFileTool
{
    public partial class Form_ProgressBarInfo : Form
    {
        /// <summary>
        /// Only some arguments are used, depending on ZipType: 1 zips ToZipDirectory into savepath,
        /// 2 treats downfileUrl as a local archive path and extracts it into the folder savepath, 3
        /// downloads from downfileUrl to the file savepath.
        /// </summary>
        public Form_ProgressBarInfo(string ToZipDirectory, string savepath, string downfileUrl,  int ZipType)
        {
            InitializeComponent();

            this.toZipDirectory = ToZipDirectory;
            this.savePath = savepath;
            this.downFileUrl = downfileUrl;
            this.zipType = ZipType;
        }
        private string savePath = string.Empty, downFileUrl = string.Empty, toZipDirectory = string.Empty;
        private int zipType = 0;
       #region 属性
        /// <summary>
        /// Error text from a failed zip or unzip; the download job never sets it.
        /// </summary>
        public string Meassage { get; set; }
        /// <summary>
        /// True when the job finished, or when SetTextMesssage hit an exception and closed the
        /// form.
        /// </summary>
        public bool DialogResultOk { get; set; }
        #endregion

       #region 设置进度条的值
        /// <summary>
        /// Has the same signature as SetTextMesssage, so that method can hand itself to
        /// Control.Invoke when called from the worker thread.
        /// </summary>
        delegate void SetPos(int currentIpos, int currentMax, int currentIndex, int indexTotal, int oderIndex, int titalIndex,int total);
        /// <summary>
        /// Arguments: the bytes in this chunk, the file's size, the chunk number and the file's
        /// chunk count, the pass (1 = checksum, 2 = write), and the file's position and the total
        /// file count. Example: a 50,000,000-byte file with 20,480,000-byte chunks has 3 pages, so
        /// the bar goes 20,480,000, then 40,960,000, then 50,000,000 on istep 3.
        /// </summary>
        private void SetTextMesssage(int currentIpos, int currentMax, int currentIndex, int indexTotal, int oderIndex, int titalIndex,int total)
        {
            try
            {
                // The zip job runs on the worker thread, so the call is re-sent to the UI thread
                // before any control is touched.
                if (this.InvokeRequired)
                {
                    SetPos setpos = SetTextMesssage;
                    this.Invoke(setpos, new object[] { currentIpos, currentMax, currentIndex, indexTotal, oderIndex, titalIndex,total });
                }
                else
                {
                    progressBar1.Maximum = currentMax;
                    // A file smaller than one chunk has pages 0 and a single step equal to its
                    // size, so the bar jumps straight to full.
                    if (currentIpos >= currentMax)
                    {
                        progressBar1.Value = currentMax;
                    }
                    else
                    {
                        if (progressBar1.Value < currentMax)
                            progressBar1.Value += currentIpos;
                        else
                            progressBar1.Value = currentMax;
                    }

                    // Only the last file's write pass can close the form. For the last file, the
                    // bar stays full after pass 1 and stays at maximum through pass 2.
                    if (titalIndex == total)
                    {
                        if (currentIndex == indexTotal)
                        {
                            if (progressBar1.Value >= currentMax)
                            {
                                if (oderIndex.Equals(2))
                                {
                                    DialogResultOk = true;
                                    this.Close();
                                }
                            }

                        }

                    }
                    else
                    {
                        // For every file but the last, the bar resets to 0 on each pass's final
                        // chunk, so each pass fills it from empty. A small file has istep 0 and
                        // pages 0, which also match.
                        if (currentIndex == indexTotal)
                        {
                            progressBar1.Value = 0;
                        }

                    }


                }
            }
            catch (System.Exception e)
            {
                // Any failure while updating the bar ends the dialog and reports it as done.
                DialogResultOk = true;
                this.Close();
            }
        }
        #endregion

        #region 一个文件夹压缩成多个文件
       /// <summary>
       ///压缩文件夹成多个ZIP文件 
       /// </summary>
        /// <param name="dirToZip">需要压缩的文件夹（绝对路径）</param>
        /// <param name="zipedFileName">压缩后的文件名(绝对路径)</param>
        /// 
        public ZipClassInfo.FlagMessage DirectoryToBigFilesToTbgsFile(string dirToZip, string zipedFileName)
        {
            // Flag stays -100 unless the whole archive is written, when it becomes 1; Msg holds
            // the exception text on failure.
            ZipClassInfo.FlagMessage fm;
            fm=new ZipClassInfo.FlagMessage();
            fm.Flag = -100;
            fm.Msg = string.Empty;
            if (Path.GetExtension(zipedFileName) != ".tbgs")
            {
                zipedFileName += ".tbgs";
            }
            FileStream objFileStream = null;
            try
            {
                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipedFileName)))
                {
                    s.SetLevel(Deflater.BEST_COMPRESSION);
                    Crc32 crc = new Crc32();

                    // Keys are taken as file paths and values as the DateTime stamped on each
                    // entry.
                    Hashtable hashtable = ZipClassInfo.GetAllFies(dirToZip);
                    //球压缩文件的数量
                    int fileCount = hashtable.Count;
                    int iindex = 0;

                    #region
                    // A folder entry named after the last segment of dirToZip comes first; every
                    // file is then placed directly under it by file name alone, without its
                    // relative path.
                    ZipEntry entry = new ZipEntry(Path.GetFileName(dirToZip) + "/");
                    s.PutNextEntry(entry);
                    s.Flush();
                    #endregion
                    foreach (DictionaryEntry item in hashtable)
                    {
                        // Each file is read twice: pass 1 builds the CRC, and pass 2 writes the
                        // data after the entry is added with its Crc and Size set.
                        int pass = 0;//1 计算校验和，2 写入压缩包
                        iindex++;
                        
                        int batchSize = 20480000;
                        objFileStream = File.OpenRead(item.Key.ToString());
                        byte[] buffer = new byte[batchSize];
                        entry = new ZipEntry(Path.GetFileName(dirToZip) + "/" + Path.GetFileName(item.Key.ToString()));
                        entry.DateTime = (DateTime)item.Value;
                        entry.Size = objFileStream.Length;
                        long TheSize = objFileStream.Length;
                        // A file larger than int.MaxValue bytes makes Convert.ToInt32 throw; the
                        // catch below turns that into the returned message.
                        int fileSize = Convert.ToInt32(TheSize);
                        int pages = 0; //之后要拷贝多少页

                        // pages is the ceiling of fileSize / batchSize, but only when the file
                        // fills at least one chunk; smaller files keep 0 and istep never advances.
                        if (fileSize >= batchSize)
                        {
                            pages = fileSize / batchSize;
                            if (fileSize % batchSize > 0) pages++;
                        }

                        int istep = 0;
                        crc.Reset();
                        pass++;
                        while (TheSize > 0)
                        {
                            if (pages > 0) istep++;
                            // The last chunk shrinks batchSize to what is left, so it has to be
                            // reset before the second pass.
                            if (TheSize < batchSize) batchSize = (int)TheSize;
                            objFileStream.Read(buffer, 0, batchSize);
                            TheSize -= batchSize;
                            crc.Update(new ArraySegment<byte>(buffer, 0, batchSize));
                            SetTextMesssage(batchSize, fileSize, istep, pages, pass, iindex,fileCount);
                        }

                        // The CRC must be set before PutNextEntry because the entry's header is
                        // written with it.
                        entry.Crc = crc.Value;
                        s.PutNextEntry(entry);
                        batchSize = 20480000;
                        TheSize = objFileStream.Length;
                        // Rewinds the same stream for the write pass rather than opening the file
                        // again.
                        objFileStream.Seek(0, SeekOrigin.Begin);
                        pass++;
                        istep = 0;
                        while (TheSize > 0)
                        {
                            if (pages > 0) istep++;
                            if (TheSize < batchSize) batchSize = (int)TheSize;
                            objFileStream.Read(buffer, 0, batchSize);
                            TheSize -= batchSize;
                            s.Write(buffer, 0, batchSize);
                            SetTextMesssage(batchSize, fileSize, istep, pages, pass, iindex, fileCount);
                        }

                        objFileStream.Close();
                        objFileStream.Dispose();
                    }
                }

                fm.Flag = 1;
            }
            catch (System.Exception e)
            {
                fm.Msg = "未知错误！【"+e.Message+"】";
            }
            finally
            {
                // Closes a file that was left open when an exception stopped the loop partway
                // through.
                if (objFileStream != null)
                {
                    objFileStream.Close();
                    objFileStream.Dispose();
                }
            }
            return fm;

        }
        #endregion

        #region 一个与多个文件与文件夹
        /// <summary>
        /// Returns Flag 1 on success and -100 with a message when the archive is missing or
        /// extraction throws. The target folder is created if absent.
        /// </summary>
        public ZipClassInfo.FlagMessage UnCompress(string FileToUpCompress, string CompressedFolder)
        {
            ZipClassInfo.FlagMessage fi;
            fi =new ZipClassInfo.FlagMessage();
            fi.Flag = -100;
            fi.Msg = string.Empty;
            if (!File.Exists(FileToUpCompress))
            {
                fi.Msg = "找不到需要解压的投标文件!";
                return fi;
            }
            if (!Directory.Exists(CompressedFolder))
            {
                Directory.CreateDirectory(CompressedFolder);
            }
            ZipInputStream s = null;
            ZipEntry entry = null;
            string fileName;
            FileStream objFileStreamw = null;
            try
            {
                s = new ZipInputStream(File.OpenRead(FileToUpCompress));
                int totalSize = 0; // 记录解压缩文件大小
                // The first pass reads every entry to the end, adds its bytes to totalSize, and
                // creates each directory and file.
                while ((entry = s.GetNextEntry()) != null)
                {
                    if (entry.Name != string.Empty)
                    {
                        fileName = GetEntryPath(CompressedFolder, entry.Name);
                        // Directory entries keep their trailing slash because GetEntryPath returns
                        // the combined path, not a normalized one.
                        if (fileName.EndsWith("/") || fileName.EndsWith("//"))
                        {
                            Directory.CreateDirectory(fileName);
                        }
                        else
                        {
                            objFileStreamw = File.Create(fileName);
                            int size = 2048;
                            byte[] data = new byte[size];

                            while (true)
                            {
                                size = s.Read(data, 0, data.Length); //解压缩
                                if (size > 0)
                                {
                                    totalSize += size;
                                }
                                else
                                {
                                    objFileStreamw.Close();
                                    break;
                                }
                            }
                            
                        }

                    }

                }

                s.Close();
                // The second pass reopens the archive from the start and writes each entry's bytes
                // into the file created for it.
                s = new ZipInputStream(File.OpenRead(FileToUpCompress));
                fileName = string.Empty;
                while ((entry = s.GetNextEntry()) != null)
                {
                    if (entry.Name != string.Empty)
                    {
                        fileName = GetEntryPath(CompressedFolder, entry.Name);
                        if (fileName.EndsWith("/") || fileName.EndsWith("//"))
                        {
                            Directory.CreateDirectory(fileName);
                        }
                        else
                        {
                            objFileStreamw = File.Create(fileName);
                            int size = 2048;
                            byte[] data = new byte[size];

                            while (true)
                            {
                                size = s.Read(data, 0, data.Length); //解压缩
                                if (size > 0)
                                {

                                    objFileStreamw.Write(data, 0, size);
                                }
                                else
                                {

                                    objFileStreamw.Close();
                                    break;
                                }
                            }
                        }

                    }

                }
            }
            catch (System.Exception e)
            {
                // Returning here still runs the finally block, which closes the streams.
                fi.Msg = "未知错误!"+e.Message;
                return fi;
            }

            finally
            {
             
                if (objFileStreamw != null)
                {
                    objFileStreamw.Close();
                    objFileStreamw = null;
                }

                if (entry != null)
                {
                    entry = null;
                }

                if (s != null)
                {
                    s.Close();
                    s = null;
                }
                GC.Collect();
                GC.Collect(1);
            }
            fi.Flag = 1;
            return fi;
        }

        /// <summary>
        /// Resolves the entry against the target folder and rejects any name that resolves outside
        /// it. Example: folder C:\out with entry "../a.txt" resolves to C:\a.txt, which does not
        /// start with C:\out\, so it throws. The added trailing separator stops C:\outer from
        /// passing as inside C:\out.
        /// </summary>
        private static string GetEntryPath(string folder, string entryName)
        {
            string fileName = Path.Combine(folder, entryName);
            string basePath = Path.GetFullPath(folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(fileName);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("压缩包中的文件路径无效：" + entryName);
            return fileName;
        }

        #endregion

        /// <summary>
        /// Runs on the worker thread started in Form_ProgressBarInfo_Load. A zipType other than 1,
        /// 2 or 3 does no work and only closes the form.
        /// </summary>
        private void SleepT()
        {
            switch (zipType)
            {
                case 1:
                    //打开进度框,压缩
                    ZipClassInfo.FlagMessage fs= DirectoryToBigFilesToTbgsFile(toZipDirectory, savePath);
                    if (fs.Flag.Equals(1))
                    {
                        DialogResultOk = true;
                    }
                    else
                    {
                        Meassage = fs.Msg;
                         DialogResultOk = false;
                    }
                    break;
                case 2:
                    //打开进度框，解压缩
                    ZipClassInfo.FlagMessage fu = UnCompress(downFileUrl, savePath);
                    DialogResultOk = fu.Flag.Equals(1);
                    Meassage = fu.Msg;
                    break;
                case 3:
                    //打开进度框，下载
                    DownLoadBiddingDoc();
                    break;
            }
            //完成后关闭进度框（压缩成功时已由SetTextMesssage关闭）
            if (!this.IsDisposed)
            {
                // Close has to run on the UI thread. The IsDisposed check covers the zip job,
                // where SetTextMesssage may already have closed the form.
                this.Invoke(new MethodInvoker(this.Close));
            }
        }

        /// <summary>
        /// Reads the whole response into memory first, then writes it to savePath. DialogResultOk
        /// becomes true only once the write finishes, and errors are shown in a message box.
        /// </summary>
        private void DownLoadBiddingDoc()
        {
            Stream inStream = null;
            StreamReader objStreamReader=null; 
            FileStream objFileStreamWrite = null;
            try
            {
                WebRequest myWebRequest = WebRequest.Create(downFileUrl);
                WebResponse myWebResponse = myWebRequest.GetResponse();  //返回 WebResponse 类引用，使用该引用可以访问响应的结果。
                long totalLength = myWebResponse.ContentLength;  //获取响应的字节长度。
                inStream = myWebResponse.GetResponseStream(); //返回从 Internet 资源返回的数据流。
                objStreamReader = new StreamReader(inStream);
                // The buffer is sized from the response's ContentLength, so the body is held in a
                // single array.
                byte[] buffer = new Byte[totalLength];
                int remaining = buffer.Length;
                int streamSize = 0;
                int count;
                // totalLength never changes here: the loop ends when Read returns 0, which it does
                // once remaining reaches 0 or the stream ends.
                while (totalLength > 0)
                {
                    count = inStream.Read(buffer, streamSize, remaining);

                    if (count == 0)
                    {
                        break;
                    }
                    streamSize += count;
                    remaining -= count;
                }

                #region
                //创建本地文件写入流
                
                if (!File.Exists(savePath))
                {
                    // Builds each parent folder from the backslash-separated pieces. For example,
                    // D:\a\b\f.zip creates D:\, D:\a\ and D:\a\b\ in turn, skipping the file name.
                    string[] filePath = savePath.Split('\\');
                    string tempfilepath = string.Empty;

                    for (int i = 0; i < filePath.Length - 1; i++)
                    {
                        tempfilepath += filePath[i].Trim() + "\\";
                        if (!Directory.Exists(tempfilepath))
                            Directory.CreateDirectory(tempfilepath);
                    }
                }
                objFileStreamWrite = new FileStream(savePath, FileMode.Create, FileAccess.Write);//savePath
                objFileStreamWrite.Write(buffer, 0, buffer.Length);
                DialogResultOk = true;
            }
                #endregion
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                if (inStream != null)
                    inStream.Close();
                if (objStreamReader != null)
                    objStreamReader.Close();
                if (objFileStreamWrite != null)
                    objFileStreamWrite.Close();
            }
        }

        /// <summary>
        /// Starting the job on its own thread keeps the UI thread free to show the form and apply
        /// the progress updates.
        /// </summary>
        private void Form_ProgressBarInfo_Load(object sender, EventArgs e)
        {
            try
            {
                ThreadStart ts = new ThreadStart(this.SleepT);
                Thread t = new Thread(ts);
                t.Start();
            }
            catch (System.Exception)
            {
                
            }
            
        }
    }
}
