/*
 * Checks a remote version descriptor at startup and, when the server version is newer, downloads
 * an update package, unpacks it and copies it over the application folder, then starts the
 * launcher executable. Window_Loaded calls InitUI, which hides the window, reads the local version
 * from UserData.xml through InitUserData, and then calls RequestModelList. That order matters
 * because the version comparison reads _localVersion. The download and the unpacking run on
 * thread-pool threads, and progress is pushed back through the dispatcher. Errors in the request,
 * the download and the unpacking lead to ShowLauncher, which saves the XML, starts the launcher
 * with this process's arguments and kills the current process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml;
using Newtonsoft.Json;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;

namespace Update
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Base name of the executable that ShowLauncher starts and that RequestUpdate kills by
        /// process name before downloading.
        /// </summary>
        const string _launcherName = "MuLauncher";
        /// <summary>
        /// Base name of the package, used both in the download URL and in the temporary file name.
        /// </summary>
        const string _updateName = "LauncherUpdate1";
     
        /// <summary>
        /// Fetched once at startup, with one retry. Its body goes through decodeServerInfo before
        /// JSON parsing.
        /// </summary>
        const string _url_modInfo = "http://client.updates.example/GamePC/79/Windows/Launcher1.json";
        /// <summary>
        /// Written into UserData.xml when it has no LauncherVersion attribute, so a first run
        /// compares this value against the server version.
        /// </summary>
        const string _defaultVersion = "1.5";

        /// <summary>
        /// The catch in RequestModelList retries only while this is 0, so the descriptor is
        /// requested at most twice.
        /// </summary>
        private int _retryModTimes = 0;
        /// <summary>
        /// Set by InitUserData, together with _xmlRoot. ShowLauncher and UzipFile rely on both
        /// being non-null.
        /// </summary>
        private XmlDocument _xmlDoc;
        private XmlElement _xmlRoot;
        private string _localVersion;
        /// <summary>
        /// Taken from currVersion. It is written back to the XML only after a successful
        /// extraction.
        /// </summary>
        private string _serverVersion;

        private ModelList _modelList;
        /// <summary>
        /// Comes from Environment.GetCommandLineArgs, so element 0 is this program's own path, and
        /// it is passed to the launcher along with the rest.
        /// </summary>
        private string[] _arguments;


        

        public UpdateWindow()
        {
            InitializeComponent();
            // The handler only shows the message and does not set Handled, so the exception still
            // ends the application after the box closes.
            System.Windows.Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
        }
        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message + "\r\n" + e.Exception.StackTrace, "系统信息update");
        }
        private void InitUI()
        {
            // Stays hidden unless RequestModelList decides that an update is needed.
            Hide();
            _arguments = Environment.GetCommandLineArgs();
            // Must run before RequestModelList, which compares against _localVersion.
            this.InitUserData();
            this.RequestModelList();
        }
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left mouse button is not down, hence the empty catch.
                DragMove();
            }
            catch
            { }

        }
        private void ShowLauncher() {
            try
            {
                // Persists LauncherVersion, which UzipFile may have changed. A failed save is
                // ignored so that the launcher still starts.
                _xmlDoc.Save(getUserDataPath());
            }
            catch (Exception e) { 
            
            }

            //启动入口
            var launcherEXE =getRootPath() + _launcherName+".exe";
            // If the start fails, StartProcess shows a message, but the kill below still runs.
            StartProcess(launcherEXE, _arguments);
            try
            {
                Process.GetCurrentProcess().Kill();
            }
            catch (Exception e) { 
            
            }
            
           
            return;
        }
       




        #region 用户配置变量
        private void InitUserData()
        {
            _xmlDoc = new XmlDocument();
            try
            {
                // A missing or unreadable file leaves _xmlDoc without a root, and the code below
                // handles that case.
                if (File.Exists(getUserDataPath()))
                    _xmlDoc.Load(getUserDataPath());
            }
            catch
            {

            }
            _xmlRoot = _xmlDoc.DocumentElement;
            // Null when the file was absent or failed to load, so a fresh UserData root is
            // created.
            if (_xmlRoot == null)
            {
                _xmlRoot = _xmlDoc.CreateElement("UserData");
                _xmlDoc.AppendChild(_xmlRoot);
            }
            //如果不存在则创建
            if (!_xmlRoot.HasAttribute("LauncherVersion"))
            {
                _xmlRoot.SetAttribute("LauncherVersion", _defaultVersion);
            }

            _localVersion = _xmlRoot.GetAttribute("LauncherVersion");
            
        }
        #endregion



        #region 网络接口

        public void RequestModelList()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(_url_modInfo);
                request.Timeout = 5000;
                request.Method = "GET";
                request.ContentType = "application/json";
                // A timeout, a failed connection or an error status throws here and lands in the
                // catch below.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStream = response.GetResponseStream();
                StreamReader sReader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
                string text = sReader.ReadToEnd();
                string jsonString = decodeServerInfo(text);
                sReader.Close();
                responseStream.Close();
                _modelList = JsonConvert.DeserializeObject<ModelList>(jsonString);
                _serverVersion = _modelList.currVersion;

                // cmpVersion returns 1 when the server is newer or when the part counts differ.
                // Local 1.5 against server 1.6 gives 1 and an update. 1.5 against 1.5.1 also gives
                // 1. 1.5 against 1.5 gives 0 and the launcher starts directly.
                bool need_update = cmpVersion(_localVersion, _serverVersion) == 1;


                if (need_update)
                {
                    //显示下载框
                    this.Show();
                    //请求更新
                    //获取云端下载地址
                    var tmp = getRootPath() + _updateName + ".zip.tmp";
                    // The URL is winURL, then the package name, the entry id, ".zip", and then the
                    // server version after the extension. With id 7 and version 1.6, the tail is
                    // LauncherUpdate17.zip1.6.
                    RequestUpdate(_modelList.modData[0].winURL + _updateName + _modelList.modData[0].id + ".zip" + _serverVersion,tmp);
                }
                else
                {
                  //启动启动器
                    ShowLauncher();
                }

            }
            catch
            {
                // The first failure retries once. A second failure starts the launcher without
                // updating.
                if(_retryModTimes == 0){
                    _retryModTimes++;
                    RequestModelList();
                }else
                {
                    ShowLauncher();
                }
               
            }
    
        }

        public void RequestUpdate(string url,string path) {
            // Every running launcher is killed so that the copied files can replace its own.
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(_launcherName))
            {
                process.Kill();
            }
            
            System.Net.WebResponse response = null;            
            WebRequest request =  WebRequest.Create(url);
            request.Timeout = 5000;
            
            try
            {
                response = request.GetResponse();
                if (response == null) return;
                this.UpdateProgress.Value = 0;
                // Progress is counted in bytes against the Content-Length header.
                this.UpdateProgress.Maximum = response.ContentLength;
                // Copying runs on a pool thread so that the window keeps repainting. The open
                // response is captured by the closure and read there.
                ThreadPool.QueueUserWorkItem(delegate(object obj)
                {                    
                    try
                    {
                        using (System.IO.Stream st = response.GetResponseStream())
                        using (System.IO.Stream so = new System.IO.FileStream(path, System.IO.FileMode.Create))
                        {
                            byte[] by = new byte[1024];
                            long con = 0;

                            int osize = st.Read(by, 0, by.Length);
                            while (osize > 0)
                            {
                                so.Write(by, 0, osize);
                                con = con + osize;
                                // Controls can be touched only on the dispatcher thread, so each
                                // running total is marshalled there synchronously. For a 3000-byte
                                // file with full reads, the bar gets 1024, 2048 and 3000.
                                this.Dispatcher.Invoke(new ProgressBarSetter(SetProgressBar), con);
                                osize = st.Read(by, 0, by.Length);

                            }
                            st.Close();
                            so.Close();
                        }
                        // Reached only after both streams are closed, so the file is complete
                        // before it is renamed.
                        UzipFile(path);
                    }
                    catch
                    {
                        // Any download failure skips the update and starts the launcher.
                        ShowLauncher();
                    }
                }, null);
            }
            catch
            {
                ShowLauncher();
            }


        }


        /// <summary>
        /// Signature passed to Dispatcher.Invoke so that SetProgressBar runs on the UI thread.
        /// </summary>
        public delegate void ProgressBarSetter(long value);

        public void SetProgressBar(long value)
        {
            this.UpdateProgress.Value = value;
        }



        /// <summary>
        /// 解压下载的文件
        /// </summary>
        /// <param name="filePath"></param>
        public void UzipFile(string filePath)
        {
            Console.WriteLine("下载完成 正在解压");
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                try
                {
                    //去掉tmp
                 
                    var realFile = filePath.Replace(".tmp", "");
                    // MoveTo fails when the target exists, so any earlier zip is deleted first.
                    if (File.Exists(realFile))
                        File.Delete(realFile);
                    FileInfo f = new FileInfo(filePath);
                    f.MoveTo(realFile);
                   

                    var zipedPath = getTmpPath();
                    // The folder is emptied and recreated so that leftovers from earlier runs are
                    // not copied into the application folder.
                    if (Directory.Exists(zipedPath))
                        Directory.Delete(zipedPath, true);
                    Directory.CreateDirectory(zipedPath);
                    // Returns false on an extraction error instead of throwing.
                    bool success =  UNZipFile(realFile, zipedPath);
                    Console.WriteLine("解压完成");

                    if (success)
                    {

                        //覆盖到当前目录
                        if (Directory.Exists(zipedPath))
                        {
                            // A copy error is rethrown by CopyDirectory. It skips the version
                            // update and the zip deletion, and control goes to the empty catch.
                            CopyDirectory(zipedPath, getRootPath());
                            Directory.Delete(zipedPath,true);
                        }
                        // The version advances only after extraction and copying succeed.
                        // ShowLauncher saves it to disk.
                        _xmlRoot.SetAttribute("LauncherVersion", _serverVersion);

                    }
                    File.Delete(realFile);
                    
                }
                catch
                {
                   

                }
                // Runs on the worker thread after either success or failure.
                ShowLauncher();
            }, null);
        }


        /// <summary>
        /// 启动程序
        /// </summary>
        /// <param name="filename">程序的路径</param>
        /// <param name="args">程序启动的参数列表</param>
        /// <returns></returns>
        public bool StartProcess(string filename, string[] args)
        {
            try
            {
                
                string arg = "";
                // Arguments are joined with single spaces and no quoting. For example, ["a", "b
                // c"] becomes "a b c".
                foreach (var item in args)
                {
                    arg = arg + item + " ";
                }
                arg = arg.Trim();
              
                Process myProcess = new Process();
                ProcessStartInfo info = new ProcessStartInfo(filename, arg);
                myProcess.StartInfo = info;
                // Everything before the last backslash, so filename must contain one. With
                // C:\Game\MuLauncher.exe, this gives C:\Game.
                string sWorkingDirectory = filename.Substring(0, filename.LastIndexOf(@"\"));
                myProcess.StartInfo.WorkingDirectory = sWorkingDirectory;
                // Starts the executable directly instead of through the shell.
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.Start();


               
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动应用程序时出错！原因：" + ex.Message);
            }
            return false;
        }

        #endregion



        public static string getUserDataPath() {
            // Relies on BaseDirectory ending with a separator.
            return getRootPath() + @"UserData.xml";
        }


        public static string getRootPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
        public static string getTmpPath() {
            return getRootPath() + @"tmp\";
        }
        public static bool UNZipFile(String zipFile, String targetDir)
        {
            try
            {
                FastZip fastObj = new FastZip();
                fastObj.ExtractZip(zipFile, targetDir, "");
                return true;
            }
            catch
            {
                return false;
            }
           
        }
        /// <summary>
        /// Recursively copies every file and subfolder of sourceDirPath into saveDirPath, creating
        /// folders as needed.
        /// </summary>
        public void CopyDirectory(string sourceDirPath, string saveDirPath)
        {
            try
            {
                if (!Directory.Exists(saveDirPath))
                {
                    Directory.CreateDirectory(saveDirPath);
                }
                string[] files = Directory.GetFiles(sourceDirPath);
                foreach (string file in files)
                {
                    string pFilePath = saveDirPath + "\\" + System.IO.Path.GetFileName(file);

                    // Any target path containing "Update.exe" is written with a .tmp suffix
                    // instead of replacing the existing file.
                    if (pFilePath.Contains("Update.exe"))
                        pFilePath = pFilePath + ".tmp";
                    else
                    {
                        //保证覆盖
                        if (File.Exists(pFilePath))
                        {
                            try
                            {
                                File.Delete(pFilePath);
                            }catch { }
                        }
                    }


                    File.Copy(file, pFilePath, true);
                }

                string[] dirs = Directory.GetDirectories(sourceDirPath);

                foreach (string dir in dirs)
                {
                    // Each subfolder is copied into a folder of the same name under the target.
                    CopyDirectory(dir, saveDirPath + "\\" + System.IO.Path.GetFileName(dir));
                }
            }
            catch (Exception ex)
            {
                // Rethrows so that UzipFile's catch sees the failure.
                throw;
            }
        }
        /// <summary>
        /// Builds a fixed table in which each key character has four substitute characters, then
        /// replaces every occurrence of each substitute with its key, one key at a time in
        /// insertion order. Characters not listed pass through unchanged.
        /// </summary>
        public static string decodeServerInfo(string str)
        {
            Dictionary<char, IList> dict = new Dictionary<char, IList>();
          
            dict.Add('0', new ArrayList {'ā', '±', 'ě', 'ξ' });
            dict.Add('1', new ArrayList {'♂', 'τ', 'ο', 'δ' });
            dict.Add('2', new ArrayList {'φ', 'ю', 'é', 'ī' });
            dict.Add('3', new ArrayList {'ш', 'ō', 'ē', 'п' });
            dict.Add('4', new ArrayList {'б', 'ь', 'ǒ', 'я' });
            dict.Add('5', new ArrayList {'＋', 'á', 'σ', 'α' });
            dict.Add('6', new ArrayList {'ó', '∩', 'ǎ', 'ε' });
            dict.Add('7', new ArrayList {'í', 'ò', 'ì', '°' });
            dict.Add('8', new ArrayList {'à', '○', 'ψ', '♀' });
            dict.Add('9', new ArrayList {'ζ', 'ョ', 'è', 'ǐ' });
            dict.Add('\"', new ArrayList {'λ', 'ǘ', 'ι', 'ǔ' });
            dict.Add(',', new ArrayList {'ǚ', '˙', 'ù', 'ü' });
            dict.Add('[', new ArrayList {'ǖ', 'ū', 'ё', 'з' });
            dict.Add(']', new ArrayList {'ǜ', 'ú', 'ω', 'э' });
            dict.Add('a', new ArrayList { 'ぃ', 'い', 'ぅ', 'う' });
            dict.Add('b', new ArrayList { 'ぇ', 'え', 'ぉ', 'お' });
            dict.Add('c', new ArrayList { 'か', 'が', 'き', 'ぎ' });
            dict.Add('d', new ArrayList { 'く', 'ぐ', 'け', 'げ' });
            dict.Add('e', new ArrayList { 'こ', 'ご', 'さ', 'ざ' });
            dict.Add('f', new ArrayList { 'し', 'じ', 'す', 'ず' });
            dict.Add('g', new ArrayList { 'せ', 'ぜ', 'そ', 'ぞ' });
            dict.Add('h', new ArrayList { 'た', 'だ', 'ち', 'ぢ' });
            dict.Add('i', new ArrayList { 'っ', 'つ', 'づ', 'て' });
            dict.Add('j', new ArrayList { 'で', 'と', 'ど', 'な' });
            dict.Add('k', new ArrayList { 'に', 'ぬ', 'ね', 'の' });
            dict.Add('l', new ArrayList { 'は', 'ば', 'ぱ', 'ひ' });
            dict.Add('m', new ArrayList { 'び', 'ぴ', 'ふ', 'ザ' });
            dict.Add('n', new ArrayList { 'シ', 'ジ', 'ス', 'ズ' });
            dict.Add('o', new ArrayList { 'セ', 'ゼ', 'ソ', 'ゾ' });
            dict.Add('p', new ArrayList { 'タ', 'ダ', 'チ', 'ヂ' });
            dict.Add('q', new ArrayList { 'ッ', 'バ', 'ポ', 'ㄛ' });
            dict.Add('r', new ArrayList { 'ツ', 'パ', 'マ', 'ㄜ' });
            dict.Add('s', new ArrayList { 'ヅ', 'ヒ', 'ミ', 'ㄝ' });
            dict.Add('t', new ArrayList { 'テ', 'ビ', 'ム', 'ㄞ' });
            dict.Add('u', new ArrayList { 'デ', 'ピ', 'メ', 'ㄟ' });
            dict.Add('v', new ArrayList { 'ト', 'フ', 'モ', 'ㄠ' });
            dict.Add('w', new ArrayList { 'ド', 'ブ', 'ャ', 'ㄡ' });
            dict.Add('x', new ArrayList { 'ナ', 'プ', 'ヤ', 'ㄢ' });
            dict.Add('y', new ArrayList { 'ニ', 'ヘ', 'ュ', 'ㄣ' });
            dict.Add('z', new ArrayList { 'ヌ', 'ベ', 'ユ', 'ㄤ' });
            dict.Add('.', new ArrayList { 'ネ', 'ペ', 'ㄧ', 'ㄥ' });
            dict.Add(':', new ArrayList { 'ノ', 'ホ', 'ヨ', 'ㄦ' });
            dict.Add('/', new ArrayList { 'ハ', 'ボ', 'ㄚ', 'ㄨ' });
            
            foreach (var item in dict)
            {
                char to = item.Key;
                IList cs = item.Value;
                for (var i = 0; i < cs.Count; i++)
                {
                    char c = (char)cs[i];
                    str = str.Replace(c.ToString(), to.ToString());
                }
            }

            return str;
        }
        /// <summary>
        /// Compares numeric parts left to right. It returns 1 when v2 is higher at the first
        /// differing part, and 0 when v1 is higher or the versions are equal. Different part counts
        /// always give 1. Comparing 1.10 with 1.9 gives 0 because 10 &gt; 9. A non-numeric part
        /// makes int.Parse throw.
        /// </summary>
        public static int cmpVersion(string v1, string v2)
        {
            var v1_arr = v1.Split(new char[] { '.' });
            var v2_arr = v2.Split(new char[] { '.' });
            if (v1_arr.Length != v2_arr.Length) return 1;

            for (long i = 0; i < v1_arr.Length; i++)
            {
                if (int.Parse(v1_arr[i]) > int.Parse(v2_arr[i])) return 0;
                if (int.Parse(v1_arr[i]) < int.Parse(v2_arr[i])) return 1;
            }
            return 0;
        }

 /// <summary>
 /// Appends a line to log.txt in the application folder, prefixed with "update" and a timestamp
 /// whose time uses hyphens. Any I/O error is swallowed.
 /// </summary>
 public static void WriteLog(string strLog)
        { 
            
        
		try
			{
				FileStream fileStream;
                string fileName= UpdateWindow.getRootPath() +  @"log.txt";
				if (File.Exists(fileName))
				{
					fileStream=new FileStream(fileName,FileMode.Append,FileAccess.Write);
				}
				else
				{
					fileStream=new FileStream(fileName,FileMode.Create,FileAccess.Write);
				}
				StreamWriter sw=new StreamWriter(fileStream);
				sw.WriteLine("update ----  "+DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")+"\u00A0\u00A0 ---\u00A0\u00A0 "+strLog);
				sw.Close();
				fileStream.Close();	
			}
			catch(Exception ex)
			{
				return;
			}
		}


        /// <summary>
        /// Entry point of the whole flow once the window has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.InitUI();
        }


    }
}
