/*
 * Checks a remote version file at startup and, if the user accepts a newer version, replaces its
 * own executable and restarts. OnStartup calls Update first. A true result opens the main window,
 * and false shuts this instance down once the new executable has been launched. Update removes the
 * previous run's .old file, then compares the downloaded version text with the executing
 * assembly's version. On Yes, it downloads the new file, moves the current executable to the .old
 * name and puts the download in its place. Network and parse failures become exceptions that
 * Update reports, after which it starts the app normally.
 */
using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace elvaza
{
   public class App : System.Windows.Application
   {
      protected override void OnStartup(StartupEventArgs e)
      {
         base.OnStartup(e);
         if(Update())
         {
            Window2   w = new Window2();
            w.Show(); 
         }
         else
         {
            this.Shutdown();
         }
      }

      private bool Update()
      {
         const string    updateUrl = "https://updates.example/";
         string    curPath = System.Windows.Forms.Application.StartupPath;
         const string    downloadPath = "";
         const string    fileName = "n2witter.exe";
         const string    fileNameNew = "n2witter.upgrade.exe";
         const string    fileNameOld = "n2witter.exe.old";
         const string    verFileName = "n2witter.ver";
         string  urlFile = String.Format("{0}/{1}/{2}", updateUrl, downloadPath, fileName);
         string  urlVer  = String.Format("{0}/{1}/{2}", updateUrl, downloadPath, verFileName);
         string  urlLocalNew = String.Format("{0}\\{1}", curPath, fileNameNew);
         string  urlLocal    = String.Format("{0}\\{1}", curPath, fileName);
         string  urlLocalOld = String.Format("{0}\\{1}", curPath, fileNameOld);

         // Frees the .old name left by an earlier update, since File.Move throws if its
         // destination already exists.
         deleteOldFile(urlLocalOld);
         
         try
         {
            // ネットからバージョン情報を取得
            string   newVer = getVersion(urlVer);
            // Malformed version text makes the Version constructor throw; the catch below reports
            // it and the app still starts.
            Version  netVer = new Version(newVer.Trim());

            // 現行バージョンを取得
            Version  asmVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            
            if(asmVer < netVer)
            {
               DialogResult d = System.Windows.Forms.MessageBox.Show(
                  String.Format("n2witter ver {0} now available! Update now?", newVer),
                  "n2witter update",
                  MessageBoxButtons.YesNo,
                  MessageBoxIcon.Question);
               switch(d)
               {
               case DialogResult.Yes:
                  // ダウンロードして新アップデートモジュール用ファイルを作成
                  if(downloadExeToLocal(urlFile, urlLocalNew))
                  {
                     // アップデートモジュールのリネーム
                     System.IO.File.Move(urlLocal, urlLocalOld);

                     // 新アップデートモジュールを変更
                     System.IO.File.Move(urlLocalNew, urlLocal);
                  
                     // アップデートモジュールを再起動             
                     if(System.IO.File.Exists(urlLocal))
                     {
                        ProcessStartInfo p = new ProcessStartInfo(urlLocal);
                        p.WorkingDirectory = curPath;
                        Process.Start(p);
                        // False makes OnStartup shut this instance down so that the newly started
                        // executable takes over.
                        return false;
                     }
                     else
                     {
                        showErrorMessage(" -> update module not found.");
                     }
                  }
                  return true;
               case DialogResult.No:
                  return true;
               }
            }
         }
         catch(Exception e)
         {
            showErrorMessage(e.ToString());
         }
         return true;
      }

      private void deleteOldFile(string file)
      {
         // ファイルが存在した場合
         if(System.IO.File.Exists(file))
         {
            // Makes up to five attempts one second apart while access is denied. Any other error
            // is reported once and ends the loop, and after the fifth denial the file stays in
            // place.
            for (int i = 0; i < 5; i++)
            {
               try
               {
                  // 削除を試みます
                  System.IO.File.Delete(file);
               }
               catch (UnauthorizedAccessException)
               {
                  // アクセス権が無い場合は少し待つ
                  System.Threading.Thread.Sleep(1000); // 1秒待つ
                  continue;
               }
               catch (Exception e)
               {
                  showErrorMessage(e.Message);
               }
               // Reached after a successful delete or a reported error that isn't an access
               // denial.
               break;
            }
         }
      }

      private string getVersion(string url)
      {
         WebClient       wc = new WebClient();
         try
         {
            using (Stream stream = wc.OpenRead(url))
            using (StreamReader sr = new StreamReader(stream))
            {
               // The whole response body becomes the version text, and the caller trims the
               // surrounding whitespace.
               return sr.ReadToEnd();
            }
         }
         catch(Exception)
         {
            // Failures go to the caller; in Update they reach the catch that shows the error
            // dialog.
            throw;
         }
      }
      private bool downloadExeToLocal(string url, string urlLocal)
      {
         WebClient wc = new WebClient();
         try
         {
            wc.DownloadFile(url, urlLocal);
            // A failed download never returns false; the exception from DownloadFile reaches
            // Update's catch instead.
            return true;
         }
         catch (Exception)
         {
            throw;
         }
      }

      private DialogResult showErrorMessage(string message)
      {
         // The detail follows a carriage return after the fixed heading text.
         return System.Windows.Forms.MessageBox.Show(
            String.Format("Error during update. Try again later! \r{0}", message),
            "n2witter update",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
      }

      /// <summary>
      /// WPF needs a single-threaded apartment on the UI thread, and Run starts the dispatcher,
      /// which raises OnStartup.
      /// </summary>
      [DebuggerNonUserCode]
      [STAThread]
      public static void Main()
      {
         App app = new App();
         app.Run();
      }
   }
}
