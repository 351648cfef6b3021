using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dalberex
{
    // ---------------- Models ----------------
    public class FileEntry
    {
        public string path = "";
        public string sha1 = "";
        public long size;
    }

    public class Config { public string packUrl="", manifestUrl="", filesUrl="", removeUrl="", exe="gta_sa.exe"; }
}
