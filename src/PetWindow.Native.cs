/*
 * Win32 functions from user32 that the pet uses to follow other windows. GetForegroundWindow
 * returns the handle of the active window, and GetWindowRect fills RECT with that window's screen
 * bounds. DestroyIcon frees the icon handle that the tray icon setup creates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DeskPet
{
    public partial class PetWindow
    {
        // API呼び出し
        [DllImport("User32.Dll", EntryPoint = "GetWindowRect")]
        private static extern int GetWindowRect(IntPtr hWnd, out RECT rect);
        /// <summary>
        /// Sequential layout with this field order matches the Win32 RECT structure that
        /// GetWindowRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct RECT
        {
            public int left;        // 左端の座標
            public int top;         // 上端の座標
            public int right;       // 右端の座標
            public int bottom;      // 下端の座標
        }

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
