/*
 * Names a user by computer and login, and builds a new timestamped upload folder under
 * basePath/Computer/Login.
 */
using System;
using System.IO;

namespace Service.Ezdrp
{
    public class EzdrpUser(string computer, string login)
    {
        public string Computer { get; } = computer;
        public string Login { get; } = login;

        public string GetUploadPath (string basePath) {
            // Timestamps have second resolution, and CreateDirectory does nothing for an existing
            // folder, so two calls in the same second share one folder.
            var dateDirName = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
            var path = Path.GetFullPath(
                Path.Combine(basePath, this.Computer, this.Login, dateDirName)
                );
            Directory.CreateDirectory(path);
            return path;
        }

        public override string ToString()
        {
            return Computer + "-" + Login;
        }
    }
}
