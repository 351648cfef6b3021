using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalberex
{
    // Ноутбуки с NVIDIA Optimus: через настройки драйвера (NvAPI DRS) просим запускать игру
    // на дискретной видеокарте. "" — получилось, иначе короткая причина для отчёта.
    public static class NvOptimus
    {
        [DllImport("nvapi.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr nvapi_QueryInterface(uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Fn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FnSession(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FnNewSession(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] delegate int FnFind(IntPtr session, string name, out IntPtr profile, byte[] app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FnNewProfile(IntPtr session, byte[] info, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FnPut(IntPtr session, IntPtr profile, byte[] data); // CreateApplication и SetSetting

        const int ProfileSize = 4116, AppSize = 12296, SettingSize = 12320, ExeNotFound = -166;

        static T Get<T>(uint id) where T : class
        {
            IntPtr p = nvapi_QueryInterface(id);
            if (p == IntPtr.Zero) throw new EntryPointNotFoundException("в nvapi нет функции 0x" + id.ToString("X8"));
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        static void Check(string what, int status) { if (status != 0) throw new Exception(what + " вернула " + status); }

        // Структура NvAPI: версия = размер | (1 << 16), строки — UTF-16 с нулём в конце
        static byte[] Struct(int size)
        {
            var b = new byte[size];
            BitConverter.GetBytes(size | 1 << 16).CopyTo(b, 0);
            return b;
        }

        public static string ForceDiscrete(string exe)
        {
            try
            {
                Check("NvAPI_Initialize", Get<Fn>(0x0150E828)());
                IntPtr session;
                Check("NvAPI_DRS_CreateSession", Get<FnNewSession>(0x0694D52E)(out session));
                try
                {
                    Check("NvAPI_DRS_LoadSettings", Get<FnSession>(0x375DBD6B)(session));
                    string name = Path.GetFileName(exe);
                    IntPtr profile;
                    int st = Get<FnFind>(0xEEE566B2)(session, name, out profile, Struct(AppSize));
                    if (st == ExeNotFound)
                    {
                        // своего профиля у игры нет — заводим
                        var info = Struct(ProfileSize);
                        Encoding.Unicode.GetBytes("DALBEREX + " + name).CopyTo(info, 4);
                        Check("NvAPI_DRS_CreateProfile", Get<FnNewProfile>(0xCC176068)(session, info, out profile));
                        var app = Struct(AppSize);
                        Encoding.Unicode.GetBytes(name).CopyTo(app, 8);
                        Check("NvAPI_DRS_CreateApplication", Get<FnPut>(0x4347A9DE)(session, profile, app));
                    }
                    else Check("NvAPI_DRS_FindApplicationByName", st);
                    // SHIM_MCCOMPAT, SHIM_RENDERING_MODE = 1 (дискретная), SHIM_RENDERING_OPTIONS = 0; все DWORD
                    foreach (var s in new[] { new uint[] { 0x10F9DC80, 1 }, new uint[] { 0x10F9DC81, 1 }, new uint[] { 0x10F9DC84, 0 } })
                    {
                        var set = Struct(SettingSize);
                        BitConverter.GetBytes(s[0]).CopyTo(set, 4100);
                        BitConverter.GetBytes(s[1]).CopyTo(set, 8220);
                        Check("NvAPI_DRS_SetSetting", Get<FnPut>(0x577DD202)(session, profile, set));
                    }
                    Check("NvAPI_DRS_SaveSettings", Get<FnSession>(0xFCBC7E14)(session));
                    return "";
                }
                finally { try { Get<FnSession>(0xDAD9CFF8)(session); } catch { } }
            }
            catch (DllNotFoundException) { return "нет драйвера NVIDIA (nvapi.dll)"; }
            catch (Exception e) { return e.Message; }
        }
    }
}
