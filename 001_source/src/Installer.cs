using Microsoft.Win32;
using System.Collections.Generic;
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

    // config.json сайта: его читают и установщик, и лаунчер
    public class Config
    {
        public string packUrl="", manifestUrl="", filesUrl="", removeUrl="", exe="gta_sa.exe";
        public string tagline="", latest="", launcherUrl="", launcherSha1="", mirror="", args="", tokenArg="", gfx="";
        public List<ServerInfo> servers = new List<ServerInfo>();
        public List<string> news = new List<string>();
        public List<string> inject;
    }

    public class ServerInfo
    {
        public string name = "";
        public string host = "";
        public int port;
    }
}
