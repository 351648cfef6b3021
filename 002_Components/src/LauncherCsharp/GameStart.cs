using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dalberex
{
    // Запуск игры «на паузе»: до её первой инструкции грузим в неё DLL из списка сайта
    // (LoadLibraryW в потоке внутри игры), затем отпускаем главный поток.
    public static class GameStart
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb; public string reserved, desktop, title;
            public int x, y, w, h, xChars, yChars, fill, flags;
            public short show, reserved2; public IntPtr reserved3, stdIn, stdOut, stdErr;
        }
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION { public IntPtr process, thread; public int pid, tid; }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("kernel32", SetLastError = true)] static extern IntPtr VirtualAllocEx(IntPtr h, IntPtr addr, UIntPtr size, uint type, uint protect);
        [DllImport("kernel32", SetLastError = true)] static extern bool VirtualFreeEx(IntPtr h, IntPtr addr, UIntPtr size, uint type);
        [DllImport("kernel32", SetLastError = true)] static extern bool WriteProcessMemory(IntPtr h, IntPtr addr, byte[] buf, UIntPtr size, out UIntPtr written);
        [DllImport("kernel32", SetLastError = true)] static extern IntPtr CreateRemoteThread(IntPtr h, IntPtr attr, UIntPtr stack, IntPtr start, IntPtr param, uint flags, out uint tid);
        [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandleW(string name);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr mod, string name);
        [DllImport("kernel32")] static extern uint WaitForSingleObject(IntPtr h, uint ms);
        [DllImport("kernel32")] static extern bool GetExitCodeThread(IntPtr h, out uint code);
        [DllImport("kernel32")] static extern uint ResumeThread(IntPtr h);
        [DllImport("kernel32")] static extern bool TerminateProcess(IntPtr h, uint code);
        [DllImport("kernel32")] static extern bool CloseHandle(IntPtr h);

        const uint CREATE_SUSPENDED = 0x4, MEM_COMMIT_RESERVE = 0x3000, MEM_RELEASE = 0x8000, PAGE_READWRITE = 0x04;

        public static int Run(string exe, string args, string dir, List<string> dlls)
        {
            var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
            PROCESS_INFORMATION pi;
            // Ошибка 740 (нужны права администратора) уходит в Play как Win32Exception
            if (!CreateProcessW(exe, new StringBuilder("\"" + exe + "\" " + args), IntPtr.Zero, IntPtr.Zero, false, CREATE_SUSPENDED, IntPtr.Zero, dir, ref si, out pi))
                throw new Win32Exception();
            try
            {
                // kernel32 стоит по одному адресу во всех процессах, лаунчер и игра 32-битные
                IntPtr load = GetProcAddress(GetModuleHandleW("kernel32"), "LoadLibraryW");
                foreach (var dll in dlls)
                {
                    byte[] path = Encoding.Unicode.GetBytes(dll + "\0");
                    IntPtr mem = VirtualAllocEx(pi.process, IntPtr.Zero, (UIntPtr)path.Length, MEM_COMMIT_RESERVE, PAGE_READWRITE);
                    if (mem == IntPtr.Zero) throw new Win32Exception();
                    try
                    {
                        UIntPtr written; uint tid, code;
                        if (!WriteProcessMemory(pi.process, mem, path, (UIntPtr)path.Length, out written)) throw new Win32Exception();
                        IntPtr th = CreateRemoteThread(pi.process, IntPtr.Zero, UIntPtr.Zero, load, mem, 0, out tid);
                        if (th == IntPtr.Zero) throw new Win32Exception();
                        WaitForSingleObject(th, uint.MaxValue);
                        GetExitCodeThread(th, out code);
                        CloseHandle(th);
                        // LoadLibraryW вернула 0 — библиотека в игру не загрузилась
                        if (code == 0) throw new Exception("игра не загрузила " + Path.GetFileName(dll));
                    }
                    finally { VirtualFreeEx(pi.process, mem, UIntPtr.Zero, MEM_RELEASE); }
                }
                ResumeThread(pi.thread);
                return pi.pid;
            }
            catch { TerminateProcess(pi.process, 1); throw; }
            finally { CloseHandle(pi.thread); CloseHandle(pi.process); }
        }
    }
}
