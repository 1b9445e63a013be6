/*
 * Translates a document by copying the input file to the output path, storing the language pair in
 * the registry, and starting an external program with an add-in path and the output file. It then
 * waits until the output file's last-write time changes, the user cancels through the progress
 * object, or the process exits. COM callers call Init first, which reads the program path and
 * add-in paths from the registry and builds a 500 ms timer. They then call TranslateTaroDocumet
 * for each document and Term at the end. The outcome goes through Done, which can reopen the
 * output in the program and reports progress and the result code; it shares m_strDestFile,
 * LastWriteTime, totalsize and m_bOpen with the timer and exit handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
using GrinderLib;
using LVXHELPERLib;

namespace SupportTaro
{
    /// <summary>
    /// Late-bound callers bind through IDispatch by these DispId values, so changing a number
    /// breaks existing callers.
    /// </summary>
    [Guid("82A70A05-E619-45E9-8EB2-A46A82F6F87B")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISupportTaroInterface
    {
        [DispId(1)]
        void Init();
        [DispId(2)]
        void Term();
        [DispId(4)]
        void TranslateTaroDocumet(String sInputName, String sOutputName,
                                        String sEnginePair, String sEnginePref,
                                        IGrinderProgress pProgress, Boolean bOpen);
    }

    /// <summary>
    /// With ClassInterfaceType.None, COM clients see only ISupportTaroInterface; scripts create the
    /// object through the ProgId.
    /// </summary>
    [ComVisible(true),
     ClassInterface(ClassInterfaceType.None),
     ProgId("K20PSupportTaro.SupportTaroClass"),
     Guid("A014F1D4-3753-4215-9DB4-388A22538B8C")]
    public class SupportTaroClass : ISupportTaroInterface
    {
        #region 定数
        private const String kProgID_TaroApplication = "JXW.Application";
        private const String KoryaID = "KoryaV20P";
        private const String c_regAppSubKey = @"Software\DalleTia_Corp\KoryaV20P\Grinder";
        private const String c_regPrefSubKey = @"\Pref";
        private const String c_regPrefPairEntry = "CurrentLanguagePair";
        private const String c_regPrefStyleEntry = "CurrentTranslationStyle";
        /// <summary>
        /// Unlike the relative subkeys above, this is a full path with the hive name because
        /// Registry.GetValue needs the root in the key name.
        /// </summary>
        private const String c_regAddinManagerKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\DalleTia_Corp\KoryaV20P\AddinManager\FileInformation";
        private const String c_regAddinFolderEntry = "AddinFolder";
        private const String c_regTaro_EJEntry = "Taro_EJ";
        private const String c_regTaro_JEEntry = "Taro_JE";
        private const String c_regAddinManagerIchiTaroKey = @"SOFTWARE\DalleTia_Corp\KoryaV20P\AddinManager\IchiTaro";
        private const String c_regTaro_TransEnginePair = "TransEnginePair";
        private const string REGKEY_SETUPCOMMONFOLDER = "Software\\Justsystem\\Common\\SETUP\\Folder";
        #endregion

        #region CLSIDFromProgIDの宣言
        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);
        #endregion

        private LVXHELPERLib.XlateHelperClass fXlateHelper;
        private String m_languagePair;
        private String m_styleName;
        private Object m_progress;
        private IGrinderProgress fGrinderProgress;
        private String m_strSourceFile;
        private String m_strDestFile;
        private Boolean m_bOpen;
        private Boolean m_bDone;
        /// <summary>
        /// This value is sent both as the total and as the processed amount, so a normal run
        /// reports 2 of 2; Canceled and Term set it to 0.
        /// </summary>
        private int totalsize = 2;
        private Boolean IsCanceled;
        private int count;
        /// <summary>
        /// A snapshot of the output file's write time, taken as text right after the copy; any
        /// later difference is treated as the external program having saved.
        /// </summary>
        private string LastWriteTime = "";
        private System.Windows.Threading.DispatcherTimer TaroTimer;
        private int tcount;
        private string TaroExe = "";
        private string Taro_EJ = "";
        private string Taro_JE = "";


        // [構文]
        public SupportTaroClass()
        {
            // [説明]
            // コンストラクター.
        }

        //[構文]
        ~SupportTaroClass()
        {
        }

        //　ここからインターフェースの実装
        //[構文]
        public void Init()
        {
            // TaroExe and Taro_EJ must be filled in here before TranslateTaroDocumet builds the
            // command line.
            LoadPreference();
            TaroTimer = new DispatcherTimer();
            TaroTimer.Tick+=new EventHandler(TaroTimer_Tick);
            TaroTimer.Interval = new TimeSpan(0,0, 0, 0, 500);
        }

        private void LoadPreference () 
        {
            try
            {
                // The values under this key are folder paths whose names are "Taro" or "TARO"
                // followed by a number; the highest number wins.
                Microsoft.Win32.RegistryKey cr = Registry.LocalMachine.OpenSubKey(REGKEY_SETUPCOMMONFOLDER);
                if (cr != null)
                {
                    int numcount = 0;
                    string maxvname = "";
                    string[] valuelist = cr.GetValueNames();
                    // Example: values Taro30 and TARO31 give numcount 31 and maxvname TARO31, so
                    // TaroExe becomes that folder plus \taro31.exe. A name whose suffix is not a
                    // number fails TryParse and is skipped.
                    foreach (string vname in valuelist.Where(x => x.StartsWith("Taro") || x.StartsWith("TARO")) )
                    {
                        if (vname.StartsWith("Taro") | vname.StartsWith("TARO"))
                        {
                            int ncount = 0;
                            string s = vname.Replace("Taro", "").Replace("TARO", "");
                            bool bn = int.TryParse(s, out ncount);
                            if (bn && ncount > numcount)
                            {
                                numcount = ncount;
                                maxvname = vname;
                            }
                        }
                    }
                    // If no name parsed, maxvname stays empty, so the key's default value is read
                    // and the file name becomes taro0.exe.
                    TaroExe= (string)cr.GetValue(maxvname) + "\\taro"+numcount.ToString()+".exe";
                    cr.Close();
                }
                String inDir = (String)Microsoft.Win32.Registry.GetValue(c_regAddinManagerKey, c_regAddinFolderEntry, "");
                String inEJfile = (String)Microsoft.Win32.Registry.GetValue(c_regAddinManagerKey, c_regTaro_EJEntry, "");
                String inJEfile = (String)Microsoft.Win32.Registry.GetValue(c_regAddinManagerKey, c_regTaro_JEEntry, "");

                Taro_EJ = inDir + "\\"+inEJfile;
                Taro_JE = inDir + "\\" + inJEfile;
            }
            catch (Exception ex)
            {
                // On failure the user sees the exception text, and any path not yet assigned keeps
                // its previous value.
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }

        private void TaroTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // The timer is stopped first so a tick cannot fire again during the check; it
                // restarts only when the file is still unchanged.
                TaroTimer.Stop();
                if (IsCancel())
                {
                    Canceled();
                }
                // Even after a cancel this still compares the timestamp; Canceled only zeroes
                // totalsize, so a change still reports success. Any exception is swallowed and
                // leaves the timer stopped.
                String strLastWrite = File.GetLastWriteTime(m_strDestFile).ToString();
                if (LastWriteTime != strLastWrite)
                {
                    Done(1);
                }
                else
                {
                    TaroTimer.Start();
                }
            }
            catch (Exception)
            {
            }  
        }

        //[構文]
        private void SetCurrentLanguagePair(String languagePair)
        {
            // [説明]
            // ここでは一時的に直接言語ペアを設定したいので
            // ここで取得・保存を行うのではなく、
            // Grinderの設定から取得するようにした。
            m_languagePair = languagePair;

        }

        //[構文]
        private void SetCurrentStyle(String styleName)
        {
            m_styleName = styleName;
        }

        //[構文]
        private void SetPreference()
        {
            // CreateSubKey opens the per-user key or creates it, then saves the pair and style
            // last set by the two setters.
            RegistryKey cr = Registry.CurrentUser.CreateSubKey(c_regAppSubKey + c_regPrefSubKey); 
            if (null != cr)
            {
                cr.SetValue(c_regPrefPairEntry, m_languagePair);
                cr.SetValue(c_regPrefStyleEntry, m_styleName);
                cr.Close();
            }
        }

        //[構文]
        private void SetProgressObject(Object pProgress)
        {
            m_progress = pProgress;
        }

        //[構文]
        private void InitializeLvxComponent()
        {
            try
            {
                // The helper is created once and reused; the engine pair and style are passed on
                // every call so a reused helper gets the current settings.
                if (null == fXlateHelper)
                {
                    fXlateHelper = new LVXHELPERLib.XlateHelperClass();
                }
               fXlateHelper.SetEnginePairAndPrefs(m_languagePair, m_styleName);
                fXlateHelper.SetModeHTML(1);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }

        //[構文]
        private void TerminateLvxComponent()
        {
            try
            {
                if (null != fXlateHelper)
                {
                    // Releasing the runtime callable wrapper and nulling the field makes the next
                    // InitializeLvxComponent create a new helper.
                    Marshal.ReleaseComObject(fXlateHelper);
                    fXlateHelper = null;
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.ToString());
            }
        }

        //[構文]
        private Boolean IsCancel()
        {
                Boolean bCancel = false;
                if (null != fGrinderProgress)
                {
                    // Only a return of 1 counts as cancel; with no progress object a run is never
                    // cancelled.
                    bCancel = fGrinderProgress.IsCancel() == 1;
                }
                IsCanceled = bCancel;
                return bCancel;
        }

        //[構文]
        private void NoteTotalSize(int size)
        {
                // There is no null check here; callers test fGrinderProgress first.
                fGrinderProgress.NoteTotalSize(size);
        }

        //[構文]
        private void NoteProcessed(int size)
        {
                fGrinderProgress.NoteProcessed(size);
        }

        //[構文]
        public void TranslateTaroDocumet(String sInputName, String sOutputName,
                                                  String sEnginePair, String sEnginePref,
                                                  IGrinderProgress pProgress, Boolean bOpen)
        {
            try
            {
                // Reset on every call so a 0 left by an earlier cancel or Term does not carry into
                // this run.
                m_bDone = false;
                totalsize = 2;
                SetCurrentLanguagePair(sEnginePair);
                SetCurrentStyle(sEnginePref);
                SetPreference();
                SetProgressObject(pProgress);
                m_bOpen = bOpen;
                fGrinderProgress = pProgress;
                m_strDestFile = sOutputName;
                if (sInputName.Length != 0 && sOutputName.Length != 0)
                {

                }
                // Announces a total of 2; Done later reports the same totalsize as processed,
                // which fills the progress.
                if (null != fGrinderProgress)
                {
                    NoteTotalSize(totalsize);
                }
                    // The input is copied with overwrite; the external program works on this copy,
                    // not the input.
                    File.Copy(sInputName, m_strDestFile, true);
                    // This baseline must be taken after the copy, or the copy itself would look
                    // like a save.
                    LastWriteTime = File.GetLastWriteTime(m_strDestFile).ToString();
                    try
                    {
                        // The engine pair is written under this per-user key before the process
                        // starts, so it is in place when the program runs.
                        RegistryKey cr = Registry.CurrentUser.CreateSubKey(c_regAddinManagerIchiTaroKey);
                        cr.SetValue(c_regTaro_TransEnginePair, m_languagePair);
                        cr.Close();
                       
                    }
                    catch (Exception regException)
                    {
                        // The error goes to the outer catch, which shows it and reports Done(0).
                        throw regException;
                    }
                    
                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = TaroExe;
                        // Example: with Taro_EJ "D:\a\x" and output "D:\o.doc", the arguments are
                        // /M/"D:\a\x" "D:\o.doc".
                        p.StartInfo.Arguments = "/M/\"" + Taro_EJ + "\" \"" + m_strDestFile + '"';
                        p.Exited += p_Exited;
                        p.Start();
                        TaroTimer.Start();
                        // Polls the same timestamp until it changes, the user cancels or the word
                        // processor closes without writing. m_bDone is set before Done so that the
                        // loop exits.
                        while (!m_bDone)
                        {
                            // Exit status is read before the timestamp, so a program that saves
                            // and then exits in one pass still ends in Done(1).
                            Boolean bExited = p.HasExited;
                            String strLastWrite = File.GetLastWriteTime(m_strDestFile).ToString();
                            if (LastWriteTime != strLastWrite)
                            {
                                m_bDone = true;
                                Done(1);
                                break;
                            }
                            Boolean bCancel = IsCancel();
                            // Exit without a changed timestamp, or a cancel, ends with result 0.
                            if (bCancel || bExited)
                            {
                                if (bCancel)
                                {
                                    Canceled();
                                }
                                m_bDone = true;
                                Done(0);
                                break;
                            }
                        }
                        TaroTimer.Stop();
                    };
            }
            catch (Exception ex)
            {
                // Keeps only the text before the first 場所, which drops what follows it, such as
                // the stack trace lines in Japanese exception text.
                String Mes = ex.ToString();
                if (Mes.Contains("場所"))
                {
                    Mes = Mes.Substring(0, Mes.IndexOf("場所"));
                }
                // The input file name is included so the user can tell which document failed.
                System.Windows.Forms.MessageBox.Show("一太郎文書の翻訳中にエラーが発生しました。\r\n翻訳を中止します。\r\n\r\n" + sInputName+"\r\n\r\n"+Mes);
                Done(0);

            }
        }

        /// <summary>
        /// Reports success only if the output changed; an exit with no change does nothing here.
        /// </summary>
        void p_Exited(object sender, EventArgs e)
        {
            try
            {
                String strLastWrite = File.GetLastWriteTime(m_strDestFile).ToString();
                if (LastWriteTime != strLastWrite)
                {
                    Done(1);
                }
            }
            catch (Exception)
            {
            }  
        }



        //[構文]
        private void Done(int result)
        {
            // The output opens only when the caller asked and the result is success; clearing
            // m_bOpen stops a second Done(1) from opening it again.
            if (m_bOpen && result == 1)
            {
                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = TaroExe;
                        // Only the quoted output path is passed, with no add-in switch, so the
                        // file simply opens.
                        p.StartInfo.Arguments = '"' + m_strDestFile + '"';
                        p.Start();
                    };
                    m_bOpen = false;
            }

            if (null != fGrinderProgress)
            {
                // The processed amount is totalsize (2 normally, 0 after a cancel), followed by
                // the result: 1 for success, 0 for failure or cancel.
                NoteProcessed(totalsize);
                fGrinderProgress.Done(result);
            }
        }

        //[構文]
        public void Canceled() 
        {
            // Zero here makes the rest of this translation report 0 instead of 2.
            totalsize = 0;
            // Clears the flag that IsCancel set so it does not stay raised.
            IsCanceled = false;
        }

        //[構文]
        public void Term()
        {
            // 終了処理
            totalsize = 0;
            // Resets the same per-run fields as Canceled.
            IsCanceled = false;
        }
    }
}
