/*
 * Sends a Windows shell change notification for each command-line path, in order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

class WindowsIconRefresh {
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
  static extern void SHChangeNotify(uint change, uint flags, string item, IntPtr unused);

  static int Main(string[] paths) {

    foreach (string path in paths) {

      // A relative or missing path ends the run with code 1, leaving earlier paths already
      // notified.
      if (!Path.IsPathRooted(path) || !File.Exists(path)) {
        return 1;
      }

      SHChangeNotify(0x00002000, 0x1005, path, IntPtr.Zero);
    }

    // An empty argument list also returns 0.
    return 0;
  }
}
