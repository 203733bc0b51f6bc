/*
 * Windows Installer custom actions for removing per-user data at uninstall and fetching a video
 * codec library at install. RemoveUserData clears the application's folder under the user's local
 * application data through the recursive helper RemoveDirectoryData, then removes the program's
 * autostart value from the current user's Run key, and reports success whatever happens.
 * DownloadH264DataAction downloads a bzip2-compressed DLL into a temporary file in 1 MiB chunks,
 * decompresses it into the plugins folder under the install directory, and shows a message box on
 * errors. Only decompression or non-network errors make it return Failure.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Microsoft.Deployment.WindowsInstaller;
using System.Net;

namespace com.daldator.eqall.custom
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult RemoveUserData(Session session)
        {
            session.Log("RemoveUserData");

            // Each cleanup step has its own try block, so a failure while deleting files does not
            // skip the registry cleanup.
            try
            {
                string strLocalDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                string strDataDir = Path.Combine(strLocalDataDir, @"Daldator Technologies");

                strDataDir = Path.Combine(strDataDir, "eQall");

                DirectoryInfo dataDir = new DirectoryInfo(strDataDir);

                // Top-level files go first and each subfolder is emptied recursively, so the
                // non-recursive Directory.Delete below finds an empty folder. If the folder does
                // not exist, GetFiles throws and the catch only logs it.
                foreach (FileInfo fi in dataDir.GetFiles())
                {
                    fi.Delete();
                }

                foreach (DirectoryInfo di in dataDir.GetDirectories())
                {
                    RemoveDirectoryData(di);
                }

                Directory.Delete(strDataDir, false);
            }
            catch (Exception ex)
            {
                session.Log("exception on RemoveUserData: " + ex.Message);
            }

            try
            {
                // OpenSubKey returns null if the key is missing, so DeleteValue then throws and
                // the empty catch swallows it. Passing false to DeleteValue means an absent value
                // is not an error.
                using (RegistryKey runKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    runKey.DeleteValue("eQall", false);
                }
            }
            catch (Exception)
            {

            }

            return ActionResult.Success;
        }
        /// <summary>
        /// Works depth-first: files, then each child folder, then the folder itself, which is empty
        /// by then because DirectoryInfo.Delete() is not recursive. Any exception propagates to
        /// RemoveUserData and stops the remaining deletions.
        /// </summary>
        private static void RemoveDirectoryData(DirectoryInfo dir)
        {
            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                RemoveDirectoryData(di);
            }

            dir.Delete();
        }

        [CustomAction]
        public static ActionResult DownloadH264DataAction(Session session)
        {
            // Declared outside the try so the finally block can close the response on every path.
            WebResponse response = null;
            // Set only by a decompression error or a non-network exception, so a failed download
            // leaves the install successful.
            Boolean bError = false;
            try
            {
                string tempPath = Path.GetTempFileName();
                string url = "https://github.com/cisco/openh264/releases/download/v1.8.0/openh264-1.8.0-win32.dll.bz2";
                System.Net.ServicePointManager.Expect100Continue = true;
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // end point request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = false;
                request.ContentLength = 0;
                request.Method = "GET";
                request.Timeout = 30000;
                // get the response
                response = request.GetResponse();
                using (BinaryReader reader = new BinaryReader(response.GetResponseStream()))
                {
                    // Reading stops at the first chunk shorter than requested, since ReadBytes
                    // returns fewer bytes only at end of stream. For a 2.5 MiB body the reads
                    // return 1 MiB, 1 MiB and 0.5 MiB. For an exact multiple, the final read
                    // returns 0 bytes, which the length check skips.
                    int bytes_at_a_time = 1048576;
                    using (FileStream stream = new FileStream(tempPath, FileMode.OpenOrCreate))
                    {
                        byte[] buffer;
                        do
                        {
                            buffer = reader.ReadBytes(bytes_at_a_time);
                            if (buffer.Length > 0)
                            {
                                session.Log("Writing bytes " + buffer.Length);
                                stream.Write(buffer, 0, buffer.Length);
                            }
                        }
                        while (buffer.Length == bytes_at_a_time);

                        stream.Close();
                    }
                    // InstallDir comes from CustomActionData, so this action must run deferred
                    // with that property passed in; a missing key throws and is handled by the
                    // generic catch.
                    String dllDir = Path.Combine(Path.Combine(Path.Combine(Path.Combine(session.CustomActionData["InstallDir"], "lib"), "mediastreamer"), "plugins"), "openh264.dll");
                    try
                    {
                        // The true argument makes the decompressor close both the temp-file stream
                        // and the output file when it finishes.
                        ICSharpCode.SharpZipLib.BZip2.BZip2.Decompress(File.OpenRead(tempPath), File.Create(dllDir), true);
                    }
                    catch (Exception exDec)
                    {
                        System.Windows.Forms.MessageBox.Show("Error installing openH264.dll. Setup will be interrupted.\n" + exDec.Message + "\nWARNING: H.264 Video Codec will not be available.", "eQall", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        bError = true;
                    }
                    // Delete the file now
                    try
                    {
                        // Removal errors are ignored, so a leftover temporary file does not affect
                        // the result.
                        File.Delete(tempPath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (WebException exWeb)
            {
                // Network or HTTP errors from the request or the read end up here and do not fail
                // the install.
                session.Log("Error downloading file");
                System.Windows.Forms.MessageBox.Show("Failed to download file from Internet.\n" + exWeb.Message + "\nWARNING: H.264 Video Codec will not be available.", "eQall", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error occurred. Setup will be interrupted.\n" + ex.Message + "\nWARNING: H.264 Video Codec will not be available.", "eQall", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                bError = true;
            }
            finally
            {

                if (response != null)
                {
                    response.Close();
                }
            }
            if (bError)
                return ActionResult.Failure;
            else
                return ActionResult.Success;
        }
    }
}
